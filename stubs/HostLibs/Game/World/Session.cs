// Stand-in for the game's session and save files (FejdStartup, World, PlayerProfile, FileHelpers, SaveSystem,
// SaveDataType, Utils, StringExtensionMethods), written from the mod's calls, and WorldStart, this
// stand-in's own entry (not the game's) that sets up a hosted world with the local player in it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same number for the same text on every run.
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    private static string s_saveDataPath = Path.Combine(Environment.CurrentDirectory, "saves");

    public static void SetSaveDataPath(string path) => s_saveDataPath = path;
    public static string GetSaveDataPath() => s_saveDataPath;

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // The name an object was made from: its own name less any "(Clone)".
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        foreach (Transform t in parent.GetComponentsInChildren<Transform>(true))
        {
            if (t != parent && t.name == name) return t;
        }
        return null;
    }

    public static Vector3 ColorToVec3(Color c) => new Vector3(c.r, c.g, c.b);
}

public class FileHelpers
{
    public enum FileSource { Local }
}

public enum SaveDataType { World, Character }

// A world file holds its uid, seed, network clock (seconds) and the zone trees it has lost, one a line,
// under <save path>/worlds.
public class World
{
    public string m_name;
    public long m_uid;
    public int m_seed;
    internal double m_netTime;
    internal readonly HashSet<string> m_treesGone = new HashSet<string>();

    private static string FilePath(string name) => Path.Combine(Utils.GetSaveDataPath(), "worlds", name + ".fwl");

    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        if (File.Exists(FilePath(name)))
        {
            string[] lines = File.ReadAllLines(FilePath(name));
            var loaded = new World { m_name = name, m_uid = long.Parse(lines[0]), m_seed = int.Parse(lines[1]) };
            // An older file ends after the seed.
            if (lines.Length > 2) loaded.m_netTime = double.Parse(lines[2], CultureInfo.InvariantCulture);
            if (lines.Length > 3) loaded.m_treesGone.UnionWith(lines[3].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return loaded;
        }
        var world = new World { m_name = name, m_uid = (uint)name.GetStableHashCode(), m_seed = (name + "/seed").GetStableHashCode() };
        world.Save();
        return world;
    }

    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath(m_name)));
        File.WriteAllLines(FilePath(m_name), new[] { m_uid.ToString(), m_seed.ToString(),
            m_netTime.ToString("R", CultureInfo.InvariantCulture), string.Join(" ", m_treesGone) });
    }
}

// A character file holds its name, under <save path>/characters. No body data is kept: a character
// starts each world fresh.
public class PlayerProfile
{
    private readonly string m_filename;
    private string m_playerName;

    public PlayerProfile(string filename, FileHelpers.FileSource source)
    {
        m_filename = filename;
        m_playerName = File.Exists(FilePath(filename)) ? File.ReadAllText(FilePath(filename)).Trim() : filename;
    }

    private static string FilePath(string filename) => Path.Combine(Utils.GetSaveDataPath(), "characters", filename + ".fch");

    public static bool HaveProfile(string name) => File.Exists(FilePath(name));
    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public void SavePlayerData(Player player) { }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath(m_filename)));
        File.WriteAllText(FilePath(m_filename), m_playerName);
    }
}

public static class SaveSystem
{
    // Profiles are read from disk on every call, so there is nothing cached.
    public static void InvalidateCache(SaveDataType type) { }

    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        var list = new List<PlayerProfile>();
        string dir = Path.Combine(Utils.GetSaveDataPath(), "characters");
        if (Directory.Exists(dir))
        {
            foreach (string file in Directory.GetFiles(dir, "*.fch"))
            {
                list.Add(new PlayerProfile(Path.GetFileNameWithoutExtension(file), FileHelpers.FileSource.Local));
            }
        }
        return list;
    }
}

