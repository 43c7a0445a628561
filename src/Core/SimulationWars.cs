/*
 * Decides once a day how every pair of factions stands, and resolves the fighting that follows.
 * DailyPolitics walks each pair and lets UpdateRelation move its standing and perhaps change the
 * treaty. It then launches raids for pairs at war, or tries a trade caravan for pairs on good
 * terms. Relation records are stored once per pair on the lower-id faction: Rel creates them
 * lazily, and TreatyBetween reads them without creating any. When a raid band arrives, ResolveRaid
 * compares armed strengths, moves loot and losses, burns buildings and may hand the place over
 * through CaptureSettlement.
 */
using System.Collections.Generic;
using System.Linq;

namespace LivingFactions.Core
{
    /// <summary>
    /// Relations and wars. Each faction pair has a standing (-100..100) that drifts toward a baseline the two
    /// cultures' affinity suggests, swings with borders, trade and incidents, and decides alliances and wars:
    /// aggressive factions turn to war over less. War ends in exhaustion or on terms.
    /// </summary>
    public partial class Simulation
    {
        /// <summary>
        /// Called just before a raid is resolved, with the raiders' home, the target and the men
        /// committed. Its return value is not used here.
        /// </summary>
        public System.Func<Settlement, Settlement, float, bool> RaidInterceptor;

        public Relation Rel(Faction a, Faction b)
        {
            // The record is always stored on the lower-id faction, keyed by the higher id, so
            // Rel(a, b) and Rel(b, a) return the same record.
            var lo = a.Id < b.Id ? a : b;
            var hi = a.Id < b.Id ? b : a;
            if (!lo.Relations.TryGetValue(hi.Id, out var rel))
            {
                // A fixed offset per pair, so two factions of the same cultures still differ.
                int h = lo.Id * 73856093 ^ hi.Id * 19349663 ^ 1540483477;
                int m = (h ^ (int)((uint)h >> 15)) * 739982445;
                // The two ids are mixed without drawing from the random stream, and the low ten
                // bits become an offset from -12 to +12 on top of the cultures' affinity.
                float jitter = (uint)((m ^ (int)((uint)m >> 12)) & 1023) / 1023f * 24f - 12f;
                float start = Defs.Affinity(Defs.Culture(lo.CultureId), Defs.Culture(hi.CultureId)) + jitter;
                // The start value is also the baseline that the standing drifts back to.
                rel = new Relation { Value = start, Baseline = start, SinceDay = State.Day };
                lo.Relations[hi.Id] = rel;
            }
            return rel;
        }

        public Treaty TreatyBetween(int factionA, int factionB)
        {
            // A faction counts as allied with itself; AreAllied and AreAtWar exclude that case. A
            // pair with no relation record yet is at peace, and asking does not create one.
            if (factionA == factionB) return Treaty.Alliance;
            var a = State.GetFaction(factionA);
            var b = State.GetFaction(factionB);
            if (a == null || b == null) return Treaty.Peace;
            var lo = a.Id < b.Id ? a : b;
            if (!lo.Relations.TryGetValue(a.Id < b.Id ? b.Id : a.Id, out var rel)) return Treaty.Peace;
            return rel.Treaty;
        }

        public bool AreAllied(int factionA, int factionB) =>
            factionA != factionB && TreatyBetween(factionA, factionB) == Treaty.Alliance;

        public bool AreAtWar(int factionA, int factionB) =>
            factionA != factionB && TreatyBetween(factionA, factionB) == Treaty.War;

        public bool IsAtWarWithAnyone(Faction f)
        {
            foreach (var o in State.Factions)
                if (o.Id != f.Id && !o.Eliminated && TreatyBetween(f.Id, o.Id) == Treaty.War) return true;
            return false;
        }

        public float Strength(Faction f)
        {
            float sum = 0f;
            // Strength is soldiers weighted by gear, plus 0.15 for every person. Gear is 1 +
            // metal/80 (at most 0.6) + 0.1 × tier. Example: 10 soldiers at gear 1.5 among 40
            // people give 15 + 6 = 21.
            foreach (var s in State.Settlements)
                if (!s.Destroyed && s.FactionId == f.Id) sum += s.Soldiers * Gear(s) + s.Population * 0.15f;
            return sum;
        }

