// Stand-in for the game's items (ItemDrop with ItemData and SharedData, Inventory, ObjectDB, Recipe,
// stations, PieceTable, Attack, Projectile), written from the mod's calls. ObjectDB holds a blank
// placeholder prefab for each vanilla item name the mod asks for (and two of a weapons mod); hand items
// and helmets have a model to wear. A weapon does 20 slash; an arrow flies and strikes.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Items are carried as ItemData objects. An ItemDrop clones its data when it wakes, so each copy
/// owns its own custom data but shares the SharedData of its kind. Inventory keeps these objects in
/// a flat list, stacks them by shared name and quality, and refuses any add that would not fit in
/// full. ObjectDB fills m_items with placeholders in its Awake, each taking its kind from name
/// prefixes in TypeOf, so item lookups find nothing before it wakes. Projectile is set up by its
/// shooter, then moves and tests for hits each frame until it strikes or its four seconds run out.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    static List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    // A drop coming into the world is stamped with the time it did, in ticks.
    void Awake()
    {
        m_itemData = m_itemData.Clone();
        s_instances.Add(this);
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null && zdo.GetLong(ZDOVars.s_spawnTime, 0L) == 0L) zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    void OnDestroy() => s_instances.Remove(this);

    // Placed as part of a build rather than lying loose.
    public bool IsPiece() => GetComponent<Piece>() != null;

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    [System.Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Customization, Legs,
            TwoHandedWeapon, Torch, Shoulder, Utility, Tool, Attach_Atgeir, TwoHandedWeaponLeft, Trinket
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public string m_crafterName = "";
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // A copy of the item; the shared data stays shared, as all items of a kind share it.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow
            || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft
            || m_shared.m_itemType == ItemType.Torch;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) => m_shared.m_damages;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(int quality, float worldLevel) => m_shared.m_blockPower;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight() => m_shared.m_weight * m_stack;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showAll = false)
            => item.m_shared.m_name + "\n" + item.m_shared.m_description;

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public ItemType m_attachOverride;
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain = 1f;
            public float m_armor;
            public float m_blockPower;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
        }
    }
}

// A grid of w x h slots; each item (a stack) takes one slot.
public class Inventory
{
    string m_name;
    int m_width, m_height;
    /// <summary>
    /// In this stub the list holds items with no grid position, and only the count of items against
    /// width times height is checked; in the game each item also records the slot it sits in.
    /// </summary>
    List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void RemoveAll() => m_inventory.Clear();