// The title menu: a character is picked from m_profiles by m_profileIndex, then m_world is started.
// There are no servers to join.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private GameObject m_playerInstance;
    private List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    private int m_profileIndex;
    private World m_world;
    private Toggle m_publicServerToggle;
    private Toggle m_openServerToggle;
    private Toggle m_crossplayServerToggle;
    private PlayerProfile m_profile;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void SetupCharacterPreview(PlayerProfile profile)
    {
        if (m_playerInstance != null) Object.Destroy(m_playerInstance);
        m_playerInstance = WorldStart.Placeholder("Player");
    }

    private bool HasServerToJoin() => false;
    private void AutoJoinServer(string host) { }
    private void JoinServer() { }

    public void OnCharacterStart() => m_profile = m_profiles[m_profileIndex];

    public void OnWorldStart()
    {
        if (m_playerInstance != null) Object.Destroy(m_playerInstance);
        WorldStart.Start(m_world, m_profile);
        instance = null;
        Object.Destroy(gameObject);
    }
}

// The stand-in's own entry, not the game's: the title menu, and a named world hosted on this machine at the
// clock its file keeps, with the local player standing at its centre. Also makes the blank placeholder
// prefabs ZNetScene holds.
public static class WorldStart
{
    private static GameObject s_root;
    private static GameObject s_prefabs;

    private static readonly string[] Creatures =
    {
        "Goblin", "GoblinBrute", "Dverger", "Greydwarf", "Draugr", "Boar",
        "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader"
    };
    // The game's other prefabs the mod's code asks for by name: the player, the terrain compiler, pieces,
    // crops, saplings and the trees' logs. ZNetScene makes a placeholder for these, the creatures and the
    // trees, and no other names.
    private static readonly string[] Prefabs =
    {
        "Player", "_TerrainCompiler", "bed", "goblin_bed", "goblin_strawpile", "piece_cookingstation", "piece_chest_wood",
        "piece_chest_barrel", "Cart", "CargoCrate", "piece_beehive", "fire_pit", "fire_pit_haldor", "forge", "piece_table",
        "piece_workbench_ext1", "piece_workbench_ext2", "piece_stonecutter", "piece_groundtorch_wood", "piece_groundtorch",
        "piece_walltorch", "piece_sharpstakes", "piece_throne01", "piece_bench01", "piece_logbench01", "piece_banner01",
        "piece_banner02", "piece_banner03", "piece_banner04", "piece_banner05", "piece_banner06", "piece_banner07",
        "piece_banner08", "piece_banner09", "piece_banner10", "piece_banner11", "rug_deer", "rug_wolf", "bar_copper_stack",
        "bone_stack", "coal_pile", "stone_pile", "wood_stack", "wood_core_stack", "root07", "root11", "Greydwarf_Root",
        "goblin_banner", "goblin_pole", "goblin_pole_small", "goblin_roof_45d", "goblin_roof_cap", "goblin_totempole",
        "goblin_woodwall_2m", "darkwood_pole", "darkwood_raven", "darkwood_wolf", "darkwood_roof", "darkwood_roof_45",
        "darkwood_roof_ocorner_45", "darkwood_roof_top", "darkwood_roof_top_45", "stake_wall", "stone_arch", "stone_floor_2x2",
        "stone_pillar", "stone_wall_2x1", "stone_wall_4x2", "wood_door", "wood_fence", "wood_floor", "wood_pole", "wood_pole2",
        "wood_pole_log", "wood_pole_log_4", "wood_roof", "wood_roof_45", "wood_roof_ocorner_45", "wood_roof_top",
        "wood_roof_top_45", "wood_stepladder", "wood_wall_half", "wood_wall_log", "wood_wall_roof", "wood_wall_roof_45",
        "wood_wall_roof_top", "wood_wall_roof_top_45", "woodwall", "Pickable_Barley", "Pickable_Carrot", "Pickable_Flax",
        "Pickable_Turnip", "Beech_Sapling", "Birch_Sapling", "Oak_Sapling", "PineTree_Sapling", "FirTree_Sapling",
        "Beech_log", "Birch_log", "Oak_log", "PineTree_log", "FirTree_log"
    };
    // The trees the zones grow, broadleaves then conifers; each falls as its own log.
    internal static readonly string[] Trees = { "Beech", "Birch", "Oak", "PineTree", "FirTree" };

