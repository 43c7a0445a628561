/*
 * Mirrors each nearby settlement record into the world each frame: building pads are levelled and
 * painted through queued terrain jobs, blueprint pieces are spawned a few at a time under a shared
 * per-frame budget, and villagers are matched to population on a once-a-second pass. Placed pieces
 * carry settlement and building ids in their ZDOs, and Reconcile, RemoveTagged and FindInhabitants
 * find them again by scanning sector objects around a zone. ProcessTerrain drains four job stores
 * in a fixed order: paints, one smoothing, then levelling, with full levelling always ahead of
 * level-only jobs. Jobs whose ground cannot yet be edited are put back until a 180-second deadline
 * passes.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Turns settlement records into pieces standing in the world: terrain levelling, building
    /// blueprints, villagers.
    /// </summary>
    internal static class Materializer
    {
        /// <summary>
        /// Settlements whose centre lies more than 200 units from the reference position, measured
        /// on the XZ plane, are skipped by Update.
        /// </summary>
        private const float Range = 200f;

        /// <summary>Villagers and audits are looked at once a second, not every frame.</summary>
        private static float _nextNpcPass;
        /// <summary>
        /// Counts the objects Place has instantiated; it is only read by Describe.
        /// </summary>
        private static int _placedTotal;

        /// <summary>
        /// Levelling jobs that also smooth around the pad. ProcessTerrain empties this queue before
        /// it takes anything from Flatten.
        /// </summary>
        private static readonly Queue<TerrainJob> Terrain = new Queue<TerrainJob>();
        /// <summary>
        /// Scratch list that Compilers clears and refills on every call.
        /// </summary>
        private static readonly List<Heightmap> Heightmaps = new List<Heightmap>();

        /// <summary>
        /// A building whose TerrainRev is below this value has its pad re-levelled by TryGetOrigin.
        /// Reconcile sets TerrainRev to 0 to force that.
        /// </summary>
        private const int TerrainRevision = 8;
        /// <summary>
        /// A building whose LayoutRev is below this value goes through the layout check in
        /// SyncBuildings, which may tear down its pieces so they are rebuilt.
        /// </summary>
        private const int LayoutRevision = 5;
        /// <summary>
        /// Added to a blueprint's radius for every pad levelling job, so the flat area reaches a
        /// little past the footprint.
        /// </summary>
        private const float PadMargin = 1.5f;
        /// <summary>
        /// Reconcile counts a pad as uneven when PadDeviation exceeds this height difference.
        /// </summary>
        private const float UnevenPad = 0.4f;
        /// <summary>
        /// Seconds a terrain compiler is held busy after a smoothing or levelling operation. Idle
        /// also requires this much unscaled time to have passed since the last placement.
        /// </summary>
        private const float TerrainSettle = 1.5f;

        /// <summary>
        /// Level-only jobs: neighbour re-levels, second passes on new pads and seam fixes.
        /// </summary>
        private static readonly Queue<TerrainJob> Flatten = new Queue<TerrainJob>();     // level only, no smoothing
        /// <summary>
        /// Tiles near the player that HealSeams walks, refilled on each check.
        /// </summary>
        private static readonly List<Heightmap> SeamTiles = new List<Heightmap>();
        /// <summary>
        /// Tiles found at one edge point during HealSeams, refilled for each point.
        /// </summary>
        private static readonly List<Heightmap> SeamAt = new List<Heightmap>();
        /// <summary>
        /// Key packs the rounded x and z of a seam point. The value is the time of the last
        /// attempt, so the same spot is not queued again within 90 seconds.
        /// </summary>
        private static readonly Dictionary<long, float> SeamTried = new Dictionary<long, float>();
        private static readonly Queue<TerrainJob> Paints = new Queue<TerrainJob>();      // ground paint

        /// <summary>
        /// Only true when all four job stores are empty and more than TerrainSettle seconds have
        /// passed since the last piece was placed. Because _lastPlaced starts at -10, it can be
        /// true from the first frame.
        /// </summary>
        public static bool Idle
        {
            get
            {
                // Smooths is declared below this property, which makes no difference to a static
                // field read inside a getter.
                return Terrain.Count + Flatten.Count + Paints.Count + Smooths.Count == 0
                    && Time.unscaledTime - _lastPlaced > TerrainSettle;
            }
        }
        /// <summary>
        /// A list rather than a queue, because ProcessTerrain takes jobs from the front and puts
        /// waiting jobs back at the end.
        /// </summary>
        private static readonly List<TerrainJob> Smooths = new List<TerrainJob>();    // one per frame at most: smoothing is heavy
        /// <summary>
        /// Compiler -&gt; time until which new smoothing or levelling on it waits. Entries are
        /// overwritten, and only cleared by Reset.
        /// </summary>
        private static readonly Dictionary<TerrainComp, float> TerrainBusy = new Dictionary<TerrainComp, float>();
        /// <summary>
        /// Scratch list for SavedCompilerExists.
        /// </summary>
        private static readonly List<ZDO> CompilerScan = new List<ZDO>();
        /// <summary>
        /// Keyed by heightmap instance id. A non-host waits 25 seconds after first seeing a
        /// compiler-less tile before it creates a compiler for it.
        /// </summary>
        private static readonly Dictionary<int, float> TileSeen = new Dictionary<int, float>();   // tile -> first time seen, for the wait
        /// <summary>
        /// Ensures a destroyed settlement's leftovers are swept only once per session.
        /// </summary>
        private static readonly HashSet<int> Swept = new HashSet<int>();   // settlements already cleared entirely
        /// <summary>
        /// Starts at -10 so Idle does not wait out TerrainSettle at start-up.
        /// </summary>
        private static float _lastPlaced = -10f;
        private static readonly HashSet<int> Audited = new HashSet<int>(); // settlements already checked this session
        /// <summary>
        /// Time since which a settlement's area has been continuously ready. It is removed whenever
        /// the area is not ready, which restarts the 20-second wait in Audit.
        /// </summary>
        private static readonly Dictionary<int, float> ReadySince = new Dictionary<int, float>();
        /// <summary>
        /// Time of a settlement's last villager death. SyncInhabitants spawns nobody for 120
        /// seconds after it.
        /// </summary>
        private static readonly Dictionary<int, float> LastDeath = new Dictionary<int, float>();
        /// <summary>
        /// Time before which ClearPaths skips a settlement again, set 20 seconds ahead on each
        /// clearing.
        /// </summary>
        private static readonly Dictionary<int, float> PathsCleared = new Dictionary<int, float>();
        /// <summary>
        /// HealSeams runs at most once every 6 seconds.
        /// </summary>
        private static float _nextSeamCheck;
        /// <summary>
        /// Counts seam jobs queued, not seams confirmed as mended.
        /// </summary>
        public static int SeamsHealed;
        /// <summary>
        /// Shared scratch list for Reconcile, SweepAway, RemoveTagged and FindInhabitants. The
        /// removal loops iterate a copy, because RemoveZdo is called while walking it.
        /// </summary>
        private static readonly List<ZDO> SectorObjects = new List<ZDO>();
        /// <summary>
        /// Lets each missing prefab name be warned about only once.
        /// </summary>
        private static readonly HashSet<string> MissingPrefabs = new HashSet<string>();

        /// <summary>
        /// ZDO key holding the settlement id. A value of 0 means the object is not a settlement's,
        /// which ClearVegetation relies on.
        /// </summary>
        public static readonly int HashSettlement = "lf_sid".GetStableHashCode();
        /// <summary>
        /// ZDO key holding the building id. A value of 0 means no building, so Reconcile skips such
        /// objects.
        /// </summary>
        public static readonly int HashBuilding = "lf_bid".GetStableHashCode();

        /// <summary>
        /// Reflected accessor for TerrainComp's private m_initialized flag. Compilers uses it to
        /// refuse compilers that are not set up yet.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, bool> TerrainInitialized = AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
        /// <summary>
        /// Reflected private DoOperation, invoked with a position, Vector3.zero and a
        /// TerrainOp.Settings value.
        /// </summary>
        private static readonly MethodInfo TerrainDoOperation = AccessTools.Method(typeof(TerrainComp), "DoOperation");

        /// <summary>
        /// Clears the job stores and the per-session sets and waits, and resets Roads and Company.
        /// The counters, SeamTried, PathsCleared and MissingPrefabs keep their contents.
        /// </summary>
        public static void Reset()
        {
            Terrain.Clear();
            Paints.Clear();
            Flatten.Clear();
            Smooths.Clear();
            TerrainBusy.Clear();
            TileSeen.Clear();
            Swept.Clear();
            Audited.Clear();
            ReadySince.Clear();
            LastDeath.Clear();
            Roads.Reset();
            Company.Reset();
        }

        /// <summary>
        /// Starts the 120-second spawn pause that SyncInhabitants checks for this settlement.
        /// </summary>
        public static void NoteDeath(int settlementId)
        {
            LastDeath[settlementId] = Time.time;
        }

        /// <summary>
        /// Queue sizes are printed as levelling (full plus level-only), then paints, then smooths.
        /// </summary>
        public static string Describe()
        {
            return "pieces placed this session " + _placedTotal
                + ", terrain jobs queued " + (Terrain.Count + Flatten.Count) + "+" + Paints.Count + "+" + Smooths.Count
                + ", seam spots mended " + SeamsHealed
                + ", missing prefabs [" + string.Join(",", MissingPrefabs) + "]";
        }

        /// <summary>
        /// Runs every frame. Terrain jobs are processed before buildings are synced, so pads queued
        /// during this frame's sync are worked on from the next frame.
        /// </summary>
        public static void Update()
        {
            // Does nothing without an active simulation and loaded scene and zone systems, or on a
            // dedicated server.
            if (!SimHost.Active || ZNetScene.instance == null || ZoneSystem.instance == null || Net.IsDedicated) return;

            DevProbes.Frame();
            ProcessTerrain();
            if (Net.KeepsRoads) HealSeams();

            Vector3 reference = ZNet.instance.GetReferencePosition();
            if (Net.KeepsRoads) Roads.Update(reference);
            Company.Update();

            // One budget is shared by every settlement this frame, so settlements earlier in the
            // list get first use of it.
            int budget = ModConfig.PiecesPerFrame.Value;
            // The slow pass (sweeps, audits and inhabitants) runs once per second of game time.
            bool slowPass = Time.time >= _nextNpcPass;
            if (slowPass) _nextNpcPass = Time.time + 1f;

            List<Settlement> settlements = SimHost.Sim.State.Settlements;
            for (int i = 0; i < settlements.Count; i++)
            {
                Settlement s = settlements[i];
                Vector3 centre = new Vector3(s.Pos.X, 0f, s.Pos.Z);
                // Only settlements near the reference position that Net.IsBuilder accepts are
                // touched here.
                if (Utils.DistanceXZ(reference, centre) > Range || !Net.IsBuilder(s)) continue;

                // A destroyed settlement is swept once per session, and only after its area is
                // ready, so its objects are present when the tagged ones are looked up.
                if (s.Destroyed && slowPass && ZNetScene.instance.IsAreaReady(centre) && !Swept.Contains(s.Id))
                {
                    Swept.Add(s.Id);
                    // Building id 0 makes RemoveTagged take every non-NPC object tagged with this
                    // settlement.
                    int removed = RemoveTagged(s, centre, 0);
                    // Resetting the counts keeps the record in line with the now empty world.
                    foreach (Building b in s.Buildings) b.SpawnedPieces = 0;
                    if (removed > 0) Plugin.Log.LogInfo("Cleared " + removed + " leftover objects of " + s.Name);
                }
                if (slowPass) Audit(s, centre);
                // SyncBuildings returns what is left of the budget. Once it reaches 0, the
                // remaining settlements get no pieces this frame.
                if (budget > 0) budget = SyncBuildings(s, budget);
                if (slowPass) SyncInhabitants(s, centre);
            }
        }

        /// <summary>
        /// Lets every settlement be audited again, each after a fresh 20 seconds of its area being
        /// ready.
        /// </summary>
        public static void ForgetAudit()
        {
            Audited.Clear();
            ReadySince.Clear();
        }

        /// <summary>
        /// Audits a settlement once per session, after its area has stayed ready for 20 seconds and
        /// no levelling is pending. For example, if the area becomes ready at t=100, the audit runs
        /// on the first slow pass at or after t=120.
        /// </summary>
        private static void Audit(Settlement s, Vector3 centre)
        {
            if (Audited.Contains(s.Id) || s.Destroyed) return;
            if (!ZNetScene.instance.IsAreaReady(centre))
            {
                ReadySince.Remove(s.Id);
                return;
            }
            float since;
            if (!ReadySince.TryGetValue(s.Id, out since)) ReadySince[s.Id] = since = Time.time;
            if (Time.time - since < 20f) return;
            // Pending levelling would still change the ground, so the audit is postponed without
            // being marked done.
            if (Terrain.Count + Flatten.Count > 0) return;

            Audited.Add(s.Id);
            string findings = Reconcile(s, centre, true);
            if (findings.Length > 0) Plugin.Log.LogInfo(s.Name + ": the world and the record disagree (" + findings + "); set right");
        }

        /// <summary>
        /// Counts the tagged pieces per building in the sector objects around the centre's zone and
        /// compares them with the record. With fix set it also corrects the record or the world;
        /// the return value lists what disagreed and is empty when nothing did.
        /// </summary>
        internal static string Reconcile(Settlement s, Vector3 centre, bool fix)
        {
            SectorObjects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), SimulationDistance.OriginalDistance, SectorObjects, null);

            var piecesPerBuilding = new Dictionary<int, int>();
            foreach (ZDO zdo in SectorObjects)
            {
                // Objects of other settlements and villagers are ignored. Only building pieces are
                // counted.
                if (zdo.GetInt(HashSettlement, 0) != s.Id || Npcs.IsNpcPrefab(zdo.GetPrefab())) continue;
                int buildingId = zdo.GetInt(HashBuilding, 0);
                if (buildingId == 0) continue;
                int count;
                piecesPerBuilding.TryGetValue(buildingId, out count);
                piecesPerBuilding[buildingId] = count + 1;
            }

            int missing = 0, ahead = 0, orphaned = 0;
            var known = new HashSet<int>();
            foreach (Building b in s.Buildings)
            {
                known.Add(b.Id);
                int inWorld;
                piecesPerBuilding.TryGetValue(b.Id, out inWorld);
                // More pieces than the record says, or any piece of a destroyed building, counts
                // as ahead. Fixing removes them all and zeroes the count so SyncBuildings rebuilds
                // from the first piece. Example: record 10, world 12 leads to removal and a count
                // of 0.
                if (inWorld > b.SpawnedPieces || inWorld > 0 && b.State == BuildingState.Destroyed)
                {
                    ahead++;
                    if (fix)
                    {
                        RemoveTagged(s, centre, b.Id);
                        b.SpawnedPieces = 0;
                    }
                }
                else if (inWorld == 0 && b.SpawnedPieces > 0 && b.State != BuildingState.Destroyed && b.Plot >= 0)
                {
                    // The record says pieces stand but none were found, for a live building with a
                    // plot. Fixing zeroes both the count and TerrainRev, so the pad is re-levelled
                    // before the pieces are spawned again.
                    missing++;
                    if (fix)
                    {
                        b.SpawnedPieces = 0;
                        b.TerrainRev = 0;
                    }
                }
            }

            int uneven = 0;
            // When levelling is pending, an empty list is iterated, so no pad is judged on ground
            // that is still changing.
            foreach (Building b in Terrain.Count + Flatten.Count > 0 ? new List<Building>() : s.Buildings)
            {
                // Only pads that have pieces and have been levelled at least once are checked.
                if (b.State == BuildingState.Destroyed || b.SpawnedPieces == 0 || b.TerrainRev == 0) continue;
                if (PadDeviation(s, b) > UnevenPad)
                {
                    uneven++;
                    // A TerrainRev of 0 makes the next TryGetOrigin re-level the pad at its stored
                    // GroundY.
                    if (fix) b.TerrainRev = 0;
                }
            }

            // Building ids that have tagged pieces but no matching record are orphans. Fixing
            // removes their pieces.
            foreach (int buildingId in piecesPerBuilding.Keys)
            {
                if (known.Contains(buildingId)) continue;
                orphaned++;
                if (fix) RemoveTagged(s, centre, buildingId);
            }

            var findings = new List<string>();
            if (missing > 0) findings.Add(missing + " on record but gone from the world");
            if (ahead > 0) findings.Add(ahead + " further along in the world than on record");
            if (orphaned > 0) findings.Add(orphaned + " in the world but not on record");
            if (uneven > 0) findings.Add(uneven + " standing on uneven ground");
            return string.Join(", ", findings.ToArray());
        }

        /// <summary>
        /// Spawns pieces for the settlement's buildings until the budget runs out, and returns the
        /// budget that is left.
        /// </summary>
        private static int SyncBuildings(Settlement s, int budget)
        {
            Faction faction = SimHost.Sim.State.GetFaction(s.FactionId);
            // Without a faction nothing is placed and the budget is returned unchanged.
            if (faction == null) return budget;
            BuildStyle style = Blueprints.StyleFor(faction, s.Tier);

            for (int i = 0; i < s.Buildings.Count && budget > 0; i++)
            {
                Building b = s.Buildings[i];
                // A destroyed building with nothing standing needs no work.
                if (b.State == BuildingState.Destroyed && b.SpawnedPieces == 0) continue;

                Vector3 origin;
                float yaw;
                // Fails while the building's zone is not loaded or its ground cannot be sampled.
                // The building is then simply retried on a later frame.
                if (!TryGetOrigin(s, b, out origin, out yaw)) continue;

                // Pieces of a destroyed building are removed at once, without spending budget.
                if (b.State == BuildingState.Destroyed)
                {
                    RemovePieces(s, b, origin);
                    b.SpawnedPieces = 0;
                    continue;
                }

                // Layout check: below revision 4, every kind except Camp, Farm, Palisade and
                // Watchtower counts as stale; at revision 4, only GreatHall does. Stale buildings
                // that have pieces lose them. LayoutRev is then set to the current revision either
                // way.
                if (b.LayoutRev < LayoutRevision)
                {
                    bool stale = b.LayoutRev < 4
                        ? b.Kind != BuildingKind.Camp && b.Kind != BuildingKind.Farm && b.Kind != BuildingKind.Palisade && b.Kind != BuildingKind.Watchtower
                        : b.Kind == BuildingKind.GreatHall;
                    if (stale && b.SpawnedPieces > 0)
                    {
                        RemovePieces(s, b, origin);
                        b.SpawnedPieces = 0;
                    }
                    b.LayoutRev = LayoutRevision;
                }

                // SpawnedPieces is used as an index into this list, so placement resumes where the
                // previous frame stopped.
                List<PieceSpec> pieces = Blueprints.Get(b.Kind, style, s.Biome, b.Id + s.Seed);
                BuildingDef def = Defs.Buildings[b.Kind];
                int target = pieces.Count;
                // An unfinished building gets a share of the pieces in proportion to its work.
                // Example: 40 pieces and 30 of 120 work give progress 0.25 and a target of 10. A
                // def with no work counts as done.
                if (b.State != BuildingState.Complete)
                {
                    float progress = def.Work > 0f ? Mathf.Clamp01(b.Work / def.Work) : 1f;
                    target = Mathf.FloorToInt(pieces.Count * progress);
                }

                Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
                // Each placed piece costs one unit of budget.
                while (b.SpawnedPieces < target && budget > 0)
                {
                    PieceSpec piece = pieces[b.SpawnedPieces];
                    Vector3 pos = origin + rotation * piece.Pos;
                    // Palisade pieces follow the ground, set 0.25 below it. If that ground cannot
                    // be read, the loop stops with the count unchanged, so the same piece is tried
                    // again on a later frame.
                    if (b.Kind == BuildingKind.Palisade)
                    {
                        float ground;
                        if (!ZoneSystem.instance.IsZoneLoaded(pos) || !ZoneSystem.instance.GetGroundHeight(pos, out ground)) break;
                        pos.y = ground - 0.25f;
                    }
                    Place(s, b, piece.Prefab, pos, Quaternion.Euler(0f, yaw + piece.Yaw, 0f));
                    b.SpawnedPieces++;
                    budget--;
                }
            }
            return budget;
        }

        /// <summary>
        /// Works out the building's world origin and yaw from its plot; a plot below 0 means the
        /// settlement centre with yaw 0. It also queues pad terrain work the first time, and again
        /// whenever TerrainRev is stale.
        /// </summary>
        private static bool TryGetOrigin(Settlement s, Building b, out Vector3 origin, out float yaw)
        {
            Vec2 offset = new Vec2(0f, 0f);
            yaw = 0f;
            if (b.Plot >= 0) Defs.PlotTransform(b.Plot, s.Seed, out offset, out yaw);
            origin = new Vector3(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z);
            if (!ZoneSystem.instance.IsZoneLoaded(origin)) return false;

            // A NaN GroundY means the pad has never been levelled: its height is sampled and
            // stored, and TerrainRev is marked current so the block below does not repeat the
            // work.
            if (float.IsNaN(b.GroundY))
            {
                float radius = Blueprints.Radius(b.Kind);
                float height;
                if (!PadHeight(origin, radius, out height)) return false;
                b.GroundY = height;
                b.TerrainRev = TerrainRevision;
                if (radius > 0f)
                {
                    Vector3 pad = new Vector3(origin.x, height, origin.z);
                    // The full job goes to Terrain and the level-only passes to Flatten.
                    // ProcessTerrain finishes Terrain first, so the neighbour re-levels and this
                    // pad's second pass run after every pending smoothing job.
                    EnqueueTerrain(new TerrainJob { Pos = pad, Radius = radius + PadMargin });
                    RelevelNeighbours(s, b, origin);
                    EnqueueTerrain(new TerrainJob { Pos = pad, Radius = radius + PadMargin, LevelOnly = true });
                    PaintPath(s, b, pad);
                    // A camp clears a fixed radius of 11; other kinds clear their radius plus 2.5.
                    ClearVegetation(pad, b.Kind == BuildingKind.Camp ? 11f : radius + 2.5f);
                }
            }

            // Pieces stand on the stored pad height, not on the sampled ground.
            origin.y = b.GroundY;
            // Stale pads are re-levelled at their stored GroundY. Unlike a first levelling, no
            // vegetation is cleared here.
            if (b.TerrainRev < TerrainRevision)
            {
                b.TerrainRev = TerrainRevision;
                float radius = Blueprints.Radius(b.Kind);
                if (radius > 0f)
                {
                    EnqueueTerrain(new TerrainJob { Pos = origin, Radius = radius + PadMargin });
                    RelevelNeighbours(s, b, origin);
                    EnqueueTerrain(new TerrainJob { Pos = origin, Radius = radius + PadMargin, LevelOnly = true });
                    PaintPath(s, b, origin);
                }
            }
            return true;
        }

        private static void PaintPath(Settlement s, Building b, Vector3 pad)
        {
            Vector3 from, to;
            int paint;
            float width;
            if (PathOf(s, b, pad, out from, out to, out paint, out width)) QueueRoad(from, to, paint, width);
        }

        /// <summary>
        /// For settlements within 70 units whose centre zone is loaded, clears vegetation along
        /// each building's path and in front of the doors of finished homes. Each settlement is
        /// then skipped for 20 seconds.
        /// </summary>
        public static void ClearPaths(Vector3 reference)
        {
            if (!ModConfig.Roads.Value || !SimHost.Active) return;

            foreach (Settlement s in SimHost.Sim.State.Settlements)
            {
                if (s.Destroyed) continue;
                Vector3 centre = new Vector3(s.Pos.X, 0f, s.Pos.Z);
                if (Utils.DistanceXZ(reference, centre) > 70f || !ZoneSystem.instance.IsZoneLoaded(centre)) continue;

                float until;
                if (PathsCleared.TryGetValue(s.Id, out until) && Time.time < until) continue;
                PathsCleared[s.Id] = Time.time + 20f;

                foreach (Building b in s.Buildings)
                {
                    Vector3 pad;
                    float yaw;
                    // TryGetOrigin can also queue re-levelling here when a building's TerrainRev
                    // is stale.
                    if (b.SpawnedPieces == 0 || float.IsNaN(b.GroundY) || b.State == BuildingState.Destroyed || !TryGetOrigin(s, b, out pad, out yaw)) continue;
                    pad.y = b.GroundY;

                    if (FactionMember.IsHome(b.Kind) && b.State == BuildingState.Complete)
                    {
                        Vector3 inner, outer;
                        FactionMember.DoorPoints(s, b, 0f, out inner, out outer);
                        if (ZoneSystem.instance.IsZoneLoaded(outer))
                        {
                            // Four points, at t = 0, 1/3, 2/3 and 1, run from the outer door point
                            // to the inner one. The outermost point clears a wider radius.
                            for (int i = 0; i <= 3; i++)
                                ClearVegetation(Vector3.Lerp(outer, inner, i / 3f), i == 0 ? 2.2f : 1.4f);
                        }
                    }

                    Vector3 from, to;
                    int paint;
                    float width;
                    if (!PathOf(s, b, pad, out from, out to, out paint, out width)) continue;
                    float length = Utils.DistanceXZ(from, to);
                    // Samples every 2 units from the path's start. Example: a length of 7 gives
                    // points at 0, 2, 4 and 6, so the last unit before the end is not sampled.
                    for (float t = 0f; t <= length; t += 2f)
                    {
                        Vector3 point = Vector3.Lerp(from, to, length > 0f ? t / length : 0f);
                        if (!ZoneSystem.instance.IsZoneLoaded(point)) continue;
                        float ground;
                        if (ZoneSystem.instance.GetGroundHeight(point, out ground)) point.y = ground;
                        ClearVegetation(point, 3f);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses a path for a building's pad; it fails when roads are off or the building has no
        /// plot. Main buildings, buildings with no earlier neighbour within 40 units, and those
        /// where b.Id + s.Seed is even run toward the centre. The rest link to the nearest live
        /// building with a smaller id.
        /// </summary>
        private static bool PathOf(Settlement s, Building b, Vector3 pad, out Vector3 from, out Vector3 to, out int paint, out float width)
        {
            from = to = Vector3.zero;
            paint = 1;
            width = 1f;
            if (!ModConfig.Roads.Value || b.Plot < 0) return false;

            Vector3 centre = new Vector3(s.Pos.X, pad.y, s.Pos.Z);
            bool main = b.Kind == BuildingKind.Storehouse || b.Kind == BuildingKind.Market || b.Kind == BuildingKind.GreatHall
                || b.Kind == BuildingKind.Smithy || b.Kind == BuildingKind.Longhouse || b.Kind == BuildingKind.Watchtower;

            Vector3 nearest = Vector3.zero;
            float nearestDist = float.MaxValue;
            float nearestRadius = 0f;
            foreach (Building other in s.Buildings)
            {
                // Only smaller ids are considered, so each link points to an earlier building and
                // two buildings do not both pick each other.
                if (other == b || other.Id >= b.Id || other.Plot < 0 || other.State == BuildingState.Destroyed) continue;
                Vec2 offset;
                float otherYaw;
                Defs.PlotTransform(other.Plot, s.Seed, out offset, out otherYaw);
                Vector3 otherPad = new Vector3(s.Pos.X + offset.X, pad.y, s.Pos.Z + offset.Z);
                float dist = Utils.DistanceXZ(otherPad, pad);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = otherPad;
                    nearestRadius = Blueprints.Radius(other.Kind);
                }
            }

            // With no earlier building, nearestDist stays at float.MaxValue and so takes the
            // centre branch.
            if (main || nearestDist > 40f || ((b.Id + s.Seed) & 1) == 0)
            {
                // The path starts 4 units out from the centre and ends 0.5 inside the pad's
                // radius, on the side facing the centre. It is paved from tier 3 and is 1.3 wide.
                from = centre + (pad - centre).normalized * 4f;
                to = pad + (centre - pad).normalized * (Blueprints.Radius(b.Kind) - 0.5f);
                paint = (int)s.Tier >= 3 ? 2 : 1;
                width = 1.3f;
                return true;
            }

            // Edge to edge between the two pads, in dirt 1 wide. Example: pad radius 5 and a
            // neighbour 20 away with radius 4 give a path from 4.5 out to 3.5 short of the
            // neighbour, 12 long.
            Vector3 dir = (nearest - pad).normalized;
            from = pad + dir * (Blueprints.Radius(b.Kind) - 0.5f);
            to = nearest - dir * (nearestRadius - 0.5f);
            return true;
        }

        /// <summary>
        /// The first call stamps a deadline 180 seconds ahead, and the job is kept while it lies in
        /// the future. Because the job is a struct passed by ref, the stamped copy is the one the
        /// caller puts back.
        /// </summary>
        private static bool StillWaiting(ref TerrainJob job)
        {
            if (job.GiveUpAt <= 0f) job.GiveUpAt = Time.time + 180f;
            return Time.time < job.GiveUpAt;
        }

        /// <summary>
        /// Every 6 seconds, when no levelling or smoothing is pending, walks the +x and +z edges of
        /// each heightmap tile within 140 of the player. Where a same-sized neighbour tile's height
        /// at the same point differs by 0.06 or more, it queues a small level-only job at the
        /// average height. At most 80 are queued per check.
        /// </summary>
        private static void HealSeams()
        {
            if (Time.time < _nextSeamCheck) return;
            _nextSeamCheck = Time.time + 6f;
            if (Terrain.Count + Flatten.Count + Smooths.Count > 0 || Player.m_localPlayer == null) return;

            SeamTiles.Clear();
            Heightmap.FindHeightmap(Player.m_localPlayer.transform.position, 140f, SeamTiles);
            int queued = 0;
            foreach (Heightmap tile in SeamTiles)
            {
                int width = tile.m_width;
                float half = width * tile.m_scale * 0.5f;
                Vector3 tilePos = tile.transform.position;
                for (int edge = 0; edge < 2; edge++)
                {
                    for (int j = 0; j <= width && queued < 80; j++)
                    {
                        Vector3 point = edge == 0
                            ? new Vector3(tilePos.x + half, 0f, tilePos.z - half + j * tile.m_scale)
                            : new Vector3(tilePos.x - half + j * tile.m_scale, 0f, tilePos.z + half);
                        // Edge 0 is the +x side, read at vertex (width, j); edge 1 is the +z side,
                        // read at vertex (j, width).
                        float here = tilePos.y + tile.GetHeight(edge == 0 ? width : j, edge == 0 ? j : width);

                        SeamAt.Clear();
                        Heightmap.FindHeightmap(point, 0.2f, SeamAt);
                        foreach (Heightmap neighbour in SeamAt)
                        {
                            if (neighbour == tile || neighbour.m_width != width) continue;
                            Vector3 neighbourPos = neighbour.transform.position;
                            // Turns the world point into the neighbour's vertex indices, assuming
                            // the same width and half-size. Points outside 0..width are skipped.
                            int x = Mathf.RoundToInt((point.x - neighbourPos.x + half) / neighbour.m_scale);
                            int z = Mathf.RoundToInt((point.z - neighbourPos.z + half) / neighbour.m_scale);
                            if (x < 0 || z < 0 || x > width || z > width) continue;

                            float there = neighbourPos.y + neighbour.GetHeight(x, z);
                            if (Mathf.Abs(here - there) < 0.06f) continue;

                            // Rounded x goes in the upper 32 bits and rounded z is XORed into the
                            // lower ones.
                            long key = ((long)Mathf.RoundToInt(point.x) << 32) ^ (uint)Mathf.RoundToInt(point.z);
                            float tried;
                            if (SeamTried.TryGetValue(key, out tried) && Time.time - tried < 90f) continue;
                            SeamTried[key] = Time.time;

                            float level = (here + there) * 0.5f;
                            // Averages below 29 are not levelled.
                            if (level < 29f) continue;
                            EnqueueTerrain(new TerrainJob { Pos = new Vector3(point.x, level, point.z), Radius = 1.3f, LevelOnly = true, NoPaint = true });
                            queued++;
                            // One job per edge point is enough, even if several tiles meet there.
                            break;
                        }
                    }
                }
            }
            SeamsHealed += queued;
        }

        public static void QueueSmooth(Vector3 pos, float radius)
        {
            Smooths.Add(new TerrainJob { Pos = pos, Radius = radius });
        }

        public static void QueuePaint(Vector3 pos, float radius, int paint)
        {
            Paints.Enqueue(new TerrainJob { Pos = pos, Radius = radius, Paint = paint });
        }

        /// <summary>
        /// Stamps paint at most 1.4 apart, at both ends inclusive. Example: a length of 7 gives 5
        /// steps and 6 stamps; a length of 0 still gives two stamps at the same point.
        /// </summary>
        public static void QueueRoad(Vector3 from, Vector3 to, int paint, float width)
        {
            float length = Utils.DistanceXZ(from, to);
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / 1.4f));
            for (int i = 0; i <= steps; i++)
            {
                Vector3 pos = Vector3.Lerp(from, to, (float)i / steps);
                Paints.Enqueue(new TerrainJob { Pos = pos, Radius = width, Paint = paint });
            }
        }

        /// <summary>
        /// The pad height is a weighted mean: the centre counts twice, plus up to eight probes at
        /// 0.75 of the radius, with failed probes left out. It is raised to at least 30.6. Example:
        /// a centre of 40 with eight probes of 41 gives (80 + 328) / 10 = 40.8.
        /// </summary>
        private static bool PadHeight(Vector3 origin, float radius, out float height)
        {
            height = 0f;
            float centre;
            if (!ZoneSystem.instance.GetGroundHeight(origin, out centre)) return false;

            float sum = centre * 2f;
            float weight = 2f;
            for (int i = 0; i < 8 && radius > 0f; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Vector3 probe = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * 0.75f;
                float ground;
                if (ZoneSystem.instance.GetGroundHeight(probe, out ground))
                {
                    sum += ground;
                    weight++;
                }
            }
            height = Mathf.Max(sum / weight, 30.6f);
            return true;
        }

        /// <summary>
        /// Queues a level-only pass for each existing pad whose centre lies within both radii plus
        /// 7 of the new pad. It uses each neighbour's own GroundY, so ground shared with the new
        /// pad is pulled back to that neighbour's height.
        /// </summary>
        private static void RelevelNeighbours(Settlement s, Building added, Vector3 origin)
        {
            foreach (Building b in s.Buildings)
            {
                if (b == added || float.IsNaN(b.GroundY) || b.State == BuildingState.Destroyed) continue;
                float radius = Blueprints.Radius(b.Kind);
                if (radius <= 0f) continue;

                Vec2 offset = new Vec2(0f, 0f);
                float yaw;
                if (b.Plot >= 0) Defs.PlotTransform(b.Plot, s.Seed, out offset, out yaw);
                Vector3 pad = new Vector3(s.Pos.X + offset.X, b.GroundY, s.Pos.Z + offset.Z);
                if (Utils.DistanceXZ(pad, origin) < Blueprints.Radius(added.Kind) + radius + 3f + 4f)
                    EnqueueTerrain(new TerrainJob { Pos = pad, Radius = radius + PadMargin, LevelOnly = true });
            }
        }

        /// <summary>
        /// With an unknown prefab nothing is spawned, and the name is logged once. Spawned objects
        /// get both ids written into their ZDO so later scans can find them.
        /// </summary>
        private static void Place(Settlement s, Building b, string prefabName, Vector3 pos, Quaternion rot)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                if (MissingPrefabs.Add(prefabName)) Plugin.Log.LogWarning("Blueprint prefab not found: " + prefabName);
                return;
            }
            ZNetView view = Object.Instantiate(prefab, pos, rot).GetComponent<ZNetView>();
            if (view != null && view.GetZDO() != null)
            {
                view.GetZDO().Set(HashSettlement, s.Id, false);
                view.GetZDO().Set(HashBuilding, b.Id, false);
            }
            _placedTotal++;
            // Refreshing this holds Idle false for TerrainSettle seconds after each placement.
            _lastPlaced = Time.unscaledTime;
        }

        /// <summary>
        /// The origin only picks the zone around which the sector search runs.
        /// </summary>
        private static void RemovePieces(Settlement s, Building b, Vector3 origin)
        {
            RemoveTagged(s, origin, b.Id);
        }

        /// <summary>
        /// Returns the largest absolute difference between the stored GroundY and the ground at
        /// eight points on a ring at 0.8 of the radius plus the centre (i == 8, where the angle is
        /// irrelevant at distance 0). Points that cannot be sampled are ignored. It returns 0 when
        /// there is no pad.
        /// </summary>
        internal static float PadDeviation(Settlement s, Building b)
        {
            float radius = Blueprints.Radius(b.Kind);
            if (float.IsNaN(b.GroundY) || radius <= 0f) return 0f;

            Vec2 offset = new Vec2(0f, 0f);
            float yaw;
            if (b.Plot >= 0) Defs.PlotTransform(b.Plot, s.Seed, out offset, out yaw);
            Vector3 pad = new Vector3(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z);

            float worst = 0f;
            for (int i = 0; i < 9; i++)
            {
                float angle = i * Mathf.PI / 4f;
                float dist = i == 8 ? 0f : radius * 0.8f;
                float ground;
                if (ZoneSystem.instance.GetGroundHeight(pad + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist, out ground))
                    worst = Mathf.Max(worst, Mathf.Abs(ground - b.GroundY));
            }
            return worst;
        }

        /// <summary>
        /// Unlike RemoveTagged, this also removes villagers: every ZDO carrying the settlement's id
        /// is destroyed. It returns how many were removed.
        /// </summary>
        internal static int SweepAway(Settlement s)
        {
            Vector3 centre = new Vector3(s.Pos.X, 0f, s.Pos.Z);
            SectorObjects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), SimulationDistance.OriginalDistance, SectorObjects, null);
            int removed = 0;
            foreach (ZDO zdo in SectorObjects.ToArray())
            {
                if (zdo.GetInt(HashSettlement, 0) != s.Id) continue;
                RemoveZdo(zdo);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// A buildingId of 0 takes the pieces of all buildings. Villagers are always left alone.
        /// </summary>
        private static int RemoveTagged(Settlement s, Vector3 around, int buildingId)
        {
            SectorObjects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(around), SimulationDistance.OriginalDistance, SectorObjects, null);
            int removed = 0;
            foreach (ZDO zdo in SectorObjects.ToArray())
            {
                if (zdo.GetInt(HashSettlement, 0) != s.Id || Npcs.IsNpcPrefab(zdo.GetPrefab())) continue;
                if (buildingId != 0 && zdo.GetInt(HashBuilding, 0) != buildingId) continue;
                RemoveZdo(zdo);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Views are gathered into a set first because several colliders can belong to one object,
        /// so each object is destroyed once. Pieces, characters and settlement-tagged objects are
        /// never touched.
        /// </summary>
        internal static void ClearVegetation(Vector3 pad, float radius)
        {
            var doomed = new HashSet<ZNetView>();
            foreach (Collider collider in Physics.OverlapSphere(pad, radius))
            {
                ZNetView view = collider.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                GameObject go = view.gameObject;
                if (go.GetComponent<Piece>() != null || go.GetComponent<Character>() != null || view.GetZDO().GetInt(HashSettlement, 0) != 0) continue;
                if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null || go.GetComponent<Destructible>() != null
                    || go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null || go.GetComponent<Pickable>() != null)
                    doomed.Add(view);
            }
            foreach (ZNetView view in doomed)
            {
                // Ownership is claimed before Destroy so the removal is carried out from this
                // client.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
            }
        }

        private static void EnqueueTerrain(TerrainJob job)
        {
            if (job.LevelOnly)
            {
                Flatten.Enqueue(job);
                return;
            }
            Terrain.Enqueue(job);
        }

        /// <summary>
        /// Looks for a ZDO of the tile's compiler prefab positioned inside the tile's square. If
        /// one exists, Compilers waits for it to load rather than creating a second.
        /// </summary>
        private static bool SavedCompilerExists(Heightmap hm)
        {
            if (hm.m_terrainCompilerPrefab == null) return false;
            int prefabHash = hm.m_terrainCompilerPrefab.name.GetStableHashCode();
            Vector3 tilePos = hm.transform.position;
            float half = hm.m_width * hm.m_scale * 0.5f;

            CompilerScan.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(tilePos), SimulationDistance.OriginalDistance, CompilerScan, null);
            foreach (ZDO zdo in CompilerScan)
            {
                if (zdo.GetPrefab() != prefabHash) continue;
                Vector3 pos = zdo.GetPosition();
                if (Mathf.Abs(pos.x - tilePos.x) <= half && Mathf.Abs(pos.z - tilePos.z) <= half) return true;
            }
            return false;
        }

        /// <summary>
        /// Fills the list with one owned, initialised compiler for each heightmap within the radius
        /// and returns true only when every tile has one. Any failure leaves the job waiting. It
        /// creates missing compilers once the area is ready and no saved one exists; a non-host
        /// first waits 25 seconds.
        /// </summary>
        private static bool Compilers(Vector3 pos, float radius, List<TerrainComp> compilers)
        {
            Heightmaps.Clear();
            compilers.Clear();
            Heightmap.FindHeightmap(pos, radius, Heightmaps);
            if (Heightmaps.Count == 0) return false;

            foreach (Heightmap hm in Heightmaps)
            {
                TerrainComp comp = TerrainComp.FindTerrainCompiler(hm.transform.position);
                if (comp == null)
                {
                    if (!ZNetScene.instance.IsAreaReady(hm.transform.position) || SavedCompilerExists(hm)) return false;
                    if (!Net.IsHost)
                    {
                        int tileId = hm.GetInstanceID();
                        float seen;
                        if (!TileSeen.TryGetValue(tileId, out seen))
                        {
                            TileSeen[tileId] = Time.time;
                            return false;
                        }
                        if (Time.time - seen < 25f) return false;
                    }
                    comp = hm.GetAndCreateTerrainCompiler();
                }
                // A compiler that is not initialised or not owned here makes the whole job wait,
                // so a pad is never edited on only some of its tiles.
                if (comp == null || !TerrainInitialized(comp) || !comp.IsOwner()) return false;
                compilers.Add(comp);
            }
            return true;
        }

        /// <summary>
        /// Each frame runs up to eight paints, then at most one smoothing, then up to four
        /// levelling jobs. A levelling job that has to wait ends the frame's terrain work.
        /// </summary>
        private static void ProcessTerrain()
        {
            var compilers = new List<TerrainComp>();

            // The count is taken up front, so paints put back during this loop are not retried in
            // the same frame.
            for (int left = Mathf.Min(Paints.Count, 8); left > 0; left--)
            {
                TerrainJob job = Paints.Dequeue();
                if (!Compilers(job.Pos, job.Radius + 1f, compilers))
                {
                    if (StillWaiting(ref job)) Paints.Enqueue(job);
                    continue;
                }
                Vector3 pos = job.Pos;
                float ground;
                // Paints snap to the current ground. When the ground is unreadable or below 30.2,
                // the paint is dropped rather than put back.
                if (!ZoneSystem.instance.GetGroundHeight(pos, out ground) || ground < 30.2f) continue;
                pos.y = ground;
                var settings = new TerrainOp.Settings
                {
                    m_level = false,
                    m_smooth = false,
                    m_paintCleared = true,
                    m_paintType = job.Paint == 2 ? TerrainModifier.PaintType.Paved : TerrainModifier.PaintType.Dirt,
                    m_paintRadius = job.Radius
                };
                foreach (TerrainComp comp in compilers) TerrainDoOperation.Invoke(comp, new object[] { pos, Vector3.zero, settings });
            }

            int smoothed = 0;
            // Up to six jobs are looked at to find one that can run; one smoothing per frame at
            // most.
            for (int tries = 0; tries < 6 && Smooths.Count > 0 && smoothed < 1; tries++)
            {
                TerrainJob job = Smooths[0];
                Smooths.RemoveAt(0);
                if (!Compilers(job.Pos, job.Radius + 1f, compilers))
                {
                    if (StillWaiting(ref job)) Smooths.Add(job);
                    continue;
                }
                bool busy = false;
                foreach (TerrainComp comp in compilers)
                {
                    float until;
                    if (TerrainBusy.TryGetValue(comp, out until) && Time.time < until) busy = true;
                }
                // A job blocked only by busy compilers goes to the back without touching its
                // deadline.
                if (busy)
                {
                    Smooths.Add(job);
                    continue;
                }
                Vector3 pos = job.Pos;
                float ground;
                if (!ZoneSystem.instance.GetGroundHeight(pos, out ground) || ground < 30.2f) continue;
                pos.y = ground;
                var settings = new TerrainOp.Settings
                {
                    m_level = false,
                    m_smooth = true,
                    m_smoothRadius = job.Radius,
                    m_smoothPower = 3f,
                    m_paintCleared = false
                };
                foreach (TerrainComp comp in compilers)
                {
                    TerrainDoOperation.Invoke(comp, new object[] { pos, Vector3.zero, settings });
                    TerrainBusy[comp] = Time.time + TerrainSettle;
                }
                smoothed++;
            }

            // Level-only jobs start only once the full levelling queue is empty.
            Queue<TerrainJob> queue = Terrain.Count > 0 ? Terrain : Flatten;
            for (int i = 0; i < 4 && queue.Count > 0; i++)
            {
                TerrainJob job = queue.Peek();
                // The extra 5 covers the smoothing ring, which reaches radius + 4.
                if (!Compilers(job.Pos, job.Radius + 5f, compilers))
                {
                    queue.Dequeue();
                    if (StillWaiting(ref job)) queue.Enqueue(job);
                    // A waiting job moves to the back, and levelling stops for this frame.
                    return;
                }
                foreach (TerrainComp comp in compilers)
                {
                    float until;
                    // The job stays at the head until its compilers are free. Each operation marks
                    // its compilers busy for TerrainSettle, so a second job on the same tiles
                    // waits at least 1.5 seconds.
                    if (TerrainBusy.TryGetValue(comp, out until) && Time.time < until) return;
                }
                queue.Dequeue();
                // Levels to job.Pos height, smooths out to radius + 4 unless LevelOnly, and paints
                // dirt over max(1, radius − 2) unless NoPaint.
                var settings = new TerrainOp.Settings
                {
                    m_level = true,
                    m_levelRadius = job.Radius,
                    m_square = false,
                    m_smooth = !job.LevelOnly,
                    m_smoothRadius = job.Radius + 4f,
                    m_smoothPower = 3f,
                    m_paintCleared = !job.NoPaint,
                    m_paintType = TerrainModifier.PaintType.Dirt,
                    m_paintRadius = Mathf.Max(1f, job.Radius - 2f)
                };
                foreach (TerrainComp comp in compilers)
                {
                    TerrainDoOperation.Invoke(comp, new object[] { job.Pos, Vector3.zero, settings });
                    TerrainBusy[comp] = Time.time + TerrainSettle;
                }
            }
        }

        /// <summary>
        /// Returns this settlement's villager ZDOs around the centre's zone, leaving out roles
        /// Npcs.IsTemporary reports as temporary.
        /// </summary>
        private static List<ZDO> FindInhabitants(Settlement s, Vector3 centre)
        {
            SectorObjects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), SimulationDistance.OriginalDistance, SectorObjects, null);
            var found = new List<ZDO>();
            foreach (ZDO zdo in SectorObjects)
            {
                if (zdo.GetInt(HashSettlement, 0) == s.Id && Npcs.IsNpcPrefab(zdo.GetPrefab())
                    && !Npcs.IsTemporary((NpcRole)zdo.GetInt(FactionMember.HashRole, 0)))
                    found.Add(zdo);
            }
            return found;
        }

        /// <summary>
        /// Target counts: Population 7.4, Soldiers 5 and a cap of at least 7 give 7 wanted, min(5,
        /// 6 * 2 / 3) = 4 guards, 1 chief and 2 villagers. A population of 3 with no soldiers still
        /// gets 1 guard.
        /// </summary>
        private static void SyncInhabitants(Settlement s, Vector3 centre)
        {
            if (!ZNetScene.instance.IsAreaReady(centre)) return;
            s.NpcRefs.Clear();

            int wanted = 0;
            int guardsWanted = 0;
            if (!s.Destroyed && s.Population >= 1f)
            {
                wanted = Mathf.Clamp(Mathf.RoundToInt(s.Population), 1, ModConfig.MaxVisibleNpcs.Value);
                guardsWanted = Mathf.Min(Mathf.RoundToInt(s.Soldiers), Mathf.Max(0, (wanted - 1) * 2 / 3));
                if (wanted >= 3) guardsWanted = Mathf.Max(guardsWanted, 1);
            }
            int villagersWanted = Mathf.Max(0, wanted - 1 - guardsWanted);

            int chiefs = 0, guards = 0, villagers = 0;
            foreach (ZDO zdo in FindInhabitants(s, centre))
            {
                NpcRole role = (NpcRole)zdo.GetInt(FactionMember.HashRole, 0);
                bool keep;
                // Villagers of another faction, any role other than chief, guard or villager, and
                // any beyond the targets are removed. The first ones encountered are the ones
                // kept.
                if (zdo.GetInt(FactionMember.HashFaction, 0) != s.FactionId) keep = false;
                else if (role == NpcRole.Chief && chiefs < (wanted > 0 ? 1 : 0)) keep = true;
                else if (role == NpcRole.Guard && guards < guardsWanted) keep = true;
                else keep = role == NpcRole.Villager && villagers < villagersWanted;

                if (!keep) RemoveZdo(zdo);
                else if (role == NpcRole.Chief) chiefs++;
                else if (role == NpcRole.Guard) guards++;
                else villagers++;
            }

            // A destroyed settlement, or one under 1 population, ends with all its villagers
            // removed and none spawned.
            if (wanted == 0) return;
            float died;
            if (LastDeath.TryGetValue(s.Id, out died) && Time.time - died < 120f) return;

            // At most three spawns per pass, filling chief first, then guards, then villagers. It
            // stops at the first failed spawn.
            for (int i = 0; i < 3; i++)
            {
                NpcRole role;
                if (chiefs < 1)
                {
                    role = NpcRole.Chief;
                    chiefs++;
                }
                else if (guards < guardsWanted)
                {
                    role = NpcRole.Guard;
                    guards++;
                }
                else
                {
                    if (villagers >= villagersWanted) break;
                    role = NpcRole.Villager;
                    villagers++;
                }
                if (!SpawnNpc(s, centre, role)) break;
            }
        }

        /// <summary>
        /// Spawns at a random angle, 3–5 units from the centre for a chief and 4–8 for others, 0.3
        /// above the ground. If the prefab lacks FactionMember or a ZDO, the object is destroyed
        /// and false is returned.
        /// </summary>
        private static bool SpawnNpc(Settlement s, Vector3 centre, NpcRole role)
        {
            GameObject prefab = Npcs.PrefabFor(SimHost.Sim.State.GetFaction(s.FactionId));
            if (prefab == null) return false;

            float angle = Random.Range(0f, Mathf.PI * 2f);
            float dist = role == NpcRole.Chief ? Random.Range(3f, 5f) : Random.Range(4f, 8f);
            Vector3 pos = centre + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
            float ground;
            if (!ZoneSystem.instance.GetGroundHeight(pos, out ground)) return false;
            pos.y = ground + 0.3f;

            GameObject go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            FactionMember member = go.GetComponent<FactionMember>();
            ZNetView view = go.GetComponent<ZNetView>();
            if (member == null || view == null || view.GetZDO() == null)
            {
                Object.Destroy(go);
                return false;
            }
            member.Setup(s.FactionId, s.Id, role, Random.Range(1, int.MaxValue));
            return true;
        }

        /// <summary>
        /// A loaded object is destroyed through the scene after claiming ownership. Otherwise the
        /// ZDO itself is taken over by this session and destroyed.
        /// </summary>
        private static void RemoveZdo(ZDO zdo)
        {
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view != null)
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// A value type: changes such as StillWaiting's deadline only persist in the copy that is
        /// put back into a queue.
        /// </summary>
        private struct TerrainJob
        {
            /// <summary>
            /// Levelling uses this y as the target height. Paint and smoothing jobs replace y with
            /// the sampled ground.
            /// </summary>
            public Vector3 Pos;
            public float Radius;
            /// <summary>When this job stops waiting for its ground to become editable and is dropped.</summary>
            public float GiveUpAt;
            /// <summary>True for levelling only, false for levelling and smoothing around it.</summary>
            public bool LevelOnly;
            public int Paint;            // 1 dirt, 2 paved
            /// <summary>
            /// Set by HealSeams so seam levelling leaves the ground paint as it is.
            /// </summary>
            public bool NoPaint;
        }
    }
}
