using System;
using System.Collections.Generic;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    // Player bounty contracts. A faction offers the first boss the player hasn't been paid for
    // (never the boss its own culture is kin to); the hunter slays it near the local player,
    // returns, and claims: the settlement pays coins out of its stock and the hunter's standing
    // with that faction rises. Any boss kill also shifts standing with every faction.
    internal static class BossHunt
    {
        private const string HuntKey = "lf_hunt";
        private const string DoneKey = "lf_hunt_done";
        private const string PaidKey = "lf_hunt_paid_"; // suffix = boss: each boss pays once per player

        // later bosses pay more: 150 coins per rank in Bosses
        public static int Bounty(string boss)
        {
            return 150 * (Array.IndexOf(Bosses, boss) + 1);
        }

        public static string BossName(string boss)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(boss) : null;
            Character c = prefab != null ? prefab.GetComponent<Character>() : null;
            if (c == null || Localization.instance == null) return boss;
            return Localization.instance.Localize(c.m_name);
        }

        public static bool OffersHunts(Faction f)
        {
            return f != null && Defs.Culture(f.CultureId).Group != "greydwarf";
        }

        public static string Offer(Faction f, Player player)
        {
            string kin;
            Kin.TryGetValue(f.CultureId, out kin);
            foreach (string b in Bosses)
            {
                if (b == kin || player.m_customData.ContainsKey(PaidKey + b)) continue;
                return b;
            }
            return null;
        }

        public static KeyValuePair<string, int>? Current(Player player)
        {
            string v;
            if (player == null || !player.m_customData.TryGetValue(HuntKey, out v)) return null;
            string[] p = v.Split('|');
            int id;
            if (p.Length < 2 || !int.TryParse(p[1], out id)) return null;
            return new KeyValuePair<string, int>(p[0], id);
        }

        public static bool Done(Player player)
        {
            KeyValuePair<string, int>? h = Current(player);
            string d;
            return h != null && player.m_customData.TryGetValue(DoneKey, out d) && d == h.Value.Key;
        }

        public static void Take(Player player, Faction f, string boss)
        {
            player.m_customData[HuntKey] = boss + "|" + f.Id;
            player.m_customData.Remove(DoneKey);
        }

        // Pays the bounty out of the settlement's coin stock; coins that don't fit the
        // inventory drop at the player's feet.
        public static bool Claim(Player player, Settlement s, Faction f)
        {
            KeyValuePair<string, int>? h = Current(player);
            if (h == null || !Done(player) || h.Value.Value != f.Id) return false;
            int pay = Bounty(h.Value.Key);
            if (s.Stock[(int)Res.Coins] < pay) return false;
            GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
            if (coins == null) return false;
            Net.AddStock(s, Res.Coins, -pay);
            int left = pay;
            while (left > 0)
            {
                int n = Mathf.Min(left, 999);
                if (!player.GetInventory().AddItem(coins, n))
                    ItemDrop.DropItem(coins.GetComponent<ItemDrop>().m_itemData.Clone(), n, player.transform.position + Vector3.up, Quaternion.identity);
                left -= n;
            }
            Net.AddReputation(f, player.GetPlayerID(), 10f);
            player.m_customData[PaidKey + h.Value.Key] = "1";
            player.m_customData.Remove(HuntKey);
            player.m_customData.Remove(DoneKey);
            return true;
        }

        // Kin cultures lose 25 standing when their own boss dies; humans gain 10, others 5.
        public static void BossKilled(Character boss)
        {
            Player player = Player.m_localPlayer;
            if (!SimHost.Active || player == null || Utils.DistanceXZ(player.transform.position, boss.transform.position) > 100f) return;
            string name = Utils.GetPrefabName(boss.gameObject);
            if (Array.IndexOf(Bosses, name) < 0) return;

            KeyValuePair<string, int>? h = Current(player);
            if (h != null && h.Value.Key == name) player.m_customData[DoneKey] = name;

            long id = player.GetPlayerID();
            foreach (Faction f in SimHost.Sim.State.Factions)
            {
                if (f.Eliminated) continue;
                string kin;
                string group = Defs.Culture(f.CultureId).Group;
                float rep = Kin.TryGetValue(f.CultureId, out kin)
                    ? (kin == name ? -25f : 0f)
                    : (group == "human" ? 10f : 5f);
                if (rep != 0f) Net.AddReputation(f, id, rep);
            }
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_boss_slain", new object[] { BossName(name) }), 0, null, false, true);
        }

        private static readonly string[] Bosses = { "Eikthyr", "gd_king", "Bonemass",
            "Dragon", "GoblinKing", "SeekerQueen", "Fader" };

        // culture id -> the boss their faction will not hunt
        private static readonly Dictionary<string, string> Kin = new Dictionary<string, string>
        {
            { "greydwarf_brood", "gd_king" },
            { "draugr_court", "Bonemass" },
            { "fuling_horde", "GoblinKing" },
        };
    }
}
