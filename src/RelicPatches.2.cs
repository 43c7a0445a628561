/*
 * Harmony patches read the property string that Wares.AffixOf finds in an item's custom data and
 * change what the game computes from that item. Postfixes on the damage, armour, block, weight and
 * durability getters scale the value just returned, and a prefix scales the stamina cost before
 * Player.UseStamina spends it. The tooltip postfix appends the relic's property, or an unknown
 * note for an item that has only the mystery key. An item without the relic key matches no branch
 * and keeps its normal values.
 */
using HarmonyLib;

namespace LivingFactions
{
    // A relic is an ordinary item whose property changes the stats the game reads from it.
    [HarmonyPatch]
    internal static class RelicPatches
    {
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float))]
        [HarmonyPostfix]
        private static void Damage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // AffixOf returns null for an ordinary item, so neither check matches. Both keen and
            // fury scale every damage type through DamageTypes.Modify.
            string a = Wares.AffixOf(__instance);
            if (a == "keen") __result.Modify(1.25f);
            // "fury": the local player's held weapon hits harder while he is below a third of his health.
            var me = Player.m_localPlayer;
            // Example: at 90 max health the threshold is 30, so the bonus applies at 29 health and
            // not at 30. It applies only to the local player's current weapon.
            if (a == "fury" && me != null && me.GetCurrentWeapon() == __instance && me.GetHealth() < me.GetMaxHealth() / 3f)
                __result.Modify(1.25f);
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), typeof(int), typeof(float))]
        [HarmonyPostfix]
        private static void Armor(ItemDrop.ItemData __instance, ref float __result)
        {
            // Example: an armour value of 10 reads as 12.
            if (Wares.AffixOf(__instance) == "stout") __result *= 1.2f;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), typeof(int), typeof(float))]
        [HarmonyPostfix]
        private static void Block(ItemDrop.ItemData __instance, ref float __result)
        {
            if (Wares.AffixOf(__instance) == "stout") __result *= 1.2f;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
        [HarmonyPostfix]
        private static void Weight(ItemDrop.ItemData __instance, ref float __result)
        {
            // Example: a weight of 2.0 reads as 1.0.
            if (Wares.AffixOf(__instance) == "light") __result *= 0.5f;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), typeof(int))]
        [HarmonyPostfix]
        private static void Durability(ItemDrop.ItemData __instance, ref float __result)
        {
            // Wares.Deliver and Wares.Identify set the current durability to this maximum after
            // tagging, so a lasting relic starts with the doubled amount.
            if (Wares.AffixOf(__instance) == "lasting") __result *= 2f;
        }

        // A merchant relic held by the local player cuts his stamina use by a fifth.
        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
        [HarmonyPrefix]
        private static void UseStamina(Player __instance, ref float v)
        {
            // A prefix changes the argument before the game spends it, so a cost of 10 becomes 8.
            // Only the weapon in hand is checked, not the whole inventory.
            if (__instance == Player.m_localPlayer && Wares.AffixOf(__instance.GetCurrentWeapon()) == "merchant") v *= 0.8f;
        }

        // The tooltip names a relic's property, or says it is still unknown.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        private static void Tooltip(ItemDrop.ItemData item, ref string __result)
        {
            // The mystery branch reads m_customData directly, so a null item has to stop here.
            if (item == null) return;
            string a = Wares.AffixOf(item);
            // The property's display name comes from the text key "affix_" followed by the
            // property. The mystery line appears only when there is no relic key.
            if (a != null) __result += "\n\n<color=orange>" + LivingFactions.Core.Texts.Get("relic_title") + ": " + LivingFactions.Core.Texts.Get("affix_" + a) + "</color>";
            else if (item.m_customData.ContainsKey(Wares.MysteryKey))
                __result += "\n\n<color=#B080FF>" + LivingFactions.Core.Texts.Get("relic_unknown") + "</color>";
        }
    }
}
