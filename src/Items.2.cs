/*
 * Converts between game items and the simulation's resource units. SalePrefab picks the item a
 * settlement pays out for a resource and how many units each is worth. TryValue finds which
 * resource an item counts as and how many units it is worth. Items missing from the table are
 * valued only if they are food.
 */
using System.Collections.Generic;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    internal static class Items
    {
        /// <summary>
        /// The item a settlement pays out for a resource, and how many units of it each item is worth.
        /// Larger settlements pay metal in iron rather than copper.
        /// </summary>
        public static string SalePrefab(Res res, Settlement s, out float unitsPerItem)
        {
            // With these worths, 8 metal units match 2 Iron at a town tier or above, or 4 Copper
            // below it.
            switch (res)
            {
                case Res.Wood: unitsPerItem = 1f; return "Wood";
                case Res.Stone: unitsPerItem = 1f; return "Stone";
                case Res.Food: unitsPerItem = 2f; return "CookedMeat";
                case Res.Metal:
                    // The settlement is read only for Metal, and the check relies on the tier
                    // enum's order.
                    if (s.Tier >= SettlementTier.Town) { unitsPerItem = 4f; return "Iron"; }
                    unitsPerItem = 2f; return "Copper";
                default: unitsPerItem = 1f; return "Coins";
            }
        }

        private struct Worth
        {
            public Res Res;
            public float Units;
            public Worth(Res res, float units) { Res = res; Units = units; }
        }

        /// <summary>
        /// Keys are drop-prefab names, compared with case. Iron, Copper, Wood, Stone and Coins
        /// carry the same worth as in SalePrefab, so paid-out items value back at the same rate.
        /// </summary>
        private static readonly Dictionary<string, Worth> Table = new Dictionary<string, Worth>
        {
            { "Wood", new Worth(Res.Wood, 1f) }, { "FineWood", new Worth(Res.Wood, 2f) }, { "RoundLog", new Worth(Res.Wood, 2f) },
            { "ElderBark", new Worth(Res.Wood, 2.5f) }, { "YggdrasilWood", new Worth(Res.Wood, 3f) }, { "Blackwood", new Worth(Res.Wood, 3f) },
            { "Stone", new Worth(Res.Stone, 1f) }, { "Flint", new Worth(Res.Stone, 1.5f) }, { "Obsidian", new Worth(Res.Stone, 3f) },
            { "BlackMarble", new Worth(Res.Stone, 3f) }, { "Grausten", new Worth(Res.Stone, 3f) },
            { "CopperOre", new Worth(Res.Metal, 1f) }, { "TinOre", new Worth(Res.Metal, 0.8f) }, { "Copper", new Worth(Res.Metal, 2f) },
            { "Tin", new Worth(Res.Metal, 1.5f) }, { "Bronze", new Worth(Res.Metal, 3f) }, { "IronScrap", new Worth(Res.Metal, 2f) },
            { "Iron", new Worth(Res.Metal, 4f) }, { "SilverOre", new Worth(Res.Metal, 2.5f) }, { "Silver", new Worth(Res.Metal, 5f) },
            { "BlackMetalScrap", new Worth(Res.Metal, 3f) }, { "BlackMetal", new Worth(Res.Metal, 6f) }, { "Coins", new Worth(Res.Coins, 1f) },
            { "RawMeat", new Worth(Res.Food, 1f) }, { "DeerMeat", new Worth(Res.Food, 1f) }, { "NeckTail", new Worth(Res.Food, 0.8f) },
            { "FishRaw", new Worth(Res.Food, 1f) }, { "Barley", new Worth(Res.Food, 0.5f) }, { "BarleyFlour", new Worth(Res.Food, 0.6f) },
        };

        public static bool TryValue(ItemDrop.ItemData item, out Res res, out float units)
        {
            // A false return leaves Wood and 0 in the outputs.
            res = Res.Wood;
            units = 0f;
            if (item == null || item.m_dropPrefab == null)
            {
                return false;
            }
            if (Table.TryGetValue(item.m_dropPrefab.name, out Worth w))
            {
                res = w.Res;
                units = w.Units;
                return true;
            }
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_food > 0f)
            {
                res = Res.Food;
                // Edible consumables not in the table count as food: m_food 30 gives 2 units, 3 is
                // raised to 0.5 and 150 is capped at 6.
                units = Mathf.Clamp(item.m_shared.m_food / 15f, 0.5f, 6f);
                return true;
            }
            return false;
        }
    }
}
