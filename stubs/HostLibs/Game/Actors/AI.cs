// Stand-in for the game's creature AI and body parts (BaseAI, MonsterAI, Pathfinding.AgentType,
// VisEquipment, ZSyncAnimation, NpcTalk), written from the mod's calls. The AI keeps what it is
// told (targets, alert, aggravation, patrol point, follow target); it walks to its patrol point, and a
// monster goes for its target creature (or the nearest enemy it sees) and attacks it.
// A body's joints carry copies of the models of what it holds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage }

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 10f;
    public Pathfinding.AgentType m_pathAgentType;
    public float m_moveMinAngle = 10f;
    public bool m_smoothMovement = true;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_aggravatable;
    bool m_aggravated;
    bool m_alerted;
    bool m_patrol;
    Vector3 m_patrolPoint;

    // Enemies are of different factions, and nobody is the enemy of plants and grazing animals;
    // a tame creature sides with the players.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        var fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        var fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return a != b && fa != fb && fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg;
    }

    public bool IsAggravated() => m_aggravated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        if (m_aggravatable) m_aggravated = aggro;
    }

    public bool IsAlerted() => m_alerted;
    public void Alert() => SetAlerted(true);
    void SetAlerted(bool alert) => m_alerted = alert;

    public void SetPatrolPoint()
    {
        m_patrol = true;
        m_patrolPoint = transform.position;
    }

    // Nothing walks but toward the patrol point, so there is no movement to stop.
    public void StopMoving() { }

    // With a patrol point in its ZDO, the creature walks there on the ground at 2 m/s until it is
    // within its wander range.
    protected virtual void Update()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null || !zdo.GetBool(ZDOVars.s_patrol)) return;
        Vector3 to = zdo.GetVec3(ZDOVars.s_patrolPoint, transform.position) - transform.position;
        to.y = 0f;
        if (to.magnitude <= Mathf.Max(m_randomMoveRange, 0.3f)) return;
        Vector3 at = transform.position + to.normalized * Mathf.Min(to.magnitude, 2f * Time.deltaTime);
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground)) at.y = ground;
        transform.position = at;
    }

    // A blow alerts the creature; a player's blow aggravates one that can be.
    internal virtual void OnDamaged(float damage, Character attacker)
    {
        SetAlerted(true);
        if (attacker is Player) SetAggravated(true, AggravatedReason.Damage);
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeIfLowHealth;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_maxChaseDistance;
    public float m_circleTargetInterval;
    public bool m_sleeping;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    Character m_targetCreature;
    GameObject m_follow;

    float m_nextSearch;

    public Character GetTargetCreature() => m_targetCreature;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    void Awake() => m_nextSearch = Time.time + 2f;

    // A target dead, gone or no longer an enemy is dropped; without one, the creature looks every two
    // seconds (the first time two seconds after it came) for the nearest enemy within its view range.
    // With a target it runs at it on the ground at 4 m/s, draws what it put away, and within reach of
    // what it holds (30 m for a bow, else 2 m) faces it and attacks; without one it walks as any
    // creature does.
    protected override void Update()
    {
        var me = GetComponent<Humanoid>();
        if (me == null || me.IsDead()) return;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(me, m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null && Time.time >= m_nextSearch)
        {
            m_nextSearch = Time.time + 2f;
            float near = m_viewRange;
            foreach (Character c in Character.GetAllCharacters())
                if (!c.IsDead() && Vector3.Distance(c.transform.position, transform.position) < near && IsEnemy(me, c))
                {
                    near = Vector3.Distance(c.transform.position, transform.position);
                    m_targetCreature = c;
                }
        }
        if (m_targetCreature == null)
        {
            base.Update();
            return;
        }
        if (me.GetCurrentWeapon() == null) me.ShowHandItems(false, true);
        var weapon = me.GetCurrentWeapon();
        float reach = weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? 30f : 2f;
        Vector3 to = m_targetCreature.transform.position - transform.position;
        to.y = 0f;
        if (to.magnitude > 0.01f) me.SetLookDir(to.normalized);
        if (to.magnitude <= reach)
        {
            me.StartAttack(m_targetCreature, false);
            return;
        }
        Vector3 at = transform.position + to.normalized * Mathf.Min(to.magnitude - reach * 0.8f, 4f * Time.deltaTime);
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground)) at.y = ground;
        transform.position = at;
    }

    // The one who struck becomes the target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null) m_targetCreature = attacker;
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid }
}

