/*
 * Sends bands out from settlements and moves them hour by hour until they finish. Muster creates
 * every band, taking its men, soldiers, road food and, for raids, metal from the home. StepSquad
 * then eats from the band's supplies and drives it through Gathering, Outbound, AtTarget and
 * Returning to Done. Arrive dispatches on the band's kind, and ComeHome merges the band back into
 * its home. Finished bands are dropped from State.Squads at the end of each step; every hour on
 * the road or at work risks a skirmish scaled by Danger.
 */
using System.Collections.Generic;
using System.Linq;

namespace LivingFactions.Core
{
    /// <summary>
    /// Bands in the field: expeditions that fetch what the home lacks, raids, scouts and reinforcements.
    /// Each musters, marches, does its work and comes home; the road has its dangers whether or not anyone
    /// is watching.
    /// </summary>
    public partial class Simulation
    {
        /// <summary>
        /// A settlement sends one expedition at a time. It must be a Hamlet or larger with 8
        /// people, a leader and the cooldown passed, and its scarcest resource must be under half
        /// of its want.
        /// </summary>
        void DailyExpeditions()
        {
            if (!Balance.Expeditions) return;
            for (int i = 0; i < State.Settlements.Count; i++)
            {
                var s = State.Settlements[i];
                if (s.Destroyed || s.Tier < Tier.Hamlet || s.Population < 8f || IsLeaderless(s)) continue;
                if (State.Day - s.LastExpeditionDay < Balance.ExpeditionCooldownDays) continue;
                if (HasSquadOut(s, SquadKind.Expedition)) continue;
                var need = NeededResource(s);
                if (s.Stock[(int)need] >= DesiredStock(s, need) * 0.5f || need == Res.Coins) continue;
                SendExpedition(s, need);
            }
        }

        bool SendExpedition(Settlement s, Res need)
        {
            var best = s.Pos;
            var bestBiome = s.Biome;
            // The home's own land, with a 20 percent bonus, is the bar any site must beat, so a
            // band only leaves for clearly better ground.
            float bestYield = Defs.Yield(s.Biome, need) * 1.2f;
            for (int a = 0; a < 10; a++)
            {
                float ang = _rng.Range(0f, 6.2831855f);
                // Ten random spots between 250 and ExpeditionRange. The probe's success is not
                // required, only its biome; ocean and unknown biomes are skipped.
                float dist = _rng.Range(250f, Balance.ExpeditionRange);
                var p = s.Pos + Vec2.FromAngle(ang, dist);
                World.ProbeSite(p, 6f, out var biome);
                if (biome == Biome.Ocean || biome == Biome.Other) continue;
                // The score falls with distance and danger: yield 1.0 at 400 away with danger 0.15
                // scores 1 / 1.0 × 0.85 = 0.85.
                float score = Defs.Yield(biome, need) / (0.6f + dist / 1000f) * (1f - Danger(p, biome, s.FactionId));
                if (score <= bestYield) continue;
                bestYield = score;
                best = p;
                bestBiome = biome;
            }
            // If no spot beat the bar, best is still the home position, and nothing is sent or
            // spent.
            if (best.X == s.Pos.X && best.Z == s.Pos.Z) return false;
            // 12 percent of the people go, kept between 2 and 6: 30 people send 3.6.
            float men = Util.Clamp(s.Population * 0.12f, 2f, 6f);
            // The trip takes days out and back at squad speed, plus the gathering time. The home
            // must hold enough food for the whole trip before anything is committed.
            float roadDays = 2f * Vec2.Distance(best, s.Pos) / Balance.SquadSpeed + Balance.GatherDays;
            if (s.Stock[(int)Res.Food] < men * Balance.FoodPerPopPerDay * roadDays) return false;
            s.LastExpeditionDay = State.Day;
            // At most one soldier escorts the band, and never more than a fifth of the garrison.
            var band = Muster(s, SquadKind.Expedition, men, System.Math.Min(s.Soldiers * 0.2f, 1f), best, roadDays);
            band.Goal = need;
            band.TargetBiome = bestBiome;
            Raise(new SimEvent { Kind = EventKind.ExpeditionOut, FactionId = s.FactionId, SettlementId = s.Id, Args = new[] { s.Name, need.ToString(), bestBiome.ToString() } });
            return true;
        }

