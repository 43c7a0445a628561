/*
 * Builds and caches the lists of pieces that make up each settlement building, each piece being a
 * prefab name, a position and yaw relative to the building pivot, and, for yard props, how far it
 * reaches. StyleFor turns a faction's culture into a BuildStyle of prefab choices. Get, WarCamp
 * and EnvoyTent build a key from the kind and style, return the stored list on a hit, and
 * otherwise run a shape method over a fresh Builder. The Builder's helpers lay 2 m panels centred
 * on odd metre offsets so walls, floors and roofs line up. The yard helpers place props around a
 * house and drop any whose rotated footprint pokes beyond the building radius plus a margin; Wall
 * is never cached and also reports a signature of its gates.
 */
using System.Collections.Generic;
using System.Globalization;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// Settlement building blueprints.  Every shape is a list of pieces with
    /// coordinates relative to the building pivot; yaw is rotation about the
    /// pivot's Y axis in the local frame, added to the pivot yaw at placement.
    internal static class Blueprints
    {
        // ---- vertical anchors ----
        private const float FloorY = 0.25f;
        /// <summary>
        /// Height at which furniture stands on the floor; corner poles and fuling wall panels also
        /// start from it.
        /// </summary>
        private const float WallBase = 0.37f;

        /// <summary>
        /// Extra gap between a wall torch and the wall, added to the wall's measured half thickness
        /// in Sconce.
        /// </summary>
        private const float SconceBack = 0.21f;
        /// <summary>
        /// Height of a wall torch's top above its placement Y; when it would pass 2.37 m the torch
        /// may sit against the half-wall course, so Sconce also measures that piece.
        /// </summary>
        private const float SconceTop = 0.62f;
        /// <summary>
        /// Banner offsets: Banner sets a banner out by its half thickness plus 0.02 m from the face
        /// it hangs on, and lowers it by BannerAbove from the given top.
        /// </summary>
        private const float BannerHalfThickness = 0.1f;
        private const float BannerAbove = 0.1f;
        private const float BannerDrop = 2.93f;
        /// <summary>
        /// Distance from a log pole's centre to its surface, passed as the reach when a banner
        /// hangs on a pole.
        /// </summary>
        private const float LogPoleRadius = 0.28f;
        private const float PillarHalf = 0.66f;
        private const float GableHalf = 0.29f;
        /// <summary>
        /// Half sizes of a bed; beds are set this far plus 0.02 m from a wall so they touch it
        /// without overlapping.
        /// </summary>
        private const float BedHalfWidth = 0.6f;
        private const float BedHalfLength = 1.4f;
        /// <summary>
        /// Length a bed occupies past its centre on the far side, used to find the free floor
        /// behind a bed.
        /// </summary>
        private const float BedHide = 1.1f;
        /// <summary>
        /// Half a turn in degrees; used throughout as the yaw for anything that must face the other
        /// way.
        /// </summary>
        private const float HalfTurn = 180f;
        /// <summary>
        /// Cloth roof panel; GableRoof forces a steep roof when a style uses it and keeps its
        /// panels at wall-top height.
        /// </summary>
        private const string ClothRoof = "goblin_roof_45d";
        /// <summary>
        /// Built blueprints keyed by the strings made in Get, WarCamp and EnvoyTent; callers get
        /// the stored list itself, so every caller with the same key shares one list.
        /// </summary>
        private static readonly Dictionary<string, List<PieceSpec>> Cache =
            new Dictionary<string, List<PieceSpec>>();
        /// <summary>
        /// HalfThickness results per prefab name; the 0.15 m fallback is stored too, so a prefab is
        /// measured at most once.
        /// </summary>
        private static readonly Dictionary<string, float> Thickness =
            new Dictionary<string, float>();

        /// Wall, roof, pole and banner pieces for a faction, chosen by its
        /// culture; the banner varies with the faction's colour.
        public static BuildStyle StyleFor(Faction faction, Tier tier)
        {
            BuildStyle style = new BuildStyle();
            // Colour index folded into 1..11 for a non-negative index, e.g. ColorIndex 13 gives 1
            // + 2 = 3 and the banner "piece_banner03".
            int color = 1 + faction.ColorIndex % 11;
            style.Banner = "piece_banner" + color.ToString("00");
            string race = LivingFactions.Core.Defs.Culture(faction.CultureId).Group;
            // Draugr build in stone: WallKind 1 makes Walls use stone panels and, with no door
            // prefab, put a stone arch in the door bay.
            if (race == "draugr")
            {
                style.Id = "stone";
                style.WallKind = 1;
                style.Door = null;
                style.Floor = "stone_floor_2x2";
                style.FloorDrop = -0.4f;
                style.Pole = "stone_pillar";
            }
            else if (race == "fuling")
            {
                style.Id = "goblin";
                style.WallKind = 2;
                style.Door = null;
                style.Pole = "goblin_pole";
                style.PoleY = 0.4f;
                style.Roof45 = ClothRoof;
            }
            else if (race == "greydwarf")
            {
                style.Id = "root";
                // With no door and the default wall kind, Wall adds nothing in the door bay.
                style.Door = null;                  // a doorway is a gap
            }

            // Humans are split again by culture id; an id not listed here keeps the style's
            // defaults apart from the banner.
            if (race == "human")
                switch (LivingFactions.Core.Defs.Culture(faction.CultureId).Id)
                {
                    case "clan_raven":
                        style.Id = "raven";
                        style.Roof26 = "darkwood_roof";
                        style.Roof45 = "darkwood_roof_45";
                        style.RoofTop26 = "darkwood_roof_top";
                        style.RoofTop45 = "darkwood_roof_top_45";
                        style.Pole = "darkwood_pole";
                        style.Ornament = "darkwood_raven";
                        break;
                    case "clan_wolf":
                        style.Id = "wolf";
                        style.WallKind = 3;         // stacked log walls
                        style.HipRoofs = true;
                        style.Ornament = "darkwood_wolf";
                        break;
                    case "clan_stag":
                        style.Id = "stag";
                        style.Porch = true;
                        break;
                }
            // Dvergr take the same dark roof set as the raven clan but keep the default pole and
            // no ornament.
            if (race == "dvergr")
            {
                style.Id = "dark";
                style.Roof26 = "darkwood_roof";
                style.Roof45 = "darkwood_roof_45";
                style.RoofTop26 = "darkwood_roof_top";
                style.RoofTop45 = "darkwood_roof_top_45";
            }
            return style;
        }

        /// Footprint radius used to keep buildings apart, per kind.  The
        /// palisade is measured against the outer wall line instead and
        /// returns 0 here.
        public static float Radius(BuildingKind kind)
        {
            // Yard and RoundYard add 1.3 m to this to get the radius that yard props must stay
            // inside; kinds not listed, such as Storehouse or Smithy, get 5.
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

        /// <summary>
        /// Returns the piece list for a building, building it on the first request for a key and
        /// reusing it afterwards.
        /// </summary>
        public static List<PieceSpec> Get(BuildingKind kind, BuildStyle style, Biome biome, int variant)
        {
            // The whole variant enters the key, and biome is part of it for
            // every kind although only Farm reads it.
            string key = kind + "|" + style.Id + "|" + style.Banner + "|"
                         + biome + "|" + variant;
            if (Cache.TryGetValue(key, out List<PieceSpec> hit))
                return hit;

            Builder b = new Builder(style);
            // The round fuling hut and greydwarf den replace the three home kinds; every other
            // kind is shaped the same whatever the style.
            switch (kind)
            {
                case BuildingKind.Campfire: Campfire(b, variant); break;
                case BuildingKind.Hut:
                case BuildingKind.House:
                case BuildingKind.Longhouse:
                    if (style.Id == "goblin") FulingHut(b, kind, variant);
                    else if (style.Id == "root") GreydwarfDen(b, kind, variant);
                    else if (kind == BuildingKind.Hut) Hut(b, variant);
                    else if (kind == BuildingKind.House) House(b, variant);
                    else Longhouse(b, variant);
                    break;
                case BuildingKind.Storehouse: Storehouse(b); break;
                case BuildingKind.Woodcutter: Woodcutter(b); break;
                case BuildingKind.Stonecutter: Stonecutter(b); break;
                case BuildingKind.Farm: Farm(b, biome); break;
                case BuildingKind.HunterLodge: HunterLodge(b); break;
                case BuildingKind.Smithy: Smithy(b); break;
                case BuildingKind.Watchtower: Watchtower(b); break;
                case BuildingKind.Market: Market(b); break;
                case BuildingKind.GreatHall: GreatHall(b, variant); break;
                case BuildingKind.Palisade: Palisade(b); break;
            }
            // A kind with no case here leaves the list empty, and that empty list is cached like
            // any other.
            Cache[key] = b.Pieces;
            return b.Pieces;
        }

        /// War camp: tents round a fire pit, two banner poles and a few
        /// stakes, laid out deterministically from the seed.
        public static List<PieceSpec> WarCamp(BuildStyle style, int seed)
        {
            // Only the low three bits of the seed matter, so there are eight camp layouts per
            // style and banner.
            string key = "warcamp|" + style.Id + "|" + style.Banner + "|" + (seed & 7);
            if (Cache.TryGetValue(key, out List<PieceSpec> hit))
                return hit;
            Builder b = new Builder(style);
            // Every piece below draws from this one sequence in order, so adding or moving a
            // random call changes the layout of everything placed after it.
            System.Random random = new System.Random(seed & 7);

            b.Add("fire_pit", 0f, 0f, 0f, 0f);
            b.Add("piece_cookingstation", 0f, 0.05f, 0f, random.Next(360));
            b.Add("piece_logbench01", 0f, 0.15f, -2.3f, 0f);

            float offset = random.Next(360);
            // Three or four tents are spread evenly round the fire, each jittered by up to 20
            // degrees and set 5.6 to 6.6 m out.
            int count = 3 + random.Next(2);
            for (int i = 0; i < count; i++)
            {
                float ang = offset + i * 360f / count + (float)(random.NextDouble() - 0.5) * 40f;
                float dist = 5.6f + (float)random.NextDouble() * 1f;
                float r = ang * Mathf.Deg2Rad;
                // Tent yaw is the bearing plus 90 degrees, within 15 degrees either way, so each
                // tent runs roughly along the circle.
                Tent(b, Mathf.Sin(r) * dist, Mathf.Cos(r) * dist,
                    ang + 90f + (float)(random.NextDouble() - 0.5) * 30f);
            }
            for (int g = 0; g < 2; g++)
            {
                // Odd multiples of half the tent spacing fall midway between tents; with three
                // tents the two poles sit 60 and 180 degrees past the offset, 7.8 m out.
                float r = (offset + (2 * g + 1) * 180f / count + (float)(random.NextDouble() - 0.5) * 30f)
                          * Mathf.Deg2Rad;
                float x = Mathf.Sin(r) * 7.8f, z = Mathf.Cos(r) * 7.8f;
                b.Add("wood_pole_log_4", x, 2f, z, 0f);
                // The face normal (-x, -z) points at the fire, so the banners face into the camp.
                b.Banner(x, z, LogPoleRadius, 4.12f, -x, -z);
            }
            // The last half-step gap, e.g. 300 degrees past the offset with three tents; three
            // stakes 22 degrees apart stand 9.5 m out there, turned outward.
            float hearthAngle = offset + (2 * count - 1) * 180f / count + (float)(random.NextDouble() - 0.5) * 20f;
            for (int i = -1; i <= 1; i++)
            {
                float r = (hearthAngle + i * 22f) * Mathf.Deg2Rad;
                b.Add("piece_sharpstakes", Mathf.Sin(r) * 9.5f, 0f, Mathf.Cos(r) * 9.5f,
                    hearthAngle + i * 22f + HalfTurn);
            }
            // The wood pile's X is jittered between -3.2 and -2.2 m.
            b.Yard("wood_stack", -3.2f + (float)random.NextDouble(), 0.55f, 2.6f, random.Next(360),
                WoodPile.HalfX);
            b.Add("piece_groundtorch_wood", 2.4f, 0.65f, 2.2f, 0f);
            b.Add("piece_groundtorch_wood", -2.6f, 0.65f, -1.4f, 0f);
            Cache[key] = b.Pieces;
            return b.Pieces;
        }

        /// A single tent with a banner pole, a bench and two torches.
        public static List<PieceSpec> EnvoyTent(BuildStyle style)
        {
            string key = "envoy|" + style.Id + "|" + style.Banner;
            if (Cache.TryGetValue(key, out List<PieceSpec> hit))
                return hit;
            Builder b = new Builder(style);
            // At -90 degrees the tent's ridge runs along world Z.
            Tent(b, 0f, 0f, -90f);
            // BedHalfLength serves here as a plain Z coordinate of 1.4 m; the banner faces +Z.
            b.Add("wood_pole_log_4", 3f, 2f, BedHalfLength, 0f);
            b.Banner(3f, BedHalfLength, LogPoleRadius, 4.12f, 0f, 1f);
            b.Add("piece_logbench01", -2.9f, 0.15f, 2.2f, 90f);
            b.Add("piece_groundtorch_wood", 1.5f, 0.65f, 2.6f, 0f);
            b.Add("piece_groundtorch_wood", -1.5f, 0.65f, 2.6f, 0f);
            Cache[key] = b.Pieces;
            return b.Pieces;
        }

        /// A tent of two pairs of roof panels over a rug, turned by yawDeg.
        private static void Tent(Builder b, float cx, float cz, float yawDeg)
        {
            // world turns a tent-local point by the yaw about (cx, cz) the way a yaw about Y does
            // in Unity, so local pieces follow the tent's heading.
            float r = yawDeg * Mathf.Deg2Rad;
            System.Func<float, float, Vector2> world = (x, z) =>
                new Vector2(cx + x * Mathf.Cos(r) + z * Mathf.Sin(r),
                    cz - x * Mathf.Sin(r) + z * Mathf.Cos(r));
            // Two panel pairs at local X = -1 and +1; in each pair the panel at Z = -1 is turned
            // half a turn so the two lean together over a ridge along local X.
            foreach (float side in new[] { -1f, 1f })
            {
                Vector2 a = world(side, 1f), c = world(side, -1f);
                b.Add("wood_roof_45", a.x, 1.15f, a.y, yawDeg);
                b.Add("wood_roof_45", c.x, 1.15f, c.y, yawDeg + HalfTurn);
            }
            Vector2 bed = world(0f, 0f);
            b.Add("rug_deer", bed.x, 0.05f, bed.y, yawDeg);
        }

        /// <summary>
        /// Props for yard placement: prefab, height to set it at, and half extents along its own X
        /// and Z used by the reach checks.
        /// </summary>
        private static readonly Thing WoodPile = new Thing("wood_stack", 0.55f, 1.32f, 1.16f);
        private static readonly Thing ChoppingBlock = new Thing("piece_workbench_ext1", 0f, 0.71f, 0.36f);
        private static readonly Thing TanningRack = new Thing("piece_workbench_ext2", 0.04f, 1.21f, 0.96f);
        private static readonly Thing LogBench = new Thing("piece_logbench01", 0.15f, 1.36f, 0.32f);
        private static readonly Thing StonePile = new Thing("stone_pile", 0.2f, 0.89f, 1.33f);
        private static readonly Thing BonePile = new Thing("bone_stack", 0.06f, 0.57f, 0.54f);
        private static readonly Thing CoreWood = new Thing("wood_core_stack", 0.05f, 1.12f, 1.11f);
        private static readonly Thing Torch = new Thing("piece_groundtorch_wood", 0.65f, 0.06f, 0.06f);
        private static readonly Thing Root = new Thing("root11", 0f, 1.21f, 1.61f);
        private static readonly Thing RootCurl = new Thing("root07", 0.2f, 1.01f, 0.33f);

        /// <summary>
        /// Prop pools per style; the order matters because the yard code picks from them by index
        /// derived from the variant.
        /// </summary>
        private static Thing[] YardThings(string styleId)
        {
            switch (styleId)
            {
                case "goblin": return new[] { BonePile, WoodPile, StonePile, Torch };
                case "root": return new[] { RootCurl, Root, StonePile, BonePile };
                case "stone": return new[] { BonePile, StonePile, LogBench, Torch };
                default: return new[] { ChoppingBlock, LogBench, TanningRack, StonePile, CoreWood, Torch };
            }
        }

        /// Outer edge of a part at a given yaw, for the reach checks below.
        private static float Reach(Thing t, float x, float z, float yawDeg)
        {
            // Each corner of the footprint is turned by the yaw about (x, z), and the farthest
            // corner's distance from the building pivot (not from x, z) is returned.
            float r = yawDeg * Mathf.Deg2Rad, cos = Mathf.Cos(r), sin = Mathf.Sin(r);
            float max = 0f;
            foreach (float dx in new[] { -t.HalfX, t.HalfX })
                foreach (float dz in new[] { -t.HalfZ, t.HalfZ })
                {
                    float wx = x + dx * cos + dz * sin;
                    float wz = z - dx * sin + dz * cos;
                    max = Mathf.Max(max, Mathf.Sqrt(wx * wx + wz * wz));
                }
            return max;
        }

        /// Tries the parts in turn from `from`; the first one whose reach stays
        /// within the pad is placed, and a slot with no such part stays empty.
        private static bool YardFit(Builder b, Thing[] things, int from, float pad,
            System.Func<Thing, Vector3> place, string not = null)
        {
            // Wraps from index `from`; place returns the position in x and z and the yaw in y.
            for (int k = 0; k < things.Length; k++)
            {
                Thing t = things[(from + k) % things.Length];
                // `not` lets a caller skip a prefab it already used nearby.
                if (t.Prefab == not)
                    continue;
                Vector3 s = place(t);
                if (Reach(t, s.x, s.z, s.y) > pad)
                    continue;
                // The recorded reach is the larger half extent, not the rotated corner distance
                // tested above.
                b.Yard(t.Prefab, s.x, t.Lift, s.z, s.y, Mathf.Max(t.HalfX, t.HalfZ));
                return true;
            }
            return false;
        }

        /// Yard props outside a rectangular house: one against each flank and,
        /// on wider houses, along the back wall.
        private static void Yard(Builder b, BuildingKind kind, int variant,
            float halfWidth, float halfDepth)
        {
            Thing[] things = YardThings(b.Style.Id);
            // Example for a hut in the default style: a wood pile on a flank lands at x = 2 + 0.38
            // + 1.16 = 3.54, z = -2 + 1.32 + 0.1 = -0.58; its far corner at (4.70, -1.90) reaches
            // about 5.07 m, inside the 5.3 m pad, so it is placed.
            float pad = Radius(kind) + 1.3f;
            // Bit 0 of the variant swaps which flank gets the wood pile.
            float sign = (variant & 1) == 0 ? 1f : -1f;

            // Distance from the wall line to its outer face plus a 0.1 m gap; only stone is
            // treated as thick here.
            float face = (b.Style.WallKind == 1 ? 0.67f : 0.28f) + 0.1f;

            System.Func<float, float, System.Func<Thing, Vector3>> flank = (sx, shift) =>
                t => new Vector3(sx * (halfWidth + face + t.HalfZ), 90f, -halfDepth + t.HalfX + shift);
            // Non-root styles put a wood prop on the first flank; root dens draw it from their own
            // pool.
            Thing[] woodThings = b.Style.Id == "root" ? things : new[] { WoodPile, CoreWood, ChoppingBlock };
            YardFit(b, woodThings, 0, pad, flank(sign, 0.1f + (variant & 2) * 0.2f));
            YardFit(b, things, variant >> 1, pad, flank(-sign, 0.3f));

            System.Func<float, System.Func<Thing, Vector3>> back = sx =>
                t => new Vector3(sx * Mathf.Max(0f, halfWidth - t.HalfX - 0.6f), HalfTurn,
                    -(halfDepth + face + t.HalfZ));
            // The prefab the second flank tries first is kept off the back wall so the two are
            // less likely to repeat.
            string used = things[(variant >> 1) % things.Length].Prefab;
            // House (half width 3) gets one back prop, longhouse and hall get one toward each
            // corner, and the hut gets a single small one from its own short list.
            if (halfWidth >= 3f)
                YardFit(b, things, variant + 2, pad, back(sign), used);
            if (halfWidth >= 4f)
                YardFit(b, things, variant + 3, pad, back(-sign), used);
            if (halfWidth < 3f)
                YardFit(b, new[] { ChoppingBlock, BonePile, Torch }, variant, pad, back(sign));
        }

        private static void RoundYard(Builder b, BuildingKind kind, int variant, float r)
        {
            Thing[] things = YardThings(b.Style.Id);
            // Angles here use x = cos and z = sin, so 270 degrees lies on -Z; the two props sit 35
            // and 60 degrees to either side of it, mirrored by bit 0 and turned a further 12
            // degrees when bit 1 is set.
            float pad = Radius(kind) + 1.3f;
            float sign = (variant & 1) == 0 ? 1f : -1f;

            // two pieces either side of the door
            for (int k = 0; k < 2; k++)
            {
                float outward = (k == 0 ? 35f : -60f) * sign + (variant & 2) * 6f;
                float d = (270f + outward) * Mathf.Deg2Rad;
                // Each prop is pushed out so its near half clears the ring by 0.4 m, and its yaw
                // of 90 minus the bearing turns it to face the ring.
                YardFit(b, things, variant + k * 2, pad, t => new Vector3(
                    Mathf.Cos(d) * (r + 0.4f + t.HalfZ), 90f - d * Mathf.Rad2Deg,
                    Mathf.Sin(d) * (r + 0.4f + t.HalfZ)));
            }
        }

        private static void Campfire(Builder b, int variant)
        {
            b.Add("fire_pit_haldor", 0f, 0f, 0f, 0f);
            // Three benches 120 degrees apart, 2.6 m from the fire, each turned by its own
            // bearing.
            for (int i = 0; i < 3; i++)
            {
                float ang = (i * 120f + 60f) * Mathf.Deg2Rad;
                b.Add("piece_logbench01", Mathf.Sin(ang) * 2.6f, 0.15f, Mathf.Cos(ang) * 2.6f,
                    i * 120f + 60f);
            }

            b.Add("wood_pole_log_4", 3.6f, 2f, -3.6f, 0f);
            // Banner on the pole facing (-1, 1), normalised in Banner.
            b.Banner(3.6f, -3.6f, LogPoleRadius, 4.12f, -1f, 1f);

            b.Yard(WoodPile.Prefab, -3.8f, WoodPile.Lift, -3.2f, 30f, WoodPile.HalfX);
            // Root dens get no chopping block.
            if (b.Style.Id != "root")
                b.Yard(ChoppingBlock.Prefab, -1.75f, 0f, -4.6f, 15f, ChoppingBlock.HalfX);
            Thing[] things = YardThings(b.Style.Id);
            float[] slots = { 15f, 95f, 270f, 165f };
            for (int k = 0; k < 2; k++)
            {
                // The two props step three apart in the pool and two apart in the slots, e.g.
                // variant 1 uses slots 95 and 165 degrees; bit 1 adds 8 degrees.
                Thing t = things[(variant + k * 3) % things.Length];
                float deg = slots[(variant + k * 2) % slots.Length] + (variant & 2) * 4f;
                float d = deg * Mathf.Deg2Rad;
                // Larger props are set further out so they clear the benches.
                float backSet = 4.6f + 0.5f * Mathf.Max(t.HalfX, t.HalfZ);
                b.Yard(t.Prefab, Mathf.Sin(d) * backSet, t.Lift, Mathf.Cos(d) * backSet, deg + 90f,
                    Mathf.Max(t.HalfX, t.HalfZ));
            }
            b.Yard(Torch.Prefab, -3.3f, Torch.Lift, 2.9f, 0f, 0.1f);
            b.Yard(Torch.Prefab, 3.4f, Torch.Lift, 2.7f, 0f, 0.1f);
        }

        /// Fuling hut: a ring of wooden wall panels with a gap for the door,
        /// two small poles and a roof cap on top.
        private static void FulingHut(Builder b, BuildingKind kind, int variant)
        {
            // Ten segments for a hut and twelve for larger homes, each a 2 m panel on the ring.
            int sides = Sides(kind);
            float r = RoundRadius(kind);
            // Starting at 1 leaves segment 0, at bearing 90 degrees with x = cos and z = sin, i.e.
            // on +Z, open as the doorway.
            for (int i = 1; i < sides; i++)
            {
                float ang = (90f + i * 360f / sides) * Mathf.Deg2Rad;
                // The yaw turns each panel to face the ring's centre.
                float yaw = Mathf.Atan2(-Mathf.Cos(ang), -Mathf.Sin(ang)) * Mathf.Rad2Deg;
                b.Add("goblin_woodwall_2m", Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r, yaw);
            }
            // Half a segment past the gap, e.g. 108 degrees on a hut; the two poles are mirrored
            // in X so they frame the doorway.
            float doorPoleAngle = (90f + HalfTurn / sides) * Mathf.Deg2Rad;
            b.Add("goblin_pole_small", Mathf.Cos(doorPoleAngle) * r, -0.3f, Mathf.Sin(doorPoleAngle) * r, 0f);
            b.Add("goblin_pole_small", -Mathf.Cos(doorPoleAngle) * r, -0.3f, Mathf.Sin(doorPoleAngle) * r, 0f);
            b.Add("goblin_roof_cap", 0.05f, 2.95f, 0.4f, 0f);
            // A hut sleeps one, the larger kinds two, and the longhouse a third across the front.
            if (kind == BuildingKind.Hut)
            {
                b.Add("goblin_bed", 0f, 0.05f, -1.2f, 0f);
                b.Add("piece_chest_wood", 1.7f, 0.05f, 0.5f, -90f);
                b.Add("piece_groundtorch_wood", -1.6f, 0.65f, 1f, 0f);
            }
            else
            {
                b.Add("goblin_bed", -1.15f, 0.05f, -1.55f, 0f);
                b.Add("goblin_bed", 1.15f, 0.05f, -1.55f, 0f);
                if (kind == BuildingKind.Longhouse)
                {
                    b.Add("goblin_bed", 0f, 0.05f, 1.05f, 90f);
                    b.Add("goblin_strawpile", -2f, 0f, 0.7f, 30f);
                    b.Add("piece_chest_wood", 2.4f, 0.05f, 0.8f, -90f);
                    b.Add("piece_groundtorch_wood", -2.6f, 0.65f, 1.9f, 0f);
                }
                else
                {
                    b.Add("piece_chest_wood", -2.4f, 0.05f, 0.8f, 90f);
                    b.Add("piece_groundtorch_wood", 2.3f, 0.65f, 0.6f, 0f);
                }
            }
            // Totem and banner stand 1.2 to 1.4 m outside the ring on the +Z side, turned half a
            // turn.
            if (kind == BuildingKind.Longhouse)
            {
                b.Add("goblin_totempole", 2.3f, 0f, r + 1.4f, HalfTurn);
                b.Add("goblin_banner", -2.5f, 0f, r + 1.2f, HalfTurn);
            }
            RoundYard(b, kind, variant, r);
        }

        /// Greydwarf den: a ring of root piles with a roof cap and straw to
        /// lie on.
        private static void GreydwarfDen(Builder b, BuildingKind kind, int variant)
        {
            // Two fewer segments than a fuling hut, on a ring 0.3 m smaller; segment 0 on +Z is
            // again left open.
            int sides = Sides(kind) - 2;            // root piles are wide
            float r = RoundRadius(kind) - 0.3f;
            for (int i = 1; i < sides; i++)
            {
                float ang = (90f + i * 360f / sides) * Mathf.Deg2Rad;
                // Yaw steps of 137 degrees vary how each root pile is turned.
                b.Add("Greydwarf_Root", Mathf.Cos(ang) * r, -0.3f, Mathf.Sin(ang) * r, i * 137f);
            }
            b.Add("goblin_roof_cap", 0.05f, 3.2f, 0.4f, 0f);
            b.Add("goblin_strawpile", -0.3f, 0f, -0.9f, 0f);
            if (kind != BuildingKind.Hut)
                b.Add("goblin_strawpile", 1.1f, 0f, -0.6f, 40f);
            if (kind == BuildingKind.Longhouse)
            {
                b.Add("goblin_strawpile", -1.2f, 0f, 0.4f, 75f);
                b.Add("goblin_strawpile", 1f, 0f, 1f, 110f);
            }
            b.Add("piece_chest_wood", 1.7f, 0.05f, 0.9f, -90f);
            b.Add("root07", -2.2f, 0.2f, r + 1.2f, 40f);
            b.Add("root11", 2f, 0f, r + 0.9f, 200f);
            // The yard ring is pushed out 0.4 m to clear the root piles.
            RoundYard(b, kind, variant, r + 0.4f);
        }

        private static int Sides(BuildingKind kind)
        {
            return kind == BuildingKind.Hut ? 10 : 12;
        }

        /// Radius of the wall ring of each round kind: a regular polygon whose
        /// 2 m sides each subtend one segment.
        public static float RoundRadius(BuildingKind kind)
        {
            if (kind != BuildingKind.Hut && kind != BuildingKind.House && kind != BuildingKind.Longhouse)
                return 0f;
            // A regular n-gon with 2 m sides has radius 1 / sin(pi / n): 3.24 m for ten sides,
            // 3.86 m for twelve.
            return 1f / Mathf.Sin(Mathf.PI / Sides(kind));
        }

        /// <summary>
        /// Measures how thick a prefab is along its own Z axis, the axis a wall panel faces along.
        /// </summary>
        public static float HalfThickness(string prefab)
        {
            if (Thickness.TryGetValue(prefab, out float cached))
                return cached;
            float half = 0.15f;
            // Without a loaded scene or a prefab of that name the 0.15 m fallback is returned and
            // cached.
            GameObject prefabObj = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (prefabObj != null)
            {
                Matrix4x4 worldToRoot = prefabObj.transform.worldToLocalMatrix;
                float min = float.MaxValue, max = float.MinValue;
                foreach (MeshFilter mf in prefabObj.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null)
                        continue;
                    // Maps each mesh's local space into the prefab root's space, so child offsets
                    // and rotations count.
                    Matrix4x4 m = worldToRoot * mf.transform.localToWorldMatrix;
                    Bounds b = mf.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // The three low bits of i pick the sign on X, Y and Z, giving the eight
                        // corners of the mesh bounds.
                        Vector3 corner = b.center + Vector3.Scale(b.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                                (i & 4) == 0 ? -1 : 1));
                        float z = m.MultiplyPoint3x4(corner).z;
                        min = Mathf.Min(min, z);
                        max = Mathf.Max(max, z);
                    }
                }
                // With no usable mesh min and max stay at their start values, so the fallback is
                // kept.
                if (max > min)
                    half = (max - min) * 0.5f;
            }
            Thickness[prefab] = half;
            return half;
        }

        /// Inset from the wall line to the room's usable floor, per wall kind.
        private static float WallFace(BuildStyle style)
        {
            // Stone walls (kind 1) are the thickest and fuling panels (kind 2) the thinnest; the
            // log and default insets are close to each other.
            switch (style.WallKind)
            {
                case 1: return 0.67f;
                case 2: return 0.19f;
                case 3: return 0.3f;
                default: return 0.28f;
            }
        }

        /// Roof for a home: a hip roof on hip-roofed styles two panels deep,
        /// with the ornament hung beside the door; otherwise a gable roof with
        /// the ornaments on the ridge ends when steep.
        private static void HomeRoof(Builder b, int nx, int nz, bool steep,
            float doorX)
        {
            const float wallTop = 3.37f;
            // Only two-panel-deep homes get a hip roof, so a hip-roofed style's longhouse still
            // gets a gable roof.
            if (b.Style.HipRoofs && nz == 2)
            {
                b.HipRoof(nx, wallTop);
                if (b.Style.Ornament != null)
                {
                    // The ornament goes 1.5 m from the door toward the middle of the front; with
                    // doorX 0, as on a house, it goes to +X.
                    float sign = doorX > 0f ? -1f : 1f;
                    b.Add(b.Style.Ornament, doorX + sign * 1.5f, 1.47f,
                        nz + WallFace(b.Style) + CarvingBack(b.Style.Ornament), 0f);
                }
                return;
            }
            b.GableRoof(nx, nz, wallTop, steep);
            // Ridge ornaments go just past the gable at the ridge height: for a raven longhouse x
            // = 4 + 0.3 + 0.07 = 4.37 and y = 3.37 + 3.15 = 6.52.
            if (steep && b.Style.Ornament != null)
                b.RidgeOrnaments(
                    nx + (nz == 3 ? 0.3f : 0.24f)
                       + CarvingBack(b.Style.Ornament),
                    wallTop + (nz == 3 ? 3.15f : 2f));
        }

        /// How far a carved piece is set back from where it hangs.
        private static float CarvingBack(string prefab)
        {
            if (prefab == "darkwood_wolf") return 0.17f;
            if (prefab == "darkwood_raven") return 0.07f;
            return 0f;
        }

        // ----------------------------------------------------------- shapes ---

        private static void Hut(Builder b, int variant)
        {
            // Bay 0 or 1 puts the door at x = -1 or +1 on the +Z wall; the roof and porch get the
            // same X.
            int bay = variant & 1;                  // door bay index on the +Z side
            b.Floor(2, 2);
            b.CornerPoles(2, 2, true);
            b.Walls(2, 2, true, bay, false);
            // Hut roofs are steep only if the style says so.
            HomeRoof(b, 2, 2, b.Style.Steep, bay == 0 ? -1f : 1f);
            if (b.Style.Porch)
                b.Porch(bay == 0 ? -1f : 1f, 2f);

            // bed along the back wall; a chest across the room if it fits,
            // else a barrel
            float wallFace = 2f - WallFace(b.Style);
            b.Add("bed", 0f, WallBase, -wallFace + BedHalfWidth + 0.02f, 90f);
            float behindBed = -wallFace + BedHalfWidth + 0.02f + BedHide;
            // The torch hangs inside the front wall on the bay without the door, facing into the
            // room.
            b.Sconce(-(bay == 0 ? -1 : 1), 1.97f, 2f, 0f, -1f);
            // Example: default walls give wallFace 1.72, bed centre -1.10 and behindBed 0.00, so
            // 1.72 m is free and a chest fits at z 0.95; stone walls give 1.33, -0.71 and 0.39,
            // only 0.94 m, so a barrel goes at z 0.76 instead.
            if (wallFace - behindBed >= 1.17f)
                b.Add("piece_chest_wood", -(bay == 0 ? -1f : 1f) * 0.85f,
                    WallBase, wallFace - 0.77f, HalfTurn);
            else
                b.Add("piece_chest_barrel", -(bay == 0 ? -1f : 1f) * 0.85f,
                    WallBase, wallFace - 0.57f, HalfTurn);
            Yard(b, BuildingKind.Hut, variant, 2f, 2f);
        }

        private static void House(Builder b, int variant)
        {
            b.Floor(3, 2);
            b.CornerPoles(3, 2, true);
            // Door in bay 1 of 3, the centre panel at x = 0.
            b.Walls(3, 2, true, 1, false);
            HomeRoof(b, 3, 2, b.Style.Steep, 0f);
            if (b.Style.Porch)
                b.Porch(0f, 2f);

            // two beds against the side walls, a chest by the back wall
            float wallFace = WallFace(b.Style), wide = 3f - wallFace, long_ = 2f - wallFace;
            float bedHead = -long_ + BedHalfLength + 0.02f;
            b.Add("bed", -wide + BedHalfWidth + 0.02f, WallBase, bedHead, 0f);
            b.Add("bed", wide - BedHalfWidth - 0.02f, WallBase, bedHead, 0f);
            b.Add("piece_chest_wood", 0.18f, WallBase, -long_ + 0.84f, 90f);
            // Torch inside the back wall facing +Z.
            b.Sconce(0f, 1.97f, -2f, 0f, 1f);
            Yard(b, BuildingKind.House, variant, 3f, 2f);
        }

        private static void Longhouse(Builder b, int variant)
        {
            b.Floor(4, 3);
            b.CornerPoles(4, 3, true);
            // Door in bay 2 of 4, the panel at x = 1, matching the doorX passed to the roof and
            // porch.
            b.Walls(4, 3, true, 2, false);
            HomeRoof(b, 4, 3, true, 1f);
            if (b.Style.Porch)
                b.Porch(1f, 3f);

            // two beds on each flank; a table and chest between them when
            // there is room, else a barrel
            float wallFace = WallFace(b.Style), wide = 4f - wallFace, long_ = 3f - wallFace;
            // Beds lie along X with their ends on the side walls, two per side 2.2 m apart in Z.
            float bayX = wide - BedHalfLength - 0.02f;
            float bedHead = -long_ + BedHalfWidth + 0.02f;
            foreach (int side in new[] { -1, 1 })
            {
                b.Add("bed", side * bayX, WallBase, bedHead, 90f);
                b.Add("bed", side * bayX, WallBase, bedHead + 2.2f, 90f);
            }
            // Example: default walls give bayX 2.30, leaving 0.90 m between bed and centre, so
            // table and chest go in; stone walls give 1.91 and only 0.51 m, so a barrel goes in
            // instead.
            if (bayX - BedHalfLength >= 0.7f)
            {
                b.Add("piece_table", 0f, WallBase, -long_ + 1.25f, 90f);
                b.Add("piece_chest_wood", -0.05f, WallBase, long_ - 0.84f, 90f);
            }
            else
                b.Add("piece_chest_barrel", 0f, WallBase, long_ - 0.58f, HalfTurn);
            b.Sconce(-1f, 1.97f, -3f, 0f, 1f);
            b.Sconce(1f, 1.97f, -3f, 0f, 1f);
            GableBanners(b, 4);
            Yard(b, BuildingKind.Longhouse, variant, 4f, 3f);
        }

        /// A banner on the outside of each gable end.
        private static void GableBanners(Builder b, int nx)
        {
            // Banners hang at x = plus or minus nx on the gable centre line, facing outward along
            // X.
            float gableTop = 5.57f;
            foreach (int side in new[] { -1, 1 })
                b.Banner(side * nx, 0f, GableHalf, gableTop, side, 0f);
        }

        private static void Storehouse(Builder b)
        {
            b.Floor(3, 2);
            // a log post every 3 m front and back, topped with a pole at the front
            foreach (int side in new[] { -1, 0, 1 })
            {
                b.Add("wood_pole_log", side * 3f, 1.37f, 2f, 0f);
                b.Add("wood_pole", side * 3f, 2.87f, 2f, 0f);
                b.Add("wood_pole_log", side * 3f, 1.37f, -2f, 0f);
            }
            // Door bay -1 never matches a panel, and the front row is skipped anyway.
            b.Walls(3, 2, true, -1, true);           // open front
            b.GableRoof(3, 2, 3.37f, false);
            // chests in a row against the back wall
            float chestZ = -2f + WallFace(b.Style) + 0.77f;
            b.Add("piece_chest_wood", -1.75f, WallBase, chestZ, 0f);
            b.Add("piece_chest_wood", 0f, WallBase, chestZ, 0f);
            b.Add("piece_chest_wood", 1.75f, WallBase, chestZ, 0f);
            b.Yard("wood_stack", -4.5f, 0.6f, 0.4f, 0f, 1.32f);
            b.Yard("stone_pile", 4.3f, 0.2f, 0.3f, 0f, 1.33f);
        }

        private static void Woodcutter(Builder b)
        {
            // Shed 4 m wide and 2 m deep, its floor centred 1.5 m behind the pivot.
            b.LeanTo(2, 0f, -1.5f);                  // open front
            b.Add("wood_stack", -0.4f, 0.97f, -1.06f, 0f);
            b.Add("piece_workbench_ext1", 1.35f, WallBase, -1.5f, 90f);
            b.Yard("wood_stack", -3.4f, 0.6f, 1.6f, 15f, 1.32f);
            b.Yard("wood_stack", 3.3f, 0.6f, 1.2f, 100f, 1.32f);
        }

        private static void Stonecutter(Builder b)
        {
            b.LeanTo(2, 0f, -1.5f);
            b.Add("piece_stonecutter", 0f, WallBase, -1.34f, 0f);
            b.Yard("stone_pile", -3.3f, 0.2f, 1.2f, 0f, 1.33f);
            b.Yard("stone_pile", 3.2f, 0.2f, 0.8f, 70f, 1.33f);
            b.Yard("stone_pile", 1.2f, 0.2f, 2.4f, 140f, 1.33f);
        }

        private static void Farm(Builder b, Biome biome)
        {
            // wood_fence rectangle, 2 m spacing, one gap to let villagers in
            for (int i = 0; i < 5; i++)
            {
                float x = -4f + 2f * i;
                b.Add("wood_fence", x + 0.1f, 0f, -4f, 0f);
                if (i != 2)
                    b.Add("wood_fence", x + 0.1f, 0f, 4f, 0f);
            }
            // Side fences on x = -5 and x = 5, turned 90 degrees.
            for (int k = 0; k < 4; k++)
            {
                float z = -3f + 2f * k;
                b.Add("wood_fence", -5f, 0f, z - 0.1f, 90f);
                b.Add("wood_fence", 5f, 0f, z - 0.1f, 90f);
            }
            // 4 x 6 plot of pickables, alternating crop rows
            string[] crops = biome == Biome.Plains
                ? new[] { "Pickable_Barley", "Pickable_Flax" }
                : new[] { "Pickable_Carrot", "Pickable_Turnip" };
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 6; c++)
                {
                    // The corner cell at x 3.5, z 2.1 stays empty; the beehive stands just beyond
                    // it at z 2.85.
                    if (r == 3 && c == 5)
                        continue;
                    // Rows are 1.5 m apart and alternate crops; columns are 1.4 m apart.
                    b.Add(crops[r % 2], -3.5f + c * 1.4f, 0f, -2.4f + r * 1.5f, 0f);
                }
            b.Add("piece_beehive", 3.6f, 0.15f, 2.85f, HalfTurn);
        }

        private static void HunterLodge(Builder b)
        {
            b.Floor(2, 2);
            b.CornerPoles(2, 2, true);
            // Door bay 1 of 2 puts the door at x = 1.
            b.Walls(2, 2, true, 1, false);
            b.GableRoof(2, 2, 3.37f, false);
            // Raised just above the floor panels so the rug shows.
            b.Add("rug_wolf", 0f, 0.39f, 0f, 0f);   // pelt flat on the floor
            b.Add("piece_chest_wood", -0.9f, WallBase, -2f + WallFace(b.Style) + 0.77f, 0f);
            // Fire pit and cooking station share one spot in front of the lodge, the station
            // turned 45 degrees.
            b.Yard("fire_pit_haldor", -3.6f, 0f, 2.6f, 0f, 0.9f);
            b.Yard("piece_cookingstation", -3.6f, 0.2f, 2.6f, 45f, 0.9f);
        }

        private static void Smithy(Builder b)
        {
            b.Floor(3, 2);
            // four front posts, the front left open
            foreach (int side in new[] { -3, -1, 1, 3 })
            {
                b.Add("wood_pole_log", side, 1.37f, 2f, 0f);
                b.Add("wood_pole", side, 2.87f, 2f, 0f);
            }
            b.Walls(3, 2, true, -1, true);
            b.GableRoof(3, 2, 3.37f, false);
            b.Add("forge", -1f, WallBase, -1.1f, 0f);
            float wallFace = WallFace(b.Style);
            // Chest in the back corner on +X, set off both walls by their inset.
            b.Add("piece_chest_wood", 3f - wallFace - 0.77f, WallBase, -2f + wallFace + 0.84f, -90f);
            b.Add("coal_pile", 0f, 0.47f, 0.75f, 0f);
            b.Add("bar_copper_stack", -2.3f, WallBase, 0.8f, 0f);
        }

        private static void Watchtower(Builder b)
        {
            // four log piles carrying a gallery floor, ladders up to it,
            // a fence rail round the edge and a shallow roof on posts
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    b.Add("wood_pole_log_4", sx * 2f, 2f, sz * 2f, 0f);
            float galY = 4.15f;
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    b.Add("wood_floor", sx, galY, sz, 0f);
            // Two ladders stacked outside the +Z side, one from the ground and one from 2.1 m up
            // to the gallery.
            b.Add("wood_stepladder", 0f, 0.1f, 5f, 0f);
            b.Add("wood_stepladder", 0f, 2.1f, 3f, 0f);
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    b.Add("wood_pole2", sx * 2f, galY + 1.1f, sz * 2f, 0f);
            // Rails stand on the -Z and side edges only; the +Z edge, where the ladders arrive, is
            // left open.
            float railY = galY + 0.15f;
            b.Add("wood_fence", -0.9f, railY, -2f, 0f);
            b.Add("wood_fence", 1.1f, railY, -2f, 0f);
            b.Add("wood_fence", -2f, railY, -1.1f, 90f);
            b.Add("wood_fence", -2f, railY, 0.9f, 90f);
            b.Add("wood_fence", 2f, railY, -1.1f, 90f);
            b.Add("wood_fence", 2f, railY, 0.9f, 90f);
            float roofY = galY + 2.1f;
            foreach (int sx in new[] { -1, 1 })
            {
                // A shallow roof of four panels at 6.25 m, the -Z pair turned to meet the +Z pair
                // at the ridge.
                b.Add(b.Style.Roof26, sx, roofY, 1f, 0f);
                b.Add(b.Style.Roof26, sx, roofY, -1f, HalfTurn);
            }
            // Banner on the +X, +Z corner post, facing +Z.
            b.Banner(2f, 2f, 0.33f, galY + 1.6f, 0f, 1f);
        }

        private static void Market(Builder b)
        {
            // two open-fronted stalls, a banner pole between them and a cart
            b.LeanTo(2, -3f, -1.5f);
            b.LeanTo(1, 3.5f, -1.5f);
            b.Add("piece_table", -3f, WallBase, -1.3f, 0f);
            b.Add("piece_chest_wood", 3.68f, WallBase, -1.4f, 90f);
            b.Add("wood_pole_log_4", 0.4f, 2f, 1.5f, 0f);
            b.Banner(0.4f, 1.5f, LogPoleRadius, 4.12f, 0f, 1f);
            b.Yard("Cart", -2.8f, 0.3f, 1.6f, 90f, 1.7f);
        }

        private static void GreatHall(Builder b, int variant)
        {
            BuildStyle st = b.Style;
            // The style's own 45 degree panels are saved so they can be written back once the roof
            // is built.
            string ownRoof45 = st.Roof45, ownRoofTop45 = st.RoofTop45;
            // the hall always takes the dark 45 degree roof
            st.Roof45 = "darkwood_roof_45";
            st.RoofTop45 = "darkwood_roof_top_45";
            b.Floor(6, 3);

            b.CornerPoles(6, 3, true);
            // Door in bay 3 of 6, the panel at x = 1; the two front torches stand 2 m either side
            // of it.
            b.Walls(6, 3, true, 3, false);
            b.GableRoof(6, 3, 3.37f, true);

            st.Roof45 = ownRoof45;
            st.RoofTop45 = ownRoofTop45;
            float wallFace = WallFace(st), wide = 6f - wallFace, long_ = 3f - wallFace;
            // the lord's seat, a hearth, and a table with its bench
            b.Add("piece_throne01", -4.6f, WallBase, 0f, 90f);
            b.Add("fire_pit_haldor", -1.6f, WallBase, 1.1f, 0f);
            float benchZ = -long_ + 0.4f;
            // Bench against the back wall, table 0.95 m in front of it.
            float tableZ = benchZ + 0.95f;
            b.Add("piece_table", -2.2f, WallBase, tableZ, 0f);
            b.Add("piece_bench01", -2.2f, WallBase, benchZ, 0f);
            // two beds along the +X end and one beside them
            float bayX = wide - BedHalfLength - 0.02f;
            float bedHead = -long_ + BedHalfWidth + 0.02f;
            b.Add("bed", bayX, WallBase, bedHead, 90f);
            b.Add("bed", bayX, WallBase, bedHead + 2.2f, 90f);
            // The third bed lies along Z, clear of the first one's far end by BedHide plus 0.02 m.
            b.Add("bed", bayX - BedHalfLength - BedHide - 0.02f, WallBase, -long_ + BedHalfLength + 0.02f, 0f);
            b.Add("piece_chest_wood", -wide + 0.86f, WallBase, long_ - 0.78f, HalfTurn);
            // Four torches along the back wall facing +Z.
            foreach (int sx in new[] { -4, -1, 2, 5 })
                b.Sconce(sx, 2.37f, -3f, 0f, 1f);
            GableBanners(b, 6);
            b.Add("piece_groundtorch_wood", -1f, 0.7f, 4.6f, 0f);
            b.Add("piece_groundtorch_wood", 3f, 0.7f, 4.6f, 0f);
            Yard(b, BuildingKind.GreatHall, variant, 6f, 3f);
        }

        /// Perimeter wall round a settlement: stone walls with pillared gates
        /// for a stone town, else a stake wall with log-posted gates.  Gates
        /// too close to each other are merged; a banner hangs at each gate post.
        public static List<PieceSpec> Wall(BuildStyle style, Tier tier, List<float> gates, out string signature)
        {
            // City tier gets the wider ring, as Materializer and Roads measure it; fuling and
            // greydwarf styles keep stakes even then.
            bool town = tier >= Tier.City;
            bool stone = town && style.Id != "goblin" && style.Id != "root";
            float radius = town ? 78f : Defs.PalisadeRadius;
            List<float> gateAngles = new List<float>();
            foreach (float gate in gates)
            {
                // Gate bearings are folded into 0 to 360 and rounded to 0.1 degree before
                // comparison.
                float a = Mathf.Round(Mathf.Repeat(gate, 360f) * 10f) / 10f;
                bool dup = false;
                foreach (float g in gateAngles)
                    if (Mathf.Abs(Mathf.DeltaAngle(g, a)) * Mathf.Deg2Rad * radius < 6.5f)
                        dup = true;
                if (!dup)
                    gateAngles.Add(a);
            }
            // With no gates given the wall gets two, at 0 and 180 degrees.
            if (gateAngles.Count == 0)
            {
                gateAngles.Add(0f);
                gateAngles.Add(HalfTurn);
            }
            // Sorted so each run of wall lies between one gate and the next, the last run wrapping
            // through 360.
            gateAngles.Sort();

            // Identifies the layout, e.g. "stakeT2:0.0,180.0" for a stake wall below city tier
            // with two gates; the invariant culture keeps the decimal point fixed.
            signature = (stone ? "stone" : "stake") + (town ? "C" : "T") + "2:"
                + string.Join(",", gateAngles.ConvertAll(g => g.ToString("0.0", CultureInfo.InvariantCulture)).ToArray());
            Builder b = new Builder(style);

            // Distances in metres divide by step to give degrees; 60.5 m gives about 1.056 m per
            // degree.
            float step = radius * Mathf.Deg2Rad;    // metres per degree
            float panelYaw = 3f / step;
            float gateYaw = (stone ? 0.6f : 0.3f) / step;
            // Degrees kept clear either side of each gate: 3.5 m, about 3.31 degrees, for stakes
            // and 4.2 m for stone.
            float gap = (3f + (stone ? 1.2f : 0.5f)) / step;
            float arc = stone ? 4f : 2f;
            for (int g = 0; g < gateAngles.Count; g++)
            {
                float lo = gateAngles[g] + gap;
                // Gates closer than two gaps leave a zero or negative span, and that run is
                // skipped.
                float span = (g + 1 < gateAngles.Count ? gateAngles[g + 1] : gateAngles[0] + 360f) - gap - lo;
                if (span <= 0f)
                    continue;
                // Panels are spread evenly so none is further apart than the arc length; for
                // stakes on 60.5 m with gates at 0 and 180 each run is 173.37 degrees, about 183
                // m, so n = 92.
                int n = Mathf.CeilToInt(span * step / arc);
                for (int k = 0; k < n; k++)
                {
                    float yaw = lo + span * (k + 0.5f) / n;
                    float r = yaw * Mathf.Deg2Rad;
                    Vector3 p = new Vector3(Mathf.Sin(r) * radius, 0f, Mathf.Cos(r) * radius);
                    if (stone)
                    {
                        // Two courses of stone panels per slot, 2 m apart.
                        b.Add("stone_wall_4x2", p.x, 1.15f, p.z, yaw);
                        b.Add("stone_wall_4x2", p.x, 3.15f, p.z, yaw);
                    }
                    else
                        b.Add("stake_wall", p.x, 0f, p.z, yaw);
                }
            }
            foreach (float gate in gateAngles)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    // Gate posts stand a panel plus the gate margin either side of the gate, about
                    // 3.1 degrees on the stake ring.
                    float adj = (gate + side * (panelYaw + gateYaw)) * Mathf.Deg2Rad;
                    float x = Mathf.Sin(adj) * radius, z = Mathf.Cos(adj) * radius;
                    if (stone)
                    {
                        // Four pillars stacked every 2 m, with the banner near the top facing
                        // outward from the ring.
                        for (int k = 0; k < 4; k++)
                            b.Add("stone_pillar", x, 1.25f + 2f * k, z, gate);
                        b.Banner(x, z, PillarHalf, 8.17f,
                            Mathf.Sin(adj), Mathf.Cos(adj));
                    }
                    else
                    {
                        b.Add("wood_pole_log_4", x, 2.2f, z, 0f);
                        b.Add("wood_pole_log", x, 5.53f, z, 0f);
                        b.Banner(x, z, LogPoleRadius, 6.54f, Mathf.Sin(adj), Mathf.Cos(adj));
                    }
                }
                if (style.Id == "goblin")
                {
                    // a pair of sharpened stakes outside each gate
                    float gr = gate * Mathf.Deg2Rad;
                    float outer = radius + 3f;
                    // (cos, sin) runs along the ring at the gate and (nx, nz) points outward; each
                    // stake stands 3 m outside the ring and 6 m to one side.
                    float cos = Mathf.Cos(gr), sin = -Mathf.Sin(gr);
                    float nx = Mathf.Sin(gr), nz = Mathf.Cos(gr);
                    b.Add("piece_sharpstakes", nx * outer + cos * 6f, 0f,
                        nz * outer + sin * 6f, gate + HalfTurn);
                    b.Add("piece_sharpstakes", nx * outer - cos * 6f, 0f,
                        nz * outer - sin * 6f, gate + HalfTurn);
                }
            }
            // The wall list is built anew on every call and not stored in the cache.
            return b.Pieces;
        }

        private static void Palisade(Builder b)
        {
            float radius = Defs.PalisadeRadius;
            // Stakes about 2 m apart round the ring: 2 pi 60.5 / 2 rounds to 190.
            int n = Mathf.RoundToInt(2f * Mathf.PI * radius / 2f);
            for (int i = 0; i < n; i++)
            {
                float deg = i * 360f / n;
                // Stakes within 2.2 degrees of 0 or 180 are skipped, three at each, leaving gates
                // on +Z and -Z.
                if (Mathf.Min(Mathf.Abs(Mathf.DeltaAngle(deg, 0f)),
                    Mathf.Abs(Mathf.DeltaAngle(deg, HalfTurn))) < 2.2f)
                    continue;
                float r = deg * Mathf.Deg2Rad;
                b.Add("stake_wall", Mathf.Sin(r) * radius, 0f, Mathf.Cos(r) * radius, deg);
            }
        }

        /// Collects the placed pieces of a blueprint.
        private class Builder
        {
            public readonly BuildStyle Style;
            public readonly List<PieceSpec> Pieces = new List<PieceSpec>();

            public Builder(BuildStyle style)
            {
                Style = style;
            }

            public void Add(string prefab, float x, float y, float z, float yaw = 0f)
            {
                Pieces.Add(new PieceSpec { Prefab = prefab, Pos = new Vector3(x, y, z), Yaw = yaw });
            }

            /// A yard piece, marked with how far it reaches from its origin.
            public void Yard(string prefab, float x, float y, float z, float yaw, float reach)
            {
                Pieces.Add(new PieceSpec
                {
                    Prefab = prefab, Pos = new Vector3(x, y, z), Yaw = yaw,
                    Yard = true, Reach = reach
                });
            }

            /// Torch on a wall face, set off the wall by its thickness.
            public void Sconce(float x, float y, float z, float nx, float nz)
            {
                // The torch is set off by the measured half thickness of the style's wall panel;
                // log walls are measured as the plain wood wall.
                float wallHalf = HalfThickness(Style.WallKind == 1 ? "stone_wall_2x1"
                    : Style.WallKind == 2 ? "goblin_woodwall_2m" : "woodwall");
                if (y + SconceTop > 2.37f)
                    wallHalf = Mathf.Max(wallHalf, HalfThickness("wood_wall_half"));
                // Distance from the wall line to the torch, e.g. a 0.15 m half thickness gives
                // 0.36 m.
                float r = wallHalf + SconceBack;
                // The yaw turns the torch toward the normal: (0, 1) gives -90 degrees, (0, -1)
                // gives 90 and (1, 0) gives 0.
                Add("piece_walltorch", x + nx * r, y, z + nz * r,
                    Mathf.Atan2(-nz, nx) * Mathf.Rad2Deg);
            }

            /// Banner hung on the outside of a piece whose face is `reach`
            /// from its own origin; (nx, nz) is that face's normal.
            public void Banner(float x, float z, float reach, float top, float nx, float nz)
            {
                // The normal is normalised so a diagonal such as (-1, 1) sets the banner out by
                // the same distance.
                float length = Mathf.Sqrt(nx * nx + nz * nz);
                nx /= length;
                nz /= length;
                // Distance from the piece's origin to the banner: on a log pole 0.28 + 0.1 + 0.02
                // = 0.40 m.
                float outset = reach + BannerHalfThickness + 0.02f;
                Add(Style.Banner, x + nx * outset, top - BannerAbove, z + nz * outset,
                    Mathf.Atan2(-nz, nx) * Mathf.Rad2Deg);
            }

            /// nx x nz interior floor, panels centred at x = -nx+1+2i, z = -nz+1+2j.
            public void Floor(int nx, int nz)
            {
                // Floor(3, 2) gives panels at x -2, 0, 2 and z -1, 1; stone floors sit 0.4 m lower
                // through FloorDrop.
                for (int j = 0; j < nz; j++)
                    for (int i = 0; i < nx; i++)
                        Add(Style.Floor,
                            -nx + 1 + 2 * i, FloorY + Style.FloorDrop, -nz + 1 + 2 * j, 0f);
            }

            /// Pole at every corner, with a wood pole on top when tall.
            public void CornerPoles(int nx, int nz, bool tall)
            {
                // Poles stand on the wall-line corners at plus or minus nx and nz, raised by the
                // style's PoleY.
                foreach (int sx in new[] { -1, 1 })
                    foreach (int sz in new[] { -1, 1 })
                    {
                        Add(Style.Pole, sx * nx, WallBase + Style.PoleY, sz * nz, 0f);
                        if (tall)
                            Add("wood_pole", sx * nx, WallBase + 2.5f, sz * nz, 0f);
                    }
            }

            /// One wall panel, or the door (or doorway) when `door` is set.
            private void Wall(float x, float z, float yaw, bool door)
            {
                // The door bay gets the style's door, a stone arch for stone walls, or nothing.
                if (door)
                {
                    if (Style.Door != null)
                        Add(Style.Door, x, 1.37f, z, yaw);
                    else if (Style.WallKind == 1)
                        Add("stone_arch", x, 1.87f, z, yaw);
                }
                else if (Style.WallKind == 1)
                {
                    // Stone panels are 1 m high, so two are stacked per 2 m bay.
                    Add("stone_wall_2x1", x, 0.87f, z, yaw);
                    Add("stone_wall_2x1", x, 1.87f, z, yaw);
                }
                else if (Style.WallKind == 2)
                    Add("goblin_woodwall_2m", x, WallBase, z, yaw);
                else if (Style.WallKind == 3)
                    Logs(x, z, yaw, 0, 4);
                else
                    Add("woodwall", x, 1.37f, z, yaw);
            }

            /// Walls on all sides; the +Z panel with index `doorBay` carries
            /// the door.  openFront leaves the +Z side open.  When tall, a
            /// second course of half walls goes on top.
            public void Walls(int nx, int nz, bool tall, int doorBay, bool openFront = false)
            {
                // long walls
                for (int i = 0; i < nx; i++)
                {
                    float x = -nx + 1 + 2 * i;
                    // The back (-Z) wall faces the other way from the front; both gable ends use
                    // yaw 90.
                    Wall(x, -nz, HalfTurn, false);
                    if (!openFront)
                        Wall(x, nz, 0f, i == doorBay);
                }
                // gable ends
                for (int j = 0; j < nz; j++)
                {
                    float z = -nz + 1 + 2 * j;
                    Wall(-nx, z, 90f, false);
                    Wall(nx, z, 90f, false);
                }
                // The second course sits at 2.87 m for every style except logs.
                if (!tall)
                    return;

                // second course
                const float second = 2.87f;
                for (int i = 0; i < nx; i++)
                {
                    float x = -nx + 1 + 2 * i;
                    if (Style.WallKind == 3)
                    {
                        // Log walls stack courses 4 and 5 instead of half walls, continuing the
                        // first four from 0.62 to 3.12 m.
                        Logs(x, -nz, HalfTurn, 4, 6);
                        Logs(x, nz, 0f, 4, 6);
                    }
                    else
                    {
                        Add("wood_wall_half", x, second, -nz, HalfTurn);
                        Add("wood_wall_half", x, second, nz, 0f);
                    }
                }
                for (int j = 0; j < nz; j++)
                {
                    float z = -nz + 1 + 2 * j;
                    if (Style.WallKind == 3)
                    {
                        Logs(-nx, z, 90f, 4, 6);
                        Logs(nx, z, 90f, 4, 6);
                    }
                    else
                    {
                        Add("wood_wall_half", -nx, second, z, 90f);
                        Add("wood_wall_half", nx, second, z, 90f);
                    }
                }
            }

            /// Log wall courses `from` to `to`, 0.5 m apart.
            private void Logs(float x, float z, float yaw, int from, int to)
            {
                for (int k = from; k < to; k++)
                    Add("wood_wall_log", x, 0.62f + 0.5f * k, z, yaw);
            }

            /// Hip roof: corner pieces at the four corners, 45 degree panels
            /// in between.
            public void HipRoof(int nx, float wallTop)
            {
                // The outer corner piece matches the panel family, chosen by the name's prefix.
                string corner45 = Style.Roof45.StartsWith("darkwood")
                    ? "darkwood_roof_ocorner_45" : "wood_roof_ocorner_45";
                foreach (int side in new[] { -1, 1 })
                    foreach (int corner in new[] { -1, 1 })
                        Add(corner45, side * (nx - 1), wallTop, corner,
                            side > 0 ? (corner > 0 ? 0f : 90f)
                                     : (corner > 0 ? 270f : HalfTurn));
                // Panels fill only the bays between the corner pieces, so a two-panel-wide hut
                // gets corners alone.
                for (int i = 1; i < nx - 1; i++)
                {
                    float x = -nx + 1 + 2 * i;
                    Add(Style.Roof45, x, wallTop + 1f, 1f, 0f);
                    Add(Style.Roof45, x, wallTop + 1f, -1f, HalfTurn);
                }
            }

            /// Ornament at each end of the ridge.
            public void RidgeOrnaments(float nx, float ridgeY)
            {
                // HomeRoof checks for an ornament too, but this guard keeps the helper usable on
                // its own.
                if (Style.Ornament == null)
                    return;
                Add(Style.Ornament, nx, ridgeY, 0f, 90f);
                Add(Style.Ornament, -nx, ridgeY, 0f, 270f);
            }

            /// Two posts straddling the doorway under a roof panel.
            public void Porch(float doorX, float z)
            {
                // Posts stand 0.95 m either side of the door and 1.8 m out from the wall line at
                // z.
                foreach (int side in new[] { -1, 1 })
                    Add("wood_pole", doorX + side * 0.95f, 1.37f, z + 1.8f, 0f);
                Add("wood_roof", doorX, 2.37f, z + 1f, 0f);
            }

            /// Gable roof: roof walls at both ends, roof panels along both
            /// sides, and ridge pieces when the roof is three panels deep.
            public void GableRoof(int nx, int nz, float wallTop, bool steep)
            {
                // Cloth roofs are always steep, and the check below keeps their panels at the wall
                // top.
                if (Style.Roof45 == ClothRoof)
                    steep = true;
                string wall = steep ? "wood_wall_roof_45" : "wood_wall_roof";
                // Height of the ridge above the wall top: 2 m steep, 1 m shallow.
                float ridgeRise = steep ? 2f : 1f;
                // gable ends
                foreach (int i in new[] { -1, 1 })
                {
                    float x = i * nx;
                    // Triangular roof walls close each gable at z = plus or minus (nz - 1);
                    // three-deep roofs add a middle wall and a top piece.
                    Add(wall, x, wallTop, nz - 1, 90f);
                    Add(wall, x, wallTop, -nz + 1, -90f);
                    if (nz == 3)
                    {
                        if (steep)
                            Add("woodwall", x, wallTop + 1f, 0f, 90f);
                        else
                            Add("wood_wall_half", x, wallTop + 0.5f, 0f, 90f);
                        Add(steep ? "wood_wall_roof_top_45" : "wood_wall_roof_top", x,
                            wallTop + ridgeRise, 0f, 90f);
                    }
                }
                // side panels
                float bottom = steep && Style.Roof45 != ClothRoof
                    ? wallTop + 1f : wallTop;
                for (int i = 0; i < nx; i++)
                {
                    float x = -nx + 1 + 2 * i;
                    // Two panel rows at z = plus or minus (nz - 1) meet at the ridge when two
                    // deep; three-deep roofs add a ridge row at z = 0.
                    Add(steep ? Style.Roof45 : Style.Roof26, x, bottom, nz - 1, 0f);
                    Add(steep ? Style.Roof45 : Style.Roof26, x, bottom, -nz + 1, HalfTurn);
                    if (nz == 3)
                        Add(steep ? Style.RoofTop45 : Style.RoofTop26, x,
                            wallTop + ridgeRise, 0f, 0f);
                }
            }

            /// Open-fronted lean-to, nx wide, centred at (cx, cz): a floor, a
            /// closed back and two end walls, a post at each front corner and
            /// a single row of roof panels.
            public void LeanTo(int nx, float cx, float cz)
            {
                const float wallTop = 1.37f;
                // A single row of 2 m floor panels, so the shed is 2 m deep.
                for (int i = 0; i < nx; i++)
                {
                    float x = cx - nx + 1f + 2 * i;
                    Add("wood_floor", x, FloorY, cz, 0f);
                }
                foreach (int side in new[] { -1, 1 })
                {
                    // Front posts at the ends, 1 m in front of the floor's centre line, each
                    // topped with a pole.
                    Add("wood_pole_log", cx + side * nx, wallTop, cz + 1f, 0f);
                    Add("wood_pole", cx + side * nx, WallBase + 2.5f, cz + 1f, 0f);
                }
                for (int i = 0; i < nx; i++)
                {
                    float x = cx - nx + 1f + 2 * i;
                    // Back wall 1 m behind the centre line, turned half a turn.
                    Add("woodwall", x, wallTop, cz - 1f, HalfTurn);
                } // back wall
                foreach (int side in new[] { -1, 1 })
                {
                    Add("woodwall", cx + side * nx, wallTop, cz, 90f);
                    // Each end wall carries a roof-wall triangle to close the side under the
                    // sloping roof.
                    Add("wood_wall_roof", cx + side * nx, 2.37f, cz, -90f);
                }
                for (int i = 0; i < nx; i++)
                    Add(Style.Roof26, cx - nx + 1f + 2 * i, 2.37f, cz, HalfTurn);
            }
        }

        /// <summary>
        /// Yard prop: Lift is the height to set it at, HalfX and HalfZ its half extents along its
        /// own axes before any yaw.
        /// </summary>
        private struct Thing
        {
            public string Prefab;
            public float Lift;
            public float HalfX, HalfZ;

            public Thing(string prefab, float lift, float halfX, float halfZ)
            {
                Prefab = prefab;
                Lift = lift;
                HalfX = halfX;
                HalfZ = halfZ;
            }
        }
    }
}
