/*
 * The faction simulation on its own: a new world is seeded, days pass, the player deals with a
 * faction and harm or help reported from the world moves reputation. The world answers terrain
 * questions through a small flat map of the tests' own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LivingFactions.Core;
using Newtonsoft.Json;
using Xunit;

namespace LivingFactions.Tests
{
    /// <summary>Open land everywhere, its biome by direction from the centre, so every culture finds a home.</summary>
    class FlatWorld : IWorldQuery
    {
        /// <summary>
        /// Six sectors, one for each biome, divide the circle around the centre.
        /// </summary>
        static readonly Biome[] Sectors = { Biome.Meadows, Biome.BlackForest, Biome.Plains, Biome.Swamp, Biome.Mountain, Biome.Mistlands };
        public float WorldRadius => 10000f;
        /// <summary>
        /// ProbeSite adds PI so the angle runs from 0 to 2π, then scales it to a sector index. For
        /// (1000, 0) the angle is π, and π/2π·6 gives index 3, Swamp. For (-1000, 0) the angle is
        /// 2π, which gives 6, and % wraps it to 0, Meadows. Anything within 300 of the centre is
        /// Meadows. The method always returns true, so every probe succeeds.
        /// </summary>
        public bool ProbeSite(Vec2 pos, float radius, out Biome biome)
        {
            double a = Math.Atan2(pos.Z, pos.X) + Math.PI;
            biome = pos.Length() < 300f ? Biome.Meadows : Sectors[(int)(a / (2 * Math.PI) * Sectors.Length) % Sectors.Length];
            return true;
        }
        /// <summary>
        /// No spot is reserved and every way counts as gentle, so neither site placement nor roads
        /// are ever turned down by the terrain.
        /// </summary>
        public bool IsReserved(Vec2 pos, float radius) => false;
        public bool GentleWay(Vec2 from, Vec2 to, bool lenient) => true;
    }

    /// <summary>
    /// These tests build simulations directly over FlatWorld and use no hosted game.
    /// </summary>
    public class SimulationTests
    {
        /// <summary>
        /// The player id that every test here deals with.
        /// </summary>
        const long Me = 77;

        static Simulation Seeded(out List<SimEvent> events)
        {
            var sim = new Simulation(new WorldState(), new FlatWorld(), new Balance());
            var seen = new List<SimEvent>();
            // Subscribing before Seed captures the founding events. The returned list keeps
            // filling as the simulation advances, which the day-passing test relies on.
            sim.EventRaised += seen.Add;
            sim.Seed();
            events = seen;
            return sim;
        }

        /// <summary>
        /// Picks the clan_stag faction. First throws if seeding founded none.
        /// </summary>
        static Faction Human(Simulation sim) => sim.State.Factions.First(f => f.CultureId == "clan_stag");

        [Fact]
        public void SeedFoundsOneFactionPerCultureWithItsHome()
        {
            var sim = Seeded(out var events);
            Assert.Equal(Defs.Cultures.Count, sim.State.Factions.Count);
            Assert.Equal(Defs.Cultures.Select(c => c.Id).OrderBy(x => x), sim.State.Factions.Select(f => f.CultureId).OrderBy(x => x));
            foreach (var f in sim.State.Factions)
                Assert.Contains(sim.State.Settlements, s => s.Id == f.CapitalId && s.FactionId == f.Id && s.Tier == Tier.Camp);
            Assert.Contains(events, e => e.Kind == EventKind.SettlementFounded);
            // Seeding a second time must not add factions.
            sim.Seed();
            Assert.Equal(Defs.Cultures.Count, sim.State.Factions.Count);
        }

        [Fact]
        public void DaysPassWithBuildingGrowthAndBandsInTheField()
        {
            var sim = Seeded(out var events);
            sim.AdvanceTo(240, 1000000);
            Assert.True(sim.State.Day >= 239);
            var kinds = new HashSet<EventKind>(events.Select(e => e.Kind));
            Assert.Contains(EventKind.BuildingCompleted, kinds);
            Assert.Contains(EventKind.TierUp, kinds);
            Assert.Contains(EventKind.WarDeclared, kinds);
            // Any one of three field activities is enough. On failure, the message lists the kinds
            // that did occur.
            Assert.True(kinds.Contains(EventKind.ExpeditionOut) || kinds.Contains(EventKind.CampaignBegun) || kinds.Contains(EventKind.Migration), string.Join(",", kinds));
        }

        [Fact]
        public void TheSameSeedGivesTheSameWorld()
        {
            var a = Seeded(out _); var b = Seeded(out _);
            a.AdvanceTo(30, 100000); b.AdvanceTo(30, 100000);
            // Two seeded worlds advanced alike must serialize to identical JSON, which compares
            // the whole state field by field.
            Assert.Equal(JsonConvert.SerializeObject(a.State), JsonConvert.SerializeObject(b.State));
        }

        [Fact]
        public void WarPeaceAndAllianceFollowTheRules()
        {
            var sim = Seeded(out _);
            var f = Human(sim);
            Assert.True(sim.PlayerDeclareWar(f, Me).Ok);
            Assert.Equal(Standing.War, sim.GetStanding(f, Me));
            // A second declaration fails while already at war.
            Assert.False(sim.PlayerDeclareWar(f, Me).Ok);
            Assert.Equal("blood_too_fresh", sim.PlayerProposePeace(f, Me, 10000).Reason);
            sim.AdvanceTo(sim.State.Day + 1.5, 100000);
            int cost = sim.PeaceCost(f, Me);
            // After a day and a half, peace has a price, and that price is a multiple of 5.
            // Offering 5 coins less is refused.
            Assert.Equal(0, cost % 5);
            Assert.Equal("not_enough_coins", sim.PlayerProposePeace(f, Me, cost - 5).Reason);
            Assert.True(sim.PlayerProposePeace(f, Me, cost).Ok);
            Assert.True(sim.PlayerRel(f, Me).Reputation >= -30f);
            Assert.Equal("not_trusted", sim.PlayerProposeAlliance(f, Me).Reason);
            sim.AddReputation(f, Me, 200f, "dev");
            // A reputation boost of 200 takes the player past the trust that the alliance check
            // wanted.
            Assert.True(sim.PlayerProposeAlliance(f, Me).Ok);
            Assert.Equal(Standing.Allied, sim.GetStanding(f, Me));
            Assert.True(sim.PlayerBreakAlliance(f, Me).Ok);
            Assert.True(sim.PlayerRel(f, Me).Reputation <= 20f);
            // Breaking the alliance drops reputation to 20 or less, and a second break fails
            // because no alliance remains.
            Assert.False(sim.PlayerBreakAlliance(f, Me).Ok);
        }

        [Fact]
        public void GiftsBuyAndSellMoveGoodsCoinsAndReputation()
        {
            var sim = Seeded(out _);
            var f = Human(sim);
            var s = sim.State.GetSettlement(f.CapitalId);
            float rep = sim.PlayerRel(f, Me).Reputation;
            float wood = s.Stock[(int)Res.Wood];
            Assert.True(sim.PlayerGift(s, Me, Res.Wood, 40) > 0f);
            Assert.True(sim.PlayerRel(f, Me).Reputation > rep);
            Assert.True(s.Stock[(int)Res.Wood] > wood);
            // The settlement keeps a reserve, and the player must have the coins.
            Assert.Equal(-1, sim.PlayerBuy(s, Res.Wood, (int)s.Stock[(int)Res.Wood], Me, 100000));
            Assert.Equal(-1, sim.PlayerBuy(s, Res.Wood, 5, Me, 0));
            float coins = s.Stock[(int)Res.Coins];
            int paid = sim.PlayerBuy(s, Res.Wood, 5, Me, 100000);
            Assert.True(paid >= 1);
            Assert.Equal(coins + paid, s.Stock[(int)Res.Coins]);
            int got = sim.PlayerSell(s, Res.Stone, 5, Me);
            Assert.True(got > 0);
            // Coins paid for the purchase enter the settlement's stock, and coins paid out for the
            // sale leave it.
            Assert.Equal(coins + paid - got, s.Stock[(int)Res.Coins]);
            // No trade at war, and none with a recent thief.
            sim.PlayerStole(f, Me, 50f);
            Assert.Equal(-1, sim.PlayerSell(s, Res.Stone, 5, Me));
            // After a theft, a gift is taken with no effect and returns 0.
            Assert.Equal(0f, sim.PlayerGift(s, Me, Res.Wood, 10));
            sim.PlayerDeclareWar(f, Me);
            Assert.Equal(-1, sim.PlayerBuy(s, Res.Wood, 5, Me, 100000));
        }

        [Fact]
        public void HarmAndHelpFromTheWorldChangeStanding()
        {
            var sim = Seeded(out var events);
            var f = Human(sim);
            var s = sim.State.GetSettlement(f.CapitalId);
            var rel = sim.PlayerRel(f, Me);
            float rep = rel.Reputation, pop = s.Population;
            sim.PlayerKilledMember(s, Me, false);
            Assert.Equal(pop - 1, s.Population);
            Assert.True(rel.Reputation < rep && rel.Grievance > 0f);
            // Unseen, a kill only raises suspicion.
            float before = rel.Reputation;
            sim.PlayerKilledMember(s, Me, false, witnessed: false);
            Assert.Equal(before, rel.Reputation);
            Assert.True(rel.Suspicion > 0f);
            sim.PlayerAttackedMember(f, Me);
            // An attack costs 2, so reputation is before - 2. A help of 5 then gives before - 2 +
            // 5 = before + 3. Both are checked to 3 decimal places.
            Assert.Equal(before - 2f, rel.Reputation, 3);
            sim.PlayerHelped(f, Me, 5f);
            Assert.Equal(before + 3f, rel.Reputation, 3);
            // A wrecked building is blamed on whoever damaged the faction's property last.
            var b = new Building { Id = s.NextBuildingId++, Kind = BuildingKind.Hut, State = BuildingState.Complete };
            s.Buildings.Add(b);
            // The damage is recorded before the wreck, so the wreck's grievance and its event are
            // laid on Me.
            sim.PlayerDamagedProperty(f, Me);
            float g = rel.Grievance;
            sim.BuildingWrecked(s, b.Id);
            Assert.Equal(BuildingState.Destroyed, b.State);
            Assert.True(rel.Grievance > g);
            Assert.Contains(events, e => e.Kind == EventKind.BuildingWrecked && e.PlayerId == Me);
            // Enough harm ends in war.
            for (int i = 0; i < 20 && !rel.AtWar; i++) sim.PlayerKilledMember(s, Me, false, chief: i == 0, counted: false);
            Assert.Equal(Standing.War, sim.GetStanding(f, Me));
        }

        [Fact]
        public void ForecastDescribesASettlementAndAFaction()
        {
            var sim = Seeded(out _);
            sim.AdvanceTo(10, 100000);
            var f = Human(sim);
            var lines = Forecast.ForSettlement(sim, sim.State.GetSettlement(f.CapitalId));
            Assert.NotEmpty(lines);
            Assert.All(lines, l => Assert.False(string.IsNullOrEmpty(l.Text)));
            // A text starting with the raw key prefix would mean an untranslated forecast line.
            Assert.DoesNotContain("fc_", lines[0].Text);
            var line = Forecast.ForFaction(sim, f);
            Assert.False(string.IsNullOrEmpty(line.Text));
        }

        [Fact]
        public void TheWorldStateSurvivesAJsonRoundTrip()
        {
            var sim = Seeded(out _);
            sim.AdvanceTo(20, 100000);
            sim.PlayerGift(sim.State.Settlements[0], Me, Res.Food, 20);
            string json = JsonConvert.SerializeObject(sim.State);
            var back = JsonConvert.DeserializeObject<WorldState>(json);
            // The first JSON must match the JSON from the deserialized state, so nothing is lost
            // or changed in the round trip.
            Assert.Equal(json, JsonConvert.SerializeObject(back));
            Assert.Equal(sim.State.Settlements[0].Pos.X, back.Settlements[0].Pos.X);
            var again = new Simulation(back, new FlatWorld(), new Balance());
            // A new Simulation over the restored state must be able to keep advancing days.
            again.AdvanceTo(25, 100000);
            Assert.True(back.Day >= 24);
        }
    }
}