    // Stacks onto items of the same name first, then fills empty slots; false (and nothing added)
    // when it does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (Room(item) < item.m_stack) return false;
        int left = item.m_stack;
        foreach (var have in m_inventory)
            if (Stacks(have, item) && have != item)
            {
                int n = Mathf.Min(left, have.m_shared.m_maxStackSize - have.m_stack);
                have.m_stack += n;
                left -= n;
            }
        if (left > 0)
        {
            item.m_stack = left;
            m_inventory.Add(item);
        }
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab.GetComponent<ItemDrop>();
        if (drop == null || !CanAddItem(prefab, amount)) return false;
        while (amount > 0)
        {
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_durability = item.GetMaxDurability();
            item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
            amount -= item.m_stack;
            AddItem(item);
        }
        return true;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return false;
        return Room(drop.m_itemData) >= (stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int n = Mathf.Min(amount, item.m_stack);
            RemoveItem(item, n);
            amount -= n;
        }
    }

    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    // How many of this item fit: the room on stacks of it plus whole empty slots.
    int Room(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (var have in m_inventory)
            if (Stacks(have, item) && have != item) room += max - have.m_stack;
        return room;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    // The item names the mod's code asks for; each gets a blank placeholder prefab.
    static readonly string[] Vanilla =
    {
        "AxeStone", "AxeFlint", "AxeBronze", "AxeIron", "AxeBlackMetal", "AxeJotunBane", "Club", "KnifeFlint",
        "SpearFlint", "SpearBronze", "SpearWolfFang", "SwordBronze", "SwordIron", "SwordSilver", "SwordBlackmetal",
        "SwordMistwalker", "MaceBronze", "MaceIron", "MaceSilver", "MaceNeedle", "AtgeirBronze", "AtgeirBlackmetal",
        "Bow", "ShieldWood", "ShieldBronzeBuckler", "ShieldBanded", "ShieldSilver", "ShieldBlackmetal", "ShieldCarapace",
        "ArmorRagsChest", "ArmorRagsLegs", "ArmorLeatherChest", "ArmorLeatherLegs", "ArmorBronzeChest", "ArmorBronzeLegs",
        "ArmorIronChest", "ArmorIronLegs", "ArmorWolfChest", "ArmorWolfLegs", "ArmorPaddedCuirass", "ArmorPaddedGreaves",
        "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetLeather", "HelmetBronze", "HelmetIron", "HelmetDrake",
        "HelmetPadded", "HelmetCarapace", "HelmetStrawHat", "HelmetHat1", "HelmetHat3", "HelmetHat5", "HelmetHat7",
        "CapeDeerHide", "CapeLinen", "CapeTrollHide", "CapeWolf", "PickaxeAntler", "Cultivator", "Hammer", "Hoe", "Torch",
        "ArrowWood", "ArrowFlint", "ArrowFire", "Coins", "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood",
        "Blackwood", "Stone", "Flint", "Obsidian", "BlackMarble", "Grausten", "Copper", "CopperOre", "Tin", "TinOre",
        "Bronze", "Iron", "IronScrap", "Silver", "SilverOre", "BlackMetal", "BlackMetalScrap", "Resin", "Feathers",
        "LeatherScraps", "DeerHide", "Amber", "AmberPearl", "Ruby", "SilverNecklace", "RawMeat", "DeerMeat", "FishRaw",
        "CookedMeat", "CookedDeerMeat", "Honey", "Raspberry", "Mushroom", "Carrot", "Turnip", "Barley", "BarleyFlour",
        "Hair1", "Hair2", "Hair3", "HairNone", "Beard1", "Beard2", "Beard3", "BeardNone",
        // and the two of a weapons mod ("FW_") that the mod's archers take when it is installed
        "FW_BowDraugrFang", "FW_KnifeSilver"
    };
    // The kinds shown as a model on a joint: hand items and helmets.
    static readonly ItemDrop.ItemData.ItemType[] Attached =
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.Bow,
        ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Tool, ItemDrop.ItemData.ItemType.Torch, ItemDrop.ItemData.ItemType.Helmet
    };
    static readonly string[] Foods = { "CookedMeat", "CookedDeerMeat", "Honey", "Raspberry", "Mushroom", "Carrot", "Turnip" };

    // The placeholders are kept under an inactive holder, as prefabs: they do not wake, and their copies do.
    void Awake()
    {
        instance = this;
        var holder = new GameObject("ObjectDB items");
        holder.SetActive(false);
        holder.transform.SetParent(transform, false);
        foreach (var name in Vanilla)
            if (GetItemPrefab(name) == null) m_items.Add(Placeholder(name, holder.transform));
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
        => m_items.Where(p => p != null && p.name.StartsWith(startWith)).Select(p => p.GetComponent<ItemDrop>())
            .Where(d => d != null && d.m_itemData.m_shared.m_itemType == type).ToList();

    public Recipe GetRecipe(ItemDrop.ItemData item)
        => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    // A blank item prefab: a named GameObject with a ZNetView and an ItemDrop whose kind follows the name.
    static GameObject Placeholder(string name, Transform holder)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder, false);
        go.AddComponent<ZNetView>();
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = TypeOf(name);
        bool gear = shared.m_itemType != ItemDrop.ItemData.ItemType.None && shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable
            && shared.m_itemType != ItemDrop.ItemData.ItemType.Customization;
        shared.m_maxStackSize = gear ? 1 : name == "Coins" ? 999 : 50;
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) shared.m_food = 10f;
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) shared.m_damages.m_slash = 20f;
        if (name == "Hoe")
        {
            // What the hoe builds: one piece, a terrain tool that levels.
            var level = new GameObject("hoe_level");
            level.transform.SetParent(holder, false);
            level.AddComponent<TerrainOp>().m_settings.m_level = true;
            shared.m_buildPieces = go.AddComponent<PieceTable>();
            shared.m_buildPieces.m_pieces.Add(level);
        }
        if (Attached.Contains(shared.m_itemType))
        {
            // The model worn on a joint: a strip 4 cm wide from 10 cm behind the joint to 80 cm past it,
            // or for a shield a board 60 cm square 6 cm under it.
            var attach = new GameObject("attach", typeof(MeshFilter), typeof(MeshRenderer));
            attach.transform.SetParent(go.transform, false);
            attach.GetComponent<MeshFilter>().sharedMesh = new Mesh
            {
                name = name,
                vertices = shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                    ? new[] { new Vector3(-0.3f, -0.06f, -0.3f), new Vector3(0.3f, -0.06f, -0.3f), new Vector3(0.3f, -0.06f, 0.3f), new Vector3(-0.3f, -0.06f, 0.3f) }
                    : new[] { new Vector3(-0.02f, -0.1f, 0f), new Vector3(0.02f, -0.1f, 0f), new Vector3(0.02f, 0.8f, 0f), new Vector3(-0.02f, 0.8f, 0f) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
        }
        return go;
    }

    static ItemDrop.ItemData.ItemType TypeOf(string name)
    {
        if (name.StartsWith("FW_")) name = name.Substring(3);
        bool Is(params string[] starts) => starts.Any(name.StartsWith);
        if (Foods.Contains(name)) return ItemDrop.ItemData.ItemType.Consumable;
        if (Is("Hair", "Beard")) return ItemDrop.ItemData.ItemType.Customization;
        if (Is("Pickaxe", "Hammer", "Hoe", "Cultivator")) return ItemDrop.ItemData.ItemType.Tool;
        if (Is("Axe", "Sword", "Mace", "Club", "Knife", "Spear")) return ItemDrop.ItemData.ItemType.OneHandedWeapon;
        if (Is("Atgeir")) return ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        if (Is("Bow")) return ItemDrop.ItemData.ItemType.Bow;
        if (Is("Shield")) return ItemDrop.ItemData.ItemType.Shield;
        if (Is("Helmet")) return ItemDrop.ItemData.ItemType.Helmet;
        if (Is("Cape")) return ItemDrop.ItemData.ItemType.Shoulder;
        if (Is("Torch")) return ItemDrop.ItemData.ItemType.Torch;
        if (Is("Armor")) return name.EndsWith("Legs") || name.EndsWith("Greaves") ? ItemDrop.ItemData.ItemType.Legs : ItemDrop.ItemData.ItemType.Chest;
        return ItemDrop.ItemData.ItemType.None;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackStamina = 10f;
}

// Flies straight at its velocity, with no drop, for at most four seconds, and strikes the first
// creature it passes within 0.6 m of its middle, one metre up: anyone but its owner for a player's
// shot, only the owner's enemies for a creature's.
public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    Character m_owner;
    Vector3 m_vel;
    float m_ttl = 4f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity)
    {
        m_owner = owner;
        m_vel = velocity;
    }

    void Update()
    {
        Vector3 from = transform.position, to = from + m_vel * Time.deltaTime;
        transform.position = to;
        foreach (Character c in Character.GetAllCharacters().ToList())
        {
            Vector3 mid = c.transform.position + Vector3.up, path = to - from;
            float t = path.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(mid - from, path) / path.sqrMagnitude) : 0f;
            if (c == m_owner || c.IsDead() || Vector3.Distance(mid, from + path * t) > 0.6f) continue;
            if (m_owner != null && !m_owner.IsPlayer() && !BaseAI.IsEnemy(m_owner, c)) continue;
            var hit = new HitData { m_damage = m_damage, m_point = mid, m_dir = m_vel.normalized };
            hit.SetAttacker(m_owner);
            c.Damage(hit);
            Destroy(gameObject);
            return;
        }
        if ((m_ttl -= Time.deltaTime) <= 0f) Destroy(gameObject);
    }
}

public class Fish : MonoBehaviour { }
