/*
 * Sets up and measures a test duel. Command clears any earlier duel, then puts a chosen item in
 * the player's hand at half durability with its skill at 100. It also places a creature 1.6 units
 * ahead with its AI switched off and 100000 health, and records the starting figures. Swing turns
 * the player to the target, refills stamina and starts an attack. While dev tools are on, the two
 * Harmony prefixes feed Stamina and Blows, and Report subtracts the current figures from the
 * starting ones. Command must run before Swing or Report gives anything but "no duel".
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// A live opponent that does not fight back, in front of the player, who swings the blade for real, and a tally at the end
    /// of what actually happened. So that what a marked sword buys against armour can be read off a hundred swings.
    /// </summary>
    internal static class Duel
    {
        /// <summary>
        /// The invariant culture makes the hp% argument parse, and the report print, with a dot
        /// decimal whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static Character _target;
        private static ItemDrop.ItemData _weapon;
        private static float _targetStart;
        private static float _healthStart;
        private static float _durabilityStart;
        public static float Stamina;
        private static int _swings;
        public static readonly List<float> Blows = new List<float>();

        /// <summary>lf_duel creature item [mark|none] [hp%]</summary>
        public static string Command(string[] a)
        {
            var player = Player.m_localPlayer;
            if (player == null) return "no player";
            // a[1] is the creature and a[2] the item, so with fewer than three entries the call
            // returns the running tally instead of starting a duel.
            if (a.Length < 3) return Report();
            var item = ObjectDB.instance.GetItemPrefab(a[2]);
            var prefab = ZNetScene.instance.GetPrefab(a[1]);
            if (item == null || prefab == null) return "no such " + (item == null ? "item " + a[2] : "creature " + a[1]);
            // The previous target is destroyed and the previous weapon removed before the new one
            // is made, so repeated duels do not pile up creatures or copies in the bag.
            if (_target != null) ZNetScene.instance.Destroy(_target.gameObject);
            player.UnequipAllItems();
            if (_weapon != null) player.GetInventory().RemoveItem(_weapon);
            _weapon = item.GetComponent<ItemDrop>().m_itemData.Clone();
            _weapon.m_dropPrefab = item;
            _weapon.m_stack = 1;
            // A mark other than "none" is stored under lf_relic in the item's custom data, and
            // leaving it out gives an unmarked weapon.
            if (a.Length > 3 && a[3] != "none") _weapon.m_customData["lf_relic"] = a[3];
            // The weapon starts at half its maximum, so a maximum of 200 starts at 100, and
            // Report's wear is measured from that figure.
            _weapon.m_durability = _weapon.GetMaxDurability() * 0.5f;
            // Everything is already unequipped here, so a failed add or equip leaves the player
            // empty-handed.
            if (!player.GetInventory().AddItem(_weapon) || !player.EquipItem(_weapon, true))
                return "could not put " + a[2] + " in the hand (bag full?)";
            // GetSkill is reached by name through Traverse, and fixing the level at 100 keeps the
            // skill the same from one duel to the next.
            var skill = Traverse.Create(player.GetSkills()).Method("GetSkill", _weapon.m_shared.m_skillType).GetValue<Skills.Skill>();
            if (skill != null) skill.m_level = 100f;
            // The percentage is divided by 100, so "30" gives 0.3 of max health and no argument
            // gives 0.5, while text that is not a number makes float.Parse throw.
            var fraction = a.Length > 4 ? float.Parse(a[4], Inv) / 100f : 0.5f;
            player.SetHealth(player.GetMaxHealth() * fraction);
            // Flattening forward puts the target on the player's level, 1.6 ahead, and
            // LookRotation(-ahead) turns it to face the player.
            var ahead = player.transform.forward; ahead.y = 0f; ahead.Normalize();
            var at = player.transform.position + ahead * 1.6f;
            _target = Object.Instantiate(prefab, at, Quaternion.LookRotation(-ahead)).GetComponent<Character>();
            foreach (var ai in _target.GetComponents<BaseAI>()) ai.enabled = false;
            // The very large health keeps the target alive over many swings, and _targetStart is
            // read back after setting it.
            _target.SetMaxHealth(100000f);
            _target.SetHealth(100000f);
            _targetStart = _target.GetHealth();
            _healthStart = player.GetHealth();
            _durabilityStart = _weapon.m_durability;
            // The counters are zeroed only here, so Report always measures from the latest
            // Command.
            Stamina = 0f;
            _swings = 0;
            Blows.Clear();
            return "duel: " + a[2] + " [" + (Wares.AffixOf(_weapon) ?? "no mark") + "] against " + a[1] + ", health "
                   + player.GetHealth().ToString("0", Inv) + "/" + player.GetMaxHealth().ToString("0", Inv);
        }

        public static string Swing(string[] a)
        {
            var player = Player.m_localPlayer;
            if (player == null || _target == null) return "no duel";
            var toward = _target.transform.position - player.transform.position;
            toward.y = 0f;
            player.transform.rotation = Quaternion.LookRotation(toward);
            player.SetLookDir(toward.normalized, 0f);
            // Stamina is filled before each swing so a swing never fails for lack of it, and the
            // patch still sums what the attack spends.
            player.AddStamina(player.GetMaxStamina());
            // A second argument of "secondary" picks the secondary attack, and only attacks that
            // actually start are counted in _swings.
            var struck = player.StartAttack(_target, a.Length > 1 && a[1] == "secondary");
            if (struck) _swings++;
            return struck ? "swing " + _swings : "could not swing";
        }

        public static string Report()
        {
            var player = Player.m_localPlayer;
            if (player == null || _target == null || _weapon == null) return "no duel";
            var sent = 0f;
            // Blows of 10 and 12 give 22.0 sent and 11.0 a blow, and with no blows the average is
            // printed as 0 rather than dividing by zero.
            foreach (var d in Blows) sent += d;
            return "swings " + _swings + ", blows landed " + Blows.Count + ", damage sent " + sent.ToString("0.0", Inv)
                   + " (" + (Blows.Count > 0 ? sent / Blows.Count : 0f).ToString("0.0", Inv) + " a blow)"
                   + ", taken by the target " + (_targetStart - _target.GetHealth()).ToString("0.0", Inv)
                   + ", player health " + _healthStart.ToString("0.0", Inv) + " -> " + player.GetHealth().ToString("0.0", Inv)
                   + ", wear " + (_durabilityStart - _weapon.m_durability).ToString("0.00", Inv)
                   + " of " + _weapon.GetMaxDurability().ToString("0", Inv)
                   + ", stamina " + Stamina.ToString("0.00", Inv) + " (" + (_swings > 0 ? Stamina / _swings : 0f).ToString("0.00", Inv) + " a swing)";
        }

        /// <summary>
        /// Only the references and Blows are dropped, so the target stays in the world, the weapon
        /// stays in the bag, and Stamina and _swings keep their values.
        /// </summary>
        public static void Reset()
        {
            _target = null;
            _weapon = null;
            Blows.Clear();
        }
    }

    /// <summary>
    /// What the local player spends in stamina, summed where the game spends it, while the dev tools are on. Runs after the
    /// other prefixes on Player.UseStamina.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    internal static class DuelStaminaPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Player __instance, float v)
        {
            // Every stamina use by the local player counts, not only duel swings, and so does use
            // outside a duel.
            if (ModConfig.DevTools.Value && __instance == Player.m_localPlayer) Duel.Stamina += v;
        }
    }

    /// <summary>What a blow by the local player carried, tallied on the side that was struck, so a duel ends in a number.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class DuelBlowPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // As a prefix this records the hit's total before the struck character handles it, and
            // it counts the local player's hits on any character, not only the duel target.
            if (!ModConfig.DevTools.Value || hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            Duel.Blows.Add(hit.GetTotalDamage());
        }
    }
}