        /// <summary>How well a settlement's soldiers are armed: metal in store and the tier.</summary>
        static float Gear(Settlement s) =>
            1f + System.Math.Min(0.6f, s.Stock[(int)Res.Metal] / 80f) + 0.1f * (int)s.Tier;

        void DailyPolitics()
        {
            // Only live factions take part, and each unordered pair is visited once. The treaty is
            // read after UpdateRelation, so a war declared today raids today.
            var live = new List<Faction>();
            foreach (var f in State.Factions) if (!f.Eliminated) live.Add(f);
            for (int i = 0; i < live.Count; i++)
            {
                for (int j = i + 1; j < live.Count; j++)
                {
                    var a = live[i];
                    var b = live[j];
                    var rel = Rel(a, b);
                    UpdateRelation(a, b, rel);
                    if (rel.Treaty == Treaty.War) TryRaid(a, b, rel);
                    else if (rel.Value > 0f) TryCaravan(a, b, rel);
                }
            }
        }

        void UpdateRelation(Faction a, Faction b, Relation r)
        {
            // Counts the pairs of a's and b's settlements closer than BorderFrictionRange, notes
            // the nearest pair, and checks whether each side has a finished market.
            int borderPairs = 0;
            float nearest = float.MaxValue;
            bool marketA = false, marketB = false;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed) continue;
                if (s.FactionId == a.Id && Has(s, BuildingKind.Market)) marketA = true;
                if (s.FactionId == b.Id && Has(s, BuildingKind.Market)) marketB = true;
                if (s.FactionId != a.Id) continue;
                foreach (var t in State.Settlements)
                {
                    if (t.Destroyed || t.FactionId != b.Id) continue;
                    float d = Vec2.Distance(s.Pos, t.Pos);
                    if (d < Balance.BorderFrictionRange) borderPairs++;
                    if (d < nearest) nearest = d;
                }
            }

            if (r.Treaty == Treaty.War)
            {
                // At war, standing sinks 0.5 a day and weariness grows 0.6 a day; raids and
                // campaigns add more weariness.
                r.Value = System.Math.Max(-100f, r.Value - 0.5f);
                r.Weariness += 0.6f;
                float hawk = System.Math.Max(a.Aggression, b.Aggression);
                // Exhaustion comes at 12 + 20 × the more aggressive side's aggression: 28 at 0.8,
                // about 47 days of daily weariness alone. From the sixth day, each day also has a
                // 5 percent chance of terms, rising with weariness.
                bool exhausted = r.Weariness >= 12f + 20f * hawk;
                bool terms = State.Day - r.SinceDay >= 6 && _rng.Chance(0.05f + r.Weariness / 250f);
                if (exhausted || terms)
                {
                    r.Treaty = Treaty.Peace;
                    // Peace sets standing to -25 and restarts the clock, so neither an alliance
                    // nor a new war follows at once.
                    r.Value = -25f;
                    r.Weariness = 0f;
                    r.SinceDay = State.Day;
                    Raise(new SimEvent { Kind = EventKind.PeaceMade, FactionId = a.Id, OtherFactionId = b.Id, Args = new[] { a.Name, b.Name } });
                }
                return;
            }

            // Borders rub, shared markets soothe, and a common enemy binds.
            float friction = System.Math.Min(2f, borderPairs * 0.6f) * (r.Treaty == Treaty.Alliance ? 0.5f : 1f);
            // Friction is 0.6 per close pair, at most 2 a day, and halved between allies. Trade
            // needs a market on both sides. A shared enemy adds 1.5, however many there are.
            float trade = marketA && marketB ? 0.5f * (a.Mercantile + b.Mercantile) : 0f;
            float commonEnemy = 0f;
            foreach (var o in State.Factions)
            {
                if (o.Eliminated || o.Id == a.Id || o.Id == b.Id) continue;
                if (TreatyBetween(a.Id, o.Id) == Treaty.War && TreatyBetween(b.Id, o.Id) == Treaty.War) commonEnemy = 1.5f;
            }
            // Drift toward the baseline comes first and today's pushes after, so lasting friction
            // holds standing below its baseline.
            r.Value = Util.MoveToward(r.Value, r.Baseline, 0.35f);
            r.Value = Util.Clamp(r.Value - friction + trade + commonEnemy, -100f, 100f);

