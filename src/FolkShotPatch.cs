/*
 * Harmony postfix on Projectile.Setup: with dev tools on, each projectile whose owner resolves to
 * a faction member bumps a shared shot counter and records that member's name and role as the last
 * shooter.
 */
using HarmonyLib;
using UnityEngine;

namespace LivingFactions;

/// <summary>
/// The folk-shot counter: when a projectile is set up, identify the owner as a folk member. Counting
/// at projectile setup rather than Attack.Start catches whatever route a bow shot takes. Dev probe;
/// only runs with the dev-tools config on.
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class FolkShotPatch
{
    private static void Postfix(Character owner)
    {
        if (!ModConfig.DevTools.Value || owner == null)
        {
            return;
        }
        FactionMember m = FactionMember.Of(owner);
        // Owners with no faction membership are skipped, so only folk shots count.
        if (m == null)
        {
            return;
        }
        DevProbes.FolkShots++;
        DevProbes.LastShooter = m.DisplayName + " (" + m.Role + ")";
    }
}
