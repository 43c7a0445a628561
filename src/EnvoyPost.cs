/*
 * Keeps one envoy tent beside each wanted settlement, that is one not destroyed and with no
 * campaign or parent. Furnish looks at a settlement at most every 6 seconds. It finds tent pieces
 * by settlement id and BuildingId in nearby ZDOs, then caches the tent's anchor in Posts or takes
 * the tent down. With no tent it picks and grades a spot into Pending, then builds on a later look
 * and tags one piece with the anchor. Update rebuilds the Envoys list once a second, Shelters
 * reads that list, and PostOf reads Posts.
 */
using System.Collections.Generic;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// The faction's tent, its envoy, and whether the player can stand sheltered inside it. The tent stands further out than
    /// the walls reach, beside a road where one crosses its ring, and Shelters() tells whether a point is within reach of an
    /// envoy of a given faction.
    /// </summary>
    internal static class EnvoyPost
    {
        /// <summary>
        /// Stable hashes keep these ZDO keys the same across sessions, so a tent saved earlier is
        /// still recognised.
        /// </summary>
        public static readonly int HashAnchor = "lf_envoy".GetStableHashCode();
        private static readonly int HashAt = "lf_envoy_at".GetStableHashCode();
        private static readonly int HashYaw = "lf_envoy_yaw".GetStableHashCode();

        /// <summary>
        /// Every tent piece is tagged with this building id, and FindTent and RemoveTent match on
        /// it together with the settlement id.
        /// </summary>
        public const int BuildingId = -7;
        public const float ShelterRange = 8f;
        /// <summary>
        /// The post stands 2.8 units in front of the anchor along the tent's yaw.
        /// </summary>
        private const float PostAhead = 2.8f;
        /// <summary>
        /// NextLook holds, per settlement id, when Furnish may look again. Pending holds a spot
        /// graded but not yet built on, and Posts holds a standing tent's anchor position with its
        /// yaw in w.
        /// </summary>
        private static readonly Dictionary<int, float> NextLook = new Dictionary<int, float>();
        private static readonly Dictionary<int, Vector4> Pending = new Dictionary<int, Vector4>();
        private static readonly Dictionary<int, Vector4> Posts = new Dictionary<int, Vector4>();

        // Every envoy in the world as one row each, refreshed once a second, so whether the player stands in a tent costs a
        // few entries instead of a walk of every faction member.
        private static readonly List<Vector4> Envoys = new List<Vector4>();

        public static void Update()
        {
            // Envoy positions are refreshed at most once a second, each stored with its faction id
            // in w.
            if (Time.time < _nextShelters) return;
            _nextShelters = Time.time + 1f;
            Envoys.Clear();
            foreach (var member in FactionMember.All)
            {
                if (member == null || member.Role != NpcRole.Envoy) continue;
                var p = member.transform.position;
                Envoys.Add(new Vector4(p.x, p.y, p.z, member.FactionId));
            }
        }

        private static float _nextShelters;

        /// <summary>
        /// Scan is a shared buffer, cleared at the start of both FindTent and RemoveTent.
        /// </summary>
        private static readonly List<ZDO> Scan = new List<ZDO>();

        /// <summary>
        /// _nextShelters is left as it is, so the list may stay empty for up to a second after a
        /// reset.
        /// </summary>
        public static void Reset()
        {
            NextLook.Clear();
            Pending.Clear();
            Posts.Clear();
            Envoys.Clear();
        }

        /// <summary>
        /// Only a settlement that is not destroyed and has no campaign and no parent keeps a tent.
        /// </summary>
        public static bool Wanted(Settlement s) => !s.Destroyed && s.CampaignId == 0 && s.ParentId == 0;

        /// <summary>The envoy's post in front of the tent, and the direction the tent faces.</summary>
        public static bool PostOf(Settlement s, out Vector3 post, out float yaw)
        {
            post = Vector3.zero;
            yaw = 0f;
            // With no cached tent it returns false and both outputs stay zero.
            if (!Posts.TryGetValue(s.Id, out var anchor)) return false;
            yaw = anchor.w;
            // A yaw of 90 rotates the offset (0, 0, 2.8) to (2.8, 0, 0), so the post lies 2.8
            // along +x from the anchor.
            post = new Vector3(anchor.x, anchor.y, anchor.z) + Quaternion.Euler(0f, anchor.w, 0f) * new Vector3(0f, 0f, PostAhead);
            return true;
        }

        /// <summary>Whether a point stands within reach of an envoy of the given faction.</summary>
        public static bool Shelters(int factionId, Vector3 at)
        {
            // The distance is measured on XZ only and must be under 8. The int cast turns w back
            // into the faction id, and the positions can be up to a second old.
            foreach (var e in Envoys)
                if ((int)e.w == factionId && Utils.DistanceXZ(at, new Vector3(e.x, 0f, e.z)) < ShelterRange) return true;
            return false;
        }

        /// <summary>
        /// The envoy's tent: found and kept, taken down when it is no longer wanted or stands too close in, or put up on a
        /// spot picked and graded for it.
        /// </summary>
        public static void Furnish(Settlement s, Faction faction)
        {
            // Returns until this settlement's 6-second wait has passed.
            if (NextLook.TryGetValue(s.Id, out var due) && Time.time < due) return;
            NextLook[s.Id] = Time.time + 6f;
            var centre = new Vector3(s.Pos.X, 0f, s.Pos.Z);
            var dist = Distance(s);

            if (FindTent(s, centre, out var found) > 0)
            {
                // The tent comes down if unwanted, if no piece carries an anchor, or if the anchor
                // lies more than 6 inside the ring distance. With a distance of 60, an anchor 53
                // out is removed, and a later look finds no pieces and builds further out.
                if (!Wanted(s) || found == Vector4.zero || Utils.DistanceXZ(new Vector3(found.x, 0f, found.z), centre) < dist - 6f)
                {
                    RemoveTent(s, centre);
                    Posts.Remove(s.Id);
                    Plugin.Log.LogInfo(s.Name + ": the envoy's tent is taken down" + (Wanted(s) ? ", to go up again further out" : ""));
                    return;
                }
                // A tent at or beyond the distance is kept and only its anchor is cached.
                Posts[s.Id] = found;
                return;
            }
            Posts.Remove(s.Id);
            if (!Wanted(s)) return;

            // The spot is drawn once and its ground graded once its zone is loaded; the tent is built on a later look.
            if (!Pending.TryGetValue(s.Id, out var spot))
            {
                // If no candidate passes, nothing is stored and the next look tries again.
                if (!PickSpot(s, centre, dist, out spot)) return;
                var pending = new Vector3(spot.x, spot.y, spot.z);
                // The spot is kept only once its zone is loaded, so until then it is picked afresh
                // on each look.
                if (!ZoneSystem.instance.IsZoneLoaded(pending)) return;
                Materializer.QueueGrade(pending, 3.8f, true, 0f);
                Pending[s.Id] = spot;
                return;
            }
            var at = new Vector3(spot.x, spot.y, spot.z);
            // The tent waits until the ground work around its spot is done.
            if (!ZoneSystem.instance.IsZoneLoaded(at) || Materializer.GroundWorkNear(at, 4.5f)) return;
            if (!ZoneSystem.instance.GetGroundHeight(at, out var ground)) return;
            // The graded ground height replaces the natural height recorded when the spot was
            // picked.
            at.y = ground;
            // The footprint is cleared of vegetation, and so is the ground in front of the door.
            Materializer.ClearVegetation(at, 5.5f);
            // The door patch lies 5 units ahead along the yaw and is cleared in a radius of 3.5.
            Materializer.ClearVegetation(at + Quaternion.Euler(0f, spot.w, 0f) * new Vector3(0f, 0f, 5f), 3.5f);
            var rot = Quaternion.Euler(0f, spot.w, 0f);
            var anchorPending = true;
            // Pieces sit at the anchor plus their rotated offsets. Only the first piece with an
            // owner and a ZDO carries the anchor keys, and if none does, the next look finds
            // pieces without an anchor and takes the tent down.
            foreach (var piece in Blueprints.EnvoyTent(Blueprints.StyleFor(faction, s.Tier)))
            {
                var owner = Materializer.PlaceTagged(s, BuildingId, piece.Prefab, at + rot * piece.Pos, rot * Quaternion.Euler(0f, piece.Yaw, 0f));
                if (anchorPending && owner != null && owner.GetZDO() != null)
                {
                    owner.GetZDO().Set(HashAnchor, 1, false);
                    owner.GetZDO().Set(HashAt, at);
                    owner.GetZDO().Set(HashYaw, spot.w);
                    anchorPending = false;
                }
            }
            Pending.Remove(s.Id);
            Posts[s.Id] = new Vector4(at.x, at.y, at.z, spot.w);
            Plugin.Log.LogInfo(s.Name + ": the envoy's tent is put up at " + at.ToString("0") + ", " + Utils.DistanceXZ(at, centre).ToString("0") + " m out");
        }

        private static float Distance(Settlement s)
        {
            // The wall radius comes from the tier's ring count minus one, clamped into RingRadius.
            // If that radius were 70 at tier 4 the result is max(78, 81) + 8 = 89, and if it were
            // 40 below tier 3 it is max(48, 0) + 8 = 56.
            var wall = Defs.RingRadius[Mathf.Clamp(Defs.RingsByTier[(int)s.Tier] - 1, 0, Defs.RingRadius.Length - 1)];
            var corner = s.Tier >= Tier.City ? 81f : s.Tier >= Tier.Town ? 63.5f : 0f;
            return Mathf.Max(wall + 8f, corner) + 8f;
        }

        /// <summary>The first spot around the ring that is dry, fairly level, off the roads and clear of the player's building.</summary>
        private static bool PickSpot(Settlement s, Vector3 centre, float dist, out Vector4 spot)
        {
            // Each road crossing gives two candidates, 14 degrees either side, and these are tried
            // before the 16 evenly spaced fallbacks.
            var candidates = new List<float>();
            foreach (var along in Roads.Crossings(s, dist))
            {
                candidates.Add(along + 14f);
                candidates.Add(along - 14f);
            }
            // The low 16 bits of the seed, taken mod 360, set where the fallback ring starts; a
            // seed of 0x12345 gives 9029 mod 360 = 29, then 51.5, 74 and so on.
            var seeded = (s.Seed & 0xFFFF) % 360;
            for (var i = 0; i < 16; i++) candidates.Add(seeded + i * 22.5f);
            var generator = WorldGenerator.instance;
            foreach (var deg in candidates)
            {
                var rad = deg * Mathf.Deg2Rad;
                // The angle runs from +z toward +x, with sine for x and cosine for z.
                var at = centre + new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * dist;
                float lo = float.MaxValue, hi = float.MinValue;
                // Eight samples on a 3.5 circle at 45-degree steps, plus the centre when i is 8.
                for (var i = 0; i < 9; i++)
                {
                    var o = i * Mathf.PI / 4f;
                    var r = i == 8 ? 0f : 3.5f;
                    var h = generator != null ? generator.GetHeight(at.x + Mathf.Cos(o) * r, at.z + Mathf.Sin(o) * r) : 0f;
                    lo = Mathf.Min(lo, h);
                    hi = Mathf.Max(hi, h);
                }
                // A spot is rejected if its lowest sample is under 31 or the samples spread more
                // than 2.2. With no world generator every height is 0, so every spot fails.
                if (lo < 31f || hi - lo > 2.2f) continue;
                if (Roads.NearRoad(s, at, 5f) || Roads.PlayerBuilt(at, 7f)) continue;
                at.y = Materializer.NaturalHeight(at, 3.5f);
                var toward = centre - at;
                // The yaw uses the same sine and cosine convention, so the tent faces the centre;
                // a spot due +z of the centre gives atan2(0, -d) = 180 degrees.
                spot = new Vector4(at.x, at.y, at.z, Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg);
                return true;
            }
            spot = Vector4.zero;
            return false;
        }

        private static int FindTent(Settlement s, Vector3 centre, out Vector4 anchor)
        {
            anchor = Vector4.zero;
            Scan.Clear();
            // Only objects in the sectors searched around the centre's zone are found.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), SimulationDistance.OriginalDistance, Scan, null);
            var count = 0;
            foreach (var z in Scan)
                if (z.GetInt(Materializer.HashSettlement) == s.Id && z.GetInt(Materializer.HashBuilding) == BuildingId)
                {
                    ++count;
                    if (z.GetInt(HashAnchor) != 0)
                    {
                        // The anchor position falls back to the piece's own position, and if
                        // several pieces carry the flag the last one scanned wins.
                        var at = z.GetVec3(HashAt, z.GetPosition());
                        anchor = new Vector4(at.x, at.y, at.z, z.GetFloat(HashYaw));
                    }
                }
            return count;
        }

        /// <summary>Takes down every piece of the envoy's tent.</summary>
        private static void RemoveTent(Settlement s, Vector3 centre)
        {
            Scan.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), SimulationDistance.OriginalDistance, Scan, null);
            // The loop runs over a copy of Scan rather than the list itself.
            foreach (var z in Scan.ToArray())
                if (z.GetInt(Materializer.HashSettlement) == s.Id && z.GetInt(Materializer.HashBuilding) == BuildingId)
                    Materializer.RemoveObject(z);
        }

        /// <summary>What a settlement's envoy is doing for the master: the tent's post, and whether the player is inside it.</summary>
        public static string Describe(Settlement s)
        {
            // The post is used only to measure the envoy's distance, and stays at zero when there
            // is no tent.
            PostOf(s, out var post, out _);
            FactionMember envoy = null;
            foreach (var member in FactionMember.All)
                if (member != null && member.Role == NpcRole.Envoy && member.SettlementId == s.Id) envoy = member;
            var player = Player.m_localPlayer;
            var tent = PostOf(s, out var p, out _)
                ? "tent's post at " + p.ToString("0") + ", " + Utils.DistanceXZ(p, new Vector3(s.Pos.X, 0f, s.Pos.Z)).ToString("0") + " m out"
                : Wanted(s) ? "no tent yet" : "keeps no envoy";
            return s.Name + ": " + tent + "; envoy "
                   + (envoy != null ? envoy.DisplayName + " " + Utils.DistanceXZ(envoy.transform.position, post).ToString("0.0") + " m from the post" : "none in the world")
                   + (player != null ? "; the player is " + (Shelters(s.FactionId, player.transform.position) ? "sheltered" : "not sheltered") : "");
        }
    }
}
