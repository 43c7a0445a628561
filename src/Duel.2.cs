/*
 * Sets up and measures a one-weapon test fight. Command cleans up any previous duel, equips a
 * half-worn copy of the chosen weapon with its skill at 100, and spawns a target with AI off and
 * 100000 health. It also records the starting health and durability and clears the counters. Swing
 * turns the player toward the target, refills stamina and starts one attack. Two Harmony prefixes
 * fill the public Stamina total and Blows list while DevTools is on, and Report turns those
 * counters and the recorded start values into one summary line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace LivingFactions
{
    // Developer test bench: one weapon, optionally carrying a relic mark, strikes a frozen target in front of the player; swings, blows,
    // damage, health, wear and stamina are counted.
    internal static class Duel
    {
        /// <summary>
        /// The spawned target and the equipped weapon copy; Swing and Report need both, and the
        /// next Command uses them to clean up.
        /// </summary>
        private static Character _target;
        private static ItemDrop.ItemData _weapon;
        private static float _targetStart, _healthStart, _durabilityStart;
        public static float Stamina;
        private static int _swings;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly List<float> Blows = new List<float>();

        // duel <target prefab> <weapon prefab> [<relic> [<health percent>]]
        public static string Command(string[] a)
        {
            var player = Player.m_localPlayer;
            if (player == null) return "no player";
            // Running "duel" with fewer than two arguments prints the report instead of starting a
            // fight.
            if (a.Length < 3) return Report();
            var weaponPrefab = ObjectDB.instance.GetItemPrefab(a[2]);
            var targetPrefab = ZNetScene.instance.GetPrefab(a[1]);
            if (weaponPrefab == null || targetPrefab == null)
                return "no such " + (weaponPrefab == null ? "item " + a[2] : "creature " + a[1]);
            // The previous target is destroyed and the previous weapon removed before a new duel
            // starts.
            if (_target != null) ZNetScene.instance.Destroy(_target.gameObject);
            player.UnequipAllItems();
            if (_weapon != null) player.GetInventory().RemoveItem(_weapon);
            _weapon = weaponPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            _weapon.m_dropPrefab = weaponPrefab;
            _weapon.m_stack = 1;
            // Passing "none" leaves the weapon unmarked but still lets a fifth argument set
            // health.
            if (a.Length > 3 && a[3] != "none") _weapon.m_customData["lf_relic"] = a[3];
            // With a maximum durability of 200, the weapon starts at 100, so wear can be measured
            // without breaking it.
            _weapon.m_durability = _weapon.GetMaxDurability() * 0.5f;                              // worn by half
            if (!player.GetInventory().AddItem(_weapon) || !player.EquipItem(_weapon))
                return "could not put " + a[2] + " in the hand (bag full?)";
            // The weapon's skill is raised to 100.
            var skill = Traverse.Create(player.GetSkills()).Method("GetSkill", _weapon.m_shared.m_skillType).GetValue<Skills.Skill>();
            if (skill != null) skill.m_level = 100f;
            // The player's health is set to the given percent (half by default).
            var health = a.Length > 4 ? float.Parse(a[4], Inv) / 100f : 0.5f;
            player.SetHealth(player.GetMaxHealth() * health);
            var forward = player.transform.forward; forward.y = 0; forward.Normalize();
            // The target stands 1.6 ahead, facing the player.
            var position = player.transform.position + forward * 1.6f;
            _target = UnityEngine.Object.Instantiate(targetPrefab, position, Quaternion.LookRotation(-forward))
                .GetComponent<Character>();
            // No AI, and health high enough to take every swing.
            foreach (var ai in _target.GetComponents<BaseAI>()) ai.enabled = false;
            // The target's health loss is read against _targetStart, so the swings cannot kill it
            // before Report.
            _target.SetMaxHealth(100000f); _target.SetHealth(100000f);
            _targetStart = _target.GetHealth();
            _healthStart = player.GetHealth();
            _durabilityStart = _weapon.m_durability;
            Stamina = 0f; _swings = 0; Blows.Clear();
            return "duel: " + a[2] + " [" + (Wares.AffixOf(_weapon) ?? "no mark") + "] against " + a[1] + ", health "
                + player.GetHealth().ToString("0", Inv) + "/" + player.GetMaxHealth().ToString("0", Inv);
        }

        // swing <primary|secondary>: straight at the target, full stamina, one swing.
        public static string Swing(string[] a)
        {
            var player = Player.m_localPlayer;
            if (player == null || _target == null) return "no duel";
            // Zeroing y turns the player only horizontally, even when the target's origin is
            // higher or lower.
            var direction = _target.transform.position - player.transform.position; direction.y = 0;
            player.transform.rotation = Quaternion.LookRotation(direction);
            player.SetLookDir(direction.normalized);
            player.AddStamina(player.GetMaxStamina());                                 // a full tank every swing
            // Only a started attack raises the swing count, so the per-swing stamina average
            // ignores refused swings.
            var done = player.StartAttack(_target, a.Length > 1 && a[1] == "secondary");
            if (done) _swings++;
            return done ? "swing " + _swings : "could not swing";
        }

        /// <summary>
        /// Blows landed and damage sent come from DuelBlowPatch; for 90 damage in 3 blows this
        /// prints 90.0 (30.0 a blow). Zero blows or swings print 0 averages instead of dividing.
        /// </summary>
        public static string Report()
        {
            var player = Player.m_localPlayer;
            if (player == null || _target == null || _weapon == null) return "no duel";
            var damage = 0f;
            foreach (var blow in Blows) damage += blow;
            return "swings " + _swings + ", blows landed " + Blows.Count
                + ", damage sent " + damage.ToString("0.0", Inv) + " (" + (Blows.Count > 0 ? damage / Blows.Count : 0f).ToString("0.0", Inv) + " a blow)"
                + ", taken by the target " + (_targetStart - _target.GetHealth()).ToString("0.0", Inv)
                + ", player health " + _healthStart.ToString("0.0", Inv) + " -> " + player.GetHealth().ToString("0.0", Inv)
                + ", wear " + (_durabilityStart - _weapon.m_durability).ToString("0.00", Inv) + " of " + _weapon.GetMaxDurability().ToString("0", Inv)
                + ", stamina " + Stamina.ToString("0.00", Inv) + " (" + (_swings > 0 ? Stamina / _swings : 0f).ToString("0.00", Inv) + " a swing)";
        }

        /// <summary>
        /// Only nulls the references; nothing is destroyed, so the next Command skips both cleanup
        /// steps.
        /// </summary>
        public static void Reset()
        {
            _target = null; _weapon = null; Blows.Clear();
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    internal static class DuelStaminaPatch
    {
        /// <summary>
        /// Last priority runs this prefix after the other prefixes on UseStamina.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Player __instance, float v)
        {
            // Stamina is totalled only for the local player and only with DevTools on; Command
            // resets it.
            if (!ModConfig.DevTools.Value || __instance != Player.m_localPlayer) return;
            Duel.Stamina += v;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class DuelBlowPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Any hit whose attacker is the local player is counted, whichever Character takes it.
            if (!ModConfig.DevTools.Value || hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            Duel.Blows.Add(hit.GetTotalDamage());
        }
    }
}
