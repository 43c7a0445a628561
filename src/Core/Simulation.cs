/*
 * Advances a world of factions and settlements one in-game hour at a time and answers questions
 * about it. Step runs every live settlement's economy and every band in the field. On each new day
 * it runs Daily, which calls the handlers for politics, expeditions, campaigns, migration,
 * outposts and player standing in a fixed order. The random stream is stored in State.RngState:
 * every entry point that draws numbers rebuilds _rng from it first and writes it back last, so a
 * saved world continues the same sequence. Everything worth recording goes through Raise, which
 * adds it to the chronicle and notifies listeners.
 */
using System.Linq;

namespace LivingFactions.Core
{
    /// <summary>
    /// The game's brain, as pure math: one instance owns a WorldState, advances it step by step, and answers
    /// questions about it. No ZDO, no unity rendering, no files: it is the same code the Unity mod calls,
    /// and a console harness calls, so any change here is a change to the whole game everywhere.
    /// Every method is deterministic given the seed stream and the IWorldQuery answers.
    /// </summary>
    public partial class Simulation
    {
        /// <summary>
        /// The world being simulated. Every method reads and changes it in place, and the random
        /// stream's position is kept in it between calls.
        /// </summary>
        public WorldState State;
        /// <summary>
        /// Gives the terrain answers: site probes, reserved areas, walkable ways and the world
        /// radius. The simulation learns about the land in no other way.
        /// </summary>
        public IWorldQuery World;
        /// <summary>
        /// Tuning numbers. A null passed to the constructor is replaced by a default Balance, so
        /// this is never null after construction.
        /// </summary>
        public Balance Balance;
        /// <summary>
        /// Working copy of the random stream. It only has meaning between a reload from
        /// State.RngState and the write-back that follows it.
        /// </summary>
        Rng _rng;

        /// <summary>
        /// Only captures the stream position already stored in the state, so building a Simulation
        /// changes nothing in the world.
        /// </summary>
        public Simulation(WorldState state, IWorldQuery world, Balance balance)
        {
            State = state;
            World = world;
            Balance = balance ?? new Balance();
            _rng = new Rng(state.RngState);
        }

        /// <summary>
        /// Fired synchronously from Raise, after the event has been added to the chronicle.
        /// Handlers therefore run in the middle of a step, while other state may be half updated.
        /// </summary>
        public event System.Action<SimEvent> EventRaised;

        // ------------------------------------------------------------------ time

        /// <summary>Run whole steps until day reaches this. Returns how many ran.</summary>
        public int AdvanceTo(double day, int maxSteps)
        {
            // Each step is one hour, so the loop runs while a whole hour still fits before the
            // target: from Day 0 with day 0.5 it runs 12 steps. maxSteps limits the work done in
            // one call; the caller gets the count back and can call again to catch up.
            int ran = 0;
            while (State.Day + 1d / Defs.StepsPerDay <= day && ran < maxSteps)
            {
                Step();
                ran++;
            }
            return ran;
        }

        /// <summary>
        /// Order matters here. Settlements produce and eat first, bands move second, and only then
        /// does the daily pass see the hour that crossed midnight.
        /// </summary>
        public void Step()
        {
            // Reloaded every step, so a change made to State.RngState outside the simulation, by a
            // debug command for example, is honoured.
            _rng = new Rng(State.RngState);
            double dayBefore = State.Day;
            State.Steps++;
            // Day is derived from the step count rather than added up, so it never drifts: step 36
            // is exactly day 1.5.
            State.Day = State.Steps / (double)Defs.StepsPerDay;
            // One hour of simulated time scaled by Pace. Every per-day rate further down is
            // multiplied by this dt.
            float dt = 1f / Defs.StepsPerDay * Balance.Pace;

            for (int i = 0; i < State.Settlements.Count; i++)
            {
                var s = State.Settlements[i];
                // Destroyed settlements stay in the list as ruins and are skipped everywhere.
                // Nothing in the simulation removes them.
                if (!s.Destroyed) StepSettlement(s, dt);
            }
            StepSquads(dt);

            // A new day begins when the hour crosses a whole number. For example, step 24 moves
            // Day from 23/24 to 1.0.
            bool newDay = System.Math.Floor(State.Day) > System.Math.Floor(dayBefore);
            if (newDay) Daily();
            // Outposts never outgrow their camp.
            for (int i = 0; i < State.Settlements.Count; i++)
                KeepOutpostSmall(State.Settlements[i]);
            // Writes the stream position back so that the next step, a save or another entry point
            // continues where this one stopped.
            State.RngState = _rng.State;
        }

        /// <summary>
        /// Runs once per new day. Faction bookkeeping comes first, so capitals and eliminations are
        /// settled before the settlement, politics and campaign passes look at them.
        /// </summary>
        void Daily()
        {
            foreach (var f in State.Factions)
            {
                if (f.Eliminated) continue;
                // A faction whose last settlement is gone is eliminated here, and every daily pass
                // skips it from then on.
                if (CountSettlements(f.Id) == 0) { f.Eliminated = true; continue; }
                EnsureCapital(f);
                TryExpand(f);
            }
            for (int i = 0; i < State.Settlements.Count; i++)
            {
                var s = State.Settlements[i];
                if (s.Destroyed) continue;
                DailyFortune(s);
                DailyLeadership(s);
            }
            // New peoples can only arrive after Seed has placed the first ones.
            if (State.Seeded) LateArrivals();
            DailyPolitics();
            DailyExpeditions();
            DailyCampaigns();
            DailyMigration();
            DailyOutposts();
            DailyPlayerRelations();
            // Bounded history.
            if (State.Chronicle.Count > Balance.ChronicleLimit)
                State.Chronicle.RemoveRange(0, State.Chronicle.Count - Balance.ChronicleLimit);
        }

