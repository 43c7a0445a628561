/*
 * Spawns a small raiding party around a target settlement, only when the local player is within
 * 170 units and the area is ready. The party size follows the committed strength, and all members
 * start on roughly one side of the target and face its centre.
 */
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// A raiding party walks in from around the target: a few faction NPCs with the
    /// Raider role, staged only when the local player is near.
    /// </summary>
    internal static class Raids
    {
        public static bool Stage(Settlement from, Settlement target, float committed)
        {
            // Needs a local player, a scene and the StagedRaids setting turned on.
            if (Player.m_localPlayer == null || ZNetScene.instance == null || !ModConfig.StagedRaids.Value)
                return false;
            var center = new Vector3(target.Pos.X, 0, target.Pos.Z);
            if (Utils.DistanceXZ(Player.m_localPlayer.transform.position, center) > 170f ||
                !ZNetScene.instance.IsAreaReady(center))
                return false;
            var f = SimHost.Sim.State.GetFaction(from.FactionId);
            var prefab = f != null ? Npcs.PrefabFor(f) : null;
            if (prefab == null)
                return false;
            // Committed strength is rounded and held to 2 to 6 raiders, so 1.2 gives 2 and 9.7
            // gives 6.
            var n = Mathf.Clamp(Mathf.RoundToInt(committed), 2, 6);
            var angle0 = Random.Range(0f, Mathf.PI * 2f);
            int sent = 0;
            for (int i = 0; i < n; i++)
            {
                // Every raider starts within 0.4 radians of one random bearing and 28 to 36 units
                // out, so they arrive as a group.
                float a = angle0 + Random.Range(-0.4f, 0.4f);
                var dist = Random.Range(28f, 36f);
                var spot = center + new Vector3(Mathf.Cos(a) * dist, 0, Mathf.Sin(a) * dist);
                // Spots in unloaded zones or with no ground height are skipped, so fewer than n
                // raiders may appear.
                if (!ZoneSystem.instance.IsZoneLoaded(spot) || !ZoneSystem.instance.GetGroundHeight(spot, out var gh))
                    continue;
                spot.y = gh + 0.3f;
                // Faces the raider toward the target centre on the horizontal plane.
                var go = Object.Instantiate(prefab, spot, Quaternion.LookRotation(
                    center - new Vector3(spot.x, 0, spot.z)));
                var member = go.GetComponent<FactionMember>();
                if (member == null)
                {
                    // Without a FactionMember the instance cannot be given a faction or role, so
                    // it is destroyed and not counted.
                    Object.Destroy(go);
                    continue;
                }
                // Each raider gets a random positive seed.
                member.Setup(from.FactionId, from.Id, NpcRole.Raider, Random.Range(1, int.MaxValue));
                sent++;
            }
            // The raid message appears only when at least one raider was placed.
            if (sent > 0 && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Texts.Get("msg_raid", Texts.FactionName(f), Texts.Name(target.Name)));
            return false;
        }
    }
}
