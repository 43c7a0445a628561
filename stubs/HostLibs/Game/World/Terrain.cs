// Stand-in for the game's land (ZoneSystem, Vector2s, WorldGenerator, Heightmap, TerrainComp, TerrainOp,
// TerrainModifier, ClutterSystem, EnvMan), written from the mod's calls. The land is a fixed formula; the
// zones round the player get a height tile and trees each, and a tile's compiler keeps per-vertex offsets and paint.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public struct Vector2s
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

// Zones are 64 m squares centred on multiples of 64; those within m_activeArea of the player are loaded.
public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    public static ZoneSystem instance;
    public int m_activeArea = 2;
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly Dictionary<Vector2s, Heightmap> m_zones = new Dictionary<Vector2s, Heightmap>();
    private readonly Dictionary<string, GameObject> m_trees = new Dictionary<string, GameObject>();

    public class ZoneLocation
    {
        public float m_exteriorRadius;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    private void Update() => LoadAround(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);

    private void OnDestroy()
    {
        foreach (Heightmap tile in m_zones.Values)
        {
            if (tile != null) Object.Destroy(tile.gameObject);
        }
        if (instance == this) instance = null;
    }

    // Makes the height tiles of the zones round a point.
    public void LoadAround(Vector3 point)
    {
        Vector2s c = GetZone(point);
        for (int y = c.y - m_activeArea; y <= c.y + m_activeArea; y++)
        {
            for (int x = c.x - m_activeArea; x <= c.x + m_activeArea; x++)
            {
                var zone = new Vector2s(x, y);
                if (!m_zones.ContainsKey(zone))
                {
                    m_zones[zone] = Heightmap.Create(GetZonePos(zone));
                    PlaceTrees(zone);
                }
            }
        }
    }

    // The zone's vegetation: eight trees on the dry land, where and which from the world seed and the
    // zone, broadleaves outside the black forest and conifers in it. A tree the world has lost (felled,
    // cleared) stays gone.
    private void PlaceTrees(Vector2s zone)
    {
        World world = ZNet.instance.GetWorld();
        var random = new System.Random(world.m_seed ^ zone.x * 73856093 ^ zone.y * 19349663);
        for (int i = 0; i < 8; i++)
        {
            Vector3 p = GetZonePos(zone) + new Vector3((float)random.NextDouble() - 0.5f, 0f, (float)random.NextDouble() - 0.5f) * ZoneSize;
            p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            bool conifer = WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.BlackForest;
            string name = WorldStart.Trees[conifer ? 3 + random.Next(2) : random.Next(3)], id = zone.x + "," + zone.y + "," + i;
            if (p.y > WorldGenerator.WaterLevel && !world.m_treesGone.Contains(id))
            {
                m_trees[id] = Object.Instantiate(ZNetScene.instance.GetPrefab(name), p, Quaternion.Euler(0f, random.Next(360), 0f));
            }
        }
    }

    // The trees placed here that are gone since.
    internal IEnumerable<string> TreesGone()
    {
        foreach (KeyValuePair<string, GameObject> tree in m_trees)
        {
            if (tree.Value == null) yield return tree.Key;
        }
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    public bool IsZoneLoaded(Vector3 point) => m_zones.ContainsKey(GetZone(point));

    // The land's height under a point, offsets included; false where no tile is loaded.
    public bool GetGroundHeight(Vector3 point, out float height)
    {
        height = point.y;
        return m_zones.TryGetValue(GetZone(point), out Heightmap tile) && tile != null && tile.GetWorldHeight(point, out height);
    }
}

// Heights and biomes from a plain formula: rolling land about 12 m above the water line (30 m) out to
// 9 km, with sea beyond; biome belts by distance, split by a slow wave.
public class WorldGenerator
{
    public const float WaterLevel = 30f;
    public static WorldGenerator instance;

    private static float Wave(float x, float z) => Mathf.Sin(x * 0.0021f + 1.3f) * Mathf.Cos(z * 0.0017f - 0.6f);

    public float GetHeight(float x, float z)
    {
        float d = Mathf.Sqrt(x * x + z * z);
        float h = WaterLevel + 12f - Mathf.Max(0f, d - 9000f) * 0.03f;
        h += 4f * Mathf.Sin(x * 0.013f + 0.7f) * Mathf.Cos(z * 0.011f - 0.4f) + 2f * Mathf.Sin((x + z) * 0.031f);
        float wave = Wave(x, z);
        if (d > 3000f && wave > 0.4f)
        {
            h += (wave - 0.4f) * 60f;
        }
        return h;
    }

    // The last two arguments change nothing here.
    public Heightmap.Biome GetBiome(float x, float z, float margin = 0.02f, bool flag = false)
    {
        if (GetHeight(x, z) < WaterLevel)
        {
            return Heightmap.Biome.Ocean;
        }
        float d = Mathf.Sqrt(x * x + z * z);
        float wave = Wave(x, z);
        if (d < 1000f) return Heightmap.Biome.Meadows;
        if (d < 3000f) return wave > 0.35f ? Heightmap.Biome.Swamp : wave < -0.3f ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest;
        if (d < 6000f) return wave > 0.4f ? Heightmap.Biome.Mountain : wave < -0.4f ? Heightmap.Biome.Swamp : Heightmap.Biome.Plains;
        if (wave > 0.4f) return Heightmap.Biome.Mountain;
        if (wave > 0f) return Heightmap.Biome.Mistlands;
        if (wave < -0.5f) return z > 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        return Heightmap.Biome.Plains;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
}

// One zone's height tile: (m_width + 1) squared vertices, row by row from the lower corner, each the
// generated height plus its compiler's offset (level plus smooth, held within 8 m).
public class Heightmap : MonoBehaviour
{
    public enum Biome { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }

    private static readonly List<Heightmap> s_tiles = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public int m_doLateUpdate;
    public GameObject m_terrainCompilerPrefab;
    internal TerrainComp m_compiler;
    private float[] m_base;

    public bool IsDistantLod => false;

    internal static Heightmap Create(Vector3 centre)
    {
        var tile = new GameObject("Terrain").AddComponent<Heightmap>();
        tile.transform.position = centre;
        tile.m_terrainCompilerPrefab = ZNetScene.instance.GetPrefab("_TerrainCompiler");
        int w = tile.m_width;
        float half = w * tile.m_scale * 0.5f;
        tile.m_base = new float[(w + 1) * (w + 1)];
        for (int z = 0; z <= w; z++)
        {
            for (int x = 0; x <= w; x++)
            {
                tile.m_base[z * (w + 1) + x] = WorldGenerator.instance.GetHeight(centre.x + x * tile.m_scale - half, centre.z + z * tile.m_scale - half);
            }
        }
        s_tiles.Add(tile);
        return tile;
    }

    private void Update()
    {
        if (m_doLateUpdate > 0) m_doLateUpdate--;
    }

    private void OnDestroy() => s_tiles.Remove(this);

    // Every tile whose square comes within radius of the point.
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap tile in s_tiles)
        {
            if (tile == null) continue;
            Vector3 c = tile.transform.position;
            float half = tile.m_width * tile.m_scale * 0.5f + radius;
            if (Mathf.Abs(point.x - c.x) <= half && Mathf.Abs(point.z - c.z) <= half) heightmaps.Add(tile);
        }
    }

    public float GetHeight(int x, int z)
    {
        int i = z * (m_width + 1) + x;
        return m_base[i] + (m_compiler != null ? m_compiler.Offset(i) : 0f);
    }

    internal bool GetWorldHeight(Vector3 point, out float height)
    {
        Vector3 c = transform.position;
        float fx = (point.x - c.x) / m_scale + m_width * 0.5f, fz = (point.z - c.z) / m_scale + m_width * 0.5f;
        height = point.y;
        if (fx < 0f || fz < 0f || fx > m_width || fz > m_width) return false;
        int x = Math.Min((int)fx, m_width - 1), z = Math.Min((int)fz, m_width - 1);
        float tx = fx - x, tz = fz - z;
        float low = Mathf.Lerp(GetHeight(x, z), GetHeight(x + 1, z), tx);
        float high = Mathf.Lerp(GetHeight(x, z + 1), GetHeight(x + 1, z + 1), tx);
        height = c.y + Mathf.Lerp(low, high, tz);
        return true;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_compiler != null) return m_compiler;
        var comp = Object.Instantiate(m_terrainCompilerPrefab, transform.position, Quaternion.identity).GetComponent<TerrainComp>();
        comp.Initialize();
        return comp;
    }

    // Asks for a rebuild, which takes that many frames.
    public void Poke(int delay, bool paintOnly) => m_doLateUpdate = Math.Max(m_doLateUpdate, delay);
}

