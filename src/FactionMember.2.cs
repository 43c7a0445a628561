/*
 * Runs one settlement member on top of the game's Humanoid and MonsterAI. Its identity comes from
 * the object's ZDO, and Apply rolls name, looks, gear and health once from a generator seeded by
 * Seed. After that, Update runs once a second and only on the owning client, driving a routine of
 * work, hauling, errands, sleep, guard rounds, tower watch or road trips, mostly by rewriting the
 * AI's patrol point and wander range through SetPatrol. A static registry maps each Humanoid to
 * its member for Of, All, escorts and guard counts, and a static table counts how many members on
 * this client hold each rounded work spot, tree or tower deck. Apply needs a nonzero FactionId,
 * ownership and an active simulation, and Update keeps retrying it until they hold; phase timers
 * and work state live in fields, while home, sleep, journey progress, expiry and the first-setup
 * flag are written to the ZDO.
 */
using System;
using System.Collections.Generic;
using LivingFactions.Core;
using UnityEngine;
using Random = System.Random;

namespace LivingFactions
{
    /// <summary>
    /// A simulated villager. The server sets its identity and kind; each client binds its own
    /// visuals and AI, so everyone who can see them agrees on what their faction believes about
    /// the player.
    /// </summary>
    internal class FactionMember : MonoBehaviour, Interactable
    {
        /// <summary>
        /// Each name is hashed once, when the type loads, into the int key used for the ZDO reads
        /// and writes in this class.
        /// </summary>
        public static readonly int HashFaction = "lf_fid".GetStableHashCode();
        public static readonly int HashRole = "lf_role".GetStableHashCode();
        private static readonly int HashSeed = "lf_seed".GetStableHashCode();
        private static readonly int HashInit = "lf_init".GetStableHashCode();
        /// <summary>
        /// Expiry as whole server seconds in a long; Update removes a temporary role once the
        /// server clock passes it, and Apply treats 0 as not set yet for raiders.
        /// </summary>
        private static readonly int HashUntil = "lf_until".GetStableHashCode();
        /// <summary>
        /// Starts at -999 so the 40-second calm-down test in Update passes until a hit is recorded
        /// here.
        /// </summary>
        public float LastHurt = -999f;
        /// <summary>
        /// A raider's lifetime in server seconds, stored once by Apply: four minutes.
        /// </summary>
        private const double RaidSeconds = 240;
        /// <summary>
        /// Customization item names shared by all members and loaded on first use by LoadHairLists;
        /// null means not loaded yet.
        /// </summary>
        private static List<string> _hairs;
        private static List<string> _beards;
        /// <summary>
        /// Every member whose Awake found both a ZDO and a Humanoid, keyed by that Humanoid; Awake
        /// adds and OnDestroy removes, so Of and All see only live members on this client.
        /// </summary>
        private static readonly Dictionary<Character, FactionMember> ByCharacter =
            new Dictionary<Character, FactionMember>();

        /// <summary>
        /// Field copies of the ZDO values: Awake reads them and Setup writes field and ZDO
        /// together. A FactionId of 0 means not set up, and Start and Update skip Apply until it
        /// changes.
        /// </summary>
        public int FactionId;
        public int SettlementId;
        public int Seed;
        public NpcRole Role;
        public string DisplayName = "";

        private ZNetView _view;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        /// <summary>
        /// Set once Apply gets past its checks, so name, looks and gear are rolled at most once per
        /// instance.
        /// </summary>
        private bool _applied;
        /// <summary>
        /// Time.time of the next routine tick, one second after the last.
        /// </summary>
        private float _nextThink;
        /// <summary>
        /// Earliest Time.time at which this member may greet the player again.
        /// </summary>
        private float _nextGreet;
        // the settlement's routine
        private static readonly int HashHome = "lf_home".GetStableHashCode();
        /// <summary>
        /// Number of distinct rounded spots currently claimed on this client.
        /// </summary>
        public static int ClaimCount => Claims.Count;

        public static int MaxClaim
        {
            // The largest crew on any single spot, or 0 when nothing is claimed.
            get { int m = 0; foreach (int v in Claims.Values) m = Mathf.Max(m, v); return m; }
        }
        /// <summary>
        /// Claim counts keyed by ClaimKey, that is by a target's x and z rounded to whole units;
        /// shared by all members on this client and not kept in any ZDO.
        /// </summary>
        private static readonly Dictionary<long, int> Claims = new Dictionary<long, int>();

        /// <summary>
        /// Empties the table without touching members' _hasClaim, so a member that later releases
        /// finds no entry and changes nothing.
        /// </summary>
        public static void ResetClaims() { Claims.Clear(); }

        /// <summary>
        /// Whether the member is in bed; kept in the ZDO so it outlasts this instance's fields.
        /// </summary>
        private static readonly int HashAsleep = "lf_asleep".GetStableHashCode();
        /// <summary>
        /// Label of the current errand, "visiting" or "on-the-road", or null; Describe and BarkKey
        /// report it.
        /// </summary>
        private string _errand;
        /// <summary>
        /// Errand destination; WorkDay narrows the patrol range once the member is within 2.5
        /// units.
        /// </summary>
        private Vector3 _errandAt;
        /// <summary>
        /// Current night-patrol point, or the spot a guard holds after challenging a player.
        /// </summary>
        private Vector3 _legAt;
        /// <summary>
        /// True while the guard has been placed on the tower deck.
        /// </summary>
        private bool _onTower;
        /// <summary>
        /// When the tower climb began; the walk to the tower's foot is capped at 45 seconds from
        /// here.
        /// </summary>
        private float _towerSince;
        /// <summary>
        /// Name before localisation, chosen in Apply; Rename does nothing while it is empty.
        /// </summary>
        private string _latinName = "";
        /// <summary>
        /// Time.time when the walk to bed began, or -1 when not heading to bed; the walk is capped
        /// at 60 seconds.
        /// </summary>
        private float _bedtime = -1;

        /// <summary>
        /// Journey progress and direction are mirrored here and in HashJourneyIn, next to their
        /// field copies.
        /// </summary>
        private static readonly int HashJourneyAt = "lf_jat".GetStableHashCode();

        /// <summary>
        /// Distance along the settlement road passed to Roads.Along; 0 or less means it has not
        /// been read from the ZDO yet.
        /// </summary>
        private float _journeyAt;
        private bool _journeyIn;
        /// <summary>
        /// Time of the next forced journey step, 25 seconds after the last.
        /// </summary>
        private float _journeyNext;
        private static readonly int HashJourneyIn = "lf_jin".GetStableHashCode();
        /// <summary>
        /// A smooth turn in progress and its goal rotation; TurnStep advances it every frame.
        /// </summary>
        private bool _turning;
        private Quaternion _turnGoal;
        /// <summary>
        /// Where the member stands to work; its height comes from the ground.
        /// </summary>
        private Vector3 _workSpot;
        /// <summary>
        /// Point the member faces while swinging, one unit above the stand's ground height.
        /// </summary>
        private Vector3 _workTarget;
        /// <summary>
        /// Tree to fell and the swings dealt to it; trees that Forestry.MayFell refuses are worked
        /// without being counted down.
        /// </summary>
        private TreeBase _tree;
        private int _treeSwings;
        private bool _working;
        private bool _talking;
        /// <summary>
        /// Whether this member holds one unit of an entry in Claims, and that entry's key; a member
        /// holds at most one claim at a time.
        /// </summary>
        private bool _hasClaim;
        /// <summary>
        /// Set after the first work-day tick, which only waits a random 0–40 seconds before any
        /// work starts.
        /// </summary>
        private bool _staggered;
        private long _claim;
        /// <summary>
        /// End of the current phase (work, rest, haul, bed fallback, tower look or patrol leg);
        /// setting it to 0 forces a new choice on the next tick.
        /// </summary>
        private float _phaseUntil;
        /// <summary>
        /// When the current work phase began; used to give up on spots that cannot be reached.
        /// </summary>
        private float _phaseStart;
        private float _nextSwing;
        private float _nextBark;
        /// <summary>
        /// Night wall point index 0–7, or -1 after the day reset or a tower climb.
        /// </summary>
        private int _patrolLeg;
        /// <summary>
        /// Inventory item used for the current job, or null; it survives StopWork and decides
        /// whether the finished job is hauled.
        /// </summary>
        private ItemDrop.ItemData _tool;
        /// <summary>
        /// True while carrying a job's yield to the drop-off point.
        /// </summary>
        private bool _hauling;
        /// <summary>
        /// A mesh-only object attached to the body as visible cargo, destroyed by DropCargo.
        /// </summary>
        private GameObject _cargo;

        /// <summary>The member behind an agent, if any.</summary>
        public static FactionMember Of(Character character)
        {
            // Null for a null character and for any character without a registered member.
            return character != null && ByCharacter.TryGetValue(character, out FactionMember member)
                ? member
                : null;
        }

