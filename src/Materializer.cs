/*
 * Turns each simulated settlement within range of the reference position into world objects,
 * driven by Update every frame. Buildings are laid out a budgeted number of pieces at a time, and
 * each pad gets a height fitted to the land and its neighbours, then is queued as terrain jobs. A
 * once-a-second pass audits the world against the record, spots ruins, furnishes envoy posts and
 * keeps the inhabitants in line. Four terrain queues are drained a few jobs per frame by
 * ProcessTerrain, each job waiting until every tile it touches has an owned, settled compiler.
 * Spawned objects carry settlement and building ids in their ZDOs, which is how counting,
 * reconciling and removal find them again.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LivingFactions
{
    /// <summary>
    /// Makes the settlements of a host's world exist as real Valheim objects: pads flattened into
    /// the hillside, pieces built from the blueprints, and living NPCs of the owning faction for the
    /// settlement. Works within range of the reference position. Spawns are tagged with ZDO ints so
    /// they can be found again after a restart.
    /// </summary>
    internal static class Materializer
    {
        /// <summary>
        /// ZDO int keys that every placed piece and NPC carries. GetInt returns 0 for an untagged
        /// object, so CountPieces ignores a building tag of 0 and RemoveTagged treats 0 as "every
        /// building".
        /// </summary>
        public static readonly int HashSettlement = StringExtensionMethods.GetStableHashCode("lf_sid");
        public static readonly int HashBuilding = StringExtensionMethods.GetStableHashCode("lf_bid");

        /// <summary>How far from the reference position settlements are made real.</summary>
        private const float Range = 200f;

        /// <summary>
        /// Time of the next once-a-second pass in Update that sweeps, audits, checks wrecks, shapes
        /// banks, furnishes envoy posts and syncs inhabitants.
        /// </summary>
        private static float _nextNpcPass;
        private static int _placedTotal;
        /// <summary>
        /// Starts at -10 so that Idle can already be true before anything has been placed in this
        /// session.
        /// </summary>
        private static float _lastPlaced = -10f;

        /// <summary>
        /// Allowed difference between neighbouring pad floors per metre of gap between their edges.
        /// FitHeight adds PadFitTolerance on top of it.
        /// </summary>
        private const float PadGrade = 0.35f;
        /// <summary>
        /// Base slack between pad floors in FitHeight. It is also how far palisade pieces are sunk
        /// into the ground, and the "already level" threshold for street spots in EaseStreets.
        /// </summary>
        private const float PadFitTolerance = 0.25f;
        /// <summary>
        /// Pads whose edge gap, after the 3 m allowance in FitHeight, is more than 14 m apart do
        /// not constrain each other's height.
        /// </summary>
        private const float PadFitReach = 14f;
        /// <summary>
        /// Buildings whose stored revision is below one of these redo that step. FitRevision
        /// triggers a refit of the height, TerrainRevision a relevel of the pad, and LayoutRevision
        /// a rebuild when the layout is stale. Raising a value makes every older building redo the
        /// step once.
        /// </summary>
        private const int FitRevision = 9;
        private const int TerrainRevision = 9;
        private const int LayoutRevision = 14;
        /// <summary>
        /// Extra radius levelled around a blueprint's radius. It is also the 1.5 m sampling step
        /// along paths and streets, and the 1.5 seconds of quiet that Idle requires after the last
        /// placement.
        /// </summary>
        private const float PadMargin = 1.5f;
        /// <summary>
        /// How far a path ramp's grade may sit from the natural land before ProcessTerrain refuses
        /// it. Grades queued without a drift use 4 m instead.
        /// </summary>
        private const float RampDrift = 6f;
        /// <summary>
        /// Largest distance between a pad floor and the natural land. PadHeight and FitHeight both
        /// clamp to it.
        /// </summary>
        private const float MaxPadDrift = 2.5f;
        /// <summary>
        /// Radius used for the war camp pad, which is the centre campfire of a settlement with a
        /// campaign id.
        /// </summary>
        private const float WarCampRadius = 8.5f;
        /// <summary>
        /// A pad whose ground strays more than 0.4 m from its floor counts as uneven in Reconcile.
        /// The same 0.4 m is the match distance for yard pieces in OpenFences and part of the yard
        /// clearance in YardInTheWay.
        /// </summary>
        private const float UnevenPad = 0.4f;
        private const float FootprintKeep = 0.5f;

        /// <summary>
        /// One-shot switch: it lets the next pad job past the 4 m off-land check in ProcessPads. It
        /// is cleared as soon as any pad job gets past that check.
        /// </summary>
        public static bool AllowDeepDig;
        /// <summary>
        /// When above 0, Settling treats a compiler as busy for this many seconds after its last
        /// work. Otherwise it uses the frame count and the tile's rebuild flag.
        /// </summary>
        public static float FixedSettle;

        /// <summary>
        /// Counters reported by Describe. _gradeLog only caps the per-grade log line at 40 entries.
        /// </summary>
        private static int _gradeLog;
        private static int _gradesDone;
        private static int _gradesRefused;
        private static int _ramps;
        private static int _rampsSkipped;
        private static int _gradeDrops;
        private static int _pathsFlat;
        private static int _pathsUnloaded;
        private static int _pathsSteep;

        // Terrain jobs waiting on their tile's compiler to wake up.
        private static readonly Queue<TerrainJob> Terrain = new();
        /// <summary>
        /// Scratch list filled by Compilers on every call. Callers must not hold on to it across
        /// calls.
        /// </summary>
        private static readonly List<Heightmap> Heightmaps = new();

        /// <summary>When settlers were destroyed, so replacements are not stamped back right away.</summary>
        private static readonly Dictionary<int, float> LastDeath = new();

        /// <summary>
        /// Prefab names already warned about, so each missing prefab is logged only once.
        /// </summary>
        private static readonly HashSet<string> MissingPrefabs = new();

        /// <summary>
        /// HealSeams runs at most every 0.3 s.
        /// </summary>
        private static float _nextSeamCheck;

        /// <summary>Spots where two tiles' vertices were left at different heights and were mended.</summary>
        public static int SeamsHealed;
        /// <summary>
        /// When false, seam vertices within 1.3 m of a cell the player worked are left as they are.
        /// </summary>
        internal static bool SeamsOnPlayerWork;

        /// <summary>Where this session left ground work, so only seams there are mended.</summary>
        private const float WorkCell = 8f;
        /// <summary>
        /// Both sets hold 8 m cells, keyed by floor(x/8) in the upper 32 bits XOR floor(z/8) as
        /// uint. For example, the point (17, 5) falls in cell (2, 0).
        /// </summary>
        private static readonly HashSet<long> ModWorked = new();
        private static readonly HashSet<long> PlayerWorked = new();
        private static readonly List<SeamVertex> SeamAddresses = new(4);

        /// <summary>
        /// Paint-only jobs: each entry is one brush stroke. QueueRoad adds one every 1.4 m or less
        /// along a path.
        /// </summary>
        private static readonly Queue<TerrainJob> Paints = new();

        /// <summary>Level-only ground work, kept apart from the full grades.</summary>
        private static readonly Queue<TerrainJob> Flatten = new();
        /// <summary>
        /// Grade, blend and smooth jobs. A List rather than a queue because ProcessTerrain takes
        /// the front and puts deferred jobs back at the end, and GroundWorkNear scans it.
        /// </summary>
        private static readonly List<TerrainJob> Smooths = new();

        /// <summary>When each compiler was last worked, in frames and in seconds: it is left alone
        /// while it settles.</summary>
        private static readonly Dictionary<TerrainComp, float> TerrainBusy = new();
        private static readonly Dictionary<TerrainComp, float> TerrainBusyAt = new();

        /// <summary>
        /// Private members of the game's TerrainComp, reached by reflection: the tile heightmap,
        /// the initialised flag, and the operation, paint and save methods, which are invoked by
        /// name.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> TerrainHeightmap =
            AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<TerrainComp, bool> TerrainInitialized =
            AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
        private static readonly MethodInfo TerrainDoOperation = AccessTools.Method(typeof(TerrainComp), "DoOperation");
        /// <summary>
        /// Paints call this method on each compiler directly, while grades and levels go through
        /// DoOperation.
        /// </summary>
        private static readonly MethodInfo TerrainPaintBrush = AccessTools.Method(typeof(TerrainComp), "InternalDoOperation");
        private static readonly MethodInfo TerrainSave = AccessTools.Method(typeof(TerrainComp), "Save");

        /// <summary>When a client first saw a tile without a compiler: it only creates one after a
        /// while, in case the host's is still on its way.</summary>
        private static readonly Dictionary<int, float> TileSeen = new();

        /// <summary>Compilers found for the job being worked, reused across jobs.</summary>
        private static readonly List<TerrainComp> JobCompilers = new();

        /// <summary>
        /// Scratch lists for ZDO scans. SectorObjects is shared by several methods, each clearing
        /// it before filling, and the loops that remove objects iterate a copy of it.
        /// </summary>
        private static readonly List<ZDO> CompilerScan = new();
        /// <summary>
        /// Compilers painted during one ProcessPaints call, so each is saved only once at the end.
        /// </summary>
        private static readonly HashSet<TerrainComp> PaintedCompilers = new();
        private static readonly List<ZDO> SectorObjects = new();

        /// <summary>
        /// Per-settlement bookkeeping. Swept marks destroyed settlements already cleared. Audited
        /// and ReadySince drive the one-time audit. WrecksChecked and PadsLooked hold the next
        /// check times.
        /// </summary>
        private static readonly HashSet<int> Swept = new();
        private static readonly HashSet<int> Audited = new();
        private static readonly Dictionary<int, float> ReadySince = new();
        private static readonly Dictionary<int, float> WrecksChecked = new();
        /// <summary>
        /// PeakPieces and PadRetries are keyed by settlement id in the upper 32 bits and building
        /// id in the lower 32 bits.
        /// </summary>
        private static readonly Dictionary<long, int> PeakPieces = new();
        private static readonly Dictionary<int, float> PadsLooked = new();
        private static readonly Dictionary<long, int> PadRetries = new();

        /// <summary>When each settlement's paths and yards are next cleared.</summary>
        private static readonly Dictionary<int, float> PathsCleared = new();
        /// <summary>
        /// Keys of log lines already written. Positive keys (id*100000 + building) mark "no ramp"
        /// notes, and negative keys minus one mark steep-path summaries.
        /// </summary>
        private static readonly HashSet<int> RampNotes = new();
        /// <summary>
        /// Settlements whose streets EaseStreets has finished. They are not eased again until
        /// Reset.
        /// </summary>
        private static readonly HashSet<int> StreetsEased = new();
        /// <summary>
        /// Prefab hash compared against ZDO prefabs to pick out the farms' field fences.
        /// </summary>
        private static readonly int FencePrefab = StringExtensionMethods.GetStableHashCode("wood_fence");

        /// <summary>
        /// Scratch state for one HealSeams run: tiles near the player, the tiles at one point, the
        /// vertices already tried, the compilers changed and needing a save, and each tile's
        /// compiler. A null compiler is cached too.
        /// </summary>
        private static readonly List<Heightmap> SeamTiles = new();
        private static readonly List<Heightmap> SeamAt = new();
        private static readonly HashSet<long> SeamVertices = new();
        private static readonly HashSet<TerrainComp> SeamChanges = new();
        private static readonly Dictionary<Heightmap, TerrainComp> SeamCompilers = new();

        /// <summary>How many jobs are still to run: those not yet waiting, and those waiting on a
        /// loaded zone.</summary>
        private static int Pending(IEnumerable<TerrainJob> jobs) =>
            jobs.Count(c => c.GiveUpAt <= 0f || ZoneSystem.instance.IsZoneLoaded(c.Pos));

        /// <summary>Nothing is waiting to be done and nothing has been placed lately.</summary>
        public static bool Idle => Roads.Unfurnished == 0
                                  && Time.unscaledTime - _lastPlaced > PadMargin
                                  && Pending(Terrain) + Pending(Flatten) + Pending(Paints) + Pending(Smooths) == 0;

        /// <summary>Forget everything per-world when the world closes.</summary>
        public static void Reset()
        {
            // Queued terrain work is dropped without running, and the Roads, Company and EnvoyPost
            // state is reset along with it.
            Terrain.Clear();
            Paints.Clear();
            Flatten.Clear();
            Smooths.Clear();
            RampNotes.Clear();
            StreetsEased.Clear();
            TerrainBusy.Clear();
            TerrainBusyAt.Clear();
            ModWorked.Clear();
            PlayerWorked.Clear();
            TileSeen.Clear();
            Swept.Clear();
            Audited.Clear();
            ReadySince.Clear();
            PeakPieces.Clear();
            WrecksChecked.Clear();
            LastDeath.Clear();
            Roads.Reset();
            Company.Reset();
            EnvoyPost.Reset();
            PadsLooked.Clear();
            PadRetries.Clear();
        }

        /// <summary>A settler died: hold off replacing it for a while.</summary>
        public static void NoteDeath(int settlementId)
        {
            // SyncInhabitants spawns nobody for this settlement for 120 s after this time,
            // although it still removes extras.
            LastDeath[settlementId] = Time.time;
        }

        /// <summary>What is still outstanding, for the troubleshooting text.</summary>
        public static string Describe()
        {
            // The Terrain and Flatten counts are shown as one sum; paints and smooths follow after
            // "+".
            string text = "pieces placed this session " + _placedTotal + ", terrain jobs queued "
                          + (Terrain.Count + Flatten.Count) + "+" + Paints.Count + "+" + Smooths.Count
                          + ", seam spots mended " + SeamsHealed + ", road stretches waiting "
                          + Roads.Unfurnished + " (bed tiles waiting " + Roads.BedTilesWaiting
                          + "), missing prefabs [" + string.Join(",", MissingPrefabs) + "]";
            return text + "\nramps: paths with a ramp " + _ramps + ", paths steep " + _pathsSteep
                   + ", paths left flat " + _pathsFlat + ", paths not loaded yet " + _pathsUnloaded
                   + ", ramps not fitting " + _rampsSkipped + "; grades done " + _gradesDone
                   + ", refused " + _gradesRefused + ", dropped after waiting " + _gradeDrops;
        }

        /// <summary>
        /// Called every frame. It first runs the terrain queues and seam healing, then visits each
        /// nearby settlement this peer builds for. There it places pieces within the per-frame
        /// budget and keeps pads level every frame. The once-a-second work is clearing destroyed
        /// settlements, auditing, checking wrecks, shaping banks, envoy posts and inhabitants.
        /// </summary>
        public static void Update()
        {
            // Nothing runs on a dedicated server or before the game's scene and zone systems
            // exist.
            if (!SimHost.Active || ZNetScene.instance == null || ZoneSystem.instance == null || Net.IsDedicated)
            {
                return;
            }

            DevProbes.Frame();
            // Terrain jobs queued by TryGetOrigin later in this frame are first looked at in the
            // next frame.
            ProcessTerrain();

            // The joins between the tiles of worked ground.
            if (Net.KeepsRoads)
            {
                HealSeams();
            }

            Vector3 reference = ZNet.instance.GetReferencePosition();
            if (Net.KeepsRoads)
            {
                Roads.Update(reference);
            }

            Company.Update();

            // One budget is shared by all settlements in list order, so earlier settlements can
            // use it all up in a frame.
            int budget = ModConfig.PiecesPerFrame.Value;
            // True at most once per second; every per-second step below is gated on this flag.
            bool npcPass = Time.time >= _nextNpcPass;
            if (npcPass)
            {
                _nextNpcPass = Time.time + 1f;
            }

            List<Settlement> settlements = SimHost.Sim.State.Settlements;
            for (int i = 0; i < settlements.Count; i++)
            {
                Settlement s = settlements[i];
                Vector3 centre = new(s.Pos.X, 0f, s.Pos.Z);
                // Only settlements whose centre lies within 200 m (on the XZ plane) of the
                // reference position are handled.
                if (Utils.DistanceXZ(reference, centre) > Range)
                {
                    continue;
                }

                // Settlements this peer is not the builder for are skipped entirely, so only one
                // peer places their objects.
                if (!Net.IsBuilder(s))
                {
                    continue;
                }

                // a destroyed settlement: remove what was built for it once its area is loaded
                if (s.Destroyed && npcPass && ZNetScene.instance.IsAreaReady(centre) && !Swept.Contains(s.Id))
                {
                    // Marked before removing, so each destroyed settlement is swept only once.
                    // SpawnedPieces is zeroed so the record matches the now empty ground.
                    Swept.Add(s.Id);
                    int removed = RemoveTagged(s, centre, 0);
                    foreach (Building b in s.Buildings)
                    {
                        b.SpawnedPieces = 0;
                    }

                    if (removed > 0)
                    {
                        Plugin.Log.LogInfo("Cleared " + removed + " leftover objects of " + s.Name);
                    }
                }

                if (npcPass)
                {
                    // Audit first, because CheckWrecks only looks at settlements already audited.
                    Audit(s, centre);
                }

                if (npcPass)
                {
                    CheckWrecks(s, centre);
                }

                if (budget > 0)
                {
                    // SyncBuildings returns whatever budget it did not spend.
                    budget = SyncBuildings(s, budget);
                }

                if (!s.Destroyed)
                {
                    // Runs every frame, but SettlePads throttles itself to once every 30 s per
                    // settlement.
                    SettlePads(s);
                }

                if (npcPass && !s.Destroyed)
                {
                    if (ModConfig.Roads.Value)
                    {
                        Roads.ShapePadBanks(s, reference);
                    }
                    Faction faction = SimHost.Sim.State.GetFaction(s.FactionId);
                    if (faction != null)
                    {
                        EnvoyPost.Furnish(s, faction);
                    }
                }

                if (npcPass)
                {
                    // Inhabitants are synced for destroyed settlements as well; with no one shown,
                    // they are all removed.
                    SyncInhabitants(s, centre);
                }
            }
        }

        /// <summary>Look at every settlement's pieces again.</summary>
        public static void ForgetAudit()
        {
            Audited.Clear();
            ReadySince.Clear();
            PeakPieces.Clear();
            WrecksChecked.Clear();
        }

        /// <summary>Once a settlement's area has been loaded for a while and no pads are waiting,
        /// checks the world against the record once and sets it right.</summary>
        private static void Audit(Settlement s, Vector3 centre)
        {
            // A settlement is reconciled once, until ForgetAudit or Reset clears Audited.
            if (Audited.Contains(s.Id) || s.Destroyed)
            {
                return;
            }

            // The area has to have been in view for a moment first.
            if (!ZNetScene.instance.IsAreaReady(centre))
            {
                // Leaving the loaded area restarts the 20 s clock.
                ReadySince.Remove(s.Id);
                return;
            }

            if (!ReadySince.TryGetValue(s.Id, out float at))
            {
                ReadySince[s.Id] = at = Time.time;
            }

            // The area must have stayed ready for 20 s before the world is compared with the
            // record.
            if (Time.time - at < 20f)
            {
                return;
            }

            // Pads still queued for levelling are not final, so the audit waits for the next pass.
            if (Terrain.Count + Flatten.Count > 0)
            {
                return;
            }

            // Marked before reconciling, so a reconcile that finds nothing is not repeated.
            Audited.Add(s.Id);
            string mismatch = Reconcile(s, centre, true);
            if (mismatch.Length > 0)
            {
                Plugin.Log.LogInfo(s.Name + ": the world and the record disagree (" + mismatch + "); set right");
            }
        }

        /// <summary>Counts the standing pieces of each complete building every few seconds. A building
        /// that once stood with six or more pieces and has fewer than half of its most left is reported
        /// as a ruin.</summary>
        private static void CheckWrecks(Settlement s, Vector3 centre)
        {
            // Only audited settlements are checked, so pieces reset by the audit are not mistaken
            // for a collapse.
            if (s.Destroyed || !Audited.Contains(s.Id) || !ZNetScene.instance.IsAreaReady(centre))
            {
                return;
            }

            if (WrecksChecked.TryGetValue(s.Id, out float next) && Time.time < next)
            {
                return;
            }
            // Each settlement is counted at most every 6 s.
            WrecksChecked[s.Id] = Time.time + 6f;

            Dictionary<int, int> standing = CountPieces(s, centre);
            foreach (Building b in s.Buildings)
            {
                // Farms, the centre campfire and unplotted buildings other than the palisade
                // are never treated as ruins.
                if (b.State != BuildingState.Complete || b.Kind == BuildingKind.Campfire ||
                    b.Kind == BuildingKind.Farm || (b.Plot < 0 && b.Kind != BuildingKind.Palisade))
                {
                    continue;
                }

                // Settlement id in the upper 32 bits and building id in the lower 32 bits.
                long key = ((long)s.Id << 32) | (uint)b.Id;
                standing.TryGetValue(b.Id, out int now);
                PeakPieces.TryGetValue(key, out int peak);
                // A record below the stored peak means the building was taken down and is being
                // put up again, so the peak starts over.
                if (b.SpawnedPieces < peak)
                {
                    peak = 0;
                }

                // For example, with a peak of 10, 4 standing pieces make 8 < 10 and the building
                // becomes a ruin, while 5 standing make 10 and it does not. Buildings of an older
                // layout are never reported.
                PeakPieces[key] = peak = Mathf.Max(peak, now);
                if (peak >= 6 && b.LayoutRev >= LayoutRevision && now * 2 < peak)
                {
                    // The peak is dropped so the same building is not reported twice.
                    PeakPieces.Remove(key);
                    Plugin.Log.LogInfo(s.Name + ": " + b.Kind + " #" + b.Id + " has " + now + " of " + peak
                                       + " pieces left; a ruin now");
                    Net.BuildingWrecked(s, b.Id);
                }
            }
        }

        /// <summary>Counts this settlement's pieces per building id, leaving its people out.</summary>
        private static Dictionary<int, int> CountPieces(Settlement s, Vector3 centre)
        {
            SectorObjects.Clear();
            // Scans the sectors around the centre's zone out to the original simulation distance,
            // so pieces beyond that are not counted.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), SimulationDistance.OriginalDistance,
                SectorObjects);
            var counts = new Dictionary<int, int>();
            foreach (ZDO zdo in SectorObjects)
            {
                if (zdo.GetInt(HashSettlement, 0) != s.Id || Npcs.IsNpcPrefab(zdo.GetPrefab()))
                {
                    continue;
                }

                // Pieces tagged with building 0 are left out of the counts.
                int building = zdo.GetInt(HashBuilding, 0);
                if (building != 0)
                {
                    counts.TryGetValue(building, out int count);
                    counts[building] = count + 1;
                }
            }

            return counts;
        }

        /// <summary>Compares the world with the record: pieces gone, pieces beyond the record, pieces
        /// of buildings not on record, pads on uneven ground and pads off the land. With fix, each is
        /// reset so the next sync builds it again.</summary>
        internal static string Reconcile(Settlement s, Vector3 centre, bool fix)
        {
            // With fix, every mismatch is made right by clearing pieces and resetting the record
            // fields, so the next SyncBuildings or TryGetOrigin redoes that part.
            Dictionary<int, int> counts = CountPieces(s, centre);
            int gone = 0;
            int ahead = 0;
            int unknown = 0;
            var known = new HashSet<int> { EnvoyPost.BuildingId };
            foreach (Building b in s.Buildings)
            {
                known.Add(b.Id);
                counts.TryGetValue(b.Id, out int standing);
                // "Ahead" means more pieces stand than were spawned, or any piece of a destroyed
                // building still stands. The fix removes all of that building's pieces and
                // restarts it from the first piece.
                if (standing > b.SpawnedPieces || standing > 0 && b.State == BuildingState.Destroyed)
                {
                    ahead++;
                    if (fix)
                    {
                        RemoveTagged(s, centre, b.Id);
                        b.SpawnedPieces = 0;
                    }
                }
                else if (standing == 0 && b.SpawnedPieces > 0 && b.State != BuildingState.Destroyed && b.Plot >= 0)
                {
                    gone++;
                    if (fix)
                    {
                        b.SpawnedPieces = 0;
                        b.TerrainRev = 0;
                    }
                }
            }

            int offLand = 0;
            foreach (Building b in s.Buildings)
            {
                float radius = Blueprints.Radius(b.Kind);
                if (b.State == BuildingState.Destroyed || float.IsNaN(b.GroundY) || radius <= 0f)
                {
                    continue;
                }

                Vec2 offset = new(0f, 0f);
                if (b.Plot >= 0)
                {
                    Defs.PlotTransform(s, b.Plot, out offset, out _);
                }

                Vector3 origin = new(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z);
                // The negated comparison also counts a NaN difference as off the land. Pads more
                // than 3 m from the natural height are flagged.
                if (!(Mathf.Abs(b.GroundY - NaturalHeight(origin, radius)) <= 3f))
                {
                    offLand++;
                    if (fix)
                    {
                        if (b.SpawnedPieces > 0)
                        {
                            RemoveTagged(s, centre, b.Id);
                        }
                        b.SpawnedPieces = 0;
                        // A NaN GroundY makes TryGetOrigin compute and fit a fresh pad height the
                        // next time it is asked.
                        b.GroundY = float.NaN;
                        b.TerrainRev = 0;
                    }
                }
            }

            int uneven = 0;
            // Unevenness is judged only when no pad jobs are queued, since a queued level would
            // change the ground anyway.
            if (Terrain.Count + Flatten.Count == 0)
            {
                foreach (Building b in s.Buildings)
                {
                    // Only built, already levelled pads are judged, and each at most once every 30
                    // sim days, counted from RelevelDay.
                    if (b.State != BuildingState.Destroyed && b.SpawnedPieces != 0 && b.TerrainRev != 0 &&
                        SimHost.Sim.State.Day - b.RelevelDay >= 30d && PadDeviation(s, b) > UnevenPad)
                    {
                        uneven++;
                        if (fix)
                        {
                            // TerrainRev 0 makes TryGetOrigin queue a relevel at the unchanged
                            // floor height; the pieces are left standing.
                            b.TerrainRev = 0;
                            b.RelevelDay = SimHost.Sim.State.Day;
                        }
                    }
                }
            }

            // Pieces whose building id is not in the record are removed.
            foreach (int id in counts.Keys)
            {
                if (!known.Contains(id))
                {
                    unknown++;
                    if (fix)
                    {
                        RemoveTagged(s, centre, id);
                    }
                }
            }

            var parts = new List<string>();
            if (gone > 0)
            {
                parts.Add(gone + " on record but gone from the world");
            }
            if (ahead > 0)
            {
                parts.Add(ahead + " further along in the world than on record");
            }
            if (unknown > 0)
            {
                parts.Add(unknown + " in the world but not on record");
            }
            if (uneven > 0)
            {
                parts.Add(uneven + " standing on uneven ground");
            }
            if (offLand > 0)
            {
                parts.Add(offLand + " in a pit or on a mound, off the land");
            }

            return string.Join(", ", parts.ToArray());
        }

        /// <summary>Places the next pieces of the settlement's buildings, up to the budget, and takes
        /// down those of ruins and of buildings whose layout has changed.</summary>
        private static int SyncBuildings(Settlement s, int budget)
        {
            // Without a faction there is no style to build in, so the whole budget is handed back.
            Faction faction = SimHost.Sim.State.GetFaction(s.FactionId);
            if (faction == null)
            {
                return budget;
            }

            BuildStyle style = Blueprints.StyleFor(faction, s.Tier);
            // Old pad heights are refitted before any piece is placed, so no piece goes up at a
            // height that is about to change.
            RefitHeights(s);
            for (int i = 0; i < s.Buildings.Count && budget > 0; i++)
            {
                Building b = s.Buildings[i];
                // Destroyed buildings with nothing standing cost nothing and are skipped.
                if (b.State == BuildingState.Destroyed && b.SpawnedPieces == 0)
                {
                    continue;
                }

                // False while the zone is unloaded or no ground height exists yet; the building is
                // tried again next frame.
                if (!TryGetOrigin(s, b, out Vector3 origin, out float yaw))
                {
                    continue;
                }

                if (b.State == BuildingState.Destroyed)
                {
                    // The pieces of a destroyed building are taken down in one go, without
                    // spending budget.
                    RemovePieces(s, b, origin);
                    b.SpawnedPieces = 0;
                    continue;
                }

                // Decides whether the standing pieces were laid under an older layout and must be
                // rebuilt. The revision is stamped either way, so each check runs only once per
                // building.
                if (b.LayoutRev < LayoutRevision)
                {
                    bool goblinOrRoot = style.Id == "goblin" || style.Id == "root";
                    // Below revision 4, every kind except None, Farm, Palisade and Watchtower is
                    // stale. From 4 upward only the listed kinds are stale, each below its own
                    // revision.
                    bool stale = b.LayoutRev < 4
                        ? b.Kind != BuildingKind.Campfire && b.Kind != BuildingKind.Farm &&
                          b.Kind != BuildingKind.Palisade && b.Kind != BuildingKind.Watchtower
                        : b.LayoutRev < 5 && b.Kind == BuildingKind.GreatHall
                          || b.LayoutRev < 7 && goblinOrRoot && Blueprints.RoundRadius(b.Kind) > 0f
                          || b.LayoutRev < 8 && b.Kind == BuildingKind.Farm;
                    // The last clause catches plotted non-farm buildings in the "raven", "wolf"
                    // and "stag" styles at any revision below LayoutRevision.
                    stale = stale
                            || b.LayoutRev < 11 && !(b.Plot < 0 && b.Kind != BuildingKind.Campfire)
                            || b.LayoutRev < 12 && (b.Kind == BuildingKind.Campfire && s.CampaignId != 0 ||
                                                    b.Kind == BuildingKind.Palisade && style.Id == "goblin")
                            || b.LayoutRev < 13 && style.Id == "goblin" &&
                               (b.Kind == BuildingKind.Storehouse || b.Kind == BuildingKind.Smithy ||
                                b.Kind == BuildingKind.HunterLodge)
                            || (style.Id == "raven" || style.Id == "wolf" || style.Id == "stag") &&
                               b.Plot >= 0 && b.Kind != BuildingKind.Farm;
                    if (stale && b.SpawnedPieces > 0)
                    {
                        RemovePieces(s, b, origin);
                        b.SpawnedPieces = 0;
                    }

                    b.LayoutRev = LayoutRevision;
                }

                List<PieceSpec> pieces;
                if (b.Kind == BuildingKind.Palisade)
                {
                    // Gates go where roads cross the wall ring, at a radius of 78 from tier 4
                    // upward and 60.5 below.
                    List<float> gates = Roads.Crossings(s, s.Tier >= Tier.City ? 78f : Defs.PalisadeRadius);
                    int colon = b.Wall.IndexOf(':');
                    // Gates kept from the wall string are reused only if its tier letter, the one
                    // before "2:", matches the current tier's wall.
                    if (colon > 1 && b.Wall[colon - 2] == (s.Tier >= Tier.City ? 'C' : 'T'))
                    {
                        List<float> kept = Roads.GatesOf(b.Wall);
                        // A kept pair of exactly 0 and 180 is dropped when road crossings exist,
                        // so those crossings alone decide the gates.
                        if (!(kept.Count == 2 && kept[0] == 0f && kept[1] == 180f) || gates.Count <= 0)
                        {
                            gates.AddRange(kept);
                        }
                    }

                    pieces = Blueprints.Wall(style, s.Tier, gates, out string wall);
                    // A different wall string means the gate layout changed, so the whole palisade
                    // is taken down and rebuilt.
                    if (b.Wall != wall)
                    {
                        if (b.SpawnedPieces > 0)
                        {
                            RemovePieces(s, b, origin);
                        }
                        b.SpawnedPieces = 0;
                        b.Wall = wall;
                    }
                }
                else if (b.Kind == BuildingKind.Campfire && s.CampaignId != 0)
                {
                    pieces = Blueprints.WarCamp(style, s.Seed);
                }
                else
                {
                    // Seeded by building id plus settlement seed, so repeated calls give the same
                    // list. SpawnedPieces indexes into it, and YardSpots relies on the same seed.
                    pieces = Blueprints.Get(b.Kind, style, s.Biome, b.Id + s.Seed);
                }

                BuildingDef def = Defs.Buildings[b.Kind];
                // A finished building shows every piece. An unfinished one shows floor(count ×
                // progress) pieces: 40 pieces with 30 of 75 work done gives 0.4 and 16 pieces. A
                // definition with no work counts as fully done.
                int target = pieces.Count;
                if (b.State != BuildingState.Complete)
                {
                    float progress = def.Work > 0f ? Mathf.Clamp01(b.Work / def.Work) : 1f;
                    target = Mathf.FloorToInt(pieces.Count * progress);
                }

                Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
                List<KeyValuePair<Vector3, Vector4>> paths = null;
                // Pieces go up strictly in blueprint order, and SpawnedPieces is both the count
                // and the index of the next piece.
                while (b.SpawnedPieces < target && budget > 0)
                {
                    PieceSpec piece = pieces[b.SpawnedPieces];
                    Vector3 pos = origin + turn * piece.Pos;
                    if (piece.Yard)
                    {
                        if (paths == null)
                        {
                            paths = FencePaths(s);
                        }

                        // A yard piece in the way of a road or path is skipped but still counted,
                        // so the index stays aligned with the blueprint list.
                        if (YardInTheWay(s, pos, piece.Reach, paths))
                        {
                            b.SpawnedPieces++;
                            continue;
                        }
                    }

                    if (b.Kind == BuildingKind.Palisade)
                    {
                        // A palisade piece stands on the local ground rather than on a pad. If
                        // that ground is not loaded, placing stops and resumes at the same index
                        // on a later frame.
                        if (!ZoneSystem.instance.IsZoneLoaded(pos) ||
                            !ZoneSystem.instance.GetGroundHeight(pos, out float ground))
                        {
                            break;
                        }

                        // Sunk by PadFitTolerance (0.25 m) below the ground, plus the piece's own
                        // height within the blueprint.
                        pos.y = ground - PadFitTolerance + piece.Pos.y;
                        if (piece.Pos.y < 2f)
                        {
                            // Vegetation within 3.5 m is cleared only for pieces lower than 2 m.
                            ClearVegetation(pos, 3.5f);
                        }
                    }

                    Place(s, b, piece.Prefab, pos, Quaternion.Euler(0f, yaw + piece.Yaw, 0f));
                    // Budget is spent even when Place declines to place a fence in a path's way or
                    // finds the prefab missing.
                    b.SpawnedPieces++;
                    budget--;
                }
            }

            return budget;
        }

        /// <summary>The pad height closest to the wanted one that still fits the neighbouring pads'
        /// grades, held within reach of the natural land.</summary>
        private static float FitHeight(Settlement s, Building b, Vector3 origin, float radius, float wanted)
        {
            // Starts unbounded. Each nearby pad with a height narrows the window from both sides.
            float low = float.MinValue;
            float high = float.MaxValue;
            foreach (Building other in s.Buildings)
            {
                if (other == b || other.State == BuildingState.Destroyed || float.IsNaN(other.GroundY))
                {
                    continue;
                }

                float otherRadius = Blueprints.Radius(other.Kind);
                if (otherRadius <= 0f)
                {
                    continue;
                }

                Vec2 offset = new(0f, 0f);
                if (other.Plot >= 0)
                {
                    Defs.PlotTransform(s, other.Plot, out offset, out _);
                }

                // Gap is the distance between the centres, minus both radii, minus a 3 m
                // allowance.
                float gap = Utils.DistanceXZ(origin, new Vector3(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z))
                            - radius - otherRadius - 3f;
                if (gap > PadFitReach)
                {
                    continue;
                }

                // For example, a 4 m gap gives 0.35 × 4 + 0.25 = 1.65, so a neighbour at 50 m
                // allows 48.35 to 51.65. A negative gap still leaves the 0.25 m tolerance.
                float slack = PadGrade * Mathf.Max(0f, gap) + PadFitTolerance;
                low = Mathf.Max(low, other.GroundY - slack);
                high = Mathf.Min(high, other.GroundY + slack);
            }

            // With no neighbour in reach, the window stays unbounded and the wanted height is
            // kept. When the windows of several neighbours do not overlap, the midpoint of the
            // crossed bounds is taken.
            float fitted = low <= high ? Mathf.Clamp(wanted, low, high)
                : low == float.MinValue ? wanted : (low + high) * 0.5f;
            float natural = NaturalHeight(origin, radius);
            // The result never strays more than 2.5 m from the averaged natural land, even if that
            // breaks the neighbour window.
            return Mathf.Clamp(fitted, natural - MaxPadDrift, natural + MaxPadDrift);
        }

        /// <summary>Fits the pads of an older revision to their neighbours again, war camp first, and
        /// puts up again what moved.</summary>
        private static void RefitHeights(Settlement s)
        {
            bool stale = false;
            foreach (Building b in s.Buildings)
            {
                // Only pads levelled under a revision from 1 up to FitRevision - 1 trigger a
                // refit; revision 0 and NaN heights do not.
                if (b.TerrainRev > 0 && b.TerrainRev < FitRevision && !float.IsNaN(b.GroundY))
                {
                    stale = true;
                }
            }

            if (!stale)
            {
                return;
            }

            var order = new List<Building>(s.Buildings);
            // The centre campfire (the war camp's pad) goes first, then the rest by ascending id.
            order.Sort((x, y) => x.Kind == BuildingKind.Campfire && y.Kind != BuildingKind.Campfire ? -1
                : y.Kind == BuildingKind.Campfire && x.Kind != BuildingKind.Campfire ? 1
                : x.Id.CompareTo(y.Id));
            var was = new Dictionary<Building, float>();
            foreach (Building b in order)
            {
                if (!float.IsNaN(b.GroundY))
                {
                    was[b] = b.GroundY;
                }
                // Every height is cleared first, so FitHeight only sees pads already handled
                // earlier in this order.
                b.GroundY = float.NaN;
            }

            int moved = 0;
            float most = 0f;
            Vector3 centre = new(s.Pos.X, 0f, s.Pos.Z);
            foreach (Building b in order)
            {
                if (!was.TryGetValue(b, out float old))
                {
                    continue;
                }

                float radius = b.Kind == BuildingKind.Campfire && s.CampaignId != 0 ? WarCampRadius : Blueprints.Radius(b.Kind);
                // Destroyed, radius-less and current-revision pads get their old height back as it
                // was, and so constrain the pads that follow.
                if (b.State == BuildingState.Destroyed || radius <= 0f || b.TerrainRev >= FitRevision)
                {
                    b.GroundY = old;
                    continue;
                }

                Vec2 offset = new(0f, 0f);
                if (b.Plot >= 0)
                {
                    Defs.PlotTransform(s, b.Plot, out offset, out _);
                }

                Vector3 origin = new(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z);
                float fitted = FitHeight(s, b, origin, radius, old);
                b.GroundY = fitted;
                // Moves under 5 cm keep the standing pieces.
                if (Mathf.Abs(fitted - old) < 0.05f)
                {
                    continue;
                }

                moved++;
                most = Mathf.Max(most, Mathf.Abs(fitted - old));
                if (b.SpawnedPieces > 0)
                {
                    RemoveTagged(s, centre, b.Id);
                }
                // A moved pad is rebuilt from scratch: pieces removed, and TerrainRev 0 so
                // TryGetOrigin relevels it at the new height.
                b.SpawnedPieces = 0;
                b.TerrainRev = 0;
                b.Graded = 0;
            }

            if (moved > 0)
            {
                Plugin.Log.LogInfo(s.Name + ": " + moved + " pads fitted to their neighbours (moved up to "
                                   + most.ToString("0.0") + " m), put up again");
            }
        }

        /// <summary>Every half minute, once no pads are waiting, flattens again the pads that stand off
        /// level, at most three times each.</summary>
        private static void SettlePads(Settlement s)
        {
            // Runs only when no pad job and no grade or smooth job is queued, and at most every 30
            // s per settlement.
            if (!PadsSettled() || Smooths.Count > 0 || PadsLooked.TryGetValue(s.Id, out float next) && Time.time < next)
            {
                return;
            }

            PadsLooked[s.Id] = Time.time + 30f;
            foreach (Building b in s.Buildings)
            {
                float radius = Blueprints.Radius(b.Kind);
                if (b.State == BuildingState.Destroyed || float.IsNaN(b.GroundY) || radius <= 0f ||
                    b.TerrainRev < TerrainRevision || !(PadDeviation(s, b) > 0.1f))
                {
                    continue;
                }

                long key = ((long)s.Id << 32) | (uint)b.Id;
                PadRetries.TryGetValue(key, out int tries);
                // Three tries per building until Reset. After that the pad is left however it
                // stands.
                if (tries >= 3)
                {
                    continue;
                }

                PadRetries[key] = tries + 1;
                Vec2 offset = new(0f, 0f);
                if (b.Plot >= 0)
                {
                    Defs.PlotTransform(s, b.Plot, out offset, out _);
                }

                // LevelOnly with NoPaint sends the job to FlattenPad, which sets each vertex
                // directly instead of running a level operation.
                EnqueueTerrain(new TerrainJob
                {
                    Pos = new Vector3(s.Pos.X + offset.X, b.GroundY, s.Pos.Z + offset.Z),
                    Radius = radius + PadMargin,
                    LevelOnly = true,
                    NoPaint = true
                });
                Plugin.Log.LogInfo(s.Name + ": " + b.Kind + " #" + b.Id + " stands " + PadDeviation(s, b).ToString("0.00")
                                   + " m off level, flattened again");
            }
        }

        /// <summary>Where a building stands. Its pad is graded and levelled the first time it is asked
        /// for, or when its terrain revision is old.</summary>
        private static bool TryGetOrigin(Settlement s, Building b, out Vector3 origin, out float yaw)
        {
            Vec2 offset = new(0f, 0f);
            yaw = 0f;
            if (b.Plot >= 0)
            {
                // Unplotted buildings stand at the settlement centre with no turn.
                Defs.PlotTransform(s, b.Plot, out offset, out yaw);
            }

            origin = new Vector3(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z);
            // Height and pad work need the zone loaded, so false means "try again later".
            if (!ZoneSystem.instance.IsZoneLoaded(origin))
            {
                return false;
            }

            if (float.IsNaN(b.GroundY))
            {
                // The war camp uses its fixed radius; every other building uses its blueprint
                // radius.
                float radius = b.Kind == BuildingKind.Campfire && s.CampaignId != 0 ? WarCampRadius : Blueprints.Radius(b.Kind);
                if (!PadHeight(origin, radius, out float height))
                {
                    return false;
                }

                // The averaged ground is fitted to the neighbouring pads before it is stored.
                height = FitHeight(s, b, origin, radius, height);
                b.GroundY = height;
                // Stamped at once, so the relevel branch below does not queue the same jobs again
                // in this call.
                b.TerrainRev = TerrainRevision;
                if (radius > 0f)
                {
                    Vector3 pad = new(origin.x, height, origin.z);
                    // Order matters. The full grade levels and smooths out to radius + 5.5 m,
                    // which can reach the neighbouring floors. Those neighbours get level-only
                    // jobs, and so does this pad last. Level-only jobs wait in ProcessPads while a
                    // full grade still reaches their tile.
                    EnqueueTerrain(new TerrainJob { Pos = pad, Radius = radius + PadMargin });
                    RelevelNeighbours(s, b, origin);
                    EnqueueTerrain(new TerrainJob { Pos = pad, Radius = radius + PadMargin, LevelOnly = true });
                    PaintPath(s, b, pad);
                    // The war camp clears 11 m; other pads clear their radius plus 2.5 m.
                    ClearVegetation(pad, b.Kind == BuildingKind.Campfire ? 11f : radius + MaxPadDrift);
                }
            }

            origin.y = b.GroundY;
            // An old terrain revision relevels the pad at its stored height, which is not refitted
            // here.
            if (b.TerrainRev < TerrainRevision)
            {
                b.TerrainRev = TerrainRevision;
                float radius = b.Kind == BuildingKind.Campfire && s.CampaignId != 0 ? WarCampRadius : Blueprints.Radius(b.Kind);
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
            // Paints the building's path as dirt or paving strokes, if it has one.
            if (PathOf(s, b, pad, out Vector3 from, out Vector3 to, out int paint, out float width))
            {
                QueueRoad(from, to, paint, width);
            }
        }

        /// <summary>Keeps the paths, doors and yards of nearby settlements clear of vegetation, fences
        /// and yard pieces, and cuts ramps where paths and streets climb banks.</summary>
        public static void ClearPaths(Vector3 reference)
        {
            // With roads turned off, no path clearing or ramp cutting happens at all.
            if (!ModConfig.Roads.Value || !SimHost.Active)
            {
                return;
            }

            foreach (Settlement s in SimHost.Sim.State.Settlements)
            {
                if (s.Destroyed)
                {
                    continue;
                }

                Vector3 centre = new(s.Pos.X, 0f, s.Pos.Z);
                // Only settlements within 110 m whose centre zone is loaded are handled.
                if (Utils.DistanceXZ(reference, centre) > 110f || !ZoneSystem.instance.IsZoneLoaded(centre))
                {
                    continue;
                }

                if (PathsCleared.TryGetValue(s.Id, out float next) && Time.time < next)
                {
                    continue;
                }

                bool builder = Net.IsBuilder(s);
                // Settled means no pad job reaches within 100 m of the centre. Ramps and eased
                // streets are only cut on settled ground.
                bool settled = builder && !WorkReachesTile(Terrain, centre, 100f) && !WorkReachesTile(Flatten, centre, 100f);
                // Checked again in 3 s while a builder's pads are still being worked, otherwise in
                // 20 s.
                PathsCleared[s.Id] = Time.time + (builder && !settled ? 3f : 20f);
                if (builder)
                {
                    OpenFences(s, centre);
                    // Streets are eased once per settlement. A false return, meaning ground not
                    // loaded, leaves the settlement to be tried again.
                    if (!StreetsEased.Contains(s.Id) && settled && EaseStreets(s))
                    {
                        StreetsEased.Add(s.Id);
                    }
                }

                foreach (Building b in s.Buildings)
                {
                    // TryGetOrigin may queue terrain work here too, when a pad's revision is old.
                    if (b.SpawnedPieces == 0 || float.IsNaN(b.GroundY) || b.State == BuildingState.Destroyed ||
                        !TryGetOrigin(s, b, out Vector3 pad, out _))
                    {
                        continue;
                    }

                    pad.y = b.GroundY;
                    if (FactionMember.IsHome(b.Kind) && b.State == BuildingState.Complete)
                    {
                        FactionMember.DoorPoints(s, b, 0f, out Vector3 inner, out Vector3 outer);
                        if (ZoneSystem.instance.IsZoneLoaded(outer))
                        {
                            // Four points from the outer door point to the inner one are cleared:
                            // 2.2 m at the outer point, 1.4 m at the others.
                            for (int step = 0; step <= 3; step++)
                            {
                                ClearVegetation(Vector3.Lerp(outer, inner, step / 3f), step == 0 ? 2.2f : 1.4f);
                            }
                        }
                    }

                    if (!PathOf(s, b, pad, out Vector3 from, out Vector3 to, out _, out _))
                    {
                        continue;
                    }

                    // Graded = 2 records that the path's ramp work was done or judged not needed.
                    if (b.State == BuildingState.Complete && settled && EaseBanks(s, b, from, to))
                    {
                        b.Graded = 2;
                    }

                    float length = Utils.DistanceXZ(from, to);
                    // Vegetation is cleared every 2 m along the path, 3 m around each point, at
                    // the ground height where it is known.
                    for (float t = 0f; t <= length; t += 2f)
                    {
                        Vector3 spot = Vector3.Lerp(from, to, length > 0f ? t / length : 0f);
                        if (!ZoneSystem.instance.IsZoneLoaded(spot))
                        {
                            continue;
                        }

                        if (ZoneSystem.instance.GetGroundHeight(spot, out float ground))
                        {
                            spot.y = ground;
                        }
                        ClearVegetation(spot, 3f);
                    }
                }
            }
        }

        /// <summary>Cuts a ramp along a path that climbs a bank, from floor to floor. False while the
        /// path's ground is not loaded.</summary>
        private static bool EaseBanks(Settlement s, Building b, Vector3 from, Vector3 to)
        {
            float length = Utils.DistanceXZ(from, to);
            // One spot every 1.5 m, at least two. For example, a 12 m path gives floor(8) + 1 = 9
            // spots.
            int count = Mathf.Max(2, Mathf.FloorToInt(length / PadMargin) + 1);
            float[] ground = new float[count];
            float[] target = new float[count];
            bool[] onFloor = new bool[count];
            Vector3[] spots = new Vector3[count];
            bool steep = false;
            for (int i = 0; i < count; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, (float)i / (count - 1));
                spots[i] = p;
                if (!ZoneSystem.instance.IsZoneLoaded(p) || !ZoneSystem.instance.GetGroundHeight(p, out ground[i]))
                {
                    // The whole path is given up for now if any spot is unloaded, and false makes
                    // the caller try again.
                    _pathsUnloaded++;
                    return false;
                }

                // A rise of more than 0.6 m between two neighbouring spots, 1.5 m apart, makes the
                // path steep.
                if (i > 0 && Mathf.Abs(ground[i] - ground[i - 1]) > 0.6f)
                {
                    steep = true;
                }

                // Spots on a pad are pinned to that pad's floor.
                if (PadFloor(s, p, out float floor))
                {
                    onFloor[i] = true;
                    target[i] = floor;
                }
            }

            if (!steep)
            {
                // A path with no steep step needs no ramp, and true marks it as done.
                _pathsFlat++;
                return true;
            }

            _pathsSteep++;
            // Both ends are pinned to the current ground if they are not on a floor, so the ramp
            // always has two anchors.
            if (!onFloor[0])
            {
                onFloor[0] = true;
                target[0] = ground[0];
            }

            if (!onFloor[count - 1])
            {
                onFloor[count - 1] = true;
                target[count - 1] = ground[count - 1];
            }

            int last = 0;
            // Unpinned spots are interpolated between their pinned neighbours. For example, pins
            // of 40 m at spot 0 and 42 m at spot 4 give 40.5, 41 and 41.5 in between.
            for (int i = 1; i < count; i++)
            {
                if (!onFloor[i])
                {
                    continue;
                }

                for (int j = last + 1; j < i; j++)
                {
                    target[j] = Mathf.Lerp(target[last], target[i], (float)(j - last) / (i - last));
                }
                last = i;
            }

            for (int i = 0; i < count; i++)
            {
                // If any spot needing more than 0.3 m of change would end more than 5.8 m from the
                // natural land, the whole ramp is dropped, and it still counts as done.
                if (!onFloor[i] && !(Mathf.Abs(ground[i] - target[i]) < 0.3f) &&
                    Mathf.Abs(target[i] - NaturalHeight(spots[i], 0.65f)) > 5.8f)
                {
                    // Logged once per settlement and building.
                    if (RampNotes.Add(s.Id * 100000 + b.Id))
                    {
                        Plugin.Log.LogInfo(s.Name + ": no ramp along the path of " + b.Kind + " #" + b.Id + " at "
                                           + spots[i].ToString("0") + ", it would cut "
                                           + (target[i] - NaturalHeight(spots[i], 0.65f)).ToString("+0.0;-0.0")
                                           + " m off the land");
                    }

                    _rampsSkipped++;
                    return true;
                }
            }

            int queued = 0;
            int floors = 0;
            int pending = 0;
            int level = 0;
            for (int i = 0; i < count; i++)
            {
                if (onFloor[i])
                {
                    floors++;
                }

                // Pinned spots and spots already within 0.3 m of their target need no grade.
                if (onFloor[i] || Mathf.Abs(ground[i] - target[i]) < 0.3f)
                {
                    if (!onFloor[i])
                    {
                        level++;
                    }
                    continue;
                }

                Vector3 spot = spots[i];
                // A grade already queued within 1.2 m is left to do this spot.
                if (GroundWorkNear(spot, 1.2f))
                {
                    pending++;
                    continue;
                }

                // Smoothing is off within 4.5 m beyond a pad's margin. PadsNear can turn it off
                // further.
                bool smooth = !OnAPad(s, spot, 4.5f);
                bool reachesFloor = false;
                PadsNear(spot, 0.9f, ref smooth, ref reachesFloor);
                // A 0.9 m grade that would reach a pad floor, within the pad radius + 0.5 m, is
                // refused.
                if (reachesFloor)
                {
                    _gradesRefused++;
                    continue;
                }

                // The grade may sit up to RampDrift (6 m) from the land before ProcessTerrain
                // refuses it.
                QueueGrade(new Vector3(spot.x, target[i], spot.z), 0.9f, smooth, RampDrift);
                queued++;
            }

            // The negative key keeps this summary apart from the "no ramp" note and limits it to
            // once per building.
            if (RampNotes.Add(-(s.Id * 100000 + b.Id) - 1))
            {
                Plugin.Log.LogInfo(s.Name + " " + b.Kind + " #" + b.Id + ": steep path of " + count + " spots, "
                                   + floors + " on a floor, " + level + " already level with the target, "
                                   + pending + " pending, " + queued + " queued");
            }

            _ramps += queued > 0 ? 1 : 0;
            if (queued > 0)
            {
                Plugin.Log.LogInfo(s.Name + ": a ramp of " + queued + " spots cut along a path over a bank");
            }

            return true;
        }

        /// <summary>A report of the steepest step along each building's path.</summary>
        internal static string PathCheck(Settlement s)
        {
            var report = new StringBuilder();
            int banks = 0;
            int paths = 0;
            int noPlot = 0;
            int ruined = 0;
            int noGround = 0;
            int noPath = 0;
            int unloaded = 0;
            Vector3 player = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            report.AppendLine("player at " + player.ToString("0") + ", "
                              + Vector3.Distance(player, new Vector3(s.Pos.X, player.y, s.Pos.Z)).ToString("0")
                              + " m from the centre");
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (Building b in s.Buildings)
            {
                if (b.Plot < 0)
                {
                    noPlot++;
                    continue;
                }

                if (b.State == BuildingState.Destroyed)
                {
                    ruined++;
                    continue;
                }

                if (float.IsNaN(b.GroundY))
                {
                    noGround++;
                    continue;
                }

                Defs.PlotTransform(s, b.Plot, out Vec2 offset, out _);
                Vector3 pad = new(s.Pos.X + offset.X, b.GroundY, s.Pos.Z + offset.Z);
                if (!PathOf(s, b, pad, out Vector3 from, out Vector3 to, out _, out _))
                {
                    noPath++;
                    continue;
                }

                float length = Utils.DistanceXZ(from, to);
                float previous = float.NaN;
                float steepest = 0f;
                float steepestAt = 0f;
                float stepFrom = 0f;
                float stepTo = 0f;
                bool loaded = true;
                // Steps are sampled every 1.5 m. Steps landing on a pad floor are not counted, so
                // only the ground between the pads is judged.
                for (float t = 0f; t <= length; t += PadMargin)
                {
                    Vector3 spot = Vector3.Lerp(from, to, length > 0f ? t / length : 0f);
                    if (!ZoneSystem.instance.IsZoneLoaded(spot) || !ZoneSystem.instance.GetGroundHeight(spot, out float ground))
                    {
                        loaded = false;
                        break;
                    }

                    if (!float.IsNaN(previous) && !PadFloor(s, spot, out _) && Mathf.Abs(ground - previous) > steepest)
                    {
                        steepest = Mathf.Abs(ground - previous);
                        steepestAt = Utils.DistanceXZ(spot, pad);
                        stepFrom = previous;
                        stepTo = ground;
                    }

                    previous = ground;
                }

                // A path with any unloaded spot is counted as not loaded and gets no report line.
                if (!loaded)
                {
                    unloaded++;
                    continue;
                }

                paths++;
                // Steps over 0.6 m count as banks, the same threshold EaseBanks uses.
                if (steepest > 0.6f)
                {
                    banks++;
                }

                report.AppendLine(b.Kind + " #" + b.Id + " (graded " + b.Graded + "): steepest step "
                                  + steepest.ToString("0.00", inv) + " m per 1.5 m"
                                  + (steepest > 0.6f ? ": BANK" : "")
                                  + (steepest > 0.6f
                                      ? " at " + steepestAt.ToString("0.0", inv) + " m from its centre ("
                                        + stepFrom.ToString("0.00", inv) + " -> " + stepTo.ToString("0.00", inv)
                                        + ", floor " + b.GroundY.ToString("0.00", inv) + ", natural "
                                        + NaturalHeight(pad, 0.65f).ToString("0.00", inv) + ")"
                                      : ""));
            }

            return paths + " paths, " + banks + " over a bank (skipped: no plot " + noPlot + ", ruined " + ruined
                   + ", no ground " + noGround + ", no path " + noPath + ", not loaded " + unloaded + ")\n"
                   + report.ToString().TrimEnd();
        }

        /// <summary>The floor height of the pad a point stands on, if any.</summary>
        private static bool PadFloor(Settlement s, Vector3 p, out float floor)
        {
            floor = 0f;
            foreach (Building b in s.Buildings)
            {
                // Pads are tried in building order, and the first one whose radius plus 1.5 m
                // covers the point gives the floor.
                float radius = Blueprints.Radius(b.Kind);
                if (radius <= 0f || b.State == BuildingState.Destroyed || float.IsNaN(b.GroundY))
                {
                    continue;
                }

                Vec2 offset = new(0f, 0f);
                if (b.Plot >= 0)
                {
                    Defs.PlotTransform(s, b.Plot, out offset, out _);
                }

                if (Utils.DistanceXZ(p, new Vector3(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z)) < radius + PadMargin)
                {
                    floor = b.GroundY;
                    return true;
                }
            }

            return false;
        }

        /// <summary>Every building's path, as its start and its end with the width.</summary>
        private static List<KeyValuePair<Vector3, Vector4>> FencePaths(Settlement s)
        {
            // Each entry holds the path start as its key, and the end point and width packed in a
            // Vector4.
            var paths = new List<KeyValuePair<Vector3, Vector4>>();
            if (!ModConfig.Roads.Value)
            {
                return paths;
            }

            foreach (Building b in s.Buildings)
            {
                if (b.Plot < 0 || b.State == BuildingState.Destroyed)
                {
                    continue;
                }

                Defs.PlotTransform(s, b.Plot, out Vec2 offset, out _);
                Vector3 pad = new(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z);
                if (PathOf(s, b, pad, out Vector3 from, out Vector3 to, out _, out float width))
                {
                    if (b.Kind == BuildingKind.Farm)
                    {
                        // Farm paths are stretched 1.5 m past their end, so their fences also stay
                        // clear of the entrance.
                        to += (to - from).normalized * PadMargin;
                    }

                    paths.Add(new KeyValuePair<Vector3, Vector4>(from, new Vector4(to.x, to.y, to.z, width)));
                }
            }

            return paths;
        }

        private static bool FenceInTheWay(Settlement s, Vector3 pos, List<KeyValuePair<Vector3, Vector4>> paths)
        {
            // A fence within 3 m of a road, or within the path width plus 0.9 m of a path, is in
            // the way.
            if (Roads.NearRoad(s, pos, 3f))
            {
                return true;
            }

            foreach (KeyValuePair<Vector3, Vector4> path in paths)
            {
                if (DistanceToSegment(pos, path.Key, new Vector3(path.Value.x, path.Value.y, path.Value.z)) < path.Value.w + 0.9f)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool YardInTheWay(Settlement s, Vector3 pos, float reach, List<KeyValuePair<Vector3, Vector4>> paths)
        {
            // Yard pieces widen the road margin by their reach. For a path of width 1.3 and a
            // reach of 1, the limit is 0.65 + 0.4 + 1 = 2.05 m.
            if (Roads.NearRoad(s, pos, 2.9f + reach))
            {
                return true;
            }

            foreach (KeyValuePair<Vector3, Vector4> path in paths)
            {
                if (DistanceToSegment(pos, path.Key, new Vector3(path.Value.x, path.Value.y, path.Value.z)) <
                    path.Value.w * 0.5f + UnevenPad + reach)
                {
                    return true;
                }
            }

            return false;
        }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            // Distance on the XZ plane from the point to the nearest point of the segment.
            Vector3 along = b - a;
            along.y = 0f;
            Vector3 toP = p - a;
            toP.y = 0f;
            // A segment shorter than 0.1 m is treated as its start point.
            float t = along.sqrMagnitude > 0.01f ? Mathf.Clamp01(Vector3.Dot(toP, along) / along.sqrMagnitude) : 0f;
            return Utils.DistanceXZ(p, a + along * t);
        }

        /// <summary>Takes field fences and yard pieces out of the way of roads and paths.</summary>
        private static void OpenFences(Settlement s, Vector3 centre)
        {
            SectorObjects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), SimulationDistance.OriginalDistance,
                SectorObjects);
            int fences = 0;
            int yards = 0;
            List<KeyValuePair<Vector3, Vector4>> paths = null;
            var byId = new Dictionary<int, Building>();
            var spotsOf = new Dictionary<int, List<KeyValuePair<int, Vector4>>>();
            foreach (Building b in s.Buildings)
            {
                byId[b.Id] = b;
            }

            // A copy is iterated while matching objects are removed.
            foreach (ZDO zdo in SectorObjects.ToArray())
            {
                if (zdo.GetInt(HashSettlement, 0) != s.Id || Npcs.IsNpcPrefab(zdo.GetPrefab()) ||
                    !byId.TryGetValue(zdo.GetInt(HashBuilding, 0), out Building b))
                {
                    continue;
                }

                // Farm fences are judged by the fence rule, while other tagged pieces are matched
                // against yard spots.
                if (zdo.GetPrefab() == FencePrefab && b.Kind == BuildingKind.Farm)
                {
                    if (paths == null)
                    {
                        paths = FencePaths(s);
                    }

                    if (FenceInTheWay(s, zdo.GetPosition(), paths))
                    {
                        RemoveZdo(zdo);
                        fences++;
                    }
                    continue;
                }

                if (!spotsOf.TryGetValue(b.Id, out List<KeyValuePair<int, Vector4>> spots))
                {
                    // Each building's yard spots are worked out once per call.
                    spotsOf[b.Id] = spots = YardSpots(s, b);
                }

                Vector3 pos = zdo.GetPosition();
                foreach (KeyValuePair<int, Vector4> spot in spots)
                {
                    // An object matches a yard spot when it has the same prefab and stands within
                    // 0.4 m of the spot. Only the first such spot is judged.
                    if (spot.Key != zdo.GetPrefab() ||
                        Utils.DistanceXZ(pos, new Vector3(spot.Value.x, 0f, spot.Value.z)) > UnevenPad)
                    {
                        continue;
                    }

                    if (paths == null)
                    {
                        paths = FencePaths(s);
                    }

                    if (YardInTheWay(s, pos, spot.Value.w, paths))
                    {
                        RemoveZdo(zdo);
                        yards++;
                    }
                    break;
                }
            }

            if (fences > 0)
            {
                Plugin.Log.LogInfo(s.Name + ": " + fences + " field fence pieces taken out of the way of a road or path");
            }

            if (yards > 0)
            {
                Plugin.Log.LogInfo(s.Name + ": " + yards + " pieces of yards taken off a road");
            }
        }

        /// <summary>Cuts steep stretches of the settlement's streets into ramps, where the ramp stays
        /// close to the land. False while a street's ground is not loaded.</summary>
        private static bool EaseStreets(Settlement s)
        {
            int queued = 0;
            foreach (List<Vector3> street in Roads.StreetsOf(s))
            {
                var spots = new List<Vector3>();
                // Each street segment is sampled every 1.5 m, and the street's last point is added
                // once at the end.
                for (int i = 0; i < street.Count - 1; i++)
                {
                    float length = Utils.DistanceXZ(street[i], street[i + 1]);
                    for (float t = 0f; t < length; t += PadMargin)
                    {
                        spots.Add(Vector3.Lerp(street[i], street[i + 1], t / length));
                    }
                }

                spots.Add(street[street.Count - 1]);
                int count = spots.Count;
                float[] ground = new float[count];
                float[] wanted = new float[count];
                bool[] fixedSpot = new bool[count];
                bool steep = false;
                for (int i = 0; i < count; i++)
                {
                    if (!ZoneSystem.instance.IsZoneLoaded(spots[i]) ||
                        !ZoneSystem.instance.GetGroundHeight(spots[i], out ground[i]))
                    {
                        // Any unloaded spot ends the whole call with false, and the streets are
                        // tried again later.
                        return false;
                    }

                    if (i > 0 && Mathf.Abs(ground[i] - ground[i - 1]) > 0.6f)
                    {
                        steep = true;
                    }

                    // Spots on a pad keep that pad's floor as their target; all others start from
                    // the ground.
                    fixedSpot[i] = PadFloor(s, spots[i], out float floor);
                    wanted[i] = fixedSpot[i] ? floor : ground[i];
                }

                if (!steep)
                {
                    continue;
                }

                // The street's end is pinned as well, so the ramp ends at the ground there.
                fixedSpot[count - 1] = true;
                float[] target = new float[count];
                for (int i = 0; i < count; i++)
                {
                    if (fixedSpot[i])
                    {
                        target[i] = wanted[i];
                        continue;
                    }

                    // Unpinned targets start as the mean over up to seven spots, the spot itself
                    // and three on each side.
                    float sum = 0f;
                    int n = 0;
                    for (int j = Mathf.Max(0, i - 3); j <= Mathf.Min(count - 1, i + 3); j++)
                    {
                        sum += wanted[j];
                        n++;
                    }
                    target[i] = sum / n;
                }

                // Four rounds of three steps. Each target is held within 0.45 m of the spot before
                // it, then of the spot after it, and then within 1.8 m of the current ground.
                for (int pass = 0; pass < 4; pass++)
                {
                    for (int i = 1; i < count; i++)
                    {
                        if (!fixedSpot[i])
                        {
                            target[i] = Mathf.Clamp(target[i], target[i - 1] - 0.45f, target[i - 1] + 0.45f);
                        }
                    }

                    for (int i = count - 2; i >= 0; i--)
                    {
                        if (!fixedSpot[i])
                        {
                            target[i] = Mathf.Clamp(target[i], target[i + 1] - 0.45f, target[i + 1] + 0.45f);
                        }
                    }

                    for (int i = 0; i < count; i++)
                    {
                        if (!fixedSpot[i])
                        {
                            target[i] = Mathf.Clamp(target[i], ground[i] - 1.8f, ground[i] + 1.8f);
                        }
                    }
                }

                // A street is cut only if every spot to be changed stays within 3.8 m of the
                // natural land; otherwise that street is left alone.
                bool fits = true;
                for (int i = 0; i < count && fits; i++)
                {
                    fits = fixedSpot[i] || Mathf.Abs(ground[i] - target[i]) < PadFitTolerance ||
                           Mathf.Abs(target[i] - NaturalHeight(spots[i], 0.65f)) <= 3.8f;
                }

                if (!fits)
                {
                    continue;
                }

                for (int i = 0; i < count; i++)
                {
                    if (fixedSpot[i] || Mathf.Abs(ground[i] - target[i]) < PadFitTolerance)
                    {
                        continue;
                    }

                    Vector3 spot = spots[i];
                    if (!GroundWorkNear(spot, 1.2f))
                    {
                        // Queued with no drift, so ProcessTerrain holds these grades to 4 m from
                        // the natural land.
                        QueueGrade(new Vector3(spot.x, target[i], spot.z), 1.6f, !OnAPad(s, spot, 4.5f));
                        queued++;
                    }
                }
            }

            if (queued > 0)
            {
                Plugin.Log.LogInfo(s.Name + ": " + queued + " spots of its streets cut into ramps");
            }

            return true;
        }

        /// <summary>Where a building's yard pieces stand, by prefab hash, with their reach.</summary>
        private static List<KeyValuePair<int, Vector4>> YardSpots(Settlement s, Building b)
        {
            // Each spot holds the prefab hash as its key, and the position plus the piece's reach
            // in the Vector4.
            var spots = new List<KeyValuePair<int, Vector4>>();
            Faction faction = SimHost.Sim.State.GetFaction(s.FactionId);
            if (faction == null || b.Kind == BuildingKind.Palisade || float.IsNaN(b.GroundY))
            {
                return spots;
            }

            if (b.Kind == BuildingKind.Campfire && s.CampaignId != 0)
            {
                return spots;
            }

            BuildStyle style = Blueprints.StyleFor(faction, s.Tier);
            Vec2 offset = new(0f, 0f);
            float yaw = 0f;
            if (b.Plot >= 0)
            {
                Defs.PlotTransform(s, b.Plot, out offset, out yaw);
            }

            Vector3 origin = new(s.Pos.X + offset.X, b.GroundY, s.Pos.Z + offset.Z);
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            // Same seed as SyncBuildings, so the spots line up with the placed yard pieces.
            foreach (PieceSpec piece in Blueprints.Get(b.Kind, style, s.Biome, b.Id + s.Seed))
            {
                if (!piece.Yard)
                {
                    continue;
                }

                Vector3 pos = origin + turn * piece.Pos;
                spots.Add(new KeyValuePair<int, Vector4>(StringExtensionMethods.GetStableHashCode(piece.Prefab),
                    new Vector4(pos.x, pos.y, pos.z, piece.Reach)));
            }

            return spots;
        }

        private static bool OnAPad(Settlement s, Vector3 p, float reach)
        {
            foreach (Building b in s.Buildings)
            {
                float radius = Blueprints.Radius(b.Kind);
                if (radius <= 0f || b.State == BuildingState.Destroyed || float.IsNaN(b.GroundY))
                {
                    continue;
                }

                Vec2 offset = new(0f, 0f);
                if (b.Plot >= 0)
                {
                    Defs.PlotTransform(s, b.Plot, out offset, out _);
                }

                // True when the point lies within a pad's radius plus 1.5 m plus the given reach.
                if (Utils.DistanceXZ(p, new Vector3(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z)) < radius + PadMargin + reach)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>A building's path: main buildings, far ones and half of the rest run theirs to the
        /// centre, the others to the nearest older building.</summary>
        private static bool PathOf(Settlement s, Building b, Vector3 pad, out Vector3 from, out Vector3 to,
            out int paint, out float width)
        {
            // Returns false when roads are off or the building is unplotted. The out values then
            // stay at their defaults.
            from = to = Vector3.zero;
            paint = 1;
            width = 1f;
            if (!ModConfig.Roads.Value || b.Plot < 0)
            {
                return false;
            }

            Vector3 centre = new(s.Pos.X, pad.y, s.Pos.Z);
            bool main = b.Kind == BuildingKind.Storehouse || b.Kind == BuildingKind.Market ||
                        b.Kind == BuildingKind.GreatHall || b.Kind == BuildingKind.Smithy ||
                        b.Kind == BuildingKind.Longhouse || b.Kind == BuildingKind.Watchtower;
            Vector3 nearest = Vector3.zero;
            float nearestDistance = float.MaxValue;
            float nearestRadius = 0f;
            foreach (Building other in s.Buildings)
            {
                // Only plotted, standing buildings with a lower id count as older.
                if (other == b || other.Id >= b.Id || other.Plot < 0 || other.State == BuildingState.Destroyed)
                {
                    continue;
                }

                Defs.PlotTransform(s, other.Plot, out Vec2 offset, out _);
                Vector3 otherPad = new(s.Pos.X + offset.X, pad.y, s.Pos.Z + offset.Z);
                float distance = Utils.DistanceXZ(otherPad, pad);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = otherPad;
                    nearestRadius = Blueprints.Radius(other.Kind);
                }
            }

            // With no older building, the nearest distance stays at MaxValue, which exceeds 40, so
            // the path runs to the centre.
            if (main || nearestDistance > 40f || ((b.Id + s.Seed) & 1) == 0)
            {
                // Centre paths start 4 m out from the centre and end 0.5 m inside the pad edge. A
                // pad 20 m east with radius 5 gives a path from 4 m east to 15.5 m east, paved
                // from tier 3 upward.
                from = centre + (pad - centre).normalized * 4f;
                to = pad + (centre - pad).normalized * (Blueprints.Radius(b.Kind) - 0.5f);
                paint = s.Tier >= Tier.Town ? 2 : 1;
                width = 1.3f;
                return true;
            }

            // A path linking two buildings runs edge to edge, 0.5 m inside each pad, with width 1
            // in dirt.
            Vector3 direction = (nearest - pad).normalized;
            from = pad + direction * (Blueprints.Radius(b.Kind) - 0.5f);
            to = nearest - direction * (nearestRadius - 0.5f);
            return true;
        }

        /// <summary>The tile's own compiler, if it is ours and not settling.</summary>
        internal static TerrainComp ReadyCompiler(Heightmap hm)
        {
            var compilers = new List<TerrainComp>();
            // Goes through Compilers with a 0.5 m reach, so it may create or claim compilers the
            // way that method does. Any tile that cannot be worked gives null.
            if (hm == null || !Compilers(hm.transform.position, 0.5f, compilers))
            {
                return null;
            }

            foreach (TerrainComp comp in compilers)
            {
                if (TerrainHeightmap(comp) == hm)
                {
                    return Settling(comp) ? null : comp;
                }
            }

            return null;
        }

        /// <summary>Why a tile's compiler cannot be worked, or "ready".</summary>
        internal static string CompilerBlock(Heightmap hm)
        {
            if (hm == null)
            {
                return "no tile";
            }

            // The checks run in the same order as the conditions in Compilers and Settling, and
            // the first one that fails is reported.
            TerrainComp comp = TerrainComp.FindTerrainCompiler(hm.transform.position);
            if (comp == null)
            {
                if (SavedCompilerExists(hm))
                {
                    return "its saved compiler is not loaded";
                }

                return Net.IsHost ? "no compiler yet" : "no compiler heard of from the host yet";
            }

            if (!TerrainInitialized(comp))
            {
                return "compiler not initialised";
            }

            if (!comp.IsOwner())
            {
                return "compiler owned by another player";
            }

            if (TerrainHeightmap(comp) != hm)
            {
                return "compiler belongs to another tile";
            }

            if (Settling(comp))
            {
                return "tile still rebuilding (" + hm.m_doLateUpdate + ")";
            }

            return "ready";
        }

        internal static void SaveTerrainTile(TerrainComp comp, bool paintOnly)
        {
            Heightmap tile = TerrainHeightmap(comp);
            // Saves the compiler, then pokes the tile to rebuild and resets the grass over it.
            TerrainSave.Invoke(comp, new object[] { paintOnly });
            tile.Poke(1, paintOnly);
            if (ClutterSystem.instance != null)
            {
                ClutterSystem.instance.ResetGrass(tile.transform.position, tile.m_width * tile.m_scale * 0.71f);
            }

            // Only height saves mark the compiler busy; paint saves do not hold up other work.
            if (!paintOnly)
            {
                TerrainBusy[comp] = Time.frameCount;
                TerrainBusyAt[comp] = Time.time;
            }
        }

        internal static void NoteModVertex(Vector3 point)
        {
            ModWorked.Add(CellOf(point));
        }

        internal static void NoteModArea(Vector3 point, float radius)
        {
            Mark(ModWorked, point, radius);
        }

        /// <summary>A job waits up to three minutes for its ground.</summary>
        private static bool StillWaiting(ref TerrainJob job)
        {
            // The first failed try starts a 180 s clock; the job is dropped after it runs out.
            if (job.GiveUpAt <= 0f)
            {
                job.GiveUpAt = Time.time + 180f;
            }

            return Time.time < job.GiveUpAt;
        }

        private static long CellOf(Vector3 p)
        {
            // Same cell key as Mark builds, so single points and areas can be compared.
            return ((long)Mathf.FloorToInt(p.x / WorkCell) << 32) ^ (uint)Mathf.FloorToInt(p.z / WorkCell);
        }

        private static void Mark(HashSet<long> cells, Vector3 pos, float radius)
        {
            // Every 8 m cell overlapped by the square of side 2 × radius around the position is
            // marked.
            int minX = Mathf.FloorToInt((pos.x - radius) / WorkCell);
            int maxX = Mathf.FloorToInt((pos.x + radius) / WorkCell);
            int minZ = Mathf.FloorToInt((pos.z - radius) / WorkCell);
            int maxZ = Mathf.FloorToInt((pos.z + radius) / WorkCell);
            for (int x = minX; x <= maxX; x++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    cells.Add(((long)x << 32) ^ (uint)z);
                }
            }
        }

        internal static void NotePlayerGroundWork(Vector3 pos, float radius)
        {
            Mark(PlayerWorked, pos, radius);
        }

        internal static bool PlayerWorkedNear(Vector3 pos, float radius)
        {
            // The same cell range as Mark, tested instead of added.
            int minX = Mathf.FloorToInt((pos.x - radius) / WorkCell);
            int maxX = Mathf.FloorToInt((pos.x + radius) / WorkCell);
            int minZ = Mathf.FloorToInt((pos.z - radius) / WorkCell);
            int maxZ = Mathf.FloorToInt((pos.z + radius) / WorkCell);
            for (int x = minX; x <= maxX; x++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    if (PlayerWorked.Contains(((long)x << 32) ^ (uint)z))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Looks along the edges of the tiles near the player, where this session worked the
        /// ground, for vertices two tiles hold at different heights, and evens them out.</summary>
        private static void HealSeams()
        {
            if (Time.time < _nextSeamCheck)
            {
                return;
            }

            _nextSeamCheck = Time.time + 0.3f;
            // With no worked cells in this session there is nothing to mend.
            if (Player.m_localPlayer == null || ModWorked.Count == 0)
            {
                return;
            }

            Vector3 reference = Player.m_localPlayer.transform.position;
            SeamTiles.Clear();
            Heightmap.FindHeightmap(reference, 160f, SeamTiles);
            // Distant LOD tiles are dropped, and the rest are sorted nearest first so the caps are
            // spent close to the player.
            SeamTiles.RemoveAll(tile => tile == null || tile.IsDistantLod);
            SeamTiles.Sort((left, right) => Utils.DistanceXZ(reference, left.transform.position)
                .CompareTo(Utils.DistanceXZ(reference, right.transform.position)));
            SeamChanges.Clear();
            SeamCompilers.Clear();
            SeamVertices.Clear();
            int mended = 0;
            foreach (Heightmap tile in SeamTiles)
            {
                // At most 64 vertices and 4 changed compilers per run.
                if (mended >= 64 || SeamChanges.Count >= 4)
                {
                    break;
                }

                int width = tile.m_width;
                float half = width * tile.m_scale * 0.5f;
                Vector3 tilePos = tile.transform.position;
                // Each tile checks only its +x edge (column width) and +z edge (row width). Every
                // shared edge is therefore looked at from the tile on its -x or -z side.
                for (int edge = 0; edge < 2; edge++)
                {
                    for (int k = 0; k <= width && mended < 64; k++)
                    {
                        Vector3 point = edge == 0
                            ? new Vector3(tilePos.x + half, 0f, tilePos.z - half + k * tile.m_scale)
                            : new Vector3(tilePos.x - half + k * tile.m_scale, 0f, tilePos.z + half);
                        // Only edges in cells worked in this session are looked at.
                        if (!ModWorked.Contains(CellOf(point)))
                        {
                            continue;
                        }

                        if (!SeamsOnPlayerWork && PlayerWorkedNear(point, 1.3f))
                        {
                            continue;
                        }

                        float height = tilePos.y + tile.GetHeight(edge == 0 ? width : k, edge == 0 ? k : width);
                        SeamAt.Clear();
                        Heightmap.FindHeightmap(point, 0.2f, SeamAt);
                        bool split = false;
                        foreach (Heightmap other in SeamAt)
                        {
                            if (other != tile && SharedVertex(other, point, out _, out float otherHeight) &&
                                !(Mathf.Abs(height - otherHeight) < 0.05f))
                            {
                                split = true;
                                break;
                            }
                        }

                        // Player building areas and road bed corridors are not touched.
                        if (!split || Roads.PlayerBuilt(point, 4f) || Roads.InBedCorridor(point))
                        {
                            continue;
                        }

                        // Keyed by rounded position, so a vertex reached from two tiles is
                        // repaired once.
                        long key = ((long)Mathf.RoundToInt(point.x) << 32) | (uint)Mathf.RoundToInt(point.z);
                        if (SeamVertices.Add(key) && RepairSeam(point))
                        {
                            mended++;
                        }
                    }
                }
            }

            // All changed compilers are saved after the loop, each once.
            foreach (TerrainComp comp in SeamChanges)
            {
                SaveTerrainTile(comp, false);
            }

            SeamsHealed += mended;
        }

        private static bool SharedVertex(Heightmap tile, Vector3 point, out int index, out float height)
        {
            index = 0;
            height = 0f;
            if (tile == null || tile.IsDistantLod)
            {
                return false;
            }

            Vector3 tilePos = tile.transform.position;
            int width = tile.m_width;
            // Converts the point to vertex coordinates. With width 64 and scale 1, a point 32 m
            // east of the tile centre gives fx = 64, its east edge.
            float fx = (point.x - tilePos.x) / tile.m_scale + width * 0.5f;
            float fz = (point.z - tilePos.z) / tile.m_scale + width * 0.5f;
            int x = Mathf.RoundToInt(fx);
            int z = Mathf.RoundToInt(fz);
            // Points outside the tile, or more than 0.01 from a vertex, are not shared vertices.
            if (x < 0 || z < 0 || x > width || z > width || Mathf.Abs(fx - x) > 0.01f || Mathf.Abs(fz - z) > 0.01f)
            {
                return false;
            }

            // Vertices are stored row by row, width + 1 per row.
            index = z * (width + 1) + x;
            height = tilePos.y + tile.GetHeight(x, z);
            return true;
        }

        /// <summary>Sets every tile's copy of a vertex to their average.</summary>
        private static bool RepairSeam(Vector3 point)
        {
            SeamAddresses.Clear();
            float sum = 0f;
            float low = float.NegativeInfinity;
            float high = float.PositiveInfinity;
            // Uses SeamAt as HealSeams filled it for this same point, so it must be called right
            // after that fill.
            foreach (Heightmap tile in SeamAt)
            {
                if (!SharedVertex(tile, point, out int index, out float height))
                {
                    continue;
                }

                if (!SeamCompilers.TryGetValue(tile, out TerrainComp comp))
                {
                    SeamCompilers[tile] = comp = ReadyCompiler(tile);
                }

                if (comp == null)
                {
                    // One tile without a ready compiler aborts the whole vertex, because mending
                    // only some copies would leave it split.
                    return false;
                }

                // The target must stay within 8 m of every copy's height less its terrain offset.
                // If those ranges do not overlap, nothing is changed.
                float baseHeight = height - Roads.TerrainOffset(comp, index);
                low = Mathf.Max(low, baseHeight - 8f);
                high = Mathf.Min(high, baseHeight + 8f);
                SeamAddresses.Add(new SeamVertex { Compiler = comp, Index = index, Height = height });
                sum += height;
            }

            if (SeamAddresses.Count < 2 || low > high)
            {
                return false;
            }

            // The copies meet at their average, for example 40.0 and 40.3 meet at 40.15.
            float target = Mathf.Clamp(sum / SeamAddresses.Count, low, high);
            if (target < 29f)
            {
                return false;
            }

            foreach (SeamVertex vertex in SeamAddresses)
            {
                if (Roads.SetTerrainVertex(vertex.Compiler, vertex.Index, vertex.Height, target))
                {
                    SeamChanges.Add(vertex.Compiler);
                }
            }

            return true;
        }

        public static void QueueBlend(Vector3 pos, float radius)
        {
            // Queued time lets ProcessTerrain defer the job for up to 45 s while pad work still
            // reaches it.
            Smooths.Add(new TerrainJob { Pos = pos, Radius = radius, Grade = true, Blend = true, Queued = Time.time });
        }

        public static void QueueSmooth(Vector3 pos, float radius)
        {
            Smooths.Add(new TerrainJob { Pos = pos, Radius = radius, Queued = Time.time });
        }

        public static void QueueGrade(Vector3 pos, float radius, bool smooth, float drift = 0f)
        {
            Smooths.Add(new TerrainJob
            {
                Pos = pos, Radius = radius, Grade = true, Smooth = smooth, Drift = drift, Queued = Time.time
            });
        }

        private static bool PadsSettled()
        {
            return Terrain.Count + Flatten.Count == 0;
        }

        public static bool GroundWorkNear(Vector3 p, float reach)
        {
            foreach (TerrainJob job in Smooths)
            {
                // Only grade jobs count; plain smooths and blends with Grade false are ignored.
                if (job.Grade && Utils.DistanceXZ(job.Pos, p) < reach)
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool GroundWorkInTile(Vector3 centre, float half)
        {
            return WorkReachesTile(Terrain, centre, half) || WorkReachesTile(Flatten, centre, half) ||
                   WorkReachesTile(Smooths, centre, half);
        }

        private static bool WorkReachesTile(IEnumerable<TerrainJob> jobs, Vector3 centre, float half)
        {
            foreach (TerrainJob job in jobs)
            {
                // Square test with the tile half-size plus the job radius plus 4 m.
                float reach = half + job.Radius + 4f;
                if (Mathf.Abs(centre.x - job.Pos.x) <= reach && Mathf.Abs(centre.z - job.Pos.z) <= reach)
                {
                    return true;
                }
            }

            return false;
        }

        public static void QueuePaint(Vector3 pos, float radius, int paint, long roadKey = 0L)
        {
            // A nonzero RoadKey ties the stroke to a road, which is unpainted if the stroke is
            // dropped or lands on player-built ground.
            Paints.Enqueue(new TerrainJob { Pos = pos, Radius = radius, Paint = paint, RoadKey = roadKey });
        }

        public static void QueueRoad(Vector3 from, Vector3 to, int paint, float width)
        {
            float length = Utils.DistanceXZ(from, to);
            // One stroke every 1.4 m or less, both ends included. A 10 m path gives ceil(7.14) = 8
            // steps and 9 strokes.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / 1.4f));
            for (int i = 0; i <= steps; i++)
            {
                Vector3 pos = Vector3.Lerp(from, to, (float)i / steps);
                Paints.Enqueue(new TerrainJob { Pos = pos, Radius = width, Paint = paint });
            }
        }

        /// <summary>The height a pad is levelled to: the ground at its centre, counted twice, and around
        /// it; the land itself when that is too far off it.</summary>
        private static bool PadHeight(Vector3 origin, float radius, out float height)
        {
            height = 0f;
            if (!ZoneSystem.instance.GetGroundHeight(origin, out float middle))
            {
                return false;
            }

            // The centre counts twice. Up to eight samples on a ring at 0.75 × radius follow, and
            // unloaded ring samples are left out.
            float sum = middle * 2f;
            float count = 2f;
            for (int i = 0; i < 8 && radius > 0f; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Vector3 p = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * 0.75f;
                if (ZoneSystem.instance.GetGroundHeight(p, out float ground))
                {
                    sum += ground;
                    count++;
                }
            }

            // For example, a centre of 40 and eight ring samples averaging 42 give (80 + 336) / 10
            // = 41.6. The result is never below 30.6.
            height = Mathf.Max(sum / count, 30.6f);
            float natural = NaturalHeight(origin, radius);
            if (Mathf.Abs(height - natural) > MaxPadDrift)
            {
                Plugin.Log.LogWarning("Pad at " + origin.ToString("0") + ": the ground there is "
                                      + (height - natural).ToString("+0.0;-0.0")
                                      + " m off the land; levelling to the land instead");
                // When the current ground is more than 2.5 m off the natural land, the pad takes
                // the natural height.
                height = natural;
            }

            return true;
        }

        /// <summary>The generated land's height at a spot, averaged like a pad's.</summary>
        internal static float NaturalHeight(Vector3 origin, float radius)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null)
            {
                // Without a world generator, the input's own y is returned.
                return origin.y;
            }

            // Uses the generator's heights rather than the current ground, so dug or raised
            // terrain does not move it.
            float sum = generator.GetHeight(origin.x, origin.z) * 2f;
            float count = 2f;
            for (int i = 0; i < 8 && radius > 0f; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Vector3 p = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * 0.75f;
                sum += generator.GetHeight(p.x, p.z);
                count++;
            }

            return Mathf.Max(sum / count, 30.6f);
        }

        /// <summary>Levels again the pads next to a newly graded one.</summary>
        private static void RelevelNeighbours(Settlement s, Building added, Vector3 origin)
        {
            foreach (Building b in s.Buildings)
            {
                if (b == added || float.IsNaN(b.GroundY) || b.State == BuildingState.Destroyed)
                {
                    continue;
                }

                float radius = Blueprints.Radius(b.Kind);
                if (radius <= 0f)
                {
                    continue;
                }

                Vec2 offset = new(0f, 0f);
                if (b.Plot >= 0)
                {
                    Defs.PlotTransform(s, b.Plot, out offset, out _);
                }

                Vector3 pad = new(s.Pos.X + offset.X, b.GroundY, s.Pos.Z + offset.Z);
                // Pads whose centres lie within both radii plus 7 m of the new pad get a
                // level-only job at their own height.
                if (Utils.DistanceXZ(pad, origin) < Blueprints.Radius(added.Kind) + radius + 3f + 4f)
                {
                    EnqueueTerrain(new TerrainJob { Pos = pad, Radius = radius + PadMargin, LevelOnly = true });
                }
            }
        }

        internal static ZNetView PlaceTagged(Settlement s, int buildingId, string prefabName, Vector3 pos, Quaternion rot)
        {
            // Like Place, but the view is returned to the caller, which may be null.
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                if (MissingPrefabs.Add(prefabName))
                {
                    Plugin.Log.LogWarning("Blueprint prefab not found: " + prefabName);
                }
                return null;
            }

            ZNetView view = Object.Instantiate(prefab, pos, rot).GetComponent<ZNetView>();
            if (view != null && view.GetZDO() != null)
            {
                view.GetZDO().Set(HashSettlement, s.Id);
                view.GetZDO().Set(HashBuilding, buildingId);
            }

            _placedTotal++;
            _lastPlaced = Time.unscaledTime;
            return view;
        }

        internal static void RemoveObject(ZDO zdo)
        {
            RemoveZdo(zdo);
        }

        private static void Place(Settlement s, Building b, string prefabName, Vector3 pos, Quaternion rot)
        {
            // Farm fences in the way of a road or path are never placed.
            if (b.Kind == BuildingKind.Farm && prefabName == "wood_fence" && FenceInTheWay(s, pos, FencePaths(s)))
            {
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                if (MissingPrefabs.Add(prefabName))
                {
                    Plugin.Log.LogWarning("Blueprint prefab not found: " + prefabName);
                }
                return;
            }

            // Tagged with settlement and building id, so counting and removal find the piece after
            // a restart.
            ZNetView view = Object.Instantiate(prefab, pos, rot).GetComponent<ZNetView>();
            if (view != null && view.GetZDO() != null)
            {
                view.GetZDO().Set(HashSettlement, s.Id);
                view.GetZDO().Set(HashBuilding, b.Id);
            }

            _placedTotal++;
            _lastPlaced = Time.unscaledTime;
        }

        private static void RemovePieces(Settlement s, Building b, Vector3 origin)
        {
            RemoveTagged(s, origin, b.Id);
        }

        /// <summary>How far the ground under a pad strays from its floor height, at its centre and on a
        /// ring around it.</summary>
        internal static float PadDeviation(Settlement s, Building b)
        {
            float radius = Blueprints.Radius(b.Kind);
            if (float.IsNaN(b.GroundY) || radius <= 0f)
            {
                return 0f;
            }

            Vec2 offset = new(0f, 0f);
            if (b.Plot >= 0)
            {
                Defs.PlotTransform(s, b.Plot, out offset, out _);
            }

            Vector3 origin = new(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z);
            float worst = 0f;
            // Nine samples: eight on a ring at 0.8 × radius, then the centre (i = 8 with distance
            // 0). Unloaded samples are skipped, and a pad with no loaded sample reports 0.
            for (int i = 0; i < 9; i++)
            {
                float angle = i * Mathf.PI / 4f;
                float distance = i == 8 ? 0f : radius * 0.8f;
                if (ZoneSystem.instance.GetGroundHeight(
                        origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance, out float ground))
                {
                    worst = Mathf.Max(worst, Mathf.Abs(ground - b.GroundY));
                }
            }

            return worst;
        }

        /// <summary>Removes everything tagged with the settlement, its people too.</summary>
        internal static int SweepAway(Settlement s)
        {
            Vector3 centre = new(s.Pos.X, 0f, s.Pos.Z);
            SectorObjects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), SimulationDistance.OriginalDistance,
                SectorObjects);
            int removed = 0;
            foreach (ZDO zdo in SectorObjects.ToArray())
            {
                // Unlike RemoveTagged, NPCs tagged with the settlement are removed too.
                if (zdo.GetInt(HashSettlement, 0) == s.Id)
                {
                    RemoveZdo(zdo);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>Removes the settlement's pieces of one building, or of all when the id is 0.</summary>
        private static int RemoveTagged(Settlement s, Vector3 around, int buildingId)
        {
            SectorObjects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(around), SimulationDistance.OriginalDistance,
                SectorObjects);
            int removed = 0;
            foreach (ZDO zdo in SectorObjects.ToArray())
            {
                if (zdo.GetInt(HashSettlement, 0) != s.Id || Npcs.IsNpcPrefab(zdo.GetPrefab()))
                {
                    continue;
                }

                // A building id of 0 removes every piece of the settlement; NPCs are always left
                // standing.
                if (buildingId == 0 || zdo.GetInt(HashBuilding, 0) == buildingId)
                {
                    RemoveZdo(zdo);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>Removes trees, logs, rocks, destructibles and pickables that belong to no
        /// settlement.</summary>
        internal static void ClearVegetation(Vector3 pad, float radius)
        {
            // A set, because several colliders of one object lead to the same view.
            var found = new HashSet<ZNetView>();
            foreach (Collider collider in Physics.OverlapSphere(pad, radius))
            {
                ZNetView view = collider.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                GameObject go = view.gameObject;
                // Building pieces, characters and anything tagged with a settlement are never
                // cleared.
                if (go.GetComponent<Piece>() != null || go.GetComponent<Character>() != null ||
                    view.GetZDO().GetInt(HashSettlement, 0) != 0)
                {
                    continue;
                }

                if (go.GetComponentInChildren<TreeBase>() != null || go.GetComponentInChildren<TreeLog>() != null ||
                    go.GetComponentInChildren<Destructible>() != null || go.GetComponentInChildren<MineRock>() != null ||
                    go.GetComponentInChildren<MineRock5>() != null || go.GetComponentInChildren<Pickable>() != null)
                {
                    found.Add(view);
                }
            }

            foreach (ZNetView view in found)
            {
                // Ownership is claimed before the object is destroyed.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
            }
        }

        private static void EnqueueTerrain(TerrainJob job)
        {
            // Level-only jobs wait in their own queue, so ProcessPads can hold them back while
            // full grades still reach their tile.
            if (job.LevelOnly)
            {
                Flatten.Enqueue(job);
                return;
            }

            Terrain.Enqueue(job);
        }

        /// <summary>Whether work at a spot would reach a floor, and whether it is clear enough of pads
        /// to be smoothed.</summary>
        private static void PadsNear(Vector3 p, float radius, ref bool smooth, ref bool onFloor)
        {
            foreach (Settlement s in SimHost.Sim.State.Settlements)
            {
                // Pads of every settlement within 100 m count, not just the one being worked.
                if (s.Destroyed || Utils.DistanceXZ(p, new Vector3(s.Pos.X, 0f, s.Pos.Z)) > 100f)
                {
                    continue;
                }

                foreach (Building b in s.Buildings)
                {
                    float padRadius = Blueprints.Radius(b.Kind);
                    if (padRadius <= 0f || b.State == BuildingState.Destroyed || float.IsNaN(b.GroundY))
                    {
                        continue;
                    }

                    Vec2 offset = new(0f, 0f);
                    if (b.Plot >= 0)
                    {
                        Defs.PlotTransform(s, b.Plot, out offset, out _);
                    }

                    float distance = Utils.DistanceXZ(p, new Vector3(s.Pos.X + offset.X, 0f, s.Pos.Z + offset.Z));
                    // Within the pad radius + 0.5 m plus the work radius, the work would reach the
                    // floor.
                    if (distance < padRadius + 0.5f + radius)
                    {
                        onFloor = true;
                    }

                    // Within the pad radius + 1.5 + 3 m plus the work radius, smoothing is turned
                    // off.
                    if (distance < padRadius + PadMargin + radius + 3f)
                    {
                        smooth = false;
                    }
                }
            }
        }

        /// <summary>Whether a compiler was worked too recently or its tile is still rebuilding.</summary>
        private static bool Settling(TerrainComp comp)
        {
            float at;
            if (FixedSettle > 0f)
            {
                return TerrainBusyAt.TryGetValue(comp, out at) && Time.time < at + FixedSettle;
            }

            // A compiler worked in the last two frames is busy; after that, a pending rebuild of
            // its tile keeps it busy.
            if (TerrainBusy.TryGetValue(comp, out at) && Time.frameCount < at + 2f)
            {
                return true;
            }

            Heightmap tile = TerrainHeightmap(comp);
            return tile != null && tile.m_doLateUpdate != 0;
        }

        /// <summary>Whether the tile has a saved compiler that is not loaded yet.</summary>
        private static bool SavedCompilerExists(Heightmap hm)
        {
            if (hm.m_terrainCompilerPrefab == null)
            {
                return false;
            }

            // Looks for a ZDO of the tile's compiler prefab within the tile's square.
            int prefab = StringExtensionMethods.GetStableHashCode(hm.m_terrainCompilerPrefab.name);
            Vector3 tilePos = hm.transform.position;
            float half = hm.m_width * hm.m_scale * 0.5f;
            CompilerScan.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(tilePos), SimulationDistance.OriginalDistance,
                CompilerScan);
            foreach (ZDO zdo in CompilerScan)
            {
                if (zdo.GetPrefab() != prefab)
                {
                    continue;
                }

                Vector3 pos = zdo.GetPosition();
                if (Mathf.Abs(pos.x - tilePos.x) <= half && Mathf.Abs(pos.z - tilePos.z) <= half)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The owned, initialised compilers of every tile in reach, creating missing ones where
        /// that is safe. False if any tile cannot be worked yet.</summary>
        private static bool Compilers(Vector3 pos, float radius, List<TerrainComp> compilers)
        {
            Heightmaps.Clear();
            // The output list may be left partly filled when false is returned.
            compilers.Clear();
            Heightmap.FindHeightmap(pos, radius, Heightmaps);
            if (Heightmaps.Count == 0)
            {
                return false;
            }

            foreach (Heightmap tile in Heightmaps)
            {
                TerrainComp comp = TerrainComp.FindTerrainCompiler(tile.transform.position);
                if (comp == null)
                {
                    // A saved compiler that has not loaded yet must not be shadowed by a new one.
                    // A client also waits for the area to be ready first.
                    if (SavedCompilerExists(tile) || !Net.IsHost && !ZNetScene.instance.IsAreaReady(tile.transform.position))
                    {
                        return false;
                    }

                    if (!Net.IsHost)
                    {
                        // A client creates a compiler only 25 s after first seeing the tile
                        // without one.
                        int id = tile.GetInstanceID();
                        if (!TileSeen.TryGetValue(id, out float seen))
                        {
                            TileSeen[id] = Time.time;
                            return false;
                        }

                        if (Time.time - seen < 25f)
                        {
                            return false;
                        }
                    }

                    comp = tile.GetAndCreateTerrainCompiler();
                }

                if (comp == null || !TerrainInitialized(comp))
                {
                    return false;
                }

                if (!comp.IsOwner())
                {
                    // Only a host that plays alone, with no peers and not dedicated, claims a
                    // compiler it does not own.
                    if (!Net.IsHost || Net.IsDedicated || ZNet.instance.GetPeers().Count != 0)
                    {
                        return false;
                    }

                    ZNetView view = comp.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        return false;
                    }

                    view.ClaimOwnership();
                    if (!comp.IsOwner())
                    {
                        return false;
                    }
                }

                // True only once every tile in reach has an owned, initialised compiler.
                compilers.Add(comp);
            }

            return true;
        }

        private static void ProcessPaints(List<TerrainComp> compilers)
        {
            PaintedCompilers.Clear();
            float start = Time.realtimeSinceStartup;
            // At most 48 strokes a frame, and the loop stops after 3 ms of real time.
            for (int left = Mathf.Min(Paints.Count, 48); left > 0; left--)
            {
                if (Time.realtimeSinceStartup - start > 0.003f)
                {
                    break;
                }

                TerrainJob job = Paints.Dequeue();
                // Road strokes wait for their road bed. Every stroke waits for ground, workable
                // compilers and settled tiles.
                if (job.RoadKey != 0L && !Roads.BedReady(job.Pos, job.Radius + 1f) ||
                    !ZoneSystem.instance.GetGroundHeight(job.Pos, out float ground) ||
                    !Compilers(job.Pos, job.Radius + 1f, compilers) || compilers.Exists(Settling))
                {
                    if (StillWaiting(ref job))
                    {
                        // Put back at the end of the queue until its 180 s run out.
                        Paints.Enqueue(job);
                    }
                    else if (job.RoadKey != 0L)
                    {
                        Roads.Unpaint(job.RoadKey);
                    }
                    continue;
                }

                // Strokes on ground below 30.2 are dropped without painting.
                if (ground < 30.2f)
                {
                    continue;
                }

                Vector3 at = job.Pos;
                at.y = ground;
                if (Roads.PlayerBuilt(at, job.Radius + 1f))
                {
                    if (job.RoadKey != 0L)
                    {
                        Roads.Unpaint(job.RoadKey);
                    }
                    continue;
                }

                var settings = new TerrainOp.Settings
                {
                    m_level = false,
                    m_smooth = false,
                    m_paintCleared = true,
                    m_paintType = job.Paint == 2 ? TerrainModifier.PaintType.Paved : TerrainModifier.PaintType.Dirt,
                    m_paintRadius = job.Radius
                };
                object[] args = { at, Vector3.zero, settings };
                // Painted on every compiler in reach, so strokes across a tile edge match on both
                // sides.
                foreach (TerrainComp comp in compilers)
                {
                    TerrainPaintBrush.Invoke(comp, args);
                    PaintedCompilers.Add(comp);
                }
            }

            foreach (TerrainComp comp in PaintedCompilers)
            {
                SaveTerrainTile(comp, true);
            }
        }

        /// <summary>Runs one grade or smooth, then the pad queues and the paints.</summary>
        private static void ProcessTerrain()
        {
            // Shares one compiler list across all jobs of the frame. Each Compilers call refills
            // it.
            List<TerrainComp> compilers = JobCompilers;
            int done = 0;
            // At most one grade or smooth is carried out per frame, with up to six jobs looked at.
            for (int tries = 0; tries < 6 && Smooths.Count > 0 && done < 1; tries++)
            {
                TerrainJob job = Smooths[0];
                Smooths.RemoveAt(0);
                // For its first 45 s a job yields to any pad job that reaches its tile; after that
                // it runs regardless.
                if (Time.time - job.Queued < 45f &&
                    (WorkReachesTile(Terrain, job.Pos, job.Radius) || WorkReachesTile(Flatten, job.Pos, job.Radius)))
                {
                    Smooths.Add(job);
                    continue;
                }

                // Smoothing grades need compilers 4 m beyond their radius, other jobs 1 m.
                if (!Compilers(job.Pos, job.Radius + (job.Grade && job.Smooth ? 4f : 1f), compilers))
                {
                    if (StillWaiting(ref job))
                    {
                        Smooths.Add(job);
                    }
                    else
                    {
                        _gradeDrops++;
                    }
                    continue;
                }

                if (compilers.Exists(Settling))
                {
                    // Busy tiles send the job back without starting its give-up clock.
                    Smooths.Add(job);
                    continue;
                }

                Vector3 at = job.Pos;
                if (!ZoneSystem.instance.GetGroundHeight(at, out float ground))
                {
                    if (StillWaiting(ref job))
                    {
                        Smooths.Add(job);
                    }
                    else
                    {
                        _gradeDrops++;
                    }
                    continue;
                }

                if (ground < 30.2f)
                {
                    _gradeDrops++;
                    continue;
                }

                TerrainOp.Settings settings;
                if (job.Grade)
                {
                    float natural = NaturalHeight(job.Pos, job.Radius * 0.5f);
                    // A grade is refused if it would sit more than its drift (4 m when none was
                    // given) from the natural land, or below 30.3.
                    if (Mathf.Abs(job.Pos.y - natural) > (job.Drift > 0f ? job.Drift : 4f) || job.Pos.y < 30.3f)
                    {
                        _gradesRefused++;
                        Plugin.Log.LogWarning("Refused to grade ground at " + job.Pos.ToString("0") + " to "
                                              + job.Pos.y.ToString("0.0") + " m, "
                                              + (job.Pos.y - natural).ToString("+0.0;-0.0") + " m off the land");
                        continue;
                    }

                    bool smooth = job.Smooth;
                    bool reachesFloor = false;
                    PadsNear(job.Pos, job.Radius, ref smooth, ref reachesFloor);
                    if (reachesFloor)
                    {
                        _gradesRefused++;
                        Plugin.Log.LogWarning("Refused to grade ground at " + job.Pos.ToString("0")
                                              + ": it would reach a building's floor");
                        continue;
                    }

                    if (job.Blend)
                    {
                        // A blend only runs where smoothing is still allowed after PadsNear.
                        if (!smooth)
                        {
                            _gradesRefused++;
                            continue;
                        }

                        settings = new TerrainOp.Settings
                        {
                            m_level = false,
                            m_smooth = true,
                            m_smoothRadius = job.Radius,
                            m_smoothPower = 3f,
                            m_paintCleared = false
                        };
                    }
                    else
                    {
                        // A grade levels within its radius and smooths 3 m further, unless
                        // smoothing was turned off.
                        settings = new TerrainOp.Settings
                        {
                            m_level = true,
                            m_levelRadius = job.Radius,
                            m_square = false,
                            m_smooth = smooth,
                            m_smoothRadius = job.Radius + 3f,
                            m_smoothPower = 3f,
                            m_paintCleared = false
                        };
                    }
                }
                else
                {
                    // A plain smooth works at the current ground height, so its queued y does not
                    // matter.
                    at.y = ground;
                    settings = new TerrainOp.Settings
                    {
                        m_level = false,
                        m_smooth = true,
                        m_smoothRadius = job.Radius,
                        m_smoothPower = 3f,
                        m_paintCleared = false
                    };
                }

                foreach (TerrainComp comp in compilers)
                {
                    TerrainDoOperation.Invoke(comp, new object[] { at, Vector3.zero, settings });
                    TerrainBusy[comp] = Time.frameCount;
                    TerrainBusyAt[comp] = Time.time;
                }

                // The worked area is recorded for HealSeams, using the larger of the level and
                // smooth radii.
                Mark(ModWorked, at, Mathf.Max(settings.m_level ? settings.m_levelRadius : 0f,
                    settings.m_smooth ? settings.m_smoothRadius : 0f));
                done++;
                if (job.Grade)
                {
                    _gradesDone++;
                    if (_gradeLog < 40)
                    {
                        Plugin.Log.LogInfo("grade at " + job.Pos.ToString("0.0") + " to " + job.Pos.y.ToString("0.00")
                                           + " (was " + ground.ToString("0.00") + ", r " + job.Radius.ToString("0.0")
                                           + ", smooth " + settings.m_smooth + ")");
                    }
                    _gradeLog++;
                }
            }

            ProcessPads(Terrain, compilers);
            ProcessPads(Flatten, compilers);
            ProcessPaints(compilers);
        }

        /// <summary>Levels up to two pads of a queue.</summary>
        private static void ProcessPads(Queue<TerrainJob> queue, List<TerrainComp> compilers)
        {
            int done = 0;
            // At most twelve jobs are looked at and two carried out per queue per frame.
            for (int left = Mathf.Min(queue.Count, 12); left > 0 && done < 2; left--)
            {
                TerrainJob job = queue.Dequeue();
                // Level-only jobs wait while a full grade still reaches their tile, so their level
                // is the last word on the floor.
                if (job.LevelOnly && WorkReachesTile(Terrain, job.Pos, job.Radius))
                {
                    queue.Enqueue(job);
                    continue;
                }

                // Full grades smooth 4 m beyond their radius, so their compilers are gathered that
                // far out.
                if (!Compilers(job.Pos, job.Radius + (job.LevelOnly ? 1f : 4f), compilers) || compilers.Exists(Settling))
                {
                    if (StillWaiting(ref job))
                    {
                        queue.Enqueue(job);
                    }
                    else
                    {
                        _gradeDrops++;
                        Plugin.Log.LogWarning("Gave up ground work at " + job.Pos.ToString("0")
                                              + ": its terrain was not ready or not ours");
                    }
                    continue;
                }

                // Level-only jobs compare against the natural land averaged over half their
                // radius; full grades use the whole radius.
                float natural = NaturalHeight(job.Pos, job.LevelOnly ? job.Radius * 0.5f : job.Radius);
                if (Mathf.Abs(job.Pos.y - natural) > 4f && !AllowDeepDig)
                {
                    Plugin.Log.LogWarning("Refused to level ground at " + job.Pos.ToString("0") + " to "
                                          + job.Pos.y.ToString("0.0") + " m, "
                                          + (job.Pos.y - natural).ToString("+0.0;-0.0") + " m off the land");
                    continue;
                }

                AllowDeepDig = false;
                // Settle jobs from SettlePads set the vertices directly instead of running a
                // level.
                if (job.LevelOnly && job.NoPaint)
                {
                    FlattenPad(job, compilers);
                    Mark(ModWorked, job.Pos, job.Radius);
                    done++;
                    continue;
                }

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
                    TerrainBusy[comp] = Time.frameCount;
                    TerrainBusyAt[comp] = Time.time;
                    // Pad banks on this tile are marked stale for Roads.
                    Roads.InvalidatePadBanks(TerrainHeightmap(comp));
                }

                Mark(ModWorked, job.Pos, settings.m_smooth ? settings.m_smoothRadius : settings.m_levelRadius);
                done++;
            }
        }

        /// <summary>Sets every vertex within the pad to its height.</summary>
        private static void FlattenPad(TerrainJob job, List<TerrainComp> compilers)
        {
            foreach (TerrainComp comp in compilers)
            {
                Heightmap tile = TerrainHeightmap(comp);
                if (tile == null)
                {
                    continue;
                }

                Vector3 tilePos = tile.transform.position;
                float half = tile.m_width * tile.m_scale * 0.5f;
                int width = tile.m_width;
                bool changed = false;
                // Every vertex of the tile within the job radius is set to the pad height, and
                // each one SetTerrainVertex reports as changed is recorded as worked.
                for (int z = 0; z <= width; z++)
                {
                    for (int x = 0; x <= width; x++)
                    {
                        Vector3 vertex = new(tilePos.x + x * tile.m_scale - half, 0f, tilePos.z + z * tile.m_scale - half);
                        if (Utils.DistanceXZ(vertex, job.Pos) > job.Radius)
                        {
                            continue;
                        }

                        float height = tilePos.y + tile.GetHeight(x, z);
                        if (Roads.SetTerrainVertex(comp, z * (width + 1) + x, height, job.Pos.y))
                        {
                            NoteModVertex(vertex);
                            changed = true;
                        }
                    }
                }

                if (changed)
                {
                    // A tile is saved and its pad banks marked stale only if some vertex changed.
                    SaveTerrainTile(comp, false);
                    Roads.InvalidatePadBanks(tile);
                }
            }
        }

        private static List<ZDO> FindInhabitants(Settlement s, Vector3 centre)
        {
            SectorObjects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), SimulationDistance.OriginalDistance,
                SectorObjects);
            var found = new List<ZDO>();
            foreach (ZDO zdo in SectorObjects)
            {
                // Only the settlement's own NPC prefabs count, and temporary roles are left out.
                if (zdo.GetInt(HashSettlement, 0) == s.Id && Npcs.IsNpcPrefab(zdo.GetPrefab()) &&
                    !Npcs.IsTemporary((NpcRole)zdo.GetInt(FactionMember.HashRole, 0)))
                {
                    found.Add(zdo);
                }
            }

            return found;
        }

        /// <summary>Keeps the settlement's chief, guards, villagers and envoy in line with its
        /// population, removing the extra and spawning up to three missing ones a pass.</summary>
        private static void SyncInhabitants(Settlement s, Vector3 centre)
        {
            if (!ZNetScene.instance.IsAreaReady(centre))
            {
                return;
            }

            s.NpcRefs.Clear();
            int shown = 0;
            int guardsWanted = 0;
            if (!s.Destroyed && s.Population >= 1f)
            {
                // Shown people are the rounded population, from 1 up to the configured maximum; a
                // population under 1 or a destroyed settlement shows no one.
                shown = Mathf.Clamp(Mathf.RoundToInt(s.Population), 1, ModConfig.MaxVisibleNpcs.Value);
                // Guards are the rounded soldiers, capped at two thirds of the non-chiefs (integer
                // division), and at least one from three people up. For example, 7 shown and 2
                // soldiers give min(2, 4) = 2 guards and 7 - 1 - 2 = 4 villagers.
                guardsWanted = Mathf.Min(Mathf.RoundToInt(s.Soldiers), Mathf.Max(0, (shown - 1) * 2 / 3));
                if (shown >= 3)
                {
                    guardsWanted = Mathf.Max(guardsWanted, 1);
                }
            }

            int villagersWanted = Mathf.Max(0, shown - 1 - guardsWanted);
            int chiefs = 0;
            int guards = 0;
            int villagers = 0;
            int envoys = 0;
            bool envoyWanted = EnvoyPost.Wanted(s) && shown > 0 && EnvoyPost.PostOf(s, out _, out _);
            foreach (ZDO zdo in FindInhabitants(s, centre))
            {
                NpcRole role = (NpcRole)zdo.GetInt(FactionMember.HashRole, 0);
                bool foreign = zdo.GetInt(FactionMember.HashFaction, 0) != s.FactionId;
                if (role == NpcRole.Envoy)
                {
                    // One envoy of the owning faction is kept, and only while a post is wanted and
                    // found.
                    if (foreign || !envoyWanted || envoys >= 1)
                    {
                        RemoveZdo(zdo);
                    }
                    else
                    {
                        envoys++;
                    }
                    continue;
                }

                // NPCs of another faction and those beyond their role's quota are removed. With no
                // one shown, every quota is 0 and all are removed.
                bool keep = !foreign &&
                            (role == NpcRole.Chief && chiefs < (shown > 0 ? 1 : 0) ||
                             role == NpcRole.Guard && guards < guardsWanted ||
                             role == NpcRole.Villager && villagers < villagersWanted);
                if (!keep)
                {
                    RemoveZdo(zdo);
                }
                else if (role == NpcRole.Chief)
                {
                    chiefs++;
                }
                else if (role == NpcRole.Guard)
                {
                    guards++;
                }
                else
                {
                    villagers++;
                }
            }

            if (shown == 0)
            {
                return;
            }

            // For 120 s after a settler's death, no one is spawned.
            if (LastDeath.TryGetValue(s.Id, out float died) && Time.time - died < 120f)
            {
                return;
            }

            if (envoyWanted && envoys == 0 && EnvoyPost.PostOf(s, out Vector3 post, out _))
            {
                // The envoy is spawned exactly at its post.
                SpawnNpc(s, post, NpcRole.Envoy, true);
            }

            // Up to three spawns per pass, chief first, then guards, then villagers. A failed
            // spawn ends the pass.
            for (int n = 0; n < 3; n++)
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
                    if (villagers >= villagersWanted)
                    {
                        break;
                    }

                    role = NpcRole.Villager;
                    villagers++;
                }

                if (!SpawnNpc(s, centre, role))
                {
                    break;
                }
            }
        }

        private static bool SpawnNpc(Settlement s, Vector3 centre, NpcRole role, bool exactly = false)
        {
            GameObject prefab = Npcs.PrefabFor(SimHost.Sim.State.GetFaction(s.FactionId));
            if (prefab == null)
            {
                return false;
            }

            float angle = Random.Range(0f, Mathf.PI * 2f);
            // Envoys spawn at the given spot. Campaign camps spawn 2.2 to 3.8 m out, the chief 3
            // to 5 m, everyone else 4 to 8 m.
            float distance = exactly ? 0f
                : s.CampaignId != 0 ? Random.Range(2.2f, 3.8f)
                : role == NpcRole.Chief ? Random.Range(3f, 5f)
                : Random.Range(4f, 8f);
            Vector3 pos = centre + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            return SpawnAt(prefab, pos, s, role) != null;
        }

        /// <summary>One member of the settlement in the role, at the spot on the ground; null where
        /// there is no ground or the instance is not a networked faction member.</summary>
        internal static FactionMember SpawnAt(GameObject prefab, Vector3 pos, Settlement s, NpcRole role)
        {
            if (!ZoneSystem.instance.GetGroundHeight(pos, out float ground))
            {
                return null;
            }

            // Set 0.3 m above the ground.
            pos.y = ground + 0.3f;
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            FactionMember member = go.GetComponent<FactionMember>();
            ZNetView view = go.GetComponent<ZNetView>();
            if (member == null || view == null || view.GetZDO() == null)
            {
                // An instance lacking a faction member or a network ZDO is destroyed and counts as
                // a failure.
                Object.Destroy(go);
                return null;
            }

            // Each spawn gets a random seed from 1 upward.
            member.Setup(s.FactionId, s.Id, role, Random.Range(1, int.MaxValue));
            return member;
        }

        private static void RemoveZdo(ZDO zdo)
        {
            // Used for every removal, not only NPCs. A loaded instance is claimed and destroyed
            // through the scene.
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view != null)
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }

            // An object that is not instantiated is removed by taking ownership of its ZDO and
            // destroying the ZDO.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// One tile's copy of a seam vertex: the compiler, the vertex index and the current height.
        /// </summary>
        private struct SeamVertex
        {
            public TerrainComp Compiler;
            public int Index;
            public float Height;
        }

        /// <summary>
        /// One unit of terrain work. Pos.y is the target height for levels and grades. A GiveUpAt
        /// of 0 means the job has not waited yet.
        /// </summary>
        private struct TerrainJob
        {
            public Vector3 Pos;
            public float Radius;
            public float GiveUpAt;
            public bool LevelOnly;
            /// <summary>
            /// 2 paints paving and any other value paints dirt.
            /// </summary>
            public int Paint;
            public bool NoPaint;
            /// <summary>
            /// Grade jobs level to Pos.y. Blend turns a grade into a smooth-only pass, and Smooth
            /// lets a grade smooth around its level.
            /// </summary>
            public bool Grade;
            public bool Smooth;
            public bool Blend;
            public long RoadKey;
            /// <summary>
            /// Largest allowed distance from the natural land; 0 means the default of 4 m.
            /// </summary>
            public float Drift;
            /// <summary>
            /// When the job was queued, for the 45 s yield to pad work in ProcessTerrain.
            /// </summary>
            public float Queued;
        }
    }
}
