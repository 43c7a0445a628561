using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Staged raids. When the local player is within ~170 m of the target, a small force of
    /// the attacker's NPCs is spawned around it and walks in, so the attack is seen. This is
    /// presentation only; the simulation already decided the outcome.
    /// </summary>
    internal static class Raids
    {
        /// <summary>
        /// Stages a raid from the given settlement toward the target when the player is near.
        /// Always returns false: the abstract raid still resolves in the simulation.
        /// </summary>
        public static bool Stage(Settlement from, Settlement target, float committed)
        {
            if (Player.m_localPlayer == null || ZNetScene.instance == null || !ModConfig.StagedRaids.Value) return false;
            Vector3 tp = new Vector3(target.Pos.X, 0f, target.Pos.Z);
            if (Utils.DistanceXZ(Player.m_localPlayer.transform.position, tp) > 170f || !ZNetScene.instance.IsAreaReady(tp)) return false;
            Faction fa = SimHost.Sim.State.GetFaction(from.FactionId);
            GameObject prefab = fa != null ? Npcs.PrefabFor(fa) : null;
            if (prefab == null) return false;

            int men = Mathf.Clamp(Mathf.RoundToInt(committed), 2, 6);
            float bearing = Random.Range(0f, Mathf.PI * 2f);
            int sent = 0;
            for (int i = 0; i < men; i++)
            {
                // Different bearings and ranges so they do not appear as a body.
                float b = bearing + Random.Range(-0.4f, 0.4f);
                float dist = Random.Range(28f, 36f);
                Vector3 p = tp + new Vector3(Mathf.Cos(b) * dist, 0f, Mathf.Sin(b) * dist);
                float gy;
                if (!ZoneSystem.instance.IsZoneLoaded(p) || !ZoneSystem.instance.GetGroundHeight(p, out gy)) continue;
                p.y = gy + 0.3f;
                Quaternion facing = Quaternion.LookRotation(tp - new Vector3(p.x, 0f, p.z));
                GameObject go = Object.Instantiate(prefab, p, facing);
                FactionMember member = go.GetComponent<FactionMember>();
                if (member == null)
                {
                    Object.Destroy(go);
                    continue;
                }
                member.Setup(from.FactionId, from.Id, NpcRole.Raider, Random.Range(1, int.MaxValue));
                sent++;
            }
            if (sent > 0 && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Texts.Get("msg_raid", Texts.FactionName(fa), Texts.Name(target.Name)));
            return false; // the abstract raid still resolves in the simulation
        }
    }
}
