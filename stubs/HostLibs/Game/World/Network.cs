// Stand-in for the game's network and object store (ZNet, ZNetPeer, ZRoutedRpc, ZPackage, ZDOID, ZDO,
// ZDOVars, ZDOMan, ZNetView, ZNetScene, SimulationDistance), written from the mod's calls. One machine
// hosts its world alone: it is the server, has no peers, and owns every object it makes. A test may list
// peers, and Join plays this machine as a guest instead.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static Action WorldSaveStarted;
    private static long s_uid = 1;

    public class PlayerInfo
    {
        public Vector3 m_position;
    }

    private World m_world;
    private double m_netTime;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZNetPeer m_serverPeer;

    // The stand-in's own set-up for a hosted world (see WorldStart).
    public void Host(World world, double time)
    {
        instance = this;
        m_world = world;
        m_netTime = time;
    }

    // The stand-in's own: this machine as a guest of the server peer under its own uid; a null peer hosts again.
    public void Join(ZNetPeer server, long uid)
    {
        m_serverPeer = server;
        s_uid = uid;
    }

    private void Update() => m_netTime += Time.deltaTime;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => m_serverPeer == null;
    public bool IsDedicated() => false;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_serverPeer;
    public World GetWorld() => m_world;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);

    public Vector3 GetReferencePosition() =>
        Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    // The local player and each peer's player, where its machine last told it stood.
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer != null)
        {
            list.Add(new PlayerInfo { m_position = Player.m_localPlayer.transform.position });
        }
        foreach (ZNetPeer peer in m_peers)
        {
            list.Add(new PlayerInfo { m_position = peer.m_refPos });
        }
        return list;
    }

    // A hosted world asks no password.
    private bool InPasswordDialog() => false;
    private void OnPasswordEntered(string pwd) { }
}

public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public Vector3 m_refPos;
    public bool IsReady() => true;
}

// Routed calls: each send is kept (to whom, which method, which arguments); a send to everybody or to
// this machine also runs the handler registered here under that name.
public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;

    public class Sent
    {
        public long m_target;
        public string m_method;
        public object[] m_args;
    }

    public readonly List<Sent> m_sent = new List<Sent>();
    private readonly Dictionary<string, Action<long, ZPackage>> m_handlers = new Dictionary<string, Action<long, ZPackage>>();

    public void Register(string name, Action<long, ZPackage> handler) => m_handlers[name] = handler;

    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        m_sent.Add(new Sent { m_target = target, m_method = method, m_args = args });
        if ((target == Everybody || target == ZNet.GetUID()) && m_handlers.TryGetValue(method, out var handler))
        {
            var pkg = args.Length > 0 ? args[0] as ZPackage : null;
            handler(ZNet.GetUID(), pkg != null ? new ZPackage(pkg.GetArray()) : new ZPackage());
        }
    }
}

// A byte buffer written and read in order.
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);

    public void Write(byte[] v)
    {
        m_writer.Write(v.Length);
        m_writer.Write(v);
    }

    public void Write(ZPackage v) => Write(v.GetArray());

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(ZDOID v)
    {
        m_writer.Write(v.UserID);
        m_writer.Write(v.ID);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray(int count) => m_reader.ReadBytes(count);
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), m_reader.ReadUInt32());

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
}

public struct ZDOID
{
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long user, uint id)
    {
        UserID = user;
        ID = id;
    }

    public override string ToString() => UserID + ":" + ID;
}

// A world object's stored state: its values by key hash, position, prefab and owner.
public class ZDO
{
    public enum ObjectType { Default }

