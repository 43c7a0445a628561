/*
 * Finds loose item drops lying inside settlements' reach and destroys the old ones. Update runs a
 * timer from the config: when it fires, it collects candidates from the game's own ItemDrop
 * instance list around the settlements Mine picks and queues them, and later Update calls destroy
 * them a batch at a time and log a total. Command does the same at once for the console, over any
 * settlements, without the queue or the config switch. Collect filters each item in a fixed order
 * and tallies in a Counts why each was kept, and Remove checks once more for nearby players before
 * destroying.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Removes loot left lying on settlement ground. Valheim never takes away what a dead enemy drops, so every raided settlement would end up a rubbish tip. Age is read from the item's spawn time, so anything younger than a minute stays. Only items inside a settlement's own reach go, so nobody's drop by a road is touched, and anything near a player or inside a player's base stays.
    /// </summary>
    internal static class LootSweep
    {
        /// <summary>
        /// Seconds since the item's spawn time below which it counts as young and stays; Command
        /// can pass over this.
        /// </summary>
        private const double MinAgeSeconds = 60d;
        /// <summary>
        /// Radius around an item within which any player keeps it, checked both when collecting and
        /// again just before removal.
        /// </summary>
        private const float PlayerKeepRange = 8f;
        /// <summary>
        /// Batch size per Update call, so a big sweep is spread over frames rather than destroying
        /// everything in one.
        /// </summary>
        private const int DestroysPerFrame = 20;
        /// <summary>
        /// The game's private static list of live ItemDrop objects, read by reflection; if the
        /// field isn't found this is null, Collect finds nothing and Command reports it.
        /// </summary>
        private static readonly FieldInfo InstancesField = typeof(ItemDrop).GetField("s_instances", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Items collected by a timed sweep and waiting to be destroyed; while it holds anything,
        /// no new sweep starts.
        /// </summary>
        private static readonly Queue<ItemDrop> Pending = new Queue<ItemDrop>();
        /// <summary>
        /// Time.time of the next timed sweep; zero means not yet scheduled.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Running count of removals for the current batch, logged and zeroed once the queue
        /// empties.
        /// </summary>
        private static int _removed;

        /// <summary>
        /// Drops queued items, the timer and the tally, so the next Update schedules a fresh first
        /// sweep one interval out.
        /// </summary>
        public static void Reset()
        {
            Pending.Clear();
            _next = 0f;
            _removed = 0;
        }

        public static void Update()
        {
            if (!SimHost.Active || ZNetScene.instance == null || ZNet.instance == null) return;
            if (Pending.Count > 0)
            {
                // Draining comes first: Unity's null check skips items destroyed while they
                // waited, and Remove can still refuse one a player has walked up to.
                for (int i = 0; i < DestroysPerFrame && Pending.Count > 0; i++)
                {
                    ItemDrop item = Pending.Dequeue();
                    if (item != null && Remove(item)) _removed++;
                }
                if (Pending.Count == 0 && _removed > 0)
                {
                    Plugin.Log.LogInfo("[loot sweep] " + _removed + " loose items taken off settlement ground");
                    _removed = 0;
                }
                return;
            }
            if (!ModConfig.LootSweep.Value) return;
            // The first timed call only schedules, so no sweep runs the moment the simulation
            // becomes active; with LootSweepMinutes at 10 the first sweep comes 600 seconds later.
            if (_next == 0f) _next = Time.time + ModConfig.LootSweepMinutes.Value * 60f;
            if (Time.time < _next) return;
            // Rescheduled before collecting, so a sweep that finds nothing still waits a full
            // interval.
            _next = Time.time + ModConfig.LootSweepMinutes.Value * 60f;
            var counts = new Counts();
            // Timed sweeps cover only Mine's settlements and always respect MinAgeSeconds; the
            // counts are filled but not reported.
            List<ItemDrop> queue = Collect(Mine(), false, counts);
            foreach (ItemDrop item in queue) Pending.Enqueue(item);
        }

        /// <summary>Sweeps at once, for the console: one settlement or all of them, optionally regardless of age, and reports what was removed and what was kept and why.</summary>
        public static string Command(Settlement only, bool ignoreAge)
        {
            if (!SimHost.Active || ZNetScene.instance == null) return "no simulation";
            if (InstancesField == null) return "ItemDrop.s_instances not found";
            var where = new List<Settlement>();
            // Unlike the timed sweep, any settlement that isn't destroyed qualifies here, not only
            // those Mine picks, and removal is immediate.
            foreach (Settlement s in SimHost.Sim.State.Settlements)
                if (!s.Destroyed && (only == null || s == only)) where.Add(s);
            var counts = new Counts();
            List<ItemDrop> queue = Collect(where, ignoreAge, counts);
            int removed = 0;
            foreach (ItemDrop item in queue) if (Remove(item)) removed++;
            return "sweep " + (only != null ? only.Name : where.Count + " settlements") + ": removed " + removed + ", kept young " + counts.Young + ", near player " + counts.NearPlayer + ", placed " + counts.Placed + ", player base " + counts.PlayerBase + ", outside " + counts.Outside + ", loaded items " + counts.Loaded;
        }

        /// <summary>How far a settlement reaches out: the farthest ring of its tier plus a margin.</summary>
        public static float Reach(Settlement s)
        {
            // Indexes the tier's last ring, so it assumes every tier has at least one; with a
            // farthest ring of 60 the reach is 72, and at tier 4 or higher it is raised to at
            // least 84.
            float r = Defs.RingRadius[Defs.RingsByTier[(int)s.Tier] - 1] + 12f;
            if (s.Tier >= Tier.City) r = Mathf.Max(r, 84f);
            return r;
        }

        private static List<Settlement> Mine()
        {
            var all = new List<Settlement>();
            foreach (Settlement s in SimHost.Sim.State.Settlements)
                if (!s.Destroyed && Net.IsBuilder(s)) all.Add(s);
            return all;
        }

        /// <summary>
        /// Tally of why items were kept, for Command's report; Loaded counts every live item looked
        /// at, so items skipped with no reason (invalid view, settlement-owned, fish) appear only
        /// there.
        /// </summary>
        private class Counts { public int Loaded, Young, NearPlayer, Placed, PlayerBase, Outside; }

        /// <summary>Loose items that are old enough, away from everyone, and inside a settlement's own reach. <paramref name="ignoreAge"/> is for the command, which means now. Items that belong to a settlement, fish, and anything placed as a piece or attached to something are left alone.</summary>
        private static List<ItemDrop> Collect(List<Settlement> where, bool ignoreAge, Counts counts)
        {
            var result = new List<ItemDrop>();
            var list = InstancesField != null ? InstancesField.GetValue(null) as List<ItemDrop> : null;
            if (where.Count == 0 || list == null) return result;
            // Circles hold squared radii so Inside can compare squared distances without a square
            // root.
            var circles = new List<KeyValuePair<Vector3, float>>();
            foreach (Settlement s in where)
            {
                float r = Reach(s);
                circles.Add(new KeyValuePair<Vector3, float>(new Vector3(s.Pos.X, 0, s.Pos.Z), r * r));
            }
            // a drop inside a player's own base is theirs to keep
            List<KeyValuePair<Vector3, float>> bases = PlayerBases();
            // Network time, compared with the spawn stamp, which is read as DateTime ticks.
            DateTime now = ZNet.instance.GetTime();
            // Loops over a copy of the game's list, not the live list itself.
            foreach (ItemDrop item in list.ToArray())
            {
                if (item == null) continue;
                counts.Loaded++;
                Vector3 p = item.transform.position;
                // The cheap position test runs first, so items far from every settlement are
                // counted as outside without touching their ZDO.
                if (!Inside(circles, p)) { counts.Outside++; continue; }
                ZNetView view = item.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                // Items tagged with a settlement id belong to that settlement and are never taken.
                if (zdo.GetInt(Materializer.HashSettlement, 0) != 0) continue;
                if (item.GetComponent<Fish>() != null) continue;
                if (item.IsPiece() || zdo.GetBool(ZDOVars.s_piece, false) || item.transform.parent != null) { counts.Placed++; continue; }
                long stamp = zdo.GetLong(ZDOVars.s_spawnTime, 0);
                // A missing stamp (zero) counts as young, so an item of unknown age stays unless
                // ignoreAge is set; one stamped 45 seconds ago is kept, one 90 seconds ago goes on
                // to the next checks.
                if (!ignoreAge && (stamp == 0 || (now - new DateTime(stamp)).TotalSeconds < MinAgeSeconds)) { counts.Young++; continue; }
                // a player close by, or a player's base, keeps what lies there
                if (Player.IsPlayerInRange(p, PlayerKeepRange)) { counts.NearPlayer++; continue; }
                if (Inside(bases, p)) { counts.PlayerBase++; continue; }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Tests only x and z, so height never matters; circle.Value is a squared radius, so a
        /// point 10 units away is inside a circle of radius 12 because 100 &lt;= 144.
        /// </summary>
        private static bool Inside(List<KeyValuePair<Vector3, float>> circles, Vector3 p)
        {
            foreach (KeyValuePair<Vector3, float> circle in circles)
            {
                float dx = p.x - circle.Key.x, dz = p.z - circle.Key.z;
                if (dx * dx + dz * dz <= circle.Value) return true;
            }
            return false;
        }

        /// <summary>Where players have built, as circles on the plane: every player-base effect area on a piece that has a creator, leaving out the settlements' own pieces.</summary>
        private static List<KeyValuePair<Vector3, float>> PlayerBases()
        {
            var list = new List<KeyValuePair<Vector3, float>>();
            foreach (EffectArea area in EffectArea.GetAllAreas())
            {
                // m_type is a flag set; an area counts if its PlayerBase bit is among them.
                if (area == null || (area.m_type & EffectArea.Type.PlayerBase) == 0) continue;
                Piece piece = area.GetComponentInParent<Piece>();
                // A piece with creator 0 has no player behind it, so it makes no base.
                if (piece == null || piece.GetCreator() == 0) continue;
                ZNetView view = piece.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetInt(Materializer.HashSettlement, 0) != 0) continue;
                float r = area.GetRadius();
                list.Add(new KeyValuePair<Vector3, float>(area.transform.position, r * r));
            }
            return list;
        }

        /// <summary>The game's own removal: claim ownership of the view and destroy it through ZNetScene, unless a player has come close in the meantime.</summary>
        private static bool Remove(ItemDrop item)
        {
            var view = item.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            // Items can sit in the queue for several frames, so the player check is repeated at
            // the last moment.
            if (Player.IsPlayerInRange(item.transform.position, PlayerKeepRange)) return false;
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(item.gameObject);
            return true;
        }
    }
}
