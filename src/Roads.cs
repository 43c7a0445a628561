/*
 * Plans roads between settlements and fits the world to them, driven by Update with a reference
 * position. Update first lets EnsurePlan re-run Plan at most every five seconds to refresh All. It
 * then grades terrain tiles under the roads (ShapeBeds, LayTile, Bed), queues road paint only
 * where that bed is laid, clears growth and puts up lamps (Furnish, PlaceLamp), paints squares and
 * sweeps stray road pieces, each step on its own timer. A road is composed from a fine grid search
 * out between a settlement's buildings (Inner), a straight street, and a coarser grid search
 * across the land (BestRoute, Route); both searches are A* over one list-based min-heap. Static
 * dictionaries and sets keep caches and progress between calls, and Reset empties them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using LFCore = LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// The road network between the settlements: streets leading out through each settlement's
    /// buildings, searched routes across the land between them, the graded terrain bed under the
    /// road, its paint, cleared verge and lamp posts.
    /// </summary>
    internal static partial class Roads
    {
        /// <summary>
        /// One planned road from settlement A to settlement B, resampled every Step metres. Points
        /// run from A's end to B's end, so code that starts from B indexes from the back of the
        /// array.
        /// </summary>
        public class Road
        {
            /// <summary>
            /// Settlement ids of the two ends; Along, StreetsOf and SteepestOut choose which end to
            /// read Points from by comparing these with a settlement's id.
            /// </summary>
            public int A;
            public int B;
            /// <summary>
            /// Centre-line points two metres apart, built by Compose with y left at zero; heights
            /// are read from the world generator or the ground when needed.
            /// </summary>
            public Vector3[] Points;
            public float BearingA;
            public float BearingB;
            public float StreetA;
            public float StreetB;
            /// <summary>
            /// Bed height for each entry of Points, index-aligned; null until the first caller that
            /// needs it fills it with Bed(road).
            /// </summary>
            public float[] Bed;
            /// <summary>
            /// Bounding box of Points in x and z, filled at the end of Compose; Near tests against
            /// it, grown by a reach, as a cheap filter before Distance.
            /// </summary>
            public float MinX, MaxX, MinZ, MaxZ;

            /// <summary>
            /// A box test only: true does not mean the point is within reach of the line, so
            /// callers follow it with Distance.
            /// </summary>
            public bool Near(Vector3 p, float reach) =>
                p.x > MinX - reach && p.x < MaxX + reach && p.z > MinZ - reach && p.z < MaxZ + reach;

            /// <summary>
            /// Smallest horizontal distance from p to the polyline; returns float.MaxValue when the
            /// road has fewer than two points.
            /// </summary>
            public float Distance(Vector3 p)
            {
                float best = float.MaxValue;
                for (int i = 1; i < Points.Length; i++)
                {
                    // Segments are at most two metres long, so a point within best of a segment
                    // lies within best + 2 of its end point on each axis; segments failing that
                    // cannot improve best and are skipped.
                    if (Mathf.Abs(Points[i].x - p.x) > best + Step || Mathf.Abs(Points[i].z - p.z) > best + Step) continue;
                    best = Mathf.Min(best, DistanceToSegment(p, Points[i - 1], Points[i]));
                }
                return best;
            }
        }

        /// <summary>
        /// One stretch of road that LayTile found near a tile: its end points, the bed heights
        /// there, and the index of its road in All. Segments of one road are added together, which
        /// LayTile relies on to group them.
        /// </summary>
        private struct BedSegment
        {
            public Vector3 A, B;
            public float BedA, BedB;
            public int Road;
        }

        /// <summary>
        /// Bed shaping: within BedCore metres of the line the ground sits at bed height; beyond it
        /// a bank of |bed - land| * BankPerMetre metres, kept between BankMin and BankMax, blends
        /// back to the land. BedReach (11) equals BedCore plus the widest bank (3 + 8).
        /// </summary>
        private const int BedMake = 3;
        private const float BedCore = 3f;
        private const float BankMin = 3f;
        private const float BankPerMetre = 2.5f;
        private const float BankMax = 8f;
        private const float BedReach = 11f;
        /// <summary>
        /// Radius around the reference inside which ShapeBeds looks for terrain tiles to lay.
        /// </summary>
        private const float BedRange = 214f;
        /// <summary>
        /// Pad banks are graded up to PadBankReach metres beyond a pad's edge, within PadBankGrade
        /// metres of height per metre of distance; the same grade is the strict slope limit of the
        /// route searches.
        /// </summary>
        const float PadBankReach = 24f;
        const float PadBankGrade = 0.35f;
        /// <summary>
        /// Spacing of road points in metres; Inset is the distance added when a settlement-relative
        /// distance is turned into a point index (Along, SteepestOut, Slope).
        /// </summary>
        private const float Step = 2f;
        private const float Inset = 6.5f;
        /// <summary>
        /// Within PaintRange of a settlement centre squares are painted, lamps are reported and
        /// swept lamps are not kept.
        /// </summary>
        private const float PaintRange = 80f;
        private const int TrailsPerSettlement = 6;
        /// <summary>
        /// A lamp goes at every point whose index modulo LampEvery equals 7, so one every 30 m of
        /// road.
        /// </summary>
        private const int LampEvery = 15;
        private const float FurnishRange = 150f;
        /// <summary>
        /// Streets run out at most StreetOut metres; StreetSwing is how far in degrees
        /// StreetBearing swings from the direct line once any unblocked bearing has been priced.
        /// </summary>
        private const float StreetOut = 90f;
        private const float StreetMerge = 25f;
        private const float StreetSwing = 40f;
        /// <summary>
        /// Half the painted road width, also the road's half width in street pricing.
        /// </summary>
        private const float HalfWidth = 2.3f;
        private const float LampClear = 84f;
        private const float BedGrade = 0.2f;
        private const float BedDepth = 3f;
        /// <summary>
        /// Cost of a street crossing a standing building; a price below it means no standing
        /// building was crossed.
        /// </summary>
        private const float Blocked = 200f;
        /// <summary>
        /// Grid cell of the route search between street ends, and its node budget.
        /// </summary>
        private const float Cell = 8f;
        private const int MaxNodes = 40000;
        private const int LampMake = 4;
        /// <summary>
        /// Largest bed height step allowed between neighbouring points in Bed; Check and Slope
        /// compare measured grades against it.
        /// </summary>
        private const float MaxRoadGrade = 0.4f;

        /// <summary>
        /// Times and counters: the _next fields hold Time.time values before which a step of Update
        /// waits; the counts feed Describe.
        /// </summary>
        private static float _nextBed;
        private static int _bedTiles;
        private static int _bedVertices;
        private static int _lamps;
        private static int _cleared;
        private static int _lampsSwept;
        private static float _nextPaint;
        private static float _nextFurnish;
        private static float _nextSweep;
        private static int _paintedPoints;
        /// <summary>
        /// Points in range that Furnish could not yet finish on its last pass.
        /// </summary>
        public static int Unfurnished;

        /// <summary>
        /// Harmony field references into TerrainComp's per-vertex arrays, indexed row * (width + 1)
        /// + col like the heightmap vertices.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> TcLevel = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> TcSmooth = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> TcModified = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");

        /// <summary>
        /// Instance ids of tiles whose bed is laid or which no road crosses; BedReady and ShapeBeds
        /// read it, and Reset empties it.
        /// </summary>
        private static readonly HashSet<int> BedTilesDone = new HashSet<int>();
        /// <summary>
        /// Scratch lists reused on every call to avoid allocation.
        /// </summary>
        private static readonly List<Heightmap> BedFound = new List<Heightmap>();
        private static readonly List<Heightmap> BedCandidates = new List<Heightmap>();
        /// <summary>
        /// Tile id to the Time.time before which ShapeBeds will not try the tile again.
        /// </summary>
        private static readonly Dictionary<int, float> BedRetryAt = new Dictionary<int, float>();
        private static readonly List<Piece> BedPieces = new List<Piece>();
        /// <summary>
        /// Per-tile scratch for LayTile: the road stretches near the tile and the building pads as
        /// (x, 0, z, radius + 1.5).
        /// </summary>
        private static readonly List<BedSegment> Segments = new List<BedSegment>();
        private static readonly List<Vector4> Pads = new List<Vector4>();
        /// <summary>
        /// Positions of pieces built by players, filled by ReadPlayerPieces and read by
        /// ClearOfPlayerPieces.
        /// </summary>
        private static readonly List<Vector3> Pieces = new List<Vector3>();
        /// <summary>
        /// Settlement centres with the grounds radius stored in y, filled by LayTile.
        /// </summary>
        private static readonly List<Vector3> SettlementGrounds = new List<Vector3>();
        /// <summary>
        /// Tile id to settlement id to the pad hash a tile was last graded against; an equal hash
        /// skips the tile.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, int>> PadBankTiles = new Dictionary<int, Dictionary<int, int>>();
        /// <summary>
        /// Pads of the settlement being graded as (x, ground height, z, radius).
        /// </summary>
        private static readonly List<Vector4> BankPads = new List<Vector4>();
        private static readonly List<Heightmap> BankTiles = new List<Heightmap>();
        /// <summary>
        /// Tile id to the time it first waited for a compiler, and to the time its wait was last
        /// logged.
        /// </summary>
        private static readonly Dictionary<int, float> BedWaitSince = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> BedWaitLogged = new Dictionary<int, float>();
        /// <summary>
        /// ZDO key stamped on pieces the roads put up; PutUp writes 4, and SweepLamps keeps only
        /// pieces stamped 4.
        /// </summary>
        public static readonly int HashRoad = "lf_road".GetStableHashCode();
        /// <summary>
        /// Road point key to a time stamp and to a pass count for Furnish.
        /// </summary>
        private static readonly Dictionary<long, float> Furnished = new Dictionary<long, float>();
        private static readonly Dictionary<long, int> FurnishPasses = new Dictionary<long, int>();
        /// <summary>
        /// Square radius by tier index; index 0 gets no square.
        /// </summary>
        private static readonly float[] SquareRadius = { 0f, 4.5f, 6f, 7.5f, 9f };

        /// <summary>
        /// Every planned road; Plan fills it, and everything else reads it.
        /// </summary>
        private static readonly List<Road> All = new List<Road>();
        /// <summary>
        /// Keys (see Key) of road points whose paint is queued, and keys blocked from painting
        /// until a time.
        /// </summary>
        private static readonly HashSet<long> Painted = new HashSet<long>();
        private static readonly Dictionary<long, float> BlockedUntil = new Dictionary<long, float>();
        /// <summary>
        /// Settlement id to the tier its square was painted at.
        /// </summary>
        private static readonly Dictionary<int, int> SquareTier = new Dictionary<int, int>();
        /// <summary>
        /// Worn trails per settlement and keys of their end points, limiting WornTrail.
        /// </summary>
        private static readonly Dictionary<int, int> TrailCount = new Dictionary<int, int>();
        private static readonly HashSet<long> TrailKeys = new HashSet<long>();
        /// <summary>
        /// Empty until Plan has run; EnsurePlan re-plans whenever it is empty.
        /// </summary>
        private static string _signature = "";
        /// <summary>
        /// Starts far in the past so the first EnsurePlan plans at once.
        /// </summary>
        private static float _checkedAt = -100f;
        /// <summary>
        /// Terrain price of a street, keyed by settlement, bearing, start and length.
        /// </summary>
        private static readonly Dictionary<long, float> StreetTerrain = new Dictionary<long, float>();
        /// <summary>
        /// Offsets of every plot a city would have, cached per settlement.
        /// </summary>
        private static readonly Dictionary<int, LFCore.Vec2[]> PlotOffsets = new Dictionary<int, LFCore.Vec2[]>();
        /// <summary>
        /// Warnings already logged by Stopped, one per settlement and bearing.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>();
        /// <summary>
        /// Inner routes keyed by settlement, plot hash, bearing and straight distance; null results
        /// are cached as well.
        /// </summary>
        private static readonly Dictionary<string, List<Vector3>> InnerRoutes = new Dictionary<string, List<Vector3>>();
        /// <summary>
        /// Settlement id to plot index to the radius of the building standing there, and settlement
        /// id to a plot hash; read through StandingOf and PlotHash.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, float>> Standing = new Dictionary<int, Dictionary<int, float>>();
        private static readonly Dictionary<int, int> PlotHashes = new Dictionary<int, int>();
        /// <summary>
        /// Middle routes between street ends keyed by rounded ends and keep distances; failed
        /// searches are stored as null too.
        /// </summary>
        private static readonly Dictionary<string, List<Vector3>> Routes = new Dictionary<string, List<Vector3>>();

        /// <summary>Lamp kit used at the last fit; what the description reports.</summary>
        private static string _lampKit = "none yet";

        /// <summary>
        /// Scratch list for sector object scans in SweepLamps and Check.
        /// </summary>
        private static readonly List<ZDO> LampScan = new List<ZDO>();

        /// <summary>
        /// Grades the ground between the built pads of a settlement near the reference point onto
        /// the line between their platforms, one tile per call. Ground worked by a player is left
        /// as it is.
        /// </summary>
        internal static void ShapePadBanks(LFCore.Settlement settlement, Vector3 reference)
        {
            // Works in the horizontal plane; the settlement position has no height here.
            var origin = new Vector3(settlement.Pos.X, 0f, settlement.Pos.Z);
            // Only settlements with CampaignId 0 within FurnishRange of the reference are graded.
            if (settlement.CampaignId != 0 || Utils.DistanceXZ(origin, reference) > FurnishRange) return;
            BankPads.Clear();
            // The hash covers every pad's position, ground height and radius, so any change to the
            // pads makes graded tiles count as stale again.
            int hash = 17; float reach = 0f;
            foreach (var building in settlement.Buildings)
            {
                float radius = Blueprints.Radius(building.Kind);
                // Pads without a radius, without spawned pieces, destroyed, or without a known
                // ground height take no part.
                if (radius <= 0f || building.SpawnedPieces == 0 ||
                    building.State == LFCore.BuildingState.Destroyed || float.IsNaN(building.GroundY)) continue;
                LFCore.Vec2 offset = new LFCore.Vec2(0, 0);
                // A building with a plot below zero stays at the settlement centre.
                if (building.Plot >= 0) LFCore.Defs.PlotTransform(settlement, building.Plot, out offset, out _);
                var pad = new Vector4(origin.x + offset.X, building.GroundY, origin.z + offset.Z, radius);
                BankPads.Add(pad);
                hash = hash * 31 + pad.GetHashCode();
                // Reach grows to the farthest pad edge plus PadBankReach; a pad 30 m out with
                // radius 6 gives 60 m.
                reach = Mathf.Max(reach, Utils.DistanceXZ(origin, new Vector3(pad.x, 0f, pad.z)) + pad.w + PadBankReach);
            }
            if (BankPads.Count == 0) return;
            BankTiles.Clear();
            Heightmap.FindHeightmap(origin, reach, BankTiles);
            foreach (var tile in BankTiles)
            {
                if (tile == null || tile.IsDistantLod) continue;
                var center = tile.transform.position;
                float half = tile.m_width * tile.m_scale * 0.5f;
                int tile_id = tile.GetInstanceID();
                Dictionary<int, int> done;
                // A tile already graded for this settlement against the same hash is left alone.
                if (PadBankTiles.TryGetValue(tile_id, out done) && done.TryGetValue(settlement.Id, out int hashed) && hashed == hash)
                    continue;
                // Tiles beyond FurnishRange or with ground work in them are skipped without a
                // record, so a later call looks at them again.
                if (Utils.DistanceXZ(reference, center) > FurnishRange || Materializer.GroundWorkInTile(center, half)) continue;
                bool relevant = false;
                foreach (var pad in BankPads)
                {
                    // Horizontal distance from the pad centre to the tile square, zero on an axis
                    // where the centre lies within the tile; the tile matters when that distance
                    // is inside the pad's bank reach.
                    float dx = Mathf.Max(0f, Mathf.Abs(center.x - pad.x) - half);
                    float dz = Mathf.Max(0f, Mathf.Abs(center.z - pad.z) - half);
                    float keep = pad.w + PadBankReach;
                    if (dx * dx + dz * dz < keep * keep) { relevant = true; break; }
                }
                if (!relevant) continue;
                var comp = Materializer.ReadyCompiler(tile);
                // Without a compiler the tile gets no record and is tried again on a later call.
                if (comp == null) continue;
                int moved = LayPadBanks(tile, comp, half);
                // The record is written even when nothing moved, so an unchanged pad set does not
                // make the tile be walked again.
                if (done == null) PadBankTiles.Add(tile_id, done = new Dictionary<int, int>());
                done[settlement.Id] = hash;
                if (moved == 0) continue;
                Materializer.SaveTerrainTile(comp, false);
                Plugin.Log.LogInfo(settlement.Name + ": graded " + moved + " ground points between pads at " + center.ToString("0"));
                // Returns after the first tile that moved, so each call saves at most one tile.
                return;
            }
        }

        internal static void InvalidatePadBanks(Heightmap tile)
        {
            // Dropping the record makes the next ShapePadBanks grade this tile again for every
            // settlement.
            if (tile != null) PadBankTiles.Remove(tile.GetInstanceID());
        }

        /// <summary>
        /// Grades every vertex of the tile, a (width + 1) square grid starting at the tile's lower
        /// corner, onto TryPadBankHeight's target; returns how many vertices changed.
        /// </summary>
        static int LayPadBanks(Heightmap tile, TerrainComp comp, float half)
        {
            var center = tile.transform.position;
            int width = tile.m_width; float scale = tile.m_scale;
            // The radius reaches the tile's corners (half times the square root of two) plus the
            // eight metres within which ClearOfPlayerPieces keeps ground.
            ReadPlayerPieces(center, half * 1.42f + 8f);
            int moved = 0;
            // Only ground above the water line is graded.
            float floor = 30.3f;
            for (int row = 0; row <= width; row++)
            {
                for (int col = 0; col <= width; col++)
                {
                    var point = new Vector3(center.x + col * scale - half, 0f, center.z + row * scale - half);
                    // The current height, including any offset already written to the tile.
                    float ground = center.y + tile.GetHeight(col, row);
                    if (ground < floor) continue;
                    int index = row * (width + 1) + col;
                    // Border vertices take the height a neighbouring tile holds and the generated
                    // land height; inner ones take their own height, with the stored offset
                    // removed as the unmodified land.
                    bool border = col == 0 || col == width || row == 0 || row == width;
                    float current = border ? PadBankBorderHeight(tile, point, ground) : ground;
                    float natural = border ? WorldGenerator.instance.GetHeight(point.x, point.z) : ground - TerrainOffset(comp, index);
                    float wanted;
                    // The current height goes in as ground and the unmodified height as land;
                    // targets below the floor are skipped.
                    if (!TryPadBankHeight(point, current, natural, BankPads, out wanted) || wanted < floor)
                        continue;
                    // Ground worked by a player or within eight metres of a player's piece keeps
                    // its height.
                    if (Materializer.PlayerWorkedNear(point, 1.5f) || ClearOfPlayerPieces(point) < 1f) continue;
                    // The vertex is noted before the write whether or not SetTerrainVertex then
                    // moves it.
                    Materializer.NoteModVertex(point);
                    if (SetTerrainVertex(comp, index, ground, wanted)) moved++;
                }
            }
            return moved;
        }

        /// <summary>
        /// A border vertex is shared with the neighbouring tile: it takes the height that an
        /// earlier tile in the list already holds, so a shared edge is not graded to two values.
        /// </summary>
        static float PadBankBorderHeight(Heightmap tile, Vector3 point, float ground)
        {
            var mine = tile.transform.position;
            foreach (var done in BankTiles)
            {
                if (done == null || done == tile || done.IsDistantLod || done.m_scale != tile.m_scale) continue;
                var their = done.transform.position;
                // Only tiles lying earlier in x, then in z, count; after a match the search
                // continues only in tiles still earlier than the matched one.
                if (their.x > mine.x || (their.x == mine.x && their.z >= mine.z)) continue;
                float half = done.m_width * done.m_scale * 0.5f;
                float local_x = point.x - their.x + half, local_z = point.z - their.z + half;
                if (local_x < 0f || local_x > half * 2f || local_z < 0f || local_z > half * 2f) continue;
                // Reads the nearest vertex of that tile, rounded from the local position.
                ground = their.y + done.GetHeight(Mathf.RoundToInt(local_x / done.m_scale), Mathf.RoundToInt(local_z / done.m_scale));
                mine = their;
            }
            return ground;
        }

        /// <summary>Where the ground sits between nearby platforms: held within a grade of each
        /// pad and blended back to the land further out. False on a pad itself or out of reach
        /// of every pad.</summary>
        static bool TryPadBankHeight(Vector3 p, float ground, float land, List<Vector4> pads, out float target)
        {
            // Each pad in reach allows a band from pad height minus grade to pad height plus
            // grade; the ground is clamped into the tightest band. If the bands do not meet, the
            // target lies between the two limiting pad heights, weighted by the distances from
            // their edges.
            target = ground;
            float high = float.NegativeInfinity, low = float.PositiveInfinity;
            float high_level = 0f, low_level = 0f, high_edge = 0f, low_edge = 0f;
            foreach (var pad in pads)
            {
                float dx = p.x - pad.x, dz = p.z - pad.z;
                float distance_sq = dx * dx + dz * dz;
                // Ground on a pad itself is not touched.
                if (distance_sq <= pad.w * pad.w) return false;
                float reach = pad.w + PadBankReach;
                if (distance_sq >= reach * reach) continue;
                float distance = Mathf.Sqrt(distance_sq) - pad.w;
                // The band is held firm within 8 m of the pad edge and widens with a smoothstep
                // until, at PadBankReach, it always includes the land height.
                float blend = Mathf.InverseLerp(8f, PadBankReach, distance);
                blend = blend * blend * (3f - 2f * blend);
                float grade = distance * PadBankGrade;
                float lower = pad.y - grade, upper = pad.y + grade;
                lower = Mathf.Lerp(lower, Mathf.Min(lower, land), blend);
                upper = Mathf.Lerp(upper, Mathf.Max(upper, land), blend);
                // High keeps the highest lower bound and low the lowest upper bound, each with its
                // pad's height and edge distance.
                if (lower > high) { high = lower; high_level = pad.y; high_edge = distance; }
                if (upper < low) { low = upper; low_level = pad.y; low_edge = distance; }
            }
            if (float.IsNegativeInfinity(high)) return false;
            // Example: pad heights 40 and 34, both 4 m away (blend 0, grade 1.4): the bands are
            // 38.6..41.4 and 32.6..35.4, so high 38.6 exceeds low 35.4, and the target is Lerp(40,
            // 34, 4 / 8) = 37.
            target = high > low
                ? Mathf.Lerp(high_level, low_level, high_edge / (high_edge + low_edge))
                : Mathf.Clamp(ground, high, low);
            return true;
        }

        /// <summary>
        /// Fills Pieces with the positions of pieces near the centre that have a creator, a valid
        /// net view and no road or settlement stamp.
        /// </summary>
        static void ReadPlayerPieces(Vector3 centre, float radius)
        {
            Pieces.Clear(); BedPieces.Clear();
            Piece.GetAllPiecesInRadius(centre, radius, BedPieces);
            foreach (var piece in BedPieces)
            {
                if (piece == null || piece.GetCreator() == 0) continue;
                var view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                if (view.GetZDO().GetInt(HashRoad, 0) != 0 || view.GetZDO().GetInt(Materializer.HashSettlement, 0) != 0) continue;
                Pieces.Add(piece.transform.position);
            }
        }

        /// <summary>
        /// 1 at eight metres or more from every player piece, 0 within three, linear between: 5.5 m
        /// gives 0.5. Callers skip any vertex below 1.
        /// </summary>
        static float ClearOfPlayerPieces(Vector3 p)
        {
            float clearance = 1f;
            foreach (var piece in Pieces)
            {
                float d = Utils.DistanceXZ(p, piece);
                if (d < 8f) clearance = Mathf.Min(clearance, Mathf.Clamp01((d - 3f) / 5f));
            }
            return clearance;
        }

        /// <summary>
        /// Offset of a vertex from the generated land: level delta plus smooth delta, held within
        /// ±8 m.
        /// </summary>
        internal static float TerrainOffset(TerrainComp comp, int index) =>
            Mathf.Clamp(TcLevel(comp)[index] + TcSmooth(comp)[index], -8f, 8f);

        /// <summary>Writes the whole offset into the level delta and clears the smooth delta.</summary>
        internal static bool SetTerrainVertex(TerrainComp comp, int index, float ground, float target)
        {
            float prior = TerrainOffset(comp, index);
            // The ground already includes the prior offset, so the new offset is prior + (target -
            // ground). Example: ground 42 with a prior offset of 1 and a target of 40 gives -1.
            // The ±8 m clamp can keep the target out of reach.
            float delta = Mathf.Clamp(prior + target - ground, -8f, 8f);
            // Changes under two centimetres are not written and return false, so callers count
            // only real moves.
            if (Mathf.Abs(delta - prior) < 0.02f) return false;
            TcLevel(comp)[index] = delta;
            TcSmooth(comp)[index] = 0f;
            TcModified(comp)[index] = true;
            return true;
        }

        private static void ShapeBeds(Vector3 reference)
        {
            if (Time.time < _nextBed || All.Count == 0) return;
            // Runs at most every 0.15 s.
            _nextBed = Time.time + 0.15f;

            // Nearest tiles first, at most two laid and about four milliseconds spent per pass.
            BedCandidates.Clear();
            Heightmap.FindHeightmap(reference, BedRange, BedCandidates);
            // Distant level-of-detail tiles and tiles already done drop out before the sort.
            BedCandidates.RemoveAll(tile => tile == null || tile.IsDistantLod || BedTilesDone.Contains(tile.GetInstanceID()));
            BedCandidates.Sort((a, b) => Utils.DistanceXZ(reference, a.transform.position)
                .CompareTo(Utils.DistanceXZ(reference, b.transform.position)));
            // The start time of this pass in real time, against which the four milliseconds are
            // measured.
            float pass_start = Time.realtimeSinceStartup;
            int laid = 0;
            foreach (var tile in BedCandidates)
            {
                int id = tile.GetInstanceID();
                float retry_at;
                if (BedRetryAt.TryGetValue(id, out retry_at) && Time.time < retry_at) continue;
                if (!ZoneSystem.instance.IsZoneLoaded(tile.transform.position)) continue;
                // LayTile returns true only when vertices moved, so tiles that needed nothing do
                // not count toward the two.
                if (LayTile(tile)) laid++;
                // A tile that could not be settled yet is retried a little later.
                if (!BedTilesDone.Contains(id)) BedRetryAt[id] = Time.time + 0.3f; else BedRetryAt.Remove(id);
                if (laid >= 2) break;
                if (Time.realtimeSinceStartup - pass_start > 0.004f) break;
            }
        }

        /// <summary>True near a road whose bed is not laid yet in the loaded tiles there.</summary>
        public static bool InBedCorridor(Vector3 p)
        {
            // A point is in the corridor within BedReach of a road's line while the tiles under it
            // are not all done.
            if (!ModConfig.Roads.Value) return false;
            bool near = false;
            foreach (var road in All)
                if (road.Near(p, BedReach) && road.Distance(p) < BedReach) { near = true; break; }
            if (!near) return false;
            return !BedReady(p, 0.5f);
        }

        internal static bool BedReady(Vector3 p, float radius)
        {
            // With a radius, the zones at the four corners of the square around p must be loaded.
            if (radius > 0f)
                for (int x = -1; x <= 1; x += 2)
                    for (int z = -1; z <= 1; z += 2)
                        if (!ZoneSystem.instance.IsZoneLoaded(p + new Vector3(x * radius, 0f, z * radius)))
                            return false;
            BedFound.Clear();
            Heightmap.FindHeightmap(p, radius, BedFound);
            bool any = false;
            foreach (var tile in BedFound)
            {
                if (tile == null || tile.IsDistantLod) continue;
                // Any non-LOD tile in reach that is not done makes the bed not ready; finding no
                // tile at all also gives false.
                if (!BedTilesDone.Contains(tile.GetInstanceID())) return false;
                any = true;
            }
            return any;
        }

        public static int BedTilesWaiting
        {
            get
            {
                int waiting = 0;
                // BedWaitSince keeps ids after their tile is done, so only ids still missing from
                // BedTilesDone are counted.
                foreach (int id in BedWaitSince.Keys) if (!BedTilesDone.Contains(id)) waiting++;
                return waiting;
            }
        }

        private static void BedWaiting(Heightmap hm, int id)
        {
            float since;
            // The first wait of a tile starts its clock; a warning is logged once it has waited 20
            // s, then at most every 30 s per tile.
            if (!BedWaitSince.TryGetValue(id, out since)) BedWaitSince[id] = since = Time.time;
            float logged;
            if (Time.time - since < 20f) return;
            if (BedWaitLogged.TryGetValue(id, out logged) && Time.time - logged < 30f) return;
            BedWaitLogged[id] = Time.time;
            Plugin.Log.LogWarning("road bed: tile at " + hm.transform.position.ToString("F0")
                + " waits " + (Time.time - since).ToString("F0") + " s: " + Materializer.CompilerBlock(hm));
        }

        /// <summary>
        /// Lays the road bed into one tile. The plan of the roads crossing it is hashed onto the
        /// tile, so a tile already laid to the same plan is not laid again. Settlement grounds,
        /// building pads and player work keep their ground.
        /// </summary>
        private static bool LayTile(Heightmap hm)
        {
            int width = hm.m_width; float scale = hm.m_scale;
            float half = width * scale * 0.5f;
            Vector3 center = hm.transform.position;
            // Bounds of the tile grown by BedReach; a road stretch outside them cannot reach any
            // vertex.
            float minx = center.x - half - BedReach, maxx = center.x + half + BedReach;
            float minz = center.z - half - BedReach, maxz = center.z + half + BedReach;
            Segments.Clear(); int hash = 3;
            for (int r = 0; r < All.Count; r++)
            {
                var road = All[r];
                if (road.MaxX < minx || road.MinX > maxx || road.MaxZ < minz || road.MinZ > maxz) continue;
                for (int i = 1; i < road.Points.Length; i++)
                {
                    Vector3 p0 = road.Points[i - 1], p1 = road.Points[i];
                    if (Mathf.Max(p0.x, p1.x) < minx || Mathf.Min(p0.x, p1.x) > maxx ||
                        Mathf.Max(p0.z, p1.z) < minz || Mathf.Min(p0.z, p1.z) > maxz) continue;
                    // The bed is computed once per road and kept on it.
                    if (road.Bed == null) road.Bed = Bed(road);
                    Segments.Add(new BedSegment { A = p0, B = p1, BedA = road.Bed[i - 1], BedB = road.Bed[i], Road = r });
                    // The plan hash covers each stretch's ends and bed heights, so a change in
                    // route or bed gives a new hash.
                    hash = hash * 31 + p0.x.GetHashCode(); hash = hash * 31 + p0.z.GetHashCode();
                    hash = hash * 31 + p1.x.GetHashCode(); hash = hash * 31 + p1.z.GetHashCode();
                    hash = hash * 31 + road.Bed[i - 1].GetHashCode(); hash = hash * 31 + road.Bed[i].GetHashCode();
                }
            }
            int tile_id = hm.GetInstanceID();
            // A tile no road reaches counts as done and is never graded.
            if (Segments.Count == 0) { BedTilesDone.Add(tile_id); return false; }
            var comp = Materializer.ReadyCompiler(hm);
            var comp_view = comp != null ? comp.GetComponent<ZNetView>() : null;
            // Without a valid compiler view the tile waits; ShapeBeds retries it 0.3 s later.
            if (comp_view == null || !comp_view.IsValid()) { BedWaiting(hm, tile_id); return false; }
            int plan_key = "lf_bed_plan".GetStableHashCode();
            var tile_zdo = comp_view.GetZDO();
            // The hash is stored on the tile's ZDO, so a tile laid to the same plan earlier is
            // marked done without touching a vertex; its area is still noted.
            if (tile_zdo.GetInt(plan_key, 0) == hash)
            {
                foreach (var stretch in Segments) Materializer.NoteModArea(stretch.A, BedReach);
                BedTilesDone.Add(tile_id);
                return false;
            }
            SettlementGrounds.Clear(); Pads.Clear();
            foreach (var s in SimHost.Sim.State.Settlements)
            {
                // Settlements far beyond the tile are left out; the margin covers half a diagonal,
                // the bed reach and 120 m more.
                if (s.Destroyed || Utils.DistanceXZ(new Vector3(s.Pos.X, 0f, s.Pos.Z), center) > half * 1.5f + BedReach + 120f) continue;
                SettlementGrounds.Add(new Vector3(s.Pos.X, Grounds(s), s.Pos.Z));
                foreach (var building in s.Buildings)
                {
                    float radius = Blueprints.Radius(building.Kind);
                    if (radius <= 0f || building.State == LFCore.BuildingState.Destroyed || float.IsNaN(building.GroundY)) continue;
                    LFCore.Vec2 offset = new LFCore.Vec2(0, 0);
                    if (building.Plot >= 0) LFCore.Defs.PlotTransform(s, building.Plot, out offset, out _);
                    // Pads grow by 1.5 m here; unlike ShapePadBanks, buildings without spawned
                    // pieces count too.
                    Pads.Add(new Vector4(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z, radius + 1.5f));
                }
            }
            ReadPlayerPieces(center, half * 1.5f + BedReach);
            int stride = width + 1, moved = 0;
            float floor = 30f;
            for (int row = 0; row <= width; row++)
            {
                for (int col = 0; col <= width; col++)
                {
                    // Vertex positions are centred on the tile, with width / 2 in integer
                    // division.
                    var p = new Vector3(center.x + (col - width / 2) * scale, 0f, center.z + (row - width / 2) * scale);
                    float ground = center.y + hm.GetHeight(col, row);
                    float weighted_bed = 0f, weight_sum = 0f; float ground_height = float.NaN;
                    bool any = false;
                    int owner = -1; float owner_distance = float.MaxValue, owner_bed = 0f;
                    // The loop runs one step past the last stretch so the last road's group is
                    // closed too. Each road contributes the bed of its nearest stretch, shaped by
                    // BedTarget; roads are blended with weight 1 / (d² + 1), so roads at 2 m and 8
                    // m weigh 0.2 and about 0.015.
                    for (int i = 0; i <= Segments.Count; i++)
                    {
                        bool seal = i == Segments.Count || Segments[i].Road != owner;
                        if (seal && owner >= 0 && owner_distance <= BedReach * BedReach)
                        {
                            // The generated land height is read once per vertex, only when some
                            // road is in reach.
                            if (float.IsNaN(ground_height)) ground_height = WorldGenerator.instance.GetHeight(p.x, p.z);
                            float claim = BedTarget(Mathf.Sqrt(owner_distance), owner_bed, ground_height);
                            // A vertex counts when a road moves it or lies within three metres of
                            // it (nine is three squared).
                            any |= claim != ground_height || owner_distance <= 9f;
                            float w = 1f / (owner_distance + 1f);
                            weighted_bed += claim * w; weight_sum += w;
                        }
                        if (i == Segments.Count) break;
                        var segment = Segments[i];
                        if (seal) { owner = segment.Road; owner_distance = float.MaxValue; }
                        float d = SegmentDistanceSquared(p, segment.A, segment.B, out float t);
                        if (d < owner_distance) { owner_distance = d; owner_bed = Mathf.Lerp(segment.BedA, segment.BedB, t); }
                    }
                    if (!any) continue;
                    float bed = weighted_bed / weight_sum;
                    // Vertices whose bed would lie at or under the floor, or whose ground is below
                    // it, are left as they are.
                    if (bed < floor + 0.3f || ground < floor - 0.5f) continue;
                    float keep = 1f;
                    foreach (var grounds in SettlementGrounds)
                        keep = Mathf.Min(keep, Mathf.Clamp01((Utils.DistanceXZ(p, grounds) - grounds.y) / 8f));
                    if (keep <= 0f) continue;
                    foreach (var pad in Pads)
                    {
                        float clear = Utils.DistanceXZ(p, new Vector3(pad.x, 0f, pad.z)) - pad.w;
                        // Near a pad keep falls from 1 at 7 m to 0 at 1 m beyond the pad edge,
                        // which already includes 1.5 m.
                        if (clear < 7f) keep = Mathf.Min(keep, Mathf.Clamp01((clear - 1f) / 6f));
                    }
                    if (ClearOfPlayerPieces(p) < 1f || Materializer.PlayerWorkedNear(p, 1.5f)) continue;
                    // The target blends from the generated land to the bed by keep, so grounds and
                    // pads fade the bed out rather than cutting it off.
                    bed = Mathf.Lerp(ground_height, bed, keep);
                    Materializer.NoteModVertex(p);
                    if (SetTerrainVertex(comp, row * stride + col, ground, bed)) moved++;
                }
            }
            // The plan hash is stored even when no vertex moved, so the tile is not walked again
            // for the same plan.
            tile_zdo.Set(plan_key, hash);
            BedTilesDone.Add(tile_id);
            if (moved == 0) return false;
            Materializer.SaveTerrainTile(comp, false);
            _bedTiles++; _bedVertices += moved;
            Plugin.Log.LogInfo("road bed: tile at " + center.ToString("0") + " laid, " + moved
                + " ground points moved, " + Segments.Count + " stretches of road");
            return true;
        }

        /// <summary>The bed height across the road's core, blended back to the land over a bank
        /// that widens with the height difference.</summary>
        private static float BedTarget(float distance, float bed, float land)
        {
            // Example: bed 40, land 42, 5 m out: bank = Clamp(2 * 2.5, 3, 8) = 5, t = (5 - 3) / 5
            // = 0.4, smoothstep 0.352, height about 40.70.
            if (distance <= BedCore) return bed;
            float bank = Mathf.Clamp(Mathf.Abs(bed - land) * BankPerMetre, BankMin, BankMax);
            float t = (distance - BedCore) / bank;
            if (t >= 1f) return land;
            return Mathf.Lerp(bed, land, t * t * (3f - 2f * t));
        }

        private static float SegmentDistanceSquared(Vector3 p, Vector3 a, Vector3 b, out float t)
        {
            float dx = b.x - a.x, dz = b.z - a.z;
            float length = dx * dx + dz * dz;
            // t is the clamped position of the closest point along the segment, 0 for a segment of
            // zero length; callers use it to interpolate bed heights.
            t = length > 0f ? Mathf.Clamp01(((p.x - a.x) * dx + (p.z - a.z) * dz) / length) : 0f;
            float ox = a.x + dx * t - p.x, oz = a.z + dz * t - p.z;
            return ox * ox + oz * oz;
        }

        public static void Reset()
        {
            // Clears the plan, caches and progress; the empty signature makes the next EnsurePlan
            // re-plan, and emptied BedTilesDone makes tiles be checked again against their stored
            // plan hash.
            All.Clear();
            Painted.Clear();
            BlockedUntil.Clear();
            Furnished.Clear();
            FurnishPasses.Clear();
            _lampsSwept = _cleared = _lamps = 0;
            SquareTier.Clear();
            TrailCount.Clear();
            TrailKeys.Clear();
            _signature = "";
            Routes.Clear();
            StreetTerrain.Clear();
            InnerRoutes.Clear();
            BedTilesDone.Clear();
            BedWaitSince.Clear();
            BedWaitLogged.Clear();
            BedRetryAt.Clear();
            _nextBed = 0f;
            PadBankTiles.Clear();
            Standing.Clear();
            PlotHashes.Clear();
            PlotOffsets.Clear();
            _nextSweep = _nextFurnish = _nextPaint = 0f;
            Unfurnished = 0;
            _checkedAt = -100f;
            _paintedPoints = 0;
        }

        public static void Update(Vector3 reference)
        {
            // With roads switched off Unfurnished is reported as 0 and nothing runs.
            if (!ModConfig.Roads.Value) { Unfurnished = 0; return; }
            // The plan comes first so beds, paint and lamps follow the current roads.
            EnsurePlan();
            // Beds are tried on every call and throttle themselves; paint runs every 0.2 s,
            // furnishing, squares and path clearing every 0.5 s, and the lamp sweep every 8 s.
            ShapeBeds(reference);
            if (Time.time >= _nextPaint)
            {
                _nextPaint = Time.time + 0.2f;
                PaintRoads(reference);
            }
            if (Time.time < _nextFurnish) return;
            _nextFurnish = Time.time + 0.5f;
            Furnish(reference);
            PaintSquares(reference);
            Materializer.ClearPaths(reference);
            if (Time.time >= _nextSweep)
            {
                _nextSweep = Time.time + 8f;
                SweepLamps(reference);
            }
        }

        private static void EnsurePlan()
        {
            // Re-plans when nothing is planned yet or five seconds have passed since the last
            // check.
            if (_signature.Length > 0 && Time.time - _checkedAt < 5f) return;
            _checkedAt = Time.time;
            Plan();
        }

        /// <summary>
        /// Fills All with a road from each standing settlement to the first buildable of its three
        /// nearest partners not at war, 60 m up to RoadReach apart; another faction's settlement
        /// counts 1.6 times as far. Runs only when the signature of what the plan depends on has
        /// changed.
        /// </summary>
        private static void Plan()
        {
            if (!SimHost.Active) return;
            var state = SimHost.Sim.State;
            var inv = CultureInfo.InvariantCulture;
            // The reach leads the signature, so it is never empty, even with no settlements.
            var sig = new StringBuilder(ModConfig.RoadReach.Value.ToString("0", inv)).Append(';');
            var towns = new List<LFCore.Settlement>();
            foreach (var s in state.Settlements)
            {
                if (s.Destroyed) continue;
                towns.Add(s);
                // Plot index to the radius of the building standing there, and a hash of that.
                var standing = new Dictionary<int, float>();
                int hash = 17;
                foreach (var building in s.Buildings)
                {
                    if (building.Plot < 0 || building.State == LFCore.BuildingState.Destroyed) continue;
                    standing[building.Plot] = Blueprints.Radius(building.Kind);
                    hash = hash * 31 + building.Plot;
                    hash = hash * 31 + standing[building.Plot].GetHashCode();
                }
                Standing[s.Id] = standing;
                PlotHashes[s.Id] = hash;
                sig.Append(s.Id).Append(':').Append(s.FactionId).Append(':').Append((int)s.Tier).Append(':').Append(hash).Append(',');
            }
            foreach (var a in state.Factions)
                foreach (var b in state.Factions)
                    if (a.Id < b.Id && SimHost.Sim.AreAtWar(a.Id, b.Id)) sig.Append('w').Append(a.Id).Append('-').Append(b.Id);
            if (sig.ToString() == _signature) return;
            _signature = sig.ToString();
            // Beds are laid again for the new plan; tiles laid to an unchanged stretch keep their
            // stored plan hash and are not touched.
            All.Clear();
            BedTilesDone.Clear();
            BedRetryAt.Clear();
            // Roads composed this plan by pair key, failed ones as null.
            var made = new Dictionary<long, Road>();
            foreach (var town in towns)
            {
                var others = new List<KeyValuePair<float, LFCore.Settlement>>();
                foreach (var other in towns)
                {
                    if (other == town || SimHost.Sim.AreAtWar(town.FactionId, other.FactionId)) continue;
                    float d = LFCore.Vec2.Distance(town.Pos, other.Pos);
                    if (d > ModConfig.RoadReach.Value || d < 60f) continue;
                    others.Add(new KeyValuePair<float, LFCore.Settlement>(d * (other.FactionId == town.FactionId ? 1f : 1.6f), other));
                }
                others.Sort((x, y) => x.Key.CompareTo(y.Key));
                for (int i = 0; i < others.Count && i < 3; i++)
                {
                    // The lower id is always A, so a pair gives the same road from either end.
                    var a = town.Id < others[i].Value.Id ? town : others[i].Value;
                    var b = a == town ? others[i].Value : town;
                    long key = ((long)a.Id << 32) | (uint)b.Id;
                    Road road;
                    if (!made.TryGetValue(key, out road))
                    {
                        float street = StreetLength(a, b);
                        float bearing_a = StreetBearing(a, b, street, StandingOf(a), out _);
                        float bearing_b = StreetBearing(b, a, street, StandingOf(b), out _);
                        made[key] = road = Compose(a, b, bearing_a, bearing_b, street);
                    }
                    if (road == null) continue;
                    // A pair already joined from its other end is not added twice.
                    if (!All.Contains(road)) All.Add(road);
                    break;
                }
            }
            // A road end within StreetMerge degrees of an earlier end of the same settlement takes
            // that end's bearing, so both leave by one street and cross a wall at one gate.
            var ends = new Dictionary<int, List<KeyValuePair<Road, bool>>>();
            foreach (var road in All)
            {
                AddEnd(ends, road.A, road, true);
                AddEnd(ends, road.B, road, false);
            }
            var merged = new Dictionary<Road, Vector2>();
            foreach (var list in ends.Values)
            {
                for (int i = 1; i < list.Count; i++)
                {
                    for (int j = 0; j < i; j++)
                    {
                        float bearing = BearingOf(list[j]);
                        if (Mathf.Abs(Mathf.DeltaAngle(BearingOf(list[i]), bearing)) >= StreetMerge) continue;
                        var road = list[i].Key;
                        if (!merged.ContainsKey(road)) merged[road] = new Vector2(road.BearingA, road.BearingB);
                        if (list[i].Value) road.BearingA = bearing; else road.BearingB = bearing;
                        break;
                    }
                }
            }
            for (int i = 0; i < All.Count; i++)
            {
                var road = All[i];
                if (!merged.ContainsKey(road)) continue;
                var joined = Compose(state.GetSettlement(road.A), state.GetSettlement(road.B), road.BearingA, road.BearingB, road.StreetA);
                // A merged road that cannot be composed keeps its own streets.
                if (joined != null) All[i] = joined;
                else { road.BearingA = merged[road].x; road.BearingB = merged[road].y; }
            }
            Plugin.Log.LogInfo("roads: planned " + All.Count + " roads between " + towns.Count + " settlements");
        }

        /// <summary>
        /// Key of a point on a half-metre grid: rounded 2x in the high 32 bits, rounded 2z as an
        /// unsigned value in the low 32. Example: (10.2, -3.1) gives 20 and -6, i.e. (20 &lt;&lt;
        /// 32) ^ 0xFFFFFFFA.
        /// </summary>
        private static long Key(Vector3 p) =>
            ((long)Mathf.RoundToInt(p.x * 2f) << 32) ^ (uint)Mathf.RoundToInt(p.z * 2f);

        /// <summary>
        /// Adds a road end under a settlement id, with true for the road's A end.
        /// </summary>
        private static void AddEnd(Dictionary<int, List<KeyValuePair<Road, bool>>> ends, int id, Road road, bool atA)
        {
            List<KeyValuePair<Road, bool>> list;
            if (!ends.TryGetValue(id, out list)) ends[id] = list = new List<KeyValuePair<Road, bool>>();
            list.Add(new KeyValuePair<Road, bool>(road, atA));
        }

        /// <summary>
        /// The street bearing at that end, wrapped into 0..360.
        /// </summary>
        private static float BearingOf(KeyValuePair<Road, bool> end) =>
            Mathf.Repeat(end.Value ? end.Key.BearingA : end.Key.BearingB, 360f);

        /// <summary>
        /// 45% of the distance between the settlements, between 20 and 90 m: 100 m apart gives 45,
        /// 300 m gives 90.
        /// </summary>
        private static float StreetLength(LFCore.Settlement a, LFCore.Settlement b) =>
            Mathf.Clamp(LFCore.Vec2.Distance(a.Pos, b.Pos) * 0.45f, 20f, StreetOut);

        /// <summary>Where the street leaves the searched way between the buildings and runs straight.</summary>
        private static float StraightFrom(LFCore.Settlement s, float street)
        {
            // Example: a town with a 45 m street gives Max(10.5, Min(56.5, 37)) = 37; a city with
            // a 90 m street gives 74.
            float wall = s.Tier >= LFCore.Tier.City ? 78f : LFCore.Defs.PalisadeRadius;
            return Mathf.Max(10.5f, Mathf.Min(wall - 4f, street - 8f));
        }

        private static Vector3 Dir(float bearing)
        {
            // Bearings are degrees clockwise from +z: 0 points along +z and 90 along +x.
            float angle = bearing * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        }

        /// <summary>
        /// The bearing of the street out of a settlement toward another: bearings swing away from
        /// the direct line in steps of two degrees and are priced by the buildings and the land
        /// they cross; the cheapest one with a way out between the buildings wins.
        /// </summary>
        private static float StreetBearing(LFCore.Settlement s, LFCore.Settlement toward, float length, Dictionary<int, float> standing, out float cost)
        {
            // The direct bearing is rounded to whole degrees, so swings keep whole-degree
            // bearings.
            float direct = Mathf.Round(Mathf.Atan2(toward.Pos.X - s.Pos.X, toward.Pos.Z - s.Pos.Z) * Mathf.Rad2Deg);
            var candidates = new List<KeyValuePair<float, float>>();
            float best = float.MaxValue;
            for (float swing = 0f; swing <= 180f; swing += 2f)
            {
                // Beyond 40 degrees of swing the search stops as soon as any price below Blocked
                // is known; otherwise it goes round to 180.
                if (swing > StreetSwing && best < Blocked) break;
                // Swings 0 and 180 have one bearing; the others are tried on both sides, left
                // first.
                foreach (float side in swing == 0f || swing == 180f ? new[] { 1f } : new[] { -1f, 1f })
                {
                    float bearing = Mathf.Repeat(direct + side * swing, 360f);
                    // Each degree of swing adds 0.15 to the price, so 20 degrees adds 3.
                    float price = StreetCost(s, bearing, length, standing) + swing * 0.15f;
                    best = Mathf.Min(best, price);
                    candidates.Add(new KeyValuePair<float, float>(price, bearing));
                }
            }
            var sorted = new List<KeyValuePair<float, float>>(candidates);
            // Equal prices keep the order in which they were tried, since List.Sort is not stable.
            sorted.Sort((x, y) => x.Key == y.Key
                ? candidates.IndexOf(x).CompareTo(candidates.IndexOf(y))
                : x.Key.CompareTo(y.Key));
            float straight = StraightFrom(s, length);
            int hash = PlotHash(s);
            // The first of the twelve cheapest bearings with a way out between the buildings wins;
            // if none has one, the cheapest is returned anyway.
            for (int i = 0; i < sorted.Count && i < 12; i++)
            {
                if (Inner(s, sorted[i].Value, straight, standing, hash) != null)
                {
                    cost = sorted[i].Key;
                    return sorted[i].Value;
                }
            }
            cost = sorted[0].Key;
            return sorted[0].Value;
        }

        private static LFCore.Vec2[] OffsetsOf(LFCore.Settlement s)
        {
            LFCore.Vec2[] offsets;
            if (!PlotOffsets.TryGetValue(s.Id, out offsets))
            {
                // Offsets of all plots of a city tier are cached, whatever the settlement's tier.
                offsets = new LFCore.Vec2[LFCore.Defs.PlotCount(LFCore.Tier.City)];
                for (int i = 0; i < offsets.Length; i++) LFCore.Defs.PlotTransform(s, i, out offsets[i], out _);
                PlotOffsets[s.Id] = offsets;
            }
            return offsets;
        }

        private static float StreetCost(LFCore.Settlement s, float bearing, float length, Dictionary<int, float> standing)
        {
            Vector3 dir = Dir(bearing);
            // The street is priced from two metres inside the point where it runs straight out to
            // its full length.
            float start = StraightFrom(s, length) - 2f;
            float cost = 0f;
            LFCore.Vec2[] offsets = OffsetsOf(s);
            for (int i = 0; i < offsets.Length; i++)
            {
                var offset = offsets[i];
                float along = offset.X * dir.x + offset.Z * dir.z;
                float across = Mathf.Abs(offset.X * dir.z - offset.Z * dir.x);
                // Gap is the distance from the plot centre to the priced stretch: across the line,
                // and along it when the plot lies beyond either end.
                float beyond = along < start ? start - along : along > length ? along - length : 0f;
                float gap = Mathf.Sqrt(across * across + beyond * beyond);
                float radius;
                bool built = standing.TryGetValue(i, out radius);
                if (!built) radius = 5f;
                float overlap = radius + 1f + HalfWidth - gap;
                // A standing building in the way costs Blocked plus 20 per metre of overlap; an
                // empty plot, counted with a 5 m radius, costs 2 plus 0.5 per metre. Example:
                // radius 6 at a 5 m gap overlaps 6 + 1 + 2.3 - 5 = 4.3 and costs 286.
                if (overlap > 0f) cost += built ? Blocked + overlap * 20f : 2f + overlap * 0.5f;
            }
            // Settlement id, rounded bearing, start and length packed into one key for the terrain
            // cache.
            long key = ((long)s.Id << 32) | ((long)Mathf.RoundToInt(Mathf.Repeat(bearing, 360f)) << 20)
                     | ((long)Mathf.RoundToInt(start) << 10) | (uint)Mathf.RoundToInt(length);
            float terrain;
            if (!StreetTerrain.TryGetValue(key, out terrain))
            {
                terrain = 0f;
                var gen = WorldGenerator.instance;
                float shore = 31f;
                float previous = gen.GetHeight(s.Pos.X + dir.x * start, s.Pos.Z + dir.z * start);
                // Samples every 4 m from just past the start to 16 m beyond the street's end.
                for (float t = start + 4f; t <= length + 16f; t += 4f)
                {
                    float height = gen.GetHeight(s.Pos.X + dir.x * t, s.Pos.Z + dir.z * t);
                    // Ground below the shore height costs 300 plus 30 per metre below.
                    if (height < shore) terrain += 300f + (shore - height) * 30f;
                    float grade = Mathf.Abs(height - previous) / 4f;
                    // Rises above 0.25 m per metre cost 240 times the excess squared; a 2 m rise
                    // over 4 m (0.5) adds 15.
                    if (grade > 0.25f) terrain += (grade - 0.25f) * (grade - 0.25f) * 240f;
                    previous = height;
                }
                StreetTerrain[key] = terrain;
            }
            return cost + terrain;
        }

        /// <summary>The way out between the buildings, cached; tried with less room each time it fails.</summary>
        private static List<Vector3> Inner(LFCore.Settlement s, float bearing, float straightFrom, Dictionary<int, float> standing, int hash)
        {
            // The plot hash is part of the key, so a new hash gives fresh searches.
            string key = s.Id + ":" + hash + ":" + bearing.ToString("0", CultureInfo.InvariantCulture)
                + ":" + straightFrom.ToString("0.0", CultureInfo.InvariantCulture);
            List<Vector3> route;
            if (InnerRoutes.TryGetValue(key, out route)) return route;
            // Tries less and less room around standing buildings (3.1, 2.6, 0.8, 0.3 m); the first
            // that finds a way wins.
            route = Inner(s, bearing, straightFrom, standing, 3.1f) ?? Inner(s, bearing, straightFrom, standing, 2.6f)
                 ?? Inner(s, bearing, straightFrom, standing, 0.8f) ?? Inner(s, bearing, straightFrom, standing, 0.3f);
            InnerRoutes[key] = route;
            return route;
        }

        /// <summary>
        /// A search on a two metre grid from a ring around the settlement centre out to the point
        /// where the street runs straight, keeping the given room from standing buildings and
        /// avoiding water and steep steps; the found way is then shortened where it can go straight.
        /// </summary>
        private static List<Vector3> Inner(LFCore.Settlement s, float bearing, float straightFrom, Dictionary<int, float> standing, float room)
        {
            var centre = new Vector3(s.Pos.X, 0f, s.Pos.Z);
            Vector3 dir = Dir(bearing);
            Vector3 goal = centre + dir * straightFrom;
            LFCore.Vec2[] offsets = OffsetsOf(s);
            // Pads are standing buildings with their radius; plots without one are kept as soft
            // obstacles of radius 5.
            var pads = new List<KeyValuePair<Vector3, float>>();
            var plots = new List<KeyValuePair<Vector3, float>>();
            for (int i = 0; i < offsets.Length; i++)
            {
                var plot_at = centre + new Vector3(offsets[i].X, 0f, offsets[i].Z);
                float radius;
                if (standing.TryGetValue(i, out radius)) pads.Add(new KeyValuePair<Vector3, float>(plot_at, radius));
                else plots.Add(new KeyValuePair<Vector3, float>(plot_at, 5f));
            }
            // The grid spans the straight distance plus two metres each way, in two-metre cells
            // centred on the settlement.
            int span = Mathf.CeilToInt((straightFrom + 2f) / 2f);
            float limit = straightFrom + 1f;
            var gen = WorldGenerator.instance;
            var costs = new Dictionary<long, float>();
            var spent = new Dictionary<long, float>();
            var heights = new Dictionary<long, float>();
            var came = new Dictionary<long, long>();
            var open = new List<KeyValuePair<float, long>>();
            int goal_x = Mathf.RoundToInt((goal.x - centre.x) / 2f);
            int goal_z = Mathf.RoundToInt((goal.z - centre.z) / 2f);
            long goal_key = ((long)goal_x << 32) | (uint)goal_z;
            System.Func<int, int, Vector3> world = (x, z) => new Vector3(centre.x + x * 2f, 0f, centre.z + z * 2f);
            // The goal point itself must keep the room from every building, or no search is made.
            if (!Clear(goal, goal, pads, room)) return null;
            // Extra cost of a cell, NaN meaning impassable: outside the limit circle, inside a pad
            // plus room, or over ground below 30.5 m. Pads add 2 per metre closer than 4 m to
            // their edge, empty plots 0.6 per metre closer than 2 m.
            System.Func<int, int, float> cost = (x, z) =>
            {
                long cell_key = ((long)x << 32) | (uint)z;
                float value;
                if (costs.TryGetValue(cell_key, out value)) return value;
                Vector3 cell_at = world(x, z);
                value = Utils.DistanceXZ(cell_at, centre) > limit ? float.NaN : 0f;
                foreach (var pad in pads)
                {
                    if (float.IsNaN(value)) break;
                    float d = Utils.DistanceXZ(cell_at, pad.Key);
                    if (d < pad.Value + room) value = float.NaN;
                    else if (d < pad.Value + 4f) value += (pad.Value + 4f - d) * 2f;
                }
                foreach (var plot in plots)
                {
                    if (float.IsNaN(value)) break;
                    float d = Utils.DistanceXZ(cell_at, plot.Key);
                    if (d < plot.Value + 2f) value += (plot.Value + 2f - d) * 0.6f;
                }
                if (!float.IsNaN(value) && gen.GetHeight(cell_at.x, cell_at.z) < 30.5f) value = float.NaN;
                costs[cell_key] = value;
                return value;
            };
            System.Func<int, int, float> height = (x, z) =>
            {
                long cell_key = ((long)x << 32) | (uint)z;
                float value;
                if (!heights.TryGetValue(cell_key, out value))
                    heights[cell_key] = value = gen.GetHeight(centre.x + x * 2f, centre.z + z * 2f);
                return value;
            };
            // Every passable cell 5.5 to 7.5 m from the centre is a start at zero cost, so the way
            // may leave the square anywhere round it.
            for (int gx = -span; gx <= span; gx++)
            {
                for (int gz = -span; gz <= span; gz++)
                {
                    float ring = Mathf.Sqrt(gx * gx + gz * gz) * 2f;
                    if (ring < 5.5f || ring > 7.5f || float.IsNaN(cost(gx, gz))) continue;
                    long start_key = ((long)gx << 32) | (uint)gz;
                    spent[start_key] = 0f;
                    HeapPush(open, new KeyValuePair<float, long>(Vector3.Distance(world(gx, gz), goal), start_key));
                }
            }
            bool found = false;
            int expanded = 0;
            while (open.Count > 0 && expanded < 20000)
            {
                var top = HeapPop(open);
                long current = top.Value;
                int cx = (int)(current >> 32), cz = (int)(uint)current;
                float so_far = spent[current];
                // A popped entry whose key is above the best known cost plus the distance to the
                // goal is stale, left behind by a cheaper push, and is dropped.
                if (top.Key > so_far + Vector3.Distance(world(cx, cz), goal) + 0.01f) continue;
                if (current == goal_key) { found = true; break; }
                expanded++;
                float here_height = height(cx, cz);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        int nx = cx + dx, nz = cz + dz;
                        float extra = cost(nx, nz);
                        if (float.IsNaN(extra)) continue;
                        long next = ((long)nx << 32) | (uint)nz;
                        Vector3 step_from = world(cx, cz);
                        // The step into the goal cell goes to the exact goal point, not the cell
                        // centre.
                        Vector3 step_to = next == goal_key ? goal : world(nx, nz);
                        if (!Clear(step_from, step_to, pads, room)) continue;
                        Vector3 mid = (step_from + step_to) * 0.5f;
                        float mid_height = gen.GetHeight(mid.x, mid.z);
                        float to_height = next == goal_key ? gen.GetHeight(goal.x, goal.z) : height(nx, nz);
                        if (Mathf.Min(mid_height, to_height) < 30.5f) continue;
                        float step = Mathf.Max(0.5f, Utils.DistanceXZ(step_from, step_to));
                        // The grade is the larger rise of the two half steps per metre of half
                        // step; a 0.5 m rise over a 1 m half step gives 0.5.
                        float grade = 2f * Mathf.Max(Mathf.Abs(mid_height - here_height), Mathf.Abs(to_height - mid_height)) / step;
                        float over = Mathf.Max(0f, grade - PadBankGrade);
                        // Step cost is length times (1 + 8 g² + 60 × excess over PadBankGrade
                        // squared + half the cell's extra). Example: a 2 m step at grade 0.2 costs
                        // 2.64, at 0.5 it costs 8.7.
                        float total = so_far + step * (1f + grade * grade * 8f + over * over * 60f + extra * 0.5f);
                        float known;
                        if (spent.TryGetValue(next, out known) && known <= total) continue;
                        spent[next] = total;
                        came[next] = current;
                        HeapPush(open, new KeyValuePair<float, long>(total + Vector3.Distance(world(nx, nz), goal), next));
                    }
                }
            }
            if (!found) return null;
            var path = new List<Vector3>();
            // Walks back through came until a start cell, which has no entry, then reverses; the
            // last point is set to the exact goal.
            long walk = goal_key;
            while (true)
            {
                path.Add(world((int)(walk >> 32), (int)(uint)walk));
                long previous;
                if (!came.TryGetValue(walk, out previous)) break;
                walk = previous;
            }
            path.Reverse();
            path[path.Count - 1] = goal;
            var straight = new List<Vector3> { path[0] };
            // From each point, jumps to the farthest later point reachable in a straight line with
            // one metre more room and a walkable profile, or to the next point when none is.
            for (int i = 0; i < path.Count - 1;)
            {
                int next = i + 1;
                for (int j = path.Count - 1; j > i + 1; j--)
                {
                    if (Clear(path[i], path[j], pads, room + 1f) && WalkableShortcut(gen, path[i], path[j]))
                    {
                        next = j;
                        break;
                    }
                }
                straight.Add(path[next]);
                i = next;
            }
            return straight;
        }

        private static bool WalkableShortcut(WorldGenerator gen, Vector3 start, Vector3 end)
        {
            float length = Utils.DistanceXZ(start, end);
            // Samples at most every two metres; every sample must stay above 30.5 m and rise no
            // more than 0.45 m per metre from the one before. Example: a 10 m shortcut in five 2 m
            // samples allows 0.9 m a sample.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / 2f));
            float previous = gen.GetHeight(start.x, start.z);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(start, end, (float)i / steps);
                float height = gen.GetHeight(p.x, p.z);
                if (height < 30.5f || Mathf.Abs(height - previous) > 0.45f * length / steps) return false;
                previous = height;
            }
            return true;
        }

        private static List<Vector3> Stopped(LFCore.Settlement s, float bearing, float straightFrom)
        {
            // Warns once per settlement and bearing, then returns a single point where the street
            // turns straight, so the road starts there instead of at the centre.
            if (Told.Add(s.Id + ":" + bearing.ToString("0", CultureInfo.InvariantCulture)))
                Plugin.Log.LogWarning(s.Name + ": no way between the buildings for the street at "
                    + bearing.ToString("0", CultureInfo.InvariantCulture) + " deg; the road stops "
                    + straightFrom.ToString("0", CultureInfo.InvariantCulture) + " m out");
            return new List<Vector3> { new Vector3(s.Pos.X, 0f, s.Pos.Z) + Dir(bearing) * straightFrom };
        }

        private static bool Clear(Vector3 a, Vector3 b, List<KeyValuePair<Vector3, float>> pads, float room)
        {
            foreach (var pad in pads)
                if (DistanceToSegment(pad.Key, a, b) < pad.Value + room) return false;
            return true;
        }

        /// <summary>
        /// One road: the way out of each settlement, the straight street, the searched route
        /// between the street ends, smoothed twice outside the settlements and resampled every
        /// two metres.
        /// </summary>
        private static Road Compose(LFCore.Settlement a, LFCore.Settlement b, float bearingA, float bearingB, float street)
        {
            var centre_a = new Vector3(a.Pos.X, 0f, a.Pos.Z);
            var centre_b = new Vector3(b.Pos.X, 0f, b.Pos.Z);
            Vector3 dir_a = Dir(bearingA), dir_b = Dir(bearingB);
            Vector3 end_a = centre_a + dir_a * street;
            Vector3 end_b = centre_b + dir_b * street;
            List<Vector3> middle;
            // Street ends within 16 m of each other are joined directly without a search.
            if (Utils.DistanceXZ(end_a, end_b) < 16f) middle = new List<Vector3> { end_a, end_b };
            else
            {
                // The search keeps out of a circle of Keep(s) around each centre, cut to four
                // metres short of the street end so the end itself lies outside it. Example: a
                // town with a 45 m street keeps 41 m, not 68.5.
                float keep_a = Mathf.Min(Keep(a), street - 4f);
                float keep_b = Mathf.Min(Keep(b), street - 4f);
                string key = Mathf.RoundToInt(end_a.x) + "," + Mathf.RoundToInt(end_a.z) + ">"
                    + Mathf.RoundToInt(end_b.x) + "," + Mathf.RoundToInt(end_b.z) + "/"
                    + Mathf.RoundToInt(keep_a) + "," + Mathf.RoundToInt(keep_b);
                if (!Routes.TryGetValue(key, out middle))
                {
                    middle = BestRoute(end_a, end_b, centre_a, centre_b, new Vector4(keep_a, keep_b, 0f, 0f));
                    Routes[key] = middle;
                }
                // A failed middle search gives no road at all.
                if (middle == null) return null;
            }
            float straight_a = StraightFrom(a, street), straight_b = StraightFrom(b, street);
            // Without a way between the buildings the street begins at its straight point.
            List<Vector3> inner_a = Inner(a, bearingA, straight_a, StandingOf(a), PlotHash(a)) ?? Stopped(a, bearingA, straight_a);
            List<Vector3> inner_b = Inner(b, bearingB, straight_b, StandingOf(b), PlotHash(b)) ?? Stopped(b, bearingB, straight_b);
            var line = new List<Vector3>(inner_a);
            line.Add(centre_a + dir_a * (straight_a + 6f));
            // The point ten metres short of the street end is added only when it lies more than
            // eight metres past the straight point.
            if (street - 10f > straight_a + 8f) line.Add(centre_a + dir_a * (street - 10f));
            line.AddRange(middle);
            if (street - 10f > straight_b + 8f) line.Add(centre_b + dir_b * (street - 10f));
            line.Add(centre_b + dir_b * (straight_b + 6f));
            // The inner way of B is added backwards, so the line runs from A's centre to B's
            // centre.
            for (int i = inner_b.Count - 1; i >= 0; i--) line.Add(inner_b[i]);
            for (int pass = 0; pass < 2 && line.Count > 2; pass++)
            {
                var smooth = new List<Vector3> { line[0] };
                for (int i = 0; i < line.Count - 1; i++)
                {
                    // Segments with an end inside either settlement's straight circle keep their
                    // points, so the searched ways between buildings are not cut into.
                    bool inside = Utils.DistanceXZ(line[i], centre_a) < straight_a + 1f || Utils.DistanceXZ(line[i + 1], centre_a) < straight_a + 1f
                               || Utils.DistanceXZ(line[i], centre_b) < straight_b + 1f || Utils.DistanceXZ(line[i + 1], centre_b) < straight_b + 1f;
                    if (inside)
                    {
                        // The first point was added before the loop, so it is not added twice.
                        if (i > 0) smooth.Add(line[i]);
                    }
                    else
                    {
                        // Outside the settlements each segment is replaced by its quarter and
                        // three-quarter points, cutting corners; two passes round the bends.
                        smooth.Add(Vector3.Lerp(line[i], line[i + 1], 0.25f));
                        smooth.Add(Vector3.Lerp(line[i], line[i + 1], 0.75f));
                    }
                }
                smooth.Add(line[line.Count - 1]);
                line = smooth;
            }
            float total = 0f;
            for (int i = 0; i < line.Count - 1; i++) total += Vector3.Distance(line[i], line[i + 1]);
            // Lines under 8 m long give no road.
            if (total < 8f) return null;
            var points = new List<Vector3>();
            float next = 0f, walked = 0f;
            for (int i = 0; i < line.Count - 1; i++)
            {
                float length = Vector3.Distance(line[i], line[i + 1]);
                // Resampled every Step metres from the start; the last point falls on the last
                // multiple of two within the total, so 15 m gives eight points from 0 to 14 m.
                for (; next <= walked + length && next <= total; next += Step)
                    points.Add(Vector3.Lerp(line[i], line[i + 1], length > 0f ? (next - walked) / length : 0f));
                walked += length;
            }
            if (points.Count < 2) return null;
            var road = new Road
            {
                A = a.Id, B = b.Id, Points = points.ToArray(),
                BearingA = bearingA, BearingB = bearingB, StreetA = street, StreetB = street
            };
            road.MinX = road.MinZ = float.MaxValue;
            road.MaxX = road.MaxZ = float.MinValue;
            foreach (var p in road.Points)
            {
                road.MinX = Mathf.Min(road.MinX, p.x);
                road.MaxX = Mathf.Max(road.MaxX, p.x);
                road.MinZ = Mathf.Min(road.MinZ, p.z);
                road.MaxZ = Mathf.Max(road.MaxZ, p.z);
            }
            return road;
        }

        private static Dictionary<int, float> StandingOf(LFCore.Settlement s)
        {
            Dictionary<int, float> standing;
            // A settlement without a record gets a new empty dictionary, which is not stored.
            return Standing.TryGetValue(s.Id, out standing) ? standing : new Dictionary<int, float>();
        }

        private static int PlotHash(LFCore.Settlement s)
        {
            int hash;
            return PlotHashes.TryGetValue(s.Id, out hash) ? hash : 0;
        }

        private static float LandHeight(Dictionary<long, float> heights, Vector3 origin, int hx, int hz, float cell)
        {
            // hx and hz count half cells, so cell midpoints share the cache with cell centres;
            // with 8 m cells hx 3 is 12 m.
            long key = ((long)hx << 32) | (uint)hz;
            float height;
            if (!heights.TryGetValue(key, out height))
            {
                height = WorldGenerator.instance.GetHeight(origin.x + hx * cell * 0.5f, origin.z + hz * cell * 0.5f);
                heights[key] = height;
            }
            return height;
        }

        /// <summary>
        /// The wall radius by tier plus eight metres.
        /// </summary>
        private static float Keep(LFCore.Settlement s) => (s.Tier >= LFCore.Tier.City ? 78f : LFCore.Defs.PalisadeRadius) + 8f;

        /// <summary>
        /// Strict searches refuse steps above PadBankGrade; others accept any grade.
        /// </summary>
        private static List<Vector3> Route(Vector3 from, Vector3 to, bool strict, float cell, Vector3 homeA, Vector3 homeB, Vector4 keep) =>
            Route(from, to, strict ? PadBankGrade : float.MaxValue, cell, homeA, homeB, keep, MaxNodes, 0f);

        /// <summary>
        /// Searches the way between two street ends several ways and keeps the one with the
        /// gentlest bed that is no more than twice the length of the shortest.
        /// </summary>
        private static List<Vector3> BestRoute(Vector3 endA, Vector3 endB, Vector3 ca, Vector3 cb, Vector4 keep)
        {
            // Four searches: grade held to PadBankGrade; any grade; any grade with steep steps
            // weighted; grade up to 0.5 with steep steps weighted and three times the node budget.
            var found = new List<List<Vector3>>
            {
                Route(endA, endB, PadBankGrade, Cell, ca, cb, keep, MaxNodes, 0f),
                Route(endA, endB, float.MaxValue, Cell, ca, cb, keep, MaxNodes, 0f),
                Route(endA, endB, float.MaxValue, Cell, ca, cb, keep, MaxNodes, 600f),
                Route(endA, endB, 0.5f, Cell, ca, cb, keep, 120000, 600f)
            };
            found.RemoveAll(way => way == null);
            // If every search fails, a coarser 16 m grid is tried with any grade, and its result,
            // possibly null, is returned.
            if (found.Count == 0) return Route(endA, endB, float.MaxValue, 16f, ca, cb, keep, MaxNodes, 0f);
            float shortest = float.MaxValue;
            foreach (var way in found) shortest = Mathf.Min(shortest, Length(way));
            List<Vector3> best = null;
            float best_score = float.MaxValue;
            foreach (var way in found)
            {
                float length = Length(way);
                if (length > shortest * 2f) continue;
                // Among ways at most twice the shortest, the lowest of steepness × 100 + (length
                // ratio - 1) × 10 wins. Example: steepness 0.3 at ratio 1 scores 30, steepness 0.2
                // at ratio 1.5 scores 25 and wins.
                float score = BedSteepness(way) * 100f + (length / shortest - 1f) * 10f;
                if (score < best_score) { best_score = score; best = way; }
            }
            return best;
        }

        private static float Length(List<Vector3> way)
        {
            float length = 0f;
            for (int i = 1; i < way.Count; i++) length += Utils.DistanceXZ(way[i - 1], way[i]);
            return length;
        }

        private static float BedSteepness(List<Vector3> way)
        {
            // The way is resampled every two metres like a road so Bed and Steepest measure it the
            // same way.
            var samples = new List<Vector3>();
            float total = Length(way);
            float next = 0f, walked = 0f;
            for (int i = 0; i < way.Count - 1; i++)
            {
                float length = Utils.DistanceXZ(way[i], way[i + 1]);
                for (; next <= walked + length && next <= total; next += Step)
                    samples.Add(Vector3.Lerp(way[i], way[i + 1], length > 0f ? (next - walked) / length : 0f));
                walked += length;
            }
            // Under six samples there is no ten-metre window, and the way counts as flat.
            if (samples.Count < 6) return 0f;
            float at;
            return Steepest(Bed(new Road { Points = samples.ToArray() }), out at);
        }

        /// <summary>
        /// A search on a grid of the given cell between two points, kept out of both settlements'
        /// grounds and off the water, with steps steeper than the limit refused.
        /// </summary>
        private static List<Vector3> Route(Vector3 from, Vector3 to, float limit, float cell, Vector3 homeA, Vector3 homeB, Vector4 keep, int maxNodes, float steepWeight)
        {
            float straight = Vector3.Distance(from, to);
            float shore = 31f;
            // The grid is anchored on the start, which is cell (0, 0); the goal is the cell
            // nearest the end point.
            int goal_x = Mathf.RoundToInt((to.x - from.x) / cell);
            int goal_z = Mathf.RoundToInt((to.z - from.z) / cell);
            // Cells whose distances to start and end add up to more than 2.2 times the straight
            // distance plus six cells are not entered; for 200 m with 8 m cells that is 488 m.
            float budget = straight * 2.2f + cell * 6f;
            var heights = new Dictionary<long, float>();
            var spent = new Dictionary<long, float>();
            var came = new Dictionary<long, long>();
            var open = new List<KeyValuePair<float, long>>();
            long start = 0L;
            long goal = ((long)goal_x << 32) | (uint)goal_z;
            spent[start] = 0f;
            HeapPush(open, new KeyValuePair<float, long>(straight, start));
            bool found = false;
            int expanded = 0;
            while (open.Count > 0 && expanded < maxNodes)
            {
                var top = HeapPop(open);
                long current = top.Value;
                // The goal is checked when popped, before the stale test.
                if (current == goal) { found = true; break; }
                int x = (int)(current >> 32), z = (int)(uint)current;
                float so_far = spent[current];
                if (top.Key > so_far + Vector3.Distance(new Vector3(from.x + x * cell, 0f, from.z + z * cell), to) + 0.01f) continue;
                expanded++;
                float here = LandHeight(heights, from, x * 2, z * 2, cell);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        int nx = x + dx, nz = z + dz;
                        long next = ((long)nx << 32) | (uint)nz;
                        var at = new Vector3(from.x + nx * cell, 0f, from.z + nz * cell);
                        if (Vector3.Distance(at, from) + Vector3.Distance(at, to) > budget) continue;
                        // Cells inside either settlement's keep circle are closed, except the goal
                        // cell.
                        if (next != goal && (Utils.DistanceXZ(at, homeA) < keep.x || Utils.DistanceXZ(at, homeB) < keep.y)) continue;
                        float there = LandHeight(heights, from, nx * 2, nz * 2, cell);
                        float mid = LandHeight(heights, from, x * 2 + dx, z * 2 + dz, cell);
                        // Cells or midpoints below the shore height are closed, except the goal
                        // cell.
                        if ((there < shore || mid < shore) && next != goal) continue;
                        float step = cell * (dx != 0 && dz != 0 ? 1.4142f : 1f);
                        // The grade is the larger rise of the two half steps per metre of half
                        // step; steps above the limit are refused, except into the goal.
                        float grade = Mathf.Max(Mathf.Abs(mid - here), Mathf.Abs(there - mid)) / (step * 0.5f);
                        if (grade > limit && next != goal) continue;
                        float over = Mathf.Max(0f, grade - PadBankGrade);
                        // Cost grows with grade squared, with the fourth power of the excess over
                        // PadBankGrade times steepWeight, with two per metre of rise, and by 0.6
                        // per metre near the shore.
                        float total = so_far + step * (1f + grade * grade * 12f + over * over * over * over * steepWeight)
                                    + Mathf.Abs(there - here) * 2f + (there < shore + 1.5f ? step * 0.6f : 0f);
                        float known;
                        if (spent.TryGetValue(next, out known) && known <= total) continue;
                        spent[next] = total;
                        came[next] = current;
                        HeapPush(open, new KeyValuePair<float, long>(total + Vector3.Distance(at, to), next));
                    }
                }
            }
            if (!found) return null;
            var way = new List<Vector3>();
            long walk = goal;
            while (true)
            {
                way.Add(new Vector3(from.x + (int)(walk >> 32) * cell, 0f, from.z + (int)(uint)walk * cell));
                if (walk == start) break;
                walk = came[walk];
            }
            way.Reverse();
            // The first and last points are replaced by the exact start and end, since the grid
            // only comes near them.
            way[0] = from;
            way[way.Count - 1] = to;
            return way;
        }

        /// <summary>
        /// A binary min-heap on the key stored in a list: a push sifts up, a pop moves the last
        /// item to the top and sifts it down. HeapPop needs a non-empty list, which the search
        /// loops check first.
        /// </summary>
        private static void HeapPush(List<KeyValuePair<float, long>> heap, KeyValuePair<float, long> item)
        {
            heap.Add(item);
            for (int i = heap.Count - 1; i > 0;)
            {
                int parent = (i - 1) / 2;
                if (heap[parent].Key <= heap[i].Key) break;
                var swap = heap[parent];
                heap[parent] = heap[i];
                heap[i] = swap;
                i = parent;
            }
        }

        private static KeyValuePair<float, long> HeapPop(List<KeyValuePair<float, long>> heap)
        {
            var top = heap[0];
            int last = heap.Count - 1;
            heap[0] = heap[last];
            heap.RemoveAt(last);
            int i = 0;
            while (true)
            {
                int left = i * 2 + 1, right = left + 1, smallest = i;
                if (left < heap.Count && heap[left].Key < heap[smallest].Key) smallest = left;
                if (right < heap.Count && heap[right].Key < heap[smallest].Key) smallest = right;
                if (smallest == i) break;
                var swap = heap[smallest];
                heap[smallest] = heap[i];
                heap[i] = swap;
                i = smallest;
            }
            return top;
        }

        private static Road RoadOf(int settlementId)
        {
            // The first road in All that ends at the settlement.
            foreach (var road in All)
                if (road.A == settlementId || road.B == settlementId) return road;
            return null;
        }

        /// <summary>A point on the settlement's road the given distance out, on the ground;
        /// without a road, a point at that distance in a direction fixed by the settlement's seed.</summary>
        public static Vector3 Along(LFCore.Settlement s, float distance)
        {
            Vector3 at;
            Road road = RoadOf(s.Id);
            if (road != null)
            {
                // The distance maps to a point index after Inset: 30.5 m gives (30.5 - 6.5) / 2 =
                // 12, the point 24 m along the road from this settlement's end.
                int i = Mathf.Clamp(Mathf.RoundToInt((distance - Inset) / Step), 0, road.Points.Length - 1);
                at = road.Points[road.A == s.Id ? i : road.Points.Length - 1 - i];
            }
            else
            {
                // Without a road the direction comes from the seed, in whole degrees, with cosine
                // for x and sine for z.
                float angle = Mathf.Abs(s.Seed) % 360 * Mathf.Deg2Rad;
                at = new Vector3(s.Pos.X + Mathf.Cos(angle) * distance, 0f, s.Pos.Z + Mathf.Sin(angle) * distance);
            }
            float ground;
            // The height is set to the ground when the zone system can give one, otherwise it
            // stays zero.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out ground)) at.y = ground;
            return at;
        }

        public static bool HasRoad(LFCore.Settlement s) => RoadOf(s.Id) != null;

        /// <summary>The bearing of the settlement's n-th street, or 0 if it has fewer.</summary>
        public static float StreetBearing(LFCore.Settlement s, int n)
        {
            EnsurePlan();
            foreach (var road in All)
            {
                if (road.A != s.Id && road.B != s.Id) continue;
                // n counts down over roads touching the settlement in the order of All.
                if (n-- == 0) return road.A == s.Id ? road.BearingA : road.BearingB;
            }
            return 0f;
        }

        /// <summary>
        /// The settlement plays no part; any road within the distance counts.
        /// </summary>
        public static bool NearRoad(LFCore.Settlement s, Vector3 p, float distance) => OnRoad(p, distance);

        public static bool OnRoad(Vector3 p, float distance)
        {
            if (!ModConfig.Roads.Value) return false;
            EnsurePlan();
            foreach (var road in All)
                if (road.Near(p, distance) && road.Distance(p) < distance) return true;
            return false;
        }

        /// <summary>Bearings at which roads cross the circle of the given radius around the settlement.</summary>
        public static List<float> Crossings(LFCore.Settlement s, float radius)
        {
            var result = new List<float>();
            if (!ModConfig.Roads.Value) return result;
            EnsurePlan();
            var centre = new Vector3(s.Pos.X, 0f, s.Pos.Z);
            foreach (var road in All)
            {
                if (!road.Near(centre, radius)) continue;
                for (int i = 1; i < road.Points.Length; i++)
                {
                    Vector3 p0 = road.Points[i - 1], p1 = road.Points[i];
                    float d0 = Utils.DistanceXZ(p0, centre), d1 = Utils.DistanceXZ(p1, centre);
                    // A segment crosses the circle when exactly one of its ends lies inside.
                    if (d0 < radius == d1 < radius) continue;
                    // The crossing is interpolated on the distances: ends at 50 and 62 m with
                    // radius 60 give t = 10 / 12. Bearings come out between -180 and 180, measured
                    // like Dir.
                    Vector3 cross = Vector3.Lerp(p0, p1, Mathf.Abs(d1 - d0) > 0.001f ? (radius - d0) / (d1 - d0) : 0.5f);
                    result.Add(Mathf.Atan2(cross.x - centre.x, cross.z - centre.z) * Mathf.Rad2Deg);
                }
            }
            return result;
        }

        /// <summary>
        /// The bed height along a road: the land averaged over a few points, allowed to depart
        /// from the land by up to three metres outside the settlement grounds, and held to at most
        /// the road grade between neighbouring points.
        /// </summary>
        static float[] Bed(Road road)
        {
            int n = road.Points.Length;
            float[] land = new float[n], bed = new float[n], range = new float[n];
            var gen = WorldGenerator.instance;
            for (int i = 0; i < n; i++)
            {
                land[i] = gen.GetHeight(road.Points[i].x, road.Points[i].z);
                // The bed may depart from the land by up to 3 m, growing from 0 at the grounds
                // edge to 3 m at 20 m outside; 10 m outside allows 1.5 m.
                range[i] = 3f * Mathf.Clamp01(OutsideGrounds(road.Points[i]) / 20f);
            }
            for (int i = 0; i < n; i++)
            {
                float mean = 0f; int count = 0;
                // The first guess is the mean of the land over up to 13 points, about 12 m either
                // way, held within the allowed departure.
                for (int j = Mathf.Max(0, i - 6); j <= Mathf.Min(n - 1, i + 6); j++)
                {
                    mean += land[j]; count++;
                }
                bed[i] = Mathf.Clamp(mean / count, land[i] - range[i], land[i] + range[i]);
            }
            float cap = MaxRoadGrade;
            // Each pass caps the step between neighbours forward, then backward, then clamps back
            // into the land band; passes repeat until nothing moves by a millimetre or 400 passes
            // are done. The land band comes last in every pass, so it always holds.
            for (int pass = 0; pass < 400; pass++)
            {
                float moved = 0f;
                for (int i = 1; i < n; i++)
                {
                    float before = bed[i];
                    bed[i] = Mathf.Clamp(bed[i], bed[i - 1] - cap, bed[i - 1] + cap);
                    moved = Mathf.Max(moved, Mathf.Abs(bed[i] - before));
                }
                for (int i = n - 2; i >= 0; i--)
                {
                    float before = bed[i];
                    bed[i] = Mathf.Clamp(bed[i], bed[i + 1] - cap, bed[i + 1] + cap);
                    moved = Mathf.Max(moved, Mathf.Abs(bed[i] - before));
                }
                for (int i = 0; i < n; i++)
                {
                    float before = bed[i];
                    bed[i] = Mathf.Clamp(bed[i], land[i] - range[i], land[i] + range[i]);
                    moved = Mathf.Max(moved, Mathf.Abs(bed[i] - before));
                }
                if (moved < 0.001f) break;
            }
            return bed;
        }

        /// <summary>Metres outside the nearest settlement's grounds; negative inside them.</summary>
        private static float OutsideGrounds(Vector3 p)
        {
            float shortest = float.MaxValue;
            foreach (var s in SimHost.Sim.State.Settlements)
            {
                if (s.Destroyed) continue;
                // With no standing settlement the result is float.MaxValue.
                shortest = Mathf.Min(shortest, Utils.DistanceXZ(p, new Vector3(s.Pos.X, 0f, s.Pos.Z)) - Grounds(s));
            }
            return shortest;
        }

        /// <summary>The radius of a settlement's grounds: its outer ring and a margin.</summary>
        private static float Grounds(LFCore.Settlement s)
        {
            int ring_len = LFCore.Defs.RingRadius.Length;
            // The ring count of the tier indexes RingRadius, held inside the array, plus 12 m;
            // cities and towns get at least 86 and 68.5 m.
            float rim = LFCore.Defs.RingRadius[Mathf.Min(LFCore.Defs.RingsByTier[(int)s.Tier], ring_len - 1)] + 12f;
            if (s.Tier >= LFCore.Tier.City) return Mathf.Max(rim, 86f);
            if (s.Tier >= LFCore.Tier.Town) return Mathf.Max(rim, 68.5f);
            return rim;
        }

        /// <summary>
        /// Queues paint for the road points near the reference once their bed is laid, narrowed
        /// to stay clear of buildings and skipped where a player has built.
        /// </summary>
        private static void PaintRoads(Vector3 reference)
        {
            // At most 60 points are queued per call.
            int budget = 60;
            for (int i = 0; i < All.Count && budget > 0; i++)
            {
                var road = All[i];
                if (!road.Near(reference, FurnishRange)) continue;
                var a = SimHost.Sim.State.GetSettlement(road.A);
                var b = SimHost.Sim.State.GetSettlement(road.B);
                if (a == null || b == null) continue;
                for (int p = 0; p < road.Points.Length && budget > 0; p++)
                {
                    var here = road.Points[p];
                    if (Utils.DistanceXZ(reference, here) > FurnishRange) continue;
                    long key = Key(here);
                    if (Painted.Contains(key) || !ZoneSystem.instance.IsZoneLoaded(here)) continue;
                    float blocked;
                    if (BlockedUntil.TryGetValue(key, out blocked) && Time.time < blocked) continue;
                    // Paint waits for laid tiles within 3.3 m, a little more than the road's half
                    // width.
                    if (!BedReady(here, 3.3f)) continue;
                    // The width narrows to stay 0.3 m off the nearest building; under 1 m, or near
                    // a player's piece, the point is blocked for 30 s.
                    float width = Mathf.Min(HalfWidth, BuildingClearance(here) - 0.3f);
                    if (width < 1f || PlayerBuilt(here, width + 1f)) { BlockedUntil[key] = Time.time + 30f; continue; }
                    BlockedUntil.Remove(key);
                    // Points within 75 m of a town or larger end are painted with the marked kind
                    // 2; point index 30 is 60 m out.
                    bool marked = a.Tier >= LFCore.Tier.Town && p * Step < 75f
                               || b.Tier >= LFCore.Tier.Town && (road.Points.Length - 1 - p) * Step < 75f;
                    Materializer.QueuePaint(here, width, marked ? 2 : 1, key);
                    Painted.Add(key);
                    _paintedPoints++;
                    budget--;
                }
            }
        }

        /// <summary>Forgets that a road point was painted, so it is painted again.</summary>
        public static void Unpaint(long key) => Painted.Remove(key);

        /// <summary>
        /// Metres between a road point and the edge of the nearest building of any settlement
        /// within 85 m.
        /// </summary>
        private static float BuildingClearance(Vector3 p)
        {
            // float.MaxValue when no building is near; negative inside a building's radius.
            float nearest = float.MaxValue;
            foreach (var s in SimHost.Sim.State.Settlements)
            {
                if (s.Destroyed) continue;
                var centre = new Vector3(s.Pos.X, 0f, s.Pos.Z);
                if (Utils.DistanceXZ(p, centre) > 85f) continue;
                foreach (var building in s.Buildings)
                {
                    // Buildings without a plot are not counted.
                    if (building.Plot < 0 || building.State == LFCore.BuildingState.Destroyed) continue;
                    LFCore.Defs.PlotTransform(s, building.Plot, out var position, out _);
                    nearest = Mathf.Min(nearest, Utils.DistanceXZ(p, new Vector3(s.Pos.X + position.X, 0f, s.Pos.Z + position.Z)) - Blueprints.Radius(building.Kind));
                }
            }
            return nearest;
        }

        /// <summary>
        /// Clears the verge along the roads near the reference and puts up lamp posts, a limited
        /// number of points per call. A point is visited again on the next two passes and then
        /// rests for 45 seconds.
        /// </summary>
        private static void Furnish(Vector3 reference)
        {
            int budget = 30;
            // Counts points in range whose turn came but which could not be done yet.
            int undone = 0;
            for (int i = 0; i < All.Count; i++)
            {
                var road = All[i];
                if (!road.Near(reference, FurnishRange)) continue;
                var a = SimHost.Sim.State.GetSettlement(road.A);
                var b = SimHost.Sim.State.GetSettlement(road.B);
                if (a == null || b == null) continue;
                for (int p = 0; p < road.Points.Length; p++)
                {
                    var here = road.Points[p];
                    if (Utils.DistanceXZ(reference, here) > FurnishRange) continue;
                    long key = Key(here);
                    // A point stamped less than 45 s ago is skipped.
                    if (Furnished.TryGetValue(key, out float done) && Time.time - done < 45f) continue;
                    if (!ZoneSystem.instance.IsZoneLoaded(here)) continue;
                    // Once the budget is spent, or while the bed, nearby ground work or the ground
                    // height stands in the way, the point is counted as undone.
                    if (budget <= 0 || !BedReady(here, 0f) || Materializer.GroundWorkNear(here, 10f)
                        || !ZoneSystem.instance.GetGroundHeight(here, out float ground)) { undone++; continue; }
                    if (PlayerBuilt(here, 7f)) continue;   // a player terrace or cabin keeps its cleared ground
                    FurnishPasses.TryGetValue(key, out int passes);
                    // The pass count is kept until Reset.
                    FurnishPasses[key] = ++passes;
                    // On the first two passes the stamp is set 44 s back, so the point is due
                    // again a second later; from the third on it rests the full 45 s.
                    Furnished[key] = Time.time - (passes < 3 ? 44f : 0f);
                    budget--;
                    // A point on ground below the floor uses a turn but is neither cleared nor
                    // lit.
                    if (ground < 30.3f) continue;
                    here.y = ground;
                    // Clear the verge the road takes, so trees and rocks never grow inside it
                    Materializer.ClearVegetation(here, 3.4f);
                    _cleared++;
                    // One lamp post every fifteen points, clear of any building.
                    if (ModConfig.RoadLamps.Value && p % LampEvery == LampEvery / 2 && !UnderBuilding(here, 1.5f))
                        PlaceLamp(road, p, here);
                }
            }
            Unfurnished = undone;
        }

        /// <summary>First prefab of the set the game has.</summary>
        private static GameObject FirstPrefab(params string[] names)
        {
            foreach (var name in names)
            {
                // Returns the first name the scene has, null when it has none.
                var prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null) return prefab;
            }
            return null;
        }

        private static GameObject PutUp(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            var instance = Object.Instantiate(prefab, pos, rot);
            var view = instance.GetComponent<ZNetView>();
            // Every piece put up here is stamped 4, the mark SweepLamps keeps.
            if (view != null && view.GetZDO() != null) view.GetZDO().Set(HashRoad, LampMake);
            // A fire put up by the road never runs out of fuel.
            var fire = instance.GetComponent<Fireplace>();
            if (fire != null)
            {
                fire.m_infiniteFuel = true;
                // The fuel is set to the fire's maximum on the ZDO as well.
                if (view != null && view.GetZDO() != null) view.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
            }
            return instance;
        }

        /// <summary>True within reach of a built pad of any settlement within a hundred metres.</summary>
        private static bool NearPad(Vector3 p, float reach)
        {
            foreach (var s in SimHost.Sim.State.Settlements)
            {
                if (s.Destroyed || Utils.DistanceXZ(p, new Vector3(s.Pos.X, 0f, s.Pos.Z)) > 100f) continue;
                foreach (var b in s.Buildings)
                {
                    float r = Blueprints.Radius(b.Kind);
                    if (r <= 0f || b.State == LFCore.BuildingState.Destroyed || float.IsNaN(b.GroundY)) continue;
                    LFCore.Vec2 q = new LFCore.Vec2(0, 0);
                    if (b.Plot >= 0) LFCore.Defs.PlotTransform(s, b.Plot, out q, out _);
                    // Reach counts from the pad edge plus 1.5 m; buildings without a ground height
                    // are not counted.
                    if (Utils.DistanceXZ(p, new Vector3(s.Pos.X + q.X, 0f, s.Pos.Z + q.Z)) < r + 1.5f + reach) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The streets of a settlement: each of its roads from the settlement end up to the edge
        /// of its grounds.
        /// </summary>
        public static List<List<Vector3>> StreetsOf(LFCore.Settlement s)
        {
            var result = new List<List<Vector3>>();
            if (!ModConfig.Roads.Value) return result;
            EnsurePlan();
            var centre = new Vector3(s.Pos.X, 0f, s.Pos.Z);
            // A street ends at the first point more than four metres beyond the grounds.
            float keep = Grounds(s) + 4f;
            foreach (var road in All)
            {
                if (road.A != s.Id && road.B != s.Id) continue;
                var street = new List<Vector3>();
                // Points are read from this settlement's end, so each street runs outward.
                int count = road.Points.Length;
                for (int i = 0; i < count; i++)
                {
                    var p = road.Points[road.A == s.Id ? i : count - 1 - i];
                    if (Utils.DistanceXZ(p, centre) > keep) break;
                    street.Add(p);
                }
                // A street needs at least two points.
                if (street.Count >= 2) result.Add(street);
            }
            return result;
        }

        /// <summary>True if a piece built by a player stands within reach of the point on the ground.</summary>
        internal static bool PlayerBuilt(Vector3 p, float reach)
        {
            // The sphere is centred on the ground where there is one.
            if (ZoneSystem.instance.GetGroundHeight(p, out float ground)) p.y = ground;
            foreach (var hit in Physics.OverlapSphere(p, reach))
            {
                var piece = hit.GetComponentInParent<Piece>();
                if (piece == null) continue;
                var view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // Pieces stamped by roads or settlements, and pieces without a creator, are not a
                // player's building.
                if (view.GetZDO().GetInt(HashRoad, 0) != 0 || view.GetZDO().GetInt(Materializer.HashSettlement, 0) != 0) continue;
                if (piece.GetCreator() == 0) continue;
                return true;
            }
            return false;
        }

        /// <summary>True if any standing settlement centre is within <paramref name="distance"/> m in the horizontal plane.</summary>
        private static bool NearSettlement(Vector3 p, float distance)
        {
            foreach (var s in SimHost.Sim.State.Settlements)
            {
                if (s.Destroyed) continue;
                if (Utils.DistanceXZ(p, new Vector3(s.Pos.X, 0f, s.Pos.Z)) < distance) return true;
            }
            return false;
        }

        /// <summary>A lamp spot on dry ground beside the road, away from settlements and buildings and not blocked.</summary>
        private static bool LampSpotFree(Vector3 pos)
        {
            // Dry ground only, at least LampClear from every settlement centre and 1.5 m clear of
            // buildings.
            if (!ZoneSystem.instance.GetGroundHeight(pos, out float ground) || ground < 30.3f) return false;
            if (NearSettlement(pos, LampClear) || UnderBuilding(pos, 1.5f)) return false;
            foreach (var road in All)
                if (road.Near(pos, 3.3f) && road.Distance(pos) < 3.1f) return false;
            // Probes 0.7 m around a point a metre above the ground.
            foreach (var hit in Physics.OverlapSphere(new Vector3(pos.x, ground + 1f, pos.z), 0.7f))
            {
                if (hit.isTrigger) continue;
                if (hit.GetComponentInParent<Heightmap>() != null) continue;   // the ground itself is not a rock
                if (hit.GetComponentInParent<Character>() != null) continue;   // a creature passing by, not a fixture
                var view = hit.GetComponentInParent<ZNetView>();
                // A solid collider without a valid net view blocks the spot.
                if (view == null || !view.IsValid()) return false;
                var go = view.gameObject;
                bool vegetation = go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null
                    || go.GetComponent<Destructible>() != null || go.GetComponent<MineRock>() != null
                    || go.GetComponent<MineRock5>() != null || go.GetComponent<Pickable>() != null;
                // Trees, logs, destructibles, rocks and pickables do not block, since the spot is
                // cleared of growth before the lamp goes up; pieces stamped by roads do not block
                // either.
                if (!vegetation && view.GetZDO().GetInt(HashRoad, 0) == 0) return false;
            }
            return true;
        }

        private static void PlaceLamp(Road road, int i, Vector3 p)
        {
            // The road direction from the neighbouring points, or from the point itself at either
            // end.
            var along = road.Points[Mathf.Min(i + 1, road.Points.Length - 1)] - road.Points[Mathf.Max(i - 1, 0)];
            along.y = 0f;
            var side = new Vector3(-along.z, 0f, along.x).normalized;
            // The lamp number along the road, i / LampEvery, picks the side: point 7 keeps the
            // side, point 22 flips it.
            if ((i / LampEvery & 1) != 0) side = -side;   // alternate sides as the road runs
            var spot = p + side * 3.6f;
            if (!LampSpotFree(spot))
            {
                side = -side;
                spot = p + side * 3.6f;
                if (!LampSpotFree(spot)) return;   // neither side has room
            }
            if (!ZoneSystem.instance.GetGroundHeight(spot, out float ground)) return;
            spot.y = ground;
            // A lamp already standing here is kept; other road pieces here are taken down.
            bool lit = false;
            // Road pieces other than lamps within four metres are collected and taken down.
            var stale = new HashSet<ZNetView>();
            foreach (var hit in Physics.OverlapSphere(spot, 4f))
            {
                var view = hit.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                int stamp = view.GetZDO().GetInt(HashRoad, 0);
                if (stamp == LampMake) lit = true;
                else if (stamp != 0) stale.Add(view);
            }
            foreach (var view in stale)
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
            }
            // A lamp already standing here ends the call, after the other road pieces are gone.
            if (lit) return;
            // A pole with a wall torch on it where both exist, otherwise a standing torch.
            var pole = FirstPrefab("wood_pole_log", "wood_pole2");
            var torch = FirstPrefab("piece_walltorch", "piece_groundtorch_wood", "piece_groundtorch");
            if (torch == null) return;   // no fire source in this build: the road goes unlit
            Materializer.ClearVegetation(spot, 1.2f);
            var facing = Quaternion.LookRotation(-side);
            // A pole carries the torch only when the wall torch is what was found; otherwise the
            // flame stands alone.
            if (pole != null && torch.name == "piece_walltorch")
            {
                // The pole base sits 0.9 m above the ground.
                PutUp(pole, spot + Vector3.up * 0.9f, facing);
                var outward = -side; outward.y = 0f; outward.Normalize();
                // The torch sits at 1.75 m, pushed out by half the pole's thickness plus 0.21 m
                // and turned to face outward.
                float torch_offset = Blueprints.HalfThickness(pole.name) + 0.21f;
                var torch_pos = spot + Vector3.up * 1.75f + outward * torch_offset;
                PutUp(torch, torch_pos, Quaternion.Euler(0f, Mathf.Atan2(-outward.z, outward.x) * Mathf.Rad2Deg, 0f));
            }
            else PutUp(torch, spot, facing);
            _lampKit = (pole != null && torch.name == "piece_walltorch" ? pole.name + " + " : "") + torch.name;
            _lamps++;
        }

        /// <summary>
        /// Takes down road pieces in the sectors around the reference that are out of place: any
        /// that is not a lamp on a road, and lamps within a settlement's paint range.
        /// </summary>
        private static void SweepLamps(Vector3 reference)
        {
            if (All.Count == 0) return;
            LampScan.Clear();
            // Scans sector objects in a small area around the reference's zone.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(reference), new SimulationDistance(1, 0, true), LampScan, null);
            foreach (var zdo in LampScan.ToArray())
            {
                int stamp = zdo.GetInt(HashRoad, 0);
                // Only pieces with a road stamp are considered.
                if (stamp == 0) continue;
                var p = zdo.GetPosition();
                bool on_road = false;
                foreach (var road in All)
                    if (road.Near(p, 6f) && road.Distance(p) < 5.5f) { on_road = true; break; }
                // Kept are lamps (stamp 4) within 5.5 m of a road's line and outside PaintRange of
                // every settlement; everything else stamped is taken down.
                if (stamp == LampMake && on_road && !NearSettlement(p, PaintRange)) continue;
                var view = ZNetScene.instance.FindInstance(zdo);
                // A loaded instance is claimed and destroyed through the scene; without one the
                // ZDO is owned by this session and destroyed directly.
                if (view != null)
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                else
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                }
                _lampsSwept++;
            }
        }

        internal static bool NearTileBorder(Vector3 p, float reach)
        {
            // True when x or z lies within reach of a line at 32 metres modulo 64: x = 95 gives
            // 63, within 1 of 64 for a reach of 2.
            float fx = Mathf.Abs(Mathf.Repeat(p.x + 32f, 64f));
            float fz = Mathf.Abs(Mathf.Repeat(p.z + 32f, 64f));
            return fx < reach || fx > 64f - reach || fz < reach || fz > 64f - reach;
        }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a; ab.y = 0f;
            Vector3 ap = p - a; ap.y = 0f;
            // Segments shorter than 0.1 m measure to their start.
            float t = ab.sqrMagnitude > 0.01f ? Mathf.Clamp01(Vector3.Dot(ap, ab) / ab.sqrMagnitude) : 0f;
            return Utils.DistanceXZ(p, a + ab * t);
        }

        /// <summary>True if the point is within a building's radius plus the margin.</summary>
        private static bool UnderBuilding(Vector3 p, float margin)
        {
            foreach (var s in SimHost.Sim.State.Settlements)
            {
                // Only settlements within 85 m are looked at, and only buildings with a plot.
                if (s.Destroyed || Utils.DistanceXZ(p, new Vector3(s.Pos.X, 0f, s.Pos.Z)) > 85f) continue;
                foreach (var building in s.Buildings)
                {
                    if (building.Plot < 0 || building.State == LFCore.BuildingState.Destroyed) continue;
                    LFCore.Defs.PlotTransform(s, building.Plot, out var position, out _);
                    if (Utils.DistanceXZ(p, new Vector3(s.Pos.X + position.X, 0f, s.Pos.Z + position.Z)) < Blueprints.Radius(building.Kind) + margin)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Paints the square at the centre of every nearby loaded settlement, at the tier's own
        /// radius, once per tier.
        /// </summary>
        private static void PaintSquares(Vector3 reference)
        {
            foreach (var s in SimHost.Sim.State.Settlements)
            {
                if (s.Destroyed) continue;
                var centre = new Vector3(s.Pos.X, 0f, s.Pos.Z);
                if (Utils.DistanceXZ(reference, centre) > PaintRange || !ZoneSystem.instance.IsZoneLoaded(centre)) continue;
                int tier = (int)s.Tier;
                int painted;
                // Each settlement is painted once per tier; the tier is recorded even when its
                // radius is zero.
                if (SquareTier.TryGetValue(s.Id, out painted) && painted == tier) continue;
                SquareTier[s.Id] = tier;
                float radius = SquareRadius[Mathf.Clamp(tier, 0, SquareRadius.Length - 1)];
                if (radius <= 0f) continue;
                // A dab at the centre, then rings every 1.8 m out to the radius, with dabs about
                // 1.8 m apart on each ring. Example: radius 6 gives rings at 1.8, 3.6 and 5.4 m
                // with 7, 13 and 19 dabs, 40 in all.
                Materializer.QueuePaint(centre, 1.6f, 2, 0L);
                for (float ring = 1.8f; ring <= radius; ring += 1.8f)
                {
                    int count = Mathf.CeilToInt(2f * Mathf.PI * ring / 1.8f);
                    for (int j = 0; j < count; j++)
                    {
                        float angle = j * 2f * Mathf.PI / count;
                        Materializer.QueuePaint(centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring, 1.6f, 2, 0L);
                    }
                }
            }
        }

        /// <summary>Wears a trail between two points of a settlement, a limited number per settlement and once per end point.</summary>
        public static bool WornTrail(int settlementId, Vector3 from, Vector3 to)
        {
            if (!ModConfig.Roads.Value) return false;
            float length = Utils.DistanceXZ(from, to);
            // Trails are 7 to 95 m long, at most TrailsPerSettlement per settlement.
            if (length < 7f || length > 95f) return false;
            int count;
            TrailCount.TryGetValue(settlementId, out count);
            if (count >= TrailsPerSettlement) return false;
            // The end point is quantised to 4 m and combined with the settlement id, so a second
            // trail to about the same end is refused: ends (12, -8) and (13, -7) both give 3, -2.
            long key = ((long)settlementId << 40) ^ ((long)Mathf.RoundToInt(to.x / 4f) << 20) ^ (uint)Mathf.RoundToInt(to.z / 4f);
            if (!TrailKeys.Add(key)) return false;
            TrailCount[settlementId] = count + 1;
            Materializer.QueueRoad(from, to, 1, 1.2f);
            return true;
        }

        /// <summary>The steepest grade over ten metres of a height profile sampled every two metres.</summary>
        private static float Steepest(float[] heights, out float at)
        {
            at = 0f;
            float steepest = 0f;
            // Windows of five samples span 10 m; at is the far end of the steepest window, i ×
            // Step metres from the start. Fewer than six samples give 0.
            for (int i = 5; i < heights.Length; i++)
            {
                float grade = Mathf.Abs(heights[i] - heights[i - 5]) / 10f;
                if (grade > steepest)
                {
                    steepest = grade;
                    at = i * Step;
                }
            }
            return steepest;
        }

        /// <summary>The steepest grade of the bed over ten metres outside the settlement grounds.</summary>
        private static float BedSteepestOutside(Road road)
        {
            if (road.Bed == null) road.Bed = Bed(road);
            float steepest = 0f;
            for (int i = 5; i < road.Points.Length; i++)
            {
                // Only windows with both ends outside the grounds count.
                if (OutsideGrounds(road.Points[i]) <= 0f || OutsideGrounds(road.Points[i - 5]) <= 0f) continue;
                steepest = Mathf.Max(steepest, Mathf.Abs(road.Bed[i] - road.Bed[i - 5]) / 10f);
            }
            return steepest;
        }

        public static string Describe()
        {
            EnsurePlan();
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine(All.Count + " roads, " + _paintedPoints + " road points painted this session (" + _bedTiles
                + " terrain tiles laid to the road beds, " + _bedVertices + " ground points moved), " + _cleared
                + " cleared of growth, lamp posts put up " + _lamps + " (" + _lampKit + "), out of place taken down "
                + _lampsSwept + ", trails worn " + TrailKeys.Count);
            foreach (var road in All)
            {
                var a = SimHost.Sim.State.GetSettlement(road.A);
                var b = SimHost.Sim.State.GetSettlement(road.B);
                if (a == null || b == null) continue;
                int under = 0;
                float[] land = new float[road.Points.Length];
                for (int i = 0; i < road.Points.Length; i++)
                {
                    var p = road.Points[i];
                    land[i] = WorldGenerator.instance.GetHeight(p.x, p.z);
                    if (land[i] < 30.3f) under++;
                }
                if (road.Bed == null) road.Bed = Bed(road);
                float land_at, bed_at;
                float land_steepest = Steepest(land, out land_at);
                float bed_steepest = Steepest(road.Bed, out bed_at);
                // Length comes from the point count, (points - 1) × 2 m; under-water points are
                // those whose land lies below 30.3 m.
                sb.AppendLine("  " + a.Name + " - " + b.Name + ": " + ((road.Points.Length - 1) * Step).ToString("0", inv)
                    + " m (straight " + LFCore.Vec2.Distance(a.Pos, b.Pos).ToString("0", inv) + " m), points under water " + under
                    + ", streets at " + road.BearingA.ToString("0", inv) + " / " + road.BearingB.ToString("0", inv)
                    + " deg, steepest 10 m: land " + (land_steepest * 100f).ToString("0", inv) + "% at " + land_at.ToString("0", inv)
                    + " m, bed " + (bed_steepest * 100f).ToString("0", inv) + "% at " + bed_at.ToString("0", inv)
                    + " m, bed outside the grounds " + (BedSteepestOutside(road) * 100f).ToString("0", inv) + "%");
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Walks every road within 100 m of a settlement with the player's capsule and reports
        /// what blocks it and where it is steep, whether the roads meet the wall's gates, and any
        /// road lamps or field fences out of place.
        /// </summary>
        public static string Check(LFCore.Settlement s)
        {
            EnsurePlan();
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            var centre = new Vector3(s.Pos.X, 0f, s.Pos.Z);
            // Uses the local player's capsule, or 0.4 m radius and 1.85 m height without one.
            CapsuleCollider body = Player.m_localPlayer != null ? Player.m_localPlayer.GetCollider() : null;
            float radius = body != null ? body.radius : 0.4f;
            float height = body != null ? body.height : 1.85f;
            int near = 0;
            foreach (var road in All)
            {
                if (!road.Near(centre, 100f)) continue;
                near++;
                var a = SimHost.Sim.State.GetSettlement(road.A);
                var b = SimHost.Sim.State.GetSettlement(road.B);
                string name = (a != null ? a.Name : "?") + " - " + (b != null ? b.Name : "?");
                var blockers = new Dictionary<string, int>();
                var details = new Dictionary<string, string>();
                float steepest = 0f, steepest_at = 0f, last = float.NaN;
                int steep = 0, walked = 0, unloaded = 0;
                for (int i = 1; i < road.Points.Length; i++)
                {
                    Vector3 p0 = road.Points[i - 1], p1 = road.Points[i];
                    // Only steps with an end within 100 m of the centre are walked; steps on
                    // unloaded zones or without ground heights are counted apart.
                    if (Utils.DistanceXZ(p0, centre) > 100f && Utils.DistanceXZ(p1, centre) > 100f) continue;
                    if (!ZoneSystem.instance.IsZoneLoaded(p0) || !ZoneSystem.instance.GetGroundHeight(p0, out float h0)
                        || !ZoneSystem.instance.GetGroundHeight(p1, out float h1)) { unloaded++; continue; }
                    walked++;
                    // The first walked step has no grade; later steps measure rise per metre over
                    // the two-metre step, and only steps outside the grounds count as steep.
                    if (!float.IsNaN(last))
                    {
                        float grade = Mathf.Abs(h1 - h0) / Step;
                        if (grade > MaxRoadGrade && OutsideGrounds(p1) > 0f && OutsideGrounds(p0) > 0f) steep++;
                        if (grade > steepest) { steepest = grade; steepest_at = Utils.DistanceXZ(p1, centre); }
                    }
                    last = h1;
                    // The capsule is lifted 0.35 m above the ground and swept from one point to
                    // the next.
                    var bottom = new Vector3(p0.x, h0 + radius + 0.35f, p0.z);
                    var top = bottom + Vector3.up * Mathf.Max(0f, height - 2f * radius);
                    var sweep = new Vector3(p1.x, h1 + radius + 0.35f, p1.z) - bottom;
                    foreach (var hit in Physics.CapsuleCastAll(bottom, top, radius, sweep.normalized, sweep.magnitude))
                    {
                        // Triggers, creatures, ground, doors and dropped items are not blockers.
                        if (hit.collider.isTrigger || hit.collider.GetComponentInParent<Character>() != null
                            || hit.collider.GetComponentInParent<Heightmap>() != null) continue;
                        var view = hit.collider.GetComponentInParent<ZNetView>();
                        string prefab = view != null ? Utils.GetPrefabName(view.gameObject) : hit.collider.name;
                        if (prefab.Contains("door") || hit.collider.GetComponentInParent<ItemDrop>() != null) continue;
                        int count;
                        blockers.TryGetValue(prefab, out count);
                        blockers[prefab] = count + 1;
                        // For the first hit of each prefab the details hold its validity, distance
                        // from the point and component type names.
                        if (count == 0 && view != null && !details.ContainsKey(prefab))
                        {
                            var parts = new HashSet<string>();
                            foreach (var part in view.gameObject.GetComponentsInChildren<Component>(true)) parts.Add(part.GetType().Name);
                            details[prefab] = "valid " + view.IsValid() + ", " + Utils.DistanceXZ(hit.point, p1).ToString("0.0", inv)
                                + " m from the line, parts " + string.Join("/", new List<string>(parts).ToArray());
                        }
                    }
                }
                var listed = new List<string>();
                foreach (var blocker in blockers)
                    listed.Add(blocker.Key + " x" + blocker.Value + (details.ContainsKey(blocker.Key) ? " [" + details[blocker.Key] + "]" : ""));
                sb.AppendLine("road " + name + ": walked " + walked + " steps within 100 m"
                    + (unloaded > 0 ? " (" + unloaded + " not loaded)" : "")
                    + ", steepest step " + (steepest * 100f).ToString("0", inv) + "% at " + steepest_at.ToString("0", inv)
                    + " m from the centre: " + (listed.Count == 0 ? "clear" : "BLOCKED by " + string.Join(", ", listed.ToArray()))
                    + (steep > 0 ? ", STEEP: " + steep + " steps over " + (MaxRoadGrade * 100f).ToString("0", inv) + "%" : ""));
            }
            if (near == 0) sb.AppendLine("no road comes within 100 m");
            foreach (var building in s.Buildings)
            {
                if (building.Kind != LFCore.BuildingKind.Palisade || building.State != LFCore.BuildingState.Complete
                    || string.IsNullOrEmpty(building.Wall)) continue;
                float ring = s.Tier >= LFCore.Tier.City ? 78f : LFCore.Defs.PalisadeRadius;
                List<float> gates = GatesOf(building.Wall);
                foreach (float crossing in Crossings(s, ring))
                {
                    float off = float.MaxValue;
                    foreach (float gate in gates)
                        off = Mathf.Min(off, Mathf.Abs(Mathf.DeltaAngle(gate, crossing)) * Mathf.Deg2Rad * ring);
                    sb.AppendLine("road crosses the wall at " + Mathf.Repeat(crossing, 360f).ToString("0.0", inv) + " deg, "
                        + off.ToString("0.0", inv) + " m from the middle of a gate" + (off > 1.5f ? ": MISALIGNED" : ""));
                }
            }
            LampScan.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), SimulationDistance.OriginalDistance, LampScan, null);
            int lamps = 0, fences = 0;
            int fence = "wood_fence".GetStableHashCode();
            foreach (var zdo in LampScan)
            {
                var p = zdo.GetPosition();
                // Any road-stamped piece within PaintRange counts as a lamp inside; fences count
                // when placed by this settlement and within 2.7 m of a road.
                if (zdo.GetInt(HashRoad, 0) != 0 && Utils.DistanceXZ(p, centre) < PaintRange) lamps++;
                if (zdo.GetPrefab() == fence && zdo.GetInt(Materializer.HashSettlement, 0) == s.Id && OnRoad(p, 2.7f)) fences++;
            }
            sb.AppendLine(lamps == 0 ? "no road lamps inside"
                : lamps + " road lamp pieces within " + PaintRange.ToString("0", inv) + " m: LAMP INSIDE");
            sb.AppendLine(fences == 0 ? "no field fence on a road" : fences + " field fence pieces on a road: FENCE ON ROAD");
            return sb.ToString().TrimEnd();
        }

        /// <summary>How far out the settlement's road climbs most steeply over ten metres of land
        /// outside the grounds; -1 without a road.</summary>
        public static float SteepestOut(LFCore.Settlement s)
        {
            EnsurePlan();
            Road road = RoadOf(s.Id);
            if (road == null) return -1f;
            int n = road.Points.Length;
            float steepest = -1f, at = -1f;
            for (int i = 5; i < n; i++)
            {
                // Points are read from this settlement's end; a window spans five points, 10 m of
                // land height.
                Vector3 p = road.Points[road.A == s.Id ? i : n - 1 - i];
                Vector3 q = road.Points[road.A == s.Id ? i - 5 : n - 1 - (i - 5)];
                // Windows with either end inside the grounds are skipped; the grounds edge itself
                // counts as outside.
                if (OutsideGrounds(p) < 0f || OutsideGrounds(q) < 0f) continue;
                float rise = Mathf.Abs(WorldGenerator.instance.GetHeight(p.x, p.z) - WorldGenerator.instance.GetHeight(q.x, q.z));
                if (rise > steepest)
                {
                    steepest = rise;
                    // The result is how far out the steepest window lies, not its rise: i = 10
                    // gives 6.5 + 7.5 × 2 = 21.5 m. Without any window outside the grounds the
                    // result is -1.
                    at = Inset + (i - 2.5f) * Step;
                }
            }
            return at;
        }

        /// <summary>Reports the grade of the ground, the land and the bed of the settlement's road around a distance out.</summary>
        public static string Slope(LFCore.Settlement s, float around)
        {
            EnsurePlan();
            var inv = CultureInfo.InvariantCulture;
            Road road = RoadOf(s.Id);
            if (road == null) return s.Name + " has no road";
            if (road.Bed == null) road.Bed = Bed(road);
            int n = road.Points.Length;
            // The distance maps to a point index as in Along; windows within 15 points either side
            // are measured.
            int middle = Mathf.Clamp(Mathf.RoundToInt((around - Inset) / Step), 0, n - 1);
            float ground_steepest = 0f, bed_steepest = 0f, land_steepest = 0f, at = 0f;
            int stretches = 0;
            bool too_steep = false;
            for (int i = Mathf.Max(5, middle - 15); i <= Mathf.Min(n - 1, middle + 15); i++)
            {
                int near = road.A == s.Id ? i : n - 1 - i;
                int far = road.A == s.Id ? i - 5 : n - 1 - (i - 5);
                Vector3 p = road.Points[near], q = road.Points[far];
                if (!ZoneSystem.instance.IsZoneLoaded(p) || !ZoneSystem.instance.IsZoneLoaded(q)
                    || !ZoneSystem.instance.GetGroundHeight(p, out float hp) || !ZoneSystem.instance.GetGroundHeight(q, out float hq)) continue;
                stretches++;
                float span = 10f;
                // Each window compares ground height now, bed and generated land over 10 m.
                float ground = Mathf.Abs(hp - hq) / span;
                float bed = Mathf.Abs(road.Bed[near] - road.Bed[far]) / span;
                float land = Mathf.Abs(WorldGenerator.instance.GetHeight(p.x, p.z) - WorldGenerator.instance.GetHeight(q.x, q.z)) / span;
                if (ground > ground_steepest)
                {
                    ground_steepest = ground;
                    at = Inset + (i - 2.5f) * Step;
                }
                bed_steepest = Mathf.Max(bed_steepest, bed);
                land_steepest = Mathf.Max(land_steepest, land);
                // Too steep means ground over MaxRoadGrade outside the grounds and not under a
                // building.
                if (ground > MaxRoadGrade && OutsideGrounds(p) > 0f && OutsideGrounds(q) > 0f && !UnderBuilding(p, 0.5f)) too_steep = true;
            }
            if (stretches == 0) return "the road around " + around.ToString("0", inv) + " m is not loaded";
            return "road of " + s.Name + " round " + around.ToString("0", inv) + " m out (" + stretches
                + " stretches of 10 m): steepest ground now " + (ground_steepest * 100f).ToString("0", inv) + "% at "
                + at.ToString("0", inv) + " m, land " + (land_steepest * 100f).ToString("0", inv) + "%, bed "
                + (bed_steepest * 100f).ToString("0", inv) + "%" + (too_steep ? ": TOO STEEP" : "");
        }

        /// <summary>The gate bearings written after the colon of a wall signature.</summary>
        public static List<float> GatesOf(string signature)
        {
            var gates = new List<float>();
            int colon = signature != null ? signature.IndexOf(':') : -1;
            if (colon < 0) return gates;
            // Parts after the first colon are split on commas; parts that do not parse as numbers
            // are skipped, so "a:10,x,190" gives 10 and 190.
            foreach (string part in signature.Substring(colon + 1).Split(','))
            {
                float bearing;
                if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out bearing)) gates.Add(bearing);
            }
            return gates;
        }
    }
}
