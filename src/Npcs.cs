/*
 * Builds the NPC prefabs that settlements use for their people, and picks which one a faction
 * spawns. CreatePrefabs runs from the vanilla-prefab event. It clones the player into a human
 * settler and four vanilla creatures into racial settlers, then registers each clone with the
 * prefab manager. NpcHashes is filled before any cloning, so IsNpcPrefab knows all five names even
 * when a clone fails. PrefabFor is read later, at spawn time, and falls back to the human prefab
 * whenever a racial prefab was never created.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    // Settlements are people: men, dvergr, fulings, greydwarfs, draugr.
    //
    // Human settlers are a clone of the player prefab with the Player component
    // swapped for a plain Humanoid. The other races are cloned vanilla creatures.
    internal static class Npcs
    {
        public const string Viking = "LF_Viking";

        /// <summary>
        /// Stable name hashes of all five NPC prefabs; filled once in CreatePrefabs and only read
        /// afterwards.
        /// </summary>
        private static readonly HashSet<int> NpcHashes = new HashSet<int>();
        private static bool _created;

        public static bool IsNpcPrefab(int prefabHash) => NpcHashes.Contains(prefabHash);
        /// <summary>
        /// The roles that come and go: raiders, hired fighters, traders, their escorts and band
        /// members. DeathPatch uses this to keep war and trade parties out of the settlement
        /// registry.
        /// </summary>
        public static bool IsTemporary(NpcRole role) => role == NpcRole.Raider || role == NpcRole.Mercenary
            || role == NpcRole.Trader || role == NpcRole.Escort || role == NpcRole.Squad;

        public static void CreatePrefabs()
        {
            // The flag and the unsubscribe together make the body run once per process, even if
            // the event fires again.
            if (_created) return;
            _created = true;
            PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefabs;

            // hashes known before creation
            foreach (var n in new[] { Viking, "LF_Fuling", "LF_Dvergr", "LF_Greydwarf", "LF_Draugr" })
                NpcHashes.Add(n.GetStableHashCode());

            // A failure here is only logged, so the racial prefabs below are still attempted.
            try { CreateViking(); }
            catch (Exception e) { Plugin.Log.LogError("Could not create the human NPC prefab: " + e); }

            CreateRace("LF_Fuling", "Goblin", "GoblinBrute");
            CreateRace("LF_Dvergr", "Dverger");
            CreateRace("LF_Greydwarf", "Greydwarf");
            CreateRace("LF_Draugr", "Draugr");
        }

        // LF_Viking: a cloned Player with a Humanoid added that takes over the
        // Player's Humanoid and Character fields; the player-only components go.
        private static void CreateViking()
        {
            var go = PrefabManager.Instance.CreateClonedPrefab(Viking, "Player");
            if (go == null) { Plugin.Log.LogError("Player prefab not found; human factions will have no people"); return; }

            var player = go.GetComponent<Player>();
            var humanoid = go.AddComponent<Humanoid>();
            // Copies every writable field declared on Humanoid and Character, private ones
            // included, from the Player onto the new Humanoid. This must happen before the Player
            // is destroyed below, or there would be nothing left to read.
            CopyFields(player, humanoid, typeof(Humanoid));
            DestroyComponent<PlayerController>(go);
            DestroyComponent<Talker>(go);
            DestroyComponent<Skills>(go);
            UnityEngine.Object.DestroyImmediate(player);

            // The copied player values are overwritten with those of an ordinary 100-health
            // humanoid that has no starting or random gear.
            humanoid.m_name = "Viking";
            humanoid.m_group = "";
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_boss = false;
            humanoid.m_health = 100f;
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];

            // The clone keeps the player's network view but is made persistent, not
            // distant-loaded, with the default object type.
            var znv = go.GetComponent<ZNetView>();
            znv.m_persistent = true;
            znv.m_distant = false;
            znv.m_type = ZDO.ObjectType.Default;

            var brain = go.AddComponent<MonsterAI>();
            ConfigureAI(brain);
            brain.m_consumeItems = new List<ItemDrop>();

            // FactionMember is what FactionMember.Of finds, and through it the patches in Hooks
            // treat the character as a settler.
            go.AddComponent<FactionMember>();

            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
            Plugin.Log.LogInfo("Created NPC prefab " + Viking);
        }

        // LF_Fuling, LF_Dvergr, LF_Greydwarf, LF_Draugr: the first vanilla creature
        // found among the bases, made peaceful and given FactionMember.
        private static void CreateRace(string name, params string[] bases)
        {
            try
            {
                // Bases are tried in order and the first one present wins: for LF_Fuling that is
                // Goblin, and GoblinBrute only when Goblin is missing.
                foreach (var b in bases)
                {
                    if (PrefabManager.Instance.GetPrefab(b) == null) continue;
                    var go = PrefabManager.Instance.CreateClonedPrefab(name, b);
                    var ai = go.GetComponent<MonsterAI>();
                    if (ai != null)
                    {
                        // peaceful until provoked
                        ai.m_aggravatable = true;
                        ai.m_enableHuntPlayer = false;
                        ai.m_attackPlayerObjects = false;
                        ai.m_sleeping = false;
                        ai.m_randomMoveRange = 9f;
                        ai.m_maxChaseDistance = 45f;
                    }
                    // creature speech bubbles would bark at the player
                    var talk = go.GetComponent<NpcTalk>();
                    // Removed before registration, so no clone of this creature ever carries the
                    // component.
                    if (talk != null) UnityEngine.Object.DestroyImmediate(talk);
                    go.AddComponent<FactionMember>();
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
                    Plugin.Log.LogInfo("Created NPC prefab " + name + " from " + b);
                    return;
                }
                // Reached only when no base exists; PrefabFor then hands this race's factions the
                // human prefab.
                Plugin.Log.LogWarning("No base creature found for " + name);
            }
            catch (Exception e) { Plugin.Log.LogError("Could not create " + name + ": " + e); }
        }

        private static void ConfigureAI(MonsterAI ai)
        {
            // perception tuned so the faction can respond to what happens around it
            ai.m_viewRange = 30f;
            ai.m_viewAngle = 120f;
            ai.m_hearRange = 30f;
            ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            ai.m_moveMinAngle = 60f;
            ai.m_smoothMovement = true;
            ai.m_randomMoveInterval = 14f;
            ai.m_randomMoveRange = 9f;
            ai.m_avoidFire = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidWater = true;
            ai.m_aggravatable = true;
            ai.m_alertRange = 20f;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfLowHealth = 0f;
            // standing is faction-level, not hunted by the AI itself
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_maxChaseDistance = 45f;
            ai.m_circleTargetInterval = 0f;
            ai.m_sleeping = false;
        }

        private static void CopyFields(object source, object target, Type top)
        {
            // Walks from top up the base chain and stops before MonoBehaviour, so Unity's own
            // fields are left alone; with top = Humanoid this covers Humanoid and Character.
            // DeclaredOnly keeps each field from being copied twice. The source must be of type
            // top or a subclass, because each field is read with that type's FieldInfo.
            for (var t = top; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Readonly and const fields are skipped and keep the new component's own
                    // values.
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    f.SetValue(target, f.GetValue(source));
                }
        }

        private static void DestroyComponent<T>(GameObject go) where T : Component
        {
            var c = go.GetComponent<T>();
            // A missing component is simply ignored.
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
        }

        // Which prefab a faction's people use, by culture group; humans otherwise
        // or when the race's prefab is missing.
        public static GameObject PrefabFor(Faction faction)
        {
            // Example: a culture in group "draugr" gives LF_Draugr; if that prefab was never
            // created, GetPrefab returns null and the Viking prefab is returned instead.
            var group = Defs.Culture(faction.CultureId).Group;
            string name;
            switch (group)
            {
                case "fuling": name = "LF_Fuling"; break;
                case "dvergr": name = "LF_Dvergr"; break;
                case "greydwarf": name = "LF_Greydwarf"; break;
                case "draugr": name = "LF_Draugr"; break;
                default: name = Viking; break;
            }
            var prefab = ZNetScene.instance.GetPrefab(name);
            return prefab != null ? prefab : ZNetScene.instance.GetPrefab(Viking);
        }
    }
}
