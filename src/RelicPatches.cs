/*
 * Harmony patches that read each item's relic property through Wares.AffixOf and scale what the
 * game's own methods return: damage, armour, block power, weight and maximum durability, plus
 * stamina use and the tooltip text. Each postfix multiplies the original result, so an item
 * without a relic tag is left unchanged.
 */
using HarmonyLib;
using LivingFactions.Core;

namespace LivingFactions
{
    /// <summary>
    /// Relic property: a keen blade hits harder, a stout shield holds more, a light
    /// item weighs less, a lasting item endures.
    /// </summary>
    [HarmonyPatch]
    internal static class RelicPatches
    {
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) })]
        [HarmonyPostfix]
        private static void Damage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            var affix = Wares.AffixOf(__instance);
            // Keen raises every damage type by 25%, so a 40-slash hit becomes 50.
            if (affix == "keen")
                __result.Modify(1.25f);
            var player = Player.m_localPlayer;
            // Fury adds the same 25% only while the item is the local player's current weapon and
            // health is below a third of the maximum, for example under 40 of 120.
            if (affix == "fury" && player != null && ReferenceEquals(player.GetCurrentWeapon(), __instance) &&
                player.GetHealth() < player.GetMaxHealth() / 3)
                __result.Modify(1.25f);
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new[] { typeof(int), typeof(float) })]
        [HarmonyPostfix]
        private static void Armor(ItemDrop.ItemData __instance, ref float __result)
        {
            // Stout adds 20% to armour here and to block power in the next patch.
            if (Wares.AffixOf(__instance) == "stout")
                __result *= 1.2f;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new[] { typeof(int), typeof(float) })]
        [HarmonyPostfix]
        private static void Block(ItemDrop.ItemData __instance, ref float __result)
        {
            if (Wares.AffixOf(__instance) == "stout")
                __result *= 1.2f;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
        [HarmonyPostfix]
        private static void Weight(ItemDrop.ItemData __instance, ref float __result)
        {
            // Light halves the weight, so 2.0 becomes 1.0.
            if (Wares.AffixOf(__instance) == "light")
                __result *= 0.5f;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new[] { typeof(int) })]
        [HarmonyPostfix]
        private static void Durability(ItemDrop.ItemData __instance, ref float __result)
        {
            // Lasting doubles the maximum; current durability is not changed by this patch.
            if (Wares.AffixOf(__instance) == "lasting")
                __result *= 2f;
        }

        [HarmonyPatch(typeof(Player), "UseStamina")]
        [HarmonyPrefix]
        private static void UseStamina(Player __instance, ref float v)
        {
            // As a prefix it cuts the stamina cost by 20% before the game spends it, only for the
            // local player whose current weapon carries the merchant property; 10 becomes 8.
            if (ReferenceEquals(__instance, Player.m_localPlayer) &&
                Wares.AffixOf(__instance.GetCurrentWeapon()) == Wares.MerchantAffix)
                v *= 0.8f;
        }

        /// <summary>Names the relic's property, or marks an unidentified relic, below the tooltip.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        private static void Tooltip(ItemDrop.ItemData item, ref string __result)
        {
            // AffixOf accepts null, but the mystery check below reads customData directly, so a
            // null item must leave first.
            if (item == null)
                return;
            var affix = Wares.AffixOf(item);
            if (affix != null)
                __result += "\n\n<color=orange>" + Texts.Get("relic_title") + ": " +
                            Texts.Get("affix_" + affix) + "</color>";
            else if (item.m_customData.ContainsKey(Wares.MysteryKey))
                __result += "\n\n<color=#B080FF>" + Texts.Get("relic_unknown") + "</color>";
        }
    }
}
