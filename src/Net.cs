using System.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Managers;
using LivingFactions.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace LivingFactions;

internal static class Net
{
    private static Jotunn.Entities.CustomRPC _state, _duty, _call, _report, _raid, _dev, _alarm;

    // One writer per settlement: each settlement goes to the player nearest to it, within reach. A holder keeps it while
    // still near, and with nobody in reach the assignment is dropped.
    private static readonly Dictionary<int, long> Builders = new();

    // Who keeps stone roads: every player with no lower-id player within 260 m of them.
    private static readonly HashSet<long> RoadKeepers = new();
    private static string _dutySent = "";
    private static double _lastEventDay = double.NaN;

    // A builder reports what it has actually placed, and the host writes it into the settlements themselves. So the next
    // state broadcast carries the world instead of undoing it.
    private struct Progress
    {
        public int Pieces;
        public int TerrainRev;
        public int LayoutRev;
        public float GroundY;
        public string Wall;

        public bool Same(Progress o) =>
            Pieces == o.Pieces
            && TerrainRev == o.TerrainRev
            && LayoutRev == o.LayoutRev
            && Wall == o.Wall
            && (GroundY == o.GroundY || float.IsNaN(GroundY) && float.IsNaN(o.GroundY));
    }

    private static readonly Dictionary<long, Progress> Known = new();
    private static readonly Dictionary<long, Progress> Unconfirmed = new();

    public static bool IsHost =>
        ZNet.instance != null
        && ZNet.instance.IsServer();

    public static bool IsDedicated =>
        ZNet.instance != null
        && ZNet.instance.IsDedicated();

    private static long Me => ZNet.GetUID();

    private static bool Alone => ZNet.instance == null || ZNet.instance.GetPeers().Count == 0;

    public static void Init()
    {
        _state = NetworkManager.Instance.AddRPC("LF_State", null, OnState);
        _duty = NetworkManager.Instance.AddRPC("LF_Duty", null, OnDuty);
        _raid = NetworkManager.Instance.AddRPC("LF_Raid", null, OnRaid);
        _call = NetworkManager.Instance.AddRPC("LF_Call", OnCall, null);
        _report = NetworkManager.Instance.AddRPC("LF_Report", OnReport, null);
        _dev = NetworkManager.Instance.AddRPC("LF_Dev", OnDev, null);
        // Handled on both sides: a witness's client tells the host, which relays to the other peers.
        _alarm = NetworkManager.Instance.AddRPC("LF_Alarm", OnAlarm, OnAlarm);
    }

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

    /// <summary>Leaving a game, rather than loading one: a guest's view of a world it wasn't saving is discarded here.</summary>
    public static void ResetGuest()
    {
        Known.Clear();
        Unconfirmed.Clear();
        _nextReport = 0f;
    }

    public static bool IsBuilder(Settlement s)
    {
        if (IsDedicated)
        {
            return false;
        }

        if (IsHost && Alone)
        {
            return true;
        }

        return Builders.TryGetValue(s.Id, out var chosen) && chosen == Me;
    }

    /// <summary>Whether this machine should keep the world's stone roads: the host when it plays alone, and otherwise whoever
    /// the host elected. A dedicated server has nowhere to build.</summary>
    public static bool KeepsRoads
    {
        get
        {
            if (IsDedicated)
            {
                return false;
            }

            if (IsHost && Alone)
            {
                return true;
            }

            return RoadKeepers.Contains(Me);
        }
    }

    // Everyone who can build, as positions: this machine's own player unless it's a dedicated server, and every ready peer.
    private static List<KeyValuePair<long, Vector3>> Players()
    {
        var all = new List<KeyValuePair<long, Vector3>>();
        if (!IsDedicated && Player.m_localPlayer != null)
        {
            all.Add(new KeyValuePair<long, Vector3>(Me, Player.m_localPlayer.transform.position));
        }

        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (peer.IsReady())
            {
                all.Add(new KeyValuePair<long, Vector3>(peer.m_uid, peer.m_refPos));
            }
        }

