/*
 * Grants one-time relic weapons to the local player and runs the effects of relics while they are
 * held. The guard, chief and raider kill hooks and the Dvergr offer each check the faction's
 * culture and whether this prefab was already granted, then call Give. Give clones the item
 * prefab, tags the copy with its affix and marks the player's custom data so the grant never
 * repeats. Update mends a "living" weapon every few seconds, and the Harmony prefix on
 * Character.Damage heals the player for hits made with a "thirst" weapon.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    // Affix relics: each faction's fighters drop a distinct claimable weapon (one time per player),
    // and a held relic does something.
    internal static class Rewards
    {
        /// <summary>
        /// Item prefab names, which also form the suffix of the per-player "lf_given_" flag keys.
        /// </summary>
        public const string RavenAxe = "LF_RavenWingAxe";
        public const string FulingAxe = "LF_BlackgnawAxe";
        public const string DvergrAxe = "LF_RuneAxe";
        public const string GreydwarfAxe = "LF_RootAxe";
        public const string DraugrAxe = "LF_BarrowMoonAxe";
        public const string GreydwarfClub = "LF_RootClub";
        public const string GreydwarfShield = "LF_BarkShield";
        public const int ThaneStanding = 80;

        // Trophy relic and its affix dropped by a faction's chief, keyed by culture.
        private static readonly Dictionary<string, KeyValuePair<string, string>> Trophies = new Dictionary<string, KeyValuePair<string, string>>
        {
            { "fuling_horde", new KeyValuePair<string, string>(FulingAxe, "fury") },
            { "greydwarf_brood", new KeyValuePair<string, string>(GreydwarfAxe, "living") },
            { "draugr_court", new KeyValuePair<string, string>(DraugrAxe, "thirst") }
        };

        /// <summary>
        /// Game time at which Update next mends, which limits mending to once every five seconds.
        /// </summary>
        private static float _nextMend;

        // recent raider kills per camp
        private static readonly Dictionary<int, KeyValuePair<float, int>> RavenRaids = new Dictionary<int, KeyValuePair<float, int>>();
        /// <summary>
        /// Clears only the open raid windows; the one-time grant flags live in player custom data
        /// and are not touched here.
        /// </summary>
        public static void Reset() { RavenRaids.Clear(); }

        public static bool Has(Player player, string prefab)
        {
            // Only the presence of the key counts; its stored value is never read.
            return player != null && player.m_customData.ContainsKey("lf_given_" + prefab);
        }

        public static bool Give(Player player, string prefab, string affix, Faction from, Vector3 dropAt)
        {
            // An unknown prefab name leaves proto null, so Give grants nothing and returns false.
            GameObject proto = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (player == null || proto == null || Has(player, prefab))
            {
                return false;
            }
            // Works on a clone, so the affix, stack and durability changes below stay off the
            // prefab's shared item data.
            ItemDrop.ItemData item = proto.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = proto;
            item.m_stack = 1;
            item.m_customData["lf_relic"] = affix;
            // Set after the relic tag, so the maximum already includes the property, doubled for
            // a lasting item.
            item.m_durability = item.GetMaxDurability();
            item.m_crafterName = Texts.FactionName(from);
            // The flag is set before the inventory attempt, so the relic counts as given even when
            // it ends up dropped on the ground.
            player.m_customData["lf_given_" + prefab] = "1";
            // Only the local player's inventory is tried; for any other player, or when AddItem
            // fails, the item is dropped one unit above dropAt.
            if (player == Player.m_localPlayer && player.GetInventory().AddItem(item))
            {
                return true;
            }
            ItemDrop.DropItem(item, 1, dropAt + Vector3.up, Quaternion.identity);
            return true;
        }

        // a guard of a living camp falls.
        public static void GuardKilled(FactionMember guard, Player killer)
        {
            // Random.value lies in [0,1], so roughly one qualifying guard kill in four continues
            // past this line.
            if (guard.Role != NpcRole.Guard || killer != Player.m_localPlayer || UnityEngine.Random.value >= 0.25f)
            {
                return;
            }
            Faction faction = SimHost.Sim.State.GetFaction(guard.FactionId);
            if (faction == null || faction.CultureId != "greydwarf_brood")
            {
                return;
            }
            // The club comes first. Once it is owned, the shield is offered, and once both are
            // owned nothing drops. For example, the first lucky kill gives a "lasting" club and
            // the next gives a "stout" shield.
            bool club = !Has(killer, GreydwarfClub);
            if (!club && Has(killer, GreydwarfShield))
            {
                return;
            }
            if (Give(killer, club ? GreydwarfClub : GreydwarfShield, club ? "lasting" : "stout", faction, guard.transform.position) && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get(club ? "msg_trophy_club" : "msg_trophy_shield", Texts.FactionName(faction)));
            }
        }

        public static void ChiefKilled(FactionMember chief, Player killer)
        {
            if (chief.Role != NpcRole.Chief || killer != Player.m_localPlayer)
            {
                return;
            }
            Faction faction = SimHost.Sim.State.GetFaction(chief.FactionId);
            KeyValuePair<string, string> trophy;
            // Only cultures listed in Trophies reward a chief kill, e.g. fuling_horde gives
            // FulingAxe with the "fury" affix.
            if (faction == null || !Trophies.TryGetValue(faction.CultureId, out trophy) || Has(killer, trophy.Key))
            {
                return;
            }
            if (Give(killer, trophy.Key, trophy.Value, faction, chief.transform.position) && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_trophy", Texts.FactionName(faction)));
            }
        }

        public static void RaiderKilled(Settlement near, Player killer)
        {
            if (killer != Player.m_localPlayer || near == null || Has(killer, RavenAxe))
            {
                return;
            }
            Faction faction = SimHost.Sim.State.GetFaction(near.FactionId);
            if (faction == null || faction.CultureId != "clan_raven")
            {
                return;
            }
            KeyValuePair<float, int> raids;
            // The first kill opens a 600-second window for the camp, and an expired window starts
            // over at zero. Example: a kill at t=100 sets the deadline to 700 with count 1. A
            // second kill at t=650 reaches 2 and awards the axe, while one at t=800 starts again
            // at 1.
            if (!RavenRaids.TryGetValue(near.Id, out raids) || Time.time > raids.Key)
            {
                raids = new KeyValuePair<float, int>(Time.time + 600f, 0);
            }
            int kills = raids.Value + 1;
            // Keeps the original deadline, so later kills do not extend the window.
            RavenRaids[near.Id] = new KeyValuePair<float, int>(raids.Key, kills);
            if (kills < 2)
            {
                return;
            }
            RavenRaids.Remove(near.Id);
            if (Give(killer, RavenAxe, "keen", faction, killer.transform.position) && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_jarl_gift", Texts.Name(near.Name)));
            }
        }

        // An allied Dvergr hold at 80 reputation or more offers a named axe once.
        public static bool ThaneWillGive(Faction f, PlayerRelation rel, Player player)
        {
            // Alliance, reputation of at least ThaneStanding and not yet owning the axe must all
            // hold.
            return f != null && f.CultureId == "dvergr_hold" && rel.Allied
                && rel.Reputation >= ThaneStanding && !Has(player, DvergrAxe);
        }

        public static bool ThaneGift(Faction f, Player player)
        {
            // Relies only on Give's one-time check; alliance and standing are checked solely by
            // ThaneWillGive.
            return Give(player, DvergrAxe, "lasting", f, player.transform.position);
        }

        public static void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Time.time < _nextMend)
            {
                return;
            }
            // The timer is reset before the affix check, so holding a weapon without this affix
            // still waits five seconds before the next check.
            _nextMend = Time.time + 5f;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (Wares.AffixOf(weapon) != "living")
            {
                return;
            }
            float max = weapon.GetMaxDurability();
            // Restores 2% of maximum durability per tick, capped at the maximum. For example, with
            // a maximum of 200 each tick adds 4, and 198 goes to 200.
            weapon.m_durability = Mathf.Min(max, weapon.m_durability + max * 0.02f);
        }
    }

    // Blades that thirst for blood heal the local player by a little of every hit they land.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class ThirstPatch
    {
        /// <summary>
        /// Runs before every Character.Damage call, so hits not made by the local player with a
        /// thirst weapon are filtered out.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (hit == null || player == null || hit.GetAttacker() != player || Wares.AffixOf(player.GetCurrentWeapon()) != "thirst")
            {
                return;
            }
            // Heals 5% of the hit's total before the target's own Damage runs. A 40-damage hit
            // heals 2.
            float damage = hit.GetTotalDamage();
            if (damage > 0f)
            {
                player.Heal(damage * 0.05f);
            }
        }
    }
}
