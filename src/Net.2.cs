using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using LivingFactions.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace LivingFactions
{
    internal static class Net
    {
        // Several players server: the simulation runs once, on one player's game.
        // That player is the host: it simulates and applies what the guests ask
        // of the factions.
        // Every other player keeps his own game going and shows what the host
        // computes. Nothing is duplicated and nothing races.
        //
        //   LF_State  host  -> all  the whole faction state, every eight seconds
        //   LF_Duty   host  -> all  who builds in a settlement, and who keeps
        //                           the roads open
        //   LF_Call   guest -> host one transaction: war, peace, an alliance
        //   LF_Report guest -> host which houses the guest has actually built

        private static CustomRPC _state, _duty, _call, _report, _raid, _dev;

        private static readonly Dictionary<int, long> Builders     = new Dictionary<int, long>();
        private static readonly HashSet<long>         RoadKeepers  = new HashSet<long>();
        private static float  _nextDuty, _nextState, _nextReport;
        private static string _dutySent = "";
        private static bool   _dirty;
        private static int    _peersSeen;
        private static double _lastEventDay = double.NaN;

        public static bool IsHost
            => ZNet.instance != null && ZNet.instance.IsServer();
        public static bool IsDedicated
            => ZNet.instance != null && ZNet.instance.IsDedicated();
        /// <summary>Nobody else here. A host alone is the old single player game and changes nothing.</summary>
        private static bool Alone
            => ZNet.instance == null || ZNet.instance.GetPeers().Count == 0;

        private static long Me => ZNet.GetUID();

        // --- started once --------------------------------------------------

        public static void Init()
        {
            _state  = NetworkManager.Instance.AddRPC("LF_State",  null, OnState);
            _duty   = NetworkManager.Instance.AddRPC("LF_Duty",   null, OnDuty);
            _raid   = NetworkManager.Instance.AddRPC("LF_Raid",   null, OnRaid);
            _call   = NetworkManager.Instance.AddRPC("LF_Call",   OnCall,   null);
            _report = NetworkManager.Instance.AddRPC("LF_Report", OnReport, null);
            _dev    = NetworkManager.Instance.AddRPC("LF_Dev",   OnDev,    null);
        }

        /// <summary>A new world: last world's builders and peace voters mean nothing here.</summary>
        public static void Reset()
        {
            Builders.Clear();
            RoadKeepers.Clear();
            Known.Clear();
            Unconfirmed.Clear();
            _dutySent = "";
            _dirty = false;
            _peersSeen = 0;
            _lastEventDay = double.NaN;
        }

        /// <summary>
        /// Whether this player builds and resettles this settlement today.
        /// In single player that is everything, exactly as before.
        /// </summary>
        public static bool IsBuilder(Settlement s)
        {
            if (IsDedicated) return false;
            if (IsHost && Alone) return true;
            return Builders.TryGetValue(s.Id, out long who) && who == Me;
        }

        /// <summary>Whether this player keeps the roads open.</summary>
        public static bool KeepsRoads
        {
            get
            {
                if (IsDedicated) return false;
                if (IsHost && Alone) return true;
                return RoadKeepers.Contains(Me);
            }
        }

        // --- host: assigning the duties --------------------------------------

        private static List<KeyValuePair<long, Vector3>> Players()
        {
            var list = new List<KeyValuePair<long, Vector3>>();
            if (!IsDedicated && Player.m_localPlayer != null)
                list.Add(new KeyValuePair<long, Vector3>(Me, Player.m_localPlayer.transform.position));
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                if (p.IsReady()) list.Add(new KeyValuePair<long, Vector3>(p.m_uid, p.m_refPos));
            return list;
        }

        /// <summary>
        /// The builder of a settlement is the player who stands in it, so a house
        /// gets built right in front of the player who will walk into it. The
        /// wider 270m band keeps the builder while he stays within it.
        /// Roads are the exception: of the players standing within 260m of each
        /// other only one keeps the roads open, the one with the lowest id.
        /// </summary>
        private static void AssignDuties()
        {
            List<KeyValuePair<long, Vector3>> players = Players();

            foreach (Settlement s in SimHost.Sim.State.Settlements)
            {
                Vector3 at = new Vector3(s.Pos.X, 0f, s.Pos.Z);
                bool had = Builders.TryGetValue(s.Id, out long held);

                float  best = 230f;
                long   who  = 0;
                bool   heldCloser = false;
                foreach (KeyValuePair<long, Vector3> p in players)
                {
                    float d = Utils.DistanceXZ(p.Value, at);
                    if (had && p.Key == held && d < 270f) heldCloser = true;
                    if (d < best) { best = d; who = p.Key; }
                }

                if (heldCloser) continue;
                if (who != 0) Builders[s.Id] = who;
                else if (had) Builders.Remove(s.Id);
            }

            RoadKeepers.Clear();
            foreach (KeyValuePair<long, Vector3> p in players)
            {
                bool elder = true;
                foreach (KeyValuePair<long, Vector3> other in players)
                    if (other.Key < p.Key && Utils.DistanceXZ(p.Value, other.Value) < 260f)
                        elder = false;
                if (elder) RoadKeepers.Add(p.Key);
            }

            var sb = new StringBuilder();
            foreach (KeyValuePair<int, long> kv in Builders)
                sb.Append(kv.Key).Append(':').Append(kv.Value).Append(',');
            sb.Append('|');
            foreach (long id in RoadKeepers) sb.Append(id).Append(',');
            string now = sb.ToString();
            if (now == _dutySent) return;
            _dutySent = now;

            var pkg = new ZPackage();
            pkg.Write(now);
            _duty.SendPackage(ZNet.instance.GetPeers(), pkg);
        }

        private static IEnumerator OnDuty(long sender, ZPackage pkg)
        {
            string[] part = pkg.ReadString().Split('|');
            Builders.Clear();
            RoadKeepers.Clear();
            foreach (string pair
                in part[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split(':');
                Builders[int.Parse(kv[0],
                          System.Globalization.CultureInfo.InvariantCulture)]
                    = long.Parse(kv[1],
                          System.Globalization.CultureInfo.InvariantCulture);
            }
            if (part.Length > 1)
                foreach (string id
                    in part[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    RoadKeepers.Add(long.Parse(id,
                        System.Globalization.CultureInfo.InvariantCulture));
            yield break;
        }

        // --- host: the state -------------------------------------------------

        /// <summary>
        /// From Update, on the host. Every eight seconds normally, within a second
        /// the moment somebody joins or leaves, and never when nobody is there,
        /// so a player alone is exactly the old single player game.
        /// </summary>
        public static void HostUpdate()
        {
            if (Alone) { _peersSeen = 0; return; }

            int peerCount = ZNet.instance.GetPeers().Count;
            if (peerCount != _peersSeen)
            {
                _peersSeen = peerCount;
                _dirty = true;
                _dutySent = "";
                _nextState = Mathf.Min(_nextState, Time.unscaledTime + 1f);
            }
            if (Time.unscaledTime >= _nextDuty)
            {
                _nextDuty = Time.unscaledTime + 1f;
                AssignDuties();
            }

            if (Time.unscaledTime < _nextState
                && !(_dirty && Time.unscaledTime >= _nextState - 7f)) return;
            _nextState = Time.unscaledTime + 8f;
            _dirty = false;

            var pkg = new ZPackage();
            pkg.Write(JsonConvert.SerializeObject(SimHost.Sim.State, Formatting.None));
            _state.SendPackage(ZNet.instance.GetPeers(), pkg);
        }

        /// <summary>What the host had reported about one building, for seeing change.</summary>
        private struct Progress
        {
            public int   Pieces, TerrainRev, LayoutRev;
            public float GroundY;
            public bool Same(Progress o)
                => Pieces == o.Pieces && TerrainRev == o.TerrainRev
                && LayoutRev == o.LayoutRev
                && (GroundY == o.GroundY || (float.IsNaN(GroundY) && float.IsNaN(o.GroundY)));
        }

        private static readonly Dictionary<long, Progress> Known
            = new Dictionary<long, Progress>(), Unconfirmed = new Dictionary<long, Progress>();

        private static long Key(int settlementId, int buildingId)
            => ((long)settlementId << 32) | (uint)buildingId;

        private static Progress Of(Building b) => new Progress {
            Pieces = b.SpawnedPieces, GroundY = b.GroundY,
            TerrainRev = b.TerrainRev, LayoutRev = b.LayoutRev };

        /// <summary>
        /// On the guests. What the world looks like is the host's to say, and the
        /// one thing a guest knows better is which houses he has built himself,
        /// because those are not built yet when he wrote, and copying his own
        /// "not at all" onto them would knock the whole village down at random.
        /// So a building of his own keeps his number until he writes a different
        /// one; anything else is the host's.
        /// </summary>
        private static IEnumerator OnState(long sender, ZPackage pkg)
        {
            WorldState incoming;
            try { incoming = JsonConvert.DeserializeObject<WorldState>(pkg.ReadString()); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not read the faction state sent by the host: " + e);
                yield break;
            }
            if (incoming == null || IsHost) yield break;

            if (SimHost.Active) ReportProgress();

            Known.Clear();
            foreach (Settlement s in incoming.Settlements)
                foreach (Building b in s.Buildings)
                {
                    long K = Key(s.Id, b.Id);
                    if (Unconfirmed.TryGetValue(K, out Progress mine))
                    {
                        if (mine.Same(Of(b))) Unconfirmed.Remove(K);
                        else
                        {
                            b.SpawnedPieces = mine.Pieces; b.GroundY = mine.GroundY;
                            b.TerrainRev = mine.TerrainRev; b.LayoutRev = mine.LayoutRev;
                        }
                    }
                    Known[K] = Of(b);
                }

            bool first = !SimHost.Active;
            SimHost.SetMirror(incoming);
            if (first)
                Plugin.Log.LogInfo("Faction state received from the host: "
                                   + incoming.Factions.Count + " factions, "
                                   + incoming.Settlements.Count + " settlements, day "
                                   + incoming.Day.ToString("0.0"));

            double newest = _lastEventDay;
            foreach (SimEvent e in incoming.Chronicle)
                if (!double.IsNaN(_lastEventDay) && e.Day > _lastEventDay)
                    SimHost.Announce(e);
            foreach (SimEvent e in incoming.Chronicle)
                if (double.IsNaN(newest) || e.Day > newest) newest = e.Day;
            _lastEventDay = double.IsNaN(newest) ? 0 : newest;
        }

        // --- guest: the houses we have built ---------------------------------

        /// <summary>From Update, on a guest that is building. Once a second at most.</summary>
        public static void ClientUpdate()
        {
            if (!SimHost.Active || Time.unscaledTime < _nextReport) return;
            _nextReport = Time.unscaledTime + 1f;
            ReportProgress();
        }

        private static void ReportProgress()
        {
            var list = new ZPackage();
            int sent = 0;
            foreach (Settlement s in SimHost.Sim.State.Settlements)
                foreach (Building b in s.Buildings)
                {
                    long K = Key(s.Id, b.Id);
                    Progress now = Of(b);
                    Known.TryGetValue(K, out Progress was);
                    if (Known.ContainsKey(K) && was.Same(now) && !Unconfirmed.ContainsKey(K))
                        continue;
                    Known[K] = now;
                    Unconfirmed[K] = now;
                    list.Write(s.Id); list.Write(b.Id); list.Write(now.Pieces);
                    list.Write(now.GroundY); list.Write(now.TerrainRev); list.Write(now.LayoutRev);
                    sent++;
                }
            if (sent == 0) return;

            var pkg = new ZPackage();
            pkg.Write(sent);
            pkg.Write(list.GetArray());
            _report.SendPackage(ZNet.instance.GetServerPeer().m_uid, pkg);
        }

        private static IEnumerator OnReport(long sender, ZPackage framed)
        {
            if (!SimHost.Active || !IsHost) yield break;
            int n = framed.ReadInt();
            var pkg = new ZPackage(framed.ReadByteArray());
            for (int i = 0; i < n; i++)
            {
                int S = pkg.ReadInt(), B = pkg.ReadInt(), pieces = pkg.ReadInt();
                float ground = pkg.ReadSingle();
                int terrain = pkg.ReadInt(), layout = pkg.ReadInt();
                Settlement s = SimHost.Sim.State.GetSettlement(S);
                if (s == null) continue;
                foreach (Building b in s.Buildings)
                    if (b.Id == B)
                    {
                        b.SpawnedPieces = pieces;
                        b.GroundY = ground;
                        b.TerrainRev = terrain;
                        b.LayoutRev = layout;
                    }
            }
            _dirty = true;
        }

        // --- choices ----------------------------------------------------------

        /// <summary>
        /// A raid is staged by the player who builds the target settlement. If
        /// that is somebody else, the job is sent to him and nothing is staged here.
        /// </summary>
        public static bool StageRaid(Settlement from, Settlement target, float committed)
        {
            if (Alone || !Builders.TryGetValue(target.Id, out long who) || who == Me)
                return Raids.Stage(from, target, committed);
            var pkg = new ZPackage();
            pkg.Write(from.Id); pkg.Write(target.Id); pkg.Write(committed);
            _raid.SendPackage(who, pkg);
            return false;
        }

        private static IEnumerator OnRaid(long sender, ZPackage pkg)
        {
            int from = pkg.ReadInt(), target = pkg.ReadInt();
            float committed = pkg.ReadSingle();
            if (!SimHost.Active) yield break;
            Settlement f = SimHost.Sim.State.GetSettlement(from);
            Settlement t = SimHost.Sim.State.GetSettlement(target);
            if (f != null && t != null) Raids.Stage(f, t, committed);
        }

        // --- dev commands -----------------------------------------------------

        /// <summary>
        /// A player who is not the host types a dev command, and it runs on the
        /// host where the world is, if the host has the dev tools turned on.
        /// </summary>
        public static string DevOnHost(string command)
        {
            if (IsHost) return Commands.Run(command);
            var pkg = new ZPackage();
            pkg.Write(command);
            _dev.SendPackage(ZNet.instance.GetServerPeer().m_uid, pkg);
            return "asked the host to run: " + command;
        }

        private static IEnumerator OnDev(long sender, ZPackage pkg)
        {
            string command = pkg.ReadString();
            if (!ModConfig.DevTools.Value || !IsHost) yield break;
            string said;
            try { said = Commands.Run(command); }
            catch (Exception e) { said = "ERROR " + e.Message; }
            Plugin.Log.LogInfo("[dev] for a guest: " + command + " => "
                + (said.Length > 300 ? said.Substring(0, 300) : said));
            _dirty = true;
        }

        /// <summary>One line for the colonist's diag, so a multiplayer problem can be told from a single one.</summary>
        public static string Describe()
        {
            var sb = new StringBuilder();
            sb.Append(IsDedicated ? "dedicated server"
                : IsHost ? (Alone ? "host, alone"
                            : "host with " + ZNet.instance.GetPeers().Count + " guests")
                : "guest");
            sb.Append(", builds settlements [");
            foreach (KeyValuePair<int, long> kv in Builders)
                if (kv.Value == Me) sb.Append(kv.Key).Append(' ');
            sb.Append("], keeps roads ").Append(KeepsRoads)
              .Append(", unconfirmed building reports ").Append(Unconfirmed.Count);
            return sb.ToString();
        }

        // --- guest: diplomacy and the like, done by the host ----------------

        /// <summary>From a guest, send one of the Simulation's Player* actions to the host as well.</summary>
        private static void Send(string what, params object[] args)
        {
            if (IsHost || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(what);
            pkg.Write(args.Length);
            foreach (object a in args)
            {
                if (a is int) { pkg.Write((byte)0); pkg.Write((int)a); }
                else if (a is long) { pkg.Write((byte)1); pkg.Write((long)a); }
                else if (a is float) { pkg.Write((byte)2); pkg.Write((float)a); }
                else if (a is bool) { pkg.Write((byte)3); pkg.Write((bool)a); }
                else { pkg.Write((byte)4); pkg.Write(a != null ? a.ToString() : ""); }
            }
            _call.SendPackage(ZNet.instance.GetServerPeer().m_uid, pkg);
        }

        /// <summary>On the host: did a guest ask it to run one of the Simulation's Player* actions.</summary>
        private static IEnumerator OnCall(long sender, ZPackage pkg)
        {
            if (!SimHost.Active || !IsHost) yield break;
            string what = pkg.ReadString();
            var a = new object[pkg.ReadInt()];
            for (int i = 0; i < a.Length; i++)
            {
                switch (pkg.ReadByte())
                {
                    case 0: a[i] = pkg.ReadInt(); break;
                    case 1: a[i] = pkg.ReadLong(); break;
                    case 2: a[i] = pkg.ReadSingle(); break;
                    case 3: a[i] = pkg.ReadBool(); break;
                    default: a[i] = pkg.ReadString(); break;
                }
            }
            try { Apply(what, a); }
            catch (Exception e) { Plugin.Log.LogWarning("A player's '" + what + "' could not be applied: " + e.Message); }
            _dirty = true;
        }

        private static void Apply(string what, object[] a)
        {
            Simulation sim = SimHost.Sim;
            WorldState state = sim.State;
            switch (what)
            {
                case "war": sim.PlayerDeclareWar(state.GetFaction((int)a[0]), (long)a[1]); break;
                case "peace": sim.PlayerProposePeace(state.GetFaction((int)a[0]), (long)a[1], (int)a[2]); break;
                case "ally": sim.PlayerProposeAlliance(state.GetFaction((int)a[0]), (long)a[1]); break;
                case "unally": sim.PlayerBreakAlliance(state.GetFaction((int)a[0]), (long)a[1]); break;
                case "gift": sim.PlayerGift(state.GetSettlement((int)a[0]), (long)a[1], (Res)(int)a[2], (float)a[3]); break;
                case "buy": sim.PlayerBuy(state.GetSettlement((int)a[0]), (Res)(int)a[1], (int)a[2], (long)a[3], (int)a[4]); break;
                case "sell": sim.PlayerSell(state.GetSettlement((int)a[0]), (Res)(int)a[1], (int)a[2], (long)a[3]); break;
                case "killed": sim.PlayerKilledMember(state.GetSettlement((int)a[0]), (long)a[1], (bool)a[2]); break;
                case "died": sim.MemberDied(state.GetSettlement((int)a[0]), (bool)a[1]); break;
                case "attacked": sim.PlayerAttackedMember(state.GetFaction((int)a[0]), (long)a[1]); break;
                case "damaged": sim.PlayerDamagedProperty(state.GetFaction((int)a[0]), (long)a[1]); break;
                case "stole": sim.PlayerStole(state.GetFaction((int)a[0]), (long)a[1], (float)a[2]); break;
                case "helped": sim.PlayerHelped(state.GetFaction((int)a[0]), (long)a[1], (float)a[2]); break;
                case "rep": sim.AddReputation(state.GetFaction((int)a[0]), (long)a[1], (float)a[2]); break;
                case "name": sim.PlayerRel(state.GetFaction((int)a[0]), (long)a[1]).Name = (string)a[2]; break;
                case "stock":
                    Settlement s = state.GetSettlement((int)a[0]);
                    if (s != null) s.Stock[(int)a[1]] = Mathf.Max(0, s.Stock[(int)a[1]] + (float)a[2]);
                    break;
                case "found":
                    List<int> seen;
                    if (!state.Discovered.TryGetValue((long)a[0], out seen)) state.Discovered[(long)a[0]] = seen = new List<int>();
                    if (!seen.Contains((int)a[1])) seen.Add((int)a[1]);
                    break;
            }
        }

        // Each one still does it here (so the guest sees it at once), and also sends it to the host to do on the world.

        public static DiploResult PlayerDeclareWar(Faction f, long pid) { DiploResult r = SimHost.Sim.PlayerDeclareWar(f, pid); Send("war", f.Id, pid); return r; }
        public static DiploResult PlayerProposePeace(Faction f, long pid, int coins) { DiploResult r = SimHost.Sim.PlayerProposePeace(f, pid, coins); Send("peace", f.Id, pid, coins); return r; }
        public static DiploResult PlayerProposeAlliance(Faction f, long pid) { DiploResult r = SimHost.Sim.PlayerProposeAlliance(f, pid); Send("ally", f.Id, pid); return r; }
        public static DiploResult PlayerBreakAlliance(Faction f, long pid) { DiploResult r = SimHost.Sim.PlayerBreakAlliance(f, pid); Send("unally", f.Id, pid); return r; }
        public static float PlayerGift(Settlement s, long pid, Res res, float amount) { float r = SimHost.Sim.PlayerGift(s, pid, res, amount); Send("gift", s.Id, pid, (int)res, amount); return r; }
        public static int PlayerBuy(Settlement s, Res res, int amount, long pid, int coins) { int r = SimHost.Sim.PlayerBuy(s, res, amount, pid, coins); Send("buy", s.Id, (int)res, amount, pid, coins); return r; }
        public static int PlayerSell(Settlement s, Res res, int amount, long pid) { int r = SimHost.Sim.PlayerSell(s, res, amount, pid); Send("sell", s.Id, (int)res, amount, pid); return r; }
        public static void PlayerKilledMember(Settlement s, long pid, bool soldier) { SimHost.Sim.PlayerKilledMember(s, pid, soldier); Send("killed", s.Id, pid, soldier); }
        public static void MemberDied(Settlement s, bool soldier) { SimHost.Sim.MemberDied(s, soldier); Send("died", s.Id, soldier); }
        public static void PlayerAttackedMember(Faction f, long pid) { SimHost.Sim.PlayerAttackedMember(f, pid); Send("attacked", f.Id, pid); }
        public static void PlayerDamagedProperty(Faction f, long pid) { SimHost.Sim.PlayerDamagedProperty(f, pid); Send("damaged", f.Id, pid); }
        public static bool PlayerStole(Faction f, long pid, float value) { bool r = SimHost.Sim.PlayerStole(f, pid, value); Send("stole", f.Id, pid, value); return r; }
        public static void PlayerHelped(Faction f, long pid, float weight) { SimHost.Sim.PlayerHelped(f, pid, weight); Send("helped", f.Id, pid, weight); }
        public static void AddReputation(Faction f, long pid, float delta) { SimHost.Sim.AddReputation(f, pid, delta); Send("rep", f.Id, pid, delta); }
        public static void NamePlayer(Faction f, long pid, string name) { if (f == null) return; SimHost.Sim.PlayerRel(f, pid).Name = name; Send("name", f.Id, pid, name); }
        public static void AddStock(Settlement s, Res res, float delta)
        {
            s.Stock[(int)res] = Mathf.Max(0, s.Stock[(int)res] + delta);
            Send("stock", s.Id, (int)res, delta);
        }
        public static void Discover(long pid, int settlementId) { Send("found", pid, settlementId); }
    }
}