        return all;
    }

    // Runs on the host. Each settlement goes to the nearest player within 230 m — unless its holder still stands within
    // 270 m of it, so two people ranging past at nearly equal distances don't trade it back and forth.
    //
    // Stone roads aren't split per settlement: each player keeps them unless a player with a lower id is within 260 m,
    // so two players close together never write the same stones.
    private static void AssignDuties()
    {
        var peers = Players();

        foreach (var s in SimHost.Sim.State.Settlements)
        {
            var where = new Vector3(s.Pos.X, 0f, s.Pos.Z);
            bool assigned = Builders.TryGetValue(s.Id, out var chosen);

            long wanted = 0;
            bool holderStillNear = false;
            float best = 230f;

            foreach (var peer in peers)
            {
                float d = Utils.DistanceXZ(peer.Value, where);
                if (assigned && peer.Key == chosen && d < 270f)
                {
                    holderStillNear = true;
                }

                if (d < best)
                {
                    best = d;
                    wanted = peer.Key;
                }
            }

            // Hand over only when the holder has left; with nobody in reach the assignment is dropped.
            if (!holderStillNear)
            {
                if (wanted != 0)
                {
                    Builders[s.Id] = wanted;
                }
                else if (assigned)
                {
                    Builders.Remove(s.Id);
                }
            }
        }

        RoadKeepers.Clear();
        foreach (var peer in peers)
        {
            bool keepsRoads = true;
            foreach (var other in peers)
            {
                if (other.Key < peer.Key && Utils.DistanceXZ(peer.Value, other.Value) < 260f)
                {
                    keepsRoads = false;
                }
            }

            if (keepsRoads)
            {
                RoadKeepers.Add(peer.Key);
            }
        }

        var sb = new StringBuilder();
        foreach (var entry in Builders)
        {
            sb.Append(entry.Key).Append(':').Append(entry.Value).Append(',');
        }

        sb.Append('|');
        foreach (long uid in RoadKeepers)
        {
            sb.Append(uid).Append(',');
        }

        var text = sb.ToString();
        if (text == _dutySent)
        {
            return;
        }

        _dutySent = text;
        var pkg = new ZPackage();
        pkg.Write(text);
        _duty.SendPackage(ZNet.instance.GetPeers(), pkg);
    }

    private static IEnumerator OnDuty(long sender, ZPackage pkg)
    {
        var parts = pkg.ReadString().Split('|');
        Builders.Clear();
        RoadKeepers.Clear();

        foreach (var item in parts[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = item.Split(':');
            Builders[int.Parse(pair[0], CultureInfo.InvariantCulture)] = long.Parse(pair[1], CultureInfo.InvariantCulture);
        }

        if (parts.Length > 1)
        {
            foreach (var item in parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                RoadKeepers.Add(long.Parse(item, CultureInfo.InvariantCulture));
            }
        }

        yield break;
    }

    // ---- host ----
    private static float _nextDuty;
    private static float _nextState;

    // A peer joining doesn't raise the dirty flag, so without this the regular state pushes — at most every 8 seconds,
    // skipped in quiet stretches — were all the player ever got. Notice who's there and answer, within a second.
    private static int _peersSeen;

    private static bool _dirty;

    public static void HostUpdate()
    {
        if (Alone)
        {
            _peersSeen = 0;
            return;
        }

        int peerCount = ZNet.instance.GetPeers().Count;
        if (peerCount != _peersSeen)
        {
            _peersSeen = peerCount;
            _dirty = true;

            // Who builds what depends on who's here, so the duties are resent and the state goes out within a second.
            _dutySent = "";
            _nextState = Mathf.Min(_nextState, Time.unscaledTime + 1f);
        }

        if (Time.unscaledTime >= _nextDuty)
        {
            _nextDuty = Time.unscaledTime + 1f;
            AssignDuties();
        }

        if (Time.unscaledTime < _nextState && (!_dirty || Time.unscaledTime < _nextState - 7f))
        {
            return;
        }

        _nextState = Time.unscaledTime + 8f;
        _dirty = false;

        var pkg = new ZPackage();
        pkg.Write(JsonConvert.SerializeObject(SimHost.Sim.State, Formatting.None));
        _state.SendPackage(ZNet.instance.GetPeers(), pkg);
    }

    // ---- peer -> host ----
    // A settlement id and a building id packed into one key.
    private static long Key(int settlementId, int buildingId) => ((long)settlementId << 32) | (uint)buildingId;

    private static Progress Of(Building b) => new()
    {
        Pieces = b.SpawnedPieces,
        GroundY = b.GroundY,
        TerrainRev = b.TerrainRev,
        LayoutRev = b.LayoutRev,
        Wall = b.Wall ?? "",
    };

    private static IEnumerator OnState(long sender, ZPackage pkg)
    {
        WorldState incoming;
        try
        {
            incoming = SimHost.ParseState(pkg.ReadString(), "faction state sent by the host");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not read the faction state sent by the host: {e}");
            yield break;
        }

        if (incoming == null)
        {
            yield break;
        }

        if (IsHost)
        {
            yield break;
        }

        // A different epoch is another world: what this client remembers about the old one doesn't apply.
        bool anotherWorld = SimHost.Active && incoming.Epoch != SimHost.Sim.State.Epoch;
        if (SimHost.Active && !anotherWorld)
        {
            // The same world: send what's still unconfirmed first, so the host's next state can carry it.
            ReportProgress();
        }

        Known.Clear();
        foreach (var s in incoming.Settlements)
        {
            foreach (var b in s.Buildings)
            {
                // A report the host hasn't echoed yet stays as this client reported it.
                long key = Key(s.Id, b.Id);
                if (!anotherWorld
                    && Unconfirmed.TryGetValue(key, out var unacknowledged))
                {
                    // An echoed report is an acknowledgement.
                    if (unacknowledged.Same(Of(b)))
                    {
                        Unconfirmed.Remove(key);
                    }
                    else
                    {
                        b.SpawnedPieces = unacknowledged.Pieces;
                        b.GroundY = unacknowledged.GroundY;
                        b.TerrainRev = unacknowledged.TerrainRev;
                        b.LayoutRev = unacknowledged.LayoutRev;
                        b.Wall = unacknowledged.Wall;
                    }
                }

                Known[key] = Of(b);
            }
        }

        bool firstWorld = !SimHost.Active;
        SimHost.SetMirror(incoming);
        if (anotherWorld)
        {
            // Another world: take its buildings as known, once the mirror holds it.
            foreach (var s in incoming.Settlements)
            {
                foreach (var b in s.Buildings)
                {
                    Known[Key(s.Id, b.Id)] = Of(b);
                }
            }
        }

        if (firstWorld)
        {
            Plugin.Log.LogInfo($"Faction state received from the host: {incoming.Factions.Count} factions, {incoming.Settlements.Count} settlements, day {incoming.Day:0.0}");
        }

        double seen = _lastEventDay;
        foreach (var e in incoming.Chronicle)
        {
            // Only events newer than the last one seen; the first state sets the mark without announcing anything.
            if (!double.IsNaN(_lastEventDay) && e.Day > _lastEventDay)
            {
                SimHost.Announce(e);
            }

            if (double.IsNaN(seen) || e.Day > seen)
            {
                seen = e.Day;
            }
        }

        _lastEventDay = double.IsNaN(seen) ? 0.0 : seen;
        yield break;
    }

    // The host's only way to know what a builder has actually done.
    private static float _nextReport;

    public static void ClientUpdate()
    {
        if (!SimHost.Active || Time.unscaledTime < _nextReport)
        {
            return;
        }

        _nextReport = Time.unscaledTime + 1f;
        ReportProgress();
    }

    private static void ReportProgress()
    {
        var report = new ZPackage();
        int count = 0;

        foreach (var s in SimHost.Sim.State.Settlements)
        {
            foreach (var b in s.Buildings)
            {
                long key = Key(s.Id, b.Id);
                var now = Of(b);

                // Repeat until the host's new state has caught up, not once per change: a report that went missing must come
                // round again.
                if (!Known.TryGetValue(key, out var seen) || !seen.Same(now) || Unconfirmed.ContainsKey(key))
                {
                    Known[key] = now;
                    Unconfirmed[key] = now;
                    report.Write(s.Id);
                    report.Write(b.Id);
                    report.Write(now.Pieces);
                    report.Write(now.GroundY);
                    report.Write(now.TerrainRev);
                    report.Write(now.LayoutRev);
                    report.Write(now.Wall);
                    count++;
                }
            }
        }

        if (count == 0)
        {
            return;
        }

        var pkg = new ZPackage();
        pkg.Write(count);
        pkg.Write(report.GetArray());
        _report.SendPackage(ZNet.instance.GetServerPeer().m_uid, pkg);
    }

    /// <summary>One burst in, applied only to settlements the sender was assigned to build.</summary>
    private static IEnumerator OnReport(long sender, ZPackage framed)
    {
        if (!SimHost.Active || !IsHost)
        {
            yield break;
        }

        if (!ReadReport(framed, out var entries))
        {
            yield break;
        }

        bool changed = false;
        foreach (var entry in entries)
        {
            long key = entry.Key;
            var p = entry.Value;
            int sid = (int)(key >> 32), bid = (int)(uint)key;
            var s = SimHost.Sim.State.GetSettlement(sid);
            if (s == null || !Builders.TryGetValue(sid, out var chosen) || chosen != sender)
            {
                continue;
            }

            foreach (var b in s.Buildings)
            {
                if (b.Id == bid)
                {
                    b.SpawnedPieces = p.Pieces;
                    b.GroundY = p.GroundY;
                    b.TerrainRev = p.TerrainRev;
                    b.LayoutRev = p.LayoutRev;
                    b.Wall = p.Wall;
                    changed = true;
                    break;
                }
            }
        }

        if (changed)
        {
            _dirty = true;
        }
    }

    /// <summary>A burst read off the wire, checked before <see cref="OnReport"/> believes any of it.</summary>
    private static bool ReadReport(ZPackage framed, out List<KeyValuePair<long, Progress>> entries)
    {
        entries = null;
        if (framed == null || framed.Size() > 4194304)
        {
            return false;
        }

        try
        {
            int count = framed.ReadInt();
            if (count is < 1 or > 4096)
            {
                return false;
            }

            int size = framed.ReadInt();
            if (size < 0 || size > framed.Size() - framed.GetPos())
            {
                return false;
            }

            var rest = new ZPackage(framed.ReadByteArray(size));
            var list = new List<KeyValuePair<long, Progress>>(count);
            for (int i = 0; i < count; i++)
            {
                int sid = rest.ReadInt(), bid = rest.ReadInt();
                var p = new Progress
                {
                    Pieces = rest.ReadInt(),
                    GroundY = rest.ReadSingle(),
                    TerrainRev = rest.ReadInt(),
                    LayoutRev = rest.ReadInt(),
                    Wall = rest.ReadString(),
                };
                if (!(p.Pieces == 0 && float.IsNaN(p.GroundY)) && !Finite(p.GroundY))
                {
                    return false;
                }

                // Checked here, not where they're applied.
                if (p.Pieces is < 0 or > 1000000 || p.TerrainRev < 0 || p.LayoutRev < 0 || p.Wall == null || p.Wall.Length > 512)
                {
                    return false;
                }

                list.Add(new KeyValuePair<long, Progress>(Key(sid, bid), p));
            }

            entries = list;
            return true;
        }
        catch (Exception e)
        {
            if (Plugin.Log != null) // a test host has no BepInEx window open
            {
                Plugin.Log.LogWarning($"Rejected a malformed building report: {e.Message}");
            }

            return false;
        }
    }

    // Ask the target settlement's builder to stage the raid: it decides the target and broadcasts the result as usual.
    /// <summary>Stage a raid here when playing alone or when this machine builds the target; otherwise ask the target's
    /// builder and return false.</summary>
    public static bool StageRaid(Settlement from, Settlement target, float committed)
    {
        if (!Alone && Builders.TryGetValue(target.Id, out var builder) && builder != Me)
        {
            var pkg = new ZPackage();
            pkg.Write(from.Id);
            pkg.Write(target.Id);
            pkg.Write(committed);
            _raid.SendPackage(builder, pkg);
            return false;
        }

        return Raids.Stage(from, target, committed);
    }

    private static IEnumerator OnRaid(long sender, ZPackage pkg)
    {
        int from = pkg.ReadInt();
        int target = pkg.ReadInt();
        float committed = pkg.ReadSingle();

        if (!SimHost.Active)
        {
            yield break;
        }

        var fs = SimHost.Sim.State.GetSettlement(from);
        var ts = SimHost.Sim.State.GetSettlement(target);
        if (fs != null && ts != null)
        {
            Raids.Stage(fs, ts, committed);
        }

        yield break;
    }

    /// <summary>Raise the alarm for a theft everywhere: this client's own world now, and the host plus every other peer,
    /// who can't otherwise see someone else's overnight raid.</summary>
    public static void RaiseAlarm(Settlement s, Player thief, Vector3 where)
    {
        NightThief.Alarm(s, thief, where);
        var f = SimHost.Sim.State.GetFaction(s.FactionId);
        if (f != null)
        {
            // Theft at night counts as an attack on the people of that faction.
            PlayerAttackedMember(f, thief.GetPlayerID(), 3f);
        }

        if (_alarm == null || ZRoutedRpc.instance == null || IsHost && Alone)
        {
            return;
        }

        var zn = thief.GetComponent<ZNetView>();
        if (zn == null || !zn.IsValid())
        {
            // The alarm already went off locally; a thief that can't be addressed isn't relayed.
            return;
        }

        var pkg = new ZPackage();
        pkg.Write(s.Id);
        pkg.Write(zn.GetZDO().m_uid);
        pkg.Write(where);

        if (IsHost)
        {
            _alarm.SendPackage(0L, pkg); // server broadcasts to every client
            return;
        }

        var server = ZNet.instance.GetServerPeer();
        if (server != null)
        {
            _alarm.SendPackage(server.m_uid, pkg); // the host relays to every other peer
        }
    }

    private static IEnumerator OnAlarm(long sender, ZPackage pkg)
    {
        if (!SimHost.Active || sender == Me)
        {
            yield break;
        }

        if (!ReadAlarm(pkg, out int id, out var thiefId, out var where))
        {
            yield break;
        }

        var s = SimHost.Sim.State.GetSettlement(id);
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(thiefId) : null;
        var thief = go != null ? go.GetComponent<Player>() : null;
        if (s == null || thief == null)
        {
            // The thief isn't loaded here: nothing to show.
            yield break;
        }

        if (IsHost)
        {
            var peer = ZNet.instance.GetPeers().Find(p => p.m_uid == sender && p.IsReady());
            if (peer == null || !AlarmIdentityMatches(sender, peer.m_uid, peer.m_playerID, thief.GetPlayerID())
                || !EnvMan.IsNight() || !NightThief.WithinReach(s, thief.transform.position) || !NightThief.WithinReach(s, where))
            {
                Plugin.Log.LogWarning("Rejected a theft alarm with an invalid sender or location");
                yield break;
            }

            NightThief.Alarm(s, thief, where);
            var others = ZNet.instance.GetPeers().Where(p => p.m_uid != sender && p.IsReady()).ToList();
            if (others.Count > 0)
            {
                _alarm.SendPackage(others, pkg);
            }
        }
        else
        {
            var host = ZNet.instance.GetServerPeer();
            if (host == null || sender != host.m_uid)
            {
                yield break;
            }

            NightThief.Alarm(s, thief, where);
        }
    }

    /// <summary>The network RPC already knows which peer the message came from. A malicious player could otherwise put another
    /// player's ID in the alarm payload and turn their own theft into that victim's false-flag war.</summary>
    private static bool AlarmIdentityMatches(long sender, long peerUid, long peerPlayerId, long thiefPlayerId) =>
        sender != 0L && sender == peerUid && peerPlayerId != 0L && peerPlayerId == thiefPlayerId;

    /// <summary>Strict, non-throwing decode for the host relay: the RPC payload is attacker-controlled, and every field must be
    /// present and finite before the alarm or relay path can use it.</summary>
    private static bool ReadAlarm(ZPackage pkg, out int id, out ZDOID thief, out Vector3 where)
    {
        id = 0;
        thief = default;
        where = default;
        if (pkg == null || pkg.Size() > 64)
        {
            return false;
        }

        try
        {
            id = pkg.ReadInt();
            thief = pkg.ReadZDOID();
            where = pkg.ReadVector3();
            return id > 0
                && pkg.GetPos() == pkg.Size()
                && !float.IsNaN(where.x) && !float.IsInfinity(where.x)
                && !float.IsNaN(where.y) && !float.IsInfinity(where.y)
                && !float.IsNaN(where.z) && !float.IsInfinity(where.z);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // ---- dev tools from a remote client ----
    /// <summary>Run a command line on the host: here if this is the host, over the wire otherwise. The answer comes back
    /// later in the host's log.</summary>
    public static string DevOnHost(string command)
    {
        if (IsHost)
        {
            return Commands.Run(command);
        }

        var pkg = new ZPackage();
        pkg.Write(command);
        _dev.SendPackage(ZNet.instance.GetServerPeer().m_uid, pkg);
        return $"asked the host to run: {command}";
    }

    private static IEnumerator OnDev(long sender, ZPackage pkg)
    {
        var command = pkg.ReadString();

        if (!ModConfig.DevTools.Value || !IsHost)
        {
            yield break;
        }

        string answer;
        try
        {
            answer = Commands.Run(command);
        }
        catch (Exception e)
        {
            answer = "ERROR " + e.Message;
        }

        Plugin.Log.LogInfo($"[dev] for a guest: {command} => {(answer.Length > 300 ? answer.Substring(0, 300) : answer)}");
        _dirty = true; // their world changed — push it on the next tick
        yield break;
    }

    /// <summary>One line describing this machine's network role and duties.</summary>
    public static string Describe()
    {
        var sb = new StringBuilder();
        sb.Append(
            IsDedicated ? "dedicated server" :
            IsHost ? (Alone ? "host, alone" : $"host with {ZNet.instance.GetPeers().Count} guests") :
            "guest");
        sb.Append(", epoch ").Append(SimHost.Sim != null ? SimHost.Sim.State.Epoch : -1);
        sb.Append(", builds settlements ");

        int mine = 0;
        foreach (var entry in Builders.OrderBy(k => k.Key))
        {
            if (entry.Value == Me)
            {
                sb.Append('[').Append(entry.Key).Append(']');
                mine++;
            }
        }

        if (mine == 0)
        {
            sb.Append("none");
        }

        sb.Append(", keeps roads ").Append(KeepsRoads);
        sb.Append(", unconfirmed building reports ").Append(Unconfirmed.Count);
        return sb.ToString();
    }

    // Everything a guest's player can cause the simulation to do goes to the host as the same operation, with the same
    // arguments. The host checks the sender and every argument before applying it.
    private static void Send(string what, params object[] args)
    {
        if (IsHost || ZRoutedRpc.instance == null)
        {
            return;
        }

        var pkg = new ZPackage();
        pkg.Write(what);
        pkg.Write(args.Length);
        foreach (object o in args)
        {
            if (o is int i)
            {
                pkg.Write((byte)0);
                pkg.Write(i);
            }
            else if (o is long l)
            {
                pkg.Write((byte)1);
                pkg.Write(l);
            }
            else if (o is float f)
            {
                pkg.Write((byte)2);
                pkg.Write(f);
            }
            else if (o is bool b)
            {
                pkg.Write((byte)3);
                pkg.Write(b);
            }
            else
            {
                pkg.Write((byte)4);
                pkg.Write(o?.ToString() ?? "");
            }
        }

        _call.SendPackage(ZNet.instance.GetServerPeer().m_uid, pkg);
    }

    private static IEnumerator OnCall(long sender, ZPackage pkg)
    {
        if (!SimHost.Active || !IsHost)
        {
            yield break;
        }

        if (!ReadCall(pkg, out var what, out var a))
        {
            yield break;
        }

        // An operation that a player does by their own hand must name the sender's own player. A
        // kill, and the thanks or offence it earns, is reported by the machine that owns the one
        // who fell, and names the killer, who may be another player.
        int pidArg = DirectPlayerArgument(what);
        if (pidArg >= 0)
        {
            var peer = ZNet.instance.GetPeers().Find(p => p.m_uid == sender && p.IsReady());
            if (peer == null || peer.m_playerID == 0 || pidArg >= a.Length || a[pidArg] is not long named || named != peer.m_playerID)
            {
                Plugin.Log.LogWarning($"Rejected player action with an unmatched sender: {what}");
                yield break;
            }
        }

        try
        {
            Apply(what, a);
            _dirty = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"A player's '{what}' could not be applied: {e.Message}");
        }
    }

    /// <summary>Which argument names the acting player, or -1 when none does.</summary>
    private static int DirectPlayerArgument(string what)
    {
        return what switch
        {
            "war" or "peace" or "ally" or "gift" or "unally" or "damaged" or "stole" or "rep" => 1,
            "buy" or "sell" => 3,
            "found" => 0,
            _ => -1,
        };
    }

    private static bool ReadCall(ZPackage pkg, out string what, out object[] args)
    {
        what = null;
        args = null;
        if (pkg == null || pkg.Size() > 65536)
        {
            return false;
        }

        try
        {
            what = pkg.ReadString();
            int count = pkg.ReadInt();
            if (count is < 0 or > 16 || what.Length > 64)
            {
                return false;
            }

            var read = new object[count];
            for (int i = 0; i < count; i++)
            {
                switch (pkg.ReadByte())
                {
                    case 0:
                        read[i] = pkg.ReadInt();
                        break;
                    case 1:
                        read[i] = pkg.ReadLong();
                        break;
                    case 2:
                        float f = pkg.ReadSingle();
                        if (float.IsNaN(f) || float.IsInfinity(f))
                        {
                            return false;
                        }

                        read[i] = f;
                        break;
                    case 3:
                        read[i] = pkg.ReadBool();
                        break;
                    case 4:
                        string str = pkg.ReadString();
                        if (str.Length > 1024)
                        {
                            return false;
                        }

                        read[i] = str;
                        break;
                    default:
                        return false;
                }
            }

            args = read;
            return true;
        }
        catch (Exception e)
        {
            if (Plugin.Log != null) // a test host has no BepInEx window open
            {
                Plugin.Log.LogWarning($"Rejected a malformed player action: {e.Message}");
            }

            return false;
        }
    }

    // Argument readers: each checks the type at its position and, for floats, that the value is finite.
    private static bool Finite(float v) => !(float.IsNaN(v) || float.IsInfinity(v));

    private static bool IntArg(object[] a, int at, out int v)
    {
        v = 0;
        if (a == null || at >= a.Length || a[at] is not int)
        {
            return false;
        }

        v = (int)a[at];
        return true;
    }

    private static bool LongArg(object[] a, int at, out long v)
    {
        v = 0;
        if (a == null || at >= a.Length || a[at] is not long)
        {
            return false;
        }

        v = (long)a[at];
        return true;
    }

    private static bool FloatArg(object[] a, int at, out float v)
    {
        v = 0;
        if (a == null || at >= a.Length || a[at] is not float)
        {
            return false;
        }

        v = (float)a[at];
        return Finite(v);
    }

    private static bool BoolArg(object[] a, int at, out bool v)
    {
        v = false;
        if (a == null || at >= a.Length || a[at] is not bool)
        {
            return false;
        }

        v = (bool)a[at];
        return true;
    }

    private static bool StrArg(object[] a, int at, out string v)
    {
        v = "";
        if (a == null || at >= a.Length || a[at] is not string)
        {
            return false;
        }

        v = (string)a[at];
        return v.Length <= 64 && v.IndexOf('\n') < 0 && v.IndexOf('\r') < 0;
    }

    private static void Malformed(string what) => Plugin.Log.LogWarning($"Ignored a malformed '{what}' from a guest.");
    // One decoded call applied to the host's simulation; each case checks its own arguments first.
    private static void Apply(string what, object[] a)
    {
        var sim = SimHost.Sim;
        var st = sim.State;
        switch (what)
        {
            case "war" or "ally" or "unally":
                if (!IntArg(a, 0, out int f1) || !LongArg(a, 1, out long p1) || st.GetFaction(f1) == null) { Malformed(what); return; }

                var fac1 = st.GetFaction(f1);
                if (what == "war")
                {
                    sim.PlayerDeclareWar(fac1, p1);
                }
                else if (what == "ally")
                {
                    sim.PlayerProposeAlliance(fac1, p1);
                }
                else
                {
                    sim.PlayerBreakAlliance(fac1, p1);
                }

                break;
            case "peace":
                if (!IntArg(a, 0, out int f2) || !LongArg(a, 1, out long p2) || !IntArg(a, 2, out int c2) || c2 is < 0 or > 1000000 || st.GetFaction(f2) == null) { Malformed(what); return; }

                sim.PlayerProposePeace(st.GetFaction(f2), p2, c2);
                break;
            case "gift":
                if (!IntArg(a, 0, out int s3) || !LongArg(a, 1, out long p3) || !IntArg(a, 2, out int r3) || !FloatArg(a, 3, out float amt) || amt <= 0f || amt > 1e6f || r3 is < 0 or > 4 || st.GetSettlement(s3) == null) { Malformed(what); return; }

                sim.PlayerGift(st.GetSettlement(s3), p3, (Res)r3, amt);
                break;
            case "buy":
                if (!IntArg(a, 0, out int s4) || !IntArg(a, 1, out int r4) || !IntArg(a, 2, out int n4) || !LongArg(a, 3, out long p4) || !IntArg(a, 4, out int x4) || n4 <= 0 || n4 > 100000 || x4 is < 0 or > 1000000 || r4 is < 0 or > 4 || st.GetSettlement(s4) == null) { Malformed(what); return; }

                sim.PlayerBuy(st.GetSettlement(s4), (Res)r4, n4, p4, x4);
                break;
            case "sell":
                if (!IntArg(a, 0, out int s5) || !IntArg(a, 1, out int r5) || !IntArg(a, 2, out int n5) || !LongArg(a, 3, out long p5) || n5 <= 0 || n5 > 100000 || r5 is < 0 or > 4 || st.GetSettlement(s5) == null) { Malformed(what); return; }

                sim.PlayerSell(st.GetSettlement(s5), (Res)r5, n5, p5);
                break;
            case "killed":
                if (!IntArg(a, 0, out int s6) || !LongArg(a, 1, out long p6) || a.Length < 6 || a[2] is not bool || a[3] is not bool || a[4] is not bool || a[5] is not bool || st.GetSettlement(s6) == null) { Malformed(what); return; }

                sim.PlayerKilledMember(st.GetSettlement(s6), p6, (bool)a[2], (bool)a[3], (bool)a[4], (bool)a[5]);
                break;
            case "squadloss":
                if (!IntArg(a, 0, out int s7) || s7 < 0) { Malformed(what); return; }

                sim.SquadLoss(s7);
                break;
            case "wrecked":
                if (!IntArg(a, 0, out int s8) || !IntArg(a, 1, out int b8) || b8 < 0 || st.GetSettlement(s8) == null) { Malformed(what); return; }

                sim.BuildingWrecked(st.GetSettlement(s8), b8);
                break;
            case "chief":
                if (!IntArg(a, 0, out int s9) || st.GetSettlement(s9) is not { } sc || st.GetFaction(sc.FactionId) is not { } fc) { Malformed(what); return; }

                sim.ChiefFell(sc, fc);
                break;
            case "died":
                if (!IntArg(a, 0, out int s10) || !BoolArg(a, 1, out bool soldier) || st.GetSettlement(s10) == null) { Malformed(what); return; }

                sim.MemberDied(st.GetSettlement(s10), soldier);
                break;
            case "attacked":
                if (!IntArg(a, 0, out int f11) || !LongArg(a, 1, out long p11) || st.GetFaction(f11) == null) { Malformed(what); return; }

                float loss = 2f;
                if (a.Length > 2 && !FloatArg(a, 2, out loss)) { Malformed(what); return; }

                sim.PlayerAttackedMember(st.GetFaction(f11), p11, Mathf.Clamp(loss, 0f, 100f));
                break;
            case "damaged":
                if (!IntArg(a, 0, out int f12) || !LongArg(a, 1, out long p12) || st.GetFaction(f12) == null) { Malformed(what); return; }

                sim.PlayerDamagedProperty(st.GetFaction(f12), p12);
                break;
            case "stole":
                if (!IntArg(a, 0, out int f13) || !LongArg(a, 1, out long p13) || !FloatArg(a, 2, out float v13) || v13 < 0f || v13 > 1e6f || st.GetFaction(f13) == null) { Malformed(what); return; }

                sim.PlayerStole(st.GetFaction(f13), p13, v13);
                break;
            case "helped":
                if (!IntArg(a, 0, out int f14) || !LongArg(a, 1, out long p14) || !FloatArg(a, 2, out float hv) || hv < 0f || hv > 1000f || st.GetFaction(f14) == null) { Malformed(what); return; }

                sim.PlayerHelped(st.GetFaction(f14), p14, hv);
                break;
            case "rep":
                if (!IntArg(a, 0, out int f15) || !LongArg(a, 1, out long p15) || !FloatArg(a, 2, out float dv) || Mathf.Abs(dv) > 1000f || st.GetFaction(f15) == null) { Malformed(what); return; }

                string reason = a.Length > 3 && a[3] is string srWhy ? srWhy : "other";
                sim.AddReputation(st.GetFaction(f15), p15, dv, reason);
                break;
            case "name":
                if (!IntArg(a, 0, out int f16) || !LongArg(a, 1, out long p16) || !StrArg(a, 2, out string nv) || st.GetFaction(f16) == null) { Malformed(what); return; }

                sim.PlayerRel(st.GetFaction(f16), p16).Name = nv.Trim();
                break;
            case "stock":
                if (!IntArg(a, 0, out int s17) || !IntArg(a, 1, out int r17) || !FloatArg(a, 2, out float sv17) || Mathf.Abs(sv17) > 1e6f || r17 is < 0 or > 4) { Malformed(what); return; }

                var target17 = st.GetSettlement(s17);
                if (target17 == null) { Malformed(what); return; }

                target17.Stock[r17] = Mathf.Max(0f, target17.Stock[r17] + sv17);
                break;
            case "found":
                if (!LongArg(a, 0, out long p18) || !IntArg(a, 1, out int s18) || st.GetSettlement(s18) == null) { Malformed(what); return; }

                if (!st.Discovered.TryGetValue(p18, out var seen))
                {
                    st.Discovered[p18] = seen = [];
                }

                if (!seen.Contains(s18))
                {
                    seen.Add(s18);
                }

                break;
            default:
                Malformed(what);
                break;
        }
    }

    // Apply locally, then send to the host, which checks that any player named is the sender's own.
    public static DiploResult PlayerDeclareWar(Faction f, long pid)
    {
        var r = SimHost.Sim.PlayerDeclareWar(f, pid);
        Send("war", f.Id, pid);
        return r;
    }

    public static DiploResult PlayerProposePeace(Faction f, long pid, int coins)
    {
        var r = SimHost.Sim.PlayerProposePeace(f, pid, coins);
        Send("peace", f.Id, pid, coins);
        return r;
    }

    public static DiploResult PlayerProposeAlliance(Faction f, long pid)
    {
        var r = SimHost.Sim.PlayerProposeAlliance(f, pid);
        Send("ally", f.Id, pid);
        return r;
    }

    public static DiploResult PlayerBreakAlliance(Faction f, long pid)
    {
        var r = SimHost.Sim.PlayerBreakAlliance(f, pid);
        Send("unally", f.Id, pid);
        return r;
    }

    public static float PlayerGift(Settlement s, long pid, Res res, float amount)
    {
        float got = SimHost.Sim.PlayerGift(s, pid, res, amount);
        Send("gift", s.Id, pid, (int)res, amount);
        return got;
    }

    public static int PlayerBuy(Settlement s, Res res, int amount, long pid, int coins)
    {
        int got = SimHost.Sim.PlayerBuy(s, res, amount, pid, coins);
        Send("buy", s.Id, (int)res, amount, pid, coins);
        return got;
    }

    public static int PlayerSell(Settlement s, Res res, int amount, long pid)
    {
        int paid = SimHost.Sim.PlayerSell(s, res, amount, pid);
        Send("sell", s.Id, (int)res, amount, pid);
        return paid;
    }

    /// <summary>The witness flags, and whether the killing counts, travel with the kill.</summary>
    public static void PlayerKilledMember(Settlement s, long pid, bool soldier, bool witnessed = true, bool chief = false, bool counted = true)
    {
        SimHost.Sim.PlayerKilledMember(s, pid, soldier, witnessed, chief, counted);
        Send("killed", s.Id, pid, soldier, witnessed, chief, counted);
    }

    /// <summary>A wrecked building, applied here and reported to the host, who owns the simulation.</summary>
    public static void BuildingWrecked(Settlement s, int buildingId)
    {
        SimHost.Sim.BuildingWrecked(s, buildingId);
        Send("wrecked", s.Id, buildingId);
    }

    /// <summary>A lost squad, applied here and reported to the host, same as every other host-owned write.</summary>
    public static void SquadLoss(int squadId)
    {
        SimHost.Sim.SquadLoss(squadId);
        Send("squadloss", squadId);
    }

    /// <summary>A settlement's chief fell: apply it locally and report it to the host. Nothing happens when the settlement's
    /// faction is unknown.</summary>
    public static void ChiefFell(Settlement s)
    {
        var f = SimHost.Sim.State.GetFaction(s.FactionId);
        if (f == null)
        {
            return;
        }

        SimHost.Sim.ChiefFell(s, f);
        Send("chief", s.Id);
    }

    public static void MemberDied(Settlement s, bool soldier)
    {
        SimHost.Sim.MemberDied(s, soldier);
        Send("died", s.Id, soldier);
    }

    // Reputation is host-owned; a client's own write to its replica is overwritten on the next broadcast.
    public static void PlayerAttackedMember(Faction f, long pid, float loss = 2f)
    {
        SimHost.Sim.PlayerAttackedMember(f, pid, loss);
        Send("attacked", f.Id, pid, loss);
    }

    public static void PlayerDamagedProperty(Faction f, long pid)
    {
        SimHost.Sim.PlayerDamagedProperty(f, pid);
        Send("damaged", f.Id, pid);
    }

    public static bool PlayerStole(Faction f, long pid, float value)
    {
        bool caught = SimHost.Sim.PlayerStole(f, pid, value);
        Send("stole", f.Id, pid, value);
        return caught;
    }

    public static void PlayerHelped(Faction f, long pid, float weight)
    {
        SimHost.Sim.PlayerHelped(f, pid, weight);
        Send("helped", f.Id, pid, weight);
    }

    public static void AddReputation(Faction f, long pid, float delta, string why = "other")
    {
        SimHost.Sim.AddReputation(f, pid, delta, why);
        Send("rep", f.Id, pid, delta, why);
    }

    public static void NamePlayer(Faction f, long pid, string name)
    {
        if (f == null)
        {
            return;
        }

        SimHost.Sim.PlayerRel(f, pid).Name = name;
        Send("name", f.Id, pid, name);
    }

    // Change a settlement's stock here and on the host.
    public static void AddStock(Settlement s, Res res, float delta)
    {
        s.Stock[(int)res] = Mathf.Max(0f, s.Stock[(int)res] + delta);
        Send("stock", s.Id, (int)res, delta);
    }

    // Tell the host a player found a settlement; it is recorded on the host only.
    public static void Discover(long pid, int settlementId) => Send("found", pid, settlementId);
}