    public ZDOID m_uid;
    private Vector3 m_position;
    private int m_prefab;
    private long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, Vector3 position, int prefab, long owner)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
        m_owner = owner;
    }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    private T Get<T>(int key, T dflt) => m_values.TryGetValue(key, out object v) && v is T t ? t : dflt;

    public int GetInt(int key, int dflt = 0) => Get(key, dflt);
    public long GetLong(int key, long dflt = 0) => Get(key, dflt);
    public float GetFloat(int key, float dflt = 0f) => Get(key, dflt);
    public bool GetBool(int key, bool dflt = false) => Get(key, dflt);
    public string GetString(int key, string dflt = "") => Get(key, dflt);
    public Vector3 GetVec3(int key, Vector3 dflt) => Get(key, dflt);
    public byte[] GetByteArray(int key, byte[] dflt = null) => Get(key, dflt);

    public void Set(int key, int v, bool force = false) => m_values[key] = v;
    public void Set(int key, long v) => m_values[key] = v;
    public void Set(int key, float v) => m_values[key] = v;
    public void Set(int key, bool v) => m_values[key] = v;
    public void Set(int key, string v) => m_values[key] = v;
    public void Set(int key, Vector3 v) => m_values[key] = v;
    public void Set(int key, byte[] v) => m_values[key] = v;
}

// The game's shared key hashes.
public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_overrideHoverName = "overrideHoverName".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
    public static readonly int s_spawnTime = "spawnTime".GetStableHashCode();
}

// How many zones around a centre a sector search takes: area zones each way, then distantArea more.
public class SimulationDistance
{
    public static readonly SimulationDistance OriginalDistance = new SimulationDistance(2, 2, true);
    public readonly int m_area;
    public readonly int m_distantArea;
    public readonly bool m_original;

    public SimulationDistance(int area, int distantArea, bool original)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_original = original;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private uint m_nextId = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public static long GetSessionID() => ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), m_nextId++), position, prefab, GetSessionID());
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo.IsOwner()) m_objects.Remove(zdo.m_uid);
    }

    // The objects in the zones within area of the sector; those in the ring distantArea further out
    // go to the second list when one is given.
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int far = area.m_area + (distantSectorObjects != null ? area.m_distantArea : 0);
        foreach (ZDO zdo in m_objects.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            int d = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (d <= area.m_area) sectorObjects.Add(zdo);
            else if (d <= far) distantSectorObjects.Add(zdo);
        }
    }
}

// Ties a scene object to its ZDO. A view on a prefab (inactive) gets none; a live copy gets its own on
// waking, made at its position with its prefab name's hash.
public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private bool m_gone;

    private void Awake() => Register();

    // A ZDO copied along from another live object is not this one's own.
    private void Register()
    {
        if (m_gone || ZDOMan.instance == null || ZNetScene.instance == null || !gameObject.activeInHierarchy) return;
        if (m_zdo != null && ZNetScene.instance.FindInstance(m_zdo) == this) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void Update()
    {
        if (m_zdo != null && m_zdo.IsOwner()) m_zdo.SetPosition(transform.position);
    }

    public ZDO GetZDO()
    {
        Register();
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() => GetZDO()?.SetOwner(ZDOMan.GetSessionID());

    // Zones never unload here, so an object destroyed is gone for good, and its ZDO with it.
    private void OnDestroy()
    {
        m_gone = true;
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.Forget(m_zdo, this);
    }
}

// The prefabs by name and the live object of each ZDO. Items are ObjectDB's; a name of the game's other
// prefabs that WorldStart knows gets a blank placeholder prefab (WorldStart.Placeholder) when first asked
// for. Any other name is a prefab only once registered into m_prefabs.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    // The scene goes with it, as when leaving a world.
    private void OnDestroy()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
        {
            if (view != null) Object.Destroy(view.gameObject);
        }
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab = m_prefabs.Find(p => p != null && p.name == name);
        if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null && WorldStart.Knows(name))
        {
            prefab = WorldStart.Placeholder(name);
            m_prefabs.Add(prefab);
        }
        return prefab;
    }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public ZNetView FindInstance(ZDO zdo) =>
        m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point);

    // Its view's OnDestroy takes the ZDO away.
    public void Destroy(GameObject go) => Object.Destroy(go);

    internal void Forget(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && ReferenceEquals(v, view))
        {
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
    }
}