// A tile's edits: per-vertex level and smooth offsets, which vertices were moved, and paint.
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private Heightmap m_hmap;
    private bool m_initialized;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;
    private TerrainModifier.PaintType[] m_paint;
    private bool[] m_modifiedPaint;

    private void Awake() => Initialize();

    private void OnDestroy()
    {
        s_instances.Remove(this);
        if (m_hmap != null && m_hmap.m_compiler == this) m_hmap.m_compiler = null;
    }

    internal void Initialize()
    {
        if (m_initialized || !gameObject.activeInHierarchy) return;
        var tiles = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, 0f, tiles);
        tiles.Sort((a, b) => Utils.DistanceXZ(a.transform.position, transform.position).CompareTo(Utils.DistanceXZ(b.transform.position, transform.position)));
        if (tiles.Count == 0) return;
        m_hmap = tiles[0];
        m_hmap.m_compiler = this;
        int n = (m_hmap.m_width + 1) * (m_hmap.m_width + 1);
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedHeight = new bool[n];
        m_paint = new TerrainModifier.PaintType[n];
        m_modifiedPaint = new bool[n];
        m_initialized = true;
        s_instances.Add(this);
    }

    internal float Offset(int i) => Mathf.Clamp(m_levelDelta[i] + m_smoothDelta[i], -8f, 8f);

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp comp in s_instances)
        {
            if (comp == null || comp.m_hmap == null) continue;
            Vector3 c = comp.m_hmap.transform.position;
            float half = comp.m_hmap.m_width * comp.m_hmap.m_scale * 0.5f;
            if (Mathf.Abs(pos.x - c.x) <= half && Mathf.Abs(pos.z - c.z) <= half) return comp;
        }
        return null;
    }

    public bool IsOwner()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsOwner();
    }

    internal void DoOperation(Vector3 pos, Vector3 unused, TerrainOp.Settings settings) => InternalDoOperation(pos, unused, settings);

    // Levels the vertices within the level radius to pos.y (a square when m_square), eases those within
    // the smooth radius toward it by (1 - d/r)^power, and paints those within the paint radius.
    private void InternalDoOperation(Vector3 pos, Vector3 unused, TerrainOp.Settings settings)
    {
        int w = m_hmap.m_width;
        float half = w * m_hmap.m_scale * 0.5f;
        Vector3 c = m_hmap.transform.position;
        for (int z = 0; z <= w; z++)
        {
            for (int x = 0; x <= w; x++)
            {
                int i = z * (w + 1) + x;
                float dx = c.x + x * m_hmap.m_scale - half - pos.x, dz = c.z + z * m_hmap.m_scale - half - pos.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                float ground = c.y + m_hmap.GetHeight(x, z);
                float natural = ground - Offset(i);
                bool inLevel = settings.m_square
                    ? Mathf.Abs(dx) <= settings.m_levelRadius && Mathf.Abs(dz) <= settings.m_levelRadius
                    : d <= settings.m_levelRadius;
                if (settings.m_level && inLevel)
                {
                    m_levelDelta[i] = Mathf.Clamp(pos.y - natural, -8f, 8f);
                    m_smoothDelta[i] = 0f;
                    m_modifiedHeight[i] = true;
                }
                else if (settings.m_smooth && d <= settings.m_smoothRadius)
                {
                    float k = (float)Math.Pow(1f - d / settings.m_smoothRadius, settings.m_smoothPower);
                    m_smoothDelta[i] = Mathf.Clamp(Mathf.Lerp(ground, pos.y, k) - natural - m_levelDelta[i], -8f, 8f);
                    m_modifiedHeight[i] = true;
                }
                if (settings.m_paintCleared && d <= settings.m_paintRadius)
                {
                    m_paint[i] = settings.m_paintType;
                    m_modifiedPaint[i] = true;
                }
            }
        }
    }

    // The arrays are this stand-in's only store; nothing more to write.
    private void Save(bool paintOnly) { }

    // A terrain tool's edit arrives here as a package: its position, then its settings.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        Vector3 pos = pkg.ReadVector3();
        var settings = new TerrainOp.Settings();
        settings.Deserialize(pkg);
        DoOperation(pos, Vector3.zero, settings);
    }
}

