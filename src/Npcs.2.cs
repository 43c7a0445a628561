using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using LivingFactions.Core;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// The human NPC, cloned from Valheim's player prefab: the player body, faces, hair and
    /// beard, and the Player's animations all work on it, so a settler looks, moves and chops
    /// like a person while running a monster's AI. The other peoples are cloned from their
    /// vanilla creatures.
    /// </summary>
    internal static class Npcs
    {
        public const string Viking = "LF_Viking";

        private static bool _created;
        private static readonly HashSet<int> NpcHashes = new HashSet<int>();

        public static bool IsNpcPrefab(int prefabHash) => NpcHashes.Contains(prefabHash);

        /// <summary>Traders, captives and bosses are temporary joiners — lost, they are not a casualty.</summary>
        public static bool IsTemporary(NpcRole role) => role >= NpcRole.Trader;

        public static void CreatePrefabs()
        {
            if (_created) return;
            _created = true;
            PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefabs;

            foreach (string name in new[] { Viking, "LF_Fuling", "LF_Dvergr", "LF_Greydwarf", "LF_Draugr" })
                NpcHashes.Add(name.GetStableHashCode());

            try { CreateViking(); }
            catch (Exception e) { Plugin.Log.LogError("Could not create the human NPC prefab: " + e); }

            CreateRace("LF_Fuling", "Goblin", "GoblinBrute");
            CreateRace("LF_Dvergr", "Dverger");
            CreateRace("LF_Greydwarf", "Greydwarf");
            CreateRace("LF_Draugr", "Draugr");
        }

        /// <summary>The body a faction's people are spawned with.</summary>
        public static GameObject PrefabFor(Faction faction)
        {
            string who;
            switch (Defs.Culture(faction.CultureId).Group)
            {
                case "fuling": who = "LF_Fuling"; break;
                case "dvergr": who = "LF_Dvergr"; break;
                case "greydwarf": who = "LF_Greydwarf"; break;
                case "draugr": who = "LF_Draugr"; break;
                default: who = Viking; break;
            }
            GameObject go = ZNetScene.instance.GetPrefab(who);
            return go != null ? go : ZNetScene.instance.GetPrefab(Viking);
        }

        // ---------- the human ----------

        private static void CreateViking()
        {
            var go = PrefabManager.Instance.CreateClonedPrefab(Viking, "Player");
            if (go == null) { Plugin.Log.LogError("Player prefab not found; human factions will have no people"); return; }
            var player = go.GetComponent<Player>();

            // A humanoid carrying the player's fields, without the player itself.
            var humanoid = go.AddComponent<Humanoid>();
            CopyFields(player, humanoid, typeof(Humanoid));
            DestroyComponent<PlayerController>(go);
            DestroyComponent<Talker>(go);   // needs an online player's avatar
            DestroyComponent<Skills>(go);   // needs a Player; we keep our own records
            UnityEngine.Object.DestroyImmediate(player);

            humanoid.m_name = "Viking";
            humanoid.m_group = "";   // we own allegiance
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_boss = false;
            humanoid.m_health = 100f;
            // Our kit is assigned at spawn; no random vikings.
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];

            var nview = go.GetComponent<ZNetView>();
            nview.m_persistent = true;
            nview.m_distant = false;  // only loaded settlements live in the world
            nview.m_type = ZDO.ObjectType.Default;

            var ai = go.AddComponent<MonsterAI>();
            ConfigureAI(ai);
            ai.m_consumeItems = new List<ItemDrop>();
            go.AddComponent<FactionMember>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
            Plugin.Log.LogInfo("Created NPC prefab " + Viking);
        }

        private static void CreateRace(string name, params string[] bases)
        {
            try
            {
                foreach (string b in bases)
                {
                    if (PrefabManager.Instance.GetPrefab(b) == null) continue;
                    var go = PrefabManager.Instance.CreateClonedPrefab(name, b);
                    var ai = go.GetComponent<MonsterAI>();
                    if (ai != null)
                    {
                        ai.m_aggravatable = true;       // hurt one and they fight back
                        ai.m_enableHuntPlayer = false;  // hostility toward players is per-faction
                        ai.m_attackPlayerObjects = false;
                        ai.m_sleeping = false;            // they start awake
                        ai.m_randomMoveRange = 9f;   // trade their vanilla wandering for doing their job
                        ai.m_maxChaseDistance = 45f;  // a footpad's grudge does not need to be eternal
                    }
                    var talk = go.GetComponent<NpcTalk>();
                    if (talk != null) UnityEngine.Object.DestroyImmediate(talk);
                    go.AddComponent<FactionMember>();
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
                    Plugin.Log.LogInfo("Created NPC prefab " + name + " from " + b);
                    return;
                }
                Plugin.Log.LogWarning("No base creature found for " + name);
            }
            catch (Exception e) { Plugin.Log.LogError("Could not create " + name + ": " + e); }
        }

        private static void ConfigureAI(MonsterAI ai)
        {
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
            // Hostility is per-faction; the vanilla "any hostile player" rule would make
            // every one of them hate one another, and every other villager.
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            // Draw the fight back toward home rather than down onto whoever attacked.
            ai.m_maxChaseDistance = 45f;
            ai.m_circleTargetInterval = 0f;
            ai.m_sleeping = false;   // they start awake
        }

        private static void DestroyComponent<T>(GameObject go) where T : Component
        {
            var c = go.GetComponent<T>();
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
        }

        private static void CopyFields(object source, object target, Type top)
        {
            for (Type t = top; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsLiteral) f.SetValue(target, f.GetValue(source));
        }
    }
}
