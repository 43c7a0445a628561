/*
 * The lf commands as a player types them, each through Commands.Run in a hosted world: the help, the
 * factions listed and travelled to, the days skipped and rewound, the world changed on demand, the
 * standing, the diagnostics, the menu, the camera, the gear, and mistakes answered in words.
 */
using System.IO;
using System.Linq;
using LivingFactions.Core;
using UnityEngine;
using Xunit;

namespace LivingFactions.Tests
{
    /// <summary>
    /// xunit hands every test here the one shared Game, and each test starts a world of its own
    /// name, so the factions one test changes stay in that world.
    /// </summary>
    [Collection("game")]
    public class CommandsTests
    {
        readonly Game _game;
        public CommandsTests(Game game) { _game = game; }

        /// <summary>
        /// The line goes to Commands.Run as it would follow "lf", so the reply comes back as a
        /// string with no console in between; DevTests type whole lines through Game.Type instead.
        /// </summary>
        static string Run(string line) => Commands.Run(line);

        [Fact]
        public void HelpListsEveryCommandWithItsUsage()
        {
            string help = Run("help");
            // An empty line answers with exactly the help text.
            Assert.Equal(help, Run(""));
            Assert.Contains("tp <settlement>", help);
            Assert.Contains("daycard on|off [title]", help);
            Assert.Contains("hand side|front|rear", help);
            Assert.Contains("without lf", help);
        }

        [Fact]
        public void FactionsThenTpThenNpcs()
        {
            Player me = _game.StartWorld("CmdTp");
            Settlement s = SimHost.Sim.State.Settlements.First(x => !x.Destroyed);
            Assert.Contains(s.Id + " " + s.Name, Run("factions"));
            // The name is sent in lower case, so tp has to match settlement names without regard
            // to case.
            Assert.StartsWith("teleporting to " + s.Name, Run("tp " + s.Name.ToLowerInvariant()));
            // Only X and Z are compared, so the height the player lands at does not count.
            Assert.True(Utils.DistanceXZ(me.transform.position, new Vector3(s.Pos.X, 0f, s.Pos.Z)) < 1f);
            // 300 frames of 1/60 s are five seconds of game time; members are expected to exist by
            // then for npcs to list.
            Game.Frames(300);
            string npcs = Run("npcs");
            Assert.NotEmpty(FactionMember.All);
            Assert.All(FactionMember.All, m => Assert.Contains(m.Describe(), npcs));
        }

        [Fact]
        public void SkipMovesTheDayAndRewindGoesBack()
        {
            _game.StartWorld("CmdSkip");
            double day = SimHost.Sim.State.Day;
            // Sixty copies of a timeline left behind, as a backup of the world put back leaves them.
            string kept = Directory.GetDirectories(Path.Combine(SimHost.DataDir, "history"), "CmdSkip_*").Single();
            string copy = Directory.GetFiles(kept).First();
            // Each copy takes the first file's bytes under a twelve-digit name, e.g. t = 1 gives
            // 001000000001.json.gz; overwriting lets names already there be written again.
            for (long t = 1; t <= 60; t++) File.Copy(copy, Path.Combine(kept, (1000000000 + t).ToString("D12") + ".json.gz"), true);
            Assert.StartsWith("the factions are on day", Run("skip 3"));
            Assert.True(SimHost.Sim.State.Day >= day + 3);
            // With no argument rewind lists the kept days; all sixty copies hold the start day,
            // printed with the format "0", which rounds, e.g. 4.6 shows as 5.
            Assert.Contains("kept copies by day: " + day.ToString("0"), Run("rewind"));
            Run("rewind " + day.ToString("0"));
            // The skip left the day at least three on, so a day below day + 1 shows the state came
            // back from a copy.
            Assert.True(SimHost.Sim.State.Day < day + 1);
        }