        /// <summary>
        /// Rolls once a day, with a 3.5 percent chance times Pace, for a chance event. Only one of
        /// the four outcomes is tried. If that outcome's condition fails, for example sickness in a
        /// place of under ten people, nothing happens that day.
        /// </summary>
        void DailyFortune(Settlement s)
        {
            if (!_rng.Chance(0.035f * Balance.Pace)) return;
            int roll = _rng.Int(4);
            if (roll == 0)
            {
                // A good harvest scales with size: 20 people add 15 + 30 = 45 food, capped at
                // storage.
                float add = 15f + s.Population * 1.5f;
                s.Stock[(int)Res.Food] = System.Math.Min(StorageCap(s), s.Stock[(int)Res.Food] + add);
                Raise(new SimEvent { Kind = EventKind.GoodHarvest, FactionId = s.FactionId, SettlementId = s.Id, Args = new[] { s.Name } });
            }
            else if (roll == 1 && s.Population >= 10)
            {
                // Sickness takes 8 to 18 percent of the people, at least one person. Soldiers are
                // then capped so they never outnumber the people left.
                s.Population -= System.Math.Max(1f, s.Population * _rng.Range(0.08f, 0.18f));
                s.Soldiers = System.Math.Min(s.Soldiers, s.Population);
                Raise(new SimEvent { Kind = EventKind.Sickness, FactionId = s.FactionId, SettlementId = s.Id, Args = new[] { s.Name } });
            }
            else if (roll == 2 && s.Population >= 6)
            {
                // Beasts kill one to three people, less 0.3 per soldier and less 2 per point of
                // defence bonus. With 3 soldiers and no defences, a roll of 2 costs 1.1 people. If
                // under half a person is lost, the attack passes unrecorded.
                float lost = System.Math.Max(0f, _rng.Range(1f, 3f) - s.Soldiers * 0.3f - DefenseBonus(s) * 2f);
                if (lost < 0.5f) return;
                s.Population -= lost;
                // Soldiers lose half as many as the people lost, never dropping below zero or
                // rising above the population.
                s.Soldiers = System.Math.Max(0f, System.Math.Min(s.Soldiers - lost * 0.5f, s.Population));
                Raise(new SimEvent { Kind = EventKind.BeastAttack, FactionId = s.FactionId, SettlementId = s.Id, Args = new[] { s.Name } });
            }
            else if (roll == 3 && s.Population + 2 <= Housing(s))
            {
                // Newcomers only come when two more people fit in the housing.
                s.Population += 2;
                Raise(new SimEvent { Kind = EventKind.Newcomers, FactionId = s.FactionId, SettlementId = s.Id, Args = new[] { s.Name } });
            }
        }

        /// <summary>
        /// Stamps the current day before storing, so an event carries the time it happened, not the
        /// time it was created.
        /// </summary>
        internal void Raise(SimEvent e)
        {
            e.Day = State.Day;
            State.Chronicle.Add(e);
            EventRaised?.Invoke(e);
        }

        // ------------------------------------------------------------------ queries

        public int CountSettlements(int factionId)
        {
            // Counts only live settlements. Destroyed ones keep their faction id and must not
            // count toward the faction's survival.
            int n = 0;
            foreach (var s in State.Settlements) if (!s.Destroyed && s.FactionId == factionId) n++;
            return n;
        }

        /// <summary>
        /// Compared with Balance.MaxSettlementsTotal, which limits new factions, expansions and
        /// outposts alike. Campaign camps count too while they stand.
        /// </summary>
        public int CountLiveSettlements()
        {
            int n = 0;
            foreach (var s in State.Settlements) if (!s.Destroyed) n++;
            return n;
        }