        /// <summary>
        /// A live view of the registry, so callers see members added or removed at once.
        /// </summary>
        public static IEnumerable<FactionMember> All => ByCharacter.Values;
        public Humanoid Humanoid => _humanoid;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();

            // Without a view or ZDO, nothing is read and nothing is registered; FactionId stays 0,
            // so Start does not apply it either.
            if (_view == null || _view.GetZDO() == null)
            {
                return;
            }

            ZDO zdo = _view.GetZDO();
            FactionId = zdo.GetInt(HashFaction, 0);
            SettlementId = zdo.GetInt(Materializer.HashSettlement, 0);
            Role = (NpcRole)zdo.GetInt(HashRole, 0);
            Seed = zdo.GetInt(HashSeed, 0);
            // The hover name written by Rename on the owner, so every client reads the same name.
            DisplayName = zdo.GetString(ZDOVars.s_overrideHoverName, "");

            if (_humanoid != null)
            {
                // Indexer assignment replaces any earlier entry for this Humanoid instead of
                // throwing on a duplicate key.
                ByCharacter[_humanoid] = this;
            }
        }

        private void Start()
        {
            // Members created with faction 0 wait for Setup; Update also retries Apply every tick,
            // because Apply returns early on non-owners or before the simulation is active.
            if (FactionId != 0)
            {
                Apply();
            }
        }

        private void OnDestroy()
        {
            if (_humanoid != null)
            {
                ByCharacter.Remove(_humanoid);
            }
            // Frees this member's spot so its count does not outlive it.
            ReleaseClaim();
        }

        /// <summary>Destroy this run after a while.</summary>
        public void Expire(double seconds)
        {
            // Cast to long, so fractional seconds are dropped; Update removes only roles that
            // Npcs.IsTemporary accepts. Expire(0) makes the member due on the first tick after the
            // clock moves on.
            _view.GetZDO().Set(HashUntil, (long)(ZNet.instance.GetTimeSeconds() + seconds));
        }

        public bool IsArcher
        {
            get
            {
                // True when any bow is in the inventory, equipped or not; in GiveGear only the
                // hunter branch hands out a bow.
                foreach (ItemDrop.ItemData item in _humanoid.GetInventory().GetAllItems())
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
        /// Writes the identity to fields and ZDO alike, so clients that read it in Awake get the
        /// same values, then applies. Apply still needs ownership and an active simulation, and
        /// Update retries if they are missing.
        /// </summary>
        public void Setup(int factionId, int settlementId, NpcRole role, int seed)
        {
            FactionId = factionId;
            SettlementId = settlementId;
            Role = role;
            Seed = seed;

            ZDO zdo = _view.GetZDO();
            zdo.Set(HashFaction, factionId);
            zdo.Set(Materializer.HashSettlement, settlementId);
            zdo.Set(HashRole, (int)role);
            zdo.Set(HashSeed, seed);

            Apply();
        }

        /// <summary>Pick a name that fits how the settlement feels about this character.</summary>
        public void Rename()
        {
            // Only the owner writes the name, and only after Apply has chosen one.
            if (_latinName.Length == 0 || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }
            // One title per role from the text table; for example, a Guard looks up "title_Guard",
            // and roles without an entry get no title.
            string title = Texts.Has("title_" + Role) ? Texts.Get("title_" + Role) : "";
            // the name itself in the settlement's language
            string character = Texts.Name(_latinName);
            // A member named X with title T is shown as "X, T".
            DisplayName = title.Length > 0 ? character + ", " + title : character;
            _view.GetZDO().Set(ZDOVars.s_overrideHoverName, DisplayName);
        }

        private void Apply()
        {
            // Runs once, on the owner, with the simulation up; a missing faction leaves _applied
            // false, so a later tick tries again.
            if (_applied || _view == null || !_view.IsValid() || !_view.IsOwner() || !SimHost.Active)
            {
                return;
            }

            Settlement settlement = SimHost.Sim.State.GetSettlement(SettlementId);
            Faction faction = SimHost.Sim.State.GetFaction(FactionId);
            if (faction == null)
            {
                return;
            }
            // Set only after the last early return, so a member whose faction was missing is
            // retried.
            _applied = true;

            CultureDef culture = Defs.Culture(faction.CultureId);
            // A missing settlement counts as tier 0 for gear and health.
            int tier = settlement != null ? (int)settlement.Tier : 0;
            // Every random choice below draws from this generator in a fixed order (sex, name,
            // hair, beard, hair colour, skin, then gear), so one Seed gives the same member on any
            // owner. Adding or reordering a draw shifts every later one.
            Random rnd = new Random(Seed);

            ZDO zdo = _view.GetZDO();
            // Only members of the "human" culture on a player-model body are reshaped; they get a
            // new sex, hair, colours, gear and health, and everyone else keeps the prefab's own
            // look and health.
            VisEquipment visuals = GetComponent<VisEquipment>();

            // Human settlements wear humans.
            bool unchanged = culture.Group == "human" && visuals != null && visuals.m_isPlayer;

            // Which sex, name and title depend on what they are — a woman is not a veteran.
            bool female = unchanged && culture.FemaleNames != null && rnd.Next(100) < 40;
            // About 40 in 100 eligible members are female; the && chain consumes that draw only
            // for eligible members. A culture without female names uses PersonNames for everyone.
            string[] names = female ? culture.FemaleNames : culture.PersonNames;
            // Uniform index in 0 to Length-1.
            string latin = names[rnd.Next(names.Length)];
            _latinName = latin;
            Rename();

            // Raiders leave again when their work is done, or in time.
            if (Role == NpcRole.Raider && zdo.GetLong(HashUntil, 0L) == 0)
            {
                // Only when the ZDO holds no expiry yet, so a raider applied again keeps its first
                // deadline.
                zdo.Set(HashUntil, (long)(ZNet.instance.GetTimeSeconds() + RaidSeconds));
            }

            if (unchanged)
            {
                // Model index 1 for female and 0 for male.
                visuals.SetModel(female ? 1 : 0);

                LoadHairLists();
                // Empty lists leave hair or beard as they are; beards go to about 3 in 4 men.
                if (_hairs.Count > 0)
                {
                    _humanoid.SetHair(_hairs[rnd.Next(_hairs.Count)]);
                }
                if (!female && _beards.Count > 0 && rnd.Next(100) < 75)
                {
                    _humanoid.SetBeard(_beards[rnd.Next(_beards.Count)]);
                }
                Color[] hairColours =
                {
                    new Color(0.85f, 0.7f, 0.35f), new Color(0.35f, 0.2f, 0.1f),
                    new Color(0.12f, 0.09f, 0.07f), new Color(0.6f, 0.25f, 0.1f),
                    new Color(0.65f, 0.65f, 0.62f)
                };
                // One of five fixed hair colours, picked by index.
                visuals.SetHairColor(Utils.ColorToVec3(hairColours[rnd.Next(hairColours.Length)]));
                // A grey level between 0.8 and 1.0, used for all three channels.
                float skin = 0.8f + (float)rnd.NextDouble() * 0.2f;
                visuals.SetSkinColor(new Vector3(skin, skin, skin));

                GiveGear(rnd, tier);
            }

            // Health: the dangerous ones feel it.
            bool fighter = Role == NpcRole.Guard || Role == NpcRole.Mercenary || Role == NpcRole.Escort;
            // Example for tier 2: a chief gets 350, a guard 230 and a worker 100.
            float health = Role == NpcRole.Chief ? 250f + 50f * tier
                : fighter ? 150f + 40f * tier : 80f + 10f * tier;
            // Only the first application to this ZDO sets health, so an injured member is not
            // restored to full when another instance applies.
            if (unchanged && !zdo.GetBool(HashInit))
            {
                _humanoid.SetMaxHealth(health);
                _humanoid.SetHealth(health);
            }

            // HashInit marks the ZDO as set up; the post and the home below come from wherever the
            // member stands at that first moment.
            if (!zdo.GetBool(HashInit))
            {
                zdo.Set(HashInit, true);
                // the first day's work: go to your post before wandering the whole square
                if (_ai != null)
                {
                    _ai.SetPatrolPoint();
                }
                // Home is the spawn position, the point that rest, wake-up and day guard duty
                // return to.
                RememberHome();
            }

            // Mercenaries are a trap you walk through: old veterans, and they know what you are.
            if (_ai != null && Role == NpcRole.Mercenary)
            {
                // Max keeps any larger range the prefab already has.
                _ai.m_viewRange = Mathf.Max(_ai.m_viewRange, 45f);
                _ai.m_hearRange = Mathf.Max(_ai.m_hearRange, 45f);
                _ai.m_alertRange = Mathf.Max(_ai.m_alertRange, 40f);
            }

            // They fight when provoked, and keep to their ground.
            if (_ai != null)
            {
                // Lets damage provoke the member; IsHostileTo counts an aggravated member as
                // hostile.
                _ai.m_aggravatable = true;
                // Wander radius: 4 for chiefs, 9 for workers and 14 for everyone else, until
                // SetPatrol changes it.
                _ai.m_randomMoveRange = Role == NpcRole.Chief ? 4f
                    : Role == NpcRole.Worker ? 9f : 14f;
            }
        }

        private static void LoadHairLists()
        {
            // Filled once and shared by every member; ObjectDB must be ready on the first call.
            if (_hairs != null)
            {
                return;
            }
            _hairs = new List<string>();
            _beards = new List<string>();
            foreach (ItemDrop item in ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, "Hair"))
            {
                // Skips the empty choices, whose names end in "None".
                if (!item.name.EndsWith("None"))
                {
                    _hairs.Add(item.name);
                }
            }
            foreach (ItemDrop item in ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, "Beard"))
            {
                if (!item.name.EndsWith("None"))
                {
                    _beards.Add(item.name);
                }
            }
        }

