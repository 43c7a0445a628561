/*
 * Harmony patches that tie vanilla combat, death, wear and hover text to the faction simulation.
 * Each patch looks the character up through FactionMember.Of and leaves vanilla behaviour alone
 * when no settler is involved or the simulation is inactive. IsEnemyPatch answers hostility from
 * envoy status, mercenary employment, war and grudges. The damage and death patches turn harm into
 * reputation changes sent through Net, with hit penalties throttled per faction. Settlement and
 * road pieces are marked by integers in their ZDO, and the wear and lamp patches read those marks.
 */
using System.Collections.Generic;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    // Friendship. Enemy checks read faction standing, war and grudges.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    static class IsEnemyPatch
    {
        // Returning true runs vanilla IsEnemy; returning false uses __result instead. Either
        // argument may be the settler, so each check looks at both sides.
        static bool Prefix(Character a, Character b, ref bool __result)
        {
            if (!SimHost.Active || a == null || b == null || a == b) return true;
            var ma = FactionMember.Of(a);
            var mb = FactionMember.Of(b);
            if (ma == null && mb == null) return true; // not about us
            if ((ma != null && ma.Role == NpcRole.Envoy) || (mb != null && mb.Role == NpcRole.Envoy))
            {
                __result = false; // envoys are never legitimate targets
                return false;
            }
            if (ma != null && mb != null)
            {
                // a mercenary fights those hostile to its employer
                var merc = ma.Role == NpcRole.Mercenary ? ma : (mb.Role == NpcRole.Mercenary ? mb : null);
                if (merc != null)
                {
                    // The side that is not the mercenary is judged against the employer. With
                    // employer 0, or with the local player as employer, the local player's own
                    // standing with that side decides; for any other employer the simulation's
                    // record for that player id is read. Example: a mercenary hired by the local
                    // player meets a settler whose faction is hostile to that player, so policy is
                    // true and they fight.
                    var otherSide = merc == ma ? mb : ma;
                    long employer = merc.EmployerId;
                    bool policy = (employer == 0) || (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == employer)
                        ? (Player.m_localPlayer != null && otherSide.IsHostileTo(Player.m_localPlayer))
                        : SimHost.Sim.IsHostileToPlayer(otherSide.FactionId, employer);
                    if (policy) { __result = true; return false; }
                }
                // Without mercenary policy, hostility needs war between two different factions, or
                // a grudge or defence in either direction; members of the same faction fight only
                // over grudges.
                __result = (ma.FactionId != mb.FactionId ? SimHost.Sim.AreAtWar(ma.FactionId, mb.FactionId) : false)
                    || Grudges.AngryAt(ma, b) || Grudges.AngryAt(mb, a) || Grudges.DefendsAgainst(ma, b) || Grudges.DefendsAgainst(mb, a);
                return false;
            }
            // Exactly one side is a member here; other is the non-member it is judged against.
            var f = ma ?? mb;
            var other = ma != null ? b : a;
            if (other is Player p) { __result = f.IsHostileTo(p); return false; }
            if (other.IsTamed())              // player's companion follows the player's standing
            {
                var tamedAi = other.GetComponent<MonsterAI>();
                // The owner is the tamed creature's follow target when that is a player; otherwise
                // the local player's standing is used.
                var owner = tamedAi != null ? tamedAi.GetFollowTarget() : null;
                var op = owner != null ? owner.GetComponent<Player>() : null;
                if (op == null) op = Player.m_localPlayer;
                __result = op != null && f.IsHostileTo(op);
                return false;
            }
            // targets in the water or near sea level are ignored
            if (other.IsSwimming() || other.transform.position.y < 29.5f) { __result = false; return false; }
            // A grudge or defence can make a settler hostile to a creature; without one, the
            // vanilla faction rules decide.
            if (Grudges.AngryAt(f, other) || Grudges.DefendsAgainst(f, other)) { __result = true; return false; }
            return true; // fall back to the vanilla rules
        }
    }

    // Nothing in camp decays.
    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    static class NoWearPatch
    {
        static bool Prefix(ZNetView ___m_nview)
        {
            // Returning false skips UpdateWear for any piece whose ZDO carries a settlement id or
            // a road mark; unmarked or invalid pieces wear as usual.
            return ___m_nview == null || !___m_nview.IsValid()
                || (___m_nview.GetZDO().GetInt(Materializer.HashSettlement, 0) == 0
                    && ___m_nview.GetZDO().GetInt(Roads.HashRoad, 0) == 0);
        }
    }

    // road lamps never burn out
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    static class RoadLampPatch
    {
        static void Postfix(Fireplace __instance)
        {
            var znv = __instance.GetComponent<ZNetView>();
            // Only pieces whose ZDO already carries the road mark when Awake runs get infinite
            // fuel.
            if (znv != null && znv.IsValid() && znv.GetZDO().GetInt(Roads.HashRoad, 0) != 0)
                __instance.m_infiniteFuel = true;
        }
    }

    // Faction members show their own hover text.
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    static class HoverTextPatch
    {
        static void Postfix(Character __instance, ref string __result)
        {
            var m = FactionMember.Of(__instance);
            // Replaces the vanilla text entirely rather than adding to it.
            if (m != null) __result = m.HoverText();
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class DeathPatch
    {
        /// <summary>
        /// Runs before vanilla OnDeath, so the last hit still names the killer.
        /// </summary>
        static void Prefix(Character __instance, HitData ___m_lastHit)
        {
            if (!SimHost.Active) return;
            var member = FactionMember.Of(__instance);
            var attacker = ___m_lastHit != null ? ___m_lastHit.GetAttacker() : null;
            var player = attacker as Player;

            if (member != null && attacker != null)
            {
                // Only a chief's death sets the chief flag passed to Grudges.
                Grudges.OnKilled(member, attacker, member.Role == NpcRole.Chief);
            }

            // Grudges above are fed on every member death that has an attacker, before any of the
            // branches below return.
            if (member == null)
            {
                if (__instance.IsBoss()) BossHunt.BossKilled(__instance);
                // killing a monster near a settlement helps its faction
                if (player != null) CreditMonsterKill(__instance, player);
                return;
            }

            if (member.Role == NpcRole.Raider)
            {
                if (player != null) CreditRaiderKill(member, player);
                return;
            }

            var s = SimHost.Sim.State.GetSettlement(member.SettlementId);
            if (s == null) return;

            // Temporary members report a squad loss and, when a player killed them, a reputation
            // hit in which only a Trader counts as a non-fighter. They never reach the respawn
            // request or the rewards below.
            if (Npcs.IsTemporary(member.Role))
            {
                if (member.SquadId != 0) Net.SquadLoss(member.SquadId);
                if (player != null)
                    Net.PlayerKilledMember(s, player.GetPlayerID(), member.Role != NpcRole.Trader,
                        Grudges.Witnessed(member, __instance.transform.position), false, false);
                return; // war and trade parties are not registry members
            }

            Materializer.NoteDeath(s.Id); // immediate respawn request

            if (player != null)
            {
                Rewards.ChiefKilled(member, player);
                Rewards.GuardKilled(member, player);
            }

            // Any role other than the plain villager counts as a fighter.
            bool isFighter = member.Role != NpcRole.Villager; // chief and guards
            bool isChief = member.Role == NpcRole.Chief;
            if (player != null)
            {
                bool witnessed = Grudges.Witnessed(member, __instance.transform.position);
                Net.NamePlayer(SimHost.Sim.State.GetFaction(s.FactionId), player.GetPlayerID(), player.GetPlayerName());
                Net.PlayerKilledMember(s, player.GetPlayerID(), isFighter, witnessed, isChief, true);
                // The unseen-kill notice appears only on the killer's own machine and only when no
                // witness saw the kill.
                if (!witnessed && MessageHud.instance != null && player == Player.m_localPlayer)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Texts.Get("msg_unseen_kill"));
            }
            else
            {
                // With no player killer, the faction still records the loss and, for a chief, the
                // fall.
                Net.MemberDied(s, isFighter);
                if (isChief) Net.ChiefFell(s);
            }
        }

        // a wild creature killed near a settlement earns the killer that faction's
        // thanks, unless the creature was of the faction's own kind
        static void CreditMonsterKill(Character victim, Player killer)
        {
            // Tamed creatures, players and animals earn no credit.
            if (victim.IsTamed() || victim.IsPlayer() || victim.m_faction == Character.Faction.AnimalsVeg) return;
            // Settlements are scanned in list order. Only the first one within 75 units on the
            // ground plane whose culture does not match the creature's faction is credited. A boss
            // is worth 8, anything else 1.
            foreach (var s in SimHost.Sim.State.Settlements)
            {
                if (s.Destroyed || Utils.DistanceXZ(victim.transform.position, new Vector3(s.Pos.X, 0f, s.Pos.Z)) > 75f) continue;
                var f = SimHost.Sim.State.GetFaction(s.FactionId);
                if (f == null) continue;
                var group = Defs.Culture(f.CultureId).Group;
                bool weOwnIt =
                    (group == "fuling" && victim.m_faction == Character.Faction.PlainsMonsters) ||
                    (group == "greydwarf" && victim.m_faction == Character.Faction.ForestMonsters) ||
                    (group == "draugr" && victim.m_faction == Character.Faction.Undead) ||
                    (group == "dvergr" && victim.m_faction == Character.Faction.Dverger);
                if (weOwnIt) continue;
                Net.NamePlayer(f, killer.GetPlayerID(), killer.GetPlayerName());
                Net.PlayerHelped(f, killer.GetPlayerID(), victim.IsBoss() ? 8f : 1f);
                return;
            }
        }

        // the raider's own faction takes offence; the nearest other settlement is
        // owed for helping drive them off
        static void CreditRaiderKill(FactionMember raider, Player killer)
        {
            var st = SimHost.Sim.State;
            var own = st.GetFaction(raider.FactionId);
            // The raider's own faction always takes a 2-point offence against the killer.
            if (own != null) Net.PlayerAttackedMember(own, killer.GetPlayerID(), 2f);
            // Credit goes to the first settlement in list order that belongs to another faction
            // and lies within 90 units on the ground plane. It gets 3 reputation plus its reward.
            foreach (var s in st.Settlements)
            {
                if (s.Destroyed || s.FactionId == raider.FactionId) continue;
                if (Utils.DistanceXZ(raider.transform.position, new Vector3(s.Pos.X, 0f, s.Pos.Z)) > 90f) continue;
                var f = st.GetFaction(s.FactionId);
                if (f == null) continue;
                Net.NamePlayer(f, killer.GetPlayerID(), killer.GetPlayerName());
                Net.PlayerHelped(f, killer.GetPlayerID(), 3f);
                Rewards.RaiderKilled(s, killer);
                return;
            }
        }
    }

    // Envoys never take harm.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class EnvoyUnharmedPatch
    {
        /// <summary>
        /// Low priority orders this prefix after normal-priority prefixes on Character.Damage, such
        /// as HurtPatch's.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(Character __instance)
        {
            var m = SimHost.Active ? FactionMember.Of(__instance) : null;
            // Returning false skips Damage, so an envoy never takes the hit.
            return m == null || m.Role != NpcRole.Envoy;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class HurtPatch
    {
        /// <summary>
        /// Time of the last reputation penalty, keyed by faction id, so separate factions are
        /// throttled separately.
        /// </summary>
        static readonly Dictionary<int, float> LastPenalty = new Dictionary<int, float>();

        static void Prefix(Character __instance, HitData hit)
        {
            if (!SimHost.Active || hit == null) return;
            var member = FactionMember.Of(__instance);
            if (member == null) return;
            var player = hit.GetAttacker() as Player;
            if (player == null || player != Player.m_localPlayer) return; // only the local player counts

            // LastHurt is stamped on every hit, even one that falls inside the throttle window.
            member.LastHurt = Time.time;
            // Example: hits at 10.0 and 10.2 seconds give one penalty; a hit at 10.5 gives a
            // second, since 0.5 is past 0.4.
            if (LastPenalty.TryGetValue(member.FactionId, out float last) && Time.time - last < 0.4f) return;
            LastPenalty[member.FactionId] = Time.time;

            var f = SimHost.Sim.State.GetFaction(member.FactionId);
            if (f == null) return;
            long pid = player.GetPlayerID();
            var rel = SimHost.Sim.PlayerRel(f, pid);
            // Reputation and alliance are read before the penalty, so Warnings receives the
            // standing as it was before this hit.
            float before = rel.Reputation;
            bool allied = rel.Allied;
            Net.NamePlayer(f, pid, player.GetPlayerName());
            Net.PlayerAttackedMember(f, pid, ModConfig.ReputationPerHit.Value);
            Warnings.AfterOffence(f, rel, before, allied);
        }
    }
}
