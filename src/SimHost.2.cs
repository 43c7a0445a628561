using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using LivingFactions.Core;

namespace LivingFactions
{
    internal static class SimHost
    {
        public static Simulation Sim;
        private static string _savePath;
        private static bool _hooked;
        private const int SnapshotsKept = 60;
        private static string _restoredNote;
        public static readonly Queue<SimEvent> Pending = new Queue<SimEvent>();

        public static bool Active { get { return Sim != null; } }

        public static string DataDir => Path.Combine(BepInEx.Paths.ConfigPath, "LivingFactions");

        public static double DayLength => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800L;

        public static double WorldDay => ZNet.instance.GetTimeSeconds() / DayLength;

        public static void Update()
        {
            if (ZNet.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                if (Sim != null) Unload();
                return;
            }
            if (!ZNet.instance.IsServer()) { Net.ClientUpdate(); return; }
            if (Sim == null)
            {
                if (!WorldReady()) return;
                Load();
            }
            Sim.AdvanceTo(WorldDay + Sim.State.ClockOffset, 6);
            Net.HostUpdate();

            // Shows only once the local player has entered the world - at load time most HUD
            // calls are eaten by the loading screen
            if (_restoredNote != null && MessageHud.instance != null && Player.m_localPlayer != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_state_restored", _restoredNote));
                _restoredNote = null;
            }
        }

        /// <summary>Client side: take over a state the server sent, without a world to load it from.</summary>
        public static void SetMirror(WorldState state)
        {
            if (Sim == null)
            {
                Texts.Lang = ResolveLanguage();
                CustomItems.Rename();
            }
            // A big move in the world's clock (a rewind) takes up where the state says; a fresher
            // state (someone built) is picked up where it left off
            else if (state.Day < Sim.State.Day - 0.5)
            {
                Materializer.ForgetAudit();
            }
            Sim = new Simulation(state, new GameWorld(), ModConfig.ToBalance());
            Sim.PlayerBuyMult = Wares.BuyMultiplier;
        }

        private static bool WorldReady()
        {
            if (WorldGenerator.instance == null || EnvMan.instance == null) return false;
            // A dedicated host has no one to wait on; the zones are loaded at world start
            if (ZNet.instance.IsDedicated()) return ZoneSystem.instance.m_locationInstances.Count > 0;
            return Player.m_localPlayer != null;
        }

        private static void Load()
        {
            if (!_hooked) { ZNet.WorldSaveStarted += Save; _hooked = true; }

            var world = ZNet.instance.GetWorld();
            Directory.CreateDirectory(DataDir);
            _savePath = Path.Combine(DataDir, Sanitize(world.m_name) + "_" + world.m_uid + ".json");

            WorldState state = null;
            if (File.Exists(_savePath))
            {
                try
                {
                    state = JsonConvert.DeserializeObject<WorldState>(File.ReadAllText(_savePath));
                    Plugin.Log.LogInfo($"Loaded faction state: {state.Factions.Count} factions, {state.Settlements.Count} settlements, day {state.Day:0.0}");
                    state = MatchWorld(state);
                }
                catch (Exception e)
                {
                    var backup = _savePath + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    File.Copy(_savePath, backup, true);
                    Plugin.Log.LogError($"Could not read {_savePath} (kept as {backup}): {e}");
                }
            }
            if (state == null)
            {
                state = new WorldState { RngState = (ulong)world.m_seed * 2654435761UL + (ulong)world.m_uid + 77 };
            }

            Texts.Lang = ResolveLanguage();
            CustomItems.Rename();
            Install(state);

            if (!state.Seeded)
            {
                state.Steps = (long)Math.Floor(WorldDay * 24d);
                state.Day = state.Steps / 24d;
                Sim.Seed();
                Plugin.Log.LogInfo($"Seeded {state.Factions.Count} factions on day {state.Day:0.0}");
                foreach (var st in state.Settlements)
                {
                    Plugin.Log.LogInfo($"  {Sim.State.GetFaction(st.FactionId).Name}: {st.Name} at {st.Pos} ({st.Biome})");
                }
                Save();
            }
        }

