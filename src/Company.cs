/*
 * The faction people who come and go with the player: hired fighters and caravans. HireReply
 * spawns two fighters of a settlement who follow the player for some minutes, for HirePrice coins,
 * while the fighters at the player's back stay within a limit set by the player's standing.
 * Update, called every frame by the Materializer, now and then sends a trader with two escorts
 * out along the road of a settlement near the local player, or brings one in by it; FactionMember
 * walks them and expires them at the journey's end. PortalFollowPatch takes an employer's fighters
 * along through a teleport. Nothing spawned is kept here, so Reset only forgets the timers.
 */
using System.Collections.Generic;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    internal static class Company
    {
        /// <summary>How near the local player must be to a settlement's centre for its caravans to come and go.</summary>
        const float CaravanRange = 100f;
        /// <summary>
        /// How far along the road an arriving caravan appears; a trader gives up its journey
        /// beyond 140 m from the player, so this stays well inside it.
        /// </summary>
        const float ArriveFrom = 100f;
        /// <summary>
        /// Seconds a caravan member may live at most; FactionMember ends it sooner, when the
        /// journey is done.
        /// </summary>
        const double CaravanSeconds = 900;

        /// <summary>The earliest Time.time of the next look for caravans.</summary>
        static float _next;
        /// <summary>Per settlement id, the earliest Time.time of its next caravan.</summary>
        static readonly Dictionary<int, float> NextCaravan = new Dictionary<int, float>();

        public static void Reset()
        {
            _next = 0f;
            NextCaravan.Clear();
        }

        /// <summary>Coins for two fighters; a bigger settlement arms its fighters better and asks more.</summary>
        public static int HirePrice(Settlement s) => 60 + 30 * (int)s.Tier;

        /// <summary>
        /// Hires two fighters of the settlement to follow the player and returns the reply, already
        /// in the player's language. With free set, no coins are asked or taken.
        /// </summary>
        public static string HireReply(Settlement s, Player player, bool free)
        {
            var f = SimHost.Sim.State.GetFaction(s.FactionId);
            long pid = player.GetPlayerID();
            // An ally may have the whole limit at their back and keeps the fighters half as long
            // again; a friend two thirds of the limit (never under two) for the set minutes;
            // anyone else two, for two thirds of the minutes. With the defaults: 6 for 22.5
            // minutes, 4 for 15, 2 for 10.
            var standing = SimHost.Sim.GetStanding(f, pid);
            int limit = ModConfig.HiredLimit.Value;
            float minutes = ModConfig.HireMinutes.Value;
            if (standing == Standing.Allied) minutes *= 1.5f;
            else if (standing == Standing.Friendly) limit = Mathf.Max(2, limit * 2 / 3);
            else
            {
                limit = 2;
                minutes *= 2f / 3f;
            }

            // Fighters already following this player, from anywhere, and those out from this
            // settlement, for anyone.
            int hired = 0, away = 0;
            foreach (var m in FactionMember.All)
            {
                if (m.Role != NpcRole.Mercenary) continue;
                if (m.EmployerId == pid) hired++;
                if (m.SettlementId == s.Id) away++;
            }
            if (hired + 2 > limit) return Texts.Get("r_hire_full");
            // Two go only while the settlement counts two soldiers not already out with someone.
            if (s.Destroyed || s.Soldiers - away < 2f) return Texts.Get("r_hire_none");
            var inv = player.GetInventory();
            int price = HirePrice(s);
            if (!free && inv.CountItems("$item_coins") < price) return Texts.Get("r_hire_poor");

            var prefab = Npcs.PrefabFor(f);
            int sent = 0;
            for (int i = 0; i < 2 && prefab != null; i++)
            {
                // One 2.5 m and one 4 m behind the player.
                var spot = player.transform.position - player.transform.forward * (2.5f + i * 1.5f);
                var member = Spawn(prefab, spot, s, NpcRole.Mercenary, minutes * 60f);
                if (member == null) continue;
                member.SetEmployer(player);
                sent++;
            }
            // Coins are taken only when someone came.
            if (sent == 0) return Texts.Get("r_hire_none");
            if (!free) inv.RemoveItem("$item_coins", price);
            return Texts.Get("r_hired", Mathf.RoundToInt(minutes));
        }

        /// <summary>
        /// Every 5 s looks at the settlements with a road within CaravanRange of the local player
        /// that this peer builds for. A settlement's first caravan comes 30 to 90 s after it is
        /// first seen near, each next one 4 to 8 minutes after the last one sent, and none while a
        /// trader of it is still about.
        /// </summary>
        public static void Update()
        {
            if (!ModConfig.Caravans.Value || Time.time < _next) return;
            _next = Time.time + 5f;
            var me = Player.m_localPlayer;
            if (me == null) return;
            foreach (var s in SimHost.Sim.State.Settlements)
            {
                if (s.Destroyed || !Roads.HasRoad(s) || !Net.IsBuilder(s)) continue;
                if (Utils.DistanceXZ(me.transform.position, new Vector3(s.Pos.X, 0f, s.Pos.Z)) > CaravanRange) continue;
                if (!NextCaravan.TryGetValue(s.Id, out float due))
                {
                    NextCaravan[s.Id] = Time.time + Random.Range(30f, 90f);
                    continue;
                }
                if (Time.time < due || TraderAbout(s) || !Send(s, Random.Range(0, 2) == 0)) continue;
                NextCaravan[s.Id] = Time.time + Random.Range(240f, 480f);
            }
        }

        static bool TraderAbout(Settlement s)
        {
            foreach (var m in FactionMember.All)
                if (m.Role == NpcRole.Trader && m.SettlementId == s.Id) return true;
            return false;
        }

        /// <summary>
        /// A trader and two escorts on the settlement's road: leaving from 12 m out, or arriving
        /// from ArriveFrom. False when no trader could be placed, as where the road's area is not
        /// ready; Update then tries again on its next look.
        /// </summary>
        static bool Send(Settlement s, bool arriving)
        {
            var prefab = Npcs.PrefabFor(SimHost.Sim.State.GetFaction(s.FactionId));
            float at = arriving ? ArriveFrom : 12f;
            var road = Roads.Along(s, at);
            if (prefab == null || !ZNetScene.instance.IsAreaReady(road)) return false;
            var trader = Spawn(prefab, road, s, NpcRole.Trader, CaravanSeconds);
            if (trader == null) return false;
            trader.StartJourney(at, arriving);
            // The escorts stand up to 3 m either way of the trader.
            for (int i = 0; i < 2; i++)
                Spawn(prefab, road + new Vector3(Random.Range(-3f, 3f), 0f, Random.Range(-3f, 3f)), s, NpcRole.Escort, CaravanSeconds);
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    Texts.Get(arriving ? "msg_caravan_in" : "msg_caravan_out", Texts.Name(s.Name)));
            return true;
        }

        /// <summary>
        /// One member of the settlement in the given role at the spot (Materializer.SpawnAt), removed
        /// once the seconds have passed; null where it could not be placed.
        /// </summary>
        static FactionMember Spawn(GameObject prefab, Vector3 spot, Settlement s, NpcRole role, double seconds)
        {
            var member = Materializer.SpawnAt(prefab, spot, s, role);
            if (member != null) member.Expire(seconds);
            return member;
        }
    }

    /// <summary>
    /// A player the game teleports takes the fighters they hired along, each to its own spot
    /// around the destination.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    static class PortalFollowPatch
    {
        static void Postfix(Player __instance, Vector3 pos, bool __result)
        {
            // A refused teleport leaves them where they are.
            if (!__result || !SimHost.Active) return;
            long pid = __instance.GetPlayerID();
            int index = 0;
            foreach (var m in FactionMember.All)
                if (m.Role == NpcRole.Mercenary && m.EmployerId == pid) m.FollowThroughPortal(pos, index++);
        }
    }
}