// A terrain tool's settings. Coming alive in the world, it sends its work to the compiler of every tile
// in its reach and is gone.
public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();

    private void Awake()
    {
        var tiles = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, Mathf.Max(m_settings.m_levelRadius, Mathf.Max(m_settings.m_smoothRadius, m_settings.m_paintRadius)), tiles);
        var pkg = new ZPackage();
        pkg.Write(transform.position);
        m_settings.Serialize(pkg);
        foreach (Heightmap tile in tiles) tile.GetAndCreateTerrainCompiler().RPC_ApplyOperation(ZNet.GetUID(), new ZPackage(pkg.GetArray()));
        Destroy(gameObject);
    }

    public class Settings
    {
        public bool m_level;
        public bool m_raise;
        public float m_levelRadius;
        public bool m_square;
        public bool m_smooth;
        public float m_smoothRadius;
        public float m_smoothPower;
        public bool m_paintCleared;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius;

        internal void Serialize(ZPackage pkg)
        {
            pkg.Write(m_level);
            pkg.Write(m_raise);
            pkg.Write(m_levelRadius);
            pkg.Write(m_square);
            pkg.Write(m_smooth);
            pkg.Write(m_smoothRadius);
            pkg.Write(m_smoothPower);
            pkg.Write(m_paintCleared);
            pkg.Write((int)m_paintType);
            pkg.Write(m_paintRadius);
        }

        internal void Deserialize(ZPackage pkg)
        {
            m_level = pkg.ReadBool();
            m_raise = pkg.ReadBool();
            m_levelRadius = pkg.ReadSingle();
            m_square = pkg.ReadBool();
            m_smooth = pkg.ReadBool();
            m_smoothRadius = pkg.ReadSingle();
            m_smoothPower = pkg.ReadSingle();
            m_paintCleared = pkg.ReadBool();
            m_paintType = (TerrainModifier.PaintType)pkg.ReadInt();
            m_paintRadius = pkg.ReadSingle();
        }
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
}

// No grass grows here.
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public void ResetGrass(Vector3 center, float radius) { }
}

// The time of day from the network clock: a fraction of m_dayLengthSec, 0 at midnight; night before 0.25
// and after 0.75. m_debugTimeOfDay holds it at m_debugTime.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    public static bool IsDay() => !IsNight();

    // The way the sunlight travels: level from the east at 0.25, straight down at noon.
    public Vector3 GetSunDirection()
    {
        float a = (GetDayFraction() - 0.25f) * 2f * Mathf.PI;
        return new Vector3(-Mathf.Cos(a), -Mathf.Sin(a), 0f);
    }
}
