/*
 * Hooks vanilla combat, death, damage and building-wear methods so the faction simulation decides
 * hostility and hears about player deeds. Most prefixes return true, letting vanilla code run
 * unchanged, unless the simulation is active and a FactionMember or a settlement or road tag on
 * the ZDO is involved. Deaths, hits and property damage become reputation changes through Net,
 * plus reward checks in Rewards. Two rate limiters keep state between calls: per-faction
 * timestamps for hits on people, and one shared timestamp for damage to buildings.
 */
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    internal static class IsEnemyPatch
    {
        /// <summary>
        /// Returning false skips vanilla IsEnemy and uses __result. Returning true hands the pair
        /// back to vanilla, which happens when neither is a member, or when a member faces an
        /// untamed non-player creature.
        /// </summary>
        private static bool Prefix(Character a, Character b, ref bool __result)
        {
            // Null characters, a character compared with itself, or an idle simulation are left
            // entirely to vanilla.
            if (!SimHost.Active || a == null || b == null || a == b) return true;
            var ma = FactionMember.Of(a);
            var mb = FactionMember.Of(b);
            if (ma == null && mb == null) return true;

            if (ma != null && mb != null)
            {
                // A mercenary fights whoever of ours is hostile to the player.
                FactionMember merc = ma.Role == NpcRole.Mercenary ? ma : (mb.Role == NpcRole.Mercenary ? mb : null);
                // Without a local player, such as on a dedicated server, the mercenary rule is
                // skipped and only the war rule applies.
                if (merc != null && Player.m_localPlayer != null)
                {
                    FactionMember second = merc == ma ? mb : ma;
                    // A mercenary and a villager whose faction is hostile to the player are
                    // enemies even when their factions are at peace.
                    if (second.IsHostileTo(Player.m_localPlayer)) { __result = true; return false; }
                }
                // Members of the same faction are never enemies here, because the equality check
                // comes before the war lookup.
                __result = ma.FactionId != mb.FactionId && SimHost.Sim.AreAtWar(ma.FactionId, mb.FactionId);
                return false;
            }

            // One of them is ours: hostility is decided by the member.
            FactionMember member = ma != null ? ma : mb;
            Character other = ma != null ? b : a;
            var player = other as Player;
            if (player != null) { __result = member.IsHostileTo(player); return false; }

            // A tamed creature counts as the local player's side, so it is hostile exactly when
            // the member is hostile to that player.
            if (other.IsTamed())
            {
                __result = Player.m_localPlayer != null && member.IsHostileTo(Player.m_localPlayer);
                return false;
            }
            return true;
        }
    }

    /// <summary>Settlement pieces do not wear away in the rain.</summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    internal static class NoWearPatch
    {
        private static bool Prefix(ZNetView ___m_nview)
        {
            // A nonzero settlement id or road flag on the ZDO returns false, which skips
            // UpdateWear for that piece.
            if (___m_nview == null || !___m_nview.IsValid()) return true;
            // A settlement's walls and a road do not weather in the rain.
            return ___m_nview.GetZDO().GetInt(Materializer.HashSettlement, 0) == 0
                   && ___m_nview.GetZDO().GetInt(Roads.HashRoad, 0) == 0;
        }
    }

    /// <summary>Lanterns along her roads are never out.</summary>
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake))]
    internal static class RoadLampPatch
    {
        private static void Postfix(Fireplace __instance)
        {
            var nview = __instance.GetComponent<ZNetView>();
            // Marking only road-tagged fireplaces means settlement hearths and player-built fires
            // still burn fuel.
            if (nview != null && nview.IsValid() && nview.GetZDO().GetInt(Roads.HashRoad, 0) != 0)
                __instance.m_infiniteFuel = true;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    internal static class HoverTextPatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            var m = FactionMember.Of(__instance);
            // The member's text replaces the vanilla hover text instead of adding to it.
            if (m != null) __result = m.HoverText();
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class DeathPatch
    {
        private static void Prefix(Character __instance, HitData ___m_lastHit)
        {
            if (!SimHost.Active) return;
            var member = FactionMember.Of(__instance);
            // Only a Player counts as a killer. Deaths from creatures, falls or other sources
            // leave killer null.
            var killer = ___m_lastHit != null ? ___m_lastHit.GetAttacker() as Player : null;

            // A boss death is reported whoever caused it, but a monster kill earns credit only
            // with a player killer.
            if (member == null)
            {
                // A monster is felled — which may be what the late-game board is asking for.
                if (__instance.IsBoss()) BossHunt.BossKilled(__instance);
                if (killer != null) CreditMonsterKill(__instance, killer);
                return;
            }

            if (member.Role == NpcRole.Raider)
            {
                // Killing a raider helps the settlement nearby.
                if (killer != null) CreditRaiderKill(member, killer);
                return;
            }

            Settlement home = SimHost.Sim.State.GetSettlement(member.SettlementId);
            if (home == null) return;
            // Temporary roles are those ordered at or after Trader in the enum. The last argument
            // is true for every temporary role except Trader.
            if (Npcs.IsTemporary(member.Role))
            {
                // A temporary joiner lost because they were beaten is not a casualty — but
                // being killed gravely cools them toward the one who did it.
                if (killer != null) Net.PlayerKilledMember(home, killer.GetPlayerID(), member.Role != NpcRole.Trader);
                return;
            }
            // The death is noted for the settlement whether or not a player did it.
            Materializer.NoteDeath(home.Id);
            // Each reward method checks the role itself (Chief or Guard), so at most one of them
            // can act for this death.
            if (killer != null) { Rewards.ChiefKilled(member, killer); Rewards.GuardKilled(member, killer); }
            // Any role other than Worker counts as a major loss.
            bool major = member.Role != NpcRole.Worker;
            if (killer != null)
            {
                // The killer's name is remembered.
                Net.NamePlayer(SimHost.Sim.State.GetFaction(home.FactionId), killer.GetPlayerID(), killer.GetPlayerName());
                Net.PlayerKilledMember(home, killer.GetPlayerID(), major);
            }
            else Net.MemberDied(home, major);
        }

        private static void CreditMonsterKill(Character victim, Player killer)
        {
            // Someone's own pet, a player, or a mere animal does not help them.
            if (victim.IsTamed() || victim.IsPlayer() || victim.m_faction == Character.Faction.AnimalsVeg) return;
            var state = SimHost.Sim.State;
            foreach (Settlement s in state.Settlements)
            {
                if (s.Destroyed) continue;
                var p = s.Pos;
                // Only horizontal distance counts, because the settlement's height is replaced
                // with 0. Credit goes to the first settlement in list order within 75 units, not
                // the nearest one.
                if (Utils.DistanceXZ(victim.transform.position, new Vector3(p.X, 0, p.Z)) > 75f) continue;
                Faction f = state.GetFaction(s.FactionId);
                if (f == null) continue;
                // Their own kind: killing them is no help.
                string group = Defs.Culture(f.CultureId).Group;
                // A settlement whose culture group matches the victim's vanilla faction gains
                // nothing, and the loop moves on to the next settlement.
                bool theirs = (group == "fuling" && victim.m_faction == Character.Faction.PlainsMonsters)
                           || (group == "greydwarf" && victim.m_faction == Character.Faction.ForestMonsters)
                           || (group == "draugr" && victim.m_faction == Character.Faction.Undead)
                           || (group == "dvergr" && victim.m_faction == Character.Faction.Dverger);
                if (theirs) continue;
                Net.NamePlayer(f, killer.GetPlayerID(), killer.GetPlayerName());
                // A boss is worth 8 and any other monster 1. Only one faction is credited per
                // kill.
                Net.PlayerHelped(f, killer.GetPlayerID(), victim.IsBoss() ? 8f : 1f);
                return;
            }
        }

        private static void CreditRaiderKill(FactionMember raider, Player killer)
        {
            var state = SimHost.Sim.State;
            Faction raiders = state.GetFaction(raider.FactionId);
            // The raider's own faction always records the attack, even when no settlement is near
            // enough to benefit.
            if (raiders != null) Net.PlayerAttackedMember(raiders, killer.GetPlayerID());
            // Helping the nearest settlement that does not raid.
            foreach (Settlement s in state.Settlements)
            {
                // The raider's own settlements are skipped. The first other settlement within 90
                // units gets +3 and may grant the raven axe.
                if (s.Destroyed || s.FactionId == raider.FactionId) continue;
                var p = s.Pos;
                if (Utils.DistanceXZ(raider.transform.position, new Vector3(p.X, 0, p.Z)) > 90f) continue;
                Faction f = state.GetFaction(s.FactionId);
                if (f == null) continue;
                Net.NamePlayer(f, killer.GetPlayerID(), killer.GetPlayerName());
                Net.PlayerHelped(f, killer.GetPlayerID(), 3f);
                Rewards.RaiderKilled(s, killer);
                return;
            }
        }
    }

    /// <summary>Hurting one of a people is noticed.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class HurtPatch
    {
        /// <summary>
        /// Keyed by FactionId and never cleared, so the 3-second window carries across separate
        /// fights with the same faction.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> LastPenalty
            = new System.Collections.Generic.Dictionary<int, float>();

        private static void Prefix(Character __instance, HitData hit)
        {
            if (!SimHost.Active || hit == null) return;
            var member = FactionMember.Of(__instance);
            if (member == null) return;
            var attacker = hit.GetAttacker() as Player;
            if (attacker == null) return;
            // LastHurt is updated on every player hit, including hits that the rate limit blocks
            // below.
            member.LastHurt = Time.time;

            // The penalty is rate-limited per faction, so a long fight counts as one
            // blow every few seconds.
            if (LastPenalty.TryGetValue(member.FactionId, out float last) && Time.time - last < 3f) return;
            LastPenalty[member.FactionId] = Time.time;
            Faction f = SimHost.Sim.State.GetFaction(member.FactionId);
            if (f == null) return;
            Net.NamePlayer(f, attacker.GetPlayerID(), attacker.GetPlayerName());
            Net.PlayerAttackedMember(f, attacker.GetPlayerID());
        }
    }

    /// <summary>Chopping a people's own walls, goods chest or forge down fights them.</summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    internal static class PropertyDamagePatch
    {
        /// <summary>
        /// One timestamp is shared by all settlements, so damaging two peoples' buildings within 5
        /// seconds gives only one penalty. The starting value of -999 lets the first hit through.
        /// </summary>
        private static float _lastPenalty = -999f;

        private static void Prefix(ZNetView ___m_nview, HitData hit)
        {
            if (!SimHost.Active || hit == null || ___m_nview == null || !___m_nview.IsValid()) return;
            // A settlement id of 0 marks a piece that belongs to no settlement.
            int sid = ___m_nview.GetZDO().GetInt(Materializer.HashSettlement, 0);
            if (sid == 0) return;
            var attacker = hit.GetAttacker() as Player;
            if (attacker == null || Time.time - _lastPenalty < 5f) return;  // swinging is a blow, not a count
            _lastPenalty = Time.time;
            Settlement s = SimHost.Sim.State.GetSettlement(sid);
            Faction f = s != null ? SimHost.Sim.State.GetFaction(s.FactionId) : null;
            if (f == null) return;
            Net.NamePlayer(f, attacker.GetPlayerID(), attacker.GetPlayerName());
            Net.PlayerDamagedProperty(f, attacker.GetPlayerID());
        }
    }
}