            // Neighbours have incidents now and then, good or bad.
            if (nearest < 3000f && _rng.Chance(0.04f))
            {
                // Incidents only happen between neighbours within 3000, with a 4 percent chance a
                // day. The swing runs -16..12, minus up to 6 for aggression and plus up to 4 for
                // honour. Two factions with aggression 0.5 and honour 0.5 swing between -17 and
                // +11.
                float hawk = (a.Aggression + b.Aggression) * 0.5f;
                float swing = _rng.Range(-16f, 12f) - hawk * 6f + (a.Honor + b.Honor) * 2f;
                r.Value = Util.Clamp(r.Value + swing, -100f, 100f);
                Raise(new SimEvent { Kind = EventKind.Incident, FactionId = a.Id, OtherFactionId = b.Id,
                    Args = new[] { a.Name, b.Name, (swing >= 0f ? "good" : "bad") + _rng.Int(4), ((int)System.Math.Round((double)swing)).ToString() } });
            }

            if (r.Treaty == Treaty.Alliance)
            {
                // Alliances form at 55 but only break below 30, so a small dip does not end one.
                if (r.Value < 30f)
                {
                    r.Treaty = Treaty.Peace;
                    r.SinceDay = State.Day;
                    Raise(new SimEvent { Kind = EventKind.AllianceBroken, FactionId = a.Id, OtherFactionId = b.Id, Args = new[] { a.Name, b.Name } });
                }
                return;
            }
            if (r.Value >= 55f && _rng.Chance(0.1f))
            {
                r.Treaty = Treaty.Alliance;
                r.SinceDay = State.Day;
                Raise(new SimEvent { Kind = EventKind.AllianceFormed, FactionId = a.Id, OtherFactionId = b.Id, Args = new[] { a.Name, b.Name } });
                return;
            }
            if (!Balance.EnableWars) return;

