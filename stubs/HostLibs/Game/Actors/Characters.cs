// Stand-in for the game's creatures (Character, Humanoid, Player) and what they carry and take
// (HitData, Skills, Talker, PlayerController, StaticTarget), written from the mod's calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, PlainsMonsters, Dverger, Boss }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 10f;
    float m_maxHealth;
    float m_healthNow;
    protected bool m_dead;
    bool m_tamed;
    HitData m_lastHit;
    Vector3 m_lookDir;

    protected virtual void Awake()
    {
        m_maxHealth = m_health;
        m_healthNow = m_health;
        s_characters.Add(this);
    }

    // Every character in the world; those destroyed drop out.
    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return s_characters;
    }

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    // The sea stands at 30; a body well under it swims.
    public bool IsSwimming() => transform.position.y < 28.5f;

    public float GetHealth() => m_healthNow;
    public float GetMaxHealth() => m_maxHealth;
    public void SetHealth(float health) => m_healthNow = Mathf.Clamp(health, 0f, m_maxHealth);
    public void Heal(float hp) => SetHealth(m_healthNow + hp);

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        m_healthNow = Mathf.Min(m_healthNow, health);
    }

    // Creatures spend no stamina; players do.
    public virtual void UseStamina(float v) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => m_name;

    // The name shown over it: the one its ZDO overrides it with, else its own.
    public string GetHoverName()
    {
        string name = GetComponent<ZNetView>()?.GetZDO()?.GetString(ZDOVars.s_overrideHoverName, "") ?? "";
        return name.Length > 0 ? name : m_name;
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        m_lookDir = dir;
        if (dir.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(dir);
    }

    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();

    // The hit goes to the character's owner, here at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    // Health drops by the hit's total; the AI hears of it; at no health the character dies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        m_healthNow -= damage;
        var ai = GetComponent<BaseAI>();
        if (ai != null) ai.OnDamaged(damage, hit.GetAttacker());
        if (m_healthNow <= 0f) OnDeath();
    }

    // Dead; a creature's body is removed, a player's stays until the host respawns it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_healthNow = 0f;
        if (!IsPlayer()) Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];

    protected Inventory m_inventory;
    protected internal ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem,
        m_utilityItem, m_trinketItem, m_hiddenRightItem, m_hiddenLeftItem;
    string m_hairItem = "";
    string m_beardItem = "";
    float m_attackEnd;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_rightItem = m_leftItem = m_helmetItem = m_chestItem = m_legItem = m_shoulderItem = null;
        m_utilityItem = m_trinketItem = m_hiddenRightItem = m_hiddenLeftItem = null;
    }

    // A creature comes with its default items on; a player is given them when a character is made.
    void Start()
    {
        if (!IsPlayer()) GiveDefaultItems();
    }

    public Inventory GetInventory() => m_inventory;
    public void SetHair(string hair) => m_hairItem = hair;
    public void SetBeard(string beard) => m_beardItem = beard;

    // The default items go into the inventory and are put on.
    public void GiveDefaultItems()
    {
        foreach (var prefab in m_defaultItems)
            if (prefab != null && m_inventory.AddItem(prefab, 1)) EquipItem(m_inventory.GetAllItems().Last(), false);
    }

    // An inventory item goes to the slot its kind takes, and whatever was there comes off.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && BothHands(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                if (BothHands(item) || m_rightItem != null && BothHands(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        return true;
    }

    static bool BothHands(ItemDrop.ItemData item) => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
    }

    public void UnequipAllItems()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem,
                     m_utilityItem, m_trinketItem, m_hiddenRightItem, m_hiddenLeftItem })
            UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    // The weapon in hand: the right hand's, else a weapon in the left.
    public ItemDrop.ItemData GetCurrentWeapon()
        => m_rightItem ?? (m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : null);

    // Takes the weapon in the inventory that does the most damage in hand, with a shield beside a one-handed one.
    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        var items = m_inventory.GetAllItems();
        var best = items.Where(i => i.IsWeapon()).OrderByDescending(i => i.GetDamage().GetTotalDamage()).FirstOrDefault();
        if (best == null) return;
        EquipItem(best, false);
        var shield = items.FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
        if (shield != null && !BothHands(best)) EquipItem(shield, false);
    }

    // Puts the hand items away; false when the hands were empty.
    public bool HideHandItems(bool onlyRight = false, bool animate = true)
    {
        if (m_rightItem == null && (onlyRight || m_leftItem == null)) return false;
        m_hiddenRightItem = m_rightItem;
        m_rightItem = null;
        if (!onlyRight)
        {
            m_hiddenLeftItem = m_leftItem;
            m_leftItem = null;
        }
        return true;
    }

    internal void ShowHandItems(bool onlyRight, bool animate)
    {
        if (m_hiddenRightItem != null) m_rightItem = m_hiddenRightItem;
        if (!onlyRight && m_hiddenLeftItem != null) m_leftItem = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (!onlyRight) m_hiddenLeftItem = null;
    }

    public bool InAttack() => Time.time < m_attackEnd;

    // A swing of the weapon in hand: it costs stamina and wears the weapon. A bow looses an arrow at
    // the target (or straight ahead) from shoulder height; any other weapon strikes the target, or
    // without one the nearest creature or piece within 2.5 m in front.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || IsDead() || InAttack()) return false;
        m_attackEnd = Time.time + 0.5f;
        UseStamina(weapon.m_shared.m_attack.m_attackStamina);
        weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain);
        if (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
        {
            Vector3 from = transform.position + Vector3.up * 1.5f;
            Vector3 aim = target != null ? target.transform.position + Vector3.up - from : transform.forward;
            var arrow = new GameObject("arrow").AddComponent<Projectile>();
            arrow.transform.position = from;
            arrow.m_damage = weapon.GetDamage();
            arrow.Setup(this, aim.normalized * 40f);
            return true;
        }
        GameObject struck = target != null ? target.gameObject : InFront(2.5f);
        if (struck == null) return true;
        var hit = new HitData { m_damage = weapon.GetDamage(), m_point = struck.transform.position,
            m_dir = (struck.transform.position - transform.position).normalized };
        hit.SetAttacker(this);
        if (struck.GetComponent<Character>() != null) struck.GetComponent<Character>().Damage(hit);
        else struck.GetComponent<WearNTear>().Damage(hit);
        return true;
    }

    // The nearest creature or piece within reach (on the ground plane) and at most 60 degrees off ahead.
    protected virtual GameObject InFront(float reach)
    {
        GameObject best = null;
        foreach (GameObject go in GameObject.s_all)
        {
            if (go == gameObject || !go.activeInHierarchy || go.GetComponent<Character>() == null && go.GetComponent<WearNTear>() == null) continue;
            Vector3 to = go.transform.position - transform.position;
            to.y = 0f;
            if (to.magnitude > reach || to.magnitude > 0.01f && Vector3.Dot(transform.forward, to.normalized) < 0.5f) continue;
            best = go;
            reach = to.magnitude;
        }
        return best;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    long m_playerID;
    string m_playerName = "";
    float m_stamina = 100f;
    float m_maxStamina = 100f;
    bool m_teleporting;
    GameObject m_hovering;
    int m_swings;
    float m_deadSince;

    protected override void Awake()
    {
        base.Awake();
        m_customData = new Dictionary<string, string>();
        s_players.Add(this);
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static bool IsPlayerInRange(Vector3 point, float range)
        => s_players.Any(p => p != null && Vector3.Distance(p.transform.position, point) < range);

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public bool IsTeleporting() => m_teleporting;

    // A portal's jump: the player stands at the destination at once; refused while one is under way.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }
    public Skills GetSkills() => GetComponent<Skills>();
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Any piece may be taken down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CheckCanRemovePiece(Piece piece) => true;

    // With the hammer in hand, takes down the piece the crosshair is on if the player may: it gives
    // back what it was built from and is gone.
    public bool RemovePiece()
    {
        var piece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
        if (piece == null || m_rightItem?.m_dropPrefab == null || m_rightItem.m_dropPrefab.name != "Hammer" || !CheckCanRemovePiece(piece)) return false;
        piece.DropResources();
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    public GameObject GetHoverObject() => m_hovering;

    // A swing without a target goes where the crosshair is, when that is on a creature or a piece.
    protected override GameObject InFront(float reach) => m_hovering != null
        && (m_hovering.GetComponent<Character>() != null || m_hovering.GetComponent<WearNTear>() != null) ? m_hovering : base.InFront(reach);

    // The use key: the object's Interactable, or its parent's, is used.
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    // The stand-in's own, not the game's: the user walks up to the nearest creature, piece or field within
    // 100 m whose name or shown name holds the text, to 1.2 m from it on the ground, facing it, and so
    // the crosshair is on it; null when there is none.
    public GameObject WalkUp(string text)
    {
        GameObject best = null;
        float far = 100f;
        foreach (GameObject go in GameObject.s_all)
        {
            if (go == gameObject || !go.activeInHierarchy) continue;
            var c = go.GetComponent<Character>();
            if (c == null && go.GetComponent<Piece>() == null && go.GetComponent<Pickable>() == null) continue;
            if (go.name.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) < 0
                && (c == null || c.GetHoverName().IndexOf(text, System.StringComparison.OrdinalIgnoreCase) < 0)) continue;
            float d = Utils.DistanceXZ(go.transform.position, transform.position);
            if (d < far) { far = d; best = go; }
        }
        if (best == null) return null;
        Vector3 away = transform.position - best.transform.position;
        away.y = 0f;
        Vector3 at = best.transform.position + (away.magnitude > 0.01f ? away.normalized : Vector3.forward) * 1.2f;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground)) at.y = ground;
        transform.position = at;
        Vector3 look = best.transform.position - at;
        look.y = 0f;
        SetLookDir(look.normalized);
        m_hovering = best;
        return best;
    }

    // The stand-in's own: the attack button held for that many swings.
    public void HoldAttack(int swings) => m_swings = swings;

    // Ten seconds after death the player stands again at the world's centre, whole. The crosshair leaves
    // what is gone, beyond 4 m or no longer in front. A held attack swings again at what it is on once the
    // last swing is over, and lets go when there is nothing there or nothing to swing.
    void Update()
    {
        if (IsDead())
        {
            m_deadSince += Time.deltaTime;
            if (m_deadSince < 10f) return;
            m_dead = false;
            m_deadSince = 0f;
            SetHealth(GetMaxHealth());
            transform.position = WorldStart.Spawn;
        }
        if (m_hovering != null)
        {
            Vector3 to = m_hovering.transform.position - transform.position;
            to.y = 0f;
            if (!m_hovering.activeInHierarchy || to.magnitude > 4f || to.magnitude > 0.01f && Vector3.Dot(transform.forward, to.normalized) < 0.5f) m_hovering = null;
        }
        if (m_swings <= 0 || InAttack()) return;
        if (m_hovering != null && StartAttack(m_hovering.GetComponent<Character>(), false)) m_swings--;
        else m_swings = 0;
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public struct DamageTypes
    {
        public float m_slash;
        public float m_chop;

        public float GetTotalDamage() => m_slash + m_chop;

        public void Modify(float multiplier)
        {
            m_slash *= multiplier;
            m_chop *= multiplier;
        }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None }

    Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out var skill)) m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    public class Skill
    {
        public float m_level;
    }
}

public class Talker : MonoBehaviour { }
public class PlayerController : MonoBehaviour { }
public class StaticTarget : MonoBehaviour { }
