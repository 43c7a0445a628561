/*
 * Makes the mod's relic items and keeps their shown names in the mod's language. CreatePrefabs
 * runs once from the vanilla-item event. The repository holds no art for the relics, so each one
 * is a clone of a vanilla axe, sword, club or shield, registered with the item manager under the
 * name that trade offers, grants and clan gear look up. Rename sets every created item's name and
 * description from Texts; items already in the world share their prefab's shared data, so they
 * follow. BoardPart serves the shield probes of the dev tools.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    // Relic weapons and shields: clan gear, chiefs' trophies and the relics factions trade.
    internal static class CustomItems
    {
        /// <summary>
        /// Each relic with the vanilla item it is cloned from, of the same kind, as a blank
        /// placeholder for the missing art. Shields are cloned from shields, so they stay of shield
        /// type, which the dev probes rely on.
        /// </summary>
        private static readonly Dictionary<string, string> Bases = new Dictionary<string, string>
        {
            { "LF_WolfFangAxe", "AxeIron" }, { "LF_StagHornAxe", "AxeBronze" },
            { "LF_RavenWingAxe", "AxeIron" }, { "LF_BlackgnawAxe", "AxeIron" },
            { "LF_RuneAxe", "AxeIron" }, { "LF_RootAxe", "AxeFlint" },
            { "LF_BarrowMoonAxe", "AxeBronze" }, { "LF_RootClub", "Club" },
            { "LF_GreyBlade", "SwordIron" }, { "LF_AntlerBlade", "SwordBronze" },
            { "LF_BlackBeak", "SwordIron" }, { "LF_ObsidianSaber", "SwordBronze" },
            { "LF_RuneSword", "SwordIron" }, { "LF_RustedBlade", "SwordBronze" },
            { "LF_BarkShield", "ShieldWood" }, { "LF_WolfHideShield", "ShieldWood" },
            { "LF_StagTrailShield", "ShieldBronzeBuckler" }, { "LF_RavenShield", "ShieldBanded" },
            { "LF_BoneShield", "ShieldWood" }, { "LF_CopperShield", "ShieldBanded" },
            { "LF_BonePlateShield", "ShieldBanded" },
        };

        /// <summary>
        /// Sub-mesh index of a shield's board, by mesh or prefab name. It is empty: the placeholder
        /// shields have no board sub-mesh of their own, so shieldbox takes the first sub-mesh and
        /// shieldfit every vertex of the shield.
        /// </summary>
        public static readonly Dictionary<string, int> BoardPart = new Dictionary<string, int>();

        /// <summary>
        /// The created item prefabs, which Rename names; empty until CreatePrefabs has run.
        /// </summary>
        private static readonly List<GameObject> Prefabs = new List<GameObject>();
        private static bool _created;

        public static void CreatePrefabs()
        {
            // The flag and the unsubscribe together make the body run once per process, even if
            // the event fires again.
            if (_created) return;
            _created = true;
            ItemManager.OnVanillaItemsAvailable -= CreatePrefabs;

            foreach (var pair in Bases)
            {
                // A failure is only logged, so the other relics are still attempted.
                try
                {
                    var go = PrefabManager.Instance.CreateClonedPrefab(pair.Key, pair.Value);
                    if (go == null) { Plugin.Log.LogWarning("No base item " + pair.Value + " for " + pair.Key); continue; }
                    ItemManager.Instance.AddItem(new CustomItem(go, false));
                    Prefabs.Add(go);
                }
                catch (Exception e) { Plugin.Log.LogError("Could not create " + pair.Key + ": " + e); }
            }
            Rename();
            Plugin.Log.LogInfo("Created " + Prefabs.Count + " relic items");
        }

        public static void Rename()
        {
            // Copies of an item share its prefab's shared data, so renaming the prefab renames the
            // items that exist too.
            foreach (var go in Prefabs)
            {
                var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = Texts.Get("item_" + go.name);
                shared.m_description = Texts.Get("itemd_" + go.name);
            }
        }
    }
}