        /// <summary>One expedition, on demand, for testing.</summary>
        public string DebugExpedition(int settlementId, Res? resource = null)
        {
            // Clears the cooldown and uses the settlement's scarcest resource unless one is named.
            // The other conditions of DailyExpeditions are not checked.
            var s = State.GetSettlement(settlementId);
            if (s == null) return "no such settlement";
            _rng = new Rng(State.RngState);
            s.LastExpeditionDay = -100; // the command overrides the cooldown
            var need = resource ?? NeededResource(s);
            bool sent = SendExpedition(s, need);
            State.RngState = _rng.State;
            return sent
                ? "expedition out of " + s.Name + " for " + need
                : "no expedition for " + need + " (no better place within reach, or no food for the road)";
        }

        public IEnumerable<Squad> SquadsFrom(Settlement s)
        {
            // Yields the live bands from this home lazily. Callers must not add or remove squads
            // while enumerating.
            foreach (var q in State.Squads)
                if (q.HomeId == s.Id && q.State != SquadState.Done) yield return q;
        }

        bool HasSquadOut(Settlement s, SquadKind kind)
        {
            foreach (var q in SquadsFrom(s)) if (q.Kind == kind) return true;
            return false;
        }

        Squad Muster(Settlement home, SquadKind kind, float men, float soldiers, Vec2 target, float roadDays)
        {
            var q = new Squad
            {
                Id = State.NextSquadId++,
                Kind = kind,
                State = SquadState.Gathering,
                FactionId = home.FactionId,
                HomeId = home.Id,
                Pos = home.Pos,
                Target = target,
                Men = men,
                Soldiers = soldiers,
                StartMen = men,
                StateSinceDay = State.Day,
                ReadyDay = State.Day + Balance.MusterDays,
            };
            // A raid is armed from the smith: soldiers up to their metal. Other bands leave bare.
            if (kind == SquadKind.Raid) q.Gear = Arm(home, soldiers);
            // The home keeps at least one person whatever the band's size. Soldiers leave too,
            // capped at the people who remain.
            home.Population = System.Math.Max(1f, home.Population - men);
            home.Soldiers = System.Math.Max(0f, System.Math.Min(home.Soldiers - soldiers, home.Population));
            // Road food for the way there and the way back.
            float food = System.Math.Min(home.Stock[(int)Res.Food], men * Balance.FoodPerPopPerDay * (roadDays + 1f));
            home.Stock[(int)Res.Food] -= food;
            q.Supplies = food;
            // The band is added at the end of the list. StepSquads reads the count on each
            // iteration, so a band mustered mid-step is stepped in the same pass.
            State.Squads.Add(q);
            return q;
        }

