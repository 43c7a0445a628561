/*
 * Plans, lays out and maintains roads between settlements, plus town squares and short trails.
 * Update is the driver. Every ten seconds Plan rebuilds the road list, but only when the living
 * settlements, their factions or any war has changed. Routes come from a cache keyed by settlement
 * pair, and A* in Build runs only for pairs not yet cached. Once a second, PaintRoads, Furnish and
 * PaintSquares work near the reference position within small per-call budgets. They record handled
 * point keys, made of road index plus point index, which stay meaningful only while All is
 * unchanged; that is why Plan clears those sets whenever it rebuilds All.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Roads between settlements that are not at war. Each route is planned on a coarse
    /// grid around water and steep climbs, then smoothed. Near the player it is painted,
    /// levelled, cleared of growth and lit with a lamp post every fifteen points.
    /// Towns also get paved squares, and walkers may wear short trails.
    /// </summary>
    internal static class Roads
    {
        // One road per pair of settlements.
        public class Road { public int A, B; public Vector3[] Points; }

        /// <summary>
        /// ZDO key that tags spawned road pieces; its stored int is LampMake, and PlaceLamp treats
        /// any other nonzero value as an older piece to replace.
        /// </summary>
        public static readonly int HashRoad = "lf_road".GetStableHashCode();

        /// <summary>
        /// Step is the spacing in metres between road points, Inset is the distance trimmed from
        /// each end so points start outside the settlement centre, and PaintRange limits painting
        /// around the reference position.
        /// </summary>
        private const float Step = 2f, Inset = 9f, PaintRange = 80f;
        /// <summary>
        /// Roads currently in use, rebuilt by Plan; indexes into this list are baked into the
        /// Painted and Furnished keys.
        /// </summary>
        private static readonly List<Road> All = new List<Road>();
        // Road points already painted.
        private static readonly HashSet<long> Painted = new HashSet<long>();
        /// <summary>
        /// Settlement id to the tier whose square was last painted, so a square is repainted only
        /// when the tier changes.
        /// </summary>
        private static readonly Dictionary<int, int> SquareTier = new Dictionary<int, int>();
        /// <summary>
        /// Text built by Plan from settlements and wars; an unchanged signature skips replanning.
        /// </summary>
        private static string _signature = "";
        // Planned routes per settlement pair, kept across replans.
        private static readonly Dictionary<long, Road> Routes = new Dictionary<long, Road>();

        /// <summary>
        /// Clears every cache and zeroes both timers, so the next Update replans and paints at
        /// once; the route cache is dropped too, so every pair is searched again.
        /// </summary>
        public static void Reset() { All.Clear(); Painted.Clear(); Furnished.Clear(); _lamps = _cleared = 0; SquareTier.Clear(); TrailCount.Clear(); TrailKeys.Clear(); _signature = ""; Routes.Clear(); _nextPlan = _nextPaint = 0; _paintedPoints = 0; }

        /// <summary>
        /// Time.time values before which Update will not plan again or paint again.
        /// </summary>
        private static float _nextPlan, _nextPaint;
        /// <summary>
        /// Running count of queued road-point paints, shown by Describe.
        /// </summary>
        private static int _paintedPoints;

        public static void Update(Vector3 reference)
        {
            if (!ModConfig.Roads.Value) return;
            // Planning runs at most every 10 seconds; everything below it runs at most once a
            // second.
            if (Time.time >= _nextPlan) { _nextPlan = Time.time + 10f; Plan(); }
            if (Time.time < _nextPaint) return;
            _nextPaint = Time.time + 1f;
            PaintRoads(reference);
            Furnish(reference);
            PaintSquares(reference);
            // The three passes before this use separate budgets, so a busy road pass does not
            // starve the lamps or squares.
            Materializer.ClearPaths(reference);
        }

        private static void Plan()
        {
            // Collects the living settlements while building the signature as "id:faction," pairs,
            // then appends each warring faction pair once (a.Id < b.Id).
            var s = SimHost.Sim;
            var towns = new List<Settlement>();
            var sig = new System.Text.StringBuilder();
            foreach (var town in s.State.Settlements) if (!town.Destroyed) { towns.Add(town); sig.Append(town.Id).Append(':').Append(town.FactionId).Append(','); }
            foreach (var a in s.State.Factions) foreach (var b in s.State.Factions)
                if (a.Id < b.Id && s.AreAtWar(a.Id, b.Id)) sig.Append('w').Append(a.Id).Append('-').Append(b.Id);
            // Replanning only on a changed signature keeps Painted and Furnished intact, so
            // nothing is repainted.
            if (sig.ToString() == _signature) return; // nothing relevant changed
            _signature = sig.ToString();
            // Painted and Furnished keys include road indexes, so they must be cleared together
            // with All.
            All.Clear();
            Painted.Clear();
            Furnished.Clear();
            // Pair keys already added during this plan, so a road found from both ends is listed
            // once.
            var built = new HashSet<long>();
            foreach (var town in towns)
            {
                var others = new List<KeyValuePair<float, Settlement>>();
                foreach (var other in towns)
                {
                    // Towns of factions at war never link; a pair closer than 60 m or beyond
                    // RoadReach is skipped too.
                    if (other == town || s.AreAtWar(town.FactionId, other.FactionId)) continue;
                    float d = Vec2.Distance(town.Pos, other.Pos);
                    if (d > ModConfig.RoadReach.Value || d < 60) continue;
                    // Own faction first, then nearest.
                    others.Add(new KeyValuePair<float, Settlement>(d * (other.FactionId == town.FactionId ? 1f : 1.6f), other));
                }
                // Ascending weighted distance. With a town 100 m away in its own faction (key 100)
                // and one 80 m away in another (key 128), the own-faction town sorts first.
                others.Sort((x, y) => x.Key.CompareTo(y.Key));
                // Each town adds at most one road, to its first candidate whose route exists; up
                // to three candidates are tried when earlier routes failed.
                for (int i = 0; i < others.Count && i < 3; i++)
                {
                    var other = others[i].Value;
                    int lo = Mathf.Min(town.Id, other.Id), hi = Mathf.Max(town.Id, other.Id);
                    // Pair key: lower id in the high 32 bits, higher id in the low bits, so both
                    // ends produce the same key.
                    long key = ((long)lo << 32) | (uint)hi;
                    // Build always receives the lower id first, so a road's A is the lower id and
                    // Points[0] lies near it. A null result is cached as well, so a failed pair is
                    // not searched again until Reset.
                    if (!Routes.TryGetValue(key, out var r)) { r = Build(s.State.GetSettlement(lo), s.State.GetSettlement(hi)); Routes[key] = r; }
                    if (r == null) continue;
                    // The partner already added this exact road, so this town stops rather than
                    // trying another neighbour.
                    if (!built.Add(key)) break; // already have this one from the other end
                    All.Add(r);
                    break;
                }
            }
        }

        /// <summary>
        /// Grid spacing in metres for the search; MaxNodes caps the number of expansions, after
        /// which the search gives up.
        /// </summary>
        private const float Cell = 16f;
        private const int MaxNodes = 20000;

        // Ground height at a grid point, memoised.
        private static float LandHeight(Dictionary<long, float> heights, Vector3 origin, int x, int z)
        {
            // Cell coordinates packed as x high and z low. The uint cast keeps a negative z from
            // overwriting the x bits.
            long key = ((long)x << 32) | (uint)z;
            if (!heights.TryGetValue(key, out float h)) { h = WorldGenerator.instance.GetHeight(origin.x + x * Cell, origin.z + z * Cell); heights[key] = h; }
            return h;
        }

        // A* over the grid from one settlement to the other: no water, slopes cost extra,
        // shorelines a little too. The path is then smoothed and resampled every Step metres.
        private static Road Build(Settlement from, Settlement to)
        {
            // Grid cells are offsets from the start settlement: cell (0,0) is the start, and key 0
            // is its packed form.
            var start = new Vector3(from.Pos.X, 0, from.Pos.Z);
            var end = new Vector3(to.Pos.X, 0, to.Pos.Z);
            float straight = Vector3.Distance(start, end);
            const float shore = 31f;
            // The goal cell is the end position rounded to the nearest cell, e.g. an end 50 m east
            // lands on x = round(3.125) = 3.
            int goalX = Mathf.RoundToInt((end.x - start.x) / Cell), goalZ = Mathf.RoundToInt((end.z - start.z) / Cell);
            // Cells are kept only inside an ellipse around both settlements. For a straight
            // distance of 200 m, the distance from start plus the distance to end may total at
            // most 536 m.
            float detour = straight * 2.2f + 96f;
            var heights = new Dictionary<long, float>();
            var cost = new Dictionary<long, float>();
            var cameFrom = new Dictionary<long, long>();
            var open = new List<KeyValuePair<float, long>>();
            long startKey = 0, goalKey = ((long)goalX << 32) | (uint)goalZ;
            cost[startKey] = 0;
            // Min-heap of (cost so far + straight distance to end, cell key). The start's cost is
            // 0, so its priority is the straight distance.
            HeapPush(open, new KeyValuePair<float, long>(straight, startKey));
            bool found = false;
            int expanded = 0;
            // There is no decrease-key: a cheaper cost pushes a fresh entry, and an older entry
            // for the same cell may be popped and expanded again later.
            while (open.Count > 0 && expanded < MaxNodes)
            {
                long node = HeapPop(open).Value;
                if (node == goalKey) { found = true; break; }
                expanded++;
                // Unpacks the cell: the high 32 bits hold x, and the low 32 bits reinterpreted as
                // int hold z.
                int nx = (int)(node >> 32), nz = (int)(uint)node;
                float h = LandHeight(heights, start, nx, nz);
                float g = cost[node];
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        int x = nx + dx, z = nz + dz;
                        long next = ((long)x << 32) | (uint)z;
                        var p = new Vector3(start.x + x * Cell, 0, start.z + z * Cell);
                        if (Vector3.Distance(p, start) + Vector3.Distance(p, end) > detour) continue;
                        float nh = LandHeight(heights, start, x, z);
                        // Cells below the shore height are impassable, except the goal cell
                        // itself, so a settlement standing low can still be reached.
                        if (nh < shore && next != goalKey) continue;
                        float stepLength = Cell * (dx != 0 && dz != 0 ? 1.4142f : 1f);
                        // Step cost is 16 m straight or about 22.6 m diagonal, plus 6 per metre of
                        // height change, plus 60% extra within 1.5 m above the shore. A straight
                        // step rising 2 m far from shore costs 16 + 12 = 28.
                        float ng = g + stepLength + Mathf.Abs(nh - h) * 6f + (nh < shore + 1.5f ? stepLength * 0.6f : 0f);
                        // A neighbour is kept only when this route reaches it strictly cheaper
                        // than any route seen before.
                        if (cost.TryGetValue(next, out float old) && old <= ng) continue;
                        cost[next] = ng;
                        cameFrom[next] = node;
                        HeapPush(open, new KeyValuePair<float, long>(ng + Vector3.Distance(p, end), next));
                    }
            }
            if (!found) return null;

            var path = new List<Vector3>();
            // Walks parent links back from the goal until key 0, giving the cells end-to-start.
            for (long k = goalKey; ; k = cameFrom[k])
            {
                path.Add(new Vector3(start.x + (int)(k >> 32) * Cell, 0, start.z + (int)(uint)k * Cell));
                if (k == startKey) break;
            }
            path.Reverse();
            // Endpoints are replaced by the exact settlement positions, since the goal cell was
            // rounded.
            path[0] = start;
            path[path.Count - 1] = end;

            // Corner cutting, two passes.
            for (int pass = 0; pass < 2 && path.Count > 2; pass++)
            {
                // Each pass replaces every segment with points at 25% and 75% along it, keeping
                // the two endpoints. This doubles the point count, so 5 cells become 10 points and
                // then 20.
                var smooth = new List<Vector3> { path[0] };
                for (int i = 0; i < path.Count - 1; i++)
                {
                    smooth.Add(Vector3.Lerp(path[i], path[i + 1], 0.25f));
                    smooth.Add(Vector3.Lerp(path[i], path[i + 1], 0.75f));
                }
                smooth.Add(path[path.Count - 1]);
                path = smooth;
            }

            float length = 0;
            for (int i = 0; i < path.Count - 1; i++) length += Vector3.Distance(path[i], path[i + 1]);
            // Paths shorter than 22 m leave too little once Inset is trimmed from both ends.
            if (length < 22f) return null;

            var points = new List<Vector3>();
            // at is the distance along the path for the next point, and done is the length covered
            // by earlier segments. For a 100 m path, points fall at 9, 11 … 91 m, which is 42
            // points.
            float at = Inset, done = 0;
            for (int i = 0; i < path.Count - 1; i++)
            {
                float segment = Vector3.Distance(path[i], path[i + 1]);
                for (; at <= done + segment && at <= length - Inset; at += Step)
                    points.Add(Vector3.Lerp(path[i], path[i + 1], segment > 0 ? (at - done) / segment : 0));
                done += segment;
            }
            if (points.Count < 2) return null;
            return new Road { A = from.Id, B = to.Id, Points = points.ToArray() };
        }

        // Binary min-heap on the key.
        private static void HeapPush(List<KeyValuePair<float, long>> heap, KeyValuePair<float, long> item)
        {
            heap.Add(item);
            int i = heap.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (heap[parent].Key <= heap[i].Key) break;
                var swap = heap[parent]; heap[parent] = heap[i]; heap[i] = swap;
                i = parent;
            }
        }

        /// <summary>
        /// Callers must ensure the heap is not empty. The last item moves to the root and sifts
        /// down towards its smaller child.
        /// </summary>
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
                var swap = heap[smallest]; heap[smallest] = heap[i]; heap[i] = swap;
                i = smallest;
            }
            return top;
        }

        /// <summary>
        /// Returns the first road in All touching the settlement; a settlement on several roads
        /// gets only that one.
        /// </summary>
        private static Road RoadOf(int settlementId) { foreach (var r in All) if (r.A == settlementId || r.B == settlementId) return r; return null; }

        // A point on the settlement's road, measured from its end; without a road, a fixed bearing.
        public static Vector3 Along(Settlement s, float distance)
        {
            Vector3 p;
            var road = RoadOf(s.Id);
            if (road != null)
            {
                // Converts a distance from the centre into a point index. Distance 29 gives
                // round((29 - 9) / 2) = 10, the point 29 m along. Out-of-range distances clamp to
                // the first or last point.
                int i = Mathf.Clamp(Mathf.RoundToInt((distance - Inset) / Step), 0, road.Points.Length - 1);
                // Roads run from A to B, so for the B settlement the index is counted from the
                // other end.
                p = road.Points[road.A == s.Id ? i : road.Points.Length - 1 - i];
            }
            else
            {
                // Without a road, the bearing is |Seed| modulo 360 degrees, so the same settlement
                // always faces the same way.
                float a = (Mathf.Abs(s.Seed) % 360) * Mathf.Deg2Rad;
                p = new Vector3(s.Pos.X + Mathf.Cos(a) * distance, 0, s.Pos.Z + Mathf.Sin(a) * distance);
            }
            // Height stays 0 when the ground height cannot be read.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h)) p.y = h;
            return p;
        }

        public static bool HasRoad(Settlement s) { return RoadOf(s.Id) != null; }

        private static void PaintRoads(Vector3 reference)
        {
            // At most 60 points are queued per call, spread over all roads in list order.
            int budget = 60;
            for (int ri = 0; ri < All.Count && budget > 0; ri++)
            {
                var road = All[ri];
                var a = SimHost.Sim.State.GetSettlement(road.A);
                var b = SimHost.Sim.State.GetSettlement(road.B);
                if (a == null || b == null) continue;
                // Whole roads more than 110 m away are skipped before their points are checked one
                // by one.
                if (DistanceToRoad(reference, road) > 110f) continue;
                for (int i = 0; i < road.Points.Length && budget > 0; i++)
                {
                    var p = road.Points[i];
                    if (Utils.DistanceXZ(reference, p) > PaintRange) continue;
                    // Point key is the road index in the high bits and the point index in the low
                    // bits.
                    long key = ((long)ri << 32) | (uint)i;
                    if (Painted.Contains(key) || !ZoneSystem.instance.IsZoneLoaded(p)) continue;
                    // Marked before the building check, so points under buildings are never
                    // revisited.
                    Painted.Add(key);
                    if (UnderBuilding(a, p, 0.5f) || UnderBuilding(b, p, 0.5f)) continue;
                    // Only even points are smoothed, and only outside both settlements' rings and
                    // away from 64 m tile edges, where levelling is not queued.
                    if ((i & 1) == 0 && !Within(a, p) && !Within(b, p) && !NearTileBorder(p, 5.5f))
                        Materializer.QueueSmooth(p, 4f);
                    // The first 20 points (40 m at 2 m spacing) next to a settlement of tier 3 or
                    // higher get material 2 instead of 1.
                    bool paved = ((int)a.Tier >= 3 && i * Step < 40f) || ((int)b.Tier >= 3 && (road.Points.Length - 1 - i) * Step < 40f);
                    Materializer.QueuePaint(p, 2.3f, paved ? 2 : 1);
                    _paintedPoints++;
                    budget--;
                }
            }
        }

        /// <summary>
        /// Trails worn per settlement, and the keys of trails already worn, used by WornTrail.
        /// </summary>
        private static readonly Dictionary<int, int> TrailCount = new Dictionary<int, int>();
        private static readonly HashSet<long> TrailKeys = new HashSet<long>();
        private const int TrailsPerSettlement = 6;
        // What the last lamp post was made of.
        private static string _lampKit = "none yet";
        private static int _lamps, _cleared;
        /// <summary>
        /// Lamps go at point indexes 7, 22, 37 and so on; LampMake is the tag value PutUp writes.
        /// </summary>
        private const int LampEvery = 15;
        private const int LampMake = 2;
        private const float FurnishRange = 45f;

        // Road points already cleared of growth and checked for a lamp.
        private static readonly HashSet<long> Furnished = new HashSet<long>();

        /// <summary>
        /// Same scan as PaintRoads with a budget of 10 points, a tighter 75 m road filter and a 45
        /// m point range.
        /// </summary>
        private static void Furnish(Vector3 reference)
        {
            int budget = 10;
            for (int ri = 0; ri < All.Count && budget > 0; ri++)
            {
                var road = All[ri];
                var a = SimHost.Sim.State.GetSettlement(road.A);
                var b = SimHost.Sim.State.GetSettlement(road.B);
                if (a == null || b == null) continue;
                if (DistanceToRoad(reference, road) > 75f) continue;
                for (int i = 0; i < road.Points.Length && budget > 0; i++)
                {
                    var p = road.Points[i];
                    if (Utils.DistanceXZ(reference, p) > FurnishRange) continue;
                    long key = ((long)ri << 32) | (uint)i;
                    // A point waits, unmarked, until its area is ready and ground height is known,
                    // so it is retried on later calls.
                    if (Furnished.Contains(key) || !ZNetScene.instance.IsAreaReady(p) || !ZoneSystem.instance.GetGroundHeight(p, out float h)) continue;
                    Furnished.Add(key);
                    // Budget is spent before the height and building checks, so points that get
                    // skipped still count.
                    budget--;
                    // Ground below 30.3 or near a building is left untouched, but stays marked so
                    // it is not checked again.
                    if (h < 30.3f || UnderBuilding(a, p, 1.5f) || UnderBuilding(b, p, 1.5f)) continue;
                    p.y = h;
                    Materializer.ClearVegetation(p, 3.4f);
                    _cleared++;
                    if (ModConfig.RoadLamps.Value && i % LampEvery == 7) PlaceLamp(road, i, p);
                }
            }
        }

        /// <summary>
        /// Returns the first prefab name the scene knows, or null when none is found.
        /// </summary>
        private static GameObject FirstPrefab(params string[] names)
        {
            foreach (var name in names)
            {
                var prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null) return prefab;
            }
            return null;
        }

        // Spawns a road piece, tagged so later passes can recognise it; fires never run out.
        private static GameObject PutUp(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            var piece = UnityEngine.Object.Instantiate(prefab, pos, rot);
            var view = piece.GetComponent<ZNetView>();
            // The tag is written without forcing an update.
            if (view != null && view.GetZDO() != null) view.GetZDO().Set(HashRoad, LampMake, false);
            var fire = piece.GetComponent<Fireplace>();
            if (fire != null)
            {
                fire.m_infiniteFuel = true;
                // Fuel is also set to the maximum in the ZDO.
                if (view != null && view.GetZDO() != null) view.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
            }
            return piece;
        }

        private static void PlaceLamp(Road road, int i, Vector3 p)
        {
            // Road direction comes from the neighbouring points, clamped at the ends of the road.
            Vector3 dir = road.Points[Mathf.Min(i + 1, road.Points.Length - 1)] - road.Points[Mathf.Max(i - 1, 0)];
            dir.y = 0;
            // Perpendicular in the horizontal plane.
            Vector3 side = new Vector3(-dir.z, 0, dir.x).normalized;
            // Lamp i = 7 has i / 15 = 0 and stays on one side; i = 22 gives 1 and flips to the
            // other.
            if (((i / LampEvery) & 1) != 0) side = -side; // alternate sides of the road
            Vector3 spot = p + side * 3.6f;
            // The spot is 3.6 m off the road; ground below 30.3 or unreadable means no lamp.
            if (!ZoneSystem.instance.GetGroundHeight(spot, out float h) || h < 30.3f) return;
            spot.y = h;

            // Keep a current lamp; replace older road pieces.
            bool current = false;
            var stale = new HashSet<ZNetView>();
            // Scans 4 m around the spot. A piece tagged with the current LampMake means a lamp
            // already stands there; any other nonzero tag marks a piece for removal.
            foreach (var collider in Physics.OverlapSphere(spot, 4f))
            {
                var view = collider.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                int make = view.GetZDO().GetInt(HashRoad, 0);
                if (make == LampMake) current = true;
                else if (make != 0) stale.Add(view);
            }
            // Ownership is claimed before each stale piece is destroyed.
            foreach (var view in stale) { view.ClaimOwnership(); ZNetScene.instance.Destroy(view.gameObject); }
            if (current) return;

            var pole = FirstPrefab("wood_pole_log", "wood_pole2");
            var torch = FirstPrefab("piece_walltorch", "piece_groundtorch_wood", "piece_groundtorch");
            if (torch == null) return;
            Materializer.ClearVegetation(spot, 1.2f);
            var rot = Quaternion.LookRotation(-side);
            // The pole layout is used only with the wall torch; any other torch stands alone on
            // the ground.
            bool onPole = pole != null && torch.name == "piece_walltorch";
            if (onPole)
            {
                PutUp(pole, spot + Vector3.up * 0.9f, rot);
                // The torch sits at 1.75 m, shifted 0.18 m from the pole towards the road, facing
                // the road.
                PutUp(torch, spot + Vector3.up * 1.75f - side * 0.18f, rot);
            }
            else PutUp(torch, spot, rot);
            _lampKit = (onPole ? pole.name + " + " : "") + torch.name;
            _lamps++;
        }

        private static bool NearTileBorder(Vector3 p, float reach)
        {
            // Position within a 64 m tile offset by 32 m. For x = 30: 30 + 32 = 62, and 62 > 64 -
            // 5.5, so the point counts as near a border.
            float x = Mathf.Abs(Mathf.Repeat(p.x + 32f, 64f));
            float z = Mathf.Abs(Mathf.Repeat(p.z + 32f, 64f));
            return x < reach || x > 64f - reach || z < reach || z > 64f - reach;
        }

        // Inside the settlement's outer ring, with a margin.
        private static bool Within(Settlement s, Vector3 p)
        {
            // The ring count for the tier selects the outermost radius; 10 m is added as margin.
            return Utils.DistanceXZ(p, new Vector3(s.Pos.X, 0, s.Pos.Z)) < Defs.RingRadius[Defs.RingsByTier[(int)s.Tier] - 1] + 10f;
        }

        // Horizontal distance from p to the nearest stretch of the road.
        private static float DistanceToRoad(Vector3 p, Road road)
        {
            float best = float.MaxValue;
            for (int i = 0; i < road.Points.Length - 1; i++)
                best = Mathf.Min(best, DistanceToSegment(p, road.Points[i], road.Points[i + 1]));
            return best;
        }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            ab.y = 0;
            Vector3 ap = p - a;
            ap.y = 0;
            // Projects p onto the segment in the horizontal plane, clamped to its ends. Segments
            // shorter than 0.1 m use their start point.
            float t = ab.sqrMagnitude > 0.01f ? Mathf.Clamp01(Vector3.Dot(ap, ab) / ab.sqrMagnitude) : 0f;
            return Utils.DistanceXZ(p, a + ab * t);
        }

        private static bool UnderBuilding(Settlement s, Vector3 p, float margin)
        {
            // Points more than 85 m from the centre are taken to be clear of all buildings.
            if (Utils.DistanceXZ(p, new Vector3(s.Pos.X, 0, s.Pos.Z)) > 85f) return false;
            foreach (var b in s.Buildings)
            {
                // Buildings without a plot, or destroyed ones, do not block.
                if (b.Plot < 0 || b.State == BuildingState.Destroyed) continue;
                Defs.PlotTransform(b.Plot, s.Seed, out Vec2 offset, out _);
                if (Utils.DistanceXZ(p, new Vector3(s.Pos.X + offset.X, 0, s.Pos.Z + offset.Z)) < Blueprints.Radius(b.Kind) + margin)
                    return true;
            }
            return false;
        }

        // Paved square radius by settlement tier.
        private static readonly float[] SquareRadius = { 0f, 4.5f, 6, 7.5f, 9 };

        private static void PaintSquares(Vector3 reference)
        {
            foreach (var s in SimHost.Sim.State.Settlements)
            {
                if (s.Destroyed) continue;
                var centre = new Vector3(s.Pos.X, 0, s.Pos.Z);
                if (Utils.DistanceXZ(reference, centre) > PaintRange || !ZoneSystem.instance.IsZoneLoaded(centre)) continue;
                int tier = (int)s.Tier;
                if (SquareTier.TryGetValue(s.Id, out int paintedTier) && paintedTier == tier) continue;
                // The tier is recorded even when the radius is zero, so tier 0 is not checked
                // again.
                SquareTier[s.Id] = tier;
                float radius = SquareRadius[Mathf.Clamp(tier, 0, SquareRadius.Length - 1)];
                if (radius <= 0) continue;
                Materializer.QueuePaint(centre, 1.6f, 2);
                // Rings every 1.8 m with dabs about 1.8 m apart. For radius 6, rings at 1.8, 3.6
                // and 5.4 m get 7, 13 and 19 dabs.
                for (float r = 1.8f; r <= radius; r += 1.8f)
                {
                    int count = Mathf.CeilToInt(2f * Mathf.PI * r / 1.8f);
                    for (int k = 0; k < count; k++)
                    {
                        float angle = k * 2f * Mathf.PI / count;
                        Materializer.QueuePaint(centre + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * r, 1.6f, 2);
                    }
                }
            }
        }

        public static bool WornTrail(int settlementId, Vector3 from, Vector3 to)
        {
            if (!ModConfig.Roads.Value) return false;
            float d = Utils.DistanceXZ(from, to);
            // Trails must be 7 to 95 m long, and each settlement may wear at most six.
            if (d < 7 || d > 95) return false;
            TrailCount.TryGetValue(settlementId, out int n);
            if (n >= TrailsPerSettlement) return false;
            // Key mixes the settlement id with the destination rounded to 4 m cells, so a second
            // trail to the same spot is refused.
            long key = ((long)settlementId << 40) ^ ((long)Mathf.RoundToInt(to.x / 4f) << 20) ^ (uint)Mathf.RoundToInt(to.z / 4f);
            if (!TrailKeys.Add(key)) return false;
            TrailCount[settlementId] = n + 1;
            Materializer.QueueRoad(from, to, 1, 1.2f);
            return true;
        }

        public static string Describe()
        {
            var sb = new StringBuilder();
            // Length is reported as (points - 1) * Step, which runs from the first point to the
            // last, not from centre to centre.
            sb.AppendLine(All.Count + " roads, " + _paintedPoints + " road points painted this session, " + _cleared + " cleared of growth, lamp posts put up " + _lamps + " (" + _lampKit + "), trails worn " + TrailKeys.Count);
            foreach (var r in All)
            {
                var a = SimHost.Sim.State.GetSettlement(r.A);
                var b = SimHost.Sim.State.GetSettlement(r.B);
                if (a == null || b == null) continue;
                int under = 0;
                foreach (var p in r.Points)
                    if (WorldGenerator.instance.GetHeight(p.x, p.z) < 30.3f)
                        under++;
                sb.AppendLine("  " + a.Name + " - " + b.Name + ": " + ((r.Points.Length - 1) * Step).ToString("0", CultureInfo.InvariantCulture) + " m (straight " + Vec2.Distance(a.Pos, b.Pos).ToString("0", CultureInfo.InvariantCulture) + " m), points under water " + under);
            }
            return sb.ToString().TrimEnd();
        }
    }
}
