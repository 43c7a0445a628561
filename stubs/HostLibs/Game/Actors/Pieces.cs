// Stand-in for the game's pieces and world objects (Piece, WearNTear, Container, Pickable, Beehive,
// Fireplace, Bed, DropOnDestroyed, TreeBase, TreeLog, Destructible, MineRock(5), Plant, EffectArea,
// Interactable), written from the mod's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Piece : MonoBehaviour
{
    static List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    long m_creator;
    Splatform.PlatformUserID m_creatorPlatformID;

    void Awake() => s_allPieces.Add(this);
    void OnDestroy() => s_allPieces.Remove(this);

    public long GetCreator() => m_creator;

    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID)
    {
        m_creator = uid;
        m_creatorPlatformID = platformUserID;
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    // Gives back what the piece was built from, as drops where it stands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void DropResources()
    {
        foreach (var r in m_resources)
            if (r.m_resItem != null && r.m_amount > 0)
            {
                var item = r.m_resItem.m_itemData.Clone();
                item.m_dropPrefab = r.m_resItem.gameObject;
                ItemDrop.DropItem(item, r.m_amount, transform.position, Quaternion.identity);
            }
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class WearNTear : MonoBehaviour
{
    ZNetView m_nview;
    public float m_health = 100f;
    float m_healthNow;
    float m_wearTimer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_healthNow = m_health;
    }

    // The wear timer: every five seconds the piece's wear is looked at.
    void Update()
    {
        m_wearTimer += Time.deltaTime;
        if (m_wearTimer < 5f) return;
        m_wearTimer = 0f;
        UpdateWear();
    }

    // The weather takes a hundredth of the piece's health each time; at none it breaks. Support is
    // not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateWear()
    {
        m_healthNow -= m_health * 0.01f;
        if (m_healthNow <= 0f) Break();
    }

    // Takes the hit's total damage; at no health the piece breaks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_healthNow <= 0f) return;
        m_healthNow -= hit.GetTotalDamage();
        if (m_healthNow <= 0f) Break();
    }

    // A broken piece drops its resources and is gone.
    void Break()
    {
        var piece = GetComponent<Piece>();
        if (piece != null) piece.DropResources();
        var drops = GetComponent<DropOnDestroyed>();
        if (drops != null) drops.OnDestroyed();
        Destroy(gameObject);
    }
}

public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Container";
    public int m_width = 5;
    public int m_height = 2;
    Inventory m_inventory;
    bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    // Opening asks the chest's owner; here the answer comes at once: granted unless someone has it open.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        RPC_OpenResponse(0L, !m_inUse);
        return true;
    }

    // Granted, the chest is in use and shows in the inventory screen until that closes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_OpenResponse(long uid, bool granted)
    {
        if (!granted) return;
        m_inUse = true;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    bool m_picked;

    // Puts the crop in the picker's inventory, once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || m_itemPrefab == null) return false;
        m_picked = character.GetInventory().AddItem(m_itemPrefab, m_amount);
        return m_picked;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Beehive : MonoBehaviour, Interactable
{
    public ItemDrop m_honeyItem;
    public int m_honey;

    // Hands all the honey in the hive to the one who empties it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_honey <= 0 || m_honeyItem == null || !character.GetInventory().AddItem(m_honeyItem.gameObject, m_honey)) return false;
        m_honey = 0;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public bool m_infiniteFuel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }
}

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
}

public class DropOnDestroyed : MonoBehaviour
{
    public List<GameObject> m_drops = new List<GameObject>();

    // Leaves its drops where the destroyed object stood.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnDestroyed()
    {
        foreach (var prefab in m_drops)
            if (prefab != null) Instantiate(prefab, transform.position, Quaternion.identity);
    }
}

// A standing tree: chopped down by enough chop damage from a good enough tool, leaving its trunk.
public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_trunkPrefab;

    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return;
        m_health -= hit.m_damage.m_chop;
        if (m_health > 0f) return;
        if (m_trunkPrefab != null) Instantiate(m_trunkPrefab, transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Plant : MonoBehaviour { }

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, PlayerBase = 1 }

    static List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    public float m_radius = 10f;

    void Awake() => s_allAreas.Add(this);
    void OnDestroy() => s_allAreas.Remove(this);

    public static List<EffectArea> GetAllAreas() => s_allAreas;
    public float GetRadius() => m_radius;
}