        [Fact]
        public void WorldCommandsDoWhatTheySay()
        {
            _game.StartWorld("CmdWorld");
            var state = SimHost.Sim.State;
            // The test needs at least two factions.
            Faction f = state.Factions[0], g = state.Factions[1];
            string founded = Run("found " + f.Id);
            // The new settlement is taken as the last in the list, so found has to append it.
            Settlement s = state.Settlements.Last();
            Assert.Equal(s.Name + " (" + s.Id + ") founded for " + f.Name, founded);
            Assert.Equal(s.Name + " taken by " + g.Name, Run("capture " + s.Id + " " + g.Id));
            Assert.Equal(g.Id, s.FactionId);
            // Far enough out that better ground for its metal lies within reach.
            Settlement far = state.GetSettlement(g.CapitalId);
            Assert.StartsWith("expedition out of " + far.Name + " for Metal", Run("expedition " + far.Id + " Metal"));
            Assert.Equal((SquadKind.Expedition, far.Id, Res.Metal), (state.Squads.Last().Kind, state.Squads.Last().HomeId, state.Squads.Last().Goal));
            // s now belongs to g, with which f is not at war, so the campaign is refused in words.
            Assert.Equal("not at war with " + s.Name, Run("campaign " + f.Id + " " + s.Id));
            SimHost.Sim.Rel(f, g).Treaty = Treaty.War;
            Settlement home = state.GetSettlement(f.CapitalId);
            // Twenty soldiers at f's capital; that capital is then checked as the home of the
            // squad the campaign sends.
            home.Soldiers = 20f;
            Assert.StartsWith("campaign ", Run("campaign " + f.Id + " " + s.Id));
            // The campaign's newest squad is scouts, sent against s.
            Assert.Equal((SquadKind.Scouts, s.Id, home.Id), (state.Squads.Last().Kind, state.Squads.Last().TargetSettlementId, state.Squads.Last().HomeId));
            Assert.Equal(s.Name + " laid waste", Run("destroy " + s.Id));
            Assert.True(s.Destroyed);
        }

        [Fact]
        public void RepShowsInTheStanding()
        {
            Player me = _game.StartWorld("CmdRep");
            Faction f = SimHost.Sim.State.Factions[0];
            float before = SimHost.Sim.PlayerRel(f, me.GetPlayerID()).Reputation;
            Assert.StartsWith(f.Name + ": reputation", Run("rep " + f.Id + " 10"));
            // Compared to three decimals, since a float sum may be off in the last digits.
            Assert.Equal(before + 10f, SimHost.Sim.PlayerRel(f, me.GetPlayerID()).Reputation, 3);
            // The change is written in the ledger with the reason "dev".
            Assert.Equal("dev", SimHost.Sim.PlayerRel(f, me.GetPlayerID()).Ledger.Last().Why);
        }

        [Fact]
        public void DiagGivesALineForEachPart()
        {
            _game.StartWorld("CmdDiag");
            string diag = Run("diag");
            Assert.StartsWith("net: host, alone", diag);
            // Each part must begin a line after the first, hence the newline before each name.
            Assert.All(new[] { "materializer", "chronicle", "chests", "grudges", "woods", "roads", "map zones", "map npcs" },
                       part => Assert.Contains("\n" + part + ": ", diag));
        }

        [Fact]
        public void MenuOpensAndClicks()
        {
            _game.StartWorld("CmdMenu");
            Run("menu open");
            Assert.True(ModMenu.IsOpen);
            string before = Run("menu state");
            // The first click on item 1 changes the state and the second brings it back, so item 1
            // toggles.
            Assert.NotEqual(before, Run("menu click 1"));
            Assert.Equal(before, Run("menu click 1"));
            Run("menu close");
            Assert.False(ModMenu.IsOpen);
        }

        [Fact]
        public void OrbitThenStillPosesTheCamera()
        {
            _game.StartWorld("CmdCam");
            Assert.StartsWith("orbit round", Run("orbit " + SimHost.Sim.State.Settlements[0].Id));
            // still holds the camera's present pose in Commands.CamPos.
            Assert.Equal("still", Run("still"));
            // One frame lets the held pose reach the camera.
            Game.Frames(1);
            Transform cam = ZNet.instance.GetComponentInChildren<GameCamera>().transform;
            Assert.Equal(Commands.CamPos.Value, cam.position);
            Run("cam 1 2 3 4 2 3");
            Game.Frames(1);
            // Only the first three numbers, the position, are checked.
            Assert.Equal(new Vector3(1f, 2f, 3f), cam.position);
            Run("cam off");
            Assert.Null(Commands.CamPos);
        }

        [Fact]
        public void GearThenGearinfo()
        {
            _game.StartWorld("CmdGear");
            Assert.StartsWith("equipped SwordIron", Run("gear SwordIron"));
            // GearView keeps the item last equipped; its drop prefab carries the item's name.
            Assert.Equal("SwordIron", GearView.LastItem.m_dropPrefab.name);
            Assert.Contains("right: SwordIron", Run("gearinfo"));
        }

        [Fact]
        public void MistakesAreAnsweredInWords()
        {
            _game.StartWorld("CmdMistakes");
            Assert.StartsWith("ERROR ", Run("skip x"));
            Assert.StartsWith("no settlement nowhere", Run("tp nowhere"));
            // The reply names the command in lower case, so the name is lowered before the lookup.
            Assert.StartsWith("unknown command frobnicate", Run("Frobnicate"));
            Assert.StartsWith("usage: lf skip <days>", Run("skip"));
        }
    }
}
