/*
 * Converts carried game items into the simulation's raw resources and back. TryValue looks up an
 * item by its drop prefab name in a fixed table. If the item is not listed and is food, it derives
 * a value from the food stats scaled by Preparation. Preparation gives a multiplier from the
 * item's recipe or from a set of cooking station outputs, and that set is built lazily once.
 * SalePrefab goes the other way: it picks the item an inhabitant sells for a resource and gives
 * its per-item worth, which for food comes from TryValue.
 */
using System;
using System.Collections.Generic;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// The bridge to the Valheim ITEMS people actually carry — and the ONLY thing that translates.
    /// Resources stop being numbers a menu grants the moment an item walks into a community:
    /// the tribute tray must count the CookedMeat a player is holding (Core only ever said "Food"),
    /// and Buy a CookedMeat must be carryable, named, and worth what Core priced it at.
    /// One routing table, here and nowhere else — growing the economy means growing this table.
    /// </summary>
    internal static class Items
    {
        /// <summary>
        /// Names of cooking station outputs. It stays null until a call finds ZNetScene loaded, and
        /// after that it is never rebuilt.
        /// </summary>
        private static HashSet<string> _cooked;

        /// <summary>Fungible Valheim items, in raw resource units per ITEM.</summary>
        private static readonly Dictionary<string, Worth> Table = new Dictionary<string, Worth>
        {
            { "Wood", new Worth(Res.Wood, 1f) }, { "FineWood", new Worth(Res.Wood, 2f) }, { "RoundLog", new Worth(Res.Wood, 2f) },
            { "ElderBark", new Worth(Res.Wood, 2.5f) }, { "YggdrasilWood", new Worth(Res.Wood, 3f) }, { "Blackwood", new Worth(Res.Wood, 3f) },

            { "Stone", new Worth(Res.Stone, 1f) }, { "Flint", new Worth(Res.Stone, 1.5f) },
            { "Obsidian", new Worth(Res.Stone, 3f) }, { "BlackMarble", new Worth(Res.Stone, 3f) }, { "Grausten", new Worth(Res.Stone, 3f) },

            { "CopperOre", new Worth(Res.Metal, 1f) }, { "TinOre", new Worth(Res.Metal, 0.8f) },
            { "Copper", new Worth(Res.Metal, 2f) }, { "Tin", new Worth(Res.Metal, 1.5f) }, { "Bronze", new Worth(Res.Metal, 3f) },
            { "IronScrap", new Worth(Res.Metal, 2f) }, { "Iron", new Worth(Res.Metal, 4f) },
            { "SilverOre", new Worth(Res.Metal, 2.5f) }, { "Silver", new Worth(Res.Metal, 5f) },
            { "BlackMetalScrap", new Worth(Res.Metal, 3f) }, { "BlackMetal", new Worth(Res.Metal, 6f) },

            { "Coins", new Worth(Res.Coins, 1f) },
            { "RawMeat", new Worth(Res.Food, 1f) }, { "DeerMeat", new Worth(Res.Food, 1f) }, { "NeckTail", new Worth(Res.Food, 0.8f) },
            { "FishRaw", new Worth(Res.Food, 1f) }, { "Barley", new Worth(Res.Food, 0.5f) }, { "Turnip", new Worth(Res.Food, 0.4f) },
            { "BarleyFlour", new Worth(Res.Food, 0.6f) },
        };

        /// <summary>What an inhabitant BRINGS FOR SALE, and how many resource units one item of it is worth.
        /// Food sells as CookedMeat, valued the way TryValue values it; metal sells as Iron at sturdier
        /// steadings, else as Copper; anything else sells as Coins.</summary>
        public static string SalePrefab(Res res, Settlement s, out float unitsPerItem)
        {
            // Wood, Stone, Iron and Copper use the same per-item worth as the table, so buying and
            // selling agree.
            switch (res)
            {
                case Res.Wood:  unitsPerItem = 1f; return "Wood";
                case Res.Stone: unitsPerItem = 1f; return "Stone";
                case Res.Food:
                {
                    var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("CookedMeat") : null;
                    var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    // When the item database or the CookedMeat prefab is unavailable, or the item
                    // cannot be valued, 2 units is used.
                    if (item == null || !TryValue(item.m_itemData, out _, out unitsPerItem)) unitsPerItem = 2f;
                    return "CookedMeat";
                }
                // Settlements at Town tier or higher sell Iron at 4 units; lower tiers sell
                // Copper at 2.
                case Res.Metal:
                    // sturdier steadings trade in better metal
                    if (s.Tier >= Tier.Town) { unitsPerItem = 4f; return "Iron"; }
                    unitsPerItem = 2f; return "Copper";
                // Every other resource, Coins included, sells as Coins at one unit each.
                default: unitsPerItem = 1f; return "Coins";
            }
        }

        public static bool TryValue(ItemDrop.ItemData item, out Res res, out float units)
        {
            // The out values are set first so they are defined on a false return; Wood carries no
            // meaning then.
            res = Res.Wood;
            units = 0f;
            if (item == null || item.m_dropPrefab == null) return false;

            // The table is checked first, so a listed item never goes through the food formula.
            if (Table.TryGetValue(item.m_dropPrefab.name, out var entry))
            {
                res = entry.Res;
                units = entry.Units;
                return true;
            }

            // Prepared food: weight by how prepared it is, so raw meat cannot be washed through a cauldron.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_food > 0f)
            {
                res = Res.Food;
                // Stamina and eitr count at half weight. For example, food 30, stamina 20 and eitr
                // 0 give 40; divided by 15 that is 2.67, and times 1.6 for a cauldron recipe about
                // 4.27. Simple food with 10 food and a 0.6 factor gives 0.4. The result is clamped
                // to the range 0.3 to 10.
                var healing = item.m_shared.m_food + 0.5f * (item.m_shared.m_foodStamina + item.m_shared.m_foodEitr);
                units = Mathf.Clamp(healing / 15f * Preparation(item), 0.3f, 10f);
                return true;
            }

            return false;
        }

        /// <summary>1.6x for food from a cauldron recipe, 1.3x from any other recipe or a cooking station,
        /// else 0.6x; 1.0x while the item database is not loaded.</summary>
        public static float Preparation(ItemDrop.ItemData item)
        {
            // Returns a neutral 1.0 when there is nothing to look up.
            if (ObjectDB.instance == null || item.m_dropPrefab == null) return 1f;

            // The station is recognised as a cauldron by a case-insensitive "cauldron" inside its
            // name.
            var recipe = ObjectDB.instance.GetRecipe(item);
            // Crafted food: 1.6x when made at a cauldron, 1.3x when made anywhere else.
            if (recipe != null)
                return recipe.m_craftingStation != null && recipe.m_craftingStation.m_name.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0
                    ? 1.6f : 1.3f;

            // While ZNetScene is absent the set is not built, and food without a recipe gets 0.6.
            // A later call builds the set.
            if (_cooked == null && ZNetScene.instance != null)
            {
                _cooked = new HashSet<string>();
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    var station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                    if (station == null) continue;
                    foreach (var conversion in station.m_conversion)
                    {
                        // Output names are stored by game object name, which matches the drop
                        // prefab name checked against the set.
                        if (conversion != null && conversion.m_to != null) _cooked.Add(conversion.m_to.gameObject.name);
                    }
                }
            }

            // Cooked at a cooking station 1.3x; anything else 0.6x.
            return _cooked != null && _cooked.Contains(item.m_dropPrefab.name) ? 1.3f : 0.6f;
        }

        /// <summary>
        /// One table entry: the resource an item counts as and how many units one item is worth.
        /// </summary>
        private struct Worth
        {
            public Res Res;
            public float Units;

            public Worth(Res res, float units)
            {
                Res = res;
                Units = units;
            }
        }
    }
}