// The joints items hang on and the models shown on them; no renderer, so the models stay empty.
public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Transform m_rightHand, m_leftHand, m_helmet, m_backMelee, m_backTwohandedMelee, m_backShield,
        m_backBow, m_backTool, m_backAtgeir;
    GameObject m_rightItemInstance, m_leftItemInstance, m_helmetItemInstance, m_rightBackItemInstance, m_leftBackItemInstance;
    int m_modelIndex;
    Vector3 m_hairColor;
    Vector3 m_skinColor;

    public void SetModel(int index) => m_modelIndex = index;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;

    // The joints equipment hangs on, as empty children of the body at a grown man's height (x to the
    // right, y up, z forward, metres), and the left forearm a shield rests on.
    public void MakeJoints()
    {
        Transform J(string name, float x, float y, float z)
        {
            var t = new GameObject(name).transform;
            t.SetParent(transform, false);
            t.localPosition = new Vector3(x, y, z);
            return t;
        }
        m_rightHand = J("RightHand", 0.35f, 1.0f, 0.15f);
        m_leftHand = J("LeftHand", -0.35f, 1.0f, 0.15f);
        m_helmet = J("Helmet", 0f, 1.65f, 0f);
        m_backMelee = J("BackMelee", 0.15f, 1.2f, -0.2f);
        m_backTwohandedMelee = J("BackTwohandedMelee", 0f, 1.3f, -0.2f);
        m_backShield = J("BackShield", 0f, 1.2f, -0.25f);
        m_backBow = J("BackBow", -0.1f, 1.3f, -0.2f);
        m_backTool = J("BackTool", -0.15f, 1.1f, -0.2f);
        m_backAtgeir = J("BackAtgeir", 0.1f, 1.3f, -0.2f);
        J("LeftForeArm", -0.35f, 1.02f, -0.15f);
    }

    // After the frame's moves the body shows what its Humanoid holds: a copy of the item's `attach`
    // model on the hand or helmet joint, and the hand items put away on a back joint by their kind.
    void LateUpdate()
    {
        var h = GetComponent<Humanoid>();
        if (h == null) return;
        Show(ref m_rightItemInstance, h.m_rightItem, m_rightHand);
        Show(ref m_leftItemInstance, h.m_leftItem, m_leftHand);
        Show(ref m_helmetItemInstance, h.m_helmetItem, m_helmet);
        Show(ref m_rightBackItemInstance, h.m_hiddenRightItem, Back(h.m_hiddenRightItem));
        Show(ref m_leftBackItemInstance, h.m_hiddenLeftItem, Back(h.m_hiddenLeftItem));
    }

    void Show(ref GameObject instance, ItemDrop.ItemData item, Transform joint)
    {
        GameObject prefab = item != null ? item.m_dropPrefab : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (instance != null && attach != null && instance.name == prefab.name && instance.transform.parent == joint) return;
        if (instance != null) Object.Destroy(instance);
        instance = null;
        if (attach == null || joint == null) return;
        instance = Object.Instantiate(attach.gameObject, joint);
        instance.name = prefab.name;
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
    }

    Transform Back(ItemDrop.ItemData item)
    {
        switch (item != null ? item.m_shared.m_itemType : ItemDrop.ItemData.ItemType.None)
        {
            case ItemDrop.ItemData.ItemType.Shield: return m_backShield;
            case ItemDrop.ItemData.ItemType.Bow: return m_backBow;
            case ItemDrop.ItemData.ItemType.Tool: return m_backTool;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return m_backTwohandedMelee;
            default: return m_backMelee;
        }
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    string m_lastTrigger;

    public void SetTrigger(string name) => m_lastTrigger = name;
    public void SetBool(string name, bool value) => m_bools[name] = value;
}

public class NpcTalk : MonoBehaviour { }
