/*
 * developer probes that each return a report string, reading game state through the local player,
 * settlement members and the prefab databases. Frame feeds a rolling five-second timing window
 * that Perf reports. Hoe, HoeRun and HoeCheck share the _hoe fields, so HoeCheck only means
 * something after Hoe has started a run and its strokes have drained. ShieldFit and Track start
 * coroutines on Plugin.Instance that sample every physics step and leave their reports in _fit and
 * _track; calling the same command without a duration returns that report, and the _fitting and
 * _tracking flags keep a second run from starting. The rest run at once: seam and crowd checks, a
 * material and light dump that is also written to disk, stamina and damage measurements that put
 * back what they change, and a stocked test chest whose Container stays in TestChest for
 * ChestInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions {
    /// <summary>
    /// all state is static, so results and running probes are shared across the whole session and
    /// last until overwritten
    /// </summary>
    internal static class DevProbes {
        /// <summary>
        /// invariant culture for every number parsed or formatted here, so decimals use a point
        /// whatever the system locale
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static int FolkShots;
        public static string LastShooter = "-";
        /// <summary>
        /// set by PlaceTradeChest and read by ChestInfo; null until a chest has been placed, and
        /// also when the placed prefab had no Container
        /// </summary>
        public static Container TestChest;

        /// <summary>
        /// running sums for the current timing window, reset each time a window closes
        /// </summary>
        private static float _frames;
        private static float _frameSum;
        private static float _frameWorst;
        private static float _windowStart;
        /// <summary>
        /// results of the last closed window, which Perf shows; both stay 0 until the first window
        /// closes
        /// </summary>
        private static float _lastAvg;
        private static float _lastWorst;

        /// <summary>
        /// true while the matching coroutine runs; Track and ShieldFit then answer with a busy
        /// message instead of starting another run
        /// </summary>
        private static bool _tracking;
        private static bool _fitting;
        /// <summary>
        /// a 5 cm margin: less room than this between forearm and board counts as a clip, and a
        /// height gap above it marks a tile edge torn in Seams
        /// </summary>
        private const float ArmRadius = 0.05f;
        /// <summary>
        /// last finished track report, returned by Track when it is called without a duration
        /// </summary>
        private static string _track = "no track taken yet; start one with: track <seconds>";

        /// <summary>
        /// adds one frame's unscaled duration, so pausing or slow motion doesn't skew it; once 5 s
        /// of unscaled time have passed since the window began, the window is published. Example:
        /// 300 frames summing 5000 ms publish an average of 16.7 ms
        /// </summary>
        public static void Frame() {
            // with dev tools off nothing accumulates, and Perf keeps showing the last window
            // published while they were on
            if (!ModConfig.DevTools.Value) return;
            float ms = Time.unscaledDeltaTime * 1000f;
            _frames++;
            _frameSum += ms;
            _frameWorst = Mathf.Max(_frameWorst, ms);
            // _windowStart begins at 0, so the first window closes on the first call at 5 s or
            // more of unscaled time, however few frames it counted
            if (Time.unscaledTime - _windowStart < 5f) return;
            // _frames was just incremented, so it is at least 1 here; the Max only shields the
            // division
            _lastAvg = _frameSum / Mathf.Max(1f, _frames);
            _lastWorst = _frameWorst;
            // chained assignment zeroes all three sums for the next window
            _frameWorst = _frameSum = _frames = 0f;
            _windowStart = Time.unscaledTime;
        }

        /// <summary>
        /// fps is 1000 over the average, e.g. 16.7 ms gives 60; before any window has closed the
        /// average is 0 and fps shows 0 instead of dividing by zero
        /// </summary>
        public static string Perf() => "last 5 s: average frame " + _lastAvg.ToString("0.0", Inv) + " ms ("
            + (_lastAvg > 0f ? 1000f / _lastAvg : 0f).ToString("0", Inv) + " fps), worst frame " + _lastWorst.ToString("0", Inv) + " ms; "
            + Materializer.Describe();

        /// <summary>
        /// shared by Hoe, HoeRun and HoeCheck: centre of the square at target height, the target
        /// height, half the side, the SeamsHealed count at the start, and strokes still to apply
        /// </summary>
        private static UnityEngine.Vector3 _hoeCentre;
        private static float _hoeHeight;
        private static float _hoeHalf;
        private static int _hoeSeams;
        private static int _hoeLeft;
        /// <summary>
        /// number of the latest HoeRun; an older run stops at its next stroke once a newer one
        /// has begun
        /// </summary>
        private static int _hoeRun;

        /// <summary>
        /// a[1] is half the square's side, a[2] the offset added to the ground height under the
        /// chosen point to get the target level, and an optional a[3] of border moves the square
        /// onto a zone edge; float.Parse throws on text that isn't a number
        /// </summary>
        public static string Hoe(string[] a) {
            Player p = Player.m_localPlayer;
            if (p == null || a.Length < 3) return "hoe <half size> <height> [border]";
            // looked up before the run so the report can name the piece; with none found the run
            // still starts but only counts its strokes down
            GameObject level = HoeLevelPiece();
            float half = float.Parse(a[1], Inv);
            float margin = float.Parse(a[2], Inv);
            Vector3 pos = p.transform.position;
            // x moves 32 m from the zone's centre position toward the player's side, so the square
            // straddles that line, which HoeCheck's border figure samples
            if (a.Length > 3 && a[3] == "border") {
                Vector3 zc = ZoneSystem.GetZonePos(ZoneSystem.GetZone(pos));
                pos.x = zc.x + (pos.x >= zc.x ? 32f : -32f);
                // tries z offsets 0, -4, +4, -8, +8 and so on up to ±40 m, taking the first point
                // Roads.OnRoad rejects for a reach of 1.5 times the half size plus 6 m (13.5 m for
                // half 5); if all 21 are on a road, z stays at the player's and only x has moved
                for (int i = 0; i <= 20; i++) {
                    // integer division makes (i+1)/2 run 0, 1, 1, 2, 2 and odd i flip the sign,
                    // e.g. i=3 gives 2*4*-1 = -8
                    float step = ((i + 1) / 2) * 4f * (i % 2 == 0 ? 1f : -1f);
                    Vector3 q = new Vector3(pos.x, 0f, pos.z + step);
                    if (!Roads.OnRoad(q, half * 1.5f + 6f)) { pos = q; break; }
                }
            }
            // the target is the ground height at the final point plus the offset, e.g. ground 30
            // and offset 0.5 level to 30.5
            if (!ZoneSystem.instance.GetGroundHeight(pos, out float gy)) return "no ground there";
            _hoeCentre = new Vector3(pos.x, gy + margin, pos.z);
            _hoeHeight = gy + margin;
            _hoeHalf = half;
            // snapshot so HoeCheck can report how many seams Materializer mended since this run
            // began
            _hoeSeams = Materializer.SeamsHealed;
            // the strokes are applied over time by the coroutine; this call returns at once
            Plugin.Instance.StartCoroutine(HoeRun(level));
            return "levelling a " + (half * 2f).ToString("0", Inv) + " m square at " + _hoeCentre.ToString("0.0") + " to " + _hoeHeight.ToString("0.00", Inv) + " m with "
                + (level != null ? level.name : "no registered hoe terrain operation; " + HoePieces());
        }

        /// <summary>
        /// walks the Hoe item's build piece table: first choice is a piece whose TerrainOp levels
        /// without raising, then any piece with a TerrainOp; null when the Hoe, its ItemDrop or its
        /// piece table is absent. The true argument also finds ops on inactive children
        /// </summary>
        private static GameObject HoeLevelPiece() {
            GameObject hoe = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hoe") : null;
            ItemDrop d = hoe != null ? hoe.GetComponent<ItemDrop>() : null;
            PieceTable t = d != null ? d.m_itemData.m_shared.m_buildPieces : null;
            if (t == null) return null;
            foreach (GameObject p in t.m_pieces) {
                TerrainOp op = p != null ? p.GetComponentInChildren<TerrainOp>(true) : null;
                if (op != null && op.m_settings.m_level && !op.m_settings.m_raise) return p;
            }
            foreach (GameObject p in t.m_pieces)
                if (p != null && p.GetComponentInChildren<TerrainOp>(true) != null) return p;
            return null;
        }

        /// <summary>
        /// fallback text for the Hoe report that lists every piece with its TerrainOp flags, to
        /// show why none was picked
        /// </summary>
        private static string HoePieces() {
            GameObject hoe = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hoe") : null;
            ItemDrop d = hoe != null ? hoe.GetComponent<ItemDrop>() : null;
            PieceTable t = d != null ? d.m_itemData.m_shared.m_buildPieces : null;
            if (t == null) return "piece table is missing";
            System.Text.StringBuilder sb = new System.Text.StringBuilder("pieces:");
            foreach (GameObject p in t.m_pieces) {
                if (p == null) continue;
                TerrainOp op = p.GetComponentInChildren<TerrainOp>(true);
                sb.Append(" " + p.name + (op == null ? "(no op)" : "(level " + op.m_settings.m_level + ", raise " + op.m_settings.m_raise + ", smooth " + op.m_settings.m_smooth + ")"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// the copy is made under an inactive holder, so it is inactive in the hierarchy and its
        /// components don't wake before the settings below are written; Instantiate makes a copy,
        /// so the prefab's own settings are left untouched
        /// </summary>
        private static void LevelStroke(GameObject level, Vector3 at) {
            GameObject holder = new GameObject("lf_hoe_holder");
            holder.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(level, holder.transform);
            copy.transform.position = at;
            TerrainOp terrainOp = copy.GetComponentInChildren<TerrainOp>(true);
            terrainOp.m_settings.m_level = true;
            terrainOp.m_settings.m_raise = false;
            // a 2 m radius on a 2 m stroke grid from HoeRun, so each stroke overlaps its
            // neighbours
            terrainOp.m_settings.m_levelRadius = 2f;
            terrainOp.m_settings.m_square = false;
            terrainOp.m_settings.m_smooth = true;
            terrainOp.m_settings.m_smoothRadius = 3f;
            terrainOp.m_settings.m_smoothPower = 3f;
            terrainOp.m_settings.m_paintCleared = true;
            terrainOp.m_settings.m_paintType = TerrainModifier.PaintType.Dirt;
            terrainOp.m_settings.m_paintRadius = 2f;
            // unparenting keeps the world position and makes the copy active, so it runs with
            // these settings; it must come before the holder is destroyed, or the copy would be
            // destroyed with it
            copy.transform.SetParent(null, true);
            UnityEngine.Object.Destroy(holder);
        }

        /// <summary>
        /// builds a grid of stroke points 2 m apart over the square and applies them one by one;
        /// the 0.01 slack keeps the far edge despite float drift, e.g. half 5 gives x and z of -5,
        /// -3, -1, 1, 3, 5, so 36 strokes
        /// </summary>
        private static IEnumerator HoeRun(GameObject level) {
            int run = ++_hoeRun;
            List<Vector3> strokes = new List<Vector3>();
            for (float x = -_hoeHalf; x <= _hoeHalf + 0.01f; x += 2f)
                for (float z = -_hoeHalf; z <= _hoeHalf + 0.01f; z += 2f)
                    strokes.Add(_hoeCentre + new Vector3(x, 0f, z));
            // counts down per stroke; HoeCheck won't measure until it reaches 0
            _hoeLeft = strokes.Count;
            foreach (Vector3 at in strokes) {
                if (run != _hoeRun) yield break;
                if (level != null) LevelStroke(level, at);
                _hoeLeft--;
                // one stroke every 0.3 s of real time, so 36 strokes take about 11 s
                yield return new WaitForSecondsRealtime(0.3f);
            }
        }

        /// <summary>
        /// samples ground height on a 0.5 m grid across the levelled square and reports the largest
        /// departure from the target height
        /// </summary>
        public static string HoeCheck() {
            // a half size of 0 also reads as no run
            if (_hoeHalf <= 0f) return "no hoe run yet";
            if (_hoeLeft > 0) return "still levelling, " + _hoeLeft + " strokes left";
            // keeps 2.5 m in from the sides so the smoothed rim isn't measured, e.g. half 5
            // samples from -2.5 to 2.5; with a half size under 2.5 nothing is sampled and both
            // figures stay 0
            float inside = _hoeHalf - 2.5f;
            float worst = 0f;
            float borderWorst = 0f;
            for (float x = -inside; x <= inside + 0.01f; x += 0.5f)
                for (float z = -inside; z <= inside + 0.01f; z += 0.5f) {
                    float h;
                    // points with no ground reading are skipped
                    if (!ZoneSystem.instance.GetGroundHeight(_hoeCentre + new Vector3(x, 0f, z), out h)) continue;
                    float off = Mathf.Abs(h - _hoeHeight);
                    worst = Mathf.Max(worst, off);
                    // |x| under about 1 m is the strip either side of the square's centre line in
                    // x, which is the zone edge when the border option placed it
                    if (Mathf.Abs(x) < 1.01f) borderWorst = Mathf.Max(borderWorst, off);
                }
            return "hoed square: worst off its level " + worst.ToString("0.00", Inv) + " m, within 1 m of the tile border " + borderWorst.ToString("0.00", Inv) + " m; seams the mod mended since "
                + (Materializer.SeamsHealed - _hoeSeams);
        }

        //between every pair of loaded tiles, the edge vertices of one tile are compared against the
        //neighbouring tile's surface at the same point
        public static string Seams(float radius) {
            // each tile tests only its +x edge (side 0) and +z edge (side 1); its -x and -z edges
            // are tested when the neighbour on that side is walked, so a shared edge is counted
            // once when both tiles are in range
            Player player = Player.m_localPlayer;
            if (player == null) return "no player";
            List<Heightmap> maps = new List<Heightmap>();
            List<Heightmap> near = new List<Heightmap>();
            Heightmap.FindHeightmap(player.transform.position, radius, maps);
            int checkedEdges = 0;
            int badEdges = 0;
            float worst = 0f;
            Vector3 worstAt = Vector3.zero;
            System.Text.StringBuilder bad = new System.Text.StringBuilder();
            foreach (Heightmap hm in maps) {
                int w = hm.m_width;
                // half the tile's side in world units, e.g. width 64 at scale 1 gives 32, so the
                // edges lie at centre ±32
                float half = w * hm.m_scale * 0.5f;
                Vector3 c = hm.transform.position;
                for (int side = 0; side < 2; side++) {
                    float edgeWorst = 0f;
                    Vector3 edgeAt = Vector3.zero;
                    bool any = false;
                    // s runs 0 to w inclusive, the w+1 vertices along the edge, one scale step
                    // apart
                    for (int s = 0; s <= w; s++) {
                        Vector3 q = side == 0
                            ? new Vector3(c.x + half, 0f, c.z - half + s * hm.m_scale)
                            : new Vector3(c.x - half + s * hm.m_scale, 0f, c.z + half);
                        // this tile's vertex at column w for the +x edge or row w for the +z edge;
                        // the tile's y is added to compare heights in world space
                        float mineY = c.y + hm.GetHeight(side == 0 ? w : s, side == 0 ? s : w);
                        near.Clear();
                        // a 0.2 m search around the edge point finds the tiles touching it,
                        // including this one and tiles that only meet at a corner
                        Heightmap.FindHeightmap(q, 0.2f, near);
                        foreach (Heightmap other in near) {
                            // only tiles of the same width are compared, and their grid index uses
                            // this tile's half size
                            if (other == hm || other.m_width != w) continue;
                            Vector3 oc = other.transform.position;
                            // the point becomes the other tile's grid index; for the tile across
                            // the +x edge, whose centre is 2·half further along x, ox comes out 0,
                            // its first column
                            int ox = Mathf.RoundToInt((q.x - oc.x + half) / other.m_scale);
                            int oz = Mathf.RoundToInt((q.z - oc.z + half) / other.m_scale);
                            // points outside the other tile's grid are skipped, so a corner
                            // neighbour only counts where its indices fit
                            if (ox < 0 || oz < 0 || ox > w || oz > w) continue;
                            any = true;
                            float gap = Mathf.Abs(mineY - (oc.y + other.GetHeight(ox, oz)));
                            if (gap > edgeWorst) { edgeWorst = gap; edgeAt = new Vector3(q.x, mineY, q.z); }
                        }
                    }
                    // an edge with no neighbour at any of its points isn't counted, so the outer
                    // rim of the loaded tiles doesn't read as torn
                    if (!any) continue;
                    checkedEdges++;
                    if (edgeWorst > ArmRadius) {
                        badEdges++;
                        // every torn edge is counted, but only the first 8 are listed
                        if (badEdges <= 8) bad.AppendLine("  TORN " + edgeWorst.ToString("0.00", Inv) + " m at " + edgeAt.x.ToString("0", Inv) + " " + edgeAt.z.ToString("0", Inv));
                    }
                    if (edgeWorst > worst) { worst = edgeWorst; worstAt = edgeAt; }
                }
            }
            return "seams: " + checkedEdges + " tile edges checked, torn " + badEdges + ", worst gap " + worst.ToString("0.00", Inv) + " m"
                + (badEdges > 0 ? " at " + worstAt.x.ToString("0", Inv) + " " + worstAt.z.ToString("0", Inv) + "\n" + bad.ToString().TrimEnd() : "");
        }

        //shieldfit: for every shield a settlement member or the player is carrying, measure whether the
        //forearm runs through the board
        private static string _fit = "no shieldfit run yet";

        public static string ShieldFit(string[] a) {
            // without a duration this returns the last report, or a busy message while measuring;
            // a call during a run never starts a second
            if (a.Length < 2 || _fitting) return _fitting ? "measuring..." : _fit;
            // duration clamped to 1-60 s, e.g. 90 becomes 60
            float seconds = Mathf.Clamp(float.Parse(a[1], Inv), 1f, 60f);
            Plugin.Instance.StartCoroutine(ShieldFitRun(seconds));
            return "measuring for " + seconds.ToString("0", Inv) + " s";
        }

        /// <summary>
        /// one-shot dump for the local player: where the left-hand item hangs and, per mesh, the
        /// board's vertex bounds in the left-hand joint's frame; m_leftItemInstance is a private
        /// VisEquipment field read through Harmony's Traverse
        /// </summary>
        public static string ShieldBox() {
            Player p = Player.m_localPlayer;
            VisEquipment ve = p != null ? p.GetComponent<VisEquipment>() : null;
            GameObject shield = ve != null ? Traverse.Create(ve).Field("m_leftItemInstance").GetValue<GameObject>() : null;
            if (shield == null) return "no shield on the arm";
            System.Text.StringBuilder sb = new System.Text.StringBuilder("item under " +
                (shield.transform.parent != null ? shield.transform.parent.name : "-") +
                ", joint " + ve.m_leftHand.name + ", item local rot " +
                shield.transform.localRotation.eulerAngles.ToString("0") + ", pos " +
                shield.transform.localPosition.ToString("0.000") + "\n");
            foreach (MeshFilter mf in shield.GetComponentsInChildren<MeshFilter>()) {
                if (mf.sharedMesh == null) continue;
                Mesh mesh = mf.sharedMesh;
                // with no entry for the mesh name, part stays 0, the first submesh
                CustomItems.BoardPart.TryGetValue(mesh.name, out int part);
                //the plank alone, in the joint's frame
                Bounds b = default;
                bool first = true;
                // only readable meshes give vertices on the CPU; otherwise first stays true and
                // the line says unreadable. Triangle indices repeat shared vertices, which leaves
                // the bounds unchanged
                if (mesh.isReadable && part < mesh.subMeshCount) {
                    Vector3[] all = mesh.vertices;
                    int[] tris = mesh.GetTriangles(part);
                    foreach (int i in tris) {
                        Vector3 lp = ve.m_leftHand.InverseTransformPoint(mf.transform.TransformPoint(all[i]));
                        if (first) { b = new Bounds(lp, Vector3.zero); first = false; }
                        else b.Encapsulate(lp);
                    }
                }
                sb.Append("  " + mf.name + " mesh " + mesh.name + " part " + part + " of " +
                    mesh.subMeshCount + ", node rot " + mf.transform.localRotation.eulerAngles.ToString("0") +
                    ", submesh bounds (local) " + mesh.GetSubMesh(Mathf.Min(part, mesh.subMeshCount - 1)).bounds.ToString("0.00") +
                    ", board by its vertices in the joint: " +
                    (first ? "unreadable" : "min " + b.min.ToString("0.00") + " max " + b.max.ToString("0.00")) + "\n");
            }
            return sb.ToString().TrimEnd();
        }

        //the vertices of one part alone, in the mesh's own frame
        private static readonly Dictionary<Mesh, Vector3[]> BoardCache = new Dictionary<Mesh, Vector3[]>();

        /// <summary>
        /// part -1 or out of range gives every vertex; a valid part gives one entry per triangle
        /// corner, so shared vertices repeat and weigh more in FitPlane
        /// </summary>
        private static Vector3[] BoardVertices(Mesh mesh, int part) {
            if (BoardCache.TryGetValue(mesh, out Vector3[] have)) return have;
            Vector3[] found;
            if (!mesh.isReadable) found = new Vector3[0];
            else if (part < 0 || part >= mesh.subMeshCount) found = mesh.vertices;
            else {
                Vector3[] all = mesh.vertices;
                found = mesh.GetTriangles(part).Select(i => all[i]).ToArray();
            }
            BoardCache[mesh] = found;
            return found;
        }

        //y = A*x + B*z + C fitted to the points by least squares, plus the biggest distance above the plane
        //and the biggest below it
        private static void FitPlane(List<Vector3> pts, out float A, out float B, out float C, out float back, out float front) {
            // sums for the least-squares normal equations; n is the point count
            double sxx = 0, sxz = 0, szz = 0, sx = 0, sz = 0, sy = 0, sxy = 0, szy = 0, n = pts.Count;
            foreach (Vector3 p in pts) {
                sxx += p.x * p.x; sxz += p.x * p.z; szz += p.z * p.z;
                sx += p.x; sz += p.z; sy += p.y;
                sxy += p.x * p.y; szy += p.z * p.y;
            }
            // the 3x3 normal equations, solved by Cramer's rule: each unknown is the determinant
            // with its column replaced by rhs, over Det(m). Example: (0,1,0), (1,3,0), (0,1,1)
            // give A=2, B=0, C=1
            double[,] m = { { sxx, sxz, sx }, { sxz, szz, sz }, { sx, sz, n } };
            double[] rhs = { sxy, szy, sy };
            double d = Det(m);
            double[] x = new double[3];
            for (int c = 0; c < 3; c++) {
                double[,] mc = (double[,])m.Clone();
                for (int r = 0; r < 3; r++) mc[r, c] = rhs[r];
                // when the determinant is about 0, e.g. all points on one line in x and z, every
                // coefficient becomes 0 and the plane is y = 0
                x[c] = Math.Abs(d) > 1e-12 ? Det(mc) / d : 0.0;
            }
            A = (float)x[0]; B = (float)x[1]; C = (float)x[2];
            // back ends as the largest residual above the plane and front as the most negative one
            // below it; points exactly on the plane leave both at 0
            back = float.MinValue; front = float.MaxValue;
            foreach (Vector3 p in pts) {
                float off = p.y - (A * p.x + B * p.z + C);
                back = Mathf.Max(back, off);
                front = Mathf.Min(front, off);
            }
        }

        /// <summary>
        /// cofactor expansion along the first row
        /// </summary>
        private static double Det(double[,] m) =>
            m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);

        //per sample: where along the forearm does the arm sit relative to the board plane
        private static readonly Dictionary<Humanoid, int[]> Places = new Dictionary<Humanoid, int[]>();
        /// <summary>
        /// Thick and Tilt hold each carrier's board thickness and tilt from its latest measured
        /// step, Line the wrist and elbow positions at its step of least room; all four
        /// dictionaries are cleared when a run starts and kept after it ends
        /// </summary>
        private static readonly Dictionary<Humanoid, float> Thick = new Dictionary<Humanoid, float>();
        private static readonly Dictionary<Humanoid, string> Line = new Dictionary<Humanoid, string>();
        private static readonly Dictionary<Humanoid, float> Tilt = new Dictionary<Humanoid, float>();

        /// <summary>
        /// place 0 is behind, 1 through and 2 in front of the board; the counter array is made on a
        /// carrier's first sample
        /// </summary>
        private static void Tally(Humanoid h, int place) {
            if (!Places.TryGetValue(h, out int[] n)) Places[h] = n = new int[3];
            n[place]++;
        }
        /// <summary>
        /// each physics step until the deadline, measures every carrier of a visible shield, then
        /// builds the report into _fit
        /// </summary>
        private static IEnumerator ShieldFitRun(float seconds) {
            _fitting = true;
            Places.Clear(); Thick.Clear(); Line.Clear(); Tilt.Clear();
            // least keeps each carrier's smallest room over the whole run; who keeps the label
            // printed for that carrier
            Dictionary<Humanoid, float> least = new Dictionary<Humanoid, float>();
            Dictionary<Humanoid, string> who = new Dictionary<Humanoid, string>();
            // unscaled time, so a changed time scale doesn't stretch the run
            float end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end) {
                List<Humanoid> bearers = new List<Humanoid>();
                foreach (FactionMember f in FactionMember.All)
                    if (f != null && f.Humanoid != null) bearers.Add(f.Humanoid);
                if (Player.m_localPlayer != null) bearers.Add(Player.m_localPlayer);
                foreach (Humanoid h in bearers) {
                    VisEquipment ve = h.GetComponent<VisEquipment>();
                    GameObject shield = ve != null ? Traverse.Create(ve).Field("m_leftItemInstance").GetValue<GameObject>() : null;
                    if (shield == null || ve.m_leftHand == null) continue;
                    // besides a visible instance, the carrier needs an equipped inventory item of
                    // shield type, whose drop prefab name picks the board part
                    ItemDrop.ItemData item = h.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
                    if (item == null) continue;
                    Transform joint = ve.m_leftHand;
                    // the forearm is taken as the line between these two bones, found by name
                    // depth-first in the carrier's hierarchy
                    Transform wrist = Utils.FindChild(h.transform, "LeftHand", Utils.IterativeSearchType.DepthFirst);
                    Transform elbow = Utils.FindChild(h.transform, "LeftForeArm", Utils.IterativeSearchType.DepthFirst);
                    if (wrist == null || elbow == null) continue;
                    Bounds jb = default;
                    List<Vector3> pts = new List<Vector3>();
                    bool any = false;
                    int part = -1;
                    // known only when the drop prefab name has a BoardPart entry; then only meshes
                    // named like the prefab and having that submesh count, otherwise every enabled
                    // mesh contributes all its vertices (part -1)
                    bool known = item.m_dropPrefab != null && CustomItems.BoardPart.TryGetValue(item.m_dropPrefab.name, out part);
                    if (!known) part = -1;
                    foreach (MeshFilter mf in shield.GetComponentsInChildren<MeshFilter>()) {
                        MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                        if (mf.sharedMesh == null || mr == null || !mr.enabled) continue;
                        if (known && (part >= mf.sharedMesh.subMeshCount || mf.sharedMesh.name != item.m_dropPrefab.name)) continue;
                        foreach (Vector3 world in BoardVertices(mf.sharedMesh, part)) {
                            // every vertex goes into the left-hand joint's frame, where the plane
                            // is fitted and the forearm sampled; jb is the board's box in that
                            // frame
                            Vector3 lp = joint.InverseTransformPoint(mf.transform.TransformPoint(world));
                            pts.Add(lp);
                            if (!any) { jb = new Bounds(lp, Vector3.zero); any = true; } else jb.Encapsulate(lp);
                        }
                    }
                    if (!any) continue;
                    // a plane needs at least 3 points
                    if (pts.Count < 3) continue;
                    FitPlane(pts, out float A, out float B, out float C, out float back, out float front);
                    float near = float.MaxValue;
                    // nine points from wrist (s=0) to elbow (s=8), an eighth apart; only those
                    // whose x and z lie inside the board's box are measured, so an arm beside the
                    // board isn't counted
                    for (int s = 0; s <= 8; s++) {
                        Vector3 pw = Vector3.Lerp(wrist.position, elbow.position, s / 8f);
                        Vector3 jp = joint.InverseTransformPoint(pw);
                        if (jp.x < jb.min.x || jp.x > jb.max.x || jp.z < jb.min.z || jp.z > jb.max.z) continue;
                        float plane = A * jp.x + B * jp.z + C;
                        // room is the sample's height above the board's top surface, plane plus
                        // back; e.g. plane 0.10, back 0.02 and arm at 0.15 leave 0.03 m, under the
                        // 5 cm margin
                        near = Mathf.Min(near, jp.y - (plane + back));
                        // over the top surface plus the margin counts behind (0), under the bottom
                        // surface minus the margin in front (2), anything between, including
                        // within 5 cm of either face, through (1)
                        Tally(h, jp.y > plane + back + ArmRadius ? 0 : jp.y < plane + front - ArmRadius ? 2 : 1);
                    }
                    Thick[h] = back - front;
                    // tilt uses the x slope only, e.g. A = 1 gives 45 degrees; B is not part of it
                    Tilt[h] = Mathf.Atan(A) * Mathf.Rad2Deg;
                    // no sample over the board this step: thickness and tilt are kept, but a
                    // carrier only enters the report once some step has one
                    if (near == float.MaxValue) continue;
                    // the step with the least room so far also records where wrist and elbow sat
                    if (!least.TryGetValue(h, out float b) || near < b) {
                        least[h] = near;
                        Line[h] = "wrist " + joint.InverseTransformPoint(wrist.position).ToString("0.00") + " elbow " + joint.InverseTransformPoint(elbow.position).ToString("0.00");
                    }
                    who[h] = (h == Player.m_localPlayer ? "player" : FactionMember.Of(h) != null ? FactionMember.Of(h).Describe() : h.name) + " with " + (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
                }
                // resumes after the next physics step
                yield return new WaitForFixedUpdate();
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int clips = 0;
            // least room first, so the tightest carriers lead; every key here also has Line and
            // who, which are written on the same steps
            foreach (KeyValuePair<Humanoid, float> x in least.OrderBy(x => x.Value)) {
                // negative room, with the arm below the top surface, also counts as a clip
                bool clip = x.Value < ArmRadius;
                if (clip) clips++;
                Places.TryGetValue(x.Key, out int[] n); n = n ?? new int[3];
                Thick.TryGetValue(x.Key, out float th);
                sb.AppendLine((clip ? "  CLIPS " : "  ok    ") + "least room " + x.Value.ToString("0.000", Inv) + " m, forearm samples behind the board " + n[0] + ", through it " + n[1] + ", in front of it " + n[2] + ", board " + th.ToString("0.00", Inv) + " m thick, tilted " + (Tilt.ContainsKey(x.Key) ? Tilt[x.Key] : 0f).ToString("0", Inv) + " deg, closest with " + Line[x.Key] + " | " + who[x.Key]);
            }
            _fit = "shieldfit done: " + clips + " of " + least.Count + " shield carriers have the forearm through the board (room under " + ArmRadius.ToString("0.00", Inv) + " m)\n" + sb.ToString().TrimEnd();
            // the flag clears only after the report is built, so no second run overlaps this one
            _fitting = false;
        }

        public static string Track(string[] a) {
            // without a duration this returns the last report, or a busy message while tracking
            if (a.Length < 2) return _tracking ? "tracking..." : _track;
            if (_tracking) return "tracking...";
            // duration clamped to 2-120 s, e.g. 1 becomes 2
            float seconds = Mathf.Clamp(float.Parse(a[1], Inv), 2f, 120f);
            Plugin.Instance.StartCoroutine(TrackRun(seconds));
            return "tracking for " + seconds.ToString("0", Inv) + " s";
        }

        private static IEnumerator TrackRun(float seconds) {
            _tracking = true;
            // Trace is a class, so the t read from this dictionary is updated in place
            Dictionary<FactionMember, Trace> traces = new Dictionary<FactionMember, Trace>();
            float end = Time.unscaledTime + seconds;
            int frames = 0;
            while (Time.unscaledTime < end) {
                // each resume is treated as one fixed step, so speed is the distance moved since
                // the last resume over that step
                float dt = Time.fixedDeltaTime;
                frames++;
                foreach (FactionMember f in FactionMember.All) {
                    if (f == null) continue;
                    Vector3 pos = f.transform.position;
                    float yaw = f.transform.eulerAngles.y;
                    // first sight of a member only records a baseline, so members appearing
                    // mid-run count from their second step
                    if (!traces.TryGetValue(f, out Trace t)) {
                        traces[f] = new Trace { Name = f.Describe(), Pos = pos, Yaw = yaw };
                        continue;
                    }
                    if (dt > 0f) {
                        float dist = Vector3.Distance(pos, t.Pos);
                        float speed = dist / dt;
                        float turn = Mathf.Abs(Mathf.DeltaAngle(yaw, t.Yaw));
                        t.Path += dist;
                        t.Frames++;
                        // a jump is over 12 m/s and over 0.5 m in one step; with a 0.02 s step,
                        // 0.5 m is 25 m/s and counts, 0.2 m is 10 m/s and doesn't; jump steps are
                        // kept out of top speed
                        if (speed > 12f && dist > 0.5f) {
                            t.Jumps++;
                            t.WorstJump = Mathf.Max(t.WorstJump, dist);
                        } else t.TopSpeed = Mathf.Max(t.TopSpeed, speed);
                        // a yaw change over 60 degrees in one step; DeltaAngle goes the short way
                        // round, so 350 to 10 is 20
                        if (turn > 60f) {
                            t.Turns++;
                            t.WorstTurn = Mathf.Max(t.WorstTurn, turn);
                        }
                        // each switch between moving (over 0.4 m/s) and still counts one
                        // start/stop; Moving starts false, so a member already walking at its
                        // first measured step counts one
                        bool moving = speed > 0.4f;
                        if (moving != t.Moving) t.Stutters++;
                        t.Moving = moving;
                    }
                    t.Pos = pos;
                    t.Yaw = yaw;
                }
                yield return new WaitForFixedUpdate();
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder("tracked " + traces.Count + " inhabitants for " + seconds.ToString("0", Inv) + " s (" + frames + " physics steps)\n");
            int jerky = 0;
            foreach (Trace t in traces.Values) {
                // jerky on any jump, on two or more sharp turns, or on more start/stops than 1.5
                // per tracked second, e.g. over 15 in 10 s
                bool bad = t.Jumps > 0 || t.Turns > 1 || t.Stutters > seconds * 1.5f;
                if (bad) jerky++;
                sb.AppendLine((bad ? "  JERKY " : "  ok    ") + "jumps " + t.Jumps + " (worst " + t.WorstJump.ToString("0.0", Inv) + " m), sharp turns " + t.Turns + " (worst " + t.WorstTurn.ToString("0", Inv) + " deg), starts/stops " + t.Stutters + ", walked " + t.Path.ToString("0", Inv) + " m, top speed " + t.TopSpeed.ToString("0.0", Inv) + " m/s | " + t.Name);
            }
            _track = "track done: " + jerky + " of " + traces.Count + " moved in jerks\n" + sb.ToString().TrimEnd();
            _tracking = false;
        }

        public static string Materials(string[] a) {
            if (a.Length < 2) return "usage: lf mats <item or piece prefab> [...]";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int k = 1; k < a.Length; k++) {
                // each name is tried as an item prefab first, then as a scene prefab
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(a[k]) : null;
                if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(a[k]);
                if (prefab == null) { sb.AppendLine(a[k] + ": NOT FOUND"); continue; }
                sb.AppendLine(a[k] + ":");
                // inactive renderers are included and marked (off)
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) {
                    sb.AppendLine("  renderer " + r.GetType().Name + " '" + r.name + "'" + (r.enabled && r.gameObject.activeInHierarchy ? "" : " (off)"));
                    foreach (Material mat in r.sharedMaterials) {
                        if (mat == null) continue;
                        Shader sh = mat.shader;
                        sb.AppendLine("    material '" + mat.name + "' shader '" + sh.name + "' queue " + mat.renderQueue + " keywords [" + string.Join(" ", mat.shaderKeywords) + "] emissionFlags " + mat.globalIlluminationFlags);
                        for (int i = 0; i < sh.GetPropertyCount(); i++) {
                            string prop = sh.GetPropertyName(i);
                            UnityEngine.Rendering.ShaderPropertyType type = sh.GetPropertyType(i);
                            string value;
                            switch (type) {
                                case UnityEngine.Rendering.ShaderPropertyType.Color:
                                    Color col = mat.GetColor(prop);
                                    value = "(" + col.r.ToString("0.###", Inv) + ", " + col.g.ToString("0.###", Inv) + ", " + col.b.ToString("0.###", Inv) + ", " + col.a.ToString("0.###", Inv) + ")";
                                    break;
                                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                                    Texture tex = mat.GetTexture(prop);
                                    value = tex != null ? "'" + tex.name + "' " + tex.width + "x" + tex.height : "none";
                                    break;
                                case UnityEngine.Rendering.ShaderPropertyType.Vector:
                                    Vector4 v = mat.GetVector(prop);
                                    value = "(" + v.x.ToString("0.###", Inv) + ", " + v.y.ToString("0.###", Inv) + ", " + v.z.ToString("0.###", Inv) + ", " + v.w.ToString("0.###", Inv) + ")";
                                    break;
                                // float, range and any other property type are read with GetFloat
                                default:
                                    value = mat.GetFloat(prop).ToString("0.###", Inv);
                                    break;
                            }
                            sb.AppendLine("      " + type + " " + prop + " = " + value);
                        }
                    }
                }
                foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                    sb.AppendLine("  light '" + l.name + "' " + l.type + " colour (" + l.color.r.ToString("0.##", Inv) + ", " + l.color.g.ToString("0.##", Inv) + ", " + l.color.b.ToString("0.##", Inv)
                        + ") intensity " + l.intensity.ToString("0.##", Inv) + " range " + l.range.ToString("0.#", Inv));
            }
            string text = sb.ToString().TrimEnd();
            // the dump also overwrites materials.txt in the mod's data directory on every call
            File.WriteAllText(Path.Combine(SimHost.DataDir, "materials.txt"), text + "\n");
            return text;
        }

        public static string Crowd() {
            // works on a copy of the member list; each member counts the members within 3 m,
            // itself included, so a lone member gives 1, and the first member to reach the top
            // count names the spot; cost grows with the square of the member count
            List<FactionMember> all = new List<FactionMember>(FactionMember.All);
            int most = 0;
            string where = "-";
            foreach (FactionMember f in all) {
                if (f == null) continue;
                int count = 0;
                foreach (FactionMember o in all)
                    if (o != null && Vector3.Distance(o.transform.position, f.transform.position) < 3f) count++;
                if (count > most) { most = count; where = f.Describe(); }
            }
            return "crowd: at most " + most + " together within 3 m (of " + all.Count + "), around " + where;
        }

        public static string Language(string[] a) {
            if (Localization.instance == null) return "no localization yet";
            // a mod argument with a code sets the mod language setting, any other argument
            // switches the game language, no argument changes neither
            if (a.Length > 2 && a[1] == "mod") ModConfig.Language.Value = a[2];
            else if (a.Length > 1) Localization.instance.SetLanguage(a[1]);
            // every form then resolves the mod language again from the setting and the game
            // language and renames custom items and members to match
            Texts.Lang = Texts.Resolve(ModConfig.Language.Value, Localization.instance.GetSelectedLanguage());
            CustomItems.Rename();
            foreach (FactionMember f in FactionMember.All) f.Rename();
            return "game language " + Localization.instance.GetSelectedLanguage() + ", mod language " + Texts.Code;
        }

        public static string Stamina() {
            Player p = Player.m_localPlayer;
            if (p == null) return "no player";
            // tops the player up so the 2-point request can be met; the charge is then read as
            // stamina before minus after
            p.AddStamina(p.GetMaxStamina());
            float before = p.GetStamina();
            if (before < 3f) return "not enough stamina to measure (" + before.ToString("0", Inv) + ")";
            p.UseStamina(2f);
            float took = before - p.GetStamina();
            // the measured charge is given back, so the probe leaves stamina where the top-up put
            // it
            p.AddStamina(took);
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            string held = weapon != null && weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "nothing";
            return "holding " + held + ": asked 2.00, took " + took.ToString("0.00", Inv) + " stamina";
        }

        public static string Damage(string[] a) {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item = p != null ? p.GetCurrentWeapon() : null;
            if (item == null || item.m_dropPrefab == null) return "nothing in hand";
            // an optional argument sets the lf_relic custom-data entry, or none removes it, before
            // measuring
            if (a.Length > 1) {
                if (a[1] == "none") item.m_customData.Remove("lf_relic");
                else item.m_customData["lf_relic"] = a[1];
            }
            // slash is read with the entry, then with it removed, then whatever AffixOf returned
            // is written back; a null result leaves the entry removed. Example: 30 with and 20
            // without reports x1.50, and 0 without reports x0.00
            string mark = Wares.AffixOf(item);
            float with = item.GetDamage().m_slash;
            item.m_customData.Remove("lf_relic");
            float without = item.GetDamage().m_slash;
            if (mark != null) item.m_customData["lf_relic"] = mark;
            return "holding " + item.m_dropPrefab.name + " [" + (mark ?? "no mark") + "]: slash " + with.ToString("0.0", Inv) + ", without the mark " + without.ToString("0.0", Inv) + ", x" + (without > 0f ? with / without : 0f).ToString("0.00", Inv);
        }

        public static string Shots(string[] a) {
            // reset zeroes the counter and the last shooter's name before reporting
            if (a.Length > 1 && a[1] == "reset") {
                FolkShots = 0;
                LastShooter = "-";
            }
            return (FolkShots > 0 ? "arrows flying: " : "none yet: ") + "settlement folk fired " + FolkShots + " projectiles, last shooter " + LastShooter;
        }

        /// <summary>
        /// sets the player's reputation with the settlement's faction to 45, then places a wooden
        /// chest on the ground 12 m along +x from the settlement's position, owned by the player
        /// and stocked with 20 Wood and 10 Stone
        /// </summary>
        public static string PlaceTradeChest(Settlement s) {
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null) return "no player";
            Faction faction = SimHost.Sim.State.GetFaction(s.FactionId);
            if (faction == null) return "no faction";
            SimHost.Sim.PlayerRel(faction, p.GetPlayerID()).Reputation = 45f;
            Vector3 at = new Vector3(s.Pos.X + 12f, 0f, s.Pos.Z);
            // a height is only found where the zone around the point is loaded
            if (!ZoneSystem.instance.GetGroundHeight(at, out float gy)) return "zone not loaded there";
            at.y = gy;
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            if (prefab == null) return "no chest prefab";
            GameObject chest = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            Piece piece = chest.GetComponent<Piece>();
            if (piece != null) piece.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            // kept for ChestInfo; a prefab without a Container leaves this null
            TestChest = chest.GetComponent<Container>();
            if (TestChest == null) return "chest prefab has no container";
            Inventory inv = TestChest.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 10);
            return "chest at " + at + " for " + s.Name + ", reputation 45";
        }

        public static string ChestInfo() {
            // lists each stack as prefab name x count, e.g. Woodx20 Stonex10 for a fresh chest
            if (TestChest == null) return "no test chest";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (ItemDrop.ItemData item in TestChest.GetInventory().GetAllItems())
                sb.Append(" " + item.m_dropPrefab.name + "x" + item.m_stack);
            return "chest contents:" + (sb.Length == 0 ? " empty" : sb.ToString());
        }

        /// <summary>
        /// per-member state for TrackRun: Pos, Yaw and Moving hold the previous step's values, the
        /// counters and maxima add up over the run
        /// </summary>
        private class Trace {
            public string Name;
            public Vector3 Pos;
            public float Yaw;
            public float TopSpeed;
            public float Path;
            public float WorstJump;
            public float WorstTurn;
            public int Jumps;
            public int Turns;
            public int Stutters;
            public int Frames;
            public bool Moving;
        }
    }
}
