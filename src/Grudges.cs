/*
 * Keeps, for each faction and attacker, a hit count and an anger deadline, plus a short-lived list
 * of who hit the player, and answers from them whether a faction member should fight someone. The
 * damage patch feeds OnHit or OnPlayerAttacked on every real hit, while OnKilled and Declare set
 * anger directly. AngryAt and DefendsAgainst are the queries, both limited by distance from where
 * the trouble happened. Two more patches keep the game's own aggravation and retaliation targeting
 * off faction members. All state is static and lasts until Reset.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using LivingFactions.Core;

namespace LivingFactions
{
    /// <summary>
    /// What lashing out costs. Each faction counts the hits it takes from each attacker; how many it
    /// puts up with from a player depends on its standing with them, and past that it is angry for a
    /// while near the place it happened. Allied factions share the anger, and a faction that likes the
    /// local player enough will defend them against whoever hit them.
    /// </summary>
    internal static class Grudges
    {
        /// <summary>
        /// Hits more than this far apart start the count again. Hits at 0 s and 100 s each count as
        /// the first.
        /// </summary>
        private const float CalmSeconds = 90f;

        /// <summary>
        /// The -999 defaults mean never hit and not angry, since Time.time starts near zero.
        /// </summary>
        private class Grudge
        {
            public int Hits;
            public Vector3 Where;
            public float LastHit = -999f;
            public float AngryUntil = -999f;
        }

        /// <summary>
        /// Keyed by "factionId:id" from Key. Entries are never removed except by Reset; expired
        /// ones simply read as calm.
        /// </summary>
        private static readonly Dictionary<string, Grudge> ByKey = new Dictionary<string, Grudge>();
        /// <summary>
        /// Keyed by the attacking Character. Expired entries are dropped only when DefendsAgainst
        /// looks them up.
        /// </summary>
        private static readonly Dictionary<Character, Defence> PlayerAttackers = new Dictionary<Character, Defence>();

        private class Defence
        {
            public Vector3 Where;
            public float Until;
        }

        public static void Reset()
        {
            ByKey.Clear();
            PlayerAttackers.Clear();
        }

        private static string Key(int factionId, Character who)
        {
            // Kept by the ZDO uid where there is one, else by the instance id.
            var nview = who.GetComponent<ZNetView>();
            // Example: faction 3 and a networked character give "3:" followed by the ZDO uid text.
            return factionId + ":" + (nview != null && nview.GetZDO() != null ? nview.GetZDO().m_uid.ToString() : who.GetInstanceID().ToString());
        }

        /// <summary>How many hits a faction puts up with before it acts on them, for one player.</summary>
        public static int Patience(Faction f, Player player)
        {
            switch (SimHost.Sim.GetStanding(f, player.GetPlayerID()))
            {
                case Standing.Allied: return ModConfig.AngerHitsAllied.Value;
                case Standing.Friendly: return ModConfig.AngerHitsFriendly.Value;
                case Standing.Neutral: return ModConfig.AngerHitsNeutral.Value;
                case Standing.Wary: return ModConfig.AngerHitsWary.Value;
                // Any other standing gives 0, so the very first hit is already enough.
                default: return 0;
            }
        }

        /// <summary>
        /// A member of the faction was hit. Returns whether this is the first hit this grudge has taken, so
        /// the caller can announce the declaring of it once rather than on every blow.
        /// </summary>
        public static bool OnHit(FactionMember victim, Character attacker)
        {
            // Also ignores a character hitting itself.
            if (!SimHost.Active || victim == null || attacker == null || attacker == victim.Humanoid) return false;

            // A member of the same or an allied faction hitting it is not a grudge.
            var attackerMember = FactionMember.Of(attacker);
            if (attackerMember != null && (attackerMember.FactionId == victim.FactionId || SimHost.Sim.AreAllied(attackerMember.FactionId, victim.FactionId))) return false;

            var faction = SimHost.Sim.State.GetFaction(victim.FactionId);
            if (faction == null) return false;

            var grudge = Get(faction.Id, attacker);
            if (Time.time - grudge.LastHit > CalmSeconds) grudge.Hits = 0;   // a faction forgets an idle dispute
            grudge.Hits += 1;
            grudge.LastHit = Time.time;
            grudge.Where = victim.transform.position;

            var player = attacker as Player;
            // Example: with Neutral patience 3, the third hit inside the calm time angers the
            // faction.
            int patience = player != null ? Patience(faction, player) : 1;     // a mob pays its debt on the first blow

            if (grudge.Hits < patience) return false;
            // True only when the faction was not already angry. A hit during anger extends the
            // deadline but returns false.
            bool first = Time.time > grudge.AngryUntil;
            grudge.AngryUntil = Time.time + ModConfig.GrudgeMinutes.Value * 60f;
            return first;
        }

        /// <summary>A member of a faction was killed: a longer grudge, longer still for a chief.</summary>
        public static void OnKilled(FactionMember victim, Character killer, bool chief)
        {
            // Unlike OnHit, there is no check for the killer's own faction or allies here.
            if (!SimHost.Active || victim == null || killer == null) return;
            var grudge = Get(victim.FactionId, killer);
            // At least 99 hits, so further hits within the calm time count as past patience unless
            // patience is set above 99.
            grudge.Hits = Mathf.Max(grudge.Hits, 99);
            grudge.LastHit = Time.time;
            grudge.Where = victim.transform.position;
            // With GrudgeMinutes at 5, anger lasts 10 minutes, or 20 for a chief.
            grudge.AngryUntil = Time.time + ModConfig.GrudgeMinutes.Value * 60f * (chief ? 4f : 2f);
        }

        /// <summary>The chief or a captain has told the faction who to look out for.</summary>
        public static void Declare(int factionId, Character offender, Vector3 where, float seconds)
        {
            // Leaves the hit count alone and never shortens anger already running.
            var grudge = Get(factionId, offender);
            grudge.Where = where;
            grudge.LastHit = Time.time;
            grudge.AngryUntil = Mathf.Max(grudge.AngryUntil, Time.time + seconds);
        }

        /// <summary>A player was hit; whoever hit them is remembered for half a minute by those who would defend them.</summary>
        public static void OnPlayerAttacked(Player victim, Character attacker)
        {
            if (!SimHost.Active || victim == null || attacker == null || attacker == victim) return;
            // A later hit overwrites the entry, so the window and place follow the latest blow.
            PlayerAttackers[attacker] = new Defence { Where = victim.transform.position, Until = Time.time + 30f };
        }

        public static bool AngryAt(FactionMember m, Character other)
        {
            // An empty table answers at once, without searching allies.
            if (m == null || other == null || ByKey.Count == 0) return false;
            if (Angry(m, m.FactionId, other, ModConfig.PursuitRange.Value)) return true;
            // Or for a grudge of an allied faction, within helping range.
            foreach (var ally in SimHost.Sim.State.Factions)
            {
                // Eliminated factions and those not allied with the member's faction lend no
                // grudge.
                if (ally.Id == m.FactionId || ally.Eliminated || !SimHost.Sim.AreAllied(ally.Id, m.FactionId)) continue;
                if (Angry(m, ally.Id, other, ModConfig.HelpRange.Value)) return true;
            }
            return false;
        }

        private static bool Angry(FactionMember m, int factionId, Character other, float range)
        {
            // Both the member and the target must be near the place. Leaving the area ends the
            // pursuit while the anger time still runs.
            if (!ByKey.TryGetValue(Key(factionId, other), out var grudge) || Time.time > grudge.AngryUntil) return false;
            // Only near the place it happened.
            return Utils.DistanceXZ(m.transform.position, grudge.Where) < range
                   && Utils.DistanceXZ(other.transform.position, grudge.Where) < ModConfig.PursuitRange.Value;
        }

        /// <summary>Whether this member defends the local player against someone who hit them, close to where it happened.</summary>
        public static bool DefendsAgainst(FactionMember m, Character other)
        {
            if (m == null || other == null || !PlayerAttackers.TryGetValue(other, out var d)) return false;
            // An expired entry is removed here, the only place it is.
            if (Time.time > d.Until) { PlayerAttackers.Remove(other); return false; }
            var player = Player.m_localPlayer;
            // Workers never defend.
            if (player == null || m.Role == NpcRole.Villager) return false;
            var faction = SimHost.Sim.State.GetFaction(m.FactionId);
            if (faction == null) return false;
            var standing = SimHost.Sim.GetStanding(faction, player.GetPlayerID());
            // Allied factions always defend. Friendly ones defend only when the FriendsDefend
            // setting is on.
            if (standing != Standing.Allied && !(standing == Standing.Friendly && ModConfig.FriendsDefend.Value)) return false;
            // Not against its own faction or an ally.
            var otherMember = FactionMember.Of(other);
            if (otherMember != null && (otherMember.FactionId == m.FactionId || SimHost.Sim.AreAllied(otherMember.FactionId, m.FactionId))) return false;
            // Only the defender's distance from the place counts, not the attacker's.
            return Utils.DistanceXZ(m.transform.position, d.Where) < ModConfig.HelpRange.Value;
        }

        /// <summary>Another member of the faction is close enough to the place to have seen it.</summary>
        public static bool Witnessed(FactionMember victim, Vector3 where)
        {
            // A fellow member within range, at eye height 1.6 m, with a clear line to a point 1 m
            // above the place, counts as a witness. The first one found is enough.
            float range = ModConfig.WitnessRange.Value;
            foreach (var m in FactionMember.All)
            {
                // Skips the victim, the dead and members of other factions.
                if (m == victim || m.Humanoid == null || m.Humanoid.IsDead() || m.FactionId != victim.FactionId) continue;
                var eyes = m.transform.position + Vector3.up * 1.6f;
                if (Vector3.Distance(eyes, where) > range) continue;
                if (!Physics.Linecast(eyes, where + Vector3.up, LayerMask.GetMask("Default", "static_solid", "piece", "terrain"))) return true;
            }
            return false;
        }

        public static string Describe()
        {
            int angry = 0;
            // Counts only grudges whose anger has not yet run out.
            foreach (var g in ByKey.Values) if (Time.time < g.AngryUntil) angry++;
            return "grudges " + ByKey.Count + ", angry " + angry + ", defending the player against " + PlayerAttackers.Count;
        }

        // The state of one faction's grudge against one character.
        public static string DescribeFor(int factionId, Character who)
        {
            return ByKey.TryGetValue(Key(factionId, who), out var g)
                ? "hits " + g.Hits + (Time.time < g.AngryUntil ? ", angry for " + (g.AngryUntil - Time.time).ToString("0") + " s" : ", calm")
                : "no grudge";
        }

        private static Grudge Get(int factionId, Character who)
        {
            var key = Key(factionId, who);
            // Creates an empty grudge on first use.
            if (!ByKey.TryGetValue(key, out var g)) ByKey[key] = g = new Grudge();
            return g;
        }
    }

    /// <summary>
    /// Something is hit with real damage. A hit player remembers the attacker; a hit faction member
    /// counts it towards a grudge and raises the alarm once it is angry, or protests a player's blow.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class GrudgeDamagePatch
    {
        static void Postfix(Character __instance, HitData hit)
        {
            // Runs after the damage RPC. Hits with no damage are ignored.
            if (!SimHost.Active || hit == null || hit.GetTotalDamage() <= 0f) return;
            var attacker = hit.GetAttacker();
            if (attacker == null) return;

            // A hit player: remember who hit them.
            if (__instance is Player playerHit) { Grudges.OnPlayerAttacked(playerHit, attacker); return; }

            // A hit player returns above, so a player never becomes a grudge victim here.
            var victim = FactionMember.Of(__instance);
            // A hit that has killed the member is left out of the count.
            if (victim == null || __instance.IsDead()) return;

            // The alarm sounds only when anger starts. Any other player blow, whether short of
            // patience or landing on a member already angry, draws a protest.
            if (Grudges.OnHit(victim, attacker)) victim.Alarm(attacker);
            // A player's blow short of a grudge draws a protest.
            else if (attacker is Player attackerPlayer) victim.Protest();
        }
    }

    /// <summary>
    /// A faction member is not made aggravated the vanilla way; FactionMember decides that.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "SetAggravated")]
    static class NoVanillaAggroPatch
    {
        static bool Prefix(BaseAI __instance, bool aggro)
        {
            // Calming is never blocked. Returning false below skips the game's method for faction
            // members.
            if (!aggro) return true;
            var m = FactionMember.Of(__instance.GetComponent<Character>());
            return m == null;   // a faction member's aggro is decided in FactionMember, not here
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
    static class StrayBlowPatch
    {
        // A blow sets the creature's target on whoever struck it. A faction member drops that target
        // again unless the attacker is an enemy.
        static void Postfix(MonsterAI __instance, Character attacker, ref Character ___m_targetCreature)
        {
            if (attacker == null || ___m_targetCreature != attacker) return;
            var m = FactionMember.Of(__instance.GetComponent<Character>());
            if (m == null) return;
            // The target stays only when the attacker is an enemy, so a stray blow from a friend
            // is dropped.
            if (!BaseAI.IsEnemy(__instance.GetComponent<Character>(), attacker)) ___m_targetCreature = null;
        }
    }
}