        /// <summary>How dangerous a spot is, 0..0.9: wilderness is never empty, and land near an enemy at war
        /// is far worse. A settlement of your own makes the land nearby safer.</summary>
        public float Danger(Vec2 pos, Biome biome, int factionId)
        {
            // Base danger depends on the biome, from 0.05 in meadows to 0.5 for anything unlisted.
            // Each settlement of a faction at war within 400 adds 0.3, and any own settlement
            // within 300 (500 for a road post) cuts the total by 40 percent. The result is capped
            // at 0.9. Example: plains near one enemy town and one own town give (0.35 + 0.3) × 0.6
            // = 0.39.
            float d;
            switch (biome)
            {
                case Biome.Meadows: d = 0.05f; break;
                case Biome.BlackForest: d = 0.15f; break;
                case Biome.Swamp:
                case Biome.Mountain: d = 0.3f; break;
                case Biome.Plains: d = 0.35f; break;
                case Biome.Mistlands: d = 0.45f; break;
                default: d = 0.5f; break;
            }
            bool safeNearOwn = false;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed) continue;
                if (s.FactionId == factionId && Vec2.Distance(s.Pos, pos) < (s.RoadPost ? 500f : 300f)) safeNearOwn = true;
                if (s.FactionId != factionId && AreAtWar(s.FactionId, factionId) && Vec2.Distance(s.Pos, pos) < 400f) d += 0.3f;
            }
            if (safeNearOwn) d *= 0.6f;
            return System.Math.Min(0.9f, d);
        }

        // ------------------------------------------------------------------ squads in the field

        void StepSquads(float dt)
        {
            // Finished bands are removed only after every band has moved, so no band is skipped
            // during the pass.
            for (int i = 0; i < State.Squads.Count; i++) StepSquad(State.Squads[i], dt);
            State.Squads.RemoveAll(q => q.State == SquadState.Done);
        }

        void StepSquad(Squad q, float dt)
        {
            var home = State.GetSettlement(q.HomeId);
            // A band whose home is gone or changed hands re-homes to the nearest settlement its
            // faction still holds and turns toward it; a band still gathering keeps gathering. If
            // the faction holds nothing, the band simply ends.
            if (home == null || home.Destroyed || home.FactionId != q.FactionId)
            {
                // Home is gone: fall back to nearest own settlement.
                home = NearestOwn(q.FactionId, q.Pos);
                if (home == null) { q.State = SquadState.Done; return; }
                q.HomeId = home.Id;
                if (q.State != SquadState.Gathering) q.State = SquadState.Returning;
            }
            // Supplies are eaten every hour in every state. Once they run out, the band loses 5
            // percent of its men a day.
            q.Supplies -= q.Men * Balance.FoodPerPopPerDay * dt;
            if (q.Supplies < 0f) { q.Supplies = 0f; q.Men -= q.Men * 0.05f * dt; } // hunger thins the band

            switch (q.State)
            {
                case SquadState.Gathering:
                    // Gathering only waits out the muster time set in Muster.
                    if (State.Day >= q.ReadyDay) SetState(q, SquadState.Outbound);
                    break;
                case SquadState.Outbound:
                    // Walk returns true on the step the band reaches its target.
                    if (Walk(q, q.Target, dt)) Arrive(q, home);
                    break;
                case SquadState.AtTarget:
                    WorkAtTarget(q, home, dt);
                    break;
                case SquadState.Returning:
                    if (Walk(q, home.Pos, dt)) ComeHome(q, home);
                    break;
            }

            // A band thinned to nothing is gone.
            if (q.State != SquadState.Done && q.Men < 0.6f)
            {
                // Under 0.6 men the band counts as lost. A band that finished normally this step
                // is not reported.
                q.State = SquadState.Done;
                Raise(new SimEvent { Kind = EventKind.SquadLost, FactionId = q.FactionId, SettlementId = home.Id, Args = new[] { home.Name, q.Kind.ToString() } });
            }
        }

        void SetState(Squad q, SquadState state)
        {
            q.State = state;
            q.StateSinceDay = State.Day;
        }

        bool Walk(Squad q, Vec2 to, float dt)
        {
            var diff = to - q.Pos;
            float dist = diff.Length();
            float step = Balance.SquadSpeed * dt;
            // Danger along the way, whether or not the game is looking at it.
            World.ProbeSite(q.Pos, 4f, out var here);
            float danger = Danger(q.Pos, here, q.FactionId);
            // Skirmish risk is checked where the band stands, before it moves. Danger 0.4 gives
            // 0.4 × 0.25 × 1/24, about 0.4 percent per hour at Pace 1.
            if (_rng.Chance(danger * 0.25f * dt)) Skirmish(q, 0.1f, 0.35f);
            // Snaps onto the target when within one step, so arrival is exact and the next state
            // starts from the target point.
            if (dist <= step) { q.Pos = to; return true; }
            q.Pos = q.Pos + diff * (step / dist);
            return false;
        }

        /// <summary>Lose part of a band in a brush with the wild: men, and the cargo they were carrying.</summary>
        void Skirmish(Squad q, float minLoss, float maxLoss)
        {
            // Cargo is lost in the same proportion as men: losing 2 of 8 men loses a quarter of
            // every cargo slot. A band of under one man is treated as one for that ratio.
            float lost = q.Men * _rng.Range(minLoss, maxLoss);
            q.Men -= lost;
            q.Soldiers = System.Math.Min(q.Soldiers, q.Men);
            for (int r = 0; r < 5; r++) q.Cargo[r] *= 1f - lost / System.Math.Max(1f, q.Men + lost);
        }

        void Arrive(Squad q, Settlement home)
        {
            // Expeditions start work; raids fight and scouts estimate, and both then head home. A
            // reinforcement sets its own next state in Reinforce.
            switch (q.Kind)
            {
                case SquadKind.Expedition:
                    SetState(q, SquadState.AtTarget);
                    break;
                case SquadKind.Raid:
                    RaidArrives(q, home);
                    SetState(q, SquadState.Returning);
                    break;
                case SquadKind.Scouts:
                    ScoutsArrive(q);
                    SetState(q, SquadState.Returning);
                    break;
                case SquadKind.Reinforcement:
                    Reinforce(q);
                    break;
            }
        }

        /// <summary>Arming a band: soldiers up to as many as the smith's metal covers, and the armed band hits
        /// harder. The metal is spent here.</summary>
        float Arm(Settlement s, float soldiers)
        {
            // Arming needs MetalPerSoldier for each soldier. Gear is 1 + 0.6 × the fraction of
            // that metal covered + 0.1 × tier. Example: 5 soldiers needing 10 metal with 4 in
            // store get 1.24 plus the tier bonus. With no soldiers, the full 0.6 is granted.
            float kit = soldiers * Balance.MetalPerSoldier;
            float gave = System.Math.Min(kit, s.Stock[(int)Res.Metal]);
            s.Stock[(int)Res.Metal] -= gave;
            return 1f + 0.6f * (kit > 0f ? gave / kit : 1f) + 0.1f * (int)s.Tier;
        }

        void Reinforce(Squad q)
        {
            // There are three cases. An own carrier unloads and walks back; any other own band
            // joins the target for good; a band sent to an ally stands there for AllyStayDays.
            // Anything else, such as a target that changed hands, turns back.
            var target = State.GetSettlement(q.TargetSettlementId);
            if (target == null || target.Destroyed) { SetState(q, SquadState.Returning); return; }
            if (target.FactionId == q.FactionId && q.Carrier)
            {
                // A carrying trip: unload the cargo and walk back (the carriers are not counted in or out).
                float store = StorageCap(target);
                for (int r = 0; r < 5; r++)
                {
                    // Cargo is capped at storage, or four times storage for coins. Whatever does
                    // not fit is lost as the cargo is emptied.
                    Produce(target, (Res)r, q.Cargo[r], r == (int)Res.Coins ? store * 4f : store);
                    q.Cargo[r] = 0f;
                }
                SetState(q, SquadState.Returning);
                return;
            }
            if (target.FactionId == q.FactionId)
            {
                // Joining is permanent: men, soldiers, cargo and leftover road food all go into
                // the target, and the band ends.
                target.Population += q.Men;
                target.Soldiers = System.Math.Min(target.Population, target.Soldiers + q.Soldiers);
                float store = StorageCap(target);
                for (int r = 0; r < 5; r++)
                    Produce(target, (Res)r, q.Cargo[r], r == (int)Res.Coins ? store * 4f : store);
                Produce(target, Res.Food, q.Supplies, store);
                q.State = SquadState.Done;
                return;
            }
            if (AreAllied(q.FactionId, target.FactionId))
            {
                // Going to the ally's aid: stand at their settlement for a while, then march home.
                SetState(q, SquadState.AtTarget);
                // ReadyDay is reused here as the end of the stay, which WorkAtTarget checks.
                q.ReadyDay = State.Day + Balance.AllyStayDays;
            }
            else
            {
                SetState(q, SquadState.Returning);
            }
        }

        /// <summary>Men sent in aid, standing in another faction's settlement right now.</summary>
        float GuestSoldiers(Settlement s)
        {
            // Counts only soldiers of other factions' bands standing at this settlement. Raid
            // defence uses it, and so does the test for an emptied place.
            float sum = 0f;
            foreach (var q in State.Squads)
                if (IsGuestAt(q, s)) sum += q.Soldiers;
            return sum;
        }

        bool IsGuestAt(Squad q, Settlement s) =>
            q.Kind == SquadKind.Reinforcement && q.State == SquadState.AtTarget && q.TargetSettlementId == s.Id && q.FactionId != s.FactionId;

        /// <summary>Lose a share of the guests' soldiers to a raid.</summary>
        void GuestLosses(Settlement s, float share)
        {
            foreach (var q in State.Squads)
            {
                if (!IsGuestAt(q, s)) continue;
                // Guests lose the same share of their soldiers as the garrison did, and the dead
                // leave the band's men as well.
                q.Men = System.Math.Max(0f, q.Men - q.Soldiers * share);
                q.Soldiers = System.Math.Min(q.Soldiers * (1f - share), q.Men);
            }
        }

        /// <summary>The settlement changed hands or the campaign is over: those standing there in aid go home.</summary>
        void SendGuestsHome(Settlement s)
        {
            // Turns back every reinforcement standing at this place, whatever its faction.
            foreach (var q in State.Squads)
                if (q.Kind == SquadKind.Reinforcement && q.State == SquadState.AtTarget && q.TargetSettlementId == s.Id)
                    SetState(q, SquadState.Returning);
        }

        void WorkAtTarget(Squad q, Settlement home, float dt)
        {
            // Reinforcements only wait at their target; expeditions gather there.
            if (q.Kind == SquadKind.Reinforcement)
            {
                // Standing in the ally's aid until the stay is over or the alliance or place is gone.
                var target = State.GetSettlement(q.TargetSettlementId);
                if (target == null || target.Destroyed || !AreAllied(q.FactionId, target.FactionId) || State.Day >= q.ReadyDay)
                    SetState(q, SquadState.Returning);
                return;
            }
            // The goal picks the worker rate, and any goal not listed gathers at the wood rate.
            // The band gathers men × rate × yield × 1.5 per day: 4 men on wood at yield 1 gather 6
            // × WoodPerWorkerDay a day.
            float rate;
            switch (q.Goal)
            {
                case Res.Food: rate = Balance.FoodPerWorkerDay; break;
                case Res.Stone: rate = Balance.StonePerWorkerDay; break;
                case Res.Metal: rate = Balance.MetalPerWorkerDay; break;
                default: rate = Balance.WoodPerWorkerDay; break;
            }
            // Gathering runs at one and a half times a worker's rate, by the land's yield.
            q.Cargo[(int)q.Goal] += q.Men * rate * Defs.Yield(q.TargetBiome, q.Goal) * 1.5f * dt;
            // Work at the target is riskier than the road: the skirmish chance is 0.4 × danger per
            // day.
            float danger = Danger(q.Pos, q.TargetBiome, q.FactionId);
            if (_rng.Chance(danger * 0.4f * dt)) Skirmish(q, 0.1f, 0.4f);
            // The stay lasts GatherDays from arrival, because SetState stamped StateSinceDay on
            // arrival.
            if (State.Day - q.StateSinceDay >= Balance.GatherDays) SetState(q, SquadState.Returning);
        }

        void ComeHome(Squad q, Settlement home)
        {
            // A campaign's army hands the allies' share back before it disbands.
            if (q.Kind == SquadKind.Raid && q.CampaignId != 0) ReturnAllies(q);
            // Allies' shares were handed back just before, so only the home's own men join here.
            home.Population += q.Men;
            home.Soldiers = System.Math.Min(home.Population, home.Soldiers + q.Soldiers);
            float cap = StorageCap(home);
            float brought = 0f;
            for (int r = 0; r < 5; r++)
            {
                if (q.Cargo[r] <= 0f) continue;
                // Only what fits is unloaded; the rest is lost when the band ends. brought totals
                // what was actually stored.
                var roomFor = System.Math.Max(0f, (r == (int)Res.Coins ? cap * 4f : cap) - home.Stock[r]); // only what fits
                var add = System.Math.Min(roomFor, q.Cargo[r]);
                home.Stock[r] += add;
                brought += add;
            }
            // Leftover road food is added up to storage, but never lowers a food stock already
            // above storage.
            Produce(home, Res.Food, q.Supplies, cap);
            q.State = SquadState.Done;
            if (q.Kind == SquadKind.Expedition)
                Raise(new SimEvent { Kind = EventKind.ExpeditionBack, FactionId = q.FactionId, SettlementId = home.Id,
                    Args = new[] { home.Name, q.Goal.ToString(), ((int)brought).ToString() } });
            // The scouts' return is what moves a campaign on; ScoutsReport decides what happens
            // next.
            if (q.Kind == SquadKind.Scouts) ScoutsReport(q);
        }

        Settlement NearestOwn(int factionId, Vec2 pos)
        {
            // Any live settlement of the faction counts, camps and outposts included. Returns null
            // when the faction holds none.
            Settlement best = null;
            float bestDist = float.MaxValue;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != factionId) continue;
                float d = Vec2.Distance(s.Pos, pos);
                if (d < bestDist) { bestDist = d; best = s; }
            }
            return best;
        }

        /// <summary>A walker of a band died in the world: the band loses a man.</summary>
        public void SquadLoss(int squadId)
        {
            // Called from the world when one walker of a band dies. Unknown ids are ignored, and
            // men never drop below zero.
            foreach (var q in State.Squads)
            {
                if (q.Id != squadId) continue;
                q.Men = System.Math.Max(0f, q.Men - 1f);
                q.Soldiers = System.Math.Min(q.Soldiers, q.Men);
            }
        }

        /// <summary>A text list of every band and campaign, for the console.</summary>
        public string DescribeSquads(Vec2 from)
        {
            // Lists one line per band and per campaign, ended campaigns included until they are
            // purged. Distances are measured from the given point.
            var sb = new System.Text.StringBuilder();
            sb.Append(State.Squads.Count + " bands");
            foreach (var q in State.Squads)
            {
                var home = State.GetSettlement(q.HomeId);
                var target = State.GetSettlement(q.TargetSettlementId);
                int cargo = (int)(q.Cargo[0] + q.Cargo[1] + q.Cargo[2] + q.Cargo[3] + q.Cargo[4]);
                sb.Append("\n  #" + q.Id + " " + q.Kind + (q.Civilians ? "(people)" : "") + " " + q.State
                    + " from " + (home != null ? home.Name : "?") + (target != null ? " on " + target.Name : "")
                    + " men " + q.Men.ToString("0.0") + " cargo " + cargo + " at " + q.Pos.ToString()
                    + " " + Vec2.Distance(q.Pos, from).ToString("0") + " m away");
            }
            foreach (var c in State.Campaigns)
            {
                var target = State.GetSettlement(c.TargetId);
                var camp = c.CampId != 0 ? State.GetSettlement(c.CampId) : null;
                sb.Append("\n  campaign #" + c.Id + " of faction " + c.FactionId + " on " + (target != null ? target.Name : "?")
                    + " (" + c.TargetId + "): " + c.Stage + (c.Why != null ? " why " + c.Why : "")
                    + (c.CampId != 0 ? " camp " + c.CampId + (camp != null && camp.Destroyed ? " (gone)" : "") : "")
                    + " estimate " + c.EnemyEstimate.ToString("0.0") + (c.Countered ? " countered" : "")
                    + (c.Allies.Count > 0 ? " allies " + c.Allies.Count : ""));
            }
            return sb.ToString();
        }
    }
}
