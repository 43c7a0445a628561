/*
 * Every three seconds, Update walks the simulation's squads and spawns FactionMember avatars for
 * squads that are active, hold enough men, lie within 130 m of the local player, have no avatars
 * yet and stand in a loaded, ready area. The local player spawns a squad only if no other player
 * is closer to it. Find and Destination let other code look up a squad by id and work out where
 * its men should walk for the squad's current state. KeepDistance exposes the wider range used to
 * keep a squad alive.
 */
using System.Collections.Generic;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    // Turns an army that exists only in the ledger into an army that can be met
    // by walking. Each squad's men are short-lived FactionMember avatars spawned
    // where the squad stands when the local player is the nearest one to it.
    internal static class SquadPresence
    {
        const float SpawnRange = 130f;
        /// <summary>
        /// At 200 m this is wider than the 130 m spawn range, so there is a gap between where
        /// avatars appear and the distance KeepDistance reports.
        /// </summary>
        const float KeepRange = 200f;     // within this, keep a running squad alive

        /// <summary>
        /// The earliest Time.time for the next scan; Reset sets it to zero so the next Update scans
        /// at once.
        /// </summary>
        static float _next;

        public static void Reset() => _next = 0f;

        public static void Update()
        {
            if (!SimHost.Active || Time.time < _next) return;
            if (ZNetScene.instance == null || ZoneSystem.instance == null) return;
            // The timer is only pushed forward once the world is up, so a scan is not lost while
            // the scene is still loading.
            _next = Time.time + 3f;
            var me = Player.m_localPlayer;
            if (me == null) return;

            // Ids of squads that already have at least one living avatar; a squad is spawned again
            // only once all of its avatars are gone.
            var tracked = new HashSet<int>();
            foreach (var m in FactionMember.All)
                if (m.SquadId != 0) tracked.Add(m.SquadId);

            foreach (var q in SimHost.Sim.State.Squads)
            {
                if (q.State == SquadState.Done || q.State == SquadState.Gathering) continue;
                // A squad with under 0.6 men gets no avatars; from 0.6 up, rounding in Spawn gives
                // it at least one.
                if (tracked.Contains(q.Id) || q.Men < 0.6f) continue;
                // The simulation position has no height; y stays 0 because only the horizontal
                // distance is compared.
                var at = new Vector3(q.Pos.X, 0f, q.Pos.Z);
                if (Utils.DistanceXZ(me.transform.position, at) > SpawnRange) continue;
                if (!NearestPlayerIsMe(at)) continue;
                if (!ZoneSystem.instance.IsZoneLoaded(at) || !ZNetScene.instance.IsAreaReady(at)) continue;
                Spawn(q, at);
            }
        }

        static bool NearestPlayerIsMe(Vector3 at)
        {
            // Ties go to the local player, because another player must be strictly closer to take
            // the spawn.
            float mine = Utils.DistanceXZ(Player.m_localPlayer.transform.position, at);
            foreach (var p in Player.GetAllPlayers())
                if (p != Player.m_localPlayer && Utils.DistanceXZ(p.transform.position, at) < mine)
                    return false;
            return true;
        }

        static void Spawn(Squad q, Vector3 at)
        {
            var faction = SimHost.Sim.State.GetFaction(q.FactionId);
            var prefab = faction != null ? Npcs.PrefabFor(faction) : null;
            if (prefab == null) return;
            // Rounded and capped: 0.6 men gives 1 avatar, 3.5 gives 4, and 8.4 gives 8, which is
            // capped to 6.
            int n = Mathf.Clamp(Mathf.RoundToInt(q.Men), 1, 6);
            for (int i = 0; i < n; i++)
            {
                var p = at + new Vector3(Random.Range(-4f, 4f), 0f, Random.Range(-4f, 4f));
                // Each man is jittered up to 4 m on each axis; a spot with no ground height, or
                // ground below 30, skips that man, so fewer than n may appear.
                if (!ZoneSystem.instance.GetGroundHeight(p, out var g) || g < 30f) continue;
                p.y = g + 0.3f;
                var go = Object.Instantiate(prefab, p, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                var mb = go.GetComponent<FactionMember>();
                // An instance with no FactionMember, no ZNetView or no ZDO is destroyed at once
                // rather than left half set up.
                if (mb == null || go.GetComponent<ZNetView>() == null || go.GetComponent<ZNetView>().GetZDO() == null)
                { Object.Destroy(go); continue; }
                mb.Expire(900);
                mb.JoinSquad(q.Id);
                mb.Setup(q.FactionId, q.HomeId, NpcRole.Squad, Random.Range(1, int.MaxValue));
            }
        }

        public static Squad Find(int id)
        {
            // A linear scan; null when no squad has the id.
            foreach (var s in SimHost.Sim.State.Squads) if (s.Id == id) return s;
            return null;
        }

        // Where a running squad's men should be: marching out, holding at the
        // target, or falling back home. arrived is set when they belong at the
        // target rather than still in transit.
        public static bool Destination(Squad q, out Vector3 dest, out bool arrived)
        {
            dest = Vector3.zero; arrived = false;
            Vec2 at;
            switch (q.State)
            {
                case SquadState.Outbound: at = q.Target; break;
                case SquadState.AtTarget: at = q.Target; arrived = true; break;
                case SquadState.Returning:
                    var home = SimHost.Sim.State.GetSettlement(q.HomeId);
                    if (home == null) return false;
                    at = home.Pos;
                    break;
                default: return false;
            }
            // dest has y 0, so grounding the point is left to the caller.
            dest = new Vector3(at.X, 0f, at.Z);
            return true;
        }

        public static float KeepDistance => KeepRange;
    }
}