        /// <summary>
        /// Keeps a capital that is still valid. Otherwise it picks the most populous settlement the
        /// faction owns that is not a campaign camp. If only camps remain, CapitalId is left as it
        /// was.
        /// </summary>
        void EnsureCapital(Faction f)
        {
            var cap = State.GetSettlement(f.CapitalId);
            if (cap != null && !cap.Destroyed && cap.FactionId == f.Id) return;
            Settlement best = null;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != f.Id || s.CampaignId != 0) continue;
                if (best == null || s.Population > best.Population) best = s;
            }
            if (best != null) f.CapitalId = best.Id;
        }

        // ------------------------------------------------------------------ buildings & stock

        public static int CountBuildings(Settlement s, BuildingKind kind, bool completeOnly)
        {
            // Destroyed buildings never count. With completeOnly false, buildings still under
            // construction do count, which is how CanAdd and ChooseProject avoid starting a second
            // copy of something already being built.
            int n = 0;
            foreach (var b in s.Buildings)
            {
                if (b.Kind != kind || b.State == BuildingState.Destroyed) continue;
                if (completeOnly && b.State != BuildingState.Complete) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Only finished buildings count, so a smithy or market under construction gives no benefit
        /// yet.
        /// </summary>
        public static bool Has(Settlement s, BuildingKind kind) => CountBuildings(s, kind, true) > 0;

        public static float Housing(Settlement s)
        {
            // Housing, storage, boosts and defence are all sums of the Defs entry over complete
            // buildings only. A burnt or unfinished building adds nothing.
            float sum = 0f;
            foreach (var b in s.Buildings)
                if (b.State == BuildingState.Complete) sum += Defs.Buildings[b.Kind].Housing;
            return sum;
        }

        public float StorageCap(Settlement s)
        {
            // Every settlement gets Balance.BaseStorage even with no buildings. One whose
            // storehouses burn falls back toward it, which is why building losses call ClampStock.
            float sum = Balance.BaseStorage;
            foreach (var b in s.Buildings)
                if (b.State == BuildingState.Complete) sum += Defs.Buildings[b.Kind].Storage;
            return sum;
        }

        public static float Boost(Settlement s, Res res)
        {
            // Boosts add up across buildings. StepSettlement applies the total as a (1 + boost)
            // factor, so two buildings that boost food by 0.2 each make food yield 1.4 times
            // higher.
            float sum = 0f;
            foreach (var b in s.Buildings)
            {
                if (b.State != BuildingState.Complete) continue;
                var def = Defs.Buildings[b.Kind];
                if (def.Boosts == res) sum += def.Boost;
            }
            return sum;
        }

        public static float DefenseBonus(Settlement s)
        {
            float sum = 0f;
            foreach (var b in s.Buildings)
                if (b.State == BuildingState.Complete) sum += Defs.Buildings[b.Kind].Defense;
            return sum;
        }

        /// <summary>
        /// Returns the first unfinished building. StartProject is only called when this returns
        /// null, so a settlement has at most one project at a time.
        /// </summary>
        public static Building CurrentProject(Settlement s)
        {
            foreach (var b in s.Buildings)
                if (b.State == BuildingState.UnderConstruction) return b;
            return null;
        }

        /// <summary>How much of a resource a settlement "wants", by its tier and people, up to what it can
        /// store. Richness is relative to this.</summary>
        public float DesiredStock(Settlement s, Res res)
        {
            // Targets for tier T: wood 90 + 60T, stone 30 + 35T, anything else 50 + 50T. A tier 2
            // settlement therefore wants 210 wood, unless its storage is smaller. Food is eight
            // days of eating plus 20, and metal is only wanted once a smithy is finished.
            float cap = StorageCap(s);
            int tier = (int)s.Tier;
            float want;
            switch (res)
            {
                case Res.Wood: want = 90 + 60 * tier; break;
                case Res.Stone: want = 30 + 35 * tier; break;
                case Res.Food: want = s.Population * Balance.FoodPerPopPerDay * 8f + 20; break;
                case Res.Metal: want = Has(s, BuildingKind.Smithy) ? 20 + 12 * tier : 0; break;
                default: want = 50 + 50 * tier; break;
            }
            return System.Math.Min(cap, want);
        }

        /// <summary>The resource furthest below its want: relative scarcity, which is what "needs" and trade and
        /// expeditions all key off.</summary>
        public Res NeededResource(Settlement s)
        {
            // Only resources numbered 0 to 3 are compared. A resource with no want, such as metal
            // without a smithy, is skipped. Ties keep the earlier resource, and if nothing is
            // wanted at all the answer stays Wood.
            Res worst = Res.Wood;
            float worstRatio = float.MaxValue;
            for (int r = 0; r < 4; r++)
            {
                float want = DesiredStock(s, (Res)r);
                if (want <= 0f) continue;
                // Scarcity is relative, not absolute: 30 of a wanted 150 (ratio 0.2) is needier
                // than 10 of a wanted 20 (ratio 0.5).
                float ratio = s.Stock[r] / want;
                if (ratio < worstRatio)
                {
                    worstRatio = ratio;
                    worst = (Res)r;
                }
            }
            return worst;
        }

        // ------------------------------------------------------------------ settlements

        void StepSettlement(Settlement s, float dt)
        {
            // Runs one hour for one settlement. It sets the garrison, splits workers between the
            // building project, food and materials, produces, eats, grows or starves, then
            // advances the project and the tier. A settlement whose faction is missing is frozen.
            var f = State.GetFaction(s.FactionId);
            if (f == null) return;
            float pop = s.Population;
            float cap = StorageCap(s);
            // Cuts anything above storage first, since storage can have shrunk since the last
            // step. Production and the want ratios then start from stocks within their limits.
            ClampStock(s);

            // How many arms the settlement keeps. A settlement in a war, or an aggressive one, keeps a real
            // garrison; peace keeps a fraction; and at least one, so a place is never bare.
            bool war = IsAtWarWithAnyone(f);
            // Example: 20 people, aggression 0.5 and no war give 20 × 0.175 = 3.5 soldiers, inside
            // the 1..8 bounds. Under four people there is no garrison target at all.
            float desiredSoldiers = pop >= 4f
                ? Util.Clamp(pop * (0.1f + 0.15f * f.Aggression + (war ? 0.08f : 0f)), 1f, pop * 0.4f)
                : 0f;
            // Outposts override the target: a road post keeps half its people armed, a resource
            // post at most one.
            if (IsOutpost(s)) desiredSoldiers = s.RoadPost ? pop * 0.5f : System.Math.Min(1f, pop * 0.3f);
            // Soldiers close on the target gradually rather than jumping to it, and are then
            // capped at the population.
            s.Soldiers = Util.MoveToward(s.Soldiers, desiredSoldiers, dt);
            if (s.Soldiers > pop) s.Soldiers = pop;

            float workers = System.Math.Max(0f, pop - s.Soldiers);
            bool leaderless = IsLeaderless(s);
            // A leaderless settlement works at Balance.LeaderlessWork of its strength, and below
            // it starts no new building.
            if (leaderless) workers *= Balance.LeaderlessWork;

            // The current building project, or a new one when there is a leader and no campaign.
            Building project = CurrentProject(s);
            // Campaign camps never start projects. A captured camp has its CampaignId cleared, so
            // it may.
            if (project == null && !leaderless && s.CampaignId == 0) project = StartProject(s, f);

            // About 30 percent of the workers build, at least one (or all of them if there is less
            // than one worker) and at most 4 + 2 × tier. 20 workers at tier 1 give 6 builders; 5
            // workers give 1.5.
            float onBuilding = project != null
                ? Util.Clamp(workers * 0.3f, System.Math.Min(1f, workers), 4f + 2f * (int)s.Tier)
                : 0f;
            float onWork = workers - onBuilding;

            // Food one worker makes in a day, after biome yield, building boosts and the
            // settlement's fertility.
            float foodYield = Balance.FoodPerWorkerDay * Defs.Yield(s.Biome, Res.Food) * (1f + Boost(s, Res.Food)) * s.Fertility;
            float foodUse = pop * Balance.FoodPerPopPerDay;
            // What the cupboard means, in days of food: under 4 days more hands go to food, over 14 fewer.
            float daysOfFood = s.Stock[(int)Res.Food] / System.Math.Max(0.1f, foodUse);
            // Example: people who eat 3 food a day with 9 in store have 3 days of food. That is
            // under 4, so enough hands to make 1.6 × 3 = 4.8 food a day are put on farming.
            float foodShare = daysOfFood < 4f ? 1.6f : daysOfFood > 14f ? 0.7f : 1.15f;
            // Food workers never exceed the workers not building; everyone left goes to materials.
            float foodWorkers = Util.Clamp(foodUse * foodShare / System.Math.Max(0.1f, foodYield), 0f, onWork);
            float restWorkers = onWork - foodWorkers;

            // Each want is how far the stock is below DesiredStock. A floor keeps some labour on
            // every material even when it is full: wood at least 0.15, stone 0.1. Metal gets at
            // least 0.08, at most 0.6, and only with a smithy.
            float woodWant = System.Math.Max(0.15f, 1f - s.Stock[(int)Res.Wood] / System.Math.Max(1f, DesiredStock(s, Res.Wood)));
            float stoneWant = System.Math.Max(0.1f, 1f - s.Stock[(int)Res.Stone] / System.Math.Max(1f, DesiredStock(s, Res.Stone)));
            float metalWant = Has(s, BuildingKind.Smithy)
                ? System.Math.Max(0.08f, 0.6f * (1f - s.Stock[(int)Res.Metal] / System.Math.Max(1f, DesiredStock(s, Res.Metal))))
                : 0f;
            // A metal outpost works metal at full want, even without a smithy.
            if (IsOutpost(s) && s.OutpostGoal == Res.Metal) metalWant = 1f;
            // totalWant is at least 0.25 because of the wood and stone floors, so the shares below
            // always divide by a positive number.
            float totalWant = woodWant + stoneWant + metalWant;

            // Outposts work mostly at their goal (see OutpostWork).
            Produce(s, Res.Food, foodWorkers * foodYield * OutpostWork(s, Res.Food) * dt, cap);
            // Material output is workers × share of want × base rate × biome yield × (1 + boost) ×
            // industry × outpost factor × dt. Metal has no boost or industry factor.
            Produce(s, Res.Wood, restWorkers * woodWant / totalWant * Balance.WoodPerWorkerDay * Defs.Yield(s.Biome, Res.Wood) * (1f + Boost(s, Res.Wood)) * s.Industry * OutpostWork(s, Res.Wood) * dt, cap);
            Produce(s, Res.Stone, restWorkers * stoneWant / totalWant * Balance.StonePerWorkerDay * Defs.Yield(s.Biome, Res.Stone) * (1f + Boost(s, Res.Stone)) * s.Industry * OutpostWork(s, Res.Stone) * dt, cap);
            if (metalWant > 0f)
                Produce(s, Res.Metal, restWorkers * metalWant / totalWant * Balance.MetalPerWorkerDay * Defs.Yield(s.Biome, Res.Metal) * OutpostWork(s, Res.Metal) * dt, cap);

            // Trade brings coins: a little from everyone, much more with a market. Coins are capped at four
            // times the storage, and production stops once that is met.
            float stallers = pop * 0.2f + (Has(s, BuildingKind.Market) ? 2f * (1 + (int)s.Tier) * (0.5f + f.Mercantile) : 0f);
            // Everyone trades a little, with a fifth of the people counting as stallers. A market
            // adds 2 × (1 + tier) × (0.5 + Mercantile): at tier 1 with Mercantile 0.5 that is 4
            // more.
            Produce(s, Res.Coins, stallers * dt, cap * 4f);

            // Eating.
            s.Stock[(int)Res.Food] -= foodUse * dt;
            // Eating can push the food stock below zero. The shortfall is not carried over; it
            // becomes hunger days and deaths instead.
            if (s.Stock[(int)Res.Food] < 0f)
            {
                s.Stock[(int)Res.Food] = 0f;
                float before = s.HungerDays;
                s.HungerDays += dt;
                // Starvation kills 6 percent of the people a day, at least 0.3, spread over the
                // hours. It is computed from the population at the start of the step.
                s.Population = System.Math.Max(0f, pop - System.Math.Max(0.3f, pop * 0.06f) * dt);
                // Reports starvation when hunger first reaches a full day, then again each time it
                // crosses a multiple of four days (4, 8, ...), not every hour.
                if (System.Math.Floor(before / 4f) < System.Math.Floor(s.HungerDays / 4f) || (before < 1f && s.HungerDays >= 1f))
                    Raise(new SimEvent { Kind = EventKind.Starvation, FactionId = f.Id, SettlementId = s.Id, Args = new[] { s.Name } });
                // A starving place with under one and a half people after three hungry days is
                // abandoned. Returning here stops all further work on it this step.
                if (s.Population < 1.5f && s.HungerDays > 3f)
                {
                    DestroySettlement(s, 0);
                    return;
                }
            }
            else
            {
                // Once food is back, hunger heals twice as fast as it grew.
                s.HungerDays = System.Math.Max(0f, s.HungerDays - dt * 2f);
                // Growth when fed, up to housing and the tier's cap.
                float popCap = System.Math.Min(Housing(s), Defs.PopCapByTier[(int)s.Tier]);
                if (IsOutpost(s)) popCap = System.Math.Min(popCap, OutpostPeople);
                // Growth needs more than two days of food and no campaign, and runs at half speed
                // under six days of food. Daily growth is the larger of MinGrowthPerDay and
                // population × GrowthPerDay, so small places still grow at the floor rate.
                if (daysOfFood > 2f && pop < popCap && s.CampaignId == 0)
                {
                    float growth = System.Math.Max(Balance.MinGrowthPerDay, pop * Balance.GrowthPerDay) * dt
                        * (daysOfFood > 6f ? 1f : 0.5f) * s.Fertility;
                    s.Population = System.Math.Min(popCap, pop + growth);
                }
            }

            // The project gets its hours.
            if (project != null && onBuilding > 0f)
            {
                // Work is counted in worker-hours: 6 builders for one hour at Pace 1 add 6 ×
                // (1/24) × 24 = 6.
                project.Work += onBuilding * dt * 24f;
                var def = Defs.Buildings[project.Kind];
                if (project.Work >= def.Work)
                {
                    // Work beyond what the building needs is discarded. The next project starts
                    // from zero on a later step.
                    project.Work = def.Work;
                    project.State = BuildingState.Complete;
                    Raise(new SimEvent { Kind = EventKind.BuildingCompleted, FactionId = f.Id, SettlementId = s.Id, BuildingId = project.Id, Args = new[] { s.Name, project.Kind.ToString() } });
                }
            }

            // Outposts stay small; their extra people go back to the parent.
            KeepOutpostSmall(s);

            // Growing up.
            if (s.Tier < Tier.City && !IsOutpost(s) && Defs.TierRequirementsMet(s, s.Tier + 1))
            {
                // A settlement rises at most one tier per step, and outposts never rise.
                // Defs.TierRequirementsMet decides what each tier needs.
                s.Tier = s.Tier + 1;
                Raise(new SimEvent { Kind = EventKind.TierUp, FactionId = f.Id, SettlementId = s.Id, Args = new[] { s.Name, s.Tier.ToString() } });
            }
        }

        /// <summary>
        /// Only resources 0 to 3 are capped at storage here; the one at index 4 is left as it is.
        /// </summary>
        internal void ClampStock(Settlement s)
        {
            float cap = StorageCap(s);
            for (int r = 0; r < 4; r++)
                if (s.Stock[r] > cap) s.Stock[r] = cap;
        }

        /// <summary>
        /// Never lowers a stock. A stock already at or above the cap stays there, and nothing is
        /// added until it falls below.
        /// </summary>
        static void Produce(Settlement s, Res res, float amount, float cap)
        {
            if (amount <= 0f) return;
            int r = (int)res;
            if (s.Stock[r] >= cap) return;
            s.Stock[r] = System.Math.Min(cap, s.Stock[r] + amount);
        }

        Building StartProject(Settlement s, Faction f)
        {
            // Drop ruins whose pieces are all gone: they stop clogging the plot list.
            for (int i = s.Buildings.Count - 1; i >= 0; i--)
            {
                var b = s.Buildings[i];
                // The loop runs backwards so that RemoveAt does not skip the next entry. A ruin
                // whose pieces still stand in the world (SpawnedPieces above zero) keeps its plot.
                if (b.State == BuildingState.Destroyed && b.SpawnedPieces == 0) s.Buildings.RemoveAt(i);
            }

            // A null choice, missing materials or no free plot all return null. Nothing is spent
            // in those cases, and another attempt comes on a later step.
            BuildingKind? choice = ChooseProject(s, f);
            if (choice == null) return null;
            var def = Defs.Buildings[choice.Value];
            // All three materials must be in store before anything is spent. If the cost is met
            // but no plot is found further down, nothing is spent either.
            if (s.Stock[(int)Res.Wood] < def.Wood || s.Stock[(int)Res.Stone] < def.Stone || s.Stock[(int)Res.Metal] < def.Metal)
                return null;

            int plot = -1;
            if (def.UsesPlot)
            {
                plot = FindFreePlot(s);
                // Only buildings that use a plot need one; the others keep Plot -1.
                if (plot < 0) return null;
            }

            s.Stock[(int)Res.Wood] -= def.Wood;
            s.Stock[(int)Res.Stone] -= def.Stone;
            s.Stock[(int)Res.Metal] -= def.Metal;
            // Building ids are per settlement and only increase, so an id never later refers to a
            // different building.
            var building = new Building { Id = s.NextBuildingId++, Kind = choice.Value, Plot = plot, State = BuildingState.UnderConstruction };
            s.Buildings.Add(building);
            Raise(new SimEvent { Kind = EventKind.BuildingStarted, FactionId = f.Id, SettlementId = s.Id, BuildingId = building.Id, Args = new[] { s.Name, building.Kind.ToString() } });
            return building;
        }

        /// <summary>A free plot the builders can reach: the current tier's ring first, then the next tier's,
        /// strict about the way there before lenient.</summary>
        int FindFreePlot(Settlement s)
        {
            // Example: if the current tier has 6 plots and the next tier 10, plots 0..5 are tried,
            // then 6..9, first with a strict path test and then with a lenient one. At the top
            // tier the second range is empty.
            int tierPlots = Defs.PlotCount(s.Tier);
            int limit = s.Tier >= Tier.City ? tierPlots : Defs.PlotCount(s.Tier + 1);
            int plot = FreePlot(s, 0, tierPlots, false);
            if (plot < 0) plot = FreePlot(s, tierPlots, limit, false);
            if (plot < 0) plot = FreePlot(s, 0, tierPlots, true);
            if (plot < 0) plot = FreePlot(s, tierPlots, limit, true);
            return plot;
        }

        int FreePlot(Settlement s, int from, int end, bool lenient)
        {
            // A plot counts as taken while any building lists it, ruins included. This is why
            // StartProject first drops ruins with nothing left standing.
            for (int plot = from; plot < end; plot++)
            {
                bool taken = false;
                foreach (var b in s.Buildings)
                    if (b.Plot == plot) { taken = true; break; }
                if (taken) continue;
                Defs.PlotTransform(s, plot, out var off, out _);
                // The plot needs room (a probe of radius 6) and a walkable way from the settlement
                // centre.
                if (World.ProbeSite(s.Pos + off, 6f, out _) && World.GentleWay(s.Pos, s.Pos + off, lenient))
                    return plot;
            }
            return -1;
        }

        bool CanAdd(Settlement s, BuildingKind kind)
        {
            // Counting includes buildings under construction, so a limit of one holds while the
            // first is still being built. A MaxByTier entry below zero means no limit.
            var def = Defs.Buildings[kind];
            // An outpost is below the tier that would allow much, but it may have a tower.
            if (s.Tier < def.MinTier && !(IsOutpost(s) && kind == BuildingKind.Watchtower)) return false;
            int maxHere = def.MaxByTier[(int)s.Tier];
            if (maxHere >= 0 && CountBuildings(s, kind, false) >= maxHere) return false;
            if (kind == BuildingKind.GreatHall)
            {
                var f = State.GetFaction(s.FactionId);
                // A great hall is allowed only in the capital, and MaxByTier above limits it
                // further.
                return f != null && f.CapitalId == s.Id; // one hall in the kingdom
            }
            if (kind == BuildingKind.Market)
            {
                // One market per three settlements of the faction, at least one.
                int markets = 0, count = 0;
                foreach (var t in State.Settlements)
                {
                    if (t.Destroyed || t.FactionId != s.FactionId) continue;
                    count++;
                    if (CountBuildings(t, BuildingKind.Market, false) > 0) markets++;
                }
                // Example: a faction with 7 settlements may have 1 + 7/3 = 3 markets (integer
                // division); with 2 settlements, only 1.
                return markets < 1 + count / 3;
            }
            return true;
        }

        /// <summary>
        /// Returns the first match in priority order. The order is: housing when nearly full, a
        /// storehouse, the next tier's key buildings, whatever the scarcest resource needs, any
        /// missing basic producer, a watchtower for warlike or warring factions, and finally more
        /// housing. Null means there is nothing to build.
        /// </summary>
        BuildingKind? ChooseProject(Settlement s, Faction f)
        {
            // An outpost builds its own small camp and its trade, and nothing grand.
            if (IsOutpost(s)) return OutpostProject(s);
            float housing = Housing(s);
            float pop = s.Population;

            // Shelter first when people are reaching for it.
            if (housing - pop < 1.5f)
            {
                // Example: housing for 10 with 9 people leaves 1 place free, so housing comes
                // before anything else.
                var h = BestHousing(s);
                if (h != null) return h;
            }
            // A storehouse once there is something to store, or when stores are nearly full.
            int stores = CountBuildings(s, BuildingKind.Storehouse, false);
            if (CanAdd(s, BuildingKind.Storehouse))
            {
                bool crowded = false;
                float cap = StorageCap(s);
                for (int r = 0; r < 4; r++) if (s.Stock[r] >= cap * 0.85f) crowded = true;
                // A storehouse is wanted once there are at least two buildings and none is a
                // storehouse, or when any of the first four stocks is at 85 percent of storage.
                if ((stores == 0 && s.Buildings.Count >= 2) || crowded) return BuildingKind.Storehouse;
            }
            // Growing up: the next tier's buildings, once the people are there.
            if (s.Tier < Tier.City)
            {
                var nextTier = s.Tier + 1;
                // Each tier's key buildings come once the population is there. At 10 people a
                // watchtower opens the way to Village. At 18, a smithy and then a market open the
                // way to Town. At 30, a palisade and then a great hall open the way to City.
                if (nextTier == Tier.Village && pop >= 10 && CanAdd(s, BuildingKind.Watchtower) && CountBuildings(s, BuildingKind.Watchtower, false) == 0)
                    return BuildingKind.Watchtower;
                if (nextTier == Tier.Town && pop >= 18)
                {
                    if (CanAdd(s, BuildingKind.Smithy) && CountBuildings(s, BuildingKind.Smithy, false) == 0) return BuildingKind.Smithy;
                    if (CanAdd(s, BuildingKind.Market) && CountBuildings(s, BuildingKind.Market, false) == 0) return BuildingKind.Market;
                }
                if (nextTier == Tier.City && pop >= 30f)
                {
                    if (CanAdd(s, BuildingKind.Palisade) && CountBuildings(s, BuildingKind.Palisade, false) == 0) return BuildingKind.Palisade;
                    if (CanAdd(s, BuildingKind.GreatHall) && CountBuildings(s, BuildingKind.GreatHall, false) == 0) return BuildingKind.GreatHall;
                }
            }
            // Then whatever it lacks most.
            Res need = NeededResource(s);
            // Only a real shortage, under 60 percent of want, steers the choice.
            bool wants = s.Stock[(int)need] < DesiredStock(s, need) * 0.6f;
            if (wants)
            {
                if (need == Res.Food)
                {
                    // In forest, mountain and swamp, hunting is tried before farming; elsewhere
                    // farming comes first.
                    bool rough = s.Biome == Biome.BlackForest || s.Biome == Biome.Mountain || s.Biome == Biome.Swamp;
                    var first = rough ? BuildingKind.HunterLodge : BuildingKind.Farm;
                    var second = rough ? BuildingKind.Farm : BuildingKind.HunterLodge;
                    if (CanAdd(s, first)) return first;
                    if (CanAdd(s, second)) return second;
                }
                else if (need == Res.Wood && CanAdd(s, BuildingKind.Woodcutter)) return BuildingKind.Woodcutter;
                else if (need == Res.Stone && CanAdd(s, BuildingKind.Stonecutter)) return BuildingKind.Stonecutter;
            }
            // Anything not built yet that they can use.
            foreach (var kind in new[] { BuildingKind.Woodcutter, BuildingKind.Farm, BuildingKind.Stonecutter,
                                         BuildingKind.HunterLodge })
                if (CanAdd(s, kind) && CountBuildings(s, kind, false) == 0) return kind;
            // Watchtowers beyond the basics are only for aggressive factions (above 0.5) or ones
            // at war.
            if (CanAdd(s, BuildingKind.Watchtower) && (f.Aggression > 0.5f || IsAtWarWithAnyone(f)))
                return BuildingKind.Watchtower;
            // Otherwise shelter for more of them.
            if (housing - pop < 4f) return BestHousing(s);
            return null;
        }

        /// <summary>Which housing to build next, or none once housing is well past the tier's cap.</summary>
        BuildingKind? BestHousing(Settlement s)
        {
            // Stops at two above the tier's population cap. A settlement of tier 1 or higher with
            // two huts moves on to houses, and tier 2 or higher with two houses moves on to
            // longhouses, when CanAdd allows them.
            if (Housing(s) >= Defs.PopCapByTier[(int)s.Tier] + 2f) return null;
            // Longhouses once there are two houses, houses once there are two huts, otherwise huts.
            if (s.Tier >= Tier.Village && CountBuildings(s, BuildingKind.House, false) >= 2 && CanAdd(s, BuildingKind.Longhouse))
                return BuildingKind.Longhouse;
            if (s.Tier >= Tier.Hamlet && CountBuildings(s, BuildingKind.Hut, false) >= 2 && CanAdd(s, BuildingKind.House))
                return BuildingKind.House;
            if (CanAdd(s, BuildingKind.Hut)) return BuildingKind.Hut;
            if (CanAdd(s, BuildingKind.House)) return BuildingKind.House;
            return null;
        }

        // ------------------------------------------------------------------ seeding

        public void Seed()
        {
            // Runs only once per world. Like Step, it reloads and writes back the stream, since it
            // may run before any step.
            if (State.Seeded) return;
            _rng = new Rng(State.RngState);
            // A random angle over a full turn, around which human cultures are spaced.
            State.SeedAngle = _rng.Range(0f, 6.2831855f);
            // Each culture gets 400 placement attempts. A culture that finds no site simply gets
            // no faction.
            foreach (var culture in Defs.Cultures) TryFoundFaction(culture, 400);
            State.Seeded = true;
            State.RngState = _rng.State;
        }

        /// <summary>New peoples can arrive in a world that is already running: a culture with no faction yet
        /// tries to found one each day, with fewer attempts than at seeding.</summary>
        void LateArrivals()
        {
            // A culture counts as present even when its faction was eliminated, because eliminated
            // factions stay in the list. Only cultures that never took hold are tried again.
            foreach (var culture in Defs.Cultures)
            {
                bool present = false;
                foreach (Faction f in State.Factions) if (f.CultureId == culture.Id) present = true;
                if (!present) TryFoundFaction(culture, 40);
            }
        }

        /// <summary>Put the people down somewhere: human cultures spread around the seed angle, others anywhere
        /// in their home biomes, away from what is already there. Quietly does nothing if no site is found.</summary>
        bool TryFoundFaction(CultureDef culture, int attempts)
        {
            // Cultures whose group is not "human" are only founded when Balance.EnableRaceFactions
            // is set.
            bool human = culture.Group == "human";
            if (!human && !Balance.EnableRaceFactions) return false;
            if (CountLiveSettlements() >= Balance.MaxSettlementsTotal) return false;
            int cultureIndex = Defs.Cultures.IndexOf(culture);
            // Human cultures aim a third of a turn apart, by their position in the culture list.
            // Other cultures get NaN, which FindStartSite reads as any direction.
            float preferredAngle = human ? State.SeedAngle + cultureIndex * 2.0943952f : float.NaN;
            if (!FindStartSite(culture, preferredAngle, attempts, out var site, out var biome)) return false;
            // Each trait is the culture's value moved by up to 0.1 either way and kept within
            // 0..1, so factions of the same culture differ slightly.
            var f = new Faction
            {
                Id = State.NextFactionId++,
                CultureId = culture.Id,
                Name = culture.NameEn,
                Aggression = Util.Clamp01(culture.Aggression + _rng.Range(-0.1f, 0.1f)),
                Expansionism = Util.Clamp01(culture.Expansionism + _rng.Range(-0.1f, 0.1f)),
                Mercantile = Util.Clamp01(culture.Mercantile + _rng.Range(-0.1f, 0.1f)),
                Honor = Util.Clamp01(culture.Honor + _rng.Range(-0.1f, 0.1f)),
                ColorIndex = cultureIndex,
            };
            State.Factions.Add(f);
            Raise(new SimEvent { Kind = EventKind.FactionFounded, FactionId = f.Id, Args = new[] { f.Name } });
            var home = FoundSettlement(f, site, biome);
            // The first settlement becomes the capital at once; EnsureCapital only replaces it
            // after it is lost.
            f.CapitalId = home.Id;
            return true;
        }

        bool FindStartSite(CultureDef culture, float preferredAngle, int attempts, out Vec2 site, out Biome biome)
        {
            for (int a = 0; a < attempts; a++)
            {
                // Late searches pick a random widening rather than walking it step by step.
                int b = attempts >= 400 ? a : _rng.Int(400);
                // At seeding, b walks from 0 to 399, so the allowed distance widens steadily up to
                // almost five times StartMaxDist. Late searches jump to a random widening instead.
                // Example: b 250 gives 3.5 × StartMaxDist, never beyond 90 percent of the world
                // radius.
                float widen = 1f + b / 100f;
                float maxDist = System.Math.Min(World.WorldRadius * 0.9f, culture.StartMaxDist * widen);
                float dist = _rng.Range(culture.StartMinDist, maxDist);
                // The angle spread also widens with b: ±0.6 radians at first and ±8.58 at b 399,
                // which already covers the whole circle. With no preferred angle, any direction is
                // allowed from the start.
                float spread = float.IsNaN(preferredAngle) ? 3.1415927f : 0.6f + b * 0.02f;
                float angle = (float.IsNaN(preferredAngle) ? 0f : preferredAngle) + _rng.Range(-spread, spread);
                site = Vec2.FromAngle(angle, dist);
                // FindStartSite passes faction 0, so existing settlements are held to
                // ForeignSpacing unless their faction id is 0.
                if (IsGoodSite(site, culture.HomeBiomes, 0, out biome)) return true;
            }
            // On failure the outputs are set to defaults, so callers must check the return value.
            site = default;
            biome = Biome.Other;
            return false;
        }

        /// <summary>
        /// A good site needs open ground within 22 units, an allowed biome and no reserved area
        /// within 40. It must also keep its distance from every live settlement:
        /// MinSettlementSpacing from the faction's own, ForeignSpacing from everyone else's.
        /// </summary>
        bool IsGoodSite(Vec2 site, Biome[] allowed, int factionId, out Biome biome)
        {
            if (!World.ProbeSite(site, 22f, out biome)) return false;
            if (System.Array.IndexOf(allowed, biome) < 0) return false;
            if (World.IsReserved(site, 40f)) return false;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed) continue;
                float need = s.FactionId == factionId ? Balance.MinSettlementSpacing : Balance.ForeignSpacing;
                if (Vec2.Distance(s.Pos, site) < need) return false;
            }
            return true;
        }

        Settlement FoundSettlement(Faction f, Vec2 site, Biome biome, bool announce = true)
        {
            // Every new place starts as a Camp with one finished campfire, 4 + _rng.Int(4) people
            // and one soldier. Fertility and industry are drawn between 0.8 and 1.25. Camps and
            // outposts pass announce false and raise their own events instead.
            var culture = Defs.Culture(f.CultureId);
            var s = new Settlement
            {
                Id = State.NextSettlementId++,
                FactionId = f.Id,
                Name = MakeSettlementName(culture),
                Pos = site,
                Biome = biome,
                Tier = Tier.Camp,
                Population = 4f + _rng.Int(4),
                Soldiers = 1,
                Fertility = _rng.Range(0.8f, 1.25f),
                Industry = _rng.Range(0.8f, 1.25f),
                Seed = (int)(_rng.NextU64() & 0x7FFFFFFF),
                FoundedDay = State.Day,
                LastExpansionDay = State.Day,
                Layout = 1,
            };
            // Starting stocks are drawn here, and coins are fixed at 20. FoundOutpost halves all
            // of these afterwards.
            s.Stock[(int)Res.Wood] = _rng.Range(45f, 80f);
            s.Stock[(int)Res.Stone] = _rng.Range(8f, 25f);
            s.Stock[(int)Res.Food] = _rng.Range(35f, 55f);
            s.Stock[(int)Res.Coins] = 20f;
            s.Buildings.Add(new Building { Id = s.NextBuildingId++, Kind = BuildingKind.Campfire, State = BuildingState.Complete });
            // The settlement is added to the list only after its name was chosen, so
            // MakeSettlementName never compares a new place against itself.
            State.Settlements.Add(s);
            if (announce) Raise(new SimEvent { Kind = EventKind.SettlementFounded, FactionId = f.Id, SettlementId = s.Id, Args = new[] { f.Name, s.Name } });
            return s;
        }

        /// <summary>Found a settlement for a faction directly at a given place, for testing; it also brings an
        /// eliminated faction back.</summary>
        public Settlement DebugFound(int factionId, Vec2 site, Biome biome)
        {
            // Reloads the stream and writes it back, so a debug founding draws from, and advances,
            // the same stream the steps use. Clearing Eliminated revives a faction that had lost
            // everything.
            var f = State.GetFaction(factionId);
            if (f == null) return null;
            _rng = new Rng(State.RngState);
            var s = FoundSettlement(f, site, biome);
            f.Eliminated = false;
            State.RngState = _rng.State;
            return s;
        }

        /// <summary>Lay a settlement waste outright, for testing.</summary>
        public bool DebugDestroy(int settlementId)
        {
            // Returns false for unknown or already destroyed settlements. Otherwise it destroys
            // the settlement with no faction blamed.
            var s = State.GetSettlement(settlementId);
            if (s == null || s.Destroyed) return false;
            DestroySettlement(s, 0);
            return true;
        }

        /// <summary>Hand a settlement to another faction the way a raid's capture would, outside any war:
        /// for testing.</summary>
        public string DebugCapture(int settlementId, int factionId)
        {
            // Captures with a garrison of 3, without a war check or a battle. CaptureSettlement
            // eliminates the former owner if this was its last settlement.
            var s = State.GetSettlement(settlementId);
            var f = State.GetFaction(factionId);
            if (s == null || s.Destroyed || f == null) return "no such settlement or faction";
            var from = State.GetFaction(s.FactionId);
            if (from == null || from.Id == f.Id) return "it already belongs to them";
            CaptureSettlement(s, f, from, 3);
            return s.Name + " taken by " + f.Name;
        }

        string MakeSettlementName(CultureDef culture)
        {
            // Tries up to 30 random prefix and suffix pairs, rejecting any name a settlement has
            // used, destroyed ones included. After that it falls back to the first prefix and
            // suffix plus the settlement counter, so repeated fallbacks differ.
            for (int a = 0; a < 30; a++)
            {
                string name = culture.SettlementPrefixes[_rng.Int(culture.SettlementPrefixes.Length)]
                            + culture.SettlementSuffixes[_rng.Int(culture.SettlementSuffixes.Length)];
                bool taken = false;
                foreach (var s in State.Settlements) if (s.Name == name) { taken = true; break; }
                if (!taken) return name;
            }
            return culture.SettlementPrefixes[0] + culture.SettlementSuffixes[0] + " " + State.NextSettlementId;
        }

        // ------------------------------------------------------------------ expansion

        void TryExpand(Faction f)
        {
            // Only towns count toward the per-faction limit, not outposts or camps. Every live
            // settlement counts toward the world limit.
            if (CountTowns(f.Id) >= Balance.MaxSettlementsPerFaction) return;
            if (CountLiveSettlements() >= Balance.MaxSettlementsTotal) return;
            var culture = Defs.Culture(f.CultureId);
            var biomes = culture.ExpandBiomes ?? culture.HomeBiomes;
            // The cooldown shrinks with expansionism and pace. With Expansionism 0.5 and Pace 1 it
            // is exactly ExpansionCooldownDays; with Expansionism 1.0 it is two thirds of that.
            // Pace is floored at 0.1.
            float cooldown = Balance.ExpansionCooldownDays / (0.5f + f.Expansionism) / System.Math.Max(0.1f, Balance.Pace);
            // The count is fixed before the loop. The loop returns after the first founding, so a
            // faction grows by at most one settlement a day.
            int count = State.Settlements.Count;
            for (int i = 0; i < count; i++)
            {
                var parent = State.Settlements[i];
                if (parent.Destroyed || parent.FactionId != f.Id || parent.CampaignId != 0) continue;
                if (parent.Tier < Tier.Hamlet) continue;
                // A parent must be at least a Hamlet with 12 people, 55 food and 70 wood, and be
                // off cooldown. It then tries with probability 0.15 + 0.35 × Expansionism.
                if (parent.Population < 12f || parent.Stock[(int)Res.Food] < 55f) continue;
                if (parent.Stock[(int)Res.Wood] < 70f) continue; // new places cost wood
                if (State.Day - parent.LastExpansionDay < cooldown) continue;
                if (!_rng.Chance(0.15f + 0.35f * f.Expansionism)) continue;
                for (int tries = 0; tries < 12; tries++)
                {
                    // Up to 12 random sites in a ring between ExpansionMinDist and
                    // ExpansionMaxDist around the parent. They are checked against the culture's
                    // expansion biomes, or its home biomes when none are set.
                    var site = parent.Pos + Vec2.FromAngle(_rng.Range(0f, 6.2831855f),
                        _rng.Range(Balance.ExpansionMinDist, Balance.ExpansionMaxDist));
                    if (!IsGoodSite(site, biomes, f.Id, out var biome)) continue;
                    // The parent pays 5 people, 45 food and 60 wood. The new settlement's starting
                    // stock is drawn fresh, not taken from these.
                    parent.Population -= 5;
                    parent.Soldiers = System.Math.Min(parent.Soldiers, parent.Population);
                    parent.Stock[(int)Res.Food] -= 45;
                    parent.Stock[(int)Res.Wood] -= 60;
                    parent.LastExpansionDay = State.Day;
                    FoundSettlement(f, site, biome);
                    return;
                }
                // After 12 failed tries, the parent may try again in half a cooldown instead of a
                // whole one.
                parent.LastExpansionDay = State.Day - cooldown * 0.5f;
            }
        }

        internal void DestroySettlement(Settlement s, int byFactionId)
        {
            // The settlement stays in the list as a ruin, and every query checks Destroyed. All
            // buildings become ruins, so ClampStock then cuts the first four stocks to base
            // storage, since no building adds storage any more.
            s.Destroyed = true;
            s.Population = 0;
            s.Soldiers = 0;
            foreach (var b in s.Buildings)
                if (b.State != BuildingState.Destroyed) b.State = BuildingState.Destroyed;
            ClampStock(s);
            var owner = State.GetFaction(s.FactionId);
            // byFactionId 0 means no faction is blamed, as for starvation or a debug command.
            Raise(new SimEvent { Kind = EventKind.SettlementDestroyed, FactionId = s.FactionId, OtherFactionId = byFactionId, SettlementId = s.Id, Args = new[] { s.Name, owner?.Name ?? "?" } });
        }
    }
}
