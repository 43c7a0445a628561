/*
 * Two patches turn player actions into settlement bookkeeping. Terrain edits are recorded for
 * Materializer. Damage that the local player deals to settlement buildings becomes a property
 * offence for the owning faction, sent through Net.
 */
using HarmonyLib;
using Jotunn.Managers;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    // The player's own terrain edits are noted by position, so the settlement
    // spawning code can leave that ground alone.
    [HarmonyPatch(typeof(TerrainComp), "RPC_ApplyOperation")]
    static class PlayerGroundWorkPatch
    {
        static void Prefix(ZPackage pkg)
        {
            if (pkg == null) return;
            // Reads from a copy of the package, so the original's read position stays untouched
            // for the RPC. The first value is taken as the edit's position and noted with a radius
            // of 10.
            Materializer.NotePlayerGroundWork(new ZPackage(pkg.GetArray()).ReadVector3(), 10f);
        }
    }

    // A player damaging a settlement's buildings offends its people, at most
    // once every five seconds.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    static class PropertyDamagePatch
    {
        static float _lastPenalty = -999f;

        static void Prefix(ZNetView ___m_nview, HitData hit)
        {
            if (!SimHost.Active || hit == null || ___m_nview == null || !___m_nview.IsValid()) return;
            int sid = ___m_nview.GetZDO().GetInt(Materializer.HashSettlement, 0);
            if (sid == 0) return;
            var player = hit.GetAttacker() as Player;
            if (player == null || player != Player.m_localPlayer) return;
            // One shared timer, not one per settlement or faction: any hit within 5 seconds of the
            // last penalty, anywhere, is ignored.
            if (Time.time - _lastPenalty < 5f) return;
            _lastPenalty = Time.time;
            var s = SimHost.Sim.State.GetSettlement(sid);
            var f = s != null ? SimHost.Sim.State.GetFaction(s.FactionId) : null;
            if (f == null) return;
            Net.NamePlayer(f, player.GetPlayerID(), player.GetPlayerName());
            Net.PlayerDamagedProperty(f, player.GetPlayerID());
        }
    }
}