            // Only the more aggressive side may declare war; on a tie, a is the aggressor.
            var aggressor = a.Aggression >= b.Aggression ? a : b;
            var victim = aggressor == a ? b : a;
            float mine = Strength(aggressor);
            float theirs = System.Math.Max(1f, Strength(victim));
            // Hatred needs standing of -55 or below, plus either 60 percent of the victim's
            // strength or aggression over 0.7. Bullying needs double the victim's strength and
            // aggression over 0.7. Either way, the two must be within 1.5 × RaidRange and three
            // days past the last treaty change.
            bool hatred = r.Value <= -55f && (mine >= theirs * 0.6f || aggressor.Aggression > 0.7f) && _rng.Chance(0.08f + 0.25f * aggressor.Aggression);
            bool bully = r.Value < -25f && aggressor.Aggression > 0.7f && mine >= theirs * 2f && _rng.Chance(0.03f);
            if ((hatred || bully) && nearest < Balance.RaidRange * 1.5f && State.Day - r.SinceDay >= 3)
                DeclareWar(aggressor, victim, r);
        }

        void DeclareWar(Faction aggressor, Faction victim, Relation r)
        {
            // Standing drops to -70 at most and weariness restarts. Every ally of the victim then
            // thinks 30 less of the aggressor.
            r.Treaty = Treaty.War;
            r.Value = System.Math.Min(r.Value, -70f);
            r.Weariness = 0f;
            r.SinceDay = State.Day;
            Raise(new SimEvent { Kind = EventKind.WarDeclared, FactionId = aggressor.Id, OtherFactionId = victim.Id, Args = new[] { aggressor.Name, victim.Name } });
            // The victim's allies think less of the aggressor.
            foreach (var o in State.Factions)
            {
                if (o.Eliminated || o.Id == aggressor.Id || o.Id == victim.Id) continue;
                if (TreatyBetween(o.Id, victim.Id) != Treaty.Alliance) continue;
                var rel = Rel(o, aggressor);
                rel.Value = Util.Clamp(rel.Value - 30f, -100f, 100f);
            }
        }

        void TryRaid(Faction a, Faction b, Relation r)
        {
            // Both sides get their own chance to raid each day, a first.
            TryRaidFrom(a, b, r);
            TryRaidFrom(b, a, r);
        }

        void TryRaidFrom(Faction attacker, Faction defender, Relation r)
        {
            // Raids leave from the settlement with the most soldiers that has at least 3, is off
            // its raid cooldown, and is neither a camp nor an outpost.
            Settlement from = null;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != attacker.Id || s.CampaignId != 0 || IsOutpost(s)) continue;
                if (s.Soldiers < 3f || State.Day - s.LastRaidDay < Balance.RaidCooldownDays) continue;
                if (from == null || s.Soldiers > from.Soldiers) from = s;
            }
            // Even with a source ready, only 45 percent of days see a raid.
            if (from == null || !_rng.Chance(0.45f)) return;
            Settlement target = null;
            float best = Balance.RaidRange;
            foreach (var s in State.Settlements)
            {
                // The target is the nearest enemy settlement within RaidRange that was not
                // attacked in the last two days.
                if (s.Destroyed || s.FactionId != defender.Id || State.Day - s.LastAttackedDay < 2) continue;
                float d = Vec2.Distance(s.Pos, from.Pos);
                if (d < best) { best = d; target = s; }
            }
            if (target == null) return;
            from.LastRaidDay = State.Day;
            // 60 to 90 percent of the garrison goes, every man a soldier. The road days cover the
            // trip there and back.
            float men = from.Soldiers * _rng.Range(0.6f, 0.9f);
            Muster(from, SquadKind.Raid, men, men, target.Pos, 2f * Vec2.Distance(from.Pos, target.Pos) / Balance.SquadSpeed)
                .TargetSettlementId = target.Id;
            Raise(new SimEvent { Kind = EventKind.RaidMarch, FactionId = attacker.Id, OtherFactionId = defender.Id,
                SettlementId = target.Id, OtherSettlementId = from.Id, Args = new[] { attacker.Name, target.Name, from.Name } });
        }

        /// <summary>A raid band reached its target: if the war and the target still stand, fight it out.</summary>
        void RaidArrives(Squad q, Settlement home)
        {
            // The checks happen on arrival, not at departure. If peace was made, the target fell,
            // or a campaign army's target no longer belongs to the campaign's enemy, the band
            // turns home without a fight.
            var target = State.GetSettlement(q.TargetSettlementId);
            var attacker = State.GetFaction(q.FactionId);
            var defender = target != null ? State.GetFaction(target.FactionId) : null;
            var c = q.CampaignId != 0 ? GetCampaign(q.CampaignId) : null;
            if (c != null && (target == null || target.Destroyed || target.FactionId != c.EnemyId)) return;
            if (target == null || target.Destroyed || attacker == null || defender == null || !AreAtWar(attacker.Id, defender.Id)) return;
            var rel = Rel(attacker, defender);
            // Marks the target for the two-day shelter from raids in TryRaidFrom.
            target.LastAttackedDay = State.Day;
            RaidInterceptor?.Invoke(home, target, q.Men);
            ResolveRaid(attacker, defender, home, target, q.Men, rel, q);
        }

        void ResolveRaid(Faction attacker, Faction defender, Settlement from, Settlement target, float committed, Relation r, Squad band = null)
        {
            // Attack is men × gear × a roll of 0.75..1.25. A band with gear above zero uses its
            // own, set by Arm; otherwise the home's gear is used. Defence is garrison plus guests
            // at the target's gear, plus 0.12 per resident, times (1 + defence bonus) and its own
            // roll.
            float attack = committed * (band != null && band.Gear > 0f ? band.Gear : Gear(from)) * _rng.Range(0.75f, 1.25f);
            float guests = GuestSoldiers(target);
            float defence = ((target.Soldiers + guests) * Gear(target) + target.Population * 0.12f)
                * (1f + DefenseBonus(target)) * _rng.Range(0.75f, 1.25f);
            float attackerLoss, defenderLoss;
            if (attack > defence)
            {
                // Example: attack 30 against defence 10 is a margin of 3, which burns two
                // buildings and may overrun a place of tier 1 or lower.
                float margin = attack / System.Math.Max(0.5f, defence);
                // A win costs the raiders 10 to 25 percent of the men committed. The defenders
                // lose 40 to 70 percent of their soldiers, guests the same share, and 5 to 20
                // percent of the other residents.
                attackerLoss = committed * _rng.Range(0.1f, 0.25f);
                float share = _rng.Range(0.4f, 0.7f);
                defenderLoss = target.Soldiers * share;
                GuestLosses(target, share);
                float civilians = System.Math.Max(0f, target.Population - target.Soldiers) * _rng.Range(0.05f, 0.2f);
                target.Soldiers = System.Math.Max(0f, target.Soldiers - defenderLoss);
                target.Population = System.Math.Max(0f, target.Population - defenderLoss - civilians);
                // Loot: carried home by the band, or straight into the raiders' stores.
                float cap = StorageCap(from);
                for (int i = 0; i < 5; i++)
                {
                    // 35 percent of every stock is taken. A band carries it home and can lose some
                    // on the road; a raid without a band stores it at once, up to storage.
                    float loot = target.Stock[i] * 0.35f;
                    target.Stock[i] -= loot;
                    if (band != null) band.Cargo[i] += loot;
                    else from.Stock[i] = System.Math.Min(i == (int)Res.Coins ? cap * 4f : cap, from.Stock[i] + loot);
                }
                Raise(new SimEvent { Kind = EventKind.RaidWon, FactionId = attacker.Id, OtherFactionId = defender.Id,
                    SettlementId = target.Id, OtherSettlementId = from.Id, Args = new[] { attacker.Name, target.Name, from.Name } });
                int burned = 1 + (margin > 2f ? 1 : 0);
                for (int i = 0; i < burned; i++) BurnRandomBuilding(target, attacker.Id);
                // The place is captured when fewer than 2.5 people and guests remain, or on an
                // overrun: margin 2.5 or more, tier 1 or lower, and even odds. The garrison is 30
                // percent of the men committed, taken out of the band.
                bool emptied = target.Population + GuestSoldiers(target) < 2.5f;
                bool overrun = margin >= 2.5f && target.Tier <= Tier.Hamlet && _rng.Chance(0.5f);
                if (emptied || overrun)
                {
                    float garrison = committed * 0.3f;
                    if (band != null) band.Men = System.Math.Max(0f, band.Men - garrison);
                    CaptureSettlement(target, attacker, defender, garrison);
                }
            }
            else
            {
                // A repelled raid costs the raiders 30 to 55 percent of their men. The defenders
                // lose only 10 to 25 percent of their soldiers, who also count as deaths among the
                // people.
                attackerLoss = committed * _rng.Range(0.3f, 0.55f);
                float share = _rng.Range(0.1f, 0.25f);
                defenderLoss = target.Soldiers * share;
                GuestLosses(target, share);
                target.Soldiers = System.Math.Max(0f, target.Soldiers - defenderLoss);
                target.Population = System.Math.Max(0f, target.Population - defenderLoss);
                Raise(new SimEvent { Kind = EventKind.RaidRepelled, FactionId = attacker.Id, OtherFactionId = defender.Id,
                    SettlementId = target.Id, OtherSettlementId = from.Id, Args = new[] { attacker.Name, target.Name, from.Name } });
            }
            if (band != null)
            {
                band.Men = System.Math.Max(0f, band.Men - attackerLoss);
                band.Soldiers = System.Math.Min(band.Soldiers, band.Men);
                // The band also loses 30 percent of its road food in the fight.
                band.Supplies *= 0.7f;
            }
            else
            {
                // Without a band, the losses come straight out of the home, which never drops
                // below one person.
                from.Soldiers = System.Math.Max(0f, from.Soldiers - attackerLoss);
                from.Population = System.Math.Max(1f, from.Population - attackerLoss);
            }
            // Every loss tires the war. 10 deaths add 8 weariness, more than thirteen days of the
            // daily 0.6.
            r.Weariness += (attackerLoss + defenderLoss) * 0.8f;
        }

        void BurnRandomBuilding(Settlement s, int byFactionId)
        {
            // Only finished buildings other than the campfire can burn, so a settlement's campfire
            // always stands. ClampStock follows because a burnt storehouse lowers storage.
            var standing = new List<Building>();
            foreach (var b in s.Buildings)
                if (b.State == BuildingState.Complete && b.Kind != BuildingKind.Campfire) standing.Add(b);
            if (standing.Count == 0) return;
            var burnt = standing[_rng.Int(standing.Count)];
            burnt.State = BuildingState.Destroyed;
            ClampStock(s);
            Raise(new SimEvent { Kind = EventKind.BuildingDestroyed, FactionId = s.FactionId, OtherFactionId = byFactionId,
                SettlementId = s.Id, BuildingId = burnt.Id, Args = new[] { s.Name, burnt.Kind.ToString() } });
        }

        void CaptureSettlement(Settlement target, Faction attacker, Faction defender, float garrison)
        {
            // Everyone standing there in aid leaves first. The place keeps 60 percent of its
            // people plus the garrison, at least 3.
            SendGuestsHome(target);
            target.FactionId = attacker.Id;
            target.Population = System.Math.Max(3f, target.Population * 0.6f + garrison);
            target.Soldiers = System.Math.Min(target.Population, garrison);
            target.HungerDays = 0f;
            // Set four days ahead, which keeps raids away for six days, since TryRaidFrom waits
            // two days after the last attack.
            target.LastAttackedDay = State.Day + 4;
            // A captured campaign camp becomes an ordinary settlement, and its campfire's
            // LayoutRev is reset at the same time.
            if (target.CampaignId != 0)
            {
                foreach (var b in target.Buildings)
                    if (b.Kind == BuildingKind.Campfire) b.LayoutRev = 0;
            }
            // Whatever the place was before (camp, outpost, road post, leaderless), it starts
            // fresh under the new owner.
            target.CampaignId = 0;
            target.ParentId = 0;
            target.OutpostGoal = Res.Wood;
            target.RoadPost = false;
            target.LeaderlessUntil = -1;
            Raise(new SimEvent { Kind = EventKind.SettlementCaptured, FactionId = attacker.Id, OtherFactionId = defender.Id,
                SettlementId = target.Id, Args = new[] { attacker.Name, target.Name, defender.Name } });
            // The loser is eliminated when this was its last settlement. Otherwise a new capital
            // is picked if this was the capital.
            if (CountSettlements(defender.Id) == 0)
            {
                defender.Eliminated = true;
                return;
            }
            EnsureCapital(defender);
        }

        void TryCaravan(Faction a, Faction b, Relation r)
        {
            // Tried only for pairs not at war with positive standing, with a daily chance of 0.12
            // × the sum of both Mercantile values.
            if (!_rng.Chance(0.12f * (a.Mercantile + b.Mercantile))) return;
            // The nearest pair of their settlements past the camp stage trades.
            Settlement mine = null, theirs = null;
            // The closest pair of settlements past the camp stage, within 2500, does the trading.
            float best = 2500f;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != a.Id || s.Tier < Tier.Hamlet) continue;
                foreach (var t in State.Settlements)
                {
                    if (t.Destroyed || t.FactionId != b.Id || t.Tier < Tier.Hamlet) continue;
                    float d = Vec2.Distance(s.Pos, t.Pos);
                    if (d < best) { best = d; mine = s; theirs = t; }
                }
            }
            if (mine == null) return;
            var give = Surplus(mine);
            var get = Surplus(theirs);
            // Each side gives its own biggest surplus. If both have the same surplus, there is
            // nothing to exchange.
            if (give == get) return;
            // 15 percent of each side's surplus stock is swapped, and both amounts must be at
            // least 5. Goods received are capped at storage; the 8 coins each side gains are not
            // capped.
            float sent = mine.Stock[(int)give] * 0.15f;
            float received = theirs.Stock[(int)get] * 0.15f;
            if (sent < 5f || received < 5f) return;
            mine.Stock[(int)give] -= sent;
            theirs.Stock[(int)get] -= received;
            theirs.Stock[(int)give] = System.Math.Min(StorageCap(theirs), theirs.Stock[(int)give] + sent);
            mine.Stock[(int)get] = System.Math.Min(StorageCap(mine), mine.Stock[(int)get] + received);
            mine.Stock[(int)Res.Coins] += 8f;
            theirs.Stock[(int)Res.Coins] += 8f;
            // Each caravan raises standing by 1.5.
            r.Value = Util.Clamp(r.Value + 1.5f, -100f, 100f);
            Raise(new SimEvent { Kind = EventKind.TradeCaravan, FactionId = a.Id, OtherFactionId = b.Id,
                SettlementId = mine.Id, OtherSettlementId = theirs.Id, Args = new[] { mine.Name, theirs.Name, give.ToString(), get.ToString() } });
        }

        /// <summary>The resource furthest above its want.</summary>
        Res Surplus(Settlement s)
        {
            // Returns the highest stock-to-want ratio among resources 0 to 3 with a positive want.
            // A settlement with no positive want returns Wood.
            Res most = Res.Wood;
            float mostRatio = -1f;
            for (int r = 0; r < 4; r++)
            {
                float want = DesiredStock(s, (Res)r);
                if (want <= 0f) continue;
                float ratio = s.Stock[r] / want;
                if (ratio > mostRatio)
                {
                    mostRatio = ratio;
                    most = (Res)r;
                }
            }
            return most;
        }
    }
}
