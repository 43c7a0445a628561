/*
 * The settlements in the world, their people, and the world's rules, run from the start: the player
 * goes to a settlement with lf tp, and the game's own methods (those the mod patches) are called as
 * the game would call them. Then the rules these rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LivingFactions.Core;
using UnityEngine;
using Xunit;

namespace LivingFactions.Tests
{
    [Collection("game")]
    public class WorldTests
    {
        readonly Game _game;
        public WorldTests(Game game) { _game = game; }

        /// <summary>A world whose first settlement has grown for some days, with the player standing in it at noon.</summary>
        Settlement Visit(string world, int days, int frames = 600)
        {
            _game.StartWorld(world);
            EnvMan.instance.m_debugTimeOfDay = true;
            if (days > 0) Game.Type("lf skip " + days);
            Settlement s = SimHost.Sim.State.Settlements[0];
            Game.Type("lf tp " + s.Name);
            Game.Frames(frames);
            return s;
        }

        /// <summary>What the game printed (messages, talk, log) while the frames ran.</summary>
        static string Watch(int frames, Action act = null)
        {
            var was = System.Console.Out;
            var seen = new StringWriter();
            System.Console.SetOut(seen);
            try { act?.Invoke(); Game.Frames(frames); }
            finally { System.Console.SetOut(was); }
            return seen.ToString();
        }

        /// <summary>The settlement's own tagged objects by building id, its people left out.</summary>
        static Dictionary<int, List<GameObject>> Pieces(Settlement s)
        {
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(new Vector3(s.Pos.X, 0f, s.Pos.Z), 150f, pieces);
            return pieces.Select(p => p.GetComponent<ZNetView>().GetZDO())
                .Where(z => z.GetInt(Materializer.HashSettlement) == s.Id)
                .GroupBy(z => z.GetInt(Materializer.HashBuilding))
                .ToDictionary(g => g.Key, g => g.Select(z => ZNetScene.instance.FindInstance(z).gameObject).ToList());
        }

        static List<FactionMember> People(Settlement s) => FactionMember.All.Where(m => m.SettlementId == s.Id).ToList();

        [Fact]
        public void ASettlementIsBuiltNearThePlayerABudgetAtATimeOnPadsFittedToTheLand()
        {
            Settlement s = Visit("WBuild", 40, 2);
            Assert.Equal(ModConfig.PiecesPerFrame.Value, Pieces(s).Values.Sum(l => l.Count));
            Game.Frames(600);
            var pieces = Pieces(s);
            foreach (Building b in s.Buildings.Where(b => b.State == BuildingState.Complete && b.Kind != BuildingKind.Farm))
            {
                Assert.True(pieces.ContainsKey(b.Id), b.Kind + " not built");
                Assert.False(float.IsNaN(b.GroundY));
                Defs.PlotTransform(s, Math.Max(0, b.Plot), out Vec2 at, out _);
                Assert.True(b.Plot < 0 || ZoneSystem.instance.GetGroundHeight(new Vector3(s.Pos.X + at.X, 0f, s.Pos.Z + at.Z), out float y) && Math.Abs(y - b.GroundY) < 0.3f);
            }
            Assert.Matches("pieces placed this session [1-9]", Game.Type("lf diag"));
        }

        [Fact]
        public void TheAuditPutsBackWhatIsMissingAndABrokenBuildingIsARuin()
        {
            Settlement s = Visit("WAudit", 40, 120);
            Building hut = s.Buildings.First(b => b.Kind == BuildingKind.Hut && b.State == BuildingState.Complete);
            int count = Pieces(s)[hut.Id].Count;
            foreach (GameObject go in Pieces(s)[hut.Id]) ZNetScene.instance.Destroy(go);
            Assert.Contains("the world and the record disagree (1 on record but gone from the world)", Watch(1500));
            Game.Frames(420);
            Assert.Equal(count, Pieces(s)[hut.Id].Count);

            foreach (GameObject go in Pieces(s)[hut.Id].Skip(count / 3)) ZNetScene.instance.Destroy(go);
            Assert.Contains("a ruin now", Watch(600));
            Assert.Equal(BuildingState.Destroyed, hut.State);
        }

        [Fact]
        public void AnEnvoyKeepsATentOutsideTheSettlement()
        {
            Settlement s = Visit("WEnvoy", 0, 0);
            File.WriteAllText("/tmp/wj-seen.txt", Watch(900) + Game.Type("lf envoy") + Game.Type("lf diag"));
            Assert.True(EnvoyPost.PostOf(s, out Vector3 post, out _));
            Assert.Contains(Pieces(s), p => p.Key == EnvoyPost.BuildingId);
            FactionMember envoy = People(s).Single(m => m.Role == NpcRole.Envoy);
            Assert.True(Utils.DistanceXZ(envoy.transform.position, post) < 1f);
        }

        [Fact]
        public void PeopleLiveThereUpToMaxVisibleNpcsWithNamesRolesGearAndWork()
        {
            Assert.Null(ZNetScene.instance?.GetPrefab("LF_Viking")?.GetComponent<Player>());
            ModConfig.MaxVisibleNpcs.Value = 5;
            try
            {
                Settlement s = Visit("WPeople", 40, 900);
                var people = People(s).Where(m => m.Role != NpcRole.Envoy).ToList();
                Assert.Equal(5, people.Count);
                Assert.Single(people, m => m.Role == NpcRole.Chief);
                Assert.Contains(people, m => m.Role == NpcRole.Guard);
                Assert.Contains(people, m => m.Role == NpcRole.Villager);
                Assert.All(people, m => Assert.Equal(m.DisplayName, m.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_overrideHoverName)));
                Assert.Matches(@"^\w+, \w+", people.Single(m => m.Role == NpcRole.Chief).DisplayName);
                Assert.All(people, m => Assert.NotEmpty(m.Humanoid.GetInventory().GetAllItems()));
                Assert.NotNull(people.First(m => m.Role == NpcRole.Guard).Humanoid.GetCurrentWeapon());
                Assert.Contains(people, m => m.Describe().Contains("working"));
            }
            finally { ModConfig.MaxVisibleNpcs.Value = 10; }
        }
    }
}
