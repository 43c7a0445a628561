/*
 * Gives each faction NPC a persistent identity kept in its ZDO and drives its behaviour about once
 * per second on the owning client. Awake reads faction, settlement, role, seed and band from the
 * ZDO and registers the component in static lookups keyed by Character and BaseAI. Start, or a
 * later Update, then applies name, looks, gear and health from a Random seeded by Seed, so a
 * respawned member looks the same. Update expires temporary members, runs ThinkRoutine, which
 * branches by role into work, hauling, errands, sleep, guard rounds, caravan travel or following
 * an employer, and greets a nearby local player. Work places, beds and tower decks are shared
 * through a static claim count, and FixedUpdate and LateUpdate pin a sleeper to its bed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// The mind of a Valheim NPC that belongs to a faction. Its identity lives in the world's ZDO,
    /// so when the body despawns and comes back, who it is and where it belongs survive.
    /// </summary>
    internal class FactionMember : MonoBehaviour, Interactable
    {
        /// <summary>
        /// ZDO keys for the identity that must survive a despawn. The faction and role keys are
        /// public, so they are readable outside this class.
        /// </summary>
        public static readonly int HashFaction = "lf_fid".GetStableHashCode();
        public static readonly int HashRole = "lf_role".GetStableHashCode();
        static readonly int HashSquad = "lf_squad".GetStableHashCode();
        static readonly int HashSeed = "lf_seed".GetStableHashCode();
        static readonly int HashInit = "lf_init".GetStableHashCode();
        /// <summary>
        /// Network time, in whole seconds, after which a temporary member is removed; 0 means
        /// unset, and Apply only sets a raider's value when it reads 0.
        /// </summary>
        static readonly int HashUntil = "lf_until".GetStableHashCode();
        /// <summary>The player a mercenary serves.</summary>
        static readonly int HashEmployer = "lf_employer".GetStableHashCode();
        /// <summary>
        /// The trader's distance along the road and its direction, kept in the ZDO so a respawned
        /// trader resumes its journey (OnTheMove reloads them while _journeyAt &lt;= 0).
        /// </summary>
        static readonly int HashJourneyAt = "lf_jat".GetStableHashCode();
        static readonly int HashJourneyIn = "lf_jin".GetStableHashCode();

        /// <summary>
        /// Registries filled in Awake and emptied in OnDestroy. All enumerates ByCharacter, so only
        /// members with a Humanoid are seen by All and Of. Claims maps a ClaimKey to how many
        /// members currently hold that place.
        /// </summary>
        static readonly Dictionary<Character, FactionMember> ByCharacter = new Dictionary<Character, FactionMember>();
        static readonly Dictionary<BaseAI, FactionMember> Minds = new Dictionary<BaseAI, FactionMember>();
        /// <summary>How many workers stand at each work place.</summary>
        static readonly Dictionary<long, int> Claims = new Dictionary<long, int>();

        /// <summary>The band this member marches with, if any.</summary>
        public int SquadId;

        /// <summary>
        /// Lifetime given to a raider the first time it is applied; once it passes, Update removes
        /// the raider when unwatched, or 150 s later in any case.
        /// </summary>
        const double RaidSeconds = 240;

        /// <summary>
        /// Hair and beard prefab names, loaded once by LoadHairLists and shared by every member.
        /// </summary>
        static List<string> _hairs;
        static List<string> _beards;

        /// <summary>
        /// Seed drives every random choice about looks, gear, job and timing, so the same member
        /// makes the same choices after a respawn.
        /// </summary>
        public int FactionId, SettlementId, Seed;
        public NpcRole Role;
        public float LastHurt = -999f;
        public string DisplayName = "";
        string _latinName = "";

        ZNetView _view;
        Humanoid _humanoid;
        MonsterAI _ai;
        bool _applied;

        /// <summary>
        /// _nextThink throttles the body of Update to once a second; _nextGreet is the earliest
        /// time of the next greeting.
        /// </summary>
        float _nextThink;
        float _nextGreet;

        // Daily round while walking between home, work and rest
        Vector3 _workSpot;
        /// <summary>
        /// The point faced while swinging, set 1 m above the ground at the stand spot. _workSpot is
        /// where the worker stands, and while hauling it holds the drop-off point instead.
        /// </summary>
        Vector3 _workTarget;
        /// <summary>
        /// Set only for a tree that may be felled; after 8 counted swings WorkDay asks Forestry to
        /// fell it.
        /// </summary>
        TreeBase _tree;
        int _treeSwings;
        bool _working;
        bool _talking;
        bool _hasClaim;
        long _claim;
        /// <summary>
        /// _phaseUntil is the deadline of the current phase (work, rest, errand, haul, patrol leg);
        /// setting it to 0 ends the phase on the next think. _phaseStart is when the work phase
        /// began, for the 45 s give-up.
        /// </summary>
        float _phaseUntil;
        float _phaseStart;
        float _nextSwing;
        float _nextBark;
        /// <summary>
        /// Index of the guard's current patrol point; -1 means no leg chosen, which happens on the
        /// tower and for guards who stay home by day.
        /// </summary>
        int _patrolLeg = -1;
        ItemDrop.ItemData _tool;

        /// <summary>
        /// _hauling marks the walk to the drop-off; _cargo is the visual model on the back; _errand
        /// names the current errand, or null for none.
        /// </summary>
        bool _hauling;
        UnityEngine.GameObject _cargo;
        string _errand;
        Vector3 _errandAt;
        Vector3 _legAt;
        /// <summary>
        /// True while standing on a watchtower deck; _towerSince times the walk to the tower's
        /// foot.
        /// </summary>
        bool _onTower;
        float _towerSince;

        // A trader's place along the road and which way it is heading
        float _journeyAt;
        bool _journeyIn;
        /// <summary>
        /// Time of the trader's next look at its progress along the road.
        /// </summary>
        float _journeyNext;

        // Turning to face where they are going or what they are standing at
        bool _turning;
        /// <summary>
        /// The rotation TurnStep is turning toward while _turning is set.
        /// </summary>
        Quaternion _turnGoal;

        // The chest a worker is carrying back to
        Container _deliverTo;
        /// <summary>
        /// The chest whose in-use flag this member set while unloading; CloseLid clears the flag
        /// and the reference. _unloadUntil is when the unload pause ends.
        /// </summary>
        Container _lidOpen;
        float _unloadUntil;
        const float BedShare = 0.55f; // how far apart two occupants of one bed lie
        /// <summary>
        /// Lying pose; Vector3.zero means no pose is known. _bedtime is when the walk to the door
        /// began, or -1 when not heading for bed.
        /// </summary>
        Vector3 _bedAt;
        Quaternion _bedFacing;
        float _bedtime = -1f;
        /// <summary>
        /// What the current haul delivers: item prefab, resource kind and count, chosen by
        /// ChooseLoad; a null prefab means no chest is sought.
        /// </summary>
        string _loadPrefab;
        Res _loadRes;
        int _loadCount;
        /// <summary>
        /// Id of the building the last work spot belonged to; 0 for tree work, so ChooseLoad and
        /// DropOff see no building.
        /// </summary>
        int _workedAt;
        /// <summary>
        /// Shared by all members: _unloads caps the haul log lines at the first 12, _delivered
        /// counts successful deliveries for Delivered.
        /// </summary>
        static int _unloads;
        static int _delivered;

        /// <summary>
        /// The creature being chased and where the chase began, for Leash.
        /// </summary>
        Character _chased;
        Vector3 _chaseFrom;
        /// <summary>
        /// Set after the first random start delay in WorkDay.
        /// </summary>
        bool _staggered;
        /// <summary>
        /// Keyed by culture id; index 0 is the clan weapon and index 1 the clan shield that
        /// GiveGear swaps in.
        /// </summary>
        static readonly Dictionary<string, string[]> ClanGear = new Dictionary<string, string[]>
        {
            // clan weapon, clan shield
            { "clan_wolf",  new[] { "LF_GreyBlade", "LF_WolfHideShield" } },
            { "clan_stag",  new[] { "LF_AntlerBlade", "LF_StagTrailShield" } },
            { "clan_raven", new[] { "LF_BlackBeak", "LF_RavenShield" } },
        };

        /// <summary>Vanilla kit by level: weapons, shield, chest, legs, helmet.</summary>
        static readonly string[][] KitLevels = new[]
        {
            new[] { "SpearFlint|AxeFlint|Club",           "ShieldWood", "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather" },
            new[] { "SpearFlint|AxeFlint|Club",           "ShieldWood", "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather" },
            new[] { "SwordBronze|AxeBronze|MaceBronze|SpearBronze", "ShieldBronzeBuckler",   "ArmorBronzeChest",  "ArmorBronzeLegs",  "HelmetBronze" },
            new[] { "SwordIron|AxeIron|MaceIron",         "ShieldBanded",   "ArmorIronChest",    "ArmorIronLegs",    "HelmetIron" },
            new[] { "SwordSilver|MaceSilver|SpearWolfFang", "ShieldSilver",   "ArmorWolfChest",    "ArmorWolfLegs",    "HelmetDrake" },
            new[] { "SwordBlackmetal|AxeBlackMetal|AtgeirBlackmetal", "ShieldBlackmetal", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded" },
            new[] { "SwordMistwalker|MaceNeedle|AxeJotunBane", "ShieldCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace" },
        };

        /// <summary>
        /// Returns null both for a null character and for one with no registered member.
        /// </summary>
        public static FactionMember Of(Character character)
        {
            if (character == null || !ByCharacter.TryGetValue(character, out var member))
            {
                return null;
            }
            return member;
        }

        /// <summary>
        /// Live view of the registry; creating or destroying members while enumerating it would
        /// change the collection.
        /// </summary>
        public static IEnumerable<FactionMember> All => ByCharacter.Values;

        /// <summary>
        /// Lookup from the AI component; null when the AI is null or not registered.
        /// </summary>
        public static FactionMember MemberOf(BaseAI ai)
        {
            if (ai == null || !Minds.TryGetValue(ai, out var member))
            {
                return null;
            }
            return member;
        }

        public Humanoid Humanoid => _humanoid;

        /// <summary>
        /// 0 when the view is missing or invalid, or when no employer has been stored.
        /// </summary>
        public long EmployerId
        {
            get
            {
                if (_view == null || !_view.IsValid())
                {
                    return 0L;
                }
                return _view.GetZDO().GetLong(HashEmployer, 0L);
            }
        }

        /// <summary>
        /// Only the owner of the view writes the employer, so a call on any other client does
        /// nothing.
        /// </summary>
        public void SetEmployer(Player player)
        {
            if (player != null && _view != null && _view.IsValid() && _view.IsOwner())
            {
                _view.GetZDO().Set(HashEmployer, player.GetPlayerID());
            }
        }

        /// <summary>
        /// Scans the loaded players; returns null when the stored employer is not present in this
        /// session.
        /// </summary>
        public Player Employer()
        {
            long id = EmployerId;
            if (id == 0L)
            {
                return null;
            }
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == id)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// Caches components and reads the stored identity. Without a ZDO it returns before
        /// registering, so such an instance is never found by Of, MemberOf or All.
        /// </summary>
        void Awake()
        {
            _view = GetComponent<ZNetView>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            if (_view == null || _view.GetZDO() == null)
            {
                return;
            }
            var zdo = _view.GetZDO();
            FactionId = zdo.GetInt(HashFaction, 0);
            SettlementId = zdo.GetInt(Materializer.HashSettlement, 0);
            Role = (NpcRole)zdo.GetInt(HashRole, 0);
            Seed = zdo.GetInt(HashSeed, 0);
            SquadId = zdo.GetInt(HashSquad, 0);
            // Reads the stored shown name at once, so the name is there before Apply has run.
            DisplayName = zdo.GetString(ZDOVars.s_overrideHoverName, "");
            if (_humanoid != null)
            {
                ByCharacter[_humanoid] = this;
            }
            if (_ai != null)
            {
                Minds[_ai] = this;
            }
        }

        /// <summary>
        /// A member spawned without a faction waits for Setup; while _applied stays false, Update
        /// also retries Apply every second.
        /// </summary>
        void Start()
        {
            if (FactionId != 0)
            {
                Apply();
            }
        }

        /// <summary>
        /// Giving back the claim here keeps a destroyed member's work place from staying counted as
        /// taken.
        /// </summary>
        void OnDestroy()
        {
            if (_humanoid != null)
            {
                ByCharacter.Remove(_humanoid);
            }
            if (_ai != null)
            {
                Minds.Remove(_ai);
            }
            ReleaseClaim();
        }

        /// <summary>
        /// Sets the removal time to now plus the given seconds; Update then removes a temporary
        /// member once it passes, so Expire(0) ends it as soon as it is unwatched. Needs a valid
        /// view.
        /// </summary>
        public void Expire(double seconds)
        {
            _view.GetZDO().Set(HashUntil, (long)(ZNet.instance.GetTimeSeconds() + seconds));
        }

        /// <summary>
        /// True if any bow is in the inventory, equipped or not.
        /// </summary>
        public bool IsArcher
        {
            get
            {
                foreach (var item in _humanoid.GetInventory().GetAllItems())
                {
                    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Stores the band id in the ZDO as well, so Awake restores it after a respawn.
        /// </summary>
        public void JoinSquad(int squadId)
        {
            SquadId = squadId;
            _view.GetZDO().Set(HashSquad, squadId, false);
        }

        /// <summary>
        /// Entry point for a freshly spawned member: writes the identity to the ZDO, then applies
        /// it. Apply does nothing on a non-owner or while the simulation is inactive; Update
        /// retries it.
        /// </summary>
        public void Setup(int factionId, int settlementId, NpcRole role, int seed)
        {
            FactionId = factionId;
            SettlementId = settlementId;
            Role = role;
            Seed = seed;
            var zdo = _view.GetZDO();
            zdo.Set(HashFaction, factionId, false);
            zdo.Set(Materializer.HashSettlement, settlementId, false);
            zdo.Set(HashRole, (int)role, false);
            zdo.Set(HashSeed, seed, false);
            Apply();
        }

        /// <summary>Builds the shown name from the personal name and the title of the role or band.</summary>
        public void Rename()
        {
            // Does nothing until Apply has chosen a personal name, or on a client that does not
            // own the view.
            if (_latinName.Length == 0 || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }
            // The role's title is used unless the member is in a live band, whose kind picks the
            // title instead; when no text exists for the key, the shown name is the personal name
            // alone, otherwise it is "name, title".
            string key = "title_" + Role;
            var squad = SquadId != 0 && SimHost.Active ? SquadPresence.Find(SquadId) : null;
            if (squad != null)
            {
                key = "title_squad_" + squad.Kind;
            }
            string title = Texts.Has(key) ? Texts.Get(key) : "";
            string name = Texts.Name(_latinName);
            DisplayName = title.Length > 0 ? name + ", " + title : name;
            _view.GetZDO().Set(ZDOVars.s_overrideHoverName, DisplayName);
        }

        void Apply()
        {
            // Runs once per instance. _applied is set only after the faction is found, so an early
            // failed attempt is retried on the next Update.
            if (_applied || _view == null || !_view.IsValid() || !_view.IsOwner() || !SimHost.Active)
            {
                return;
            }
            var settlement = SimHost.Sim.State.GetSettlement(SettlementId);
            var faction = SimHost.Sim.State.GetFaction(FactionId);
            if (faction == null)
            {
                return;
            }
            _applied = true;
            // Every pick below draws from one Random seeded by Seed, in a fixed order; adding,
            // removing or reordering a Next call changes every later pick for existing members.
            var culture = Defs.Culture(faction.CultureId);
            // With no settlement the tier counts as 0 for gear and health.
            int tier = settlement != null ? (int)settlement.Tier : 0;
            var rnd = new System.Random(Seed);
            var zdo = _view.GetZDO();
            var vis = GetComponent<VisEquipment>();
            // Looks and gear are only applied to human cultures on the player model.
            bool human = culture.Group == "human" && vis != null && vis.m_isPlayer;
            // About 40% of humans are female, and only when the culture has female names.
            bool female = human && culture.FemaleNames != null && rnd.Next(100) < 40;
            string[] names = female ? culture.FemaleNames : culture.PersonNames;
            _latinName = names[rnd.Next(names.Length)];
            Rename();
            // Set only if unset, so a respawned raider keeps its original deadline.
            if (Role == NpcRole.Raider && zdo.GetLong(HashUntil, 0L) == 0L)
            {
                zdo.Set(HashUntil, (long)(ZNet.instance.GetTimeSeconds() + RaidSeconds));
            }
            if (human)
            {
                vis.SetModel(female ? 1 : 0);
                LoadHairLists();
                if (_hairs.Count > 0)
                {
                    _humanoid.SetHair(_hairs[rnd.Next(_hairs.Count)]);
                }
                // Men get a beard 75% of the time when beards exist.
                if (!female && _beards.Count > 0 && rnd.Next(100) < 75)
                {
                    _humanoid.SetBeard(_beards[rnd.Next(_beards.Count)]);
                }
                var hairColours = new[]
                {
                    new Color(0.85f, 0.7f, 0.35f), new Color(0.35f, 0.2f, 0.1f), new Color(0.12f, 0.09f, 0.07f),
                    new Color(0.6f, 0.25f, 0.1f), new Color(0.65f, 0.65f, 0.62f),
                };
                vis.SetHairColor(Utils.ColorToVec3(hairColours[rnd.Next(hairColours.Length)]));
                // A grey skin tint between 0.8 and 1.0.
                float skin = 0.8f + (float)rnd.NextDouble() * 0.2f;
                vis.SetSkinColor(new Vector3(skin, skin, skin));
                GiveGear(rnd, tier, faction.CultureId, settlement);
            }
            bool fighter = Role == NpcRole.Guard || Role == NpcRole.Mercenary || Role == NpcRole.Escort || Role == NpcRole.Squad;
            // Example: a guard at tier 2 gets 150 + 80 = 230, a chief at tier 2 gets 250 + 100 =
            // 350, and a worker at tier 2 gets 80 + 20 = 100.
            float health = Role == NpcRole.Chief ? 250f + 50f * tier : fighter ? 150f + 40f * tier : 80f + 10f * tier;
            // Health is set only on the first application, so a respawn does not refill it.
            if (human && !zdo.GetBool(HashInit, false))
            {
                _humanoid.SetMaxHealth(health);
                _humanoid.SetHealth(health);
            }
            // One-time setup: marks the ZDO, makes the AI patrol its current point and records
            // this spawn point as Home for all later routines.
            if (!zdo.GetBool(HashInit, false))
            {
                zdo.Set(HashInit, true);
                if (_ai != null)
                {
                    _ai.SetPatrolPoint();
                }
                RememberHome();
            }
            if (_ai != null && Role == NpcRole.Mercenary)
            {
                // Mercenaries see, hear and alert at no less than 45, 45 and 40 m.
                _ai.m_viewRange = Mathf.Max(_ai.m_viewRange, 45f);
                _ai.m_hearRange = Mathf.Max(_ai.m_hearRange, 45f);
                _ai.m_alertRange = Mathf.Max(_ai.m_alertRange, 40f);
            }
            if (_ai != null)
            {
                // The wander radius around the patrol point: tight for chiefs, wider for workers,
                // widest for others; later SetPatrol calls override it.
                _ai.m_aggravatable = true;
                _ai.m_randomMoveRange = Role == NpcRole.Chief ? 4f : Role == NpcRole.Villager ? 9f : 14f;
            }
        }

        static void LoadHairLists()
        {
            // Both lists are filled together on the first call; later calls return at once.
            if (_hairs != null)
            {
                return;
            }
            _hairs = new List<string>();
            _beards = new List<string>();
            foreach (var hair in ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, "Hair"))
            {
                // Names ending in "None" are left out, so every pick gives a visible hair or
                // beard.
                if (!hair.name.EndsWith("None"))
                {
                    _hairs.Add(hair.name);
                }
            }
            foreach (var beard in ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, "Beard"))
            {
                if (!beard.name.EndsWith("None"))
                {
                    _beards.Add(beard.name);
                }
            }
        }

        void GiveGear(System.Random rnd, int tier, string cultureId, Settlement home)
        {
            // Builds a list of prefab names by role, then replaces the whole inventory with them.
            // Names whose prefab does not exist are skipped at the end, so a missing item just
            // leaves that slot empty.
            var gear = new List<string>();
            if (Role == NpcRole.Envoy)
            {
                gear.Add(tier >= 2 ? "ArmorLeatherChest" : "ArmorRagsChest");
                gear.Add(tier >= 2 ? "ArmorLeatherLegs" : "ArmorRagsLegs");
                // The linen cape is used when its prefab exists, otherwise the deer hide cape.
                gear.Add(ObjectDB.instance.GetItemPrefab("CapeLinen") != null ? "CapeLinen" : "CapeDeerHide");
                gear.Add("HelmetHat5");
            }
            else if (Role == NpcRole.Villager || Role == NpcRole.Trader)
            {
                // Workers and traders get one weapon picked from a tier-dependent list, plus basic
                // clothes; the helmet (35%) and cape (30%) rolls each use a draw from rnd.
                gear.Add(Pick(rnd, tier >= 2 ? new[] { "AxeFlint", "AxeBronze", "KnifeFlint", "Club" } : new[] { "AxeStone", "Club", "AxeFlint" }));
                gear.Add(tier >= 2 ? "ArmorLeatherChest" : "ArmorRagsChest");
                gear.Add(tier >= 2 ? "ArmorLeatherLegs" : "ArmorRagsLegs");
                if (rnd.Next(100) < 35)
                {
                    gear.Add(Pick(rnd, new[] { "HelmetStrawHat", "HelmetHat1", "HelmetHat3", "HelmetHat5", "HelmetHat7" }));
                }
                if (rnd.Next(100) < 30)
                {
                    gear.Add("CapeDeerHide");
                }
            }
            else
            {
                // Fighters and chiefs are kitted by GearLevel, 0 to 6.
                int level = GearLevel(tier, home);
                // About one in three non-chief fighters (|Seed| % 3 == 0) become archers when
                // enabled and the bow prefab exists; they carry a bow and knife, chest and legs, a
                // helmet only from level 3, and no shield.
                if (ModConfig.Archers.Value && Role != NpcRole.Chief && Mathf.Abs(Seed) % 3 == 0
                    && ObjectDB.instance.GetItemPrefab("FW_BowDraugrFang") != null)
                {
                    gear.Add("FW_BowDraugrFang");
                    gear.Add(ObjectDB.instance.GetItemPrefab("FW_KnifeSilver") != null ? "FW_KnifeSilver" : "KnifeFlint");
                    gear.Add(Kit(level, 2));
                    gear.Add(Kit(level, 3));
                    if (level >= 3)
                    {
                        gear.Add(Kit(level, 4));
                    }
                }
                else
                {
                    // A random weapon from the level's list, then shield, chest, legs and helmet
                    // from slots 1 to 4.
                    gear.Add(Pick(rnd, KitWeapons(level)));
                    for (int slot = 1; slot <= 4; slot++)
                    {
                        gear.Add(Kit(level, slot));
                    }
                }
                // Chiefs wear wolf from level 2, else troll hide; others wear wolf from level 4,
                // troll hide at 3, deer hide below.
                gear.Add(Role == NpcRole.Chief
                    ? (level >= 2 ? "CapeWolf" : "CapeTrollHide")
                    : level >= 4 ? "CapeWolf" : level >= 3 ? "CapeTrollHide" : "CapeDeerHide");
                // Clan gear applies at levels 2 and 3, and to chiefs at any level from 2. The
                // shield is always swapped; the weapon is swapped for chiefs and for members with
                // |Seed / 7| % 3 == 0, so archers, having no matching weapon or shield, keep their
                // kit.
                if (level >= 2 && (level <= 3 || Role == NpcRole.Chief) && ClanGear.TryGetValue(cultureId, out var clan))
                {
                    int shield = gear.FindIndex(n => n.StartsWith("Shield"));
                    if (shield >= 0)
                    {
                        gear[shield] = clan[1];
                    }
                    int weapon = gear.FindIndex(n => n.StartsWith("Sword") || n.StartsWith("Axe") || n.StartsWith("Mace") || n.StartsWith("Spear"));
                    if (weapon >= 0 && (Role == NpcRole.Chief || Mathf.Abs(Seed / 7) % 3 == 0))
                    {
                        gear[weapon] = clan[0];
                    }
                }
            }
            var inventory = _humanoid.GetInventory();
            // The inventory is cleared first, so running this again replaces the old kit instead
            // of adding to it.
            inventory.RemoveAll();
            foreach (var name in gear)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab != null)
                {
                    inventory.AddItem(prefab, 1);
                }
            }
            // Iterates a copy of the item list; armour and capes are equipped, weapons and tools
            // are left for EquipBestWeapon.
            foreach (var item in inventory.GetAllItems().ToArray())
            {
                if (!item.IsWeapon() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool)
                {
                    _humanoid.EquipItem(item, false);
                }
            }
            _humanoid.EquipBestWeapon(null, null, null, null);
        }

        int GearLevel(int tier, Settlement home)
        {
            // Starts from the settlement tier, one higher for a chief. Example: a chief at tier 1
            // in a swamp with biome gear on starts at 2, is raised to 3 + 1 = 4, and with
            // GearAgeDays 10 on world day 25 gains 2 more for 6, which is also the top level.
            int level = tier + (Role == NpcRole.Chief ? 1 : 0);
            if (ModConfig.GearByBiome.Value)
            {
                int floor = home != null ? BiomeGearFloor(home.Biome)
                    : WorldGenerator.instance != null ? BiomeGearFloor(WorldGenerator.instance.GetBiome(transform.position)) : 0;
                level = Mathf.Max(level, floor + (Role == NpcRole.Chief ? 1 : 0));
            }
            int days = ModConfig.GearAgeDays.Value;
            if (days > 0)
            {
                // Each full GearAgeDays period of world age adds a level, at most 2.
                level += Mathf.Clamp((int)(SimHost.WorldDay / days), 0, 2);
            }
            return Mathf.Clamp(level, 0, KitLevels.Length - 1);
        }

        internal static int BiomeGearFloor(Biome biome)
        {
            // Minimum kit level per settlement biome; the Heightmap overload below gives the same
            // floors for the game's biome type.
            switch (biome)
            {
                case Biome.BlackForest: return 2;
                case Biome.Swamp: return 3;
                case Biome.Mountain: return 4;
                case Biome.Plains: return 5;
                case Biome.Mistlands:
                case Biome.Ashlands:
                case Biome.DeepNorth: return 6;
                default: return 0;
            }
        }

        internal static int BiomeGearFloor(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return 2;
                case Heightmap.Biome.Swamp: return 3;
                case Heightmap.Biome.Mountain: return 4;
                case Heightmap.Biome.Plains: return 5;
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth:
                case Heightmap.Biome.Mistlands: return 6;
                default: return 0;
            }
        }

        /// <summary>The item for a kit slot at the given level, falling back to lower levels when it is missing.</summary>
        static string Kit(int level, int slot)
        {
            // Walks down from the given level until a row has an existing prefab for the slot.
            // Without ObjectDB the first name tried is returned; if none exists, the level 0 name
            // is returned and GiveGear later skips it.
            for (int l = Mathf.Clamp(level, 0, KitLevels.Length - 1); l >= 0; l--)
            {
                string name = KitLevels[l][slot];
                if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(name) != null)
                {
                    return name;
                }
            }
            return KitLevels[0][slot];
        }

        static string[] KitWeapons(int level)
        {
            // Same fallback as Kit for the '|'-separated weapon list, keeping only weapons whose
            // prefabs exist at the highest level that has any.
            for (int l = Mathf.Clamp(level, 0, KitLevels.Length - 1); l >= 0; l--)
            {
                string[] found = Array.FindAll(KitLevels[l][0].Split('|'),
                    n => ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(n) != null);
                if (found.Length != 0)
                {
                    return found;
                }
            }
            return KitLevels[0][0].Split('|');
        }

        static string Pick(System.Random rnd, string[] options)
        {
            // Consumes one draw from rnd, which shifts every later seeded pick.
            return options[rnd.Next(options.Length)];
        }

        public bool Watched(float range)
        {
            // Horizontal distance to any player, local or remote.
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && Utils.DistanceXZ(player.transform.position, transform.position) < range)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsHostileTo(Player player)
        {
            // Checked in order: envoys are never hostile; near the faction's envoy post a player
            // is sheltered unless this member holds a grudge; then faction hostility, then the
            // night watch (except for workers), then a personal grudge.
            if (!SimHost.Active || player == null)
            {
                return false;
            }
            if (Role == NpcRole.Envoy)
            {
                return false;
            }
            if (EnvoyPost.Shelters(FactionId, player.transform.position) && !Grudges.AngryAt(this, player))
            {
                return false;
            }
            if (SimHost.Sim.IsHostileToPlayer(FactionId, player.GetPlayerID()))
            {
                return true;
            }
            if (Role != NpcRole.Villager && NightWatch.AngryAt(SettlementId, player))
            {
                return true;
            }
            return Grudges.AngryAt(this, player);
        }

        void Update()
        {
            // Turning runs every frame for smooth rotation; everything else below runs at most
            // once a second.
            TurnStep();
            if (Time.time < _nextThink)
            {
                return;
            }
            _nextThink = Time.time + 1f;
            if (!_applied)
            {
                // Until Apply succeeds nothing else runs, so an unapplied member has no routine or
                // greeting.
                if (FactionId != 0)
                {
                    Apply();
                }
                return;
            }
            // The employer's client takes ownership of its mercenary, so the owner-only logic
            // below runs where the employer plays.
            if (Role == NpcRole.Mercenary && _view != null && _view.IsValid() && !_view.IsOwner()
                && Player.m_localPlayer != null && EmployerId != 0L && EmployerId == Player.m_localPlayer.GetPlayerID())
            {
                _view.ClaimOwnership();
            }
            // Only the owner of the view drives the routine, expiry and greetings.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || !SimHost.Active)
            {
                return;
            }
            long until = _view.GetZDO().GetLong(HashUntil, 0L);
            double now = ZNet.instance.GetTimeSeconds();
            // A temporary member past its time is removed at once when no player is within 55 m,
            // and after a further 150 s even if watched.
            if (Npcs.IsTemporary(Role) && now > until)
            {
                if (now > until + 150d || !Watched(55f))
                {
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
            }
            ThinkRoutine();
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (_ai != null && _ai.IsAggravated())
            {
                // Aggravation is cleared on every think, so damage never leaves this member
                // permanently aggravated.
                _ai.SetAggravated(false, BaseAI.AggravatedReason.Damage);
            }
            // Greets a local player within 6 m. The next greeting waits 50 s plus |Seed| % 40, so
            // a member with Seed -17 speaks every 67 s.
            if (Time.time >= _nextGreet && Chat.instance != null
                && Vector3.Distance(player.transform.position, transform.position) < 6f)
            {
                _nextGreet = Time.time + 50f + Mathf.Abs(Seed) % 40;
                var faction = SimHost.Sim.State.GetFaction(FactionId);
                if (faction != null && (_ai == null || !_ai.IsAlerted()))
                {
                    var standing = SimHost.Sim.GetStanding(faction, player.GetPlayerID());
                    // turn steps every 45 s from a seed-based start. On an even turn a friendly
                    // player hears the role's bark, otherwise the greeting for their standing;
                    // turn / 2 selects the variant. Example: Seed 17 at time 100 gives turn 19,
                    // which is odd, so the standing greeting variant 9 is used.
                    int turn = Mathf.Abs(Seed) + (int)(Time.time / 45f);
                    string text = standing >= Standing.Friendly && (turn & 1) == 0
                        ? Texts.Vary(BarkKey(), turn / 2)
                        : Texts.Vary("greet_" + standing, turn / 2);
                    // A chief never says the second neutral variant and uses the plain neutral
                    // greeting instead.
                    if (Role == NpcRole.Chief && text == Texts.Get("greet_Neutral2"))
                    {
                        text = Texts.Get("greet_Neutral");
                    }
                    // Not shown while the member is alerted or the faction is unknown.
                    Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 15f, 6f, "", text, false);
                }
            }
        }

        /// <summary>The work a worker does, weighted by what the settlement needs and has built.</summary>
        public Job Job
        {
            get
            {
                // Without a live settlement the job is the seed's unsigned remainder modulo 3,
                // cast to Job.
                var s = SimHost.Active ? SimHost.Sim.State.GetSettlement(SettlementId) : null;
                if (s == null)
                {
                    return (Job)(int)((uint)Seed % 3);
                }
                var needed = SimHost.Sim.NeededResource(s);
                // Each job gets a weight: a base, plus 3 if the settlement needs that resource,
                // plus a bonus per relevant completed building. Example: needing wood with a
                // woodcutter and a farm built gives wood 7, stone 1, food 5; Seed 30 picks |10| %
                // 13 = 10, which is past 7 and past 8, so Farmer. The job can change as needs and
                // buildings change.
                int wood = 3 + (needed == Res.Wood ? 3 : 0) + (Has(s, BuildingKind.Woodcutter) ? 1 : 0);
                int stone = 1 + (needed == Res.Stone ? 3 : 0) + (Has(s, BuildingKind.Stonecutter) ? 2 : 0);
                int food = 3 + (needed == Res.Food ? 3 : 0) + (Has(s, BuildingKind.Farm) ? 2 : 0) + (Has(s, BuildingKind.HunterLodge) ? 1 : 0);
                int pick = Mathf.Abs(Seed / 3) % (wood + stone + food);
                if (pick < wood)
                {
                    return Job.Woodcutter;
                }
                return pick < wood + stone ? Job.Stonecutter : Job.Farmer;
            }
        }

        void ReleaseClaim()
        {
            // Safe to call repeatedly; the entry is removed when the last holder leaves, so
            // ClaimCount counts only occupied places.
            if (!_hasClaim)
            {
                return;
            }
            _hasClaim = false;
            if (Claims.TryGetValue(_claim, out int count))
            {
                if (count <= 1)
                {
                    Claims.Remove(_claim);
                }
                else
                {
                    Claims[_claim] = count - 1;
                }
            }
        }

        static long ClaimKey(Vector3 target)
        {
            // Rounds x and z to whole metres, with x in the high 32 bits and z's unsigned value in
            // the low ones, so points in the same metre cell share a key. Example: (10.4, y, -3.2)
            // gives x 10 and z -3, whose unsigned form is 4294967293, for a key of 10 * 2^32 +
            // 4294967293 = 47244640253.
            return ((long)Mathf.RoundToInt(target.x) << 32) ^ (uint)Mathf.RoundToInt(target.z);
        }

        bool TryClaim(Vector3 target, int limit)
        {
            // A full place is refused without touching the current claim; on success the previous
            // claim is released, so a member holds at most one place.
            long key = ClaimKey(target);
            Claims.TryGetValue(key, out int count);
            if (count >= limit)
            {
                return false;
            }
            ReleaseClaim();
            Claims[key] = count + 1;
            _claim = key;
            _hasClaim = true;
            return true;
        }

        void TurnTo(Vector3 dir)
        {
            // Only the horizontal direction counts, and a near-zero direction is ignored. TurnStep
            // then rotates at 300 degrees a second and stops within 1 degree of the goal.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }
            _turnGoal = Quaternion.LookRotation(dir);
            _turning = true;
            _humanoid.SetLookDir(dir.normalized, 0.4f);
        }

        void TurnStep()
        {
            if (!_turning)
            {
                return;
            }
            transform.rotation = Quaternion.RotateTowards(transform.rotation, _turnGoal, 300 * Time.deltaTime);
            if (Quaternion.Angle(transform.rotation, _turnGoal) < 1f)
            {
                _turning = false;
            }
        }

        void StopWork()
        {
            // Resets every work, haul and errand flag, closes an open chest, removes the cargo
            // model and frees the claim. _workSpot and _tool are kept.
            CloseLid();
            _deliverTo = null;
            _tree = null;
            _treeSwings = 0;
            _working = false;
            _hauling = false;
            _errand = null;
            DropCargo();
            ReleaseClaim();
        }

        /// <summary>What the worker carries home, from the tool used and the place worked at.</summary>
        void ChooseLoad(Settlement s)
        {
            // The tool decides the load, except that hunter-lodge work, which also uses the stone
            // axe, is checked before the axe. A pickaxe brings 2–4 stone, a cultivator 3–5 barley
            // in the plains or else carrot or turnip by the parity of seed plus building id, a
            // lodge 1–2 meat, the axe 3–6 wood; any other tool leaves the prefab null, so no chest
            // is sought.
            string tool = _tool != null && _tool.m_dropPrefab != null ? _tool.m_dropPrefab.name : "";
            var place = _workedAt != 0 ? s.Buildings.Find(x => x.Id == _workedAt) : null;
            _loadPrefab = null;
            if (tool == "PickaxeAntler")
            {
                _loadPrefab = "Stone";
                _loadRes = Res.Stone;
                _loadCount = 2 + Mathf.Abs(Seed) % 3;
                return;
            }
            if (tool == "Cultivator")
            {
                _loadPrefab = s.Biome == Biome.Plains ? "Barley"
                    : ((Mathf.Abs(Seed) + (place != null ? place.Id : 0)) & 1) == 0 ? "Carrot" : "Turnip";
                _loadRes = Res.Food;
                _loadCount = 3 + Mathf.Abs(Seed) % 3;
                return;
            }
            if (place != null && place.Kind == BuildingKind.HunterLodge)
            {
                _loadPrefab = (Mathf.Abs(Seed) & 1) == 0 ? "RawMeat" : "DeerMeat";
                _loadRes = Res.Food;
                _loadCount = 1 + Mathf.Abs(Seed) % 2;
                return;
            }
            if (tool == "AxeStone")
            {
                _loadPrefab = "Wood";
                _loadRes = Res.Wood;
                _loadCount = 3 + Mathf.Abs(Seed) % 4;
            }
        }

        bool Unload(Settlement s)
        {
            // Chests.Deliver reports how many it put in; zero or less is logged and returns false,
            // and WorkDay then ends the haul.
            if (_deliverTo == null)
            {
                return false;
            }
            var toward = _deliverTo.transform.position - transform.position;
            toward.y = 0f;
            int put = Chests.Deliver(s, _deliverTo, _loadRes, _loadPrefab, _loadCount);
            if (put <= 0)
            {
                // The counter is shared and bumped on both outcomes, so only the first 12 unload
                // attempts across all members are logged.
                if (_unloads++ < 12)
                {
                    Plugin.Log.LogInfo(s.Name + ": a " + Job + " could not put " + _loadCount + " " + _loadPrefab + " into the chest ("
                        + (_deliverTo.IsInUse() ? "in use" : "full, or showing all the stock it may") + ")");
                }
                return false;
            }
            // Holds the worker on the spot with no wander, faces the chest, removes the cargo, and
            // marks the chest in use for 1.4 s; WorkDay waits out that pause, then StopWork clears
            // the flag through CloseLid.
            _ai.StopMoving();
            SetPatrol(transform.position, 0f);
            if (toward.sqrMagnitude > 0.01f)
            {
                TurnTo(toward);
            }
            DropCargo();
            _deliverTo.SetInUse(true);
            _lidOpen = _deliverTo;
            _unloadUntil = Time.time + 1.4f;
            if (_unloads++ < 12)
            {
                Plugin.Log.LogInfo(s.Name + ": a " + Job + " put " + put + " " + _loadPrefab + " into the chest of building "
                    + _lidOpen.GetComponent<ZNetView>().GetZDO().GetInt(Materializer.HashBuilding, 0));
            }
            _delivered++;
            return true;
        }

        internal static int Delivered => _delivered;

        void CloseLid()
        {
            // Only the owner of the chest's view clears its in-use flag; the reference and pause
            // are dropped either way.
            if (_lidOpen != null)
            {
                var view = _lidOpen.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    _lidOpen.SetInUse(false);
                }
            }
            _lidOpen = null;
            _unloadUntil = 0f;
        }

        void DropCargo()
        {
            // Destroys only this member's visual copy; nothing in the world is affected.
            if (_cargo != null)
            {
                Destroy(_cargo);
            }
            _cargo = null;
        }

        /// <summary>Puts a copy of the load's model on the worker's back, scaled to a fixed length.</summary>
        void PickUpCargo()
        {
            // Builds a mesh-only copy of a log, stone or crate and mounts it on the back attach
            // point, or the Spine2 bone when there is none. Only MeshFilter and MeshRenderer are
            // copied onto the new objects. Wood, or no load at all for a woodcutter, shows a 1.3 m
            // log; stone shows a 0.6 m stone; anything else a 0.5 m crate.
            DropCargo();
            bool logs = _loadPrefab == "Wood" || _loadPrefab == null && Job == Job.Woodcutter;
            bool stone = _loadPrefab == "Stone" || _loadPrefab == null && Job == Job.Stonecutter;
            string prefabName = logs ? "RoundLog" : stone ? "Stone" : "CargoCrate";
            float length = logs ? 1.3f : stone ? 0.6f : 0.5f;
            // The scene prefab is tried first, then the item prefab of the same name.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            }
            var vis = GetComponent<VisEquipment>();
            Transform back = vis != null && vis.m_backShield != null
                ? vis.m_backShield
                : Utils.FindChild(transform, "Spine2", Utils.IterativeSearchType.DepthFirst);
            if (prefab == null || back == null)
            {
                return;
            }
            var meshes = new List<MeshFilter>();
            // Uses the highest-detail LOD's mesh renderers when the prefab has a LOD group, else
            // every active mesh with a renderer; with no meshes the worker carries nothing.
            var lod = prefab.GetComponentInChildren<LODGroup>(true);
            if (lod != null && lod.GetLODs().Length != 0)
            {
                foreach (var renderer in lod.GetLODs()[0].renderers)
                {
                    var filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                    if (filter != null && filter.sharedMesh != null && renderer is MeshRenderer)
                    {
                        meshes.Add(filter);
                    }
                }
            }
            if (meshes.Count == 0)
            {
                foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (filter.sharedMesh != null && filter.GetComponent<MeshRenderer>() != null)
                    {
                        meshes.Add(filter);
                    }
                }
            }
            if (meshes.Count == 0)
            {
                return;
            }
            _cargo = new GameObject("lf_cargo");
            var model = new GameObject("model").transform;
            model.SetParent(_cargo.transform, false);
            var toPrefab = prefab.transform.worldToLocalMatrix;
            Bounds? bounds = null;
            foreach (var filter in meshes)
            {
                // Each part is placed by its transform relative to the prefab root, and the eight
                // corners of its mesh bounds, carried through the same matrix, grow one box around
                // the whole model in prefab space.
                var matrix = toPrefab * filter.transform.localToWorldMatrix;
                var part = new GameObject("part");
                part.transform.SetParent(model, false);
                part.transform.localPosition = matrix.MultiplyPoint3x4(Vector3.zero);
                part.transform.localRotation = matrix.rotation;
                part.transform.localScale = matrix.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = filter.GetComponent<MeshRenderer>().sharedMaterials;
                var meshBounds = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    var point = matrix.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    if (bounds.HasValue)
                    {
                        var grown = bounds.Value;
                        grown.Encapsulate(point);
                        bounds = grown;
                    }
                    else
                    {
                        bounds = new Bounds(point, Vector3.zero);
                    }
                }
            }
            var box = bounds.Value;
            var extents = box.extents;
            // Finds the longest and shortest half-extents; middle is the remaining index because 0
            // + 1 + 2 = 3. Example: extents (0.2, 1.5, 0.2) give longest 1 and shortest 0 (ties
            // keep the first), so middle 2, and a log is scaled by 1.3 / 3.0 ≈ 0.43.
            var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
            var sizes = new[] { extents.x, extents.y, extents.z };
            int longest = 0;
            int shortest = 0;
            for (int axis = 1; axis < 3; axis++)
            {
                if (sizes[axis] > sizes[longest])
                {
                    longest = axis;
                }
                if (sizes[axis] < sizes[shortest])
                {
                    shortest = axis;
                }
            }
            // When all sizes are equal both indices would be 0, which would leave no valid middle
            // axis.
            if (longest == shortest)
            {
                shortest = (longest + 1) % 3;
            }
            int middle = 3 - longest - shortest;
            float scale = length / Mathf.Max(0.01f, 2f * sizes[longest]);
            // Shifts the model so the box centre sits at the cargo origin.
            model.localPosition = -box.center;
            _cargo.transform.SetParent(back, false);
            // Dividing by the attach point's world scale keeps the world length at the chosen
            // value, assuming that scale is uniform.
            _cargo.transform.localScale = Vector3.one * scale / Mathf.Max(0.0001f, back.lossyScale.x);
            // The inverse look rotation carries the shortest axis to the body's forward and the
            // middle axis to up, so the model lies flat against the back with its longest side
            // across the shoulders.
            _cargo.transform.rotation = transform.rotation * Quaternion.Inverse(Quaternion.LookRotation(axes[shortest], axes[middle]));
            float depth = sizes[shortest] * scale;
            // Pushed behind the attach point by the model's depth; logs sit 0.12 m higher, other
            // loads 0.05 m lower.
            _cargo.transform.position = back.position + transform.forward * (0.11f - depth) + transform.up * (logs ? 0.12f : -0.05f);
        }

        /// <summary>Gives up a chase into water, or one that drags a travelling member too far from where it began.</summary>
        void Leash()
        {
            // No target clears the chase record. A new chase after none records where it began;
            // switching targets mid-chase keeps the first start point.
            var target = _ai.GetTargetCreature();
            if (target == null)
            {
                _chased = null;
                return;
            }
            if (target != _chased)
            {
                if (_chased == null)
                {
                    _chaseFrom = transform.position;
                }
                _chased = target;
            }
            // Escorts, traders and band members are tethered: they drop a chase more than 30 m
            // horizontally from where it began. Any member drops a non-player target that swims or
            // stands below height 29.5.
            bool tethered = Role == NpcRole.Escort || Role == NpcRole.Trader || Role == NpcRole.Squad;
            bool unreachable = !target.IsPlayer() && (target.IsSwimming() || target.transform.position.y < 29.5f);
            bool tooFar = tethered && Utils.DistanceXZ(transform.position, _chaseFrom) > 30f;
            if (!unreachable && !tooFar)
            {
                return;
            }
            // Harmony's Traverse reaches the AI's non-public target field and SetAlerted; tethered
            // members then walk back to where the chase began.
            Traverse.Create(_ai).Field("m_targetCreature").SetValue(null);
            Traverse.Create(_ai).Method("SetAlerted", new object[] { false }).GetValue();
            _chased = null;
            if (tethered)
            {
                SetPatrol(_chaseFrom, 3f);
            }
        }

        /// <summary>Where a load is taken: in front of the delivery chest, else the storehouse front, else near the centre.</summary>
        Vector3 DropOff(Settlement s, Vector3 centre)
        {
            // Asks Chests for a delivery chest only when a load was chosen; DropOff always leaves
            // _deliverTo set or null for WorkDay and Unload.
            _deliverTo = _loadPrefab != null ? Chests.DeliveryChest(s, _workedAt, _loadRes) : null;
            if (_deliverTo != null)
            {
                var chestAt = _deliverTo.transform.position;
                var view = _deliverTo.GetComponent<ZNetView>();
                var building = view != null && view.IsValid()
                    ? s.Buildings.Find(x => x.Id == view.GetZDO().GetInt(Materializer.HashBuilding, 0))
                    : null;
                // "Outward" runs from the chest toward its building's plot origin, or along the
                // chest's forward when the building is unknown or the two nearly coincide; the
                // worker stands 1.1 m from the chest that way.
                var outward = building != null && building.Plot >= 0
                    ? PlotPosition(s, building.Plot) - chestAt
                    : _deliverTo.transform.forward;
                outward.y = 0f;
                if (outward.sqrMagnitude < 0.01f)
                {
                    outward = _deliverTo.transform.forward;
                }
                return chestAt + outward.normalized * 1.1f;
            }
            foreach (var store in s.Buildings)
            {
                // Without a chest, the first completed storehouse is used: 3.6 m from it toward
                // the centre, shifted sideways by (|Seed| % 5 - 2) * 1.3 m, so Seed 8 stands 1.3 m
                // to one side and Seed 0 2.6 m to the other.
                if (store.Kind == BuildingKind.Storehouse && store.State == BuildingState.Complete && store.Plot >= 0)
                {
                    var at = PlotPosition(s, store.Plot);
                    var toward = new Vector3(centre.x - at.x, 0f, centre.z - at.z).normalized;
                    var side = new Vector3(-toward.z, 0f, toward.x);
                    return at + toward * 3.6f + side * ((Mathf.Abs(Seed) % 5 - 2) * 1.3f);
                }
            }
            // With neither, the load goes to 3 m from the centre on the worker's side.
            return centre + (transform.position - centre).normalized * 3f;
        }

        void ThinkRoutine()
        {
            // Raiders and members without a MonsterAI get no routine; the AI alone drives them.
            if (_ai == null || Role == NpcRole.Raider)
            {
                return;
            }
            var s = SimHost.Sim.State.GetSettlement(SettlementId);
            if (s == null)
            {
                return;
            }
            // Leash runs for every routine role, before any branch.
            Leash();
            // Temporary roles travel instead of living in the village, even when the settlement is
            // destroyed.
            if (Npcs.IsTemporary(Role))
            {
                OnTheMove(s);
                return;
            }
            if (s.Destroyed)
            {
                return;
            }
            if (Role == NpcRole.Envoy)
            {
                AtThePost(s);
                return;
            }
            var centre = new Vector3(s.Pos.X, transform.position.y, s.Pos.Z);
            bool night = EnvMan.IsNight();
            bool fighting = _ai.IsAlerted() || _ai.GetTargetCreature() != null;
            // Fighting or talking overrides the routine. Archers stay on a tower when fighting;
            // anyone else leaves it; work is dropped unless on the tower; the phase and bedtime
            // are reset so the routine starts fresh afterwards; fighting also wakes a sleeper.
            if (fighting || _talking)
            {
                if (_onTower && fighting && !IsArcher)
                {
                    LeaveTower(s);
                }
                if (!_onTower)
                {
                    StopWork();
                }
                _phaseUntil = 0f;
                _bedtime = -1f;
                if (fighting && Asleep)
                {
                    WakeUp(s);
                }
                return;
            }
            // Guards never sleep; their rounds and tower duty replace the rest of the routine.
            if (Role == NpcRole.Guard)
            {
                GuardDuty(s, centre, night);
                return;
            }
            // During a night alarm non-guards wake and gather within 8 m of the alarm point,
            // refreshed every 15 s.
            if (night && NightWatch.Alarmed(SettlementId, out var alarmAt))
            {
                StopWork();
                if (Asleep)
                {
                    WakeUp(s);
                }
                _bedtime = -1f;
                if (Time.time >= _phaseUntil)
                {
                    _phaseUntil = Time.time + 15f;
                    SetPatrol(alarmAt, 8f);
                }
                return;
            }
            if (night && ModConfig.NightSleep.Value)
            {
                StopWork();
                // A sleeper whose pose was lost, as after a respawn with the ZDO still marked
                // asleep, recomputes it; it is laid down again when more than 0.3 m off the bed or
                // before the animator has been found.
                if (Asleep)
                {
                    if (_bedAt == Vector3.zero)
                    {
                        FindBed(s, out _, out _, out _bedAt, out _bedFacing);
                    }
                    if (Utils.DistanceXZ(transform.position, _bedAt) > 0.3f || _anim == null)
                    {
                        LieDown();
                    }
                    return;
                }
                GoToBed(s, centre);
                return;
            }
            // Day: a sleeper wakes and the phase deadline is cleared so WorkDay picks a new phase
            // at once.
            _bedtime = -1f;
            if (Asleep)
            {
                WakeUp(s);
                _phaseUntil = 0f;
            }
            // Chiefs idle within 4 m of home, renewed every 120 s.
            if (Role == NpcRole.Chief)
            {
                if (Time.time >= _phaseUntil)
                {
                    _phaseUntil = Time.time + 120f;
                    SetPatrol(Home, 4f);
                }
                return;
            }
            if (ModConfig.VisibleWork.Value)
            {
                WorkDay(s, centre);
            }
        }

        void WorkDay(Settlement s, Vector3 centre)
        {
            // Delays each worker's first phase by 0–40 s.
            if (!_staggered)
            {
                // Spread the first start so workers do not all set off at once
                _staggered = true;
                _phaseUntil = Time.time + UnityEngine.Random.Range(0f, 40f);
                SetPatrol(Home, 6f);
                return;
            }
            // Hauling: while the chest lid is open the worker waits out the unload pause.
            // Otherwise it walks until within 1.4 m of a chest spot or 2.8 m of a storehouse spot,
            // or until the 50 s deadline. Within 2.4 m of a chest it tries to unload; every other
            // outcome ends the haul and rests at home for 8–16 s.
            if (_hauling)
            {
                if (_lidOpen != null)
                {
                    if (Time.time < _unloadUntil)
                    {
                        return;
                    }
                }
                else
                {
                    float distance = Utils.DistanceXZ(transform.position, _workSpot);
                    if (distance > (_deliverTo != null ? 1.4f : 2.8f) && Time.time < _phaseUntil)
                    {
                        return;
                    }
                    if (_deliverTo != null && distance <= 2.4f && Unload(s))
                    {
                        return;
                    }
                }
                StopWork();
                _phaseUntil = Time.time + UnityEngine.Random.Range(8f, 16f);
                SetPatrol(Home, 6f);
                return;
            }
            if (Time.time >= _phaseUntil)
            {
                // At the end of a phase a worker still within 3 m of its spot, holding a tool
                // other than the hammer, carries a load away. Builders never haul.
                bool wasWorking = _working;
                bool atSpot = wasWorking && Utils.DistanceXZ(transform.position, _workSpot) < 3f;
                StopWork();
                if (atSpot && _tool != null && _tool.m_dropPrefab != null && _tool.m_dropPrefab.name != "Hammer")
                {
                    _hauling = true;
                    ChooseLoad(s);
                    _humanoid.UnequipItem(_tool, false);
                    PickUpCargo();
                    // The drop-off point replaces the work spot as the walk target.
                    _workSpot = DropOff(s, centre);
                    if (_unloads < 12)
                    {
                        Plugin.Log.LogInfo(s.Name + ": a " + Job + " carries " + (_loadPrefab ?? "nothing named")
                            + (_deliverTo != null
                                ? " to a chest " + Utils.DistanceXZ(transform.position, _workSpot).ToString("0") + " m away"
                                : " to the storehouse front (no chest loaded)"));
                    }
                    _phaseUntil = Time.time + 50f;
                    SetPatrol(_workSpot, 1f);
                    return;
                }
                // A finished work phase never leads straight into another: the worker runs an
                // errand or rests at home for 15–30 s, and only then looks for work again.
                if (wasWorking || !FindWork(s, centre))
                {
                    if (!ModConfig.Errands.Value || !RunErrand(s, centre))
                    {
                        _phaseUntil = Time.time + UnityEngine.Random.Range(15f, 30f);
                        SetPatrol(Home, 6f);
                    }
                    return;
                }
                _working = true;
                _phaseStart = Time.time;
                // Works for 70–120 s, and wears a trail between home and the work spot.
                _phaseUntil = Time.time + UnityEngine.Random.Range(70f, 120f);
                SetPatrol(_workSpot, 1.2f);
                Roads.WornTrail(s.Id, new Vector3(Home.x, 0f, Home.z), new Vector3(_workSpot.x, 0f, _workSpot.z));
                return;
            }
            // Near the errand point the wander shrinks to 0.35 m so the worker stays put; the
            // range check keeps this from repeating every tick.
            if (_errand != null && _ai.m_randomMoveRange > 0.5f && Utils.DistanceXZ(transform.position, _errandAt) < 2.5f)
            {
                SetPatrol(_errandAt, 0.35f);
            }
            if (!_working)
            {
                return;
            }
            float toSpot = Utils.DistanceXZ(transform.position, _workSpot);
            if (toSpot <= 2.6f && _ai.m_randomMoveRange > 0.5f)
            {
                SetPatrol(_workSpot, 0.35f);
            }
            // A worker more than 2.6 m from its spot walks on; after 45 s the phase is ended, and
            // since it is then not at its spot it rests rather than hauls.
            if (toSpot > 2.6f)
            {
                // Give up on a spot that cannot be reached
                if (Time.time - _phaseStart > 45f)
                {
                    _phaseUntil = 0f;
                }
                return;
            }
            if (Time.time < _nextSwing)
            {
                return;
            }
            // A swing every 2.4–3.8 s, so the 8 swings on a fellable tree take about 25 s. A
            // successful fell ends the phase 2.5 s later, which leads into the haul.
            _nextSwing = Time.time + UnityEngine.Random.Range(2.4f, 3.8f);
            Swing();
            if (_tree != null && ++_treeSwings >= Forestry.SwingsToFell)
            {
                if (Forestry.Fell(_tree, s))
                {
                    _phaseUntil = Time.time + 2.5f;
                }
                _tree = null;
            }
        }

        bool FindWork(Settlement s, Vector3 centre)
        {
            // Members with an even seed help the current building project first: they stand on a
            // ring just outside its radius at a seed-chosen angle, at most two per project plot.
            var project = Simulation.CurrentProject(s);
            if (project != null && project.Plot >= 0 && !float.IsNaN(project.GroundY) && Mathf.Abs(Seed) % 2 == 0)
            {
                var at = PlotPosition(s, project.Plot);
                float angle = Seed % 360 * Mathf.Deg2Rad;
                var stand = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (Blueprints.Radius(project.Kind) + 0.6f);
                if (TryClaim(at, 2) && SetSpot(at, stand, "Hammer"))
                {
                    return true;
                }
            }
            // Otherwise the job decides the order of places tried, falling back to trees, and to
            // buildings for woodcutters.
            switch (Job)
            {
                case Job.Woodcutter:
                    return WorkAtTree(centre) || WorkAtBuilding(s, BuildingKind.Woodcutter, centre, "AxeStone");
                case Job.Stonecutter:
                    return WorkAtBuilding(s, BuildingKind.Stonecutter, centre, "PickaxeAntler") || WorkAtTree(centre);
                default:
                    return WorkAtBuilding(s, BuildingKind.Farm, centre, "Cultivator")
                        || WorkAtBuilding(s, BuildingKind.HunterLodge, centre, "AxeStone")
                        || WorkAtTree(centre);
            }
        }

        /// <summary>A nearby tree with room for another worker, preferring ones that may be felled.</summary>
        TreeBase FreeTree(Vector3 centre, float radius)
        {
            // Gathers trees around the centre, counting each tree once however many colliders it
            // has, and skips trees at the claim limit. Score is distance plus 0–12 random metres,
            // plus 40 if it may not be felled. Example: a fellable tree 20 m away scoring 25 beats
            // an unfellable one 10 m away scoring 52. The best tree is claimed before it is
            // returned.
            int limit = ModConfig.WorkersPerTree.Value;
            TreeBase best = null;
            float bestScore = float.MaxValue;
            var seen = new HashSet<TreeBase>();
            var settlement = SimHost.Sim.State.GetSettlement(SettlementId);
            foreach (var collider in Physics.OverlapSphere(centre, radius))
            {
                var tree = collider.GetComponentInParent<TreeBase>();
                if (tree == null || !seen.Add(tree))
                {
                    continue;
                }
                Claims.TryGetValue(ClaimKey(tree.transform.position), out int workers);
                if (workers >= limit)
                {
                    continue;
                }
                float score = Utils.DistanceXZ(tree.transform.position, transform.position) + UnityEngine.Random.Range(0f, 12f);
                if (settlement != null && !Forestry.MayFell(tree, settlement))
                {
                    score += 40f;
                }
                if (score < bestScore)
                {
                    bestScore = score;
                    best = tree;
                }
            }
            if (best == null || !TryClaim(best.transform.position, limit))
            {
                return null;
            }
            return best;
        }

        bool WorkAtBuilding(Settlement s, BuildingKind kind, Vector3 centre, string tool)
        {
            foreach (var building in s.Buildings)
            {
                // Only completed buildings with a plot and a known ground height count.
                if (building.Kind != kind || building.State != BuildingState.Complete || building.Plot < 0 || float.IsNaN(building.GroundY))
                {
                    continue;
                }
                var at = PlotPosition(s, building.Plot);
                var toward = new Vector3(centre.x - at.x, 0f, centre.z - at.z).normalized;
                var side = new Vector3(-toward.z, 0f, toward.x);
                // Farms have three stands and other buildings two; the seed rotates which stand is
                // tried first, and each stand holds one worker.
                int spots = kind == BuildingKind.Farm ? 3 : 2;
                for (int i = 0; i < spots; i++)
                {
                    int spot = (i + Mathf.Abs(Seed)) % spots;
                    // Farm stands lie along the side axis at -2.2, 0 and +2.2 m, the middle one
                    // 1.2 m behind the plot origin (away from the centre) and the outer ones 0.8 m
                    // toward the centre. Other buildings have stands 3.2 m toward the centre and
                    // 1.7 m to either side.
                    var stand = kind == BuildingKind.Farm
                        ? at + side * ((spot - 1) * 2.2f) + toward * (spot == 1 ? -1.2f : 0.8f)
                        : at + toward * 3.2f + side * (spot == 0 ? -1.7f : 1.7f);
                    if (!TryClaim(stand, 1))
                    {
                        continue;
                    }
                    // Farmers face a point 1 m off in a seed-given direction; others face the plot
                    // origin.
                    var target = kind == BuildingKind.Farm
                        ? stand + new Vector3(Mathf.Cos(Seed), 0f, Mathf.Sin(Seed))
                        : at;
                    // SetSpot releases the stand's claim when it fails, so the loop simply tries
                    // the next stand.
                    if (SetSpot(target, stand, tool))
                    {
                        _workedAt = building.Id;
                        return true;
                    }
                }
            }
            return false;
        }

        bool WorkAtTree(Vector3 centre)
        {
            // Clears the building link so ChooseLoad and DropOff treat tree work as working at no
            // building.
            _workedAt = 0;
            var tree = FreeTree(centre, 55f);
            if (tree == null || !SetSpot(tree.transform.position, StandBeside(tree.transform.position, centre, 1.7f), "AxeStone"))
            {
                return false;
            }
            var s = SimHost.Sim.State.GetSettlement(SettlementId);
            // Trees that may not be felled are still worked at, but never felled.
            _tree = s != null && Forestry.MayFell(tree, s) ? tree : null;
            _treeSwings = 0;
            return true;
        }

        static bool Has(Settlement s, BuildingKind kind)
        {
            // True if any building of that kind is complete.
            foreach (var building in s.Buildings)
            {
                if (building.Kind == kind && building.State == BuildingState.Complete)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The sleep flag and home point live in the ZDO, so they survive a respawn and other
        /// clients read the same values.
        /// </summary>
        bool Asleep => _view.GetZDO().GetBool(HashAsleep);
        static readonly int HashHome = "lf_home".GetStableHashCode();
        static readonly int HashAsleep = "lf_asleep".GetStableHashCode();
        /// <summary>
        /// Falls back to the current position while no home has been stored.
        /// </summary>
        Vector3 Home => _view.GetZDO().GetVec3(HashHome, transform.position);
        void RememberHome() => _view.GetZDO().Set(HashHome, transform.position);

        void SetPatrol(Vector3 point, float range)
        {
            // The AI's movement is steered through the ZDO patrol point and the wander range; a
            // range of 0 keeps the member on the point.
            var zdo = _view.GetZDO();
            zdo.Set(ZDOVars.s_patrolPoint, point);
            zdo.Set(ZDOVars.s_patrol, true);
            if (_ai != null)
            {
                _ai.m_randomMoveRange = range;
            }
        }

        public string Describe()
        {
            // One debug line; the state shown is the first true one in this order, so an asleep
            // member shows only "asleep".
            var job = Asleep ? "asleep"
                : _talking ? "talking"
                : _onTower ? "on-tower"
                : _hauling ? "hauling"
                : _working ? "working"
                : _errand != null ? _errand
                : _bedtime >= 0 ? "to-bed"
                : Role == NpcRole.Trader ? "journey " + (_journeyIn ? "in " : "out ") + _journeyAt.ToString("0")
                : "idle";
            bool alerted = _ai != null && (_ai.IsAlerted() || _ai.GetTargetCreature() != null);
            return DisplayName + " [" + Role + (Role == NpcRole.Villager ? "/" + Job : "") + "] " + job
                + (_cargo != null ? " carrying" : "")
                + (alerted ? " ALERT" + (_ai.GetTargetCreature() != null ? "(" + Utils.GetPrefabName(_ai.GetTargetCreature().gameObject) + " " + Utils.DistanceXZ(_ai.GetTargetCreature().transform.position, transform.position).ToString("0") + "m)" : "") : "")
                + (Player.m_localPlayer != null && Grudges.AngryAt(this, Player.m_localPlayer) ? " ANGRY" : "")
                + " toSpot " + (_working ? Utils.DistanceXZ(transform.position, _workSpot).ToString("0.0") : "-")
                + " tool " + (_tool != null && _tool.m_dropPrefab != null ? _tool.m_dropPrefab.name : "-")
                + " hp " + _humanoid.GetHealth().ToString("0")
                + " y " + transform.position.y.ToString("0.0");
        }

        /// <summary>How many places are claimed for work.</summary>
        public static int ClaimCount => Claims.Count;
        /// <summary>
        /// The largest number of holders on any single place.
        /// </summary>
        public static int MaxClaim
        {
            get
            {
                int most = 0;
                foreach (var count in Claims.Values)
                {
                    most = Mathf.Max(most, count);
                }
                return most;
            }
        }
        /// <summary>
        /// Empties the counts without telling members; their later releases find no entry and
        /// change nothing.
        /// </summary>
        public static void ResetClaims() => Claims.Clear();

        /// <summary>Keeps a band member walking with its band, and removes it once the band is done
        /// or far away and nobody is watching.</summary>
        void MarchWithBand(Player player)
        {
            // The band's position stands in for the member's own when measuring the 180 m drift.
            var band = SquadPresence.Find(SquadId);
            Vector3 dest = transform.position;
            bool arrived = false;
            var bandAt = band != null
                ? new Vector3(band.Pos.X, transform.position.y, band.Pos.Z)
                : transform.position;
            bool disbanded = band == null || band.State == SquadState.Done
                || !SquadPresence.Destination(band, out dest, out arrived);
            // Removed when the band is done or more than 180 m away and nobody is within 55 m, or
            // whenever there is no local player or the player is beyond the band's keep distance.
            if (((disbanded || Utils.DistanceXZ(transform.position, bandAt) > 180f) && !Watched(55f))
                || player == null || Utils.DistanceXZ(player.transform.position, transform.position) > SquadPresence.KeepDistance)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            else if (disbanded)
            {
                // A band without a destination stands still.
                SetPatrol(transform.position, 6f);
            }
            else
            {
                dest.y = transform.position.y;
                Vector3 leg = dest - transform.position;
                // Within 20 m of the destination, or once arrived, the member wanders up to 12 m
                // around it; farther away it steps a point 25 m ahead with a 2 m range, so it
                // keeps walking toward it.
                if (arrived || leg.magnitude < 20f)
                {
                    SetPatrol(dest, 12f);                 // arrived: stay close to the destination
                }
                else
                {
                    SetPatrol(transform.position + leg.normalized * 25f, 2f); // stride on toward it
                }
            }
        }

        /// <summary>Complains when struck.</summary>
        public void Protest()
        {
            // At most one complaint every 2.5 s; the text variant follows the seed plus the whole
            // seconds of game time.
            if (Time.time - _lastProtest < 2.5f || Chat.instance == null)
            {
                return;
            }
            _lastProtest = Time.time;
            Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 15f, 3.5f, "", Texts.Vary("bark_hit", Seed + (int)Time.time), false);
        }

        /// <summary>Calls every member in range that counts the enemy as an enemy to fight it.</summary>
        public void Alarm(Character enemy)
        {
            // Calls owned, living members that count the enemy as an enemy. Those of the same
            // faction answer within the pursuit range and others within the help range, measured
            // from this member. An existing target is not replaced.
            if (enemy == null)
            {
                return;
            }
            foreach (var other in All)
            {
                if (other._ai == null || other._view == null || !other._view.IsValid() || !other._view.IsOwner()
                    || other.Humanoid == null || other.Humanoid.IsDead() || !BaseAI.IsEnemy(other.Humanoid, enemy))
                {
                    continue;
                }
                float range = other.FactionId == FactionId ? ModConfig.PursuitRange.Value : ModConfig.HelpRange.Value;
                if (Vector3.Distance(other.transform.position, transform.position) > range)
                {
                    continue;
                }
                other._ai.Alert();
                if (other._ai.GetTargetCreature() == null)
                {
                    Traverse.Create(other._ai).Field("m_targetCreature").SetValue(enemy);
                }
            }
            if (Chat.instance != null)
            {
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, 4f, "", Texts.Vary("bark_to_arms", Seed), false);
            }
        }
        /// <summary>
        /// Far below zero so the first protest is never blocked.
        /// </summary>
        private float _lastProtest = -99f;

        /// <summary>Which place the bed search last chose, for the placement audit.</summary>
        private string _sleepsIn = "";

        /// <summary>The prefabs used as bedding, by prefab hash.</summary>
        static readonly int WoodBed = "bed".GetStableHashCode();
        /// <summary>
        /// Compared with the ZDO prefab hashes in BedsOf.
        /// </summary>
        static readonly int StrawBed = "goblin_bed".GetStableHashCode();
        static readonly int StrawPile = "goblin_strawpile".GetStableHashCode();

        public string BarkKey()
        {
            // The first match wins, so role barks beat tower, haul and errand barks, and those
            // beat the work barks.
            if (Role == NpcRole.Trader) return "bark_trader";
            if (Role == NpcRole.Escort) return "bark_escort";
            if (Role == NpcRole.Mercenary) return "bark_merc";
            if (Role == NpcRole.Chief) return "bark_chief";
            if (_onTower) return "bark_tower";
            if (Role == NpcRole.Guard) return "bark_guard";
            if (_hauling) return "bark_haul";
            if (_errand == "visiting") return "bark_visit";
            if (_errand != null) return "bark_road";
            if (_working)
            {
                if (_tool != null && _tool.m_dropPrefab != null && _tool.m_dropPrefab.name == "Hammer") return "bark_build";
                if (_tool != null && _tool.m_dropPrefab != null && _tool.m_dropPrefab.name == "AxeStone") return "bark_wood";
                return Job == Job.Stonecutter ? "bark_stone" : "bark_farm";
            }
            return "bark_idle";
        }

        /// <summary>The world position of a plot's origin, on the ground plane.</summary>
        static Vector3 PlotPosition(Settlement s, int plot)
        {
            // The height is 0; callers supply the ground height.
            Vec2 local;
            float facing;
            Defs.PlotTransform(s, plot, out local, out facing);
            return new Vector3(s.Pos.X + local.X, 0f, s.Pos.Z + local.Z);
        }

        static Vector3 StandBeside(Vector3 target, Vector3 from, float distance)
        {
            // Returns the point at the given distance from target toward from; when the two
            // coincide the direction is zero and target itself is returned.
            var away = from - target;
            away.y = 0f;
            return target + away.normalized * distance;
        }

        bool SetSpot(Vector3 target, Vector3 stand, string toolName)
        {
            // Skip unloaded ground and spots at or below the water line.
            if (!ZoneSystem.instance.IsZoneLoaded(stand) ||
                !ZoneSystem.instance.GetGroundHeight(stand, out float y) ||
                y < 30.3f)
            {
                ReleaseClaim();
                return false;
            }
            stand.y = y;
            _workSpot = stand;
            // The swing target is lifted 1 m above the stand's ground height.
            _workTarget = new Vector3(target.x, y + 1.0f, target.z);
            // _tool may end up null, in which case Swing only turns and stops.
            _tool = FindOrGiveTool(toolName);
            return true;
        }

        ItemDrop.ItemData FindOrGiveTool(string prefabName)
        {
            var inventory = _humanoid.GetInventory();
            // Reuses a carried tool of that prefab, otherwise adds one. Returns null if the prefab
            // is missing or the inventory refuses it.
            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName)
                {
                    return item;
                }
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null || !inventory.AddItem(prefab, 1))
            {
                return null;
            }
            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>Faces the work and plays the tool's attack animation.</summary>
        void Swing()
        {
            // Faces the work and stops, even when no swing follows.
            var toward = _workTarget - transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f)
            {
                TurnTo(toward);
            }
            _ai.StopMoving();
            // Skips while an attack animation is still playing, and when the tool cannot be
            // equipped.
            if (_tool == null || _humanoid.InAttack())
            {
                return;
            }
            if (_humanoid.GetCurrentWeapon() != _tool && !_humanoid.EquipItem(_tool, false))
            {
                return;
            }
            var attack = _tool.m_shared.m_attack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                return;
            }
            var animation = GetComponent<ZSyncAnimation>();
            if (animation != null)
            {
                // Only the animation trigger is sent, so no attack is started and nothing is hit.
                // Chained attacks use the first chain step's trigger, ending in "0".
                animation.SetTrigger(attack.m_attackChainLevels > 1 ? attack.m_attackAnimation + "0" : attack.m_attackAnimation);
            }
        }

        static bool IsHousing(BuildingKind kind)
        {
            return kind == BuildingKind.Hut || kind == BuildingKind.House ||
                kind == BuildingKind.Longhouse || kind == BuildingKind.GreatHall;
        }

        /// <summary>Where to rest: a home with room, a bed in it or a spot on its floor.</summary>
        bool FindBed(Settlement s, out Vector3 inside, out Vector3 door)
        {
            // The same search without the lying pose.
            return FindBed(s, out inside, out door, out _, out _);
        }

        bool FindBed(Settlement s, out Vector3 inside, out Vector3 door, out Vector3 lie, out Quaternion facing)
        {
            // On failure every out value is zero or identity and nothing else is changed.
            inside = door = lie = Vector3.zero;
            facing = Quaternion.identity;
            var homes = new List<Building>();
            foreach (var building in s.Buildings)
            {
                // Only completed homes with a plot, a known ground height and at least one spawned
                // piece count.
                if (IsHousing(building.Kind) && building.State == BuildingState.Complete &&
                    building.Plot >= 0 && !float.IsNaN(building.GroundY) && building.SpawnedPieces > 0)
                {
                    homes.Add(building);
                }
            }
            if (homes.Count == 0)
            {
                return false;
            }

            // The great hall, else the home with the most room, is where the chief sleeps.
            var biggest = homes[0];
            // A great hall always wins; otherwise the home with the most housing. Ties keep the
            // earlier one in the list.
            foreach (var home in homes)
            {
                if (biggest.Kind != BuildingKind.GreatHall &&
                    (home.Kind == BuildingKind.GreatHall || Defs.Buildings[home.Kind].Housing > Defs.Buildings[biggest.Kind].Housing))
                {
                    biggest = home;
                }
            }
            var bedHome = biggest;
            int rank = 0;
            // Workers are shared out over the homes in order of their seed; the chief's place in the
            // biggest home is kept free. Whoever does not fit is put on a floor spot.
            if (Role != NpcRole.Chief)
            {
                // Workers of this settlement are sorted by seed, so every member computes the same
                // order.
                var own = new List<FactionMember>();
                foreach (var other in All)
                {
                    if (other.SettlementId == SettlementId && other.Role == NpcRole.Villager)
                    {
                        own.Add(other);
                    }
                }
                own.Sort(delegate(FactionMember a, FactionMember b) { return a.Seed.CompareTo(b.Seed); });
                int index = Mathf.Max(0, own.IndexOf(this));
                bedHome = null;
                foreach (var home in homes)
                {
                    // Each home takes its housing in workers; the biggest takes one fewer, as rank
                    // 0 there is the chief's. Example: with a biggest home of housing 4 first and
                    // a home of housing 2 second, indices 0–2 get ranks 1–3 in the first, 3–4
                    // ranks 0–1 in the second, and index 5 overflows to homes[0] with rank 4.
                    int slots = Defs.Buildings[home.Kind].Housing - (home == biggest ? 1 : 0);
                    if (index < slots)
                    {
                        bedHome = home;
                        rank = index + (home == biggest ? 1 : 0);
                        break;
                    }
                    index -= slots;
                }
                if (bedHome == null)
                {
                    bedHome = homes[index % homes.Count];
                    rank = 4 + (index / homes.Count);
                }
            }

            // For non-negative seeds the jitter lies between -0.36 and 0.36 m.
            DoorPoints(s, bedHome, (Seed % 7 - 3) * 0.12f, out inside, out door);
            Defs.PlotTransform(s, bedHome.Plot, out Vec2 plot, out float yaw);
            var origin = new Vector3(s.Pos.X + plot.X, bedHome.GroundY, s.Pos.Z + plot.Z);
            var rotation = Quaternion.Euler(0, yaw, 0);
            var beds = BedsOf(s, bedHome, origin);
            // Two ranks share each bed: ranks 0 and 1 take the first bed, 2 and 3 the second.
            int bench = rank / 2;
            _sleepsIn = bedHome.Kind + " #" + bedHome.Id + " " + (bench < beds.Count
                ? "bed " + (bench + 1) + " of " + beds.Count
                : "floor (" + beds.Count + " beds)");
            _bedPiece = null;
            // Two to a bed first, then the floor.
            if (bench < beds.Count && BedPose(beds[bench], out lie, out facing))
            {
                // Each of the two sharing a bed lies on its own half.
                lie += beds[bench].right * ((rank % 2) - 0.5f) * BedShare;
                _bedPiece = beds[bench];    // the bed the body lies on, kept out of its collisions
                return true;
            }
            // Sleepers beyond the beds lie in rows of four 0.85 m apart, each row 0.9 m further
            // back. Example: 2 beds and rank 6 give spare 2, so along 0.425 m and across 0.6 m.
            int spare = rank - beds.Count * 2;
            float along = ((spare % 4) - 1.5f) * 0.85f;
            float across = 0.6f - (spare / 4) * 0.9f;
            var floor = origin + rotation * new Vector3(along, 0f, across);
            // Finds the floor from 2.5 m above, down at most 4 m, with triggers ignored and layer
            // 2 left out of the mask; with no hit it uses 0.3 m below the inside point.
            floor.y = Physics.Raycast(floor + Vector3.up * 2.5f, Vector3.down, out var hit, 4f, -5, QueryTriggerInteraction.Ignore)
                ? hit.point.y : inside.y - 0.3f;
            lie = floor;
            // Floor sleepers lie turned 90 degrees from the plot's facing.
            facing = rotation * Quaternion.Euler(0, 90, 0);
            return true;
        }

        /// <summary>The place that <see cref="FindBed"/> would put this worker to sleep in, for the placement audit.</summary>
        internal string SleepPlace(Settlement s)
        {
            // Stays "nowhere" when no home qualifies. The call also resets _bedPiece as FindBed
            // does.
            _sleepsIn = "nowhere";
            FindBed(s, out var inside, out var door);
            return _sleepsIn;
        }

        /// <summary>Every bed standing in a settlement's home, found once and kept for a few seconds.</summary>
        static readonly List<Transform> BedScratch = new List<Transform>();
        /// <summary>
        /// Scratch lists reused on every rebuild; the result is copied, so a cached list is never
        /// changed later.
        /// </summary>
        static readonly List<ZDO> BedZdos = new List<ZDO>();
        static readonly Dictionary<long, KeyValuePair<float, List<Transform>>> BedCache = new Dictionary<long, KeyValuePair<float, List<Transform>>>();
        static List<Transform> BedsOf(Settlement s, Building home, Vector3 origin)
        {
            // Cached per settlement and building for 5 s; an entry holding a destroyed transform
            // is rebuilt.
            long key = ((long)s.Id << 32) | (uint)home.Id;
            if (BedCache.TryGetValue(key, out var cached) && Time.time - cached.Key < 5f
                && cached.Value.TrueForAll(delegate(Transform t) { return t != null; }))
            {
                return cached.Value;
            }
            BedScratch.Clear();
            BedZdos.Clear();
            // Scans the ZDOs around the zone of the home's origin and keeps beds tagged with this
            // settlement and building that have a live instance.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(origin), SimulationDistance.OriginalDistance, BedZdos, null);
            foreach (var zdo in BedZdos)
            {
                int prefab = zdo.GetPrefab();
                if (prefab != WoodBed && prefab != StrawBed && prefab != StrawPile)
                {
                    continue;
                }
                if (zdo.GetInt(Materializer.HashSettlement, 0) != s.Id || zdo.GetInt(Materializer.HashBuilding, 0) != home.Id)
                {
                    continue;
                }
                var view = ZNetScene.instance.FindInstance(zdo);
                if (view != null && view.IsValid() && !BedScratch.Contains(view.transform))
                {
                    BedScratch.Add(view.transform);
                }
            }
            // Sorted by a fixed weighting of x and z, so every member sees the beds in the same
            // order and bench n means the same bed for all.
            BedScratch.Sort(delegate(Transform x, Transform y)
            {
                return (x.position.x * 1.37f + x.position.z).CompareTo(y.position.x * 1.37f + y.position.z);
            });
            var list = new List<Transform>(BedScratch);
            BedCache[key] = new KeyValuePair<float, List<Transform>>(Time.time, list);
            return list;
        }

        /// <summary>Where a body lies on a given bed: the bed's own spawn point, for a goblin bed the wooden
        /// bed's spawn point carried over relative to it, or failing that just above the piece.</summary>
        static bool BedPose(Transform bed, out Vector3 lie, out Quaternion facing)
        {
            // Always succeeds. Uses the bed's own spawn point; for a goblin bed without one, the
            // wooden bed's spawn point is carried over relative to the piece; otherwise the pose
            // is 0.3 m above the piece with its rotation.
            var component = bed.GetComponent<Bed>();
            var point = component != null ? component.m_spawnPoint : null;
            if (point == null)
            {
                var woodPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("bed") : null;
                var woodBed = woodPrefab != null ? woodPrefab.GetComponent<Bed>() : null;
                if (woodBed != null && woodBed.m_spawnPoint != null && Utils.GetPrefabName(bed.gameObject) == "goblin_bed")
                {
                    var offset = woodPrefab.transform.worldToLocalMatrix * woodBed.m_spawnPoint.localToWorldMatrix;
                    lie = bed.TransformPoint(offset.MultiplyPoint3x4(Vector3.zero));
                    facing = bed.rotation * offset.rotation;
                    return true;
                }
                lie = bed.position + Vector3.up * 0.3f;
                facing = bed.rotation;
                return true;
            }
            lie = point.position;
            facing = point.rotation;
            return true;
        }

        /// <summary>A spot inside a built dwelling and the spot in front of its door, from
        /// the plot origin and the kind of building.</summary>
        public static void DoorPoints(Settlement s, Building home, float jitter, out Vector3 inside, out Vector3 door)
        {
            // The origin sits on the building's ground height and is rotated by the plot's yaw.
            Defs.PlotTransform(s, home.Plot, out var at, out float yaw);
            var origin = new Vector3(s.Pos.X + at.X, home.GroundY, s.Pos.Z + at.Z);
            var rotation = Quaternion.Euler(0, yaw, 0);
            float across;
            float front;
            // Huts put the door 1 m to the left or right by the parity of building id plus
            // settlement seed; houses centre it; larger homes put it 1 m across and 3 m out.
            switch (home.Kind)
            {
                case BuildingKind.Hut:
                    across = ((home.Id + s.Seed) & 1) == 0 ? -1f : 1f;
                    front = 2f;
                    break;
                case BuildingKind.House:
                    across = 0f;
                    front = 2f;
                    break;
                default:
                    across = 1f;
                    front = 3f;
                    break;
            }
            var owner = SimHost.Sim.State.GetFaction(s.FactionId);
            var group = owner != null ? Defs.Culture(owner.CultureId).Group : "";

            // Round dwellings: the door is on the ring.
            if ((group == "fuling" || group == "greydwarf") && Blueprints.RoundRadius(home.Kind) > 0f)
            {
                across = 0f;
                front = Blueprints.RoundRadius(home.Kind);
            }

            // Inside is 1.4 m behind the door line and 0.5 m up, with jitter on both axes; the
            // door point is 1.6 m outside and 0.2 m up. Example for a house: inside (j, 0.5, 0.6 +
            // j) and door (0, 0.2, 3.6) in plot space.
            inside = origin + rotation * new Vector3(across + jitter, 0.5f, front - 1.4f + jitter);
            door = origin + rotation * new Vector3(across, 0.2f, front + 1.6f);
        }

        public static bool IsHome(BuildingKind kind) => IsHousing(kind);

        void GoToBed(Settlement s, Vector3 centre)
        {
            if (Asleep)
            {
                return;
            }
            // With no home, the member waits out the night 3.2 m from the centre at a seed-chosen
            // angle, renewed every 60 s.
            if (!FindBed(s, out var inside, out var door))
            {
                if (Time.time >= _phaseUntil)              // nowhere to lie: wait out the night near the centre
                {
                    _phaseUntil = Time.time + 60f;
                    float a = Seed % 360 * Mathf.Deg2Rad;
                    SetPatrol(centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 3.2f, 1.5f);
                }
                return;
            }
            // The first call heads for the door; the member lies down once within 2.5 m of it, or
            // after 60 s whether it got there or not.
            if (_bedtime < 0)                               // make for the door first
            {
                _bedtime = Time.time;
                SetPatrol(door, 0.8f);
            }
            if (Utils.DistanceXZ(transform.position, door) > 2.5f && Time.time - _bedtime < 60f)
            {
                return;                                     // still walking
            }

            // The pose is computed only now, and the ZDO flag is set before lying down, so
            // HoldInBed starts holding from the next frame.
            FindBed(s, out inside, out door, out var lie, out var facing);
            _bedAt = lie;
            _bedFacing = facing;
            _view.GetZDO().Set(HashAsleep, true);
            LieDown();
        }

        // Collider pairs whose collisions are switched off while this body lies in bed.
        readonly List<KeyValuePair<Collider, Collider>> _ignored = new List<KeyValuePair<Collider, Collider>>();

        /// <summary>
        /// _held marks that collisions are switched off and the body is pinned. _journeyLast,
        /// _journeyLooked and _stuck track a trader's progress between looks.
        /// </summary>
        bool _held;
        Rigidbody _body;
        Vector3 _journeyLast;
        bool _journeyLooked;
        int _stuck;

        /// <summary>The bed piece this body is lying on, if any.</summary>
        Transform _bedPiece;

        /// <summary>Holds a sleeping body on its bed, with collisions against the bed and nearby sleepers
        /// switched off, and lets go once it wakes.</summary>
        void HoldInBed()
        {
            // Runs in both FixedUpdate and LateUpdate, so neither physics nor animation can shift
            // the body off the bed. Holding needs ownership, a known pose and the ZDO sleep flag;
            // when any is missing a held body is released.
            bool sleeping = _view != null && _view.IsValid() && _view.IsOwner()
                && _bedAt != Vector3.zero && Asleep;
            var body = _body != null ? _body : (_body = GetComponent<Rigidbody>());
            if (!sleeping)
            {
                if (_held)
                {
                    LetGo(body);
                }
                return;
            }
            // Collisions are switched off once, when holding starts: against every collider of the
            // bed piece and against sleepers already within 1.5 m. A sleeper that lies down later
            // switches off the pair from its own side.
            if (!_held)
            {
                _held = true;
                var mine = GetComponent<CapsuleCollider>();
                if (mine != null)
                {
                    if (_bedPiece != null)
                    {
                        foreach (var piece in _bedPiece.GetComponentsInChildren<Collider>())
                        {
                            Ignore(mine, piece);
                        }
                    }
                    foreach (var other in All)
                    {
                        if (other != this && other.IsAsleep && Vector3.Distance(other.transform.position, _bedAt) <= 1.5f)
                        {
                            var remote = other.GetComponent<CapsuleCollider>();
                            if (remote != null)
                            {
                                Ignore(mine, remote);
                            }
                        }
                    }

                }
            }
            // Every frame the body is put back on the pose with gravity off and velocities zeroed.
            transform.position = _bedAt;
            transform.rotation = _bedFacing;
            if (body != null)
            {
                body.useGravity = false;
                body.position = _bedAt;
                body.rotation = _bedFacing;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        void Ignore(Collider a, Collider b)
        {
            // Skips null and identical colliders; every pair switched off is recorded so LetGo can
            // undo it.
            if (a == null || b == null || a == b)
            {
                return;
            }
            Physics.IgnoreCollision(a, b, true);
            _ignored.Add(new KeyValuePair<Collider, Collider>(a, b));
        }

        void LetGo(Rigidbody body)
        {
            // Restores gravity and every recorded collision pair, skipping colliders that were
            // destroyed meanwhile.
            _held = false;
            if (body != null)
            {
                body.useGravity = true;
            }
            foreach (var pair in _ignored)
            {
                if (pair.Key != null && pair.Value != null)
                {
                    Physics.IgnoreCollision(pair.Key, pair.Value, false);
                }
            }
            _ignored.Clear();
        }

        void FixedUpdate()
        {
            HoldInBed();
        }

        void LateUpdate()
        {
            HoldInBed();
        }

        void LieDown()
        {
            // Without a pose nothing happens, so a member whose bed search failed stays standing.
            if (_bedAt == Vector3.zero)
            {
                return;
            }
            // Teleports onto the pose and pins the patrol point there with no wander.
            Relocate(_bedAt);
            transform.rotation = _bedFacing;
            SetPatrol(_bedAt, 0f);

            // attach_bed plays the lying pose.
            if (_anim == null)
            {
                _anim = GetComponent<ZSyncAnimation>();
            }
            if (_anim != null)
            {
                _anim.SetBool("attach_bed", true);
            }
            _humanoid.HideHandItems(false, false);
        }

        ZSyncAnimation _anim;

        void GetUp()
        {
            if (_anim == null)
            {
                _anim = GetComponent<ZSyncAnimation>();
            }
            if (_anim != null)
            {
                _anim.SetBool("attach_bed", false);
            }
            // ShowHandItems is reached through Traverse because it is not public.
            Traverse.Create(_humanoid).Method("ShowHandItems", new object[] { false, false }).GetValue();
        }

        void WakeUp(Settlement s)
        {
            // Clearing the ZDO flag first makes HoldInBed let go before the body is moved.
            _view.GetZDO().Set(HashAsleep, false);
            GetUp();
            _bedAt = Vector3.zero;
            // Stands the member at the door of the home FindBed picks, then lets it wander near
            // home.
            if (FindBed(s, out _, out var door))
            {
                Relocate(door);
            }
            SetPatrol(Home, 6f);
        }

        /// <summary>
        /// Safe to call on any client, owner or not.
        /// </summary>
        public bool IsAsleep => _view != null && _view.IsValid() && Asleep;

        /// <summary>Wakes this one up, stands it at the door and puts it back on its ordinary schedule.</summary>
        public void Rouse()
        {
            // Only the owner wakes a sleeper; the phase and bedtime are reset so the routine picks
            // its next step at once.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || !Asleep)
            {
                return;
            }
            var s = SimHost.Sim.State.GetSettlement(SettlementId);
            if (s != null)
            {
                WakeUp(s);
            }
            _phaseUntil = 0f;
            _bedtime = -1f;
        }

        /// <summary>Moves this body through a portal to a spot around the destination, taking ownership first.</summary>
        public void FollowThroughPortal(Vector3 to, int index)
        {
            // Takes ownership first and gives up if it is not granted.
            if (_view == null || !_view.IsValid())
            {
                return;
            }
            if (!_view.IsOwner())
            {
                _view.ClaimOwnership();
            }
            if (!_view.IsOwner())
            {
                return;
            }
            // Followers stand on a 2.5 m circle, 2.1 radians apart by index: index 0 is along +x,
            // index 1 at about (-1.26, 0, 2.16), all 0.3 m above the destination.
            float angle = index * 2.1f;
            var spot = to + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 2.5f + Vector3.up * 0.3f;
            Relocate(spot);
            // The ZDO position is set too, so the new position is what the network sees.
            _view.GetZDO().SetPosition(spot);
        }

        void Relocate(Vector3 position)
        {
            // Needs the MonsterAI; stops movement and sets the transform and rigidbody together,
            // with velocity zeroed.
            _ai.StopMoving();
            transform.position = position;
            var body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = position;
                body.linearVelocity = Vector3.zero;
            }
        }

        bool RunErrand(Settlement s, Vector3 centre)
        {
            // A roll of 0–3 visits a building (40%), 4–5 walks the road (20%), and 6–9 runs no
            // errand (40%), so the caller rests at home.
            int roll = UnityEngine.Random.Range(0, 10);
            if (roll < 4) // visit a building in the village
            {
                var places = new List<Building>();
                foreach (var building in s.Buildings)
                {
                    if (building.State == BuildingState.Complete && building.Plot >= 0 && !float.IsNaN(building.GroundY)
                        && building.Kind != BuildingKind.Farm)
                    {
                        places.Add(building);
                    }
                }
                if (places.Count == 0)
                {
                    return false;
                }
                var place = places[UnityEngine.Random.Range(0, places.Count)];
                var at = PlotPosition(s, place.Plot);
                // Stands just outside the building's radius plus 1.2 m on the centre side, for
                // 35–55 s.
                var spot = StandBeside(at, centre, Blueprints.Radius(place.Kind) + 1.2f);
                spot.y = transform.position.y;
                _errand = "visiting";
                _phaseUntil = Time.time + UnityEngine.Random.Range(35f, 55f);
                _errandAt = spot;
                SetPatrol(spot, 1.5f);
                Roads.WornTrail(s.Id, new Vector3(Home.x, 0, Home.z), new Vector3(spot.x, 0, spot.z));
                return true;
            }
            if (roll < 6) // a walk along the road
            {
                // A point 50–85 m along the road, refused if its zone is unloaded or its ground is
                // below 30.3; the walk lasts 70–100 s.
                var spot = Roads.Along(s, UnityEngine.Random.Range(50f, 85f));
                if (!ZoneSystem.instance.IsZoneLoaded(spot) ||
                    !ZoneSystem.instance.GetGroundHeight(spot, out float y) ||
                    y < 30.3f)
                {
                    return false;
                }
                _errand = "on-the-road";
                _phaseUntil = Time.time + UnityEngine.Random.Range(70f, 100f);
                _errandAt = spot;
                SetPatrol(spot, 2f);
                return true;
            }
            return false;
        }

        /// <summary>Sets where along the road a trader starts and whether it is arriving or leaving.</summary>
        public void StartJourney(float at, bool arriving)
        {
            // Kept in the ZDO so a respawned trader resumes the same leg and direction.
            _journeyAt = at;
            _journeyIn = arriving;
            var zdo = _view.GetZDO();
            zdo.Set(HashJourneyAt, at);
            zdo.Set(HashJourneyIn, arriving);
        }

        void AtThePost(Settlement s)
        {
            // The post is rechecked at most every 20 s, and not while talking.
            if (_talking || Time.time < _phaseUntil)
            {
                return;
            }
            _phaseUntil = Time.time + 20f;
            if (!EnvoyPost.PostOf(s, out var spot, out float yaw))
            {
                return;
            }
            // An envoy more than 25 m from its post is teleported there, lifted 0.3 m over the
            // ground, when nobody is within 40 m.
            if (Utils.DistanceXZ(transform.position, spot) > 25f && !Watched(40f))
            {
                if (ZoneSystem.instance.GetGroundHeight(spot, out float y))
                {
                    spot.y = y + 0.3f;
                }
                Relocate(spot);
            }
            SetPatrol(spot, 0.8f);
            // Faces the post's yaw once within 1.5 m.
            if (Utils.DistanceXZ(transform.position, spot) < 1.5f)
            {
                TurnTo(Quaternion.Euler(0, yaw, 0) * Vector3.forward);
            }
        }

        void OnTheMove(Settlement s)
        {
            var player = Player.m_localPlayer;
            if (Role == NpcRole.Squad)
            {
                MarchWithBand(player);
            }
            else if (Role == NpcRole.Mercenary)
            {
                // The first local player to see an unhired mercenary becomes its employer.
                if (EmployerId == 0 && Player.m_localPlayer != null)
                {
                    SetEmployer(Player.m_localPlayer);
                }
                // Follows the employer; with no employer present the follow target is cleared and
                // the mercenary waits.
                player = Employer();
                if (player == null)
                {
                    if (_ai.GetFollowTarget() != null)
                    {
                        _ai.SetFollowTarget(null);
                    }
                    return;
                }
                if (_ai.GetFollowTarget() != player.gameObject)
                {
                    _ai.SetFollowTarget(player.gameObject);
                }
                // An employer more than 45 m away, and not teleporting, finds the mercenary placed
                // 2.5 m behind them.
                if (!player.IsTeleporting() && Vector3.Distance(player.transform.position, transform.position) > 45f)
                {
                    var beside = player.transform.position - player.transform.forward * 2.5f;
                    if (ZoneSystem.instance.GetGroundHeight(beside, out float y))
                    {
                        beside.y = y + 0.3f;
                    }
                    Relocate(beside);
                }
            }
            else if (Role == NpcRole.Escort)
            {
                // Each escort follows the nearest trader of its settlement within 60 m.
                var trader = (FactionMember)null;
                float best = 60f;
                foreach (var other in All)
                {
                    if (other.Role == NpcRole.Trader && other.SettlementId == SettlementId)
                    {
                        float d = Vector3.Distance(other.transform.position, transform.position);
                        if (d < best)
                        {
                            best = d;
                            trader = other;
                        }
                    }
                }
                if (trader != null && _ai.GetFollowTarget() != trader.gameObject)
                {
                    _ai.SetFollowTarget(trader.gameObject);
                }
                // An escort more than 30 m behind its trader is moved 3 m behind it when no player
                // is within 45 m.
                if (trader != null && best > 30f && !Watched(45f))
                {
                    Relocate(trader.transform.position - trader.transform.forward * 3f + Vector3.up * 0.3f);
                }
                // With no trader and nothing to follow, the escort expires at once.
                if (trader == null && _ai.GetFollowTarget() == null)
                {
                    Expire(0);                                  // the caravan is gone; don't walk on forever
                }
            }
            else
            {
                // Traders always show a load on the back.
                if (_cargo == null)
                {
                    PickUpCargo();
                }
                // Restores the road position from the ZDO, defaulting to 12 m.
                if (_journeyAt <= 0)
                {
                    var zdo = _view.GetZDO();
                    _journeyAt = zdo.GetFloat(HashJourneyAt, 12);
                    _journeyIn = zdo.GetBool(HashJourneyIn);
                }
                // A trader does not advance while fighting or talking.
                if (_ai.IsAlerted() || _ai.GetTargetCreature() != null || _talking)
                {
                    return;
                }
                var ahead = Roads.Along(s, _journeyAt);
                // Progress is reviewed every 25 s, every 10 s while stuck, or as soon as the
                // trader is within 5 m of its road point. Moving less than 2 m since the last look
                // counts as stuck.
                if (Time.time >= _journeyNext || Utils.DistanceXZ(transform.position, ahead) < 5f)
                {
                    bool arrived = Utils.DistanceXZ(transform.position, ahead) < 5f;
                    // A trader that has not moved since the last look is held up.
                    if (!arrived && _journeyLooked)
                    {
                        _stuck = Utils.DistanceXZ(transform.position, _journeyLast) < 2 ? _stuck + 1 : 0;
                    }
                    _journeyLooked = true;
                    _journeyLast = transform.position;
                    _journeyNext = Time.time + (_stuck > 0 ? 10f : 25f);
                    if (arrived || _stuck > 0)
                    {
                        // Reaching the point, or being stuck, moves the target 14 m along the
                        // road: inward when arriving, outward when leaving. Example: a leaving
                        // trader starting at 12 m reaches 194 m after 13 steps.
                        _journeyAt += _journeyIn ? -14f : 14f;
                    }
                    // Stuck three reviews in a row with no player within 45 m, the trader is moved
                    // to the next road point.
                    if (_stuck >= 3 && !Watched(45f))
                    {
                        var beyond = Roads.Along(s, _journeyAt);
                        if (ZoneSystem.instance.GetGroundHeight(beyond, out float y))
                        {
                            beyond.y = y + 0.3f;
                        }
                        Relocate(beyond);
                        Plugin.Log.LogInfo(s.Name + ": a caravan held up on its road at " + _journeyLast.ToString("0") + " goes on from " + beyond.ToString("0"));
                        _stuck = 0;
                    }
                    // Arrivals finish at 10 m or less along the road and departures at 190 m or
                    // more; a departing trader within 60 m of a player keeps going up to 600 m.
                    bool done = _journeyIn ? _journeyAt <= 10f : _journeyAt >= 190f;
                    // A leaving trader still in sight of a player walks on.
                    if (done && !_journeyIn && _journeyAt < 600f && Watched(60f))
                    {
                        done = false;
                    }
                    // The journey also ends when there is no local player or it is more than 140 m
                    // away.
                    bool gone = player == null || Vector3.Distance(player.transform.position, transform.position) > 140f;
                    if (done || gone)
                    {
                        foreach (var other in All)
                        {
                            if (other.Role == NpcRole.Escort && other.SettlementId == SettlementId)
                            {
                                // Escorts of this settlement expire with the trader, 12 s later
                                // for an arrival and at once for a departure.
                                other.Expire(_journeyIn ? 12 : 0);
                            }
                        }
                        Expire(_journeyIn ? 12 : 0);
                        SetPatrol(new Vector3(s.Pos.X, transform.position.y, s.Pos.Z), 3f);
                        return;
                    }
                    // The new road position is stored before walking on, so a respawn resumes from
                    // it.
                    _view.GetZDO().Set(HashJourneyAt, _journeyAt);
                    SetPatrol(Roads.Along(s, _journeyAt), 1f);
                }
            }
        }

        bool FindTower(Settlement s, out Vector3 deck, out Vector3 foot)
        {
            // Uses the first completed watchtower with spawned pieces. The deck point is 4.6 m up
            // and 0.4 m back from its origin; the foot is 6.5 m in front.
            deck = foot = Vector3.zero;
            foreach (var building in s.Buildings)
            {
                if (building.Kind != BuildingKind.Watchtower || building.State != BuildingState.Complete ||
                    building.Plot < 0 || float.IsNaN(building.GroundY) || building.SpawnedPieces == 0)
                {
                    continue;
                }
                Defs.PlotTransform(s, building.Plot, out var at, out float faces);
                var origin = new Vector3(s.Pos.X + at.X, building.GroundY, s.Pos.Z + at.Z);
                var rotation = Quaternion.Euler(0, faces, 0);
                deck = origin + rotation * new Vector3(0, 4.6f, -0.4f);
                foot = origin + rotation * new Vector3(0, 0.3f, 6.5f);
                return true;
            }
            return false;
        }

        void LeaveTower(Settlement s)
        {
            // Returns the lookout to the foot and frees the deck claim.
            if (FindTower(s, out _, out var foot))
            {
                Relocate(foot);
            }
            _onTower = false;
            ReleaseClaim();
        }

        /// <summary>Holds the top deck while it is being kept; false if nothing should be kept up there.</summary>
        bool KeepTower(Settlement s)
        {
            // With tower guards disabled or no tower, nobody stands on the deck.
            if (!ModConfig.TowerGuards.Value || !FindTower(s, out var deck, out var foot))
            {
                _onTower = false;
                return false;
            }
            if (_onTower)
            {
                // A lookout more than 3 m off the deck or 1.8 m below it counts as off the tower;
                // otherwise it turns to a random direction every 12–25 s.
                if (Utils.DistanceXZ(transform.position, deck) > 3f || transform.position.y < deck.y - 1.8f)
                {
                    _onTower = false;
                    ReleaseClaim();
                    return false;
                }
                if (Time.time >= _phaseUntil)
                {
                    _phaseUntil = Time.time + UnityEngine.Random.Range(12f, 25f);
                    TurnTo(Quaternion.Euler(0, UnityEngine.Random.Range(0, 360f), 0) * Vector3.forward);
                }
                return true;
            }
            // At least two guards of this settlement, this one included, are needed before one
            // goes up.
            int guards = 0;
            foreach (var other in All)
            {
                if (other.Role == NpcRole.Guard && other.SettlementId == SettlementId)
                {
                    guards++;
                }
            }
            if (guards < 2)                                    // don't strip the gate down to put one man up here
            {
                return false;
            }
            var key = ClaimKey(deck);
            // The deck holds one lookout. A guard refused the deck while standing on it is put
            // down at the foot.
            if (!_hasClaim || _claim != key)
            {
                if (!TryClaim(deck, 1))                    // another lookout has it; keep to the ground
                {
                    if (Utils.DistanceXZ(transform.position, deck) < 3.5f &&
                        transform.position.y > deck.y - 1.8f)
                    {
                        Relocate(foot);
                    }
                    return false;
                }
                _towerSince = Time.time;
                SetPatrol(foot, 1f);
            }
            // Walk to the foot first, giving up on the walk after a while.
            if (Utils.DistanceXZ(transform.position, foot) > 2.5f && Time.time - _towerSince < 45f)
            {
                return true;
            }
            Relocate(deck);
            SetPatrol(deck, 0.3f);
            _onTower = true;
            // Leaving the tower later starts the rounds afresh from a seed-chosen leg.
            _patrolLeg = -1;
            return true;
        }

        void DayWatch(Settlement s, Vector3 centre)
        {
            // Half the guards stay home by day.
            if ((Mathf.Abs(Seed) / 5) % 2 == 1)
            {
                if (_patrolLeg != -1)
                {
                    _patrolLeg = -1;
                    SetPatrol(Home, 10f);
                }
                return;
            }
            // Within a leg the guard stands still near its point until the leg's time runs out.
            if (_patrolLeg >= 0 && Time.time < _phaseUntil)
            {
                if (_ai.m_randomMoveRange > 0.5f && Utils.DistanceXZ(transform.position, _legAt) < 3.5f)
                {
                    SetPatrol(_legAt, 0.35f);
                }
                return;
            }
            // The others walk a round of five points on the outer ring, and one leg out along the road.
            float radius = Defs.RingRadius[Defs.RingsByTier[(int)s.Tier] - 1] + 4f;
            // Legs 0–4 sit 72 degrees apart, offset by Seed % 40 degrees, 45 s each. Leg 5 leads
            // 30 m past the ring along the road for 70 s, or, with no road, falls on the same
            // angle as leg 0.
            _patrolLeg = _patrolLeg < 0 ? (Mathf.Abs(Seed) % 6) : (_patrolLeg + 1) % 6;
            _phaseUntil = Time.time + 45f;
            if (_patrolLeg == 5 && Roads.HasRoad(s))
            {
                _legAt = Roads.Along(s, radius + 30f);
                _phaseUntil = Time.time + 70f;
            }
            else
            {
                float a = (_patrolLeg * 72f + (Seed % 40)) * Mathf.Deg2Rad;
                _legAt = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            }
            SetPatrol(_legAt, 3f);
        }

        void GuardDuty(Settlement s, Vector3 centre, bool night)
        {
            // Tower duty comes before any rounds.
            if (KeepTower(s))
            {
                return;
            }
            if (!night)
            {
                DayWatch(s, centre);
                return;
            }

            // By night the guards walk eight points around the outer ring.
            float patrolRadius = Defs.RingRadius[Defs.RingsByTier[(int)s.Tier] - 1] + 7f;
            if (_patrolLeg < 0 || Time.time >= _phaseUntil)
            {
                _patrolLeg = _patrolLeg < 0
                    ? (Mathf.Abs(Seed) % 8)
                    : (_patrolLeg + 1) % 8;
                _phaseUntil = Time.time + 35f;
                float a = _patrolLeg * Mathf.PI / 4f;
                _legAt = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * patrolRadius;
                SetPatrol(_legAt, 3f);
            }
            else if (_ai.m_randomMoveRange > 0.5f && Utils.DistanceXZ(transform.position, _legAt) < 3.5f)
            {
                // Reached this post: stand here until the next leg.
                SetPatrol(_legAt, 0.35f);
            }
            // Challenges need a local player, 4 s since the last one, and the night watch option
            // on; players beyond 45 m are ignored.
            if (Player.m_localPlayer == null || Time.time < _nextBark || !ModConfig.NightWatchOn.Value)
            {
                return;
            }
            // The night watch challenges a player who comes near.
            var faction = SimHost.Sim.State.GetFaction(FactionId);
            if (faction == null)
            {
                return;
            }
            if (Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > 45f)
            {
                return;                                     // out of earshot is not a challenge
            }
            // NightWatch returns the text key to say, or null when there is nothing to say to this
            // player.
            string key = NightWatch.Challenge(s, faction, Player.m_localPlayer,
                Utils.DistanceXZ(Player.m_localPlayer.transform.position, centre));
            if (key == null)
            {
                return;
            }
            _nextBark = Time.time + 4f;
            Plugin.Log.LogInfo("[night watch] " + s.Name + ": " + DisplayName + " -> " + key);
            if (key == "night_halt")
            {
                _phaseUntil = Time.time + 20f;
                // On a halt the guard walks to a point 3 m from the player on the guard's side and
                // holds it for 20 s.
                _legAt = StandBeside(Player.m_localPlayer.transform.position, transform.position, 3f);
                SetPatrol(_legAt, 1.5f);
            }
            if (Chat.instance != null)
            {
                // Long range: shouted, not spoken.
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 30f, 6f, "", Texts.Get(key), false);
            }
            if (key == "night_attack" && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Texts.Get("night_alarm", Texts.Name(s.Name)), 0, null, false, true);
            }
            if (key == "night_halt" && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("night_halt"), 0, null, false, true);
            }
        }

        /// <summary>
        /// While talking, the member follows the player it is talking to.
        /// </summary>
        public void SetTalking(Player player)
        {
            // ThinkRoutine, AtThePost and the trader's journey all pause while _talking is set; a
            // null player ends the talk.
            _talking = player != null;
            if (_ai != null)
            {
                _ai.SetFollowTarget(player != null ? player.gameObject : null);
            }
        }

        public string HoverText()
        {
            // Hostile members offer no talk prompt.
            if (Role != NpcRole.Envoy && Player.m_localPlayer != null && IsHostileTo(Player.m_localPlayer))
            {
                return "";
            }
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + Texts.Get("ui_talk"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing; only players can talk.
            if (hold || !SimHost.Active)
            {
                return false;
            }
            if (!(user is Player player))
            {
                return false;
            }
            // A hostile member answers with the war greeting and the interaction still counts as
            // handled.
            if (Role != NpcRole.Envoy && IsHostileTo(player))
            {
                if (Chat.instance != null)
                {
                    Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 15f, 5f, "", Texts.Get("greet_War"), false);
                }
                return true;
            }
            DiplomacyUI.Open(this, player);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items cannot be used on faction members.
            return false;
        }
    }
}
