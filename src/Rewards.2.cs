using System.Collections.Generic;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Deed-gated weapons: the raven axe for beating back raiders near the ravens, a trophy
    /// axe off a people's chief, the root club off a brood guard, and the Dvergr axe the
    /// Thane gives a close ally. A "living" weapon slowly mends in hand; a "thirst" weapon
    /// heals its wielder on each blow.
    /// </summary>
    internal static class Rewards
    {
        public const string RavenAxe = "LF_RavenWingAxe";
        public const string FulingAxe = "LF_BlackgnawAxe";
        public const string DvergrAxe = "LF_RuneAxe";
        public const string GreydwarfAxe = "LF_RootAxe";
        public const string DraugrAxe = "LF_BarrowMoonAxe";
        public const string GreydwarfClub = "LF_RootClub";
        public const int ThaneStanding = 80;

        // A chief's trophy by culture: the weapon and its affix.
        private static readonly Dictionary<string, KeyValuePair<string, string>> Trophies
            = new Dictionary<string, KeyValuePair<string, string>>
        {
            { "fuling_horde", new KeyValuePair<string, string>(FulingAxe, "fury") },
            { "greydwarf_brood", new KeyValuePair<string, string>(GreydwarfAxe, "living") },
            { "draugr_court", new KeyValuePair<string, string>(DraugrAxe, "thirst") },
        };

        // Per settlement: when the current raid ends, and how many raiders fell in it.
        private static readonly Dictionary<int, KeyValuePair<float, int>> RavenRaids
            = new Dictionary<int, KeyValuePair<float, int>>();

        private static float _nextMend;

        public static void Reset() => RavenRaids.Clear();

        public static bool Has(Player player, string prefab)
            => player != null && player.m_customData.ContainsKey("lf_given_" + prefab);

        // dropAt: where to put it if it does not go into the local player's inventory.
        public static bool Give(Player player, string prefab, string affix, Faction from, Vector3 dropAt)
        {
            GameObject prefabObj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (player == null || prefabObj == null || Has(player, prefab)) return false;
            var item = prefabObj.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefabObj;
            item.m_stack = 1;
            item.m_customData["lf_relic"] = affix;
            item.m_durability = item.GetMaxDurability();
            item.m_crafterName = Core.Texts.FactionName(from);
            player.m_customData["lf_given_" + prefab] = "1";
            if (player == Player.m_localPlayer && player.GetInventory().AddItem(item)) return true;
            ItemDrop.DropItem(item, 1, dropAt + Vector3.up, Quaternion.identity);
            return true;
        }

        // ---------- the brood's club ----------

        public static void GuardKilled(FactionMember guard, Player killer)
        {
            if (guard.Role != NpcRole.Guard || killer != Player.m_localPlayer || Has(killer, GreydwarfClub)) return;
            // Not every one of them is carrying one.
            if (Random.value >= 0.25f) return;
            Faction f = SimHost.Sim.State.GetFaction(guard.FactionId);
            if (f == null || f.CultureId != "greydwarf_brood") return;
            if (Give(killer, GreydwarfClub, "lasting", f, guard.transform.position)
                && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Core.Texts.Get("msg_trophy_club", Core.Texts.FactionName(f)));
        }

        // ---------- the chief's trophy ----------

        public static void ChiefKilled(FactionMember chief, Player killer)
        {
            if (chief.Role != NpcRole.Chief || killer != Player.m_localPlayer) return;
            Faction f = SimHost.Sim.State.GetFaction(chief.FactionId);
            if (f == null || !Trophies.TryGetValue(f.CultureId, out KeyValuePair<string, string> trophy)
                || Has(killer, trophy.Key)) return;
            // At the chief's feet.
            if (Give(killer, trophy.Key, trophy.Value, f, chief.transform.position) && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Core.Texts.Get("msg_trophy", Core.Texts.FactionName(f)));
        }

        // the ravens' axe, for two raiders felled in one raid
        public static void RaiderKilled(Settlement near, Player killer)
        {
            if (killer != Player.m_localPlayer || near == null || Has(killer, RavenAxe)) return;
            Faction ravens = SimHost.Sim.State.GetFaction(near.FactionId);
            if (ravens == null || ravens.CultureId != "clan_raven") return;
            KeyValuePair<float, int> rec;
            if (!RavenRaids.TryGetValue(near.Id, out rec) || Time.time > rec.Key)
                rec = new KeyValuePair<float, int>(Time.time + 600f, 0);  // ten minutes, or a fresh raid
            int n = rec.Value + 1;
            RavenRaids[near.Id] = new KeyValuePair<float, int>(rec.Key, n);
            if (n < 2) return;
            RavenRaids.Remove(near.Id);
            if (Give(killer, RavenAxe, "keen", ravens, killer.transform.position) && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Core.Texts.Get("msg_jarl_gift", Core.Texts.Name(near.Name)));
        }

        // ---------- the Thane ----------

        public static bool ThaneWillGive(Faction f, PlayerRelation rel, Player player)
            => f != null && f.CultureId == "dvergr_hold" && rel.Allied
               && rel.Reputation >= ThaneStanding && !Has(player, DvergrAxe);

        public static bool ThaneGift(Faction f, Player player)
            => Give(player, DvergrAxe, "lasting", f, player.transform.position);

        // ---------- living weapons mend ----------

        public static void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Time.time < _nextMend) return;
            _nextMend = Time.time + 5f;
            var w = player.GetCurrentWeapon();
            if (Wares.AffixOf(w) != "living") return;
            float max = w.GetMaxDurability();
            // 2% of full durability every five seconds.
            w.m_durability = Mathf.Min(max, w.m_durability + max * 0.02f);
        }
    }

    /// <summary>Thirst: a blow gives a little of the damage back as health.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class ThirstPatch
    {
        private static void Prefix(HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (hit == null || player == null || hit.GetAttacker() != player
                || Wares.AffixOf(player.GetCurrentWeapon()) != "thirst") return;
            float d = hit.GetTotalDamage();
            if (d > 0f) player.Heal(d * 0.05f, true);
        }
    }
}