        private void GiveGear(Random rnd, int tier)
        {
            List<string> gear = new List<string>();
            // Workers and traders get a tool, plain clothes, a 35-in-100 chance of a hat and a
            // 30-in-100 chance of a deer cape. The tool list and clothes change at tier 2.
            if (Role == NpcRole.Worker || Role == NpcRole.Trader)
            {
                gear.Add(Pick(rnd, tier >= 2
                    ? new[] { "AxeFlint", "AxeBronze", "KnifeFlint", "Club" }
                    : new[] { "AxeStone", "Club", "AxeFlint" }));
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
                // Rank is the tier, plus one for a chief, kept within 0–4; for example, a tier 2
                // chief has rank 3 and gets iron.
                int g = Mathf.Clamp(tier + (Role == NpcRole.Chief ? 1 : 0), 0, 4);
                // every third, a hunter
                if (ModConfig.Archers.Value && Role != NpcRole.Chief && Mathf.Abs(Seed) % 3 == 0
                    && ObjectDB.instance.GetItemPrefab("FW_BowDraugrFang") != null)
                {
                    // Hunters are non-chief members whose |Seed| divides by 3, and only when
                    // archers are enabled and the bow prefab exists. This branch makes no random
                    // draw, so later draws line up differently from the other branches.
                    gear.Add("FW_BowDraugrFang");
                    // Falls back to a flint knife when that prefab is missing.
                    gear.Add(ObjectDB.instance.GetItemPrefab("FW_KnifeSilver") != null ? "FW_KnifeSilver" : "KnifeFlint");
                    gear.Add("ArmorLeatherChest");
                    gear.Add("ArmorLeatherLegs");
                    gear.Add(g >= 2 ? "CapeTrollHide" : "CapeDeerHide");
                }
                else if (g <= 1)
                {
                    gear.Add(Pick(rnd, new[] { "SpearFlint", "AxeFlint", "Club" }));
                    gear.Add("ShieldWood");
                    gear.Add("ArmorLeatherChest");
                    gear.Add("ArmorLeatherLegs");
                    gear.Add("HelmetLeather");
                }
                else if (g == 2)
                {
                    gear.Add(Pick(rnd, new[] { "SwordBronze", "AxeBronze", "MaceBronze", "SpearBronze" }));
                    gear.Add("ShieldBronzeBuckler");
                    gear.Add("ArmorBronzeChest");
                    gear.Add("ArmorBronzeLegs");
                    gear.Add("HelmetBronze");
                }
                else
                {
                    gear.Add(Pick(rnd, new[] { "SwordIron", "AxeIron" }));
                    gear.Add("ShieldBanded");
                    gear.Add("ArmorIronChest");
                    gear.Add("ArmorIronLegs");
                    gear.Add("HelmetIron");
                }
                // Chiefs get a wolf cape from rank 2 and a troll-hide one below that; everyone
                // else in this branch gets troll hide from rank 3 and deer hide below.
                gear.Add(Role == NpcRole.Chief
                    ? (g >= 2 ? "CapeWolf" : "CapeTrollHide")
                    : (g >= 3 ? "CapeTrollHide" : "CapeDeerHide"));
            }

            Inventory inv = _humanoid.GetInventory();
            // The inventory is emptied first, so whatever the prefab carried is replaced; names
            // without a prefab are skipped.
            inv.RemoveAll();
            foreach (string name in gear)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab != null)
                {
                    inv.AddItem(prefab, 1);
                }
            }
            // Walks a snapshot array, so equipping cannot disturb the enumeration.
            foreach (ItemDrop.ItemData item in inv.GetAllItems().ToArray())
            {
                // Armour, helmets and capes are put on here, while weapons and tools are left to
                // EquipBestWeapon.
                if (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
                {
                    continue;
                }
                _humanoid.EquipItem(item);
            }
            _humanoid.EquipBestWeapon();
        }

        private static string Pick(Random rnd, string[] options)
        {
            // One uniform draw from rnd.
            return options[rnd.Next(options.Length)];
        }

        /// <summary>Would this member's settlement attack this player if they met?</summary>
        public bool IsHostileTo(Player player)
        {
            // False with no simulation or no player, whatever the AI state.
            if (!SimHost.Active || player == null)
            {
                return false;
            }
            // Faction-level hostility toward this player's id comes first; otherwise only an
            // aggravated AI counts.
            if (SimHost.Sim.IsHostileToPlayer(FactionId, player.GetPlayerID()))
            {
                return true;
            }
            // Already provoked: will not stop until the player is gone or no longer a threat.
            return _ai != null && _ai.IsAggravated();
        }

        private void Update()
        {
            // Turning is smoothed every frame; everything below runs at most once a second.
            TurnStep();
            if (Time.time < _nextThink)
            {
                return;
            }
            _nextThink = Time.time + 1f;

            // The routine does not start until Apply has succeeded.
            if (!_applied)
            {
                if (FactionId != 0)
                {
                    Apply();
                }
                return;
            }

            // Only the owning client runs expiry, the routine and greetings.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || !SimHost.Active)
            {
                return;
            }

            // Raiders go home; they are not part of a settlement's household.
            if (Npcs.IsTemporary(Role) && ZNet.instance.GetTimeSeconds() > _view.GetZDO().GetLong(HashUntil, 0L))
            {
                // Removed through the network scene once the server clock passes the stored
                // expiry.
                ZNetScene.instance.Destroy(gameObject);
                return;
            }

            // A settlement works even when no one is watching it: the routine runs off the
            // server's clock, and only the owner of this agent (this client) carries it out.
            ThinkRoutine();

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Also decides calming down. Example: if the member was aggravated by a hit at
            // LastHurt 100 and the faction is not hostile, it calms on the first tick after 140,
            // unless NightWatch still reports the settlement angry.
            bool hostile = SimHost.Sim.IsHostileToPlayer(FactionId, player.GetPlayerID());

            // Sought-out trouble ends: fellows carry on with their day, and so does this one
            // if nothing more has been done here. Striking one of them is another matter.
            if (_ai != null && _ai.IsAggravated() && !hostile && Time.time - LastHurt > 40f
                && !NightWatch.Angry(SettlementId))
            {
                // settle back to the work the routine says, not to "patrol" for its own sake
                _ai.SetAggravated(false, BaseAI.AggravatedReason.Damage);
            }

            // A settlement recognises a sworn enemy and says so.
            if (Time.time >= _nextGreet && Chat.instance != null
                && Vector3.Distance(player.transform.position, transform.position) < 6f)
            {
                // Within 6 units, each member waits 50–89 seconds between greetings, depending on
                // Seed, so members standing together do not all speak at once.
                _nextGreet = Time.time + 50f + Mathf.Abs(Seed) % 40;
                Faction own = SimHost.Sim.State.GetFaction(FactionId);
                // Alerted members stay silent.
                if (own != null && (_ai == null || !_ai.IsAlerted()))
                {
                    Standing standing = SimHost.Sim.GetStanding(own, player.GetPlayerID());
                    // one reaction at a time: a disposition or an anecdote, not both
                    int choice = Mathf.Abs(Seed) + (int)(Time.time / 45f);
                    // choice changes every 45 seconds. For example, Seed 7 at time 100 gives 7 + 2
                    // = 9, odd, so a greeting; at time 135 it gives 10, even, so a Trusted player
                    // hears an anecdote.
                    bool anecdote = standing >= Standing.Trusted && (choice & 1) == 0;
                    string text = anecdote
                        ? Texts.Vary(BarkKey(), choice / 2)
                        : Texts.Vary("greet_" + standing, choice / 2);
                    Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 15f, 6f, "", text, false);
                }
            }
        }

        public void SetTalking(Player player)
        {
            // Talking pauses the routine in ThinkRoutine and the journey in OnTheMove.
            _talking = player != null;
            // face the settlement member at them
            if (_ai != null)
            {
                // Passing null clears the follow target when the conversation ends.
                _ai.SetFollowTarget(player != null ? player.gameObject : null);
            }
        }

        public string HoverText()
        {
            // Hostile members show no use prompt; Interact still answers them with a shout.
            if (Player.m_localPlayer != null && IsHostileTo(Player.m_localPlayer))
            {
                return "";
            }
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] "
                                                  + Texts.Get("ui_talk"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold-use is ignored, and nothing happens without the simulation.
            if (hold || !SimHost.Active)
            {
                return false;
            }
            Player player = user as Player;
            if (player == null)
            {
                return false;
            }
            // No talking while they are angry; they shout that far away.
            if (IsHostileTo(player))
            {
                if (Chat.instance != null)
                {
                    Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 15f, 5f,
                        "", Texts.Get("greet_War"), false);
                }
                return true;
            }
            DiplomacyUI.Open(this, player);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items cannot be used on members.
            return false;
        }

        // ---- the settlement's routine ----
        //
        // One of three trades, fixed by who they are.
        public Job Job => (Job)(Mathf.Abs(Seed) % 3);

        /// <summary>
        /// Read live from the ZDO, so a sleep state set by any owner applies here.
        /// </summary>
        private bool Asleep => _view.GetZDO().GetBool(HashAsleep);

        /// <summary>
        /// Falls back to the current position when no home was stored.
        /// </summary>
        private Vector3 Home => _view.GetZDO().GetVec3(HashHome, transform.position);

        private void RememberHome()
        {
            _view.GetZDO().Set(HashHome, transform.position);
        }

        /// <summary>
        /// Writes the patrol point and patrol flag to the ZDO and sets how far the AI may wander
        /// from that point; ranges such as 0.3 hold a member almost still.
        /// </summary>
        private void SetPatrol(Vector3 point, float range)
        {
            ZDO zdo = _view.GetZDO();
            zdo.Set(ZDOVars.s_patrolPoint, point);
            zdo.Set(ZDOVars.s_patrol, true);
            if (_ai != null)
            {
                _ai.m_randomMoveRange = range;
            }
        }

        /// <summary>What this member is doing, for the admin's searches.</summary>
        public string Describe()
        {
            // Reports the first state that matches, in this order; for example, a sleeping member
            // that is also flagged as working shows "asleep".
            string doing = Asleep ? "asleep" : _talking ? "talking" : _onTower ? "on-tower"
                : _hauling ? "hauling" : _working ? "working" : _errand != null ? _errand
                : _bedtime >= 0 ? "to-bed"
                : Role == NpcRole.Trader ? "journey " + (_journeyIn ? "in " : "out ") + _journeyAt.ToString("0")
                : "idle";
            // Alarm, aggravation, cargo, distance to the work spot and the tool's prefab name are
            // appended separately.
            bool alarmed = _ai != null && (_ai.IsAlerted() || _ai.GetTargetCreature() != null);
            return DisplayName + " [" + Role + (Role == NpcRole.Worker ? "/" + Job : "") + "] "
                + doing + (_cargo != null ? " carrying" : "") + (alarmed ? " ALERT" : "")
                + (_ai != null && _ai.IsAggravated() ? " AGGRO" : "")
                + " toSpot " + (_working ? Utils.DistanceXZ(transform.position, _workSpot).ToString("0.0") : "-")
                + " tool " + (_tool != null && _tool.m_dropPrefab != null ? _tool.m_dropPrefab.name : "-")
                + " hp " + _humanoid.GetHealth().ToString("0") + " y " + transform.position.y.ToString("0.0");
        }

        /// <summary>Turn this member on the player.</summary>
        public void Enrage()
        {
            // Only the owner changes aggravation; on other clients this does nothing.
            if (_ai != null && _view != null && _view.IsValid() && _view.IsOwner())
            {
                _ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
            }
        }

        // who is working, and where — shared claims; unreachable spots are dropped
        private void ReleaseClaim()
        {
            // Does nothing when no claim is held, so StopWork, OnDestroy and the tower code can
            // call it at any time.
            if (!_hasClaim)
            {
                return;
            }
            _hasClaim = false;
            // Lowers the shared count and removes the entry at its last user, so ClaimCount counts
            // only spots in use; a missing entry, as after ResetClaims, is ignored.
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

        private static long ClaimKey(Vector3 target)
        {
            // x rounded into the high 32 bits and z, as unsigned, in the low 32; for example,
            // (10.4, -3.6) rounds to 10 and -4 and gives key 0x0000000AFFFFFFFC. Targets that
            // round to the same whole x and z share a key.
            return ((long)Mathf.RoundToInt(target.x) << 32) ^ (uint)Mathf.RoundToInt(target.z);
        }

        private bool TryClaim(Vector3 target, int limit)
        {
            // A key not yet in the table reads as a count of 0.
            long key = ClaimKey(target);
            Claims.TryGetValue(key, out int count);
            // A full spot fails without touching the current claim; otherwise the old claim is
            // dropped and one unit of this spot is taken.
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

        private void TurnTo(Vector3 dir)
        {
            // Only the heading matters; a near-zero direction is ignored, since it has no heading.
            dir.y = 0;
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }
            _turnGoal = Quaternion.LookRotation(dir);
            _turning = true;
            _humanoid.SetLookDir(dir.normalized, 0.4f);
        }

        private void TurnStep()
        {
            if (!_turning)
            {
                return;
            }
            // 300 degrees per second, so a 90-degree turn takes about 0.3 seconds; turning stops
            // once within 1 degree.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, _turnGoal, 300f * Time.deltaTime);
            if (Quaternion.Angle(transform.rotation, _turnGoal) < 1f)
            {
                _turning = false;
            }
        }

        private void StopWork()
        {
            // Clears all work state and drops cargo and claim; _tool is kept for the haul check in
            // WorkDay.
            _tree = null;
            _treeSwings = 0;
            _working = false;
            _hauling = false;
            _errand = null;
            DropCargo();
            ReleaseClaim();
        }

        private void DropCargo()
        {
            if (_cargo != null)
            {
                // The cargo has no network view of its own, so a plain local Destroy removes it.
                Destroy(_cargo);
            }
            _cargo = null;
        }

        private void PickUpCargo()
        {
            DropCargo();
            // Load by Job: a log for woodcutters, stone for stonecutters and a turnip for the
            // rest.
            string prefabName = Job == Job.Woodcutter ? "RoundLog"
                : Job == Job.Stonecutter ? "Stone" : "Turnip";
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            // Borrows the first mesh in the item prefab, including inactive children; if any piece
            // is missing, the member carries nothing.
            MeshFilter source = prefab != null ? prefab.GetComponentInChildren<MeshFilter>(true) : null;
            MeshRenderer sourceRenderer = source != null ? source.GetComponent<MeshRenderer>() : null;
            Transform hand = Utils.FindChild(transform, "Spine2");
            if (source == null || sourceRenderer == null || hand == null)
            {
                return;
            }

            _cargo = new GameObject("lf_cargo");
            _cargo.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
            _cargo.AddComponent<MeshRenderer>().sharedMaterials = sourceRenderer.sharedMaterials;
            _cargo.transform.SetParent(hand, false);
            float size = Job == Job.Woodcutter ? 0.6f : Job == Job.Stonecutter ? 1.4f : 0.8f;
            // Dividing by the bone's world scale gives a world size of about 0.6, 1.4 or 0.8 times
            // the mesh, whatever the bone's own scale.
            _cargo.transform.localScale = Vector3.one * size / Mathf.Max(0.01f, hand.lossyScale.x);
            // Placed in world space after parenting: 0.2 up and 0.28 behind the bone, turned with
            // the body.
            _cargo.transform.position = hand.position + transform.up * 0.2f - transform.forward * 0.28f;
            _cargo.transform.rotation = transform.rotation;
        }

        /// <summary>Warehouse by the gate, or by the centre until one stands.</summary>
        private Vector3 DropOff(Settlement s, Vector3 centre)
        {
            // The first finished storehouse on a plot is used.
            foreach (Building b in s.Buildings)
            {
                if (b.Kind == BuildingKind.Storehouse && b.State == BuildingState.Complete && b.Plot >= 0)
                {
                    Vector3 at = PlotPosition(s, b.Plot);
                    Vector3 outward = new Vector3(centre.x - at.x, 0.0f, centre.z - at.z).normalized;
                    Vector3 sideways = new Vector3(-outward.z, 0.0f, outward.x);
                    // 3.6 units from the storehouse plot toward the centre, then moved sideways by
                    // (|Seed| mod 5 - 2) × 1.3. That gives one of five places from -2.6 to +2.6,
                    // so haulers spread out.
                    return at + outward * 3.6f + sideways * ((Mathf.Abs(Seed) % 5 - 2) * 1.3f);
                }
            }
            // With no storehouse: 3 units from the centre on the member's side; a member standing
            // exactly at the centre gets the centre itself.
            return centre + (transform.position - centre).normalized * 3.0f;
        }

        private void ThinkRoutine()
        {
            // Raiders and bodies without monster AI have no routine.
            if (_ai == null || Role == NpcRole.Raider)
            {
                return;
            }
            Settlement s = SimHost.Sim.State.GetSettlement(SettlementId);
            if (s == null)
            {
                return;
            }
            // Temporary roles travel instead, and this comes before the destroyed check, so they
            // keep travelling after their settlement is destroyed.
            if (Npcs.IsTemporary(Role))
            {
                OnTheMove(s);
                return;
            }
            if (s.Destroyed)
            {
                return;
            }
            // The settlement centre, at the member's own height.
            Vector3 centre = new Vector3(s.Pos.X, transform.position.y, s.Pos.Z);
            bool night = EnvMan.IsNight();
            bool alert = _ai.IsAlerted() || _ai.GetTargetCreature() != null || _ai.IsAggravated();

            // Trouble or a conversation comes before everything else.
            if (alert || _talking)
            {
                // Non-archers come down from a tower to fight, while archers stay on the deck.
                if (_onTower && alert && !IsArcher)
                {
                    LeaveTower(s);
                }
                if (!_onTower)
                {
                    // A guard on a tower keeps its deck claim; everyone else drops work, cargo and
                    // claim.
                    StopWork();
                }
                // Clearing the phase and bedtime makes the routine choose afresh once things are
                // calm.
                _phaseUntil = 0;
                _bedtime = -1;
                if (alert && Asleep)
                {
                    // Alerted sleepers are woken and placed outside their door.
                    WakeUp(s);
                }
                return;
            }

            // Guards never knock off.
            if (Role == NpcRole.Guard)
            {
                GuardDuty(s, centre, night);
                return;
            }

            // Night: home, bed, stay. (Archers too — anything walking at night becomes a target.)
            if (night && ModConfig.NightSleep.Value)
            {
                // Only with night sleep enabled; otherwise the day routine also runs at night.
                StopWork();
                GoToBed(s, centre);
                return;
            }
            // Marks the member as not heading to bed during the day.
            _bedtime = -1;

            // Day: sleep done, work begun.
            if (Asleep)
            {
                WakeUp(s);
                // A new phase starts right after waking.
                _phaseUntil = 0;
            }
            if (Role == NpcRole.Chief)
            {
                if (Time.time >= _phaseUntil) // their court at home; the old way in place
                {
                    // Chiefs renew a tight 4-unit wander around home every 2 minutes.
                    _phaseUntil = Time.time + 120f;
                    SetPatrol(Home, 4f);
                }
                return;
            }
            // Without visible work, non-chief members keep whatever patrol they last had.
            if (ModConfig.VisibleWork.Value)
            {
                WorkDay(s, centre);
            }
        }

        private void WorkDay(Settlement s, Vector3 centre)
        {
            // The first tick only waits 0–40 seconds near home, so members that load together
            // start work at different times.
            if (!_staggered)
            {
                _staggered = true;
                _phaseUntil = Time.time + UnityEngine.Random.Range(0f, 40f);
                SetPatrol(Home, 6f);
                return;
            }
            // carrying home: arrive, set the load down, back to work
            if (_hauling)
            {
                // Hauling ends on arrival within 2.8 units of the drop-off, or when its 50 seconds
                // run out.
                if (Utils.DistanceXZ(transform.position, _workSpot) > 2.8f && Time.time < _phaseUntil)
                {
                    return;
                }
                StopWork();
                // Then 8–16 seconds of rest near home.
                _phaseUntil = Time.time + UnityEngine.Random.Range(8f, 16f);
                SetPatrol(Home, 6f);
                return;
            }
            // time to choose
            if (Time.time >= _phaseUntil)
            {
                bool wasWorking = _working;
                // Only a job actually reached, within 3 units of the spot, is hauled from.
                bool wasAt = wasWorking && Utils.DistanceXZ(transform.position, _workSpot) < 3.0f;
                StopWork();
                // what a job yields is carried off to the warehouse
                if (wasAt && _tool != null && _tool.m_dropPrefab != null && _tool.m_dropPrefab.name != "Hammer")
                {
                    _hauling = true;
                    // The tool is unequipped while the load is carried.
                    _humanoid.UnequipItem(_tool, false);
                    PickUpCargo();
                    _workSpot = DropOff(s, centre);
                    _phaseUntil = Time.time + 50f;
                    SetPatrol(_workSpot, 1f);
                    return;
                }
                // A member that just finished working takes a break instead of looking for new
                // work, so work and breaks alternate; a failed search also leads to a break.
                if (wasWorking || !FindWork(s, centre))
                {
                    // An errand sets its own phase; if none is chosen, the member rests near home
                    // for 15–30 seconds.
                    if (ModConfig.Errands.Value && RunErrand(s, centre))
                    {
                        return;
                    }
                    _phaseUntil = Time.time + UnityEngine.Random.Range(15f, 30f);
                    SetPatrol(Home, 6f);
                }
                else
                {
                    _working = true;
                    _phaseStart = Time.time;
                    // Work lasts 70–120 seconds, wandering at most 1.2 units from the spot.
                    _phaseUntil = Time.time + UnityEngine.Random.Range(70f, 120f);
                    SetPatrol(_workSpot, 1.2f);
                    // Records the walk from home to the spot as a trail, with heights zeroed.
                    Roads.WornTrail(s.Id, new Vector3(Home.x, 0, Home.z), new Vector3(_workSpot.x, 0, _workSpot.z));
                }
                return;
            }
            if (_errand != null)
            {
                // A range above 0.5 means it has not been narrowed yet, so this narrows only once
                // per errand.
                if (_ai.m_randomMoveRange > 0.5f && Utils.DistanceXZ(transform.position, _errandAt) < 2.5f)
                {
                    SetPatrol(_errandAt, 0.35f);
                }
                return;
            }
            if (!_working)
            {
                return;
            }
            // working: walk to the spot and settle, then swing at the target
            float d = Utils.DistanceXZ(transform.position, _workSpot);
            // The same one-time narrowing, at 2.6 units from the work spot.
            if (d <= 2.6f && _ai.m_randomMoveRange > 0.5f)
            {
                SetPatrol(_workSpot, 0.35f);
            }
            if (d > 2.6f)
            {
                // After 45 seconds without arriving, the phase ends on the next tick; wasAt is
                // then false, so nothing is hauled.
                if (Time.time - _phaseStart > 45f) // cannot walk there: pick other work
                {
                    _phaseUntil = 0;
                }
                return;
            }
            if (Time.time < _nextSwing)
            {
                return;
            }
            // One swing every 2.4–3.8 seconds; for example, eight swings at about 3.1 seconds each
            // take roughly 25 seconds to fell a tree.
            _nextSwing = Time.time + UnityEngine.Random.Range(2.4f, 3.8f);
            Swing();

            // Only trees that may be felled count swings.
            if (_tree != null && ++_treeSwings >= 8)
            {
                if (Forestry.Fell(_tree, s))
                {
                    _phaseUntil = Time.time + 2.5f; // carry it off before the next job
                }
                // Cleared in either case, so further swings at this spot no longer count toward
                // felling.
                _tree = null;
            }
        }

        private bool FindWork(Settlement s, Vector3 centre)
        {
            // a project of the settlement's own is the work of every craftsman
            Building project = Simulation.CurrentProject(s);
            // Members with an even |Seed| help with the settlement's current project, at most two
            // per project plot.
            if (project != null && project.Plot >= 0 && !float.IsNaN(project.GroundY) && Mathf.Abs(Seed) % 2 == 0)
            {
                Vector3 at = PlotPosition(s, project.Plot);
                // Angle in degrees from Seed mod 360, so builders stand on different sides; a
                // negative seed gives a negative angle on the same circle.
                float a = Seed % 360 * Mathf.Deg2Rad;
                // The stand point lies 0.6 beyond the blueprint's radius.
                Vector3 from = at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a))
                    * (Blueprints.Radius(project.Kind) + 0.6f);
                // If SetSpot refuses the stand point, it releases the claim just taken.
                if (TryClaim(at, 2) && SetSpot(at, from, "Hammer"))
                {
                    return true;
                }
            }
            switch (Job)
            {
                case Job.Woodcutter:
                    // the forest first, then the woodcutter's building if there is one
                    return WorkAtTree(centre) || WorkAtBuilding(s, BuildingKind.Woodcutter, centre, "AxeStone");
                case Job.Stonecutter:
                    return WorkAtBuilding(s, BuildingKind.Stonecutter, centre, "PickaxeAntler") || WorkAtTree(centre);
                // Every other job tries a farm, then a hunter lodge, then trees.
                default:
                    return WorkAtBuilding(s, BuildingKind.Farm, centre, "Cultivator")
                        || WorkAtBuilding(s, BuildingKind.HunterLodge, centre, "AxeStone")
                        || WorkAtTree(centre);
            }
        }

        /// <summary>A tree near the work area, not already being worked by a full crew.</summary>
        private TreeBase FreeTree(Vector3 centre, float radius)
        {
            // The maximum number of members per tree comes from config and is used both to skip
            // trees and for the final claim.
            int crew = ModConfig.WorkersPerTree.Value;
            TreeBase best = null;
            float bestScore = float.MaxValue;
            HashSet<TreeBase> seen = new HashSet<TreeBase>();
            Settlement s = SimHost.Sim.State.GetSettlement(SettlementId);
            // Every collider within the radius of the centre; trees with several colliders are
            // counted once through the seen set.
            foreach (Collider c in Physics.OverlapSphere(centre, radius))
            {
                TreeBase tree = c.GetComponentInParent<TreeBase>();
                if (tree == null || !seen.Add(tree))
                {
                    continue;
                }
                Claims.TryGetValue(ClaimKey(tree.transform.position), out int crewed);
                if (crewed >= crew)
                {
                    continue;
                }
                // Distance plus up to 12 at random, plus 40 for trees that may not be felled. For
                // example, a protected tree 5 units away scores at least 45, so any allowed tree
                // within 33 units beats it.
                float score = Utils.DistanceXZ(tree.transform.position, transform.position)
                    + UnityEngine.Random.Range(0f, 12f);
                // trees that may not be felled only by need
                if (s != null && !Forestry.MayFell(tree, s))
                {
                    score += 40f;
                }
                if (score < bestScore)
                {
                    bestScore = score;
                    best = tree;
                }
            }
            // The final claim can still fail if another member took the last place, and then no
            // tree is returned.
            return best != null && TryClaim(best.transform.position, crew) ? best : null;
        }

        private bool WorkAtBuilding(Settlement s, BuildingKind kind, Vector3 centre, string tool)
        {
            foreach (Building b in s.Buildings)
            {
                // Only finished buildings placed on a plot with a known ground height.
                if (b.Kind != kind || b.State != BuildingState.Complete || b.Plot < 0 || float.IsNaN(b.GroundY))
                {
                    continue;
                }
                Vector3 at = PlotPosition(s, b.Plot);
                Vector3 outward = new Vector3(centre.x - at.x, 0.0f, centre.z - at.z).normalized;
                Vector3 sideways = new Vector3(-outward.z, 0.0f, outward.x);
                // Three slots per farm and two per other building, each held by one member.
                int crew = kind == BuildingKind.Farm ? 3 : 2;
                for (int i = 0; i < crew; i++)
                {
                    // Each member tries slots starting at |Seed| mod crew, so members with
                    // different seeds favour different slots.
                    int idx = (i + Mathf.Abs(Seed)) % crew;
                    // Farm slots 0, 1 and 2 sit at sideways -2.2, 0 and +2.2 and outward 0.8, -1.2
                    // and 0.8 from the plot; other buildings use two slots 3.2 toward the centre
                    // and 1.7 to either side.
                    Vector3 lookAt = kind == BuildingKind.Farm
                        ? at + sideways * ((idx - 1) * 2.2f) + outward * (idx == 1 ? -1.2f : 0.8f)
                        : at + outward * 3.2f + sideways * (idx == 0 ? -1.7f : 1.7f);
                    if (!TryClaim(lookAt, 1))
                    {
                        continue;
                    }
                    // SetSpot takes the target first and the stand point second, so the claimed
                    // slot is where the member stands. At a farm it faces a point one unit away at
                    // angle Seed in radians; elsewhere it faces the building plot.
                    Vector3 from = kind == BuildingKind.Farm
                        ? lookAt + new Vector3(Mathf.Cos(Seed), 0, Mathf.Sin(Seed)) : at;
                    // A refused spot has already released its slot inside SetSpot, and the loop
                    // tries the next slot.
                    if (SetSpot(from, lookAt, tool))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool WorkAtTree(Vector3 centre)
        {
            // Trees within 55 units of the settlement centre.
            TreeBase tree = FreeTree(centre, 55f);
            // The member stands 1.7 units from the trunk, on the side facing the centre.
            if (tree == null || !SetSpot(tree.transform.position,
                StandBeside(tree.transform.position, centre, 1.7f), "AxeStone"))
            {
                return false;
            }
            Settlement s = SimHost.Sim.State.GetSettlement(SettlementId);
            // Trees that may not be felled are still worked but never counted down.
            _tree = s != null && Forestry.MayFell(tree, s) ? tree : null;
            _treeSwings = 0;
            return true;
        }

        /// <summary>Which of her remembered stories this member might tell.</summary>
        public string BarkKey()
        {
            // The first match wins: role first, then tower, guard, hauling, errand, work by tool,
            // then idle.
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
                // Work without a hammer or stone axe tells the stone story for stonecutters and
                // the farm story for everyone else.
                if (Job != Job.Stonecutter) return "bark_farm";
                return "bark_stone";
            }
            return "bark_idle";
        }

        private static Vector3 PlotPosition(Settlement s, int plot)
        {
            Core.Vec2 offset;
            float rotation;
            // Only the offset is used here; the rotation output is ignored.
            Defs.PlotTransform(plot, s.Seed, out offset, out rotation);
            // The height is left at 0; SetSpot replaces it with the ground height.
            return new Vector3(s.Pos.X + offset.X, 0.0f, s.Pos.Z + offset.Z);
        }

        private static Vector3 StandBeside(Vector3 target, Vector3 from, float distance)
        {
            // A flat direction from target toward from; if the two share x and z, the result is
            // the target itself.
            Vector3 away = from - target;
            away.y = 0;
            return target + away.normalized * distance;
        }

        private bool SetSpot(Vector3 target, Vector3 stand, string toolName)
        {
            float the_height;
            // The stand point must lie in a loaded zone with ground at 30.3 or higher; otherwise
            // any claim is released.
            if (!ZoneSystem.instance.IsZoneLoaded(stand) || !ZoneSystem.instance.GetGroundHeight(stand, out the_height) || the_height < 30.3f)
            {
                ReleaseClaim(); // nothing reachable here
                return false;
            }
            stand.y = the_height;
            _workSpot = stand;
            // The facing point sits one unit above the stand's ground height, not the target's.
            _workTarget = new Vector3(target.x, the_height + 1f, target.z);
            // Null when the tool prefab is missing or the inventory will not take it; Swing then
            // does nothing.
            _tool = FindOrGiveTool(toolName);
            return true;
        }

        private ItemDrop.ItemData FindOrGiveTool(string prefabName)
        {
            Inventory inv = _humanoid.GetInventory();
            // Reuses a carried item with that prefab name; otherwise it adds one and searches
            // again, because AddItem only reports success.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName)
                {
                    return item;
                }
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null || !inv.AddItem(prefab, 1))
            {
                return null;
            }
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName)
                {
                    return item;
                }
            }
            return null;
        }

        private void Swing()
        {
            // Faces the work target on every swing, then stands still.
            Vector3 dir = _workTarget - transform.position;
            dir.y = 0;
            if (dir.sqrMagnitude > 0.01f)
            {
                TurnTo(dir);
            }
            _ai.StopMoving();

            // With no tool, or with an attack already playing, the swing is skipped.
            if (_tool == null || _humanoid.InAttack())
            {
                return;
            }
            // Equips the job tool if another weapon is in hand; a failed equip skips the swing.
            if (_humanoid.GetCurrentWeapon() != _tool && !_humanoid.EquipItem(_tool))
            {
                return;
            }
            Attack attack = _tool.m_shared.m_attack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                return;
            }

            ZSyncAnimation anim = GetComponent<ZSyncAnimation>();
            if (anim != null)
            {
                // Only the animation trigger is set, with "0" appended for chained attacks to
                // start the first link of the chain.
                anim.SetTrigger(attack.m_attackChainLevels > 1
                    ? attack.m_attackAnimation + "0" : attack.m_attackAnimation);
            }
        }

        // ---- night: home and bed ----

        private static bool IsHousing(BuildingKind kind)
        {
            // Huts, houses, longhouses and great halls count as homes.
            return kind == BuildingKind.Hut || kind == BuildingKind.House
                || kind == BuildingKind.Longhouse || kind == BuildingKind.GreatHall;
        }

        private bool FindBed(Settlement s, out Vector3 inside, out Vector3 door)
        {
            inside = door = Vector3.zero;
            List<Building> homes = new List<Building>();
            foreach (Building b in s.Buildings)
            {
                // A home must be finished, placed on a plot, have a ground height and have at
                // least one spawned piece.
                if (IsHousing(b.Kind) && b.State == BuildingState.Complete
                    && b.Plot >= 0 && !float.IsNaN(b.GroundY) && b.SpawnedPieces > 0)
                {
                    homes.Add(b);
                }
            }
            if (homes.Count == 0)
            {
                return false;
            }
            // Each member sleeps in home number |Seed| mod count; for example, Seed 9 with 4 homes
            // takes index 1.
            Building home = homes[Mathf.Abs(Seed) % homes.Count];
            if (Role == NpcRole.Chief) // the chief sleeps in the largest home
            {
                foreach (Building b in homes)
                {
                    // Only a strictly larger Housing value replaces the pick, so among equals the
                    // chief keeps the home chosen by seed.
                    if (Defs.Buildings[b.Kind].Housing > Defs.Buildings[home.Kind].Housing)
                    {
                        home = b;
                    }
                }
            }
            // The jitter (Seed mod 7 - 3) × 0.12 lies within -0.36 to 0.36 for non-negative seeds,
            // spreading sleepers who share a home.
            DoorPoints(s, home, (Seed % 7 - 3) * 0.12f, out inside, out door);
            return true;
        }

        /// <summary>Inside a home, and outside by its door.</summary>
        public static void DoorPoints(Settlement s, Building home, float jitter,
                                      out Vector3 inside, out Vector3 door)
        {
            Core.Vec2 offset;
            float rotation;
            // Plot offset and yaw come from the settlement seed, and the local offsets below are
            // turned by that yaw.
            Defs.PlotTransform(home.Plot, s.Seed, out offset, out rotation);
            Vector3 plot = new Vector3(s.Pos.X + offset.X, home.GroundY, s.Pos.Z + offset.Z);
            Quaternion face = Quaternion.Euler(0.0f, rotation, 0.0f);
            float lateral;
            float depth;
            switch (home.Kind)
            {
                case BuildingKind.Hut:
                    // Huts put the door one unit left or right by the parity of building id plus
                    // settlement seed; houses centre it; larger homes use one unit right and a
                    // depth of 3.
                    lateral = (home.Id + s.Seed) % 2 == 0 ? -1.0f : 1.0f;
                    depth = 2.0f;
                    break;
                case BuildingKind.House:
                    lateral = 0.0f;
                    depth = 2.0f;
                    break;
                default:
                    lateral = 1.0f;
                    depth = 3.0f;
                    break;
            }
            // Example for a house with no jitter: inside is at local (0, 0.5, 0.6) and the door at
            // (0, 0.2, 3.6), 3 units apart along the facing.
            inside = plot + face * new Vector3(lateral + jitter, 0.5f, (depth - 1.4f) + jitter);
            door = plot + face * new Vector3(lateral, 0.2f, depth + 1.6f);
        }

        public static bool IsHome(BuildingKind kind)
        {
            return IsHousing(kind);
        }

        private void GoToBed(Settlement s, Vector3 centre)
        {
            // A sleeper is left where it is; WakeUp undoes this.
            if (Asleep)
            {
                return; // stay put where we were put
            }
            Vector3 inside, door;
            if (!FindBed(s, out inside, out door))
            {
                // no bed; stay close to the centre
                if (Time.time >= _phaseUntil)
                {
                    // With no bed, the member stays within 1.5 units of a point 3.2 from the
                    // centre at angle Seed mod 360, renewed every 60 seconds.
                    _phaseUntil = Time.time + 60f;
                    float a = Seed % 360 * Mathf.Deg2Rad;
                    SetPatrol(centre + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 3.2f, 1.5f);
                }
                return;
            }
            // walk to the door first, then a step indoors
            if (_bedtime < 0)
            {
                _bedtime = Time.time;
                SetPatrol(door, 0.8f);
            }
            // Waits until within 2.5 units of the door, or until 60 seconds have passed since
            // setting off, then teleports inside whether the door was reached or not.
            if (Utils.DistanceXZ(transform.position, door) > 2.5f && Time.time - _bedtime < 60f)
            {
                return;
            }
            Relocate(inside);
            SetPatrol(inside, 0.3f);
            // Sleep is recorded last, and the next night tick returns at once.
            _view.GetZDO().Set(HashAsleep, true);
        }

        private void WakeUp(Settlement s)
        {
            // Cleared first; with no bed found, the member wakes where it lies.
            _view.GetZDO().Set(HashAsleep, false);
            Vector3 inside, door;
            if (FindBed(s, out inside, out door))
            {
                Relocate(door);
            }
            // Back to a 6-unit wander around home.
            SetPatrol(Home, 6f);
        }

        private void Relocate(Vector3 position)
        {
            // Moves both the transform and any rigidbody and zeroes its velocity, so the body
            // arrives at rest.
            _ai.StopMoving();
            transform.position = position;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = position;
                body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>Visit, or walk the road; true if one was chosen.</summary>
        private bool RunErrand(Settlement s, Vector3 centre)
        {
            // A draw of 0–9: 0–3 visits a building (40 in 100), 4–5 walks the road (20 in 100),
            // and 6–9 chooses no errand (40 in 100).
            int pick = UnityEngine.Random.Range(0, 10);
            if (pick < 4)
            {
                List<Building> others = new List<Building>();
                foreach (Building b in s.Buildings)
                {
                    // Any finished building except a farm can be visited.
                    if (b.State == BuildingState.Complete && b.Plot >= 0 && !float.IsNaN(b.GroundY)
                        && b.Kind != BuildingKind.Farm)
                    {
                        others.Add(b);
                    }
                }
                if (others.Count == 0)
                {
                    return false;
                }
                Building other = others[UnityEngine.Random.Range(0, others.Count)];
                Vector3 there = PlotPosition(s, other.Plot);
                // Stands 1.2 beyond the building's radius, on the side toward the centre, at the
                // member's current height.
                Vector3 stand = there + new Vector3(centre.x - there.x, 0.0f, centre.z - there.z).normalized * (Blueprints.Radius(other.Kind) + 1.2f);
                stand.y = transform.position.y;
                _errand = "visiting";
                // Visits last 35–55 seconds.
                _phaseUntil = Time.time + UnityEngine.Random.Range(35f, 55f);
                _errandAt = stand;
                SetPatrol(stand, 1.5f);
                // A worn track to where the settlement is going, once they have gone.
                Roads.WornTrail(s.Id, new Vector3(Home.x, 0, Home.z), new Vector3(stand.x, 0, stand.z));
                return true;
            }
            if (pick < 6)
            {
                // A point 50–85 along the settlement road; an unloaded zone or ground below 30.3
                // cancels the errand.
                Vector3 point = Roads.Along(s, UnityEngine.Random.Range(50f, 85f));
                float roadHeight;
                if (!ZoneSystem.instance.IsZoneLoaded(point) || !ZoneSystem.instance.GetGroundHeight(point, out roadHeight) || roadHeight < 30.3f)
                {
                    return false;
                }
                _errand = "on-the-road";
                // Road walks last 70–100 seconds.
                _phaseUntil = Time.time + UnityEngine.Random.Range(70f, 100f);
                _errandAt = point;
                SetPatrol(point, 2f);
                return true;
            }
            return false;
        }

        /// <summary>Trader and escort: a trip along the settlement's road.</summary>
        public void StartJourney(float at, bool arriving)
        {
            // Kept in both fields and ZDO; OnTheMove reads the ZDO again only while _journeyAt is
            // 0 or less.
            _journeyAt = at;
            _journeyIn = arriving;
            ZDO zdo = _view.GetZDO();
            zdo.Set(HashJourneyAt, at);
            zdo.Set(HashJourneyIn, arriving);
        }

        private void OnTheMove(Settlement s)
        {
            Player player = Player.m_localPlayer;
            // Mercenaries follow the local player of the client that owns them.
            if (Role == NpcRole.Mercenary)
            {
                if (player == null)
                {
                    return;
                }
                if (_ai.GetFollowTarget() != player.gameObject)
                {
                    _ai.SetFollowTarget(player.gameObject);
                }
                // left far behind: catch up, just behind the player
                if (!player.IsTeleporting() && Vector3.Distance(player.transform.position, transform.position) > 45f)
                {
                    Vector3 behind = player.transform.position - player.transform.forward * 2.5f;
                    float behindHeight;
                    if (ZoneSystem.instance.GetGroundHeight(behind, out behindHeight))
                    {
                        behind.y = behindHeight + 0.3f;
                    }
                    Relocate(behind);
                }
                return;
            }
            if (Role == NpcRole.Escort)
            {
                // Escorts follow the nearest trader of their settlement within 60 units.
                FactionMember trader = null;
                float best = 60f;
                foreach (FactionMember other in All)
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
                // With no trader near and no follow target left, the escort's expiry is set to
                // now.
                if (trader == null && _ai.GetFollowTarget() == null)
                {
                    Expire(0); // the trader is gone; so is the escort
                }
                return;
            }

            // Traders carry their Job's cargo for the whole trip.
            if (_cargo == null)
            {
                PickUpCargo(); // loaded, on the road
            }

            // Defaults to 12 along the road, heading out, when the ZDO holds nothing.
            if (_journeyAt <= 0)
            {
                ZDO zdo = _view.GetZDO();
                _journeyAt = zdo.GetFloat(HashJourneyAt, 12f);
                _journeyIn = zdo.GetBool(HashJourneyIn, false);
            }
            // Paused while alerted, fighting or talking.
            if (_ai.IsAlerted() || _ai.GetTargetCreature() != null || _talking)
            {
                return;
            }
            Vector3 along = Roads.Along(s, _journeyAt);

            // A step comes every 25 seconds or on reaching within 5 units of the current road
            // point, but only reaching the point advances progress by 14.
            if (Time.time >= _journeyNext || Utils.DistanceXZ(transform.position, along) < 5f)
            {
                _journeyNext = Time.time + 25f;
                if (Utils.DistanceXZ(transform.position, along) < 5f)
                {
                    _journeyAt += _journeyIn ? -14f : 14f;
                }
                // arrived, or the player is beyond reach: the trip ends
                bool gone = _journeyIn ? _journeyAt <= 10f : _journeyAt >= 190f;
                // The trip also ends when there is no local player, or the player is more than 140
                // units away.
                bool lost = player == null
                    || Vector3.Distance(player.transform.position, transform.position) > 140f;
                if (gone || lost)
                {
                    foreach (FactionMember other in All)
                    {
                        if (other.Role == NpcRole.Escort && other.SettlementId == SettlementId)
                        {
                            // Inbound travellers leave 12 seconds later and outbound ones at once,
                            // and the settlement's escorts share that time.
                            other.Expire(_journeyIn ? 12 : 0);
                        }
                    }
                    Expire(_journeyIn ? 12 : 0);
                    // Until then they head for the settlement centre.
                    SetPatrol(new Vector3(s.Pos.X, transform.position.y, s.Pos.Z), 3f);
                    return;
                }
                // Progress is saved so another owner resumes from the same point.
                _view.GetZDO().Set(HashJourneyAt, _journeyAt);
                SetPatrol(Roads.Along(s, _journeyAt), 1f);
            }
        }

        // ---- watchtower ----

        // the deck this man keeps to, and the foot of the tower
        private bool FindTower(Settlement s, out Vector3 deck, out Vector3 foot)
        {
            // The first finished watchtower with spawned pieces is used.
            deck = foot = Vector3.zero;
            foreach (Building b in s.Buildings)
            {
                if (b.Kind != BuildingKind.Watchtower || b.State != BuildingState.Complete
                    || b.Plot < 0 || float.IsNaN(b.GroundY) || b.SpawnedPieces == 0)
                {
                    continue;
                }
                Core.Vec2 offset;
                float rotation;
                Defs.PlotTransform(b.Plot, s.Seed, out offset, out rotation);
                Vector3 plot = new Vector3(s.Pos.X + offset.X, b.GroundY, s.Pos.Z + offset.Z);
                Quaternion face = Quaternion.Euler(0.0f, rotation, 0.0f);
                // a man's height above the wall-top deck, and under its parapet (zoff 4)
                deck = plot + face * new Vector3(0.0f, 4.6f, -0.4f);
                // The foot lies 6.5 in front of the plot along its facing, 0.3 above its ground.
                foot = plot + face * new Vector3(0.0f, 0.3f, 6.5f);
                return true;
            }
            return false;
        }

        private void LeaveTower(Settlement s)
        {
            Vector3 deck, foot;
            if (FindTower(s, out deck, out foot))
            {
                // Teleported to the foot if the tower still exists; the deck claim is freed either
                // way.
                Relocate(foot);
            }
            _onTower = false;
            ReleaseClaim();
        }

        /// <summary>Climb, or keep to the deck already reached; false to stay on the ground.</summary>
        private bool KeepTower(Settlement s)
        {
            Vector3 deck, foot;
            // With tower guards disabled or no tower standing, the guard stays on the ground.
            if (!ModConfig.TowerGuards.Value || !FindTower(s, out deck, out foot))
            {
                _onTower = false;
                return false;
            }
            if (_onTower)
            {
                // More than 3 units away horizontally, or more than 1.8 below the deck, counts as
                // no longer on it.
                if (Utils.DistanceXZ(transform.position, deck) > 3f
                    || transform.position.y < deck.y - 1.8f)
                {
                    _onTower = false; // taken away by something else
                    ReleaseClaim();
                    return false;
                }
                // up there: watch the horizon, not the camp
                if (Time.time >= _phaseUntil)
                {
                    _phaseUntil = Time.time + UnityEngine.Random.Range(12f, 25f);
                    // Every 12–25 seconds the guard faces a random compass direction.
                    TurnTo(Quaternion.Euler(0.0f, UnityEngine.Random.Range(0f, 360f), 0.0f) * Vector3.forward);
                }
                return true;
            }
            // a lone guard stays on the ground
            int guards = 0;
            // Counts guards of this settlement loaded on this client, this one included.
            foreach (FactionMember m in All)
            {
                if (m.Role == NpcRole.Guard && m.SettlementId == SettlementId)
                {
                    guards++;
                }
            }
            if (guards < 2)
            {
                return false;
            }
            // not yours yet: climb, and only then is it yours
            long key = ClaimKey(deck);
            // Claims the deck only when not already holding it; each deck takes one guard.
            if (!_hasClaim || _claim != key)
            {
                if (!TryClaim(deck, 1))
                {
                    // Another guard holds the deck, so a guard found standing on it is put back at
                    // the foot.
                    if (Utils.DistanceXZ(transform.position, deck) < 3.5f && transform.position.y > deck.y - 1.8f)
                    {
                        Relocate(foot);
                    }
                    return false;
                }
                _towerSince = Time.time;
                // Walks to the foot first.
                SetPatrol(foot, 1f);
            }
            // Climbs by teleport once within 2.5 units of the foot, or 45 seconds after claiming.
            if (Utils.DistanceXZ(transform.position, foot) > 2.5f && Time.time - _towerSince < 45f)
            {
                return true;
            }
            Relocate(deck);
            SetPatrol(deck, 0.3f);
            _onTower = true;
            // Set to -1 so the next ground duty starts a fresh patrol.
            _patrolLeg = -1;
            return true;
        }

        private void GuardDuty(Settlement s, Vector3 centre, bool night)
        {
            // the tower first; by day otherwise back to his post
            if (KeepTower(s))
            {
                return;
            }
            if (!night)
            {
                // By day the night patrol is reset once, to a 14-unit wander around home.
                if (_patrolLeg != -1)
                {
                    _patrolLeg = -1;
                    SetPatrol(Home, 14f);
                }
                return;
            }
            // night: walk the wall, leg by leg
            float radius = Defs.RingRadius[Defs.RingsByTier[(int)s.Tier] - 1] + 7f;
            if (_patrolLeg < 0 || Time.time >= _phaseUntil)
            {
                // Legs start at |Seed| mod 8 and advance one every 35 seconds around eight points
                // 45 degrees apart; for example, Seed 10 starts at leg 2, angle 90 degrees, the
                // point on the +z side of the centre.
                _patrolLeg = _patrolLeg < 0 ? Mathf.Abs(Seed) % 8 : (_patrolLeg + 1) % 8;
                _phaseUntil = Time.time + 35f;
                float a = _patrolLeg * Mathf.PI / 4f;
                _legAt = centre + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
                SetPatrol(_legAt, 3f);
            }
            else if (_ai.m_randomMoveRange > 0.5f
                     && Utils.DistanceXZ(transform.position, _legAt) < 3.5f)
            {
                // Narrows to 0.35 once within 3.5 units of the leg point.
                SetPatrol(_legAt, 0.35f);
            }

            // Someone abroad in the dark is spoken to — generate only; the player takes the action.
            Player player = Player.m_localPlayer;
            // Challenges need the night watch enabled and a local player, at most one every 4
            // seconds, and the player within 45 units (checked below).
            if (player == null || Time.time < _nextBark || !ModConfig.NightWatchOn.Value)
            {
                return;
            }
            Faction faction = SimHost.Sim.State.GetFaction(FactionId);
            if (faction == null)
            {
                return;
            }
            if (Vector3.Distance(player.transform.position, transform.position) > 45f)
            {
                return;
            }
            // NightWatch picks the text key from the settlement, faction, player and the player's
            // flat distance to the centre; null means there is nothing to say.
            string bark = NightWatch.Challenge(s, faction, player,
                Utils.DistanceXZ(player.transform.position, centre));
            if (bark == null)
            {
                return;
            }
            _nextBark = Time.time + 4f;
            Plugin.Log.LogInfo("[night watch] " + s.Name + ": " + DisplayName + " -> " + bark);
            if (bark == "night_halt")
            {
                _phaseUntil = Time.time + 20f; // hold still, as told
                // The guard holds 3 units from the player, on its own side, for 20 seconds, which
                // also delays the next leg.
                _legAt = StandBeside(player.transform.position, transform.position, 3f);
                SetPatrol(_legAt, 1.5f);
            }
            // A voice shout, from where the guard is.
            if (Chat.instance != null)
            {
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 30f, 6f,
                    "", Texts.Get(bark), false);
            }
            if (bark == "night_attack" && MessageHud.instance != null)
            {
                // A call to attack also shows a centred alarm naming the settlement.
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Texts.Get("night_alarm", Texts.Name(s.Name)));
            }
        }
    }
}