    internal static bool Knows(string name) =>
        Array.IndexOf(Creatures, name) >= 0 || Array.IndexOf(Trees, name) >= 0 || Array.IndexOf(Prefabs, name) >= 0;

    public static FejdStartup Menu()
    {
        FejdStartup.instance = new GameObject("_Menu").AddComponent<FejdStartup>();
        // The console is there at the title menu too.
        Console.instance = FejdStartup.instance.gameObject.AddComponent<Console>();
        return FejdStartup.instance;
    }

    // The spawn point: the ground at the world's centre.
    internal static Vector3 Spawn => new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);

    public static Player Start(World world, PlayerProfile profile)
    {
        Stop();
        s_root = new GameObject("_World");
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        WorldGenerator.instance = new WorldGenerator();
        ZNetScene.instance = s_root.AddComponent<ZNetScene>();
        ZNet.instance = s_root.AddComponent<ZNet>();
        ZNet.instance.Host(world, world.m_netTime);
        ZoneSystem.instance = s_root.AddComponent<ZoneSystem>();
        EnvMan.instance = s_root.AddComponent<EnvMan>();
        Hud.instance = s_root.AddComponent<Hud>();
        MessageHud.instance = s_root.AddComponent<MessageHud>();
        Chat.instance = s_root.AddComponent<Chat>();
        Console.instance = s_root.AddComponent<Console>();
        Minimap.instance = s_root.AddComponent<Minimap>();
        Minimap.instance.m_smallRoot = UiChild("small");
        Minimap.instance.m_largeRoot = UiChild("large");
        InventoryGui.instance = s_root.AddComponent<InventoryGui>();
        InventoryGui.instance.m_player = UiChild("player").GetComponent<RectTransform>();
        var camera = new GameObject("_GameCamera", typeof(Camera), typeof(GameCamera));
        camera.transform.SetParent(s_root.transform, false);
        if (ObjectDB.instance == null) s_root.AddComponent<ObjectDB>();
        // Jotunn puts the mods' prefabs and items into each new world's lists.
        Jotunn.Managers.PrefabManager.Instance.Register();

        ZoneSystem.instance.LoadAround(Spawn);
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Spawn, Quaternion.identity).GetComponent<Player>();
        string name = profile != null ? profile.GetName() : "Player";
        player.SetPlayerID((uint)name.GetStableHashCode(), name);
        Player.m_localPlayer = player;
        return player;
    }

    // The game's world save: whoever listens to ZNet.WorldSaveStarted writes its part, and the world
    // file keeps the clock and the trees gone.
    public static void Save()
    {
        ZNet.WorldSaveStarted?.Invoke();
        World world = ZNet.instance.GetWorld();
        world.m_netTime = ZNet.instance.GetTimeSeconds();
        world.m_treesGone.UnionWith(ZoneSystem.instance.TreesGone());
        world.Save();
    }

    // Leaves the world, as logging out does: every object of it is destroyed.
    public static void Stop()
    {
        if (s_root == null) return;
        Object.Destroy(s_root);
        s_root = null;
        ZNet.instance = null;
        ZNetScene.instance = null;
        ZoneSystem.instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
        EnvMan.instance = null;
        Hud.instance = null;
        MessageHud.instance = null;
        Chat.instance = null;
        Console.instance = null;
        Minimap.instance = null;
        InventoryGui.instance = null;
    }

    private static GameObject UiChild(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(s_root.transform, false);
        return go;
    }

    // A blank prefab for a vanilla name: a ZNetView, and by the name's kind a creature's parts, a
    // terrain compiler, a pickable, a sapling, a log, a tree, or a piece with what that piece is looked up for. Prefabs hang under
    // an inactive holder, so they neither wake nor update; their copies stand on their own.
    public static GameObject Placeholder(string name)
    {
        if (s_prefabs == null)
        {
            s_prefabs = new GameObject("_Prefabs");
            s_prefabs.SetActive(false);
        }
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform, false);
        go.AddComponent<ZNetView>();
        if (name == "Player" || Array.IndexOf(Creatures, name) >= 0)
        {
            if (name == "Player")
            {
                // No armour, block or dodge here: the player's health stands in for them, so a fight is fought out.
                go.AddComponent<Player>().m_health = 1000f;
                go.AddComponent<Skills>();
                go.AddComponent<PlayerController>();
                go.AddComponent<Talker>();
            }
            else
            {
                var creature = go.AddComponent<Humanoid>();
                creature.m_name = name;
                creature.m_boss = Array.IndexOf(Creatures, name) >= Array.IndexOf(Creatures, "Eikthyr");
                // A creature has the health of the mod's ordinary humanoid, a boss five times that, and its
                // attack is an item it comes with: here a club.
                creature.m_health = creature.m_boss ? 500f : 100f;
                var club = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Club") : null;
                if (club != null) creature.m_defaultItems = new[] { club };
                // Each stands with its kind, as the mod's settler races and their bosses take them; the other
                // bosses apart, and a boar with the grazing animals.
                creature.m_faction = name.StartsWith("Goblin") ? Character.Faction.PlainsMonsters : name == "Dverger" ? Character.Faction.Dverger
                    : name == "Greydwarf" || name == "gd_king" ? Character.Faction.ForestMonsters
                    : name == "Draugr" || name == "Bonemass" ? Character.Faction.Undead : creature.m_boss ? Character.Faction.Boss : Character.Faction.AnimalsVeg;
                go.AddComponent<MonsterAI>();
            }
            // Bodies are on a layer of their own, out of the ground, piece and default layers.
            go.layer = LayerMask.NameToLayer("character");
            var body = go.AddComponent<VisEquipment>();
            body.m_isPlayer = name == "Player";
            body.MakeJoints();
            go.AddComponent<ZSyncAnimation>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<CapsuleCollider>();
        }
        else if (name == "_TerrainCompiler") go.AddComponent<TerrainComp>();
        else if (name.StartsWith("Pickable_")) go.AddComponent<Pickable>();
        else if (name.EndsWith("_Sapling")) go.AddComponent<Plant>();
        else if (Array.IndexOf(Trees, name) >= 0)
        {
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<TreeBase>().m_trunkPrefab = ZNetScene.instance.GetPrefab(name + "_log");
        }
        else if (Array.IndexOf(Trees, name.Replace("_log", "")) >= 0) go.AddComponent<TreeLog>().gameObject.AddComponent<CapsuleCollider>();
        else
        {
            // A piece is built of one piece of wood.
            var wood = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Wood") : null;
            go.AddComponent<Piece>().m_resources = wood != null
                ? new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 1 } } : new Piece.Requirement[0];
            go.AddComponent<WearNTear>();
            if (name.Contains("chest") || name.Contains("barrel") || name == "Cart") go.AddComponent<Container>();
            if (name.Contains("fire") || name.Contains("torch")) go.AddComponent<Fireplace>();
            // A crate or a root leaves loot when it breaks: here a piece of wood.
            if ((name == "CargoCrate" || name.StartsWith("root") || name.EndsWith("_Root")) && wood != null) go.AddComponent<DropOnDestroyed>().m_drops.Add(wood);
            if (name.Contains("beehive")) go.AddComponent<Beehive>();
            if (name == "bed" || name == "goblin_bed" || name == "goblin_strawpile") go.AddComponent<Bed>();
            if (name == "piece_cookingstation") go.AddComponent<CookingStation>();
        }
        return go;
    }
}
