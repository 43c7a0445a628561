/*
 * Turns a settlement building kind into a list of prefab placements in local coordinates. StyleFor
 * derives a BuildStyle from the faction's culture group and colour index. Get looks that style up
 * together with the kind, biome and variant in a static cache. On a miss it runs one layout method
 * against a fresh Builder and stores the Builder's list. Layout methods place pieces on a 2 m grid
 * centred on the origin, using the Builder's helpers for floors, corner poles, walls, gable roofs
 * and lean-tos, then add furniture at fixed offsets.
 */
using System.Collections.Generic;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    // A settlement's building style (wall/roof/banner/floor) drawn from its culture.
    internal class BuildStyle
    {
        public int WallKind;      // 0 wood walls, 1 stone (draugr), 2 goblin
        /// <summary>
        /// Added to FloorY by Builder.Floor, so the -0.4 that StyleFor sets puts stone tiles at
        /// -0.15; LeanTo floors ignore it.
        /// </summary>
        public float FloorDrop;   // stone floors sit 0.4 lower
        /// <summary>
        /// GableRoof takes the 45 names when steep and the 26 names otherwise; LeanTo and
        /// Watchtower always use Roof26.
        /// </summary>
        public string Roof26 = "wood_roof";
        public string Roof45 = "wood_roof_45";
        public string RoofTop26 = "wood_roof_top";
        public string RoofTop45 = "wood_roof_top_45";
        public string Banner = "piece_banner01";
        public string Id = "wood";
        /// <summary>
        /// Null means no door prefab: Wall then places a stone arch when WallKind is 1 and leaves
        /// the bay empty otherwise, as for goblin and open styles.
        /// </summary>
        public string Door = "wood_door";
        public string Floor = "wood_floor";
        public string Pole = "wood_pole_log";
        /// <summary>
        /// Height of the corner pole above WallBase: 1 centres a wood log pole at 1.37, and goblin
        /// poles use 0.4.
        /// </summary>
        public float PoleY = 1f;
        /// <summary>
        /// StyleFor leaves this true, so Hut and House get 45-degree roofs for every culture.
        /// </summary>
        public bool Steep = true;
    }

    // Blueprints for the building kinds. A blueprint is a list of pieces in
    // local coordinates (x across the structure's width, z along its entrance axis,
    // yaw 0 = door/open side facing +z). Results are cached per kind, style and variant.
    internal static class Blueprints
    {
        /// <summary>
        /// WallBase is the base height for walls, poles and furniture; the wall top of 3.37 passed
        /// to GableRoof is WallBase plus 3.
        /// </summary>
        private const float FloorY = 0.25f;
        private const float WallBase = 0.37f;

        /// <summary>
        /// Shared by every settlement, and never cleared here; a hit returns the same list
        /// instance, so callers must not modify a returned list.
        /// </summary>
        private static readonly Dictionary<string, List<PieceSpec>> Cache = new Dictionary<string, List<PieceSpec>>();

        /// <summary>
        /// Colour index 13 gives 13 % 11 = 2, so the banner is "piece_banner03"; indices 0 to 10
        /// map to banners 01 to 11.
        /// </summary>
        public static BuildStyle StyleFor(Faction faction, Tier tier)
        {
            BuildStyle s = new BuildStyle();
            // banner colour cycles over the eleven piece_banner variants
            s.Banner = "piece_banner" + (1 + faction.ColorIndex % 11).ToString("00");
            // The group checks set disjoint cases, so at most one applies; any other group keeps
            // the wood defaults from the field initialisers.
            string g = Defs.Culture(faction.CultureId).Group;
            if (g == "draugr") { s.Id = "stone"; s.WallKind = 1; s.Door = null; s.Floor = "stone_floor_2x2"; s.FloorDrop = -0.4f; s.Pole = "stone_pillar"; }
            if (g == "fuling") { s.Id = "goblin"; s.WallKind = 2; s.Door = null; s.Pole = "goblin_pole"; s.PoleY = 0.4f; }
            if (g == "greydwarf") { s.Id = "open"; s.Door = null; }
            if (g == "dvergr")
            {
                s.Id = "dark";
                s.Roof26 = "darkwood_roof"; s.Roof45 = "darkwood_roof_45";
                s.RoofTop26 = "darkwood_roof_top"; s.RoofTop45 = "darkwood_roof_top_45";
            }
            return s;
        }

        /// <summary>
        /// Fixed per kind. Kinds without a case, such as Storehouse or Market, fall back to 5, and
        /// Palisade reports 0.
        /// </summary>
        public static float Radius(BuildingKind kind)
        {
            switch (kind)
            {
                case BuildingKind.Campfire: return 5.5f;
                case BuildingKind.Hut: return 4f;
                case BuildingKind.House: return 5f;
                case BuildingKind.Longhouse: return 6.5f;
                case BuildingKind.GreatHall: return 8f;
                case BuildingKind.Farm: return 6.5f;
                case BuildingKind.Watchtower: return 4f;
                case BuildingKind.Palisade: return 0f;
                default: return 5f;
            }
        }

        public static List<PieceSpec> Get(BuildingKind kind, BuildStyle style, Biome biome, int variant)
        {
            // Only style.Id and style.Banner stand in for the style, and only the low two bits of
            // the variant count. For example, House, "wood", "piece_banner03", Meadows and variant
            // 5 give "House|wood|piece_banner03|Meadows|1".
            string key = kind + "|" + style.Id + "|" + style.Banner + "|" + biome + "|" + (variant & 3);
            if (Cache.TryGetValue(key, out List<PieceSpec> got)) return got;

            Builder b = new Builder(style);
            switch (kind)
            {
                case BuildingKind.Campfire: Campfire(b); break;
                case BuildingKind.Hut: Hut(b, variant); break;
                case BuildingKind.House: House(b, variant); break;
                case BuildingKind.Longhouse: Longhouse(b); break;
                case BuildingKind.Storehouse: Storehouse(b); break;
                case BuildingKind.Woodcutter: Woodcutter(b); break;
                case BuildingKind.Stonecutter: Stonecutter(b); break;
                case BuildingKind.Farm: Farm(b, biome); break;
                case BuildingKind.HunterLodge: HunterLodge(b); break;
                case BuildingKind.Smithy: Smithy(b); break;
                case BuildingKind.Watchtower: Watchtower(b); break;
                case BuildingKind.Market: Market(b); break;
                case BuildingKind.GreatHall: GreatHall(b); break;
                case BuildingKind.Palisade: Palisade(b); break;
            }
            // A kind with no case leaves the Builder empty, and that empty list is cached as well.
            Cache[key] = b.Pieces;
            return b.Pieces;
        }

        // ---------- buildings ----------

        private static void Campfire(Builder b)
        {
            b.Add("fire_pit_haldor", 0, 0, 0, 0);
            for (int i = 0; i < 3; i++)
            {
                // The three benches sit at 60, 180 and 300 degrees, 2.6 m from the fire. The first
                // is at (2.25, 1.3), and each bench's yaw equals its angle around the pit.
                float a = (i * 120f + 60f) * Mathf.Deg2Rad;
                b.Add("piece_logbench01", Mathf.Sin(a) * 2.6f, 0.15f, Mathf.Cos(a) * 2.6f, i * 120f + 60f);
            }
            // banner on a pole beside the fire
            b.Add("wood_pole_log_4", 3.6f, 2f, -3.6f, 0);
            b.Add(b.Style.Banner, 3.95f, 4.10f, -3.6f, 0);
            b.Add("wood_stack", -3.8f, 0.55f, -3.2f, 30);
        }

        /// <summary>
        /// Variant 0 puts the door in front bay 0 (x = -1) with the bed at +0.75; variant 1 puts
        /// the door at x = +1 and swaps the sides of the bed, torch and chest.
        /// </summary>
        private static void Hut(Builder b, int variant)
        {
            // 2x2 with bed, wall torch and chest; variant 1 mirrors the layout and the door bay
            int v = variant & 1;
            b.Floor(2, 2);
            b.CornerPoles(2, 2, true);
            b.Walls(2, 2, true, v);
            b.GableRoof(2, 2, 3.37f, b.Style.Steep);
            b.Add("bed", v == 0 ? 0.75f : -0.75f, WallBase, -0.05f, 0);
            b.Add("piece_walltorch", v == 0 ? 1f : -1f, 1.97f, 1.7f, 180);
            b.Add("piece_chest_wood", v == 0 ? -1.2f : 1.2f, WallBase, -0.9f, v == 0 ? 90f : -90f);
        }

        private static void House(Builder b, int variant)
        {
            b.Floor(3, 2);
            b.CornerPoles(3, 2, true);
            // Door bay 1 of 3 is the centre front section at x = 0.
            b.Walls(3, 2, true, 1);
            b.GableRoof(3, 2, 3.37f, b.Style.Steep);
            b.Add("bed", -1.75f, WallBase, -0.05f, 0);
            b.Add("piece_table", 1.9f, WallBase, -1.1f, 0);
            b.Add("piece_chair", 1.3f, WallBase, -0.1f, 0);
            b.Add("piece_chair", 2.3f, WallBase, -0.1f, 0);
            b.Add("piece_chest_wood", 2.1f, WallBase, 1.35f, 180);
            b.Add("piece_walltorch", 0, 1.97f, -1.75f, 0);
        }

        private static void Longhouse(Builder b)
        {
            b.Floor(4, 3);
            b.CornerPoles(4, 3, true);
            // Door bay 2 of 4 is the front section at x = +1.
            b.Walls(4, 3, true, 2);
            b.GableRoof(4, 3, 3.37f, true);
            b.Add("fire_pit_haldor", 0, WallBase, 0, 0);
            b.Add("bed", -2.85f, WallBase, -1f, 0);
            b.Add("bed", -2.85f, WallBase, 0.9f, 180);
            b.Add("bed", 2.85f, WallBase, -1f, 0);
            b.Add("piece_table", 0, WallBase, -2.1f, 0);
            b.Add("piece_bench01", 0, WallBase, -1.3f, 180);
            b.Add("piece_chest_wood", 2.9f, WallBase, 2.3f, 180);
            b.Add("piece_walltorch", -1f, 1.97f, -2.75f, 0);
            b.Add("piece_walltorch", 1f, 1.97f, -2.75f, 0);
            b.Add(b.Style.Banner, 2.3f, 3.77f, 3.25f, 90);
        }

        private static void Storehouse(Builder b)
        {
            // open-fronted: three chests, a wood stack and a stone pile
            b.Floor(3, 2);
            // Front posts at z = 2 stack a log pole at 1.37 and a plain pole at 2.87; the back
            // corners at z = -2 get only the log.
            float top = 1.37f;
            foreach (int x in new[] { -3, 0, 3 })
            {
                b.Add("wood_pole_log", x, top, 2, 0);
                b.Add("wood_pole", x, top + 1.5f, 2, 0);
                b.Add("wood_pole_log", x, top, -2, 0);
            }
            // A door bay of -1 never matches a column index, so no door is placed; with openFront
            // the +z wall line is skipped entirely.
            b.Walls(3, 2, true, -1, true);
            b.GableRoof(3, 2, 3.37f, false);
            b.Add("piece_chest_wood", -1.9f, WallBase, -1.3f, 0);
            b.Add("piece_chest_wood", 0, WallBase, -1.3f, 0);
            b.Add("piece_chest_wood", 1.9f, WallBase, -1.3f, 0);
            b.Add("wood_stack", -4.5f, 0.6f, 0.4f, 0);
            b.Add("stone_pile", 4.3f, 0.2f, 0.3f, 0);
        }

        private static void Woodcutter(Builder b)
        {
            // lean-to with log stacks around it
            b.LeanTo(2, 0, -1.5f);
            // LeanTo(2, 0, -1.5) spans x from -2 to 2 with its floor at z = -1.5, so these stacks
            // sit inside its back edge and outside it.
            b.Add("wood_stack", -1f, 0.97f, -1.6f, 90);
            b.Add("wood_core_stack", 1f, 0.52f, -1.6f, 0);
            b.Add("wood_stack", -3.4f, 0.6f, 1.6f, 15);
            b.Add("wood_stack", 3.3f, 0.6f, 1.2f, 100);
        }

        private static void Stonecutter(Builder b)
        {
            // Same shed as Woodcutter, with the stonecutter standing inside against the back wall.
            b.LeanTo(2, 0, -1.5f);
            b.Add("piece_stonecutter", 0, WallBase, -1.6f, 0);
            b.Add("stone_pile", -3.3f, 0.2f, 1.2f, 0);
            b.Add("stone_pile", 3.2f, 0.2f, 0.8f, 70);
            b.Add("stone_pile", 1.2f, 0.2f, 2.4f, 140);
        }

        private static void Farm(Builder b, Biome biome)
        {
            // fenced plot with crop pickables in rows; beehive at the corner
            for (int i = 0; i < 5; i++)
            {
                // Five 2 m fence sections at x = -4 to 4 cover the -z and +z sides of a 10 by 8 m
                // plot; the 0.1 shift applies only to these rows.
                float x = -4 + 2 * i;
                b.Add("wood_fence", x + 0.1f, 0, -4, 0);
                // Skipping i = 2 leaves the x = 0 section of the +z side open as the gate.
                if (i != 2) b.Add("wood_fence", x + 0.1f, 0, 4, 0); // gate in the middle of the +z side
            }
            for (int i = 0; i < 4; i++)
            {
                float z = -3 + 2 * i;
                b.Add("wood_fence", -5, 0, z - 0.1f, 90);
                b.Add("wood_fence", 5, 0, z - 0.1f, 90);
            }
            // Plains gets barley and flax; every other biome gets carrot and turnip. This is why
            // Get includes the biome in the cache key.
            string[] crops = biome == Biome.Plains
                ? new[] { "Pickable_Barley", "Pickable_Flax" }
                : new[] { "Pickable_Carrot", "Pickable_Turnip" };
            // 4 rows of 6 give 24 pickables, with x from -3.5 to 3.5 and z from -2.4 to 2.1,
            // alternating the two crops by row.
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 6; col++)
                    b.Add(crops[row % 2], -3.5f + col * 1.4f, 0, -2.4f + row * 1.5f, 0);
            b.Add("piece_beehive", 3.6f, 0.15f, 3f, 200);
        }

        private static void HunterLodge(Builder b)
        {
            // 2x2 hut with a deer rug and chest, cooking fire outside
            b.Floor(2, 2);
            b.CornerPoles(2, 2, true);
            b.Walls(2, 2, true, 1);
            b.GableRoof(2, 2, 3.37f, false);
            b.Add("rug_deer", -0.3f, WallBase + 0.02f, -0.3f, 0);
            b.Add("piece_chest_wood", -1.2f, WallBase, -1.35f, 0);
            b.Add("fire_pit_haldor", -3.6f, 0, 2.6f, 0);
            b.Add("piece_cookingstation", -3.6f, 0.2f, 2.6f, 45);
        }

        private static void Smithy(Builder b)
        {
            // 3x2 open-fronted forge, closed back wall
            b.Floor(3, 2);
            float top = 1.37f;
            foreach (int x in new[] { -3, -1, 1, 3 })
            {
                b.Add("wood_pole_log", x, top, 2, 0);
                b.Add("wood_pole", x, top + 1.5f, 2, 0);
            }
            b.Walls(3, 2, true, -1, true);
            b.GableRoof(3, 2, 3.37f, false);
            b.Add("forge", -1, WallBase, -1.1f, 0);
            b.Add("piece_chest_wood", 2, WallBase, -1.35f, 0);
            b.Add("coal_pile", 1.6f, 0.47f, 0.6f, 0);
            b.Add("bar_copper_stack", -2.3f, WallBase, 0.8f, 0);
        }

        private static void Watchtower(Builder b)
        {
            // 2x2 scaffold: four tall posts, a platform at 4.15, railing and a small roof
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    b.Add("wood_pole_log_4", sx * 2, 2f, sz * 2, 0);
            // Four floor tiles centred at x and z = ±1 cover the 4 by 4 m square between the posts
            // at ±2.
            float f = 4.15f;
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    b.Add("wood_floor", sx, f, sz, 0);
            // Two ladders stacked on the +z side, at z = 5 and z = 3, climb to the platform; the
            // +z railing is left out for them.
            b.Add("wood_stepladder", 0, 0.1f, 5f, 0);
            b.Add("wood_stepladder", 0, 2.1f, 3f, 0);
            // railing around three sides, the ladder side open
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    b.Add("wood_pole2", sx * 2, f + 1.1f, sz * 2, 0);
            float f1 = f + 0.15f;
            b.Add("wood_fence", -0.9f, f1, -2f, 0);
            b.Add("wood_fence", 1.1f, f1, -2f, 0);
            b.Add("wood_fence", -2f, f1, -1.1f, 90);
            b.Add("wood_fence", -2f, f1, 0.9f, 90);
            b.Add("wood_fence", 2f, f1, -1.1f, 90);
            b.Add("wood_fence", 2f, f1, 0.9f, 90);
            // two roof panels per side over the platform
            float roof = f + 2.1f;
            // Each x column gets one panel facing +z at z = 1 and one turned 180 at z = -1,
            // meeting over the platform centre at 6.25.
            foreach (int rx in new[] { -1, 1 })
            {
                b.Add(b.Style.Roof26, rx, roof, 1, 0);
                b.Add(b.Style.Roof26, rx, roof, -1, 180);
            }
            b.Add(b.Style.Banner, 2.35f, f + 3.20f, 2f, 0);
        }

        private static void Market(Builder b)
        {
            // Two sheds: a 2-wide one spanning x -5 to -1 and a 1-wide one spanning x 2.5 to 4.5,
            // with the banner pole and cart in the gap in front.
            b.LeanTo(2, -3, -1.5f);
            b.LeanTo(1, 3.5f, -1.5f);
            b.Add("piece_table", -3, WallBase, -1.3f, 0);
            b.Add("piece_chest_wood", -4.3f, WallBase, -1.9f, 0);
            b.Add("piece_table", 3.5f, WallBase, -1.2f, 90);
            b.Add("wood_pole_log_4", 0.4f, 2f, 1.5f, 0);
            b.Add(b.Style.Banner, 0.75f, 4.10f, 1.5f, 0);
            b.Add("Cart", 1.2f, 0.30f, 3.2f, 120);
        }

        private static void GreatHall(Builder b)
        {
            // 6x3 great hall with a darkwood roof and a feast table
            BuildStyle st = b.Style;
            // The BuildStyle belongs to the caller and may be reused for other kinds, so the steep
            // roof names are saved and swapped to darkwood only for this hall's roof.
            string r45 = st.Roof45, r45t = st.RoofTop45;
            st.Roof45 = "darkwood_roof_45"; st.RoofTop45 = "darkwood_roof_top_45";
            b.Floor(6, 3);
            b.CornerPoles(6, 3, true);
            b.Walls(6, 3, true, 3);
            b.GableRoof(6, 3, 3.37f, true);
            // Restoring matters: otherwise the caller's style would keep darkwood names, and later
            // Get calls with the same Id and Banner would cache darkwood roofs for other
            // buildings.
            st.Roof45 = r45; st.RoofTop45 = r45t;

            b.Add("fire_pit_haldor", -1, WallBase, 0, 0);
            b.Add("piece_throne01", -4.6f, WallBase, 0, 90);
            b.Add("piece_table", 2.5f, WallBase, -1.4f, 0);
            b.Add("piece_bench01", 2.5f, WallBase, -2.3f, 0);
            b.Add("piece_table", -2.9f, WallBase, -1.4f, 0);
            b.Add("piece_bench01", -2.9f, WallBase, -2.3f, 0);
            b.Add("bed", 4.6f, WallBase, -1.2f, 0);
            b.Add("piece_chest_wood", 5.2f, WallBase, 2.3f, 180);
            // Torches along the back wall line (z = -2.75), higher than in smaller buildings.
            foreach (int x in new[] { -4, -1, 2, 5 }) b.Add("piece_walltorch", x, 2.37f, -2.75f, 0);
            b.Add(st.Banner, -0.5f, 4.67f, 3.25f, 90);
            b.Add(st.Banner, 2.5f, 4.67f, 3.25f, 90);
            b.Add("piece_groundtorch_wood", -1f, 0.7f, 4.6f, 0);
            b.Add("piece_groundtorch_wood", 3f, 0.7f, 4.6f, 0);
        }

        private static void Palisade(Builder b)
        {
            // ring of stakes about 2 m apart at r=60.5, with gate gaps on both axes
            float r = 60.5f;
            // 2π × 60.5 / 2 rounds to 190 stakes, about 1.895 degrees or 2 m apart along the ring.
            int n = Mathf.RoundToInt(2f * Mathf.PI * r / 2f);
            for (int i = 0; i < n; i++)
            {
                float a = i * 360f / n;
                // Skips angles within 2.2 degrees of 0 or 180. That drops i = 189, 0 and 1 at +z
                // and i = 94, 95 and 96 at -z, leaving 184 stakes and two gaps of about 8 m.
                if (Mathf.Min(Mathf.Abs(Mathf.DeltaAngle(a, 0)), Mathf.Abs(Mathf.DeltaAngle(a, 180))) < 2.2f)
                    continue; // gate gap at both axes
                float rad = a * Mathf.Deg2Rad;
                // Angle 0 maps to (0, 60.5), so the gates face +z and -z, and each stake's yaw
                // equals its angle around the ring.
                b.Add("stake_wall", Mathf.Sin(rad) * r, 0, Mathf.Cos(rad) * r, a);
            }
        }

        /// <summary>
        /// Collects pieces for one Get call; the Pieces list it builds is what Get stores in the
        /// cache.
        /// </summary>
        private class Builder
        {
            public readonly BuildStyle Style;
            public readonly List<PieceSpec> Pieces = new List<PieceSpec>();

            public Builder(BuildStyle style) { Style = style; }

            public void Add(string prefab, float x, float y, float z, float yaw = 0)
            {
                Pieces.Add(new PieceSpec { Prefab = prefab, Pos = new Vector3(x, y, z), Yaw = yaw });
            }

            /// <summary>
            /// Cell centres run -nx+1, -nx+3, … nx-1, so nx = 3 gives x = -2, 0, 2 and the floor
            /// spans x from -3 to 3. All walls and poles sit on the ±nx and ±nz lines.
            /// </summary>
            public void Floor(int nx, int nz)
            {
                for (int z = 0; z < nz; z++)
                    for (int x = 0; x < nx; x++)
                        Add(Style.Floor, -nx + 1 + 2 * x, FloorY + Style.FloorDrop, -nz + 1 + 2 * z, 0);
            }

            /// <summary>
            /// Poles stand at the four corners (±nx, ±nz). The tall extension is always "wood_pole"
            /// at 2.87, whatever the style.
            /// </summary>
            public void CornerPoles(int nx, int nz, bool tall)
            {
                foreach (int sx in new[] { -1, 1 })
                    foreach (int sz in new[] { -1, 1 })
                    {
                        Add(Style.Pole, sx * nx, WallBase + Style.PoleY, sz * nz, 0);
                        if (tall) Add("wood_pole", sx * nx, WallBase + 2.5f, sz * nz, 0);
                    }
            }

            // one wall section: the door bay uses the culture's door prefab or, for a stone
            // settlement with none, an open stone arch
            private void Wall(float x, float z, float yaw, bool door)
            {
                // A door bay with no Door prefab and a non-stone WallKind adds nothing, so that
                // bay stays open.
                if (door)
                {
                    if (Style.Door != null) Add(Style.Door, x, WallBase + 1, z, yaw);
                    else if (Style.WallKind == 1) Add("stone_arch", x, WallBase + 1.5f, z, yaw);
                    return;
                }
                // Stone stacks two 2x1 rows centred at 0.87 and 1.87 to fill the same 2 m height
                // as one wood wall centred at 1.37.
                if (Style.WallKind == 1)
                {
                    Add("stone_wall_2x1", x, WallBase + 0.5f, z, yaw);
                    Add("stone_wall_2x1", x, WallBase + 1.5f, z, yaw);
                }
                else if (Style.WallKind == 2)
                {
                    Add("goblin_woodwall_2m", x, WallBase, z, yaw);
                }
                else Add("woodwall", x, WallBase + 1, z, yaw);
            }

            // walls on the outer line (closed back, optionally open front); tall walls add a half-wall row
            public void Walls(int nx, int nz, bool tall, int doorBay, bool openFront = false)
            {
                // The back line at z = -nz faces 180 and the front line at z = +nz faces 0; both
                // side lines at x = ±nx use yaw 90.
                for (int x = 0; x < nx; x++)
                {
                    float bx = -nx + 1 + 2 * x;
                    Wall(bx, -nz, 180, false);
                    // doorBay is a column index from 0 to nx-1, so House's 1 of 3 picks the centre
                    // section.
                    if (!openFront) Wall(bx, nz, 0, x == doorBay);
                }
                for (int z = 0; z < nz; z++)
                {
                    float bz = -nz + 1 + 2 * z;
                    Wall(-nx, bz, 90, false);
                    Wall(nx, bz, 90, false);
                }
                // The upper half-wall row is always wood and is placed at 2.87 on all four sides,
                // including an open front.
                if (!tall) return;
                float h = WallBase + 2.5f;
                for (int x = 0; x < nx; x++)
                {
                    float bx = -nx + 1 + 2 * x;
                    Add("wood_wall_half", bx, h, -nz, 180);
                    Add("wood_wall_half", bx, h, nz, 0);
                }
                for (int z = 0; z < nz; z++)
                {
                    float bz = -nz + 1 + 2 * z;
                    Add("wood_wall_half", -nx, h, bz, 90);
                    Add("wood_wall_half", nx, h, bz, 90);
                }
            }

            // gable ends at both sides, then roof panels along the length;
            // a three-bay depth gets a middle gable section and a ridge row
            public void GableRoof(int nx, int nz, float wallTop, bool steep)
            {
                // Gable pieces are always wood; only the roof panels take the style's names. Steep
                // roofs rise 2 m to the ridge and flat ones 1 m.
                string end = steep ? "wood_wall_roof_45" : "wood_wall_roof";
                float h = steep ? 2f : 1f;
                foreach (int sx in new[] { -1, 1 })
                {
                    float bx = sx * nx;
                    Add(end, bx, wallTop, nz - 1, 90);
                    Add(end, bx, wallTop, -nz + 1, -90);
                    // Depth 3 has gable pieces at z = ±2 only, so the middle bay at z = 0 gets a
                    // filler wall plus a top piece at the ridge height.
                    if (nz == 3)
                    {
                        if (steep) Add("woodwall", bx, wallTop + 1f, 0, 90);
                        else Add("wood_wall_half", bx, wallTop + 0.5f, 0, 90);
                        Add(steep ? "wood_wall_roof_top_45" : "wood_wall_roof_top", bx, wallTop + h, 0, 90);
                    }
                }
                // Steep panels start 1 m above the wall top (4.37 for 3.37). Panels at z = nz-1
                // face +z and those at -nz+1 face -z, and depth 3 adds a ridge row at z = 0.
                float eave = steep ? wallTop + 1f : wallTop;
                for (int x = 0; x < nx; x++)
                {
                    float bx = -nx + 1 + 2 * x;
                    Add(steep ? Style.Roof45 : Style.Roof26, bx, eave, nz - 1, 0);
                    Add(steep ? Style.Roof45 : Style.Roof26, bx, eave, -nz + 1, 180);
                    if (nz == 3)
                        Add(steep ? Style.RoofTop45 : Style.RoofTop26, bx, wallTop + h, 0, 0);
                }
            }

            // open-fronted shed: floor at cz, posts at the front corners, walls at the back
            // and both sides, with a single-slope roof
            public void LeanTo(int nx, float cx, float cz)
            {
                // One 2 m deep row centred on (cx, cz): nx floor cells, front posts at cz+1, a
                // back wall at cz-1 and side walls at cx±nx. Floors are always wood_floor at
                // FloorY, whatever the style.
                float top = 1.37f;
                for (int x = 0; x < nx; x++)
                {
                    float bx = cx - nx + 1f + 2 * x;
                    Add("wood_floor", bx, FloorY, cz, 0);
                }
                foreach (int sx in new[] { -1, 1 })
                {
                    Add("wood_pole_log", cx + sx * nx, top, cz + 1f, 0);
                    Add("wood_pole", cx + sx * nx, top + 1.5f, cz + 1f, 0);
                }
                for (int x = 0; x < nx; x++)
                {
                    float bx = cx - nx + 1f + 2 * x;
                    Add("woodwall", bx, top, cz - 1f, 180);
                }
                foreach (int sx in new[] { -1, 1 })
                {
                    Add("woodwall", cx + sx * nx, top, cz, 90);
                    // Gable pieces at 2.37 on both sides carry the single roof row, whose panels
                    // all face 180 so the slope runs one way across the 2 m depth.
                    Add("wood_wall_roof", cx + sx * nx, 2.37f, cz, -90);
                }
                for (int x = 0; x < nx; x++)
                    Add(Style.Roof26, cx - nx + 1f + 2 * x, 2.37f, cz, 180);
            }
        }
    }
}
