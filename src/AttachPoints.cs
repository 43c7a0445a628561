/*
 * Measures where equipment models sit relative to the body joints they hang from, and reports the
 * result as text and as a tab-separated file. Two paths feed one measuring core. PrefabParts reads
 * an item prefab's attach node and maps its meshes into a joint frame, while LiveParts takes the
 * model the local player wears right now and maps it with the joint's world pose. Both give
 * Measure a list of Part values, each a mesh plus a mesh-to-joint matrix, and Describe or All turn
 * the resulting Shape into lines or rows. Command dispatches to Character, All or Item; Marks
 * keeps its spheres and materials in static lists so the next call can destroy them, and
 * ReadableCopy caches mesh copies for the life of the program.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Where worn and hand-held equipment sits on the body, as numbers, for the modder who makes
    /// the mod. Equipment hangs from empty transforms that move on every object the game swaps
    /// onto them, so the item's own meshes give the offset: this measures, for each item, the
    /// distance from the joint to the nearest point of its geometry, the bounds of that geometry
    /// in the joint's own frame, and how long it is. A handle is exact; a cloak pinned to a back
    /// joint is not someone's hand, and the numbers say how far from it the cloak is.
    /// </summary>
    internal static class AttachPoints
    {
        /// <summary>
        /// Invariant culture keeps decimal points as dots in both the text and the TSV, whatever
        /// the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Indexed by axis number 0, 1, 2, the same numbering that Shape.Long and the Vector3
        /// indexer use.
        /// </summary>
        private static readonly string[] AxisName = { "X", "Y", "Z" };

        // (where equipment hangs on the body, what the body hangs it there with, and what goes
        // there)
        private sealed class Joint
        {
            /// <summary>
            /// JointScale looks a joint up by this string, so it has to match the names JointsFor
            /// returns.
            /// </summary>
            public string Name;
            public string Holds;
            /// <summary>
            /// Reads the joint's transform off a VisEquipment; a null result is reported as missing
            /// by Character and skipped by Marks.
            /// </summary>
            public Func<VisEquipment, Transform> Get;
            /// <summary>
            /// Marker colour for Marks. ColorName can name only the Color constants used below and
            /// calls anything else orange.
            /// </summary>
            public Color Color;
        }

        /// <summary>
        /// Character prints the joints in this order and Marks places them in this order.
        /// </summary>
        private static readonly Joint[] Joints =
        {
            new Joint { Name = "rightHand", Get = v => v.m_rightHand, Color = Color.red, Holds = "one- and two-handed weapons, tools, torch" },
            new Joint { Name = "leftHand", Get = v => v.m_leftHand, Color = Color.blue, Holds = "shield, bow, left-hand weapons" },
            new Joint { Name = "helmet", Get = v => v.m_helmet, Color = Color.yellow, Holds = "helmet" },
            new Joint { Name = "backMelee", Get = v => v.m_backMelee, Color = Color.green, Holds = "sheathed one-handed weapon, torch" },
            new Joint { Name = "backTwohandedMelee", Get = v => v.m_backTwohandedMelee, Color = Color.cyan, Holds = "sheathed two-handed weapon" },
            new Joint { Name = "backShield", Get = v => v.m_backShield, Color = Color.magenta, Holds = "shield on the back" },
            new Joint { Name = "backBow", Get = v => v.m_backBow, Color = new Color(1f, 0.5f, 0f), Holds = "bow on the back" },
            new Joint { Name = "backTool", Get = v => v.m_backTool, Color = Color.white, Holds = "tool on the back, left-hand torch" },
            new Joint { Name = "backAtgeir", Get = v => v.m_backAtgeir, Color = Color.black, Holds = "atgeir on the back" },
        };

        /// <summary>
        /// Character prints these humanoid bones in this order when the player's Animator is
        /// humanoid; a bone the avatar lacks is skipped.
        /// </summary>
        private static readonly HumanBodyBones[] Bones =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest,
            HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
        };

        /// <summary>
        /// Copies of unreadable meshes, keyed by the source mesh's instance ID. A null entry
        /// records a mesh that could not be copied, so it is not tried again; entries are never
        /// removed.
        /// </summary>
        private static readonly Dictionary<int, Mesh> Readable = new Dictionary<int, Mesh>();

        // A copy you can measure in, for the meshes the game will not let us read.
        private static Mesh ReadableCopy(Mesh mesh)
        {
            // Null and readable meshes come back unchanged, so callers only test for null before
            // reading vertices.
            if (mesh == null || mesh.isReadable) return mesh;
            if (Readable.TryGetValue(mesh.GetInstanceID(), out Mesh copy)) return copy;
            try
            {
                // The copy is built buffer by buffer from the mesh's render data. Layout and
                // vertex count go first, because SetVertexBufferData writes into buffers that must
                // already exist.
                copy = new Mesh { indexFormat = mesh.indexFormat };
                copy.SetVertexBufferParams(mesh.vertexCount, mesh.GetVertexAttributes());
                for (int s = 0; s < mesh.vertexBufferCount; s++)
                {
                    using (var buffer = mesh.GetVertexBuffer(s))
                    {
                        // Stride times count is the whole buffer in bytes: 500 vertices of 24
                        // bytes each give 12000 bytes.
                        var bytes = new byte[buffer.stride * buffer.count];
                        buffer.GetData(bytes);
                        copy.SetVertexBufferData(bytes, 0, 0, bytes.Length, s);
                    }
                }
                using (var buffer = mesh.GetIndexBuffer())
                {
                    var bytes = new byte[buffer.stride * buffer.count];
                    buffer.GetData(bytes);
                    // Index count and format are set before the data, so the byte copy lands in a
                    // buffer of the same size and index width.
                    copy.SetIndexBufferParams(buffer.count, mesh.indexFormat);
                    copy.SetIndexBufferData(bytes, 0, 0, bytes.Length);
                }
                copy.subMeshCount = mesh.subMeshCount;
                // Submesh descriptors are copied so that the copy's triangles array covers the
                // same index ranges as the source.
                for (int s = 0; s < mesh.subMeshCount; s++) copy.SetSubMesh(s, mesh.GetSubMesh(s));
                // A copy that still reads as empty is treated as a failure and cached as null, so
                // Measure falls back to the mesh's bounds.
                if (copy.vertices.Length == 0) copy = null;
            }
            catch (Exception exception)
            {
                // The warning appears once per mesh, because the null is cached just below.
                Plugin.Log.LogWarning("[points] could not read mesh " + mesh.name + ": " + exception.Message);
                copy = null;
            }
            Readable[mesh.GetInstanceID()] = copy;
            return copy;
        }

        // Closest point to the origin on a triangle.
        private static Vector3 ClosestOnTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            // Finds which region the origin falls in, testing the three corners first, then the
            // three edges, and the inside of the triangle only when none of those applies. Each d
            // value is the dot product of an edge with the vector from a corner to the origin.
            Vector3 ab = b - a, ac = c - a, ap = -a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            // The origin lies behind a along both edges that leave a, so corner a is the nearest
            // point.
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = -b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            // vc is a barycentric weight. When it is not positive, with d1 >= 0 and d3 <= 0, the
            // origin lies beside edge ab, and d1/(d1-d3) gives how far along ab to stop.
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = -c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            // Edge bc, tested the same way with its own fraction along the edge.
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            // Inside the triangle, va, vb and vc are normalised by their sum. For a=(1,0,0),
            // b=(0,1,0), c=(0,0,1) no earlier test fires, all three weights are 1, and the result
            // is (1/3, 1/3, 1/3).
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>
        /// Measurements of one model in one joint frame, in whatever units the Part matrices
        /// produce.
        /// </summary>
        private sealed class Shape
        {
            /// <summary>
            /// Bounds of every vertex in the joint frame, or of every box corner for an unreadable
            /// part.
            /// </summary>
            public Bounds Box;
            /// <summary>
            /// Stays true only while every part's mesh could be read.
            /// </summary>
            public bool Exact;
            /// <summary>
            /// Total number of triangles measured, counted over readable parts only.
            /// </summary>
            public int Triangles;
            /// <summary>
            /// Distance from the joint origin to Nearest. It stays at float.MaxValue until a
            /// triangle is measured.
            /// </summary>
            public float Gap;
            public Vector3 Nearest;
            public int Long;        // which of the joint's axes runs along the equipment
            /// <summary>
            /// Set once any cut point within 0.3 of the long axis has been found; SliceMin and
            /// SliceMax mean something only when it is true.
            /// </summary>
            public bool Slice;
            /// <summary>
            /// x holds the axis after Long and y the one after that, wrapping round, so a Long of Y
            /// stores (Z, X).
            /// </summary>
            public Vector2 SliceMin;
            public Vector2 SliceMax;
        }

        private static Shape Measure(List<Part> parts)
        {
            // With no parts the result is null; Describe prints that as no visible model, and All
            // writes no measurement columns for it.
            if (parts.Count == 0) return null;
            // Gap starts at the largest float so that the first triangle measured always replaces
            // it.
            var shape = new Shape { Exact = true, Gap = float.MaxValue };
            bool first = true;
            // Joint-frame vertices and their triangles are kept for each readable part, because
            // the second pass needs Long and Long needs the finished box.
            var converted = new List<Vector3[]>();
            var kept = new List<int[]>();

            foreach (var part in parts)
            {
                var readable = ReadableCopy(part.Mesh);
                if (readable != null)
                {
                    var vertices = readable.vertices;
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        // Vertices move into the joint frame before anything is measured, so box,
                        // gap and cut all share that frame.
                        vertices[v] = part.ToJoint.MultiplyPoint3x4(vertices[v]);
                        // The first point seeds a zero-size box. Without it, Encapsulate would
                        // stretch the default box at the origin and always take in the origin.
                        if (first) shape.Box = new Bounds(vertices[v], Vector3.zero);
                        else shape.Box.Encapsulate(vertices[v]);
                        first = false;
                    }
                    var triangles = readable.triangles;
                    // The t + 2 test stops at a trailing partial triangle; the array holds three
                    // indices per triangle across all submeshes.
                    for (int t = 0; t + 2 < triangles.Length; t += 3)
                    {
                        // Nearest surface point to the joint on this triangle; the smallest one
                        // over all triangles of all readable parts wins.
                        var p = ClosestOnTriangle(vertices[triangles[t]], vertices[triangles[t + 1]], vertices[triangles[t + 2]]);
                        if (p.magnitude < shape.Gap) { shape.Gap = p.magnitude; shape.Nearest = p; }
                    }
                    shape.Triangles += triangles.Length / 3;
                    converted.Add(vertices);
                    kept.Add(triangles);
                    continue;
                }

                // Meshes the game will not let us read: only their boxes count, and that is said.
                shape.Exact = false;
                // An unreadable part contributes the eight corners of its local bounds, mapped
                // into the joint frame.
                var b = part.Mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner choose the sign on x, y and z. Corner 5 is binary
                    // 101, which gives (+1, -1, +1) times the extents.
                    var p = part.ToJoint.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    if (first) shape.Box = new Bounds(p, Vector3.zero);
                    else shape.Box.Encapsulate(p);
                    first = false;
                }
            }
            // If any part was unreadable, the gap is taken from the whole box and replaces any
            // triangle result. A joint inside the box gets a gap of zero.
            if (!shape.Exact)
            {
                var p = shape.Box.ClosestPoint(Vector3.zero);
                shape.Gap = p.magnitude;
                shape.Nearest = p;
            }

            var size = shape.Box.size;
            // Long is the box's longest side, with ties going to the lower axis. A size of (0.10,
            // 0.90, 0.05) gives Long 1, so across is 2 and upward is 0.
            shape.Long = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            int across = (shape.Long + 1) % 3, upward = (shape.Long + 2) % 3;

            // Second pass: every triangle edge of the readable parts that crosses the plane where
            // the long coordinate is zero, which is the cut through the joint at right angles to
            // the equipment.
            for (int pc = 0; pc < converted.Count; pc++)
            {
                var vertices = converted[pc];
                var triangles = kept[pc];
                for (int t = 0; t + 2 < triangles.Length; t += 3)
                {
                    for (int side = 0; side < 3; side++)
                    {
                        var p = vertices[triangles[t + side]];
                        var q = vertices[triangles[t + (side + 1) % 3]];
                        float a = p[shape.Long], b = q[shape.Long];
                        // If both ends are on the same side of the plane there is no crossing; an
                        // end exactly at zero counts with the negative side.
                        if ((a > 0f) == (b > 0f)) continue;
                        // Linear interpolation to the plane: a = -0.1 and b = 0.3 give a fraction
                        // of 0.25 of the way from p to q. An edge shared by two triangles is cut
                        // twice, which leaves min and max unchanged.
                        var hit = p + (q - p) * (a / (a - b));
                        // Hit places far from the axis are a strap or a tail, not what the hand
                        // closes around.
                        var s = new Vector2(hit[across], hit[upward]);
                        if (s.magnitude > 0.3f) continue;
                        // The first hit seeds both corners of the cut rectangle, and later hits
                        // widen it.
                        if (!shape.Slice) { shape.SliceMin = shape.SliceMax = s; shape.Slice = true; }
                        else { shape.SliceMin = Vector2.Min(shape.SliceMin, s); shape.SliceMax = Vector2.Max(shape.SliceMax, s); }
                    }
                }
            }
            // A Shape comes back even when no mesh was readable; then Slice is false and only Box,
            // Gap and Nearest carry results.
            return shape;
        }

        // A fixed width so the numbers line up down a column.
        private static string F(float v) => v.ToString("+0.00;-0.00", Inv);
        /// <summary>
        /// Three F values in brackets, used by Character and Describe for positions.
        /// </summary>
        private static string V(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";

        /// <summary>
        /// Builds up to four lines for one Shape: the box, the long axis, the nearest surface, and
        /// then either the cut or a note that there is none. handHeld adds the in-hand verdict and
        /// the move hint, and indent prefixes every line.
        /// </summary>
        private static string Describe(Shape s, bool handHeld, string indent)
        {
            if (s == null) return indent + "no visible model\n";
            var sb = new StringBuilder();
            var box = s.Box;
            sb.AppendLine(indent + "box   x " + F(box.min.x) + " .. " + F(box.max.x) +
                          "   y " + F(box.min.y) + " .. " + F(box.max.y) +
                          "   z " + F(box.min.z) + " .. " + F(box.max.z) +
                          (s.Exact ? "   (" + s.Triangles + " triangles)" : "   (boxes only, mesh unreadable)"));
            // lat and lon are the two axes across the equipment, in the same order Measure stores
            // the cut, so centre.x belongs to lat and centre.y to lon.
            int lng = s.Long, lat = (lng + 1) % 3, lon = (lng + 2) % 3;
            // Where the joint sits along the equipment, as a fraction of its own length: one
            // number instead of matching a pair of box ends by eye. Negative means the joint is
            // past the end of the equipment.
            float length = s.Box.size[lng];
            // A box running from -0.20 to +0.80 on the long axis has length 1.00 and puts the
            // joint at 20%; a box of zero length gives 0.
            float along = length > 0f ? -s.Box.min[lng] / length : 0f;
            sb.AppendLine(indent + "long axis " + AxisName[lng] + ", " + length.ToString("0.00", Inv) +
                          " m; the joint is " + (along * 100f).ToString("0", Inv) + "% of the way from the -" +
                          AxisName[lng] + " end; the bulk sits " + F(s.Box.center[lat]) + " along " +
                          AxisName[lat] + " and " + F(s.Box.center[lon]) + " along " + AxisName[lon]);
            sb.Append(indent + "nearest surface " + s.Gap.ToString("0.00", Inv) + " m from the joint, at " + V(s.Nearest));
            // The verdict is given only for hand-held items, and a gap exactly equal to
            // FloatingGap still counts as ok.
            if (handHeld) sb.Append(s.Gap > FloatingGap ? "   <-- NOT IN THE HAND" : "   ok");
            sb.AppendLine();
            if (s.Slice)
            {
                // The same question in the two directions a hand can be wrong: whether it sits
                // off the joint sideways, and how much of it the palm has to close around.
                var centre = (s.SliceMin + s.SliceMax) * 0.5f;
                var span = s.SliceMax - s.SliceMin;
                sb.Append(indent + "what the hand closes around (cut across " + AxisName[lng] + " at the joint): centre " +
                          AxisName[lat] + " " + F(centre.x) + ", " + AxisName[lon] + " " + F(centre.y) +
                          ", " + span.x.ToString("0.00", Inv) + " x " + span.y.ToString("0.00", Inv) + " m");
                // The hint is the centre negated. With Long as Y, a centre of (+0.03, -0.01) is
                // about 0.032 off the axis, which is over 0.02, so the line prints Z -0.03, X
                // +0.01.
                if (handHeld && centre.magnitude > 0.02f)
                    sb.Append("   -> move the model " + AxisName[lat] + " " + F(-centre.x) + ", " + AxisName[lon] + " " + F(-centre.y));
                sb.AppendLine();
            }
            else if (s.Exact) sb.AppendLine(indent + "nothing of the model crosses the joint along " + AxisName[lng] + ": the joint is off the end of it or beside it");
            return sb.ToString();
        }

        /// <summary>
        /// Types outside this list get no row in All.
        /// </summary>
        private static bool IsWearable(ItemDrop.ItemData.ItemType type) => type == ItemDrop.ItemData.ItemType.OneHandedWeapon
            || type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.Shield
            || type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
            || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Shoulder
            || type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Tool
            || type == ItemDrop.ItemData.ItemType.Attach_Atgeir || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || type == ItemDrop.ItemData.ItemType.Trinket;

        // What a man's own hand can hold.
        private static bool IsHandHeld(ItemDrop.ItemData.ItemType type) => type == ItemDrop.ItemData.ItemType.OneHandedWeapon
            || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.Torch
            || type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Attach_Atgeir;

        // Where an item hangs while it is worn and while it is put away; null where that cannot
        // happen.
        private static void JointsFor(ItemDrop.ItemData.SharedData shared, out string worn, out string back)
        {
            // worn is the joint used while the item is in use and back the joint used while it is
            // stowed. Both are names from Joints, and null means the item has no such place.
            var type = shared.m_itemType;
            // An attach override replaces the item's type for the stowed joint only. A type with
            // the override Attach_Atgeir is stowed on backAtgeir, while its worn joint still
            // follows its real type.
            var away = shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? shared.m_attachOverride : type;
            // The left-hand test comes before IsHandHeld because Bow and TwoHandedWeaponLeft are
            // hand-held too. Chest, legs, shoulder, utility and trinket fall through to null.
            worn = type == ItemDrop.ItemData.ItemType.Helmet ? "helmet"
                : type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ? "leftHand"
                : IsHandHeld(type) ? "rightHand" : null;
            // Types without a case, helmet among them, have no stowed place.
            switch (away)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Torch: back = "backMelee"; break;
                case ItemDrop.ItemData.ItemType.Bow: back = "backBow"; break;
                case ItemDrop.ItemData.ItemType.Tool: back = "backTool"; break;
                case ItemDrop.ItemData.ItemType.Attach_Atgeir: back = "backAtgeir"; break;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: back = "backTwohandedMelee"; break;
                case ItemDrop.ItemData.ItemType.Shield: back = "backShield"; break;
                default: back = null; break;
            }
        }

        // The local player's body, else the player prefab's; null before either exists.
        private static VisEquipment ReferenceBody()
        {
            // The live player wins when present; otherwise the prefab registered as Player in
            // ZNetScene is used.
            if (Player.m_localPlayer != null) return Player.m_localPlayer.GetComponent<VisEquipment>();
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            return prefab != null ? prefab.GetComponent<VisEquipment>() : null;
        }

        // How big the joint is on the reference body; 1 where it cannot be found.
        private static float JointScale(string joint)
        {
            // An unknown or null joint name, or a missing body or node, gives 1, which leaves
            // equipoffset positions unscaled.
            var body = ReferenceBody();
            var sought = Joints.FirstOrDefault(x => x.Name == joint);
            var node = body != null && sought != null ? sought.Get(body) : null;
            // Only the x component of lossyScale is read.
            return node != null ? node.lossyScale.x : 1f;
        }

        // (mesh, mesh-vertex-to-joint transform) for everything worn on one joint of a prefab,
        // with `attach` mapped through its local scale and the `equipoffset` child's rotation
        // and offset, the offset converted to what the joint is worth on this body.
        private static List<Part> PrefabParts(GameObject prefab, bool onBack, string joint, out string node)
        {
            // Returns an empty list and sets node to null when the prefab offers nothing for this
            // position.
            var parts = new List<Part>();
            node = null;
            Transform attach = null;
            // Only the prefab's direct children are searched. On the back, attach_back wins
            // outright and a plain attach found earlier is held only as a fallback; otherwise the
            // first attach or attach_skin ends the search.
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                var child = prefab.transform.GetChild(i);
                if (onBack && child.name == "attach_back") { attach = child; break; }
                if (attach == null && (child.name == "attach" || (!onBack && child.name == "attach_skin"))) { attach = child; if (!onBack) break; }
            }
            // With no attach child, node stays null and the list is empty, which Item reports as
            // nothing shown.
            if (attach == null) return parts;
            node = attach.name;
            // Skinned onto the body's own bones (chest armour, capes, belts): nothing to attach
            // anywhere, it deforms with the skeleton.
            if (attach.name == "attach_skin") return parts;
            var equipOffset = prefab.transform.Find("equipoffset");
            // The map takes world space into attach's local space, then applies attach's local
            // scale, the equipoffset rotation and the scaled equipoffset position, in that order.
            var map = Matrix4x4.TRS(equipOffset != null ? equipOffset.position * JointScale(joint) : Vector3.zero,
                equipOffset != null ? equipOffset.rotation : Quaternion.identity, attach.localScale)
                * attach.worldToLocalMatrix;
            // The suffix makes the printed node name show that equipoffset was applied.
            if (equipOffset != null) node += " + equipoffset";
            // Inactive children are included here and then filtered by Shown. Shown stops at
            // attach, so an inactive attach does not hide its children.
            foreach (var filter in attach.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                // Only MeshFilter meshes with an enabled MeshRenderer are counted.
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled) continue;
                if (!Shown(filter.transform, attach)) continue;
                // Each part's matrix takes mesh vertices to world space through the filter's
                // transform, then into the joint frame through map.
                parts.Add(new Part { Mesh = filter.sharedMesh, ToJoint = map * filter.transform.localToWorldMatrix });
            }
            return parts;
        }

        // Whether every object on the way from it to the worn node is active.
        private static bool Shown(Transform t, Transform root)
        {
            // Walks up the parents until it reaches root, without checking root itself. A null
            // parent before root ends the walk with true.
            for (; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// Plain-text report for one item prefab: its type, its children, the worn place and then
        /// the stowed place.
        /// </summary>
        public static string Item(string name)
        {
            // name is looked up as an ObjectDB prefab name; a missing database and an unknown name
            // both end in "no such item".
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null) return name + ": no such item";
            var shared = item.m_itemData.m_shared;
            JointsFor(shared, out var worn, out var back);
            var sb = new StringBuilder();
            sb.AppendLine(name + " (" + shared.m_itemType + (shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? ", put away as " + shared.m_attachOverride : "") + ")");
            // Child names are listed so that a prefab with no attach node can still be checked by
            // eye.
            sb.AppendLine("  children of the prefab: " + string.Join(", ", Enumerable.Range(0, prefab.transform.childCount).Select(i => prefab.transform.GetChild(i).name)));
            // Measured at the worn joint. worn can be null, and then JointScale gives 1.
            var parts = PrefabParts(prefab, false, worn, out var node);
            if (node == "attach_skin")
            {
                // This branch runs only when PrefabParts found attach_skin as a direct child, so
                // Find returns it.
                var skins = prefab.transform.Find("attach_skin").GetComponentsInChildren<SkinnedMeshRenderer>(true);
                sb.AppendLine("  worn: skinned onto the body's own bones (" + skins.Length + " skinned mesh(es), " + skins.Sum(r => r.bones.Length) + " bone slots) - no attach point, it follows the skeleton");
            }
            else if (node == null) sb.AppendLine("  worn: no `attach` child - nothing is shown (the body's material or texture may change instead)");
            else
            {
                sb.AppendLine("  worn on " + (worn ?? "the body") + " (`" + node + "`):");
                sb.Append(Describe(Measure(parts), IsHandHeld(shared.m_itemType), "    "));
            }
            // The stowed place is shown only when there is one and the prefab has a non-skinned
            // node for it; no hand-held verdict is given there.
            if (back != null)
            {
                parts = PrefabParts(prefab, true, back, out node);
                if (node != null && node != "attach_skin")
                {
                    sb.AppendLine("  put away on " + back + " (`" + node + "`):");
                    sb.Append(Describe(Measure(parts), false, "    "));
                }
            }
            // TrimEnd drops the final newline, so reports joined by Command are separated by
            // exactly one.
            return sb.ToString().TrimEnd();
        }

        public static string All()
        {
            // Without ObjectDB there is nothing to list, and no file is written.
            if (ObjectDB.instance == null) return "no item database yet";
            var sb = new StringBuilder();
            // The header names the full column set. A row stops after node when there is no shape,
            // and after max z when no cut was found, so rows can be shorter than the header.
            sb.AppendLine("item\ttype\tjoint\tnode\texact\tlong axis\tlength\tjoint at % of length\tgap\tmin x\tmax x\tmin y\tmax y\tmin z\tmax z\tcut centre u\tcut centre w\tcut size u\tcut size w");
            int count = 0, floating = 0;
            // Sorting by prefab name keeps the file in the same order on every run.
            foreach (var prefab in ObjectDB.instance.m_items.OrderBy(p => p.name))
            {
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                var type = item.m_itemData.m_shared.m_itemType;
                if (!IsWearable(type)) continue;
                JointsFor(item.m_itemData.m_shared, out var worn, out var back);
                // Only the worn position is measured here; the stowed place appears only in Item.
                var shape = Measure(PrefabParts(prefab, false, worn, out var node));
                sb.Append(prefab.name + "\t" + type + "\t" + (worn ?? "body") + "\t" + (node ?? "-"));
                if (shape != null)
                {
                    var box = shape.Box;
                    int lng = shape.Long;
                    float length = box.size[lng];
                    // The percentage uses the same -min/length as Describe, and the gap is printed
                    // with three decimals instead of two.
                    sb.Append("\t" + (shape.Exact ? "yes" : "no") + "\t" + AxisName[lng] + "\t" + length.ToString("0.00", Inv) +
                              "\t" + (length > 0f ? -box.min[lng] / length * 100f : 0f).ToString("0", Inv) + "\t" + shape.Gap.ToString("0.000", Inv) +
                              "\t" + F(box.min.x) + "\t" + F(box.max.x) + "\t" + F(box.min.y) + "\t" + F(box.max.y) + "\t" + F(box.min.z) + "\t" + F(box.max.z));
                    if (shape.Slice)
                    {
                        var centre = (shape.SliceMin + shape.SliceMax) * 0.5f;
                        var span = shape.SliceMax - shape.SliceMin;
                        sb.Append("\t" + F(centre.x) + "\t" + F(centre.y) + "\t" + span.x.ToString("0.00", Inv) + "\t" + span.y.ToString("0.00", Inv));
                    }
                    // An item is counted only when a shape exists, so items with no visible model
                    // are never counted as floating.
                    if (IsHandHeld(type) && shape.Gap > FloatingGap) floating++;
                }
                sb.AppendLine();
                count++;
            }
            // Each call overwrites the file.
            var tsv = Path.Combine(SimHost.DataDir, "points_items.tsv");
            File.WriteAllText(tsv, sb.ToString());
            return count + " wearable items, " + floating + " hand-held ones further than " + FloatingGap.ToString("0.00", Inv) + " m from the palm -> " + tsv;
        }

        // From the world into the joint's own frame, leaving its scale out.
        private static Matrix4x4 Metric(Transform joint) => Matrix4x4.TRS(joint.position, joint.rotation, Vector3.one).inverse;

        /// <summary>
        /// Maps the live model into the joint frame with Metric, so distances come out in world
        /// units whatever the joint's scale, while PrefabParts keeps attach's local scale.
        /// GetComponentsInChildren without an argument skips inactive children.
        /// </summary>
        private static List<Part> LiveParts(GameObject model, Transform joint)
        {
            var parts = new List<Part>();
            var map = Metric(joint);
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>())
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled) continue;
                parts.Add(new Part { Mesh = filter.sharedMesh, ToJoint = map * filter.transform.localToWorldMatrix });
            }
            return parts;
        }

        /// <summary>
        /// Gives at most three names, the node's and up to two of its parents', root-most first and
        /// stopping before root: a node c under b under a prints a/b/c.
        /// </summary>
        private static string BonePath(Transform t, Transform root)
        {
            var names = new List<string>();
            for (int depth = 0; depth < 3 && t != null && t != root; depth++, t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }

        public static string Character()
        {
            var player = Player.m_localPlayer;
            var vis = player != null ? player.GetComponent<VisEquipment>() : null;
            if (vis == null) return "no player";
            var sb = new StringBuilder();
            // Positions go through the player's own transform, so they read the same wherever the
            // player stands in the world but still follow the current animation pose.
            var root = player.transform;

            sb.AppendLine("Joints equipment hangs on. Position is in the character's own space in the current pose: x to their right, y up from the feet, z forward. Metres.");
            foreach (var j in Joints)
            {
                var node = j.Get(vis);
                if (node == null) { sb.AppendLine("  " + j.Name.PadRight(20) + "missing"); continue; }
                // Scale is lossyScale.x, the same figure JointScale uses.
                sb.AppendLine("  " + j.Name.PadRight(20) + V(root.InverseTransformPoint(node.position)) +
                              "  scale " + node.lossyScale.x.ToString("0.###", Inv) + "  " + BonePath(node, root) + "  - " + j.Holds);
            }
            var anim = player.GetComponentInChildren<Animator>();
            // Bone lookup needs a humanoid Animator; without one, the skeleton section is left
            // out.
            if (anim != null && anim.isHuman)
            {
                sb.AppendLine("Skeleton (skinned armour, capes and belts follow these):");
                foreach (var bone in Bones)
                {
                    var t = anim.GetBoneTransform(bone);
                    if (t != null) sb.AppendLine("  " + bone.ToString().PadRight(20) + V(root.InverseTransformPoint(t.position)) + "  " + t.name);
                }
            }
            // The worn models come last, so one reading holds the joints, the skeleton and what
            // hangs on them.
            sb.Append(Worn());
            return sb.ToString().TrimEnd();
        }

        public static string Worn()
        {
            var player = Player.m_localPlayer;
            var vis = player != null ? player.GetComponent<VisEquipment>() : null;
            if (vis == null) return "no player";
            var t = Traverse.Create(player);
            // Each row gives the VisEquipment field holding the shown model, a label marking the
            // two hand slots, and the Player field holding the item. The back rows have an empty
            // label, so their models never get a hand-held verdict.
            string[,] slots =
            {
                { "m_rightItemInstance", "rightHand", "m_rightItem" },
                { "m_leftItemInstance", "leftHand", "m_leftItem" },
                { "m_helmetItemInstance", "helmet", "m_helmetItem" },
                { "m_rightBackItemInstance", "", "m_hiddenRightItem" },
                { "m_leftBackItemInstance", "", "m_hiddenLeftItem" },
            };
            var sb = new StringBuilder();
            for (int i = 0; i < slots.GetLength(0); i++)
            {
                var model = AccessTools.Field(typeof(VisEquipment), slots[i, 0]).GetValue(vis) as GameObject;
                if (model == null) continue;
                // The model's parent is the joint it hangs on. It is named from Joints when it
                // matches one, otherwise by its own name, or ? when there is no parent.
                var joint = model.transform.parent;
                var name = Joints.FirstOrDefault(j => j.Get(vis) == joint)?.Name ?? (joint != null ? joint.name : "?");
                var item = t.Field(slots[i, 2]).GetValue<ItemDrop.ItemData>();
                var prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : model.name;
                bool handHeld = slots[i, 1].EndsWith("Hand") && item != null && IsHandHeld(item.m_shared.m_itemType);
                sb.AppendLine("worn now: " + prefab + " on " + name);
                // This is a live measurement in the joint's world frame, not through the prefab's
                // attach node.
                sb.Append(Describe(Measure(LiveParts(model, joint)), handHeld, "    "));
            }
            // An empty builder means no slot had a model.
            return sb.Length > 0 ? sb.ToString() : "nothing held or carried\n";
        }

        // How far from the joint the weapons a man is carrying right now lie, and the worst one;
        // -1 without a player or with nothing hand-held carried.
        public static float HandGap(out string item)
        {
            // Only the two hand slots are checked, so stowed items do not count.
            item = null;
            var player = Player.m_localPlayer;
            var vis = player != null ? player.GetComponent<VisEquipment>() : null;
            if (vis == null) return -1f;
            float worst = -1f;
            var t = Traverse.Create(player);
            foreach (var slot in new[] { new[] { "m_rightItemInstance", "m_rightItem" }, new[] { "m_leftItemInstance", "m_leftItem" } })
            {
                var model = AccessTools.Field(typeof(VisEquipment), slot[0]).GetValue(vis) as GameObject;
                var held = t.Field(slot[1]).GetValue<ItemDrop.ItemData>();
                // Slots without a shown model, without an item, or holding an item that is not
                // hand-held, such as a shield, are skipped.
                if (model == null || held == null || !IsHandHeld(held.m_shared.m_itemType)) continue;
                var shape = Measure(LiveParts(model, model.transform.parent));
                // The comparison is strict, so when both gaps are equal the right hand's item is
                // the one named.
                if (shape != null && shape.Gap > worst)
                {
                    worst = shape.Gap;
                    // The item is named by its drop prefab when it has one, otherwise by its
                    // shared name.
                    item = held.m_dropPrefab != null ? held.m_dropPrefab.name : held.m_shared.m_name;
                }
            }
            // Stays -1 when nothing qualified or nothing could be measured, and item is then null.
            return worst;
        }

        /// <summary>
        /// Spheres created by Marks, kept so that the next call can destroy them.
        /// </summary>
        private static readonly List<GameObject> Markers = new List<GameObject>();
        /// <summary>
        /// Materials created for the spheres, tracked separately so they are destroyed as well.
        /// </summary>
        private static readonly List<Material> MarkerMaterials = new List<Material>();

        // A sphere, coloured per joint, on every joint point of the local player's body: seeing
        // the numbers on the ground is the way to get them right.
        public static string Marks(bool on)
        {
            // Every call clears the old markers first, so Marks(true) twice leaves a single set
            // and Marks(false) only clears.
            foreach (var m in Markers) if (m != null) UnityEngine.Object.Destroy(m);
            Markers.Clear();
            foreach (var m in MarkerMaterials) if (m != null) UnityEngine.Object.Destroy(m);
            MarkerMaterials.Clear();
            if (!on) return "markers off";
            var player = Player.m_localPlayer;
            var vis = player != null ? player.GetComponent<VisEquipment>() : null;
            if (vis == null) return "no player";
            // Uses the first of three shaders that is found. If none is found, the spheres keep
            // the primitive's default material and get no joint colour.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            foreach (var j in Joints)
            {
                var node = j.Get(vis);
                if (node == null) continue;
                var mark = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                mark.name = "lf_mark_" + j.Name;
                // The collider is removed from the sphere; Destroy takes effect at the end of the
                // frame.
                UnityEngine.Object.Destroy(mark.GetComponent<Collider>());
                // Parented with worldPositionStays false and then zeroed, so the sphere sits
                // exactly on the joint and follows it as it animates.
                mark.transform.SetParent(node, false);
                mark.transform.localPosition = Vector3.zero;
                // Dividing by the joint's scale makes the sphere about 0.04 across in world units:
                // a joint scaled 0.01 gets local scale 4. Max keeps a zero scale from dividing by
                // zero.
                mark.transform.localScale = Vector3.one * (0.04f / Mathf.Max(0.0001f, node.lossyScale.x));
                // The sphere takes the joint's layer, so it renders under the same layer settings
                // as the body.
                mark.layer = node.gameObject.layer;
                if (shader != null)
                {
                    var material = new Material(shader);
                    MarkerMaterials.Add(material);
                    material.color = j.Color;
                    mark.GetComponent<MeshRenderer>().sharedMaterial = material;
                }
                Markers.Add(mark);
            }
            // The colour list names every entry in Joints, including any skipped above for lacking
            // a node, while the count covers only the spheres actually made.
            return Markers.Count + " markers: " + string.Join(", ", Joints.Select(j => j.Name + " " + ColorName(j.Color)));
        }

        private static string ColorName(Color c)
        {
            // Tests exact equality with the Color constants used in Joints; the one other colour
            // there, (1, 0.5, 0), falls through to orange.
            if (c == Color.red) return "red";
            if (c == Color.blue) return "blue";
            if (c == Color.yellow) return "yellow";
            if (c == Color.green) return "green";
            if (c == Color.cyan) return "cyan";
            if (c == Color.magenta) return "magenta";
            if (c == Color.white) return "white";
            if (c == Color.black) return "black";
            return "orange";
        }

        public static string Command(string[] a)
        {
            // Arguments start at a[1]. With none, the character reading is both returned and saved
            // to points_character.txt.
            if (a.Length < 2)
            {
                var reading = Character();
                File.WriteAllText(Path.Combine(SimHost.DataDir, "points_character.txt"), reading + "\n");
                return reading;
            }
            // "all" writes the TSV. Any other arguments are item names, each reported by Item and
            // separated by newlines.
            return a[1] == "all" ? All() : string.Join("\n", a.Skip(1).Select(Item));
        }

        /// <summary>
        /// A mesh plus the matrix that takes its vertices into the joint frame; Measure reads
        /// nothing else.
        /// </summary>
        private struct Part { public Mesh Mesh; public Matrix4x4 ToJoint; }
        /// <summary>
        /// Gap, in the units Measure works in, beyond which Describe and All treat a hand-held item
        /// as not in the hand.
        /// </summary>
        public const float FloatingGap = 0.05f;
    }
}
