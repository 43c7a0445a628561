/*
 * Handles a settlement losing its chief and its people, and charges players for harm. ChiefFell
 * and the daily DailyLeadership run the leaderless period. The Player entry points, called from
 * the game world, lower reputation through AddReputation, add grievance that slows forgiveness,
 * and set the hostility days that peace talks and gifts check. Unwitnessed killings only build
 * suspicion, which DailySuspicion, run each day from DailyPlayerRelations, either exposes or lets
 * fade.
 */
namespace LivingFactions.Core
{
    /// <summary>
    /// Leaders, and harm done to a faction's people and property: deaths, attacks, wrecking and theft, and
    /// how the player responsible is remembered for it.
    /// </summary>
    public partial class Simulation
    {
        // ------------------------------------------------------------------ leaders

        /// <summary>The settlement's chief fell: it is leaderless for a while (unless it already is).</summary>
        public void ChiefFell(Settlement s, Faction f)
        {
            // A death while the settlement is already leaderless does not extend the period.
            if (s.LeaderlessUntil > State.Day) return;
            s.LeaderlessUntil = State.Day + Balance.LeaderlessDays;
            Raise(new SimEvent { Kind = EventKind.ChiefFell, FactionId = f.Id, SettlementId = s.Id,
                Args = new[] { s.Name } });
        }

        /// <summary>
        /// LeaderlessUntil of -1, or any day already past, means a chief is in place.
        /// </summary>
        public bool IsLeaderless(Settlement s) => s.LeaderlessUntil > State.Day;

        /// <summary>The folk choose again when the mourning ends; a new chief of the capital shifts the
        /// faction's aggression a little.</summary>
        void DailyLeadership(Settlement s)
        {
            // -1 means the settlement has a chief. Otherwise a new chief is chosen on the first
            // daily pass after the period ends.
            if (s.LeaderlessUntil < 0 || s.LeaderlessUntil > State.Day) return;
            s.LeaderlessUntil = -1;
            var f = State.GetFaction(s.FactionId);
            if (f == null) return;
            // Only the capital's new chief moves the faction's aggression, by (Next − 0.5) × 0.2,
            // kept within 0..1.
            if (f.CapitalId == s.Id)
                f.Aggression = Util.Clamp(f.Aggression + (_rng.Next() - 0.5f) * 0.2f, 0f, 1f);
            Raise(new SimEvent { Kind = EventKind.NewChief, FactionId = f.Id, SettlementId = s.Id,
                Args = new[] { s.Name } });
        }

        /// <summary>A settlement member died with no player to blame.</summary>
        public void MemberDied(Settlement s, bool wasSoldier)
        {
            // No reputation changes. Soldiers are capped at the people left.
            s.Population = System.Math.Max(0f, s.Population - 1f);
            if (wasSoldier) s.Soldiers = System.Math.Max(0f, s.Soldiers - 1f);
            s.Soldiers = System.Math.Min(s.Soldiers, s.Population);
        }

        // ------------------------------------------------------------------ harm by players

        /// <summary>A player killed a member. Seen, it costs reputation at once and leaves a grievance; unseen,
        /// it only raises suspicion that may come out later.</summary>
        public void PlayerKilledMember(Settlement s, long playerId, bool wasSoldier, bool witnessed = true, bool chief = false, bool counted = true)
        {
            // With counted false, the death was already recorded elsewhere, and only the blame is
            // applied.
            var f = State.GetFaction(s.FactionId);
            if (f == null) return;
            if (counted)
            {
                s.Population = System.Math.Max(0f, s.Population - 1f);
                if (wasSoldier) s.Soldiers = System.Math.Max(0f, s.Soldiers - 1f);
                s.Soldiers = System.Math.Min(s.Soldiers, s.Population);
                if (chief) ChiefFell(s, f);
            }
            var rel = PlayerRel(f, playerId);
            // At war a kill costs only 2. Otherwise it costs 12 × (0.75 + 0.5 × Honor), and 2.5
            // times that for a chief: honour 0.5 gives 12, or 30 for a chief.
            float weight = rel.AtWar ? 2f : 12f * (0.75f + 0.5f * f.Honor) * (chief ? 2.5f : 1f);
            // A witnessed kill lowers reputation at once and, outside war, adds the same amount of
            // grievance. An unwitnessed kill adds suspicion tied to this settlement instead, and
            // at war it is not counted at all.
            if (witnessed)
            {
                rel.LastHostileDay = State.Day;
                Raise(new SimEvent { Kind = EventKind.PlayerKilledMember, FactionId = f.Id, SettlementId = s.Id, PlayerId = playerId,
                    Args = new[] { rel.Name, f.Name, s.Name } });
                AddReputation(f, playerId, -weight, "kill");
                if (!rel.AtWar) rel.Grievance += weight;
            }
            else if (!rel.AtWar)
            {
                rel.Suspicion += weight;
                rel.SuspicionSettlementId = s.Id;
            }
            // A settlement emptied by a kill is destroyed with no faction blamed.
            if (s.Population < 1f && !s.Destroyed) DestroySettlement(s, 0);
        }

