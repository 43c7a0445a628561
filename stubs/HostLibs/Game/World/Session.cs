// Stand-in for the game's session and save files (FejdStartup, World, PlayerProfile, FileHelpers, SaveSystem,
// SaveDataType, Utils, StringExtensionMethods), written from the mod's calls, and WorldStart, this
// stand-in's own entry (not the game's) that sets up a hosted world with the local player in it.
using System;
using System.Collections.Generic;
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

// A world file holds its uid and seed, one a line, under <save path>/worlds.
public class World
{
    public string m_name;
    public long m_uid;
    public int m_seed;

    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        string dir = Path.Combine(Utils.GetSaveDataPath(), "worlds"), file = Path.Combine(dir, name + ".fwl");
        if (File.Exists(file))
        {
            string[] lines = File.ReadAllLines(file);
            return new World { m_name = name, m_uid = long.Parse(lines[0]), m_seed = int.Parse(lines[1]) };
        }
        var world = new World { m_name = name, m_uid = (uint)name.GetStableHashCode(), m_seed = (name + "/seed").GetStableHashCode() };
        Directory.CreateDirectory(dir);
        File.WriteAllLines(file, new[] { world.m_uid.ToString(), world.m_seed.ToString() });
        return world;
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

// The stand-in's own entry, not the game's: the title menu, and a named world hosted on this machine with
// the local player standing at its centre. Also makes the blank placeholder prefabs ZNetScene holds.
public static class WorldStart
{
    private static GameObject s_root;
    private static GameObject s_prefabs;

    private static readonly string[] Creatures =
    {
        "Goblin", "GoblinBrute", "Dverger", "Greydwarf", "Draugr",
        "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader", "Boar"
    };

    public static FejdStartup Menu()
    {
        FejdStartup.instance = new GameObject("_Menu").AddComponent<FejdStartup>();
        // The console is there at the title menu too.
        Console.instance = FejdStartup.instance.gameObject.AddComponent<Console>();
        return FejdStartup.instance;
    }

    public static Player Start(World world, PlayerProfile profile, double time = 0.0)
    {
        Stop();
        s_root = new GameObject("_World");
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        WorldGenerator.instance = new WorldGenerator();
        ZNetScene.instance = s_root.AddComponent<ZNetScene>();
        ZNet.instance = s_root.AddComponent<ZNet>();
        ZNet.instance.Host(world, time);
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

        var spawn = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);
        ZoneSystem.instance.LoadAround(spawn);
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawn, Quaternion.identity).GetComponent<Player>();
        string name = profile != null ? profile.GetName() : "Player";
        player.SetPlayerID((uint)name.GetStableHashCode(), name);
        Player.m_localPlayer = player;
        return player;
    }

    // The game's world save: whoever listens to ZNet.WorldSaveStarted writes its part.
    public static void Save() => ZNet.WorldSaveStarted?.Invoke();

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
    // terrain compiler, a pickable, a sapling, or a piece with what that piece is looked up for. Prefabs hang under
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
                go.AddComponent<Player>();
                go.AddComponent<Skills>();
                go.AddComponent<PlayerController>();
                go.AddComponent<Talker>();
            }
            else
            {
                var creature = go.AddComponent<Humanoid>();
                creature.m_name = name;
                creature.m_boss = Array.IndexOf(Creatures, name) >= Array.IndexOf(Creatures, "Eikthyr");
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
        else
        {
            // A piece is built of one piece of wood.
            var wood = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Wood") : null;
            go.AddComponent<Piece>().m_resources = wood != null
                ? new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 1 } } : new Piece.Requirement[0];
            go.AddComponent<WearNTear>();
            if (name.Contains("chest") || name.Contains("barrel") || name == "Cart") go.AddComponent<Container>();
            if (name.Contains("fire") || name.Contains("torch")) go.AddComponent<Fireplace>();
            if (name.Contains("beehive")) go.AddComponent<Beehive>();
            if (name == "bed" || name == "goblin_bed" || name == "goblin_strawpile") go.AddComponent<Bed>();
            if (name == "piece_cookingstation") go.AddComponent<CookingStation>();
        }
        return go;
    }
}
