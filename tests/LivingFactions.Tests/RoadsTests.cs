/*
 * The road plan on a small simulated world of two settlements, planned over the stand-in terrain:
 * a road joins friendly neighbours, none joins factions at war or settlements beyond RoadReach.
 * No world is hosted; the simulation, the land, the config and the log are put back as they were
 * after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using LivingFactions.Core;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace LivingFactions.Tests
{
    public class RoadsTests : IDisposable
    {
        static Settlement Home, Neighbour;
        readonly Simulation _sim = SimHost.Sim;
        readonly WorldGenerator _land = WorldGenerator.instance;
        readonly ManualLogSource _log = Plugin.Log;

        public void Dispose()
        {
            SimHost.Sim = _sim;
            WorldGenerator.instance = _land;
            Roads.Reset();
            // The game's own config and log, which World bound elsewhere.
            if (Plugin.Instance != null) ModConfig.Bind(Plugin.Instance.Config);
            Plugin.Log = _log;
        }

        /// <summary>Two camps of two factions at peace, the given distance apart along x.</summary>
        static void World(float apart)
        {
            string cfg = Path.Combine(Path.GetTempPath(), "lf_roads_tests.cfg");
            File.Delete(cfg);
            ModConfig.Bind(new ConfigFile(cfg));
            Plugin.Log = new ManualLogSource("roads");
            WorldGenerator.instance = new WorldGenerator();
            var state = new WorldState();
            state.Factions.Add(new Faction { Id = 1, CultureId = "clan_stag" });
            state.Factions.Add(new Faction { Id = 2, CultureId = "clan_stag" });
            state.Settlements.Add(Home = new Settlement { Id = 1, FactionId = 1, Name = "Home", Pos = new Vec2(0f, 0f) });
            state.Settlements.Add(Neighbour = new Settlement { Id = 2, FactionId = 2, Name = "Neighbour", Pos = new Vec2(apart, 0f) });
            SimHost.Sim = new Simulation(state, new FlatWorld(), new Balance());
            Roads.Reset();
        }

        [Fact]
        public void FriendlyNeighboursGetARoadUntilTheyGoToWar()
        {
            World(200f);
            Roads.StreetBearing(Home, 0);
            Assert.True(Roads.HasRoad(Home) && Roads.HasRoad(Neighbour));
            SimHost.Sim.State.Factions[0].Relations[2] = new Relation { Treaty = Treaty.War };
            Loop.Frame(6f);
            Roads.StreetBearing(Home, 0);
            Assert.False(Roads.HasRoad(Home));
        }

        [Fact]
        public void NoRoadBeyondRoadReach()
        {
            World(400f);
            ModConfig.RoadReach.Value = 300f;
            Roads.StreetBearing(Home, 0);
            Assert.False(Roads.HasRoad(Home));
        }
    }

    [Collection("game")]
    public class WallTests
    {
        readonly Game _game;
        public WallTests(Game game) { _game = game; }

        [Fact]
        public void AWallKeepsItsGatesOnTheNextPass()
        {
            _game.StartWorld("RoadsWall");
            Settlement s = SimHost.Sim.State.Settlements.First(x => !x.Destroyed);
            var gates = Roads.Crossings(s, 60.5f);
            gates.Add(90f);
            Blueprints.Wall(Blueprints.StyleFor(SimHost.Sim.State.GetFaction(s.FactionId), s.Tier), s.Tier, gates, out string wall);
            var b = new Building { Id = s.NextBuildingId++, Kind = BuildingKind.Palisade, State = BuildingState.Complete, Wall = wall };
            s.Buildings.Add(b);
            // The materializer's passes over the settlement the player stands in put the wall up.
            Commands.Run("tp " + s.Id);
            Game.Frames(300);
            Assert.True(b.SpawnedPieces > 0);
            Assert.Equal(wall, b.Wall);
        }
    }
}
