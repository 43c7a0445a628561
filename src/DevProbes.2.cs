/*
 * Collects diagnostics for the in-game developer commands. Frame feeds a five-second frame-time
 * window. Other probes scan terrain tile edges, inhabitant movement, crowding, materials, stamina,
 * weapon damage and language, and one places a test trade chest. Each public probe returns a
 * report string, and most read live game objects on the call and keep no state. Track is the
 * exception: it starts a coroutine that samples every physics step and stores its summary in a
 * static field, which later Track calls return. A Harmony postfix on projectile setup feeds
 * FolkShots and LastShooter, and PlaceTradeChest sets TestChest for ChestInfo to read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LivingFactions.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LivingFactions
{
    // Counters and diagnostics for the developer tools.
    internal static class DevProbes
    {
        /// <summary>
        /// Every number in the reports is formatted with the invariant culture, so decimal
        /// separators don't follow the player's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Running totals for the current window, in milliseconds; _frames counts frames as a
        /// float, and all three are zeroed together when a window closes.
        /// </summary>
        private static float _frames, _frameSum, _frameWorst, _windowStart;
        /// <summary>
        /// Results of the last closed window, the only values Perf reads; both stay 0 until the
        /// first window closes.
        /// </summary>
        private static float _lastAvg, _lastWorst;

        // Arrows and bolts settlement folk have fired. The laboratory's proof that defenders shoot.
        public static int FolkShots;
        /// <summary>
        /// Set together with FolkShots by the postfix below; "-" means no shot has been counted
        /// since start or the last reset.
        /// </summary>
        public static string LastShooter = "-";
        /// <summary>
        /// Set by PlaceTradeChest and read by ChestInfo; stays null until a chest has been placed.
        /// </summary>
        public static Container TestChest;

        // One frame, every frame. Kept minimal: on a laptop every microsecond shows as stutter.
        public static void Frame()
        {
            // While dev tools are off nothing is accumulated, not even the window bookkeeping.
            if (!ModConfig.DevTools.Value) return;
            // Uses unscaled time, so pauses or slow motion don't distort the measurement,
            // converted to milliseconds.
            float dt = Time.unscaledDeltaTime * 1000f;
            _frames++; _frameSum += dt;
            if (dt > _frameWorst) _frameWorst = dt;
            // Keeps accumulating until five real seconds have passed since the window opened.
            if (Time.unscaledTime - _windowStart < 5f) return;
            // Example: 300 frames summing 5000 ms give an average of 16.7 ms; the Max keeps an
            // empty window from dividing by zero.
            _lastAvg = _frameSum / Mathf.Max(1f, _frames);
            _lastWorst = _frameWorst;
            _frameSum = _frames = _frameWorst = 0f;
            // The next window opens from this moment.
            _windowStart = Time.unscaledTime;
        }

        public static string Perf()
        {
            // Frames per second are derived from the average, so 16.7 ms reads as 60 fps; before
            // any window has closed the rate shows 0.
            return "last 5 s: average frame " + _lastAvg.ToString("0.0", Inv) + " ms (" +
                   (_lastAvg > 0f ? 1000f / _lastAvg : 0f).ToString("0", Inv) + " fps), worst frame " +
                   _lastWorst.ToString("0", Inv) + " ms; " + Materializer.Describe();
        }

        // Cracks between neighbouring terrain tiles. Checks only edges shared with a tile of equal width.
        public static string Seams(float radius)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "no player";
            var all = new List<Heightmap>();
            // Gathers every tile within the given radius of the player.
            Heightmap.FindHeightmap(p.transform.position, radius, all);
            var neighbour = new List<Heightmap>();
            int checks = 0, tornCount = 0;
            float worst = 0f;
            Vector3 worstAt = Vector3.zero;
            var torn = new StringBuilder();
            // Only each tile's +x and +z edges are probed, so a shared edge is examined once, from
            // the tile on its lower side.
            foreach (Heightmap h in all)
            {
                int w = h.m_width;
                // The transform position is treated as the tile centre, so reach is half the
                // tile's world width.
                float reach = w * h.m_scale * 0.5f;
                Vector3 o = h.transform.position;
                for (int edge = 0; edge < 2; edge++)
                {
                    float edgeWorst = 0f;
                    Vector3 edgeAt = Vector3.zero;
                    bool matched = false;
                    // Samples all w+1 vertices along the edge, both corners included.
                    for (int i = 0; i <= w; i++)
                    {
                        // Edge 0 walks the +x side along z; edge 1 walks the +z side along x.
                        var probe = edge == 0
                            ? new Vector3(o.x + reach, 0f, o.z - reach + i * h.m_scale)
                            : new Vector3(o.x - reach + i * h.m_scale, 0f, o.z + reach);
                        // This tile's height at the edge vertex: grid column w for edge 0, row w
                        // for edge 1, raised by the tile's own y.
                        float own = o.y + h.GetHeight(edge == 0 ? w : i, edge == 0 ? i : w);
                        neighbour.Clear();
                        // A 0.2 m search picks up the tiles touching the probe point, this tile
                        // among them.
                        Heightmap.FindHeightmap(probe, 0.2f, neighbour);
                        foreach (Heightmap n in neighbour)
                        {
                            // Tiles of another width have different vertex positions that would
                            // not line up, so they are skipped.
                            if (n == h || n.m_width != w) continue;
                            Vector3 no = n.transform.position;
                            // Converts the probe point into the neighbour's grid. Example: w 64,
                            // scale 1, reach 32, neighbour centred 64 m further along x: (32 − 64
                            // + 32) / 1 gives column 0, its near edge.
                            int nx = Mathf.RoundToInt((probe.x - no.x + reach) / n.m_scale);
                            int nz = Mathf.RoundToInt((probe.z - no.z + reach) / n.m_scale);
                            // An index off the neighbour's grid means the search caught a tile
                            // that does not share this vertex.
                            if (nx < 0 || nz < 0 || nx > w || nz > w) continue;
                            matched = true;
                            // Vertical distance between the two surfaces at the same world point.
                            float gap = Mathf.Abs(own - (no.y + n.GetHeight(nx, nz)));
                            if (gap > edgeWorst) { edgeWorst = gap; edgeAt = new Vector3(probe.x, own, probe.z); }
                        }
                    }
                    if (!matched) continue;   // this edge is not shared with another tile
                    checks++;
                    // A gap above 5 cm marks the edge as torn.
                    if (edgeWorst > 0.05f)
                    {
                        tornCount++;
                        // Only the first eight torn edges are listed, while tornCount still counts
                        // all of them.
                        if (tornCount <= 8) torn.AppendLine("  TORN " + edgeWorst.ToString("0.00", Inv) +
                            " m at " + edgeAt.x.ToString("0", Inv) + " " + edgeAt.z.ToString("0", Inv));
                    }
                    // worst tracks the largest gap over every shared edge, torn or not.
                    if (edgeWorst > worst) { worst = edgeWorst; worstAt = edgeAt; }
                }
            }
            // The location of the worst gap and the torn list are appended only when at least one
            // edge was torn.
            return "seams: " + checks + " tile edges checked, torn " + tornCount + ", worst gap " +
                   worst.ToString("0.00", Inv) + " m" +
                   (tornCount > 0 ? " at " + worstAt.x.ToString("0", Inv) + " " + worstAt.z.ToString("0", Inv) + "\n" +
                       torn.ToString().TrimEnd() : "");
        }

        // Follows every inhabitant for a few seconds and counts jumps: moves that no movement speed
        // could cover, and sudden rotations. These are the snaps that make folk look like they teleport.
        private static string _track = "no track taken yet; start one with: track <seconds>";
        /// <summary>
        /// Prevents two runs at once; TrackRun holds it for the whole run.
        /// </summary>
        private static bool _tracking;
        /// <summary>
        /// Per-inhabitant state: Pos and Yaw hold the previous step's values, and the other fields
        /// accumulate over the run.
        /// </summary>
        private class Trace
        {
            public string Name;
            public Vector3 Pos;
            public float Yaw, TopSpeed, Path, WorstJump, WorstTurn;
            public int Jumps, Turns, Stutters;
            public int Frames;
            /// <summary>
            /// Whether the last step was above 0.4 m/s; it starts false, so an inhabitant's first
            /// start counts as a stutter.
            /// </summary>
            public bool Moving;
        }

        public static string Track(string[] a)
        {
            // With no argument, this returns the previous summary, or a busy notice while a run is
            // still going.
            if (a.Length < 2) return _tracking ? "tracking..." : _track;
            if (_tracking) return "tracking...";
            // The duration is clamped to 2–120 s, so "track 1" runs for 2 s.
            float seconds = Mathf.Clamp(float.Parse(a[1], Inv), 2f, 120f);
            // Runs on the plugin's MonoBehaviour; the result is only available through a later
            // Track call.
            Plugin.Instance.StartCoroutine(TrackRun(seconds));
            return "tracking for " + seconds.ToString("0", Inv) + " s";
        }

        /// <summary>
        /// Samples once per physics step until the real-time deadline, then writes the report into
        /// _track and clears _tracking.
        /// </summary>
        private static System.Collections.IEnumerator TrackRun(float seconds)
        {
            _tracking = true;
            var traces = new Dictionary<FactionMember, Trace>();
            float end = Time.unscaledTime + seconds;
            int frames = 0;
            while (Time.unscaledTime < end)
            {
                // Speeds are measured against the fixed step length, which matches the
                // once-per-physics-step sampling.
                float dt = Time.fixedDeltaTime;
                frames++;
                foreach (var m in FactionMember.All)
                {
                    if (m == null) continue;
                    Vector3 pos = m.transform.position; float yaw = m.transform.eulerAngles.y;
                    // On first sight only position and heading are recorded; members appearing
                    // mid-run are traced from that moment.
                    if (!traces.TryGetValue(m, out Trace t)) { traces[m] = new Trace { Name = m.Describe(), Pos = pos, Yaw = yaw }; continue; }
                    if (dt > 0f) {
                        // Example: with a 0.02 s step, a 0.6 m move is 30 m/s, over both 12 m/s
                        // and 0.5 m, so it counts as a jump.
                        float step = Vector3.Distance(pos, t.Pos), speed = step / dt, turn = Mathf.Abs(Mathf.DeltaAngle(yaw, t.Yaw));
                        t.Path += step; t.Frames++;
                        // A jump needs both more than 12 m/s and more than 0.5 m; jump steps don't
                        // raise TopSpeed.
                        if (speed > 12f && step > 0.5f) { t.Jumps++; if (step > t.WorstJump) t.WorstJump = step; }
                        else if (speed > t.TopSpeed) t.TopSpeed = speed;
                        // DeltaAngle takes the shortest difference, so turning from 350° to 10°
                        // counts as 20°, not 340°.
                        if (turn > 60f) { t.Turns++; if (turn > t.WorstTurn) t.WorstTurn = turn; }
                        bool now = speed > 0.4f;
                        // Every switch between moving and standing counts as a stutter.
                        if (now != t.Moving) t.Stutters++;
                        t.Moving = now;
                    }
                    // The previous values are replaced every step, so each comparison is between
                    // consecutive physics steps.
                    t.Pos = pos; t.Yaw = yaw;
                }
                yield return new WaitForFixedUpdate();
            }
            var sb = new StringBuilder("tracked " + traces.Count + " inhabitants for " + seconds.ToString("0", Inv) +
                                      " s (" + frames + " physics steps)\n");
            int jerky = 0;
            foreach (var t in traces.Values)
            {
                // Flagged for any jump, more than one sharp turn, or more switches than 1.5 per
                // second tracked; a 10 s run allows 15.
                bool bad = t.Jumps > 0 || t.Turns > 1 || t.Stutters > seconds * 1.5f;
                if (bad) jerky++;
                sb.AppendLine((bad ? "  JERKY " : "  ok    ") + "jumps " + t.Jumps + " (worst " +
                    t.WorstJump.ToString("0.0", Inv) + " m), sharp turns " + t.Turns + " (worst " +
                    t.WorstTurn.ToString("0", Inv) + " deg), starts/stops " + t.Stutters +
                    ", walked " + t.Path.ToString("0", Inv) + " m, top speed " + t.TopSpeed.ToString("0.0", Inv) +
                    " m/s | " + t.Name);
            }
            // Kept for later Track calls; the traces themselves are discarded after this run.
            _track = "track done: " + jerky + " of " + traces.Count + " moved in jerks\n" + sb.ToString().TrimEnd();
            _tracking = false;
        }

        // Material detail for items and pieces: every renderer, its shader and the values it produces.
        // The result is also written to materials.txt.
        public static string Materials(string[] a)
        {
            // Every argument after the command is a prefab name.
            if (a.Length < 2) return "usage: lf mats <item or piece prefab> [...]";
            var sb = new StringBuilder();
            for (int i = 1; i < a.Length; i++)
            {
                string name = a[i];
                // Item prefabs are searched first, then the scene's prefab list, so a name known
                // to both reports the item.
                var obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                if (obj == null && ZNetScene.instance != null) obj = ZNetScene.instance.GetPrefab(name);
                if (obj == null) { sb.AppendLine(name + ": NOT FOUND"); continue; }
                sb.AppendLine(name + ":");
                // Includes inactive children; disabled or inactive renderers are marked "(off)".
                foreach (var r in obj.GetComponentsInChildren<Renderer>(true))
                {
                    sb.AppendLine("  renderer " + r.GetType().Name + " '" + r.name + "'" +
                                  (!r.enabled || !r.gameObject.activeInHierarchy ? " (off)" : ""));
                    // Shared materials are read, so inspecting does not create per-renderer
                    // material copies.
                    foreach (var mat in r.sharedMaterials)
                    {
                        if (mat == null) continue;
                        var shader = mat.shader;
                        sb.AppendLine("    material '" + mat.name + "' shader '" + shader.name + "' queue " +
                                      mat.renderQueue + " keywords [" + string.Join(" ", mat.shaderKeywords) +
                                      "] emissionFlags " + mat.globalIlluminationFlags);
                        // Every shader property is listed with the material's current value, read
                        // according to its type.
                        for (int k = 0; k < shader.GetPropertyCount(); k++)
                        {
                            string pname = shader.GetPropertyName(k);
                            var type = shader.GetPropertyType(k);
                            string value;
                            switch (type)
                            {
                                case UnityEngine.Rendering.ShaderPropertyType.Color: {
                                    Color c = mat.GetColor(pname);
                                    value = "(" + c.r.ToString("0.###", Inv) + ", " + c.g.ToString("0.###", Inv) + ", " +
                                            c.b.ToString("0.###", Inv) + ", " + c.a.ToString("0.###", Inv) + ")"; break; }
                                case UnityEngine.Rendering.ShaderPropertyType.Texture: {
                                    Texture t = mat.GetTexture(pname);
                                    value = t != null ? "'" + t.name + "' " + t.width + "x" + t.height : "none"; break; }
                                case UnityEngine.Rendering.ShaderPropertyType.Vector: {
                                    Vector4 v = mat.GetVector(pname);
                                    value = "(" + v.x.ToString("0.###", Inv) + ", " + v.y.ToString("0.###", Inv) + ", " +
                                            v.z.ToString("0.###", Inv) + ", " + v.w.ToString("0.###", Inv) + ")"; break; }
                                // Any type not handled above, such as Float or Range, is read as a
                                // float.
                                default: value = mat.GetFloat(pname).ToString("0.###", Inv); break;
                            }
                            sb.AppendLine("      " + type + " " + pname + " = " + value);
                        }
                    }
                }
                foreach (var light in obj.GetComponentsInChildren<Light>(true))
                    sb.AppendLine("  light '" + light.name + "' " + light.type + " colour (" +
                                  light.color.r.ToString("0.##", Inv) + ", " + light.color.g.ToString("0.##", Inv) + ", " +
                                  light.color.b.ToString("0.##", Inv) + ") intensity " + light.intensity.ToString("0.##", Inv) +
                                  " range " + light.range.ToString("0.#", Inv));
            }
            string result = sb.ToString().TrimEnd();
            // The same text overwrites materials.txt in the mod's data directory on each call.
            File.WriteAllText(Path.Combine(SimHost.DataDir, "materials.txt"), result + "\n");
            return result;
        }

        // How many folk stand close together. The stand-off has to spread a hall's defenders around
        // it, which is what stopped them piling under one another.
        public static string Crowd()
        {
            var folk = new List<FactionMember>(FactionMember.All);
            int worst = 0; string worstWhere = "-";
            // Compares every pair, so the cost grows with the square of the number of folk.
            foreach (var f in folk)
            {
                if (f == null) continue;
                int near = 0;
                foreach (var other in folk)
                    if (other != null && Vector3.Distance(other.transform.position, f.transform.position) < 3f) near++;
                // Only a strictly larger count replaces the record, so on ties the first member
                // found is named.
                if (near > worst) { worst = near; worstWhere = f.Describe(); }
            }
            return "crowd: at most " + worst + " together within 3 m (of " + folk.Count + "), around " + worstWhere;
        }

        // "lf lang" reports what the language choice resolved to. "lf lang <code>" switches the game's
        // language, "lf lang mod <code>" the mod's; either way the text is re-read.
        public static string Language(string[] a)
        {
            if (Localization.instance == null) return "no localization yet";
            // A third word after "mod" sets the mod's config entry; otherwise a second word goes
            // to the game's language setting.
            if (a.Length > 2 && a[1] == "mod") ModConfig.Language.Value = a[2];
            else if (a.Length > 1) Localization.instance.SetLanguage(a[1]);
            // The mod's language is re-resolved from its config entry and the game's current
            // language after either change, and also on a bare query.
            Core.Texts.Lang = Core.Texts.Resolve(ModConfig.Language.Value, Localization.instance.GetSelectedLanguage());
            // Items and every member are renamed, so names already shown pick up the new language.
            CustomItems.Rename(); foreach (var m in FactionMember.All) m.Rename();
            return "game language " + Localization.instance.GetSelectedLanguage() + ", mod language " + Core.Texts.Code;
        }

        // The stamina an action actually costs this dev character: asks for two and measures what was taken.
        public static string Stamina()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "no player";
            // Stamina is filled first, so the measurement does not depend on the current level.
            p.AddStamina(p.GetMaxStamina());
            float before = p.GetStamina();
            // At least 3 is required, so the 2-point request cannot be capped by what remains.
            if (before < 3f) return "not enough stamina to measure (" + before.ToString("0", Inv) + ")";
            p.UseStamina(2f);
            // The amount actually removed, which can differ from the 2 requested; 100 before and
            // 98.5 after reads 1.50.
            float spent = before - p.GetStamina();
            // What was taken is given back, leaving stamina where it was.
            p.AddStamina(spent);
            var weapon = p.GetCurrentWeapon();
            string wielded = weapon != null && weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "nothing";
            return "holding " + wielded + ": asked 2.00, took " + spent.ToString("0.00", Inv) + " stamina";
        }

        // What a relic on the wielded weapon is worth, said with it and without: the difference is the mark.
        public static string Damage(string[] a)
        {
            var p = Player.m_localPlayer;
            var weapon = p != null ? p.GetCurrentWeapon() : null;
            if (weapon == null || weapon.m_dropPrefab == null) return "nothing in hand";
            // "lf dmg none" removes the mark.
            if (a.Length > 1) { if (a[1] == "none") weapon.m_customData.Remove("lf_relic"); else weapon.m_customData["lf_relic"] = a[1]; }
            // The mark is read before the key is removed below.
            string mark = Wares.AffixOf(weapon);
            // Only slash damage is compared.
            float marked = weapon.GetDamage().m_slash;
            // The key is removed for a moment so the same weapon can be measured without its mark.
            weapon.m_customData.Remove("lf_relic");
            float bare = weapon.GetDamage().m_slash;
            // The key is restored only when AffixOf returned a mark.
            if (mark != null) weapon.m_customData["lf_relic"] = mark;
            // Example: 30 slash with the mark and 24 without give x1.25; with no bare slash the
            // ratio shows 0.
            return "holding " + weapon.m_dropPrefab.name + " [" + (mark ?? "no mark") + "]: slash " +
                   marked.ToString("0.0", Inv) + ", without the mark " + bare.ToString("0.0", Inv) +
                   ", x" + (bare > 0f ? marked / bare : 0f).ToString("0.00", Inv);
        }

        public static string Shots(string[] a)
        {
            // "reset" clears both the counter and the last shooter before the report is built.
            if (a.Length > 1 && a[1] == "reset") { FolkShots = 0; LastShooter = "-"; }
            return (FolkShots > 0 ? "arrows flying: " : "none yet: ") +
                   "settlement folk fired " + FolkShots + " projectiles, last shooter " + LastShooter;
        }

        // A wooden chest a few paces from a settlement, holding wood and stone, with the player made
        // well liked by the settlement's faction.
        public static string PlaceTradeChest(Settlement s)
        {
            var p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null) return "no player";
            var faction = SimHost.Sim.State.GetFaction(s.FactionId);
            if (faction == null) return "no faction";
            // Sets the player's reputation with the faction to exactly 45 instead of adding to it.
            SimHost.Sim.PlayerRel(faction, p.GetPlayerID()).Reputation = 45f;
            // The chest goes twelve metres along +x from the settlement position, at the ground
            // height looked up next.
            var pos = new Vector3(s.Pos.X + 12f, 0f, s.Pos.Z);
            // Ground height is only known where the zone is loaded; otherwise nothing is spawned.
            if (!ZoneSystem.instance.GetGroundHeight(pos, out float y)) return "zone not loaded there";
            pos.y = y;
            var prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            if (prefab == null) return "no chest prefab";
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var piece = go.GetComponent<Piece>();
            // Records the local player as the chest's builder.
            if (piece != null) piece.SetCreator(p.GetPlayerID(),
                Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            // Kept so ChestInfo can report on this chest later.
            TestChest = go.GetComponent<Container>();
            if (TestChest == null) return "chest prefab has no container";
            var inv = TestChest.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 10);
            return "chest at " + pos + " for " + s.Name + ", reputation 45";
        }

        public static string ChestInfo()
        {
            if (TestChest == null) return "no test chest";
            var sb = new System.Text.StringBuilder();
            // Each stack is written as prefab name, "x" and count, for example "Woodx20".
            foreach (var it in TestChest.GetInventory().GetAllItems())
                sb.Append(" " + it.m_dropPrefab.name + "x" + it.m_stack);
            return "chest contents:" + (sb.Length == 0 ? " empty" : sb.ToString());
        }
    }

    // A settlement's folk firing arrows and bolts: counted where the projectile takes who it belongs to.
    [HarmonyLib.HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class FolkShotPatch
    {
        /// <summary>
        /// Harmony runs this after Setup and fills owner from Setup's parameter of the same name.
        /// </summary>
        private static void Postfix(Character owner)
        {
            if (!ModConfig.DevTools.Value || owner == null) return;
            // Only owners for which FactionMember.Of returns a member are counted.
            var f = FactionMember.Of(owner);
            if (f == null) return;
            DevProbes.FolkShots++;
            DevProbes.LastShooter = f.DisplayName + " (" + f.Role + ")";
        }
    }
}
