/*
 * Stand-in for UnityEngine's scene parts (colliders and Physics queries, Rigidbody, Camera, lights,
 * renderers, meshes, materials, shaders, textures, sprites, Animator, LODGroup), written from the
 * mod's calls. Nothing is drawn: a camera holds its pose and lens, a texture its pixels. Physics
 * answers from the live colliders, each taken as a sphere around its centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Scene objects keep only the state the mod reads back, and every physics query goes through
    /// one private walk: it visits each active object in the layer mask, measures each enabled
    /// collider's centre against the query segment, and keeps the colliders that come close enough.
    /// Raycasts, linecasts, overlaps and capsule casts then filter or order that list. Rigidbody
    /// velocities are stored but never move anything, unlike in Unity's physics step.
    /// </summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }

        // The radius of the sphere this collider is taken as.
        internal virtual float Reach => 0.5f;
        internal Vector3 Centre => center == Vector3.zero ? transform.position : transform.TransformPoint(center);
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override float Reach => Mathf.Max(radius, height * 0.5f);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class LayerMask
    {
        internal static readonly List<string> s_names = new List<string> { "Default", "TransparentFX", "Ignore Raycast" };

        // Layers past the first three are numbered in the order they are first asked for.
        public static int NameToLayer(string name)
        {
            // A name that is not defined becomes a new layer here, so this never gives the -1 that
            // Unity gives for an unknown name.
            if (!s_names.Contains(name)) s_names.Add(name);
            return s_names.IndexOf(name);
        }
        public static int GetMask(params string[] names) { return names.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n)); }
    }

    public static class Physics
    {
        // The live colliders in the mask whose sphere comes within reach of the segment from a to b.
        private static IEnumerable<Collider> Near(Vector3 a, Vector3 b, float reach, int mask, bool triggers)
        {
            foreach (GameObject go in GameObject.s_all.ToList())
            {
                if (!go.activeInHierarchy || (mask & 1 << go.layer) == 0) continue;
                foreach (Collider c in go.m_components.OfType<Collider>())
                    if (c.enabled && (triggers || !c.isTrigger) && Distance(c.Centre, a, b) <= reach + c.Reach * MaxScale(c)) yield return c;
            }
        }

        private static float MaxScale(Collider c)
        {
            Vector3 s = c.transform.lossyScale;
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        private static float Distance(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(p, a + ab * t);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) { return Near(position, position, radius, -1, true).ToArray(); }

        /// <summary>
        /// Triggers are always skipped here, where Unity's default follows
        /// Physics.queriesHitTriggers.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) { return Near(start, end, 0f, layerMask, false).Any(); }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            hit = new RaycastHit();
            float best = float.MaxValue;
            // Only Collide lets triggers count, so UseGlobal acts as Ignore, while Unity's
            // UseGlobal follows Physics.queriesHitTriggers. A collider that holds the origin is
            // hit at distance zero, where Unity does not report it.
            foreach (Collider c in Near(origin, origin + dir * maxDistance, 0f, layerMask, queryTriggerInteraction == QueryTriggerInteraction.Collide))
            {
                float along = Vector3.Dot(c.Centre - origin, dir), r = c.Reach * MaxScale(c);
                float side = (origin + dir * along - c.Centre).sqrMagnitude;
                float at = Mathf.Max(0f, along - Mathf.Sqrt(Mathf.Max(0f, r * r - side)));
                if (at < best) { best = at; hit = new RaycastHit { collider = c, point = origin + dir * at }; }
            }
            return hit.collider != null;
        }

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance)
        {
            Vector3 mid = (point1 + point2) * 0.5f, end = mid + direction.normalized * maxDistance;
            return Near(mid, end, radius + Vector3.Distance(point1, point2) * 0.5f, -1, true)
                .Select(c => new RaycastHit { collider = c, point = c.Centre }).ToArray();
        }

        // Colliders here do not push each other, so there is nothing to switch off.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore) { }
    }

    public class Rigidbody : Component
    {
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        // The world box around the mesh this renderer shows, or a point at its transform without one.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = default;
                Matrix4x4 m = transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(i & 1, i >> 1 & 1, i >> 2 & 1) * 2f - Vector3.one));
                    if (i == 0) world = new Bounds(corner, Vector3.zero); else world.Encapsulate(corner);
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum PrimitiveType { Sphere }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];
        public LOD[] GetLODs() { return m_lods; }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand
    }

    // No skeleton is mapped: every bone is missing.
    public class Animator : Behaviour
    {
        public bool isHuman => false;
        public Transform GetBoneTransform(HumanBodyBones bone) { return null; }
    }

    // Vertices and triangles held as they are set; always readable, as nothing lives on a GPU.
    public class Mesh : Object
    {
        private int[][] m_subMeshes = { new int[0] };

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get => m_subMeshes.SelectMany(s => s).ToArray(); set => m_subMeshes = new[] { value }; }
        public bool isReadable => true;
        public int vertexCount => vertices.Length;
        public IndexFormat indexFormat { get; set; }
        public int subMeshCount
        {
            get => m_subMeshes.Length;
            set { int old = m_subMeshes.Length; Array.Resize(ref m_subMeshes, value); for (int i = old; i < value; i++) m_subMeshes[i] = new int[0]; }
        }
        public int[] GetTriangles(int submesh) { return m_subMeshes[submesh]; }
        public Bounds bounds => BoundsOf(vertices);
        public SubMeshDescriptor GetSubMesh(int index) { return new SubMeshDescriptor { bounds = BoundsOf(m_subMeshes[index].Select(i => vertices[i])) }; }
        /// <summary>
        /// The descriptor is ignored and the index ranges stay as they are, where Unity would apply
        /// the new layout.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc) { }

        private static Bounds BoundsOf(IEnumerable<Vector3> points)
        {
            Bounds b = default;
            bool first = true;
            foreach (Vector3 p in points)
            {
                if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                else b.Encapsulate(p);
            }
            return b;
        }

        // The raw buffer calls are only reached for meshes that are not readable, and none is.
        public int vertexBufferCount => 0;
        public VertexAttributeDescriptor[] GetVertexAttributes() { throw NoBuffers(); }
        public GraphicsBuffer GetVertexBuffer(int index) { throw NoBuffers(); }
        public GraphicsBuffer GetIndexBuffer() { throw NoBuffers(); }
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) { throw NoBuffers(); }
        public void SetVertexBufferData(byte[] data, int dataStart, int meshBufferStart, int count, int stream) { throw NoBuffers(); }
        public void SetIndexBufferParams(int indexCount, IndexFormat format) { throw NoBuffers(); }
        public void SetIndexBufferData(byte[] data, int dataStart, int meshBufferStart, int count) { throw NoBuffers(); }
        private static Exception NoBuffers() { return new NotSupportedException("the stand-in keeps no mesh buffers"); }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        /// <summary>
        /// A buffer here has no size or contents and GetData fills nothing, unlike Unity, whose
        /// buffers hold the mesh data.
        /// </summary>
        public int stride => 0;
        public int count => 0;
        public void GetData(Array data) { }
        public void Dispose() { }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        // Any shader asked for exists and has no properties.
        public static Shader Find(string name)
        {
            // Unity gives null for a name it cannot find; here a new shader is made and kept.
            if (!s_shaders.TryGetValue(name, out Shader shader)) s_shaders[name] = shader = new Shader { name = name };
            return shader;
        }
        public int GetPropertyCount() { return 0; }
        public string GetPropertyName(int index) { return null; }
        public ShaderPropertyType GetPropertyType(int index) { return default; }
    }

    public enum MaterialGlobalIlluminationFlags { None }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => m_values["_Color"] = value; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords { get; set; } = new string[0];
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        private T Get<T>(string name) { return m_values.TryGetValue(name, out object v) && v is T t ? t : default; }
        public Color GetColor(string name) { return Get<Color>(name); }
        public Texture GetTexture(string name) { return Get<Texture>(name); }
        public Vector4 GetVector(string name) { return Get<Vector4>(name); }
        public float GetFloat(string name) { return Get<float>(name); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }
        public void SetPixels(Color[] colors) { m_pixels = (Color[])colors.Clone(); }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot };
        }
    }

    public class Font : Object { }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }
}