        /// <summary>Suspicion either comes out as a found crime, or fades.</summary>
        void DailySuspicion(Faction f, PlayerRelation rel, long playerId)
        {
            // Each day, suspicion is either found out, with probability CrimeFoundPerDay, costing
            // 80 percent of it as reputation and grievance, or it fades by 15 percent and is
            // dropped below 1. Never found, 12 points fade to nothing in 16 days.
            if (rel.Suspicion <= 0f) return;
            if (_rng.Chance(Balance.CrimeFoundPerDay))
            {
                float weight = rel.Suspicion * 0.8f;
                rel.Suspicion = 0f;
                rel.LastHostileDay = State.Day;
                Raise(new SimEvent { Kind = EventKind.PlayerCrimeFound, FactionId = f.Id, SettlementId = rel.SuspicionSettlementId,
                    PlayerId = playerId, Args = new[] { rel.Name } });
                if (!rel.AtWar)
                {
                    AddReputation(f, playerId, -weight, "crime");
                    rel.Grievance += weight;
                }
                return;
            }
            rel.Suspicion *= 0.85f;
            if (rel.Suspicion < 1f) rel.Suspicion = 0f;
        }

        public void PlayerAttackedMember(Faction f, long playerId, float loss = 2f)
        {
            // Marks hostility even at war; reputation is only lost outside war.
            var rel = PlayerRel(f, playerId);
            rel.LastHostileDay = State.Day;
            if (!rel.AtWar) AddReputation(f, playerId, -loss, "attack");
        }

        public void PlayerDamagedProperty(Faction f, long playerId)
        {
            // BuildingWrecked uses LastDamagedDay to find the culprit.
            var rel = PlayerRel(f, playerId);
            rel.LastHostileDay = State.Day;
            rel.LastDamagedDay = State.Day;
            if (!rel.AtWar) AddReputation(f, playerId, -4f, "damage");
        }

        /// <summary>A building was wrecked in the world. The player who damaged the faction's property most
        /// recently, within the last tenth of a day, is blamed for it.</summary>
        public void BuildingWrecked(Settlement s, int buildingId)
        {
            var f = s != null ? State.GetFaction(s.FactionId) : null;
            var b = s != null ? s.Buildings.Find(x => x.Id == buildingId) : null;
            // Ignores unknown or unfinished buildings, campfires and farms.
            if (f == null || b == null || b.State != BuildingState.Complete || b.Kind == BuildingKind.Campfire || b.Kind == BuildingKind.Farm) return;
            b.State = BuildingState.Destroyed;
            ClampStock(s);
            long culprit = 0;
            string culpritName = "";
            foreach (var kv in f.Players)
            {
                // A tenth of a day is 2.4 game hours. The latest damager within that window is
                // blamed, with a tie going to the player met later. Player id 0 cannot be blamed,
                // since 0 stands for no culprit.
                if (State.Day - kv.Value.LastDamagedDay > 0.1) continue;
                if (culprit == 0 || kv.Value.LastDamagedDay >= f.Players[culprit].LastDamagedDay)
                {
                    culprit = kv.Key;
                    culpritName = kv.Value.Name;
                }
            }
            if (culprit != 0)
            {
                var rel = f.Players[culprit];
                // Harm is 4 plus 15 percent of the building's wood cost, at most 20, taken as
                // reputation and added as grievance.
                float harm = Defs.Buildings[b.Kind].Wood * 0.15f + 4f;
                if (!rel.AtWar)
                {
                    AddReputation(f, culprit, -System.Math.Min(20f, harm), "wreck");
                    rel.Grievance += System.Math.Min(20f, harm);
                }
            }
            // The wreck is recorded even when nobody is blamed, with an empty name.
            Raise(new SimEvent { Kind = EventKind.BuildingWrecked, FactionId = f.Id, SettlementId = s.Id, BuildingId = b.Id,
                PlayerId = culprit, Args = new[] { s.Name, b.Kind.ToString(), culpritName } });
        }

        /// <summary>A player was caught stealing. Returns false at war, where theft is not held against them.</summary>
        public bool PlayerStole(Faction f, long playerId, float value)
        {
            // The loss is 2 + 8 percent of the value, at most 12, scaled by 0.75 + 0.5 × Honor: 50
            // worth at honour 0.5 costs 6.
            var rel = PlayerRel(f, playerId);
            if (rel.AtWar) return false;
            rel.LastHostileDay = State.Day;
            rel.LastStoleDay = State.Day;
            AddReputation(f, playerId, -System.Math.Min(12f, 2f + value * 0.08f) * (0.75f + 0.5f * f.Honor), "theft");
            return true;
        }

        /// <summary>
        /// Within one day of a theft, gifts earn nothing and the settlement refuses to buy from the
        /// player.
        /// </summary>
        public bool RecentlyStole(Faction f, long playerId) =>
            State.Day - PlayerRel(f, playerId).LastStoleDay < 1;

        public void PlayerHelped(Faction f, long playerId, float weight)
        {
            // Help counts for nothing at war.
            if (!PlayerRel(f, playerId).AtWar) AddReputation(f, playerId, weight, "help");
        }
    }
}