        private static void Install(WorldState state)
        {
            if (Sim != null) Sim.EventRaised -= OnEvent;
            Sim = new Simulation(state, new GameWorld(), ModConfig.ToBalance());
            Sim.EventRaised += OnEvent;
            Sim.RaidInterceptor = Net.StageRaid;
            Sim.PlayerBuyMult = Wares.BuyMultiplier;
        }

        private static string HistoryDir => Path.Combine(Path.Combine(DataDir, "history"), Path.GetFileNameWithoutExtension(_savePath));

        /// <summary>
        /// Takes the world's clock back to where the faction state is. The state is written with
        /// the world, so the two should always agree; when they do not - a backup of the world
        /// got restored without the matching one of the state - the world keeps its small day
        /// numbers while the state carries on from the backup, and the factions only move once
        /// the world's clock finally catches up, months of time later.
        /// </summary>
        private static WorldState MatchWorld(WorldState state)
        {
            var worldTime = ZNet.instance.GetTimeSeconds();
            if (state.SavedAtTime <= worldTime + 60) return state;

            long bestTime = -1;
            string bestFile = null;
            if (Directory.Exists(HistoryDir))
            {
                foreach (var f in Directory.GetFiles(HistoryDir, "*.json.gz"))
                {
                    if (!long.TryParse(Path.GetFileName(f).Split('.')[0], out long t)) continue;
                    if (t > worldTime + 60) continue;
                    if (t > bestTime) { bestTime = t; bestFile = f; }
                }
            }
            if (bestFile == null)
            {
                Plugin.Log.LogWarning($"The world's clock ({worldTime:0} s) is behind the faction state ({state.SavedAtTime:0} s), as after restoring a backup, but no earlier copy of the state is kept; going on with this one.");
                return state;
            }

            try
            {
                using (var raw = File.OpenRead(bestFile))
                using (var gz = new GZipStream(raw, CompressionMode.Decompress))
                using (var read = new StreamReader(gz))
                {
                    var older = JsonConvert.DeserializeObject<WorldState>(read.ReadToEnd());
                    Plugin.Log.LogInfo($"The world was restored from a backup (clock {worldTime:0} s, state {state.SavedAtTime:0} s): faction state of {bestTime} s taken back, day {older.Day:0.0}");
                    // Keep the newer state aside rather than destroying it, and make a note of what happened
                    File.Copy(_savePath, _savePath + ".before-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
                    _restoredNote = older.Day.ToString("0");
                    return older;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not read the kept copy {bestFile}: {e.Message}");
                return state;
            }
        }

        /// <summary>
        /// The copies of the state that are kept, earliest first, with the day each was taken.
        /// Found by reading the first few bytes of each one, so the listing does not unpack
        /// megabytes of state in order to know what day it is; the files are time-stamped, so
        /// in order of that is in order of day as well.
        /// </summary>
        private static List<KeyValuePair<string, double>> KeptDays()
        {
            var kept = new List<KeyValuePair<string, double>>();
            if (!Directory.Exists(HistoryDir)) return kept;
            var files = Directory.GetFiles(HistoryDir, "*.json.gz");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var f in files)
            {
                try
                {
                    using (var raw = File.OpenRead(f))
                    using (var gz = new GZipStream(raw, CompressionMode.Decompress))
                    using (var read = new JsonTextReader(new StreamReader(gz)))
                    {
                        while (read.Read())
                            if (read.TokenType == JsonToken.PropertyName && read.Depth == 1 && (string)read.Value == "Day")
                            {
                                kept.Add(new KeyValuePair<string, double>(f, read.ReadAsDouble() ?? 0));
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Could not read the kept copy {f}: {e.Message}");
                }
            }
            return kept;
        }

        /// <summary>
        /// Takes the factions back to the copy from the latest world save not after the given
        /// day (day 12, or minus 12 to count back that many days). Buildings of settlements
        /// not standing where they stood then are removed; the rest are set right where someone
        /// is near. Hosts only - a client's state comes from the host, so rewinding the host's
        /// is enough.
        /// </summary>
        public static string Rewind(string[] args)
        {
            if (Sim == null) return "no faction simulation running";
            if (!ZNet.instance.IsServer()) return "only the host can take the factions back";
            var now = ZNet.instance.GetTimeSeconds();
            var kept = KeptDays().FindAll(k => long.TryParse(Path.GetFileName(k.Key).Split('.')[0], out var t) && t <= now + 60);

            if (args.Length < 2)
            {
                if (kept.Count == 0) return "no copies of the faction state are kept yet; one is made at every world save";
                var days = new List<string>();
                foreach (var k in kept) days.Add(k.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
                return "now day " + Sim.State.Day.ToString("0") + "; kept copies by day: " + string.Join(", ", days.ToArray())
                    + ". lf rewind <day> takes the factions back to the latest copy not after that day, lf rewind -<days> counts back from today";
            }

            if (!double.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var day))
                return "lf rewind <day>, or lf rewind -<days> to go back that many days";
            if (args[1].StartsWith("-")) day += Sim.State.Day;

            string file = null;
            double fileDay = -1;
            foreach (var k in kept)
                if (k.Value <= day + 0.05 && k.Value >= fileDay) { fileDay = k.Value; file = k.Key; }
            if (file == null)
            {
                return kept.Count == 0
                    ? "no copies of the faction state are kept yet"
                    : "no kept copy on or before day " + day.ToString("0") + "; the earliest is day " + kept[0].Value.ToString("0");
            }
            if (Math.Abs(fileDay - Sim.State.Day) < 0.05) return "the factions are on day " + fileDay.ToString("0") + " already";

            WorldState older;
            try
            {
                using (var raw = File.OpenRead(file))
                using (var gz = new GZipStream(raw, CompressionMode.Decompress))
                using (var read = new StreamReader(gz))
                    older = JsonConvert.DeserializeObject<WorldState>(read.ReadToEnd());
            }
            catch (Exception e)
            {
                return "could not read " + file + ": " + e.Message;
            }

            Save();
            File.Copy(_savePath, _savePath + ".before-rewind-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
            KeepCopy(JsonConvert.SerializeObject(Sim.State, Formatting.Indented), ZNet.instance.GetTimeSeconds() - 1);

            var from = Sim.State.Day;
            var removedObjects = 0;
            foreach (var st in Sim.State.Settlements)
            {
                var was = older.GetSettlement(st.Id);
                if (was == null || Math.Abs(was.Pos.X - st.Pos.X) >= 1f || Math.Abs(was.Pos.Z - st.Pos.Z) >= 1f)
                    removedObjects += Materializer.SweepAway(st);
            }

            // Same world: the clock offset still lines up the rewound day with the clock as it stands
            older.ClockOffset = older.Day - WorldDay;

            Install(older);
            Pending.Clear();
            Net.Reset();
            Forestry.Reset();
            Chests.Reset();
            Materializer.ForgetAudit();
            Save();
            Plugin.Log.LogInfo($"Factions rewound from day {from:0.0} to day {older.Day:0.0} ({Path.GetFileName(file)}), {removedObjects} objects of settlements not founded then removed");
            if (MessageHud.instance != null && Player.m_localPlayer != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_state_rewound", older.Day.ToString("0")));
            return "factions taken back from day " + from.ToString("0") + " to day " + older.Day.ToString("0")
                + "; buildings near you are set right within half a minute" + (removedObjects > 0 ? "; " + removedObjects + " objects of settlements founded since removed" : "");
        }

        /// <summary>Keeps a copy of the state at a world save, compressed and with the oldest ones let go; a backup of the world should always find the matching factions.</summary>
        private static void KeepCopy(string json, double time)
        {
            try
            {
                Directory.CreateDirectory(HistoryDir);
                using (var raw = File.Create(Path.Combine(HistoryDir, ((long)time).ToString("D12") + ".json.gz")))
                using (var gz = new GZipStream(raw, CompressionMode.Compress))
                using (var write = new StreamWriter(gz))
                    write.Write(json);
                var kept = Directory.GetFiles(HistoryDir, "*.json.gz");
                Array.Sort(kept, StringComparer.Ordinal);
                int count = kept.Length;   // copies more than a minute after this one are of a timeline left behind
                while (count > 0 && long.TryParse(Path.GetFileName(kept[count - 1]).Split('.')[0], out long t) && t > time + 60) File.Delete(kept[--count]);
                for (int i = 0; i < count - SnapshotsKept; i++) File.Delete(kept[i]);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not keep a copy of the faction state: {e.Message}");
            }
        }

        private static int ResolveLanguage()
        {
            return Texts.Resolve(ModConfig.Language.Value, Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null);
        }

        private static string Sanitize(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        public static void Save()
        {
            if (Sim == null || _savePath == null) return;
            try
            {
                var tmp = _savePath + ".tmp";
                // Recorded with the state; if the world comes back from older backups the two
                // are not the same thing, and this is what gives that away
                Sim.State.SavedAtTime = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Sim.State.SavedAtTime;
                var json = JsonConvert.SerializeObject(Sim.State, Formatting.Indented);
                File.WriteAllText(tmp, json);
                KeepCopy(json, Sim.State.SavedAtTime);
                if (File.Exists(_savePath)) File.Copy(_savePath, _savePath + ".bak", true);
                File.Copy(tmp, _savePath, true);
                File.Delete(tmp);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Saving faction state failed: {e}");
            }
        }

        private static void Unload()
        {
            Save();
            Sim.EventRaised -= OnEvent;
            Sim = null;
            _savePath = null;
            Pending.Clear();
            Net.Reset();
            Rewards.Reset();
            Forestry.Reset();
            Materializer.Reset();
            Discovery.Reset();
            NightWatch.Reset();
            Chests.Reset();
            FactionMember.ResetClaims();
            Duel.Reset();
            Plugin.Log.LogInfo("Faction simulation unloaded");
        }

        /// <summary>Debug: run the factions forward by <paramref name="days"/> days, keeping a copy of the state first.</summary>
        public static void FastForward(double days)
        {
            if (Sim == null) return;
            if (_savePath != null && ZNet.instance != null)
                KeepCopy(JsonConvert.SerializeObject(Sim.State, Formatting.Indented), ZNet.instance.GetTimeSeconds() - 1);
            Sim.State.ClockOffset += days;
            Sim.AdvanceTo(WorldDay + Sim.State.ClockOffset, 1000000);
        }

        private static void OnEvent(SimEvent e)
        {
            Pending.Enqueue(e);
            Announce(e);
        }

        public static void Announce(SimEvent e)
        {
            var text = Texts.Describe(e, Sim.State);
            if (e.Kind != EventKind.BuildingStarted && e.Kind != EventKind.BuildingCompleted && e.Kind != EventKind.TradeCaravan)
                Plugin.Log.LogInfo($"[chronicle d{e.Day:0.0}] {text}");
            if (!ModConfig.ShowChronicleMessages.Value || MessageHud.instance == null || Player.m_localPlayer == null) return;

            var st = Sim.State.GetSettlement(e.SettlementId);
            bool near = st != null && Utils.DistanceXZ(Player.m_localPlayer.transform.position, new UnityEngine.Vector3(st.Pos.X, 0f, st.Pos.Z)) < 150f;
            switch (e.Kind)
            {
                case EventKind.WarDeclared:
                case EventKind.PeaceMade:
                case EventKind.AllianceFormed:
                case EventKind.AllianceBroken:
                case EventKind.SettlementCaptured:
                case EventKind.SettlementDestroyed:
                case EventKind.PlayerWar:
                case EventKind.PlayerPeace:
                case EventKind.PlayerAlliance:
                case EventKind.PlayerAllianceBroken:
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
                    return;
                case EventKind.SettlementFounded:
                case EventKind.TierUp:
                case EventKind.RaidWon:
                case EventKind.RaidRepelled:
                case EventKind.PlayerKilledMember:
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
                    return;
                default:
                    if (near) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
                    return;
            }
        }
    }
}
