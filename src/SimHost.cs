/*
 * Runs the faction simulation on the host and keeps its state file in step with the world. Update
 * is polled every frame: on a client it hands over to Net, and on the server it loads the state
 * once the world is ready, then advances it to the world day plus ClockOffset. Load reads the
 * state file, or else the .bak file, or else the newest readable gzip copy in the history folder.
 * MatchWorld then swaps in an earlier kept copy when the world clock is behind the saved state.
 * Save stamps the state with the clock, keeps a gzip copy named for that second, and swaps the
 * file in with a backup. Rewind and FastForward work on the same history and offset, and
 * simulation events flow through OnEvent into Pending and Announce.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using BepInEx;
using LivingFactions.Core;
using Newtonsoft.Json;

namespace LivingFactions
{
    /// <summary>
    /// Owns the world simulation on the server: builds it from the world seed, loads and saves
    /// its state file in the mod's config folder, and advances it over real game time.
    /// </summary>
    internal static class SimHost
    {
        /// <summary>
        /// Null while no world is loaded, which is what Active reports. On the host it is built by
        /// Install; on a client SetMirror replaces it every time the host's state arrives.
        /// </summary>
        public static Simulation Sim;
        /// <summary>Events raised this frame, for the materializer and announcements.</summary>
        public static readonly Queue<SimEvent> Pending = new Queue<SimEvent>();

        /// <summary>
        /// Set by Load from the world's name and uid. Save does nothing while it is null, and
        /// HistoryDir takes its folder name from it, so the history paths only mean something after
        /// Load.
        /// </summary>
        private static string _savePath;
        /// <summary>
        /// Unload never removes the WorldSaveStarted handler, so this flag keeps a later world in
        /// the same process from adding Save a second time.
        /// </summary>
        private static bool _hooked;
        /// <summary>A file is only copied over the last good save once it has read back, so a copy that
        /// could not be read never overwrites one that could.</summary>
        private static bool _saveFileOk = true;
        // How many kept copies of the state stay in the history folder; older ones are deleted.
        private const int SnapshotsKept = 60;
        /// <summary>
        /// Day text set by MatchWorld when a kept copy replaced the state. Update shows it once on
        /// screen and clears it; without a local player it stays pending.
        /// </summary>
        private static string _restoredNote;

        /// <summary>The last message announced, so that the same event arriving twice within a few
        /// seconds is announced once.</summary>
        private static string _lastAnnounced;
        /// <summary>
        /// Unscaled time, so the five-second window does not stretch or shrink with the game's time
        /// scale.
        /// </summary>
        private static float _lastAnnouncedAt;

        public static bool Active => Sim != null;
        public static string DataDir => Path.Combine(Paths.ConfigPath, "LivingFactions");
        /// <summary>
        /// Falls back to 1800 seconds a day while EnvMan is not there.
        /// </summary>
        public static double DayLength => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800.0;
        /// <summary>
        /// Example: a world clock of 5400 seconds with 1800-second days gives day 3.0.
        /// ZNet.instance must exist.
        /// </summary>
        public static double WorldDay => ZNet.instance.GetTimeSeconds() / DayLength;

        /// <summary>Called every frame from Plugin.Update on whatever instance this is.</summary>
        public static void Update()
        {
            // Without these the world is gone, as after logging out, so a loaded simulation is
            // saved and torn down before anything else runs.
            if (ZNet.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                if (Sim != null) Unload();
                return;
            }

            // Only the server runs the simulation; a client holds a mirror that Net fills through
            // SetMirror.
            if (!ZNet.instance.IsServer())
            {
                Net.ClientUpdate();   // a listen host is the server and never comes here
                return;
            }

            if (Sim == null)
            {
                // The simulation is built lazily, on the first frame the world is ready.
                if (!WorldReady()) return;
                Load();
            }

            // Copied in every frame, so a change to the config takes effect without reloading.
            Sim.Balance.ReputationDecay = ModConfig.ReputationDecay.Value;
            // The target is the world day shifted by ClockOffset, which Rewind and FastForward set
            // to move the factions' day away from the world clock.
            Sim.AdvanceTo(WorldDay + Sim.State.ClockOffset, 6);
            Net.HostUpdate();

            // Waits until a HUD and a local player exist, so on a machine without them the note is
            // never shown.
            if (_restoredNote != null && MessageHud.instance != null && Player.m_localPlayer != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_state_restored", _restoredNote));
                _restoredNote = null;
            }
        }

        /// <summary>Called by the client when the host's state arrives: the mirror becomes a new
        /// simulation over that state.</summary>
        public static void SetMirror(WorldState state)
        {
            if (Sim == null)
            {
                // Only the first state from the host sets the language and item names; later
                // arrivals skip this.
                Texts.Lang = ResolveLanguage();
                CustomItems.Rename();
            }
            else if (state.Epoch != Sim.State.Epoch)
            {
                // A different epoch means the host rewound or was restored, so the old mirror's
                // objects and caches belong to another timeline.
                ResyncMirror(state);
            }
            else if (state.Day < Sim.State.Day - 0.5)
            {
                // The same timeline, but more than half a game day behind this copy: the buildings are
                // looked at again.
                Materializer.ForgetAudit();
            }
            // Every arrival replaces the simulation object. Unlike Install, no EventRaised handler
            // or raid interceptor is attached here.
            Sim = new Simulation(state, new GameWorld(), ModConfig.ToBalance());
            Sim.PlayerBuyMult = Wares.BuyMultiplier;
        }

        /// <summary>Takes a guest over to the host's history after the host has been restored from a
        /// backup or a kept copy: the objects of every settlement the new state no longer has, or has
        /// somewhere else, are swept away, the way <see cref="Rewind"/> does it.</summary>
        private static void ResyncMirror(WorldState state)
        {
            int swept = 0;
            foreach (Settlement s in Sim.State.Settlements)
            {
                Settlement later = state.GetSettlement(s.Id);
                // A move of a whole unit on X or Z counts as elsewhere. Example: positions 0.4
                // apart are kept, while 1.0 apart are swept.
                if (later == null || Math.Abs(later.Pos.X - s.Pos.X) >= 1f || Math.Abs(later.Pos.Z - s.Pos.Z) >= 1f)
                    swept += Materializer.SweepAway(s);
            }
            // The guest-side caches describe the old timeline, so they are cleared together with
            // the audit.
            Net.ResetGuest();
            Forestry.Reset();
            Chests.Reset();
            Materializer.ForgetAudit();
            Plugin.Log.LogInfo($"The host is on a new timeline (epoch {state.Epoch}): the guest's copy was " +
                $"reset, {swept} objects of places not there any more removed.");
        }

        private static bool WorldReady()
        {
            if (WorldGenerator.instance == null || EnvMan.instance == null) return false;
            // On a dedicated server the world counts as ready once it has location instances.
            if (ZNet.instance.IsDedicated()) return ZoneSystem.instance.m_locationInstances.Count > 0;
            // A listen host's location instances are empty until this machine's own client has sent
            // LocationIsLoaded, which it only does once Player.m_localPlayer exists.
            return Player.m_localPlayer != null;
        }

        private static void Load()
        {
            if (!_hooked)
            {
                // Save then runs at every world save, which keeps the state's SavedAtTime in step
                // with the saved clock that MatchWorld compares against.
                ZNet.WorldSaveStarted += Save;
                _hooked = true;
            }

            World world = ZNet.instance.GetWorld();
            Directory.CreateDirectory(DataDir);
            // Example: world "My World" with uid 42 gives "My World_42.json", with any characters
            // not allowed in file names replaced by Sanitize.
            _savePath = Path.Combine(DataDir, Sanitize(world.m_name) + "_" + world.m_uid + ".json");

            WorldState loaded = null;
            bool fromBackup = false;   // written from a copy of an earlier time, so the clock needs aligning
            // Reset on each load, so a flag from the previous world does not carry over.
            _saveFileOk = true;
            if (File.Exists(_savePath))
            {
                loaded = ReadStateFile(_savePath, "saved faction state");
                if (loaded == null)
                {
                    _saveFileOk = false;
                    // The local time stamp keeps the unreadable files of successive failures from
                    // overwriting one another.
                    string kept = _savePath + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    try
                    {
                        File.Copy(_savePath, kept, overwrite: true);
                        Plugin.Log.LogError($"The faction state could not be read; it is kept as {kept}. " +
                            "Looking for a kept copy.");
                    }
                    catch (System.Exception e)
                    {
                        Plugin.Log.LogError($"The faction state could not be read and could not be kept " +
                            $"aside: {e.Message}");
                    }
                    // The .bak file holds the save that the last Save replaced, so it is tried
                    // before the older gzip copies.
                    loaded = ReadBackupState() ?? ReadKeptState();
                    // Set only when a fallback supplied the state, so that Load writes it back at
                    // the end.
                    fromBackup = loaded != null;
                }
                // MatchWorld also runs on a state that was read normally; if it throws, the state
                // as read is kept.
                if (loaded != null)
                    try { loaded = MatchWorld(loaded); }
                    catch (System.Exception e)
                    {
                        Plugin.Log.LogError($"Could not match the faction state to the world's clock: {e}");
                    }
                else
                    Plugin.Log.LogError("No readable faction state or kept copy was found: the factions " +
                        "start anew on this world.");
            }

            // Nothing readable was found, so a new state starts with an RNG value mixed from the
            // world's seed and uid, which makes each world start differently.
            if (loaded == null)
                loaded = new WorldState { RngState = (ulong)world.m_seed * 2654435761ul + (ulong)world.m_uid + 77ul };

            Texts.Lang = ResolveLanguage();
            CustomItems.Rename();

            // Install must come before Seed, because Seed runs on the simulation that Install
            // builds.
            Install(loaded);
            if (!loaded.Seeded)
            {
                // A fresh world: the first advance starts from the world's current day.
                loaded.Steps = (long)Math.Floor(WorldDay * Defs.StepsPerDay);
                // Steps counts 24 to a day. Example: a world day of 3.7 gives 88 steps and day
                // 3.6667, so the first advance starts on a whole step.
                loaded.Day = loaded.Steps / (double)Defs.StepsPerDay;
                Sim.Seed();
                Plugin.Log.LogInfo($"Seeded {loaded.Factions.Count} factions on day {loaded.Day:0.0}");
                foreach (Settlement st in loaded.Settlements)
                    Plugin.Log.LogInfo($"  {Sim.State.GetFaction(st.FactionId).Name}: {st.Name} at {st.Pos} ({st.Biome})");
                // Written at once, so a world that stops before its first world save is not seeded
                // anew.
                Save();
            }
            else if (fromBackup)
                Save();   // write the aligned clock back out so the next session loads cleanly
        }

        /// <summary>Reads and parses one state file, logging what it found; null if it cannot be used.</summary>
        private static WorldState ReadStateFile(string path, string what)
        {
            // I/O errors are caught here and bad JSON is caught in ParseState, and both come back
            // as null so the caller can try the next source.
            try
            {
                var s = ParseState(File.ReadAllText(path), $"{what} at {path}");
                if (s != null)
                    Plugin.Log.LogInfo($"Loaded faction state: {s.Factions.Count} factions, " +
                        $"{s.Settlements.Count} settlements, day {s.Day:0.0} (from {what}).");
                return s;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Could not read the {what} at {path}: {e.Message}");
                return null;
            }
        }

        /// <summary>Parses faction state JSON, rejecting one written by a newer mod version.</summary>
        internal static WorldState ParseState(string json, string what)
        {
            try
            {
                // Json.NET gives null for text that is empty or the literal null, which is handled
                // as an empty file.
                var s = JsonConvert.DeserializeObject<WorldState>(json);
                if (s == null)
                {
                    Plugin.Log.LogWarning($"The {what} is empty.");
                    return null;
                }
                // A save written by a newer version is refused outright rather than read with its
                // unknown fields dropped and then written back over.
                if (s.Version > WorldState.CurrentVersion)
                {
                    Plugin.Log.LogWarning($"The {what} is from a newer version of the mod " +
                        $"(format {s.Version}, this one reads {WorldState.CurrentVersion}); it is not loaded.");
                    return null;
                }
                return s;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Could not read the {what}: {e.Message}");
                return null;
            }
        }

        /// <summary>The copy Save keeps of the save file it replaced.</summary>
        private static WorldState ReadBackupState()
        {
            // The .bak file is written by PromoteFile during Save.
            string path = _savePath + ".bak";
            if (!File.Exists(path)) return null;
            WorldState s = ReadStateFile(path, "backup of the faction state");
            if (s != null) Plugin.Log.LogInfo("The faction state was restored from its backup file.");
            return s;
        }

        /// <summary>The newest kept copy that reads back, whatever it is called; null if none does.</summary>
        private static WorldState ReadKeptState()
        {
            // KeptDays lists the copies in time order, so this loop tries the newest first. A copy
            // that fails to parse or throws is passed over for the next older one.
            List<KeyValuePair<string, double>> kept = KeptDays();
            for (int i = kept.Count - 1; i >= 0; i--)
            {
                try
                {
                    using (var file = File.OpenRead(kept[i].Key))
                    using (var gz = new GZipStream(file, CompressionMode.Decompress))
                    using (var text = new StreamReader(gz))
                    {
                        WorldState s = ParseState(text.ReadToEnd(), "kept copy " + Path.GetFileName(kept[i].Key));
                        if (s == null) continue;
                        Plugin.Log.LogInfo($"The faction state was restored from a kept copy of day " +
                            $"{kept[i].Value:0.0} ({Path.GetFileName(kept[i].Key)}).");
                        return s;
                    }
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Could not read the kept copy {kept[i].Key}: {e.Message}");
                }
            }
            return null;
        }

        private static void Install(WorldState state)
        {
            // The old simulation is detached first, so its events no longer reach Pending or the
            // screen once it is replaced.
            if (Sim != null)
                Sim.EventRaised -= OnEvent;
            Sim = new Simulation(state, new GameWorld(), ModConfig.ToBalance());
            Sim.EventRaised += OnEvent;
            // Raids are staged through Net only on the host, since the mirror built in SetMirror
            // gets no interceptor.
            Sim.RaidInterceptor = Net.StageRaid;
            Sim.PlayerBuyMult = Wares.BuyMultiplier;
        }

        /// <summary>The folder the kept copies of this world's faction state go in.</summary>
        private static string HistoryDir =>
            Path.Combine(Path.Combine(DataDir, "history"), Path.GetFileNameWithoutExtension(_savePath));

        /// <summary>
        /// Brings the faction state in step with this world's clock. The state is saved at every world
        /// save and the clock is saved with the world, so after a clean exit they agree; when a backup
        /// of the world is put back, the clock is behind the state, and the state is replaced with the
        /// newest kept copy that is not after the clock.
        /// </summary>
        private static WorldState MatchWorld(WorldState state)
        {
            // Seconds on the world clock. SavedAtTime is stamped with the same clock by Save.
            double now = ZNet.instance.GetTimeSeconds();
            // A match to within a second is the normal case, where the state was saved together
            // with the world.
            if (Math.Abs(state.SavedAtTime - now) < 1)
                return state;

            // Every kept copy is named for the moment it was kept: the newest one not after the clock
            // is the candidate, and one kept at exactly this time wins.
            string bestFile = null;
            string exactFile = null;
            long bestTime = -1;
            if (Directory.Exists(HistoryDir))
                foreach (string f in Directory.GetFiles(HistoryDir, "*.json.gz"))
                {
                    // The part of the name before the first dot. Example: "000000012345.json.gz"
                    // gives "000000012345", which parses as 12345.
                    string name = Path.GetFileName(f).Split('.')[0];
                    if (!long.TryParse(name, out long t)) continue;
                    if (t == (long)now) exactFile = f;
                    // Copies up to a minute ahead of the clock still count, the same slack that
                    // Rewind allows.
                    if (t > now + 60) continue;
                    if (t > bestTime) { bestTime = t; bestFile = f; }
                }

            // The copy written at exactly this second is used only when the state is ahead of the
            // clock. Otherwise a state at most a minute ahead, or behind the clock, is kept as it
            // is. Example: state at 10000 s and clock at 7000 s goes on to the search result.
            if (exactFile != null && state.SavedAtTime > now)
            {
                bestFile = exactFile;
                bestTime = (long)now;
            }
            else if (state.SavedAtTime <= now + 60)
                return state;   // within a minute of the clock, so the clean-exit case

            if (bestFile == null)
            {
                Plugin.Log.LogWarning($"The world's clock ({now:0} s) is behind the faction state " +
                    $"({state.SavedAtTime:0} s), as after restoring a backup, but no earlier copy of " +
                    "the state is kept; going on with this one.");
                return state;
            }
            try
            {
                using (var file = File.OpenRead(bestFile))
                using (var gz = new GZipStream(file, CompressionMode.Decompress))
                using (var text = new StreamReader(gz))
                {
                    WorldState s = ParseState(text.ReadToEnd(), "kept copy " + Path.GetFileName(bestFile));
                    if (s == null) return state;
                    // A copy within 0.05 of a day of the saved state is taken quietly, with no
                    // file set aside and no on-screen note.
                    if (Math.Abs(s.Day - state.Day) < 0.05)
                        return s;   // the copy is of the same day as the saved state
                    Plugin.Log.LogInfo($"The world was restored from a backup (clock {now:0} s, state " +
                        $"{state.SavedAtTime:0} s): faction state of {bestTime} s taken back, " +
                        $"day {s.Day:0.0}");
                    // The current file is set aside before the next Save overwrites it with the
                    // older state.
                    File.Copy(_savePath, _savePath + ".before-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), overwrite: true);
                    // The whole day number that Update shows once on screen.
                    _restoredNote = s.Day.ToString("0");
                    return s;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Could not read the kept copy {bestFile}: {e.Message}");
                // Any failure here leaves the state as it was read.
                return state;
            }
        }

        /// <summary>The kept copies' names, in order, with each one's game day for the command to list.</summary>
        private static List<KeyValuePair<string, double>> KeptDays()
        {
            var days = new List<KeyValuePair<string, double>>();
            if (!Directory.Exists(HistoryDir)) return days;
            string[] files = Directory.GetFiles(HistoryDir, "*.json.gz");
            // Each copy is opened only as far as its first top-level Day, so the full state is not
            // parsed just to list it.
            Array.Sort(files, StringComparer.Ordinal);   // the names are zero-padded, so this is time order
            foreach (string f in files)
                try
                {
                    using (var file = File.OpenRead(f))
                    using (var gz = new GZipStream(file, CompressionMode.Decompress))
                    using (var json = new JsonTextReader(new StreamReader(gz)))
                    {
                        // The first Day is the state's own (not a settlement's), since Depth 1 is the top object's properties
                        while (json.Read())
                            if (json.TokenType == JsonToken.PropertyName && json.Depth == 1 && (string)json.Value == nameof(WorldState.Day))
                            {
                                // A Day without a number is listed as day 0.
                                days.Add(new KeyValuePair<string, double>(f, json.ReadAsDouble() ?? 0));
                                // Stopping at the first match keeps the rest of the file unread. A
                                // file with no top-level Day is not listed at all.
                                break;
                            }
                    }
                }
                catch (System.Exception e)
                {
                    // The log names the file, so an operator can see which copies are no good.
                    Plugin.Log.LogWarning($"Could not read the kept copy {f}: {e.Message}");
                }
            return days;
        }

        /// <summary>
        /// Takes the factions back to a kept copy of the state: the versions the mod keeps at every
        /// world save, choosing the latest that is at or before the day asked. Anything built near a
        /// player is set back the way the simulation has it within half a minute; the objects of a
        /// settlement that did not exist on the copy, or stood elsewhere, are swept away.
        /// </summary>
        /// <param name="a">The command's words: a day, or minus a number of days from now.</param>
        public static string Rewind(string[] a)
        {
            if (Sim == null) return "no faction simulation running";
            // Guests only mirror the host's state, so rewinding there would have no effect on the
            // factions.
            if (!ZNet.instance.IsServer()) return "only the host can take the factions back";

            double now = ZNet.instance.GetTimeSeconds();
            // Copies named for a time later than the world's clock are left out.
            List<KeyValuePair<string, double>> kept = KeptDays().FindAll(
                k => long.TryParse(Path.GetFileName(k.Key).Split('.')[0], out long t) && t <= now + 60);

            if (a.Length < 2)
            {
                if (kept.Count == 0) return "no copies of the faction state are kept yet; one is made at every world save";
                var days = new List<string>();
                foreach (KeyValuePair<string, double> k in kept) days.Add(k.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
                return $"now day {Sim.State.Day:0}; kept copies by day: {string.Join(", ", days.ToArray())}. " +
                    $"lf rewind <day> takes the factions back to the latest copy not after that day, " +
                    $"lf rewind -<days> counts back from today";
            }

            // Parsed with the invariant culture, so "12.5" works whatever the system locale. NaN
            // and infinity are refused.
            if (!double.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double day) ||
                double.IsNaN(day) || double.IsInfinity(day))
                return "lf rewind <day>, or lf rewind -<days> to go back that many days";
            // A leading minus counts back from the current day. Example: "-3" on day 40 asks for
            // day 37.
            if (a[1].StartsWith("-")) day += Sim.State.Day;

            string file = null;
            double found = -1;
            // Takes the latest copy whose day is no more than 0.05 past the target. Because of the
            // >=, the later file wins when days are equal. Example: with copies of days 30, 35,
            // 35.02 and 40 and a target of 35, the copy of day 35.02 is chosen.
            foreach (KeyValuePair<string, double> k in kept)
                if (k.Value <= day + 0.05 && k.Value >= found)
                {
                    found = k.Value;
                    file = k.Key;
                }
            if (file == null)
                return kept.Count == 0
                    ? "no copies of the faction state are kept yet"
                    : $"no kept copy on or before day {day:0}; the earliest is day {kept[0].Value:0}";
            // A copy within 0.05 of a day of the current day changes nothing, so the rewind is
            // refused.
            if (Math.Abs(found - Sim.State.Day) < 0.05)
                return $"the factions are on day {found:0} already";

            WorldState loaded;
            try
            {
                using (var fs = File.OpenRead(file))
                using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                using (var sr = new StreamReader(gz))
                    loaded = ParseState(sr.ReadToEnd(), "kept copy " + Path.GetFileName(file));
            }
            catch (System.Exception e)
            {
                return $"could not read {file}: {e.Message}";
            }
            // ParseState has already logged why the copy was refused.
            if (loaded == null) return $"could not use {file} (see the log)";

            // Saving first leaves the current state on disk, so the copy set aside just after
            // holds it.
            Save();
            File.Copy(_savePath, _savePath + ".before-rewind-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), overwrite: true);
            // Named one second before the clock, so it does not take the place of the copy that
            // Save just kept under the current second.
            KeepCopy(JsonConvert.SerializeObject(Sim.State, Formatting.Indented),
                ZNet.instance.GetTimeSeconds() - 1);   // in case the rewind itself needs undoing

            double from = Sim.State.Day;
            int swept = 0;
            // The sweep runs before Install, while Sim.State still holds the settlements as they
            // stand now.
            foreach (Settlement s in Sim.State.Settlements)
            {
                Settlement later = loaded.GetSettlement(s.Id);
                // A settlement founded since the copy, or one the copy places somewhere else, has its
                // objects removed.
                if (later == null || Math.Abs(later.Pos.X - s.Pos.X) >= 1 || Math.Abs(later.Pos.Z - s.Pos.Z) >= 1)
                    swept += Materializer.SweepAway(s);
            }

            // Example: world day 50 with a copy of day 35 gives an offset of -15, so Update then
            // advances to the world day minus 15.
            loaded.ClockOffset = loaded.Day - WorldDay;   // the clock keeps running; only the day changed
            // A higher epoch tells guests in SetMirror to resync onto the new timeline.
            loaded.Epoch = Sim.State.Epoch + 1;
            Install(loaded);
            // Events from the abandoned timeline are dropped before anything consumes them.
            Pending.Clear();
            Net.Reset();
            Forestry.Reset();
            Chests.Reset();
            Materializer.ForgetAudit();
            // Saving stamps the rewound state with the current clock, so a reload finds it in step
            // and MatchWorld leaves it alone.
            Save();
            Plugin.Log.LogInfo($"Factions rewound from day {from:0.0} to day {loaded.Day:0.0} ({Path.GetFileName(file)}), " +
                $"{swept} objects of settlements not founded then removed");
            if (MessageHud.instance != null && Player.m_localPlayer != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_state_rewound", loaded.Day.ToString("0")));
            return $"factions taken back from day {from:0} to day {loaded.Day:0}; buildings near you are set right " +
                $"within half a minute" + (swept > 0 ? $"; {swept} objects of settlements founded since removed" : "");
        }

        /// <summary>Copies one version of the state into the kept history, and drops old ones.</summary>
        private static void KeepCopy(string json, double time)
        {
            string tmp = null;
            try
            {
                Directory.CreateDirectory(HistoryDir);
                // Example: time 12345.7 gives "000000012345.json.gz". The padding makes ordinal
                // order the same as time order.
                string final = Path.Combine(HistoryDir, ((long)time).ToString("D12") + ".json.gz");
                // The data is written under a temporary name and then promoted, so a half-written
                // file never carries the .json.gz name that KeptDays and MatchWorld look for.
                tmp = final + ".tmp";
                using (var fs = File.Create(tmp))
                using (var gz = new GZipStream(fs, CompressionMode.Compress))
                using (var sw = new StreamWriter(gz))
                    sw.Write(json);
                // Kept copies have no backup, so a second copy in the same second replaces the
                // first.
                PromoteFile(tmp, final, backup: null);
                // The zero-padded names sort in order of the times
                string[] files = Directory.GetFiles(HistoryDir, "*.json.gz");
                Array.Sort(files, StringComparer.Ordinal);
                // Copies named more than a minute after this one are of a timeline left behind, as
                // when a backup of the world was put back, and are deleted; of the rest, the oldest
                // past SnapshotsKept. Example: with 63 copies the three oldest are deleted, leaving 60.
                int count = files.Length;
                while (count > 0 && long.TryParse(Path.GetFileName(files[count - 1]).Split('.')[0], out long t) && t > time + 60)
                    File.Delete(files[--count]);
                for (int i = 0; i < count - SnapshotsKept; i++)
                    File.Delete(files[i]);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Could not keep a copy of the faction state: {e.Message}");
            }
            finally
            {
                // A copy that failed part way leaves these behind; a clean one never does, and they
                // are not named .json.gz, so the deleting above would not take them.
                if (tmp != null && File.Exists(tmp)) try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Swaps the file in under its own name, keeping the file it replaces as <paramref name="backup"/>
        /// when one is given.
        /// </summary>
        private static void PromoteFile(string source, string target, string backup)
        {
            // File.Replace needs the target to exist, and File.Move needs it not to, so the branch
            // picks whichever call fits.
            if (File.Exists(target))
                File.Replace(source, target, backup);
            else
                File.Move(source, target);
        }

        private static int ResolveLanguage()
        {
            return Texts.Resolve(ModConfig.Language.Value, Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null);
        }

        private static string Sanitize(string name)
        {
            // Example: "a/b" becomes "a_b", so a world name cannot reach outside the data folder
            // or fail as a path.
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        /// <summary>Writes the state to its own file; also called from the world-save hook.</summary>
        public static void Save()
        {
            // Nothing is written before Load has set the path, so the world-save hook is harmless
            // before then.
            if (Sim == null || _savePath == null) return;
            try
            {
                string tmp = _savePath + ".tmp";
                // The state is stamped before it is serialised, so the file and the kept copy both
                // carry the time that MatchWorld compares with the clock.
                Sim.State.SavedAtTime = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Sim.State.SavedAtTime;
                string json = JsonConvert.SerializeObject(Sim.State, Formatting.Indented);
                File.WriteAllText(tmp, json);
                KeepCopy(json, Sim.State.SavedAtTime);   // the copies match the saved state, so a backup restore finds one at this moment
                // The file it replaces is kept as the backup, unless it could not be read, so that an
                // unreadable file never takes the place of a good backup.
                PromoteFile(tmp, _savePath, backup: _saveFileOk ? _savePath + ".bak" : null);
                // The file on disk is now one this process wrote and read, so the next Save may
                // keep it as the backup.
                _saveFileOk = true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Saving faction state failed: {e}");
            }
        }

        private static void Unload()
        {
            // Saved before the simulation is dropped, so the world's last state reaches disk.
            Save();
            _savePath = null;   // a world joined next as a guest must not write into this one's file
            Sim.EventRaised -= OnEvent;   // the next world must not call back into this one
            Sim = null;
            // Every static system tied to this world is reset, so the next world starts without
            // leftover claims, caches or queues.
            Pending.Clear();
            Net.Reset();
            Rewards.Reset();
            Forestry.Reset();
            Materializer.Reset();
            Discovery.Reset();
            NightWatch.Reset();
            Grudges.Reset();
            SquadPresence.Reset();
            Chests.Reset();
            NightThief.Reset();
            LootSweep.Reset();
            FactionMember.ResetClaims();
            Duel.Reset();
            Plugin.Log.LogInfo("Faction simulation unloaded");
        }

        /// <summary>Debug aid (<c>lf skip</c>): jump the simulation ahead by <paramref name="days"/>
        /// game days, keeping a copy of the state first.</summary>
        public static void FastForward(double days)
        {
            if (Sim == null) return;
            if (_savePath != null && ZNet.instance != null)   // a copy to step back to
                KeepCopy(JsonConvert.SerializeObject(Sim.State, Formatting.Indented),
                    ZNet.instance.GetTimeSeconds() - 1);
            // Raising the offset makes later Updates carry on from the skipped day instead of
            // falling back to the world clock.
            Sim.State.ClockOffset += days;
            Sim.AdvanceTo(WorldDay + Sim.State.ClockOffset, 1_000_000);
        }

        private static void OnEvent(SimEvent e)
        {
            // Queued for the materializer and announced at once on this machine.
            Pending.Enqueue(e);
            Announce(e);
        }

        /// <summary>Writes one event to the log and shows it on this machine's screen.</summary>
        public static void Announce(SimEvent e)
        {
            // The text is built first because the duplicate check compares the text itself.
            string text = Texts.Describe(e, Sim.State);
            // The same text within a few seconds counts as one announcement, on screen and in the log.
            if (text == _lastAnnounced && UnityEngine.Time.unscaledTime - _lastAnnouncedAt < 5f) return;
            _lastAnnounced = text;
            _lastAnnouncedAt = UnityEngine.Time.unscaledTime;
            // Building and travel events are left out of the log.
            if (e.Kind != EventKind.BuildingStarted && e.Kind != EventKind.BuildingCompleted && e.Kind != EventKind.TradeCaravan
                && e.Kind != EventKind.ExpeditionOut && e.Kind != EventKind.ExpeditionBack)
            {
                // Log lines carry the event's game day to one decimal, for example "[chronicle
                // d12.5]".
                Plugin.Log.LogInfo($"[chronicle d{e.Day:0.0}] {text}");
            }

            // The log line above is written even when nothing is shown on screen.
            if (!ModConfig.ShowChronicleMessages.Value || MessageHud.instance == null || Player.m_localPlayer == null) return;
            Settlement s = Sim.State.GetSettlement(e.SettlementId);
            // Distance in the XZ plane only, so height is ignored.
            bool nearby = s != null && Utils.DistanceXZ(Player.m_localPlayer.transform.position,
                new UnityEngine.Vector3(s.Pos.X, 0, s.Pos.Z)) < 150;

            switch (e.Kind)
            {
                // War, peace, alliances and changes of ownership are shown in the center for every
                // player.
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
                    break;
                // These are shown at the top left wherever the player is.
                case EventKind.SettlementFounded:
                case EventKind.TierUp:
                case EventKind.RaidWon:
                case EventKind.RaidRepelled:
                case EventKind.PlayerKilledMember:
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
                    break;
                // Any other kind is shown only within 150 units of its settlement. Events with no
                // known settlement are logged but never shown on screen.
                default:
                    if (nearby) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
                    break;
            }
        }
    }
}
