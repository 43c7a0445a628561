/*
 * The developer tools with [Dev] DevTools = true, each job as the program runs it: the command file,
 * the autostart from the title menu (a world, or a join that gives up), the scenario runner, the
 * duel, the gear camera with the attach points, and the probes.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace LivingFactions.Tests
{
    /// <summary>
    /// xunit builds a new instance for each test and disposes it after, so every test here runs
    /// with DevTools on and leaves it off for the other classes.
    /// </summary>
    [Collection("game")]
    public class DevTests : IDisposable
    {
        readonly Game _game;
        public DevTests(Game game) { _game = game; ModConfig.DevTools.Value = true; }
        public void Dispose() { ModConfig.DevTools.Value = false; }

        static string Data(string file) => Path.Combine(SimHost.DataDir, file);
        /// <summary>
        /// The whole BepInEx log is read each time, so a check finds lines written by earlier tests
        /// as well.
        /// </summary>
        static string Log() => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

        /// <summary>Runs frames until the file holds the text; its text then.</summary>
        static string Await(string file, string text, int frames)
        {
            // Stops early once the file exists and holds the text; past the limit the file is read
            // anyway, so a missing file throws and a short one fails the assertions.
            for (int i = 0; i < frames && !(File.Exists(file) && File.ReadAllText(file).Contains(text)); i++) Game.Frames(1);
            return File.ReadAllText(file);
        }

        /// <summary>Autostart from the title menu, which fires once a process: made ready again.</summary>
        void FromTheMenu(string autostart)
        {
            _game.LeaveWorld();
            // The autostart fires from the title menu, so the menu is brought up if leaving the
            // world did not show it.
            if (FejdStartup.instance == null) WorldStart.Menu();
            // Both private statics are reset through Traverse, so the autostart that already fired
            // once in this process can fire again.
            Traverse.Create(typeof(DevTools)).Field("_autostartDone").SetValue(false);
            Traverse.Create(typeof(DevTools)).Field("_menuSeenAt").SetValue(-1f);
            // The file is written after the reset, so the next frames on the menu read it.
            File.WriteAllText(Data("autostart.txt"), autostart);
        }

        [Fact]
        public void TheCommandFileRunsEachLineIntoTheOutFileAndTheLog()
        {
            _game.StartWorld("DevCmd");
            // Three lines: a command, an empty line and " nosuch " with spaces; the echo ">
            // nosuch" shows each line is trimmed.
            File.WriteAllText(Data("cmd.txt"), "factions\n\n  nosuch  \n");
            string said = Await(Data("out.txt"), "> nosuch", 30);
            // The command file is deleted once read, so its lines run only once.
            Assert.False(File.Exists(Data("cmd.txt")));
            Assert.Contains("> factions\nday ", said);
            Assert.Contains("> nosuch\nunknown command nosuch", said);
            // The log holds each command with its reply after "=>".
            Assert.Contains("[dev] factions => day ", Log());
        }

        [Fact]
        public void AutostartMakesTheLabCharacterAndStartsTheNamedWorld()
        {
            FromTheMenu("DevAuto\n");
            try
            {
                // Up to 600 frames, ten seconds of game time, for the world to start from the
                // menu.
                for (int i = 0; i < 600 && !SimHost.Active; i++) Game.Frames(1);
                Assert.True(SimHost.Active);
                Assert.True(PlayerProfile.HaveProfile("lftest"));
                Assert.Equal("DevAuto", ZNet.instance.GetWorld().m_name);
                // The profile is named lftest and the player Lftest, with a capital.
                Assert.Equal("Lftest", Player.m_localPlayer.GetPlayerName());
            }
            finally { File.Delete(Data("autostart.txt")); WorldStart.Menu(); }
        }

        [Fact]
        public void AutostartJoinGivesUpWithALineWhenNoHostAnswers()
        {
            FromTheMenu("join nohost:2456");
            try
            {
                // 2400 frames, forty seconds of game time, leave room for the 30 tries the log
                // line names.
                Game.Frames(60 * 40);
                Assert.Contains("[dev] autostart: could not join nohost:2456 after 30 tries, giving up", Log());
                // After giving up no network object is left.
                Assert.Null(ZNet.instance);
            }
            finally { File.Delete(Data("autostart.txt")); }
        }

        [Fact]
        public void AScenarioRunsOnceIntoTheReportAndQuits()
        {
            _game.StartWorld("DevScenario");
            File.WriteAllText(Data("scenario.txt"), "# the lab\nwaitready 30\ngoto 1\nwait 1\nexpect faction :: factions\n"
                + "reject nosuch :: factions\nuntil day :: factions\ngearshots SwordIron\nshot lab\nnpcs\nquit\n");
            // Up to 7200 frames, two minutes of game time, for the report's last line.
            string report = Await(TestRunner.ReportFile, "=== DONE", 60 * 120);
            Assert.False(File.Exists(Data("scenario.txt")));
            Assert.Contains("> goto 1\nready after", report);
            Assert.Contains("PASS  SwordIron in the hand: surface 0.000 m from the palm", report);
            Assert.Contains("=== DONE pass 4 fail 0 log-errors", report);
            // gearshots and shot each leave a picture in the data folder, under the names checked
            // here.
            Assert.True(File.Exists(Data("gear_SwordIron_side.png")) && File.Exists(Data("lab.png")));
            Assert.True(Loop.QuitRequested);
            // Reset so later tests do not run with a quit pending.
            typeof(Loop).GetProperty("QuitRequested").SetValue(null, false);
        }

        [Fact]
        public void TheDuelTalliesSwingsBlowsDamageWearAndStamina()
        {
            _game.StartWorld("DevDuel");
            Assert.Contains("duel: SwordIron [keen] against Boar, health 500/1000", Game.Type("lf duel Boar SwordIron keen 50"));
            Assert.Contains("swing 1", Game.Type("lf swing"));
            Game.Frames(40);
            Assert.Contains("swing 2", Game.Type("lf swing secondary"));
            // The tally's figures agree with each other: 50.0 damage over 2 blows is 25.0 a blow,
            // 20.00 stamina over 2 swings is 10.00 a swing, and the player's health did not move.
            Assert.Contains("swings 2, blows landed 2, damage sent 50.0 (25.0 a blow), taken by the target 50.0, "
                + "player health 500.0 -> 500.0, wear 2.00 of 100, stamina 20.00 (10.00 a swing)", Game.Type("lf duel"));
        }

        [Fact]
        public void TheGearCameraAndTheAttachPointsFollowWhatIsWorn()
        {
            Player me = _game.StartWorld("DevGear");
            Game.Type("lf gear SwordIron");
            Game.Frames(2);
            // Game.Type returns all the console printed, the echoed line first.
            Assert.Equal("> lf look hand side\nlooking at hand bearing 90 elevation 5\n", Game.Type("lf look hand side"));
            Game.Frames(1);
            // The camera is found as the child _GameCamera under WorldStart's private root object.
            var camera = Traverse.Create(typeof(WorldStart)).Field("s_root").GetValue<GameObject>().transform.Find("_GameCamera");
            // The point is in the player's own frame, so the check holds whichever way the player
            // faces.
            Assert.InRange(Vector3.Distance(camera.position, me.transform.TransformPoint(new Vector3(0.35f, 1.35f, 0.15f))), 1f, 4f);
            Assert.Contains("facing 90", Game.Type("lf face 90"));
            Game.Type("lf sheathe");
            Game.Frames(1);
            Assert.Contains("hidden right: SwordIron (OneHandedWeapon) model 0.90 m", Game.Type("lf gearinfo"));
            Game.Type("lf draw");
            Game.Frames(1);
            Assert.Contains("worn now: SwordIron on rightHand", Game.Type("lf points"));
            // points also writes the attach points of the character to points_character.txt.
            Assert.Contains("rightHand           (+0.35, +1.00, +0.15)", File.ReadAllText(Data("points_character.txt")));
            Assert.Contains("0 hand-held ones further than 0.05 m from the palm", Game.Type("lf points all"));
            Assert.Contains("9 markers", Game.Type("lf marks on"));
            Game.Type("lf marks off");
            Game.Type("lf look off");
            Game.Type("lf unequip all");
            Assert.Contains("nothing worn", Game.Type("lf gearinfo"));
        }

        [Fact]
        public void EachProbeReports()
        {
            _game.StartWorld("DevProbes");
            Game.Type("lf tp 1");
            Game.Frames(60 * 6);
            Assert.DoesNotContain("(0 fps)", Game.Type("lf perf"));
            Game.Type("lf hoe 5 0.5 border");
            Game.Frames(60 * 12);
            Assert.Contains("worst off its level 0.00 m", Game.Type("lf hoecheck"));
            Assert.Contains("torn 0", Game.Type("lf seams"));
            Game.Type("lf gear ShieldWood");
            Game.Type("lf shieldfit 1");
            Game.Frames(80);
            // The pattern asks for a count of at least one, written without a leading zero.
            Assert.Matches("0 of [1-9][0-9]* shield carriers", Game.Type("lf shieldfit"));
            Assert.Contains("item under LeftHand", Game.Type("lf shieldbox"));
            Game.Type("lf track 2");
            Game.Frames(150);
            Assert.Matches("tracked [1-9][0-9]* inhabitants", Game.Type("lf track"));
            Game.Type("lf mats SwordIron");
            Assert.StartsWith("SwordIron:", File.ReadAllText(Data("materials.txt")));
            Assert.Matches("crowd: at most [1-9]", Game.Type("lf crowd"));
            Assert.Contains("mod language de", Game.Type("lf lang German"));
            // Switched back to English so later tests read the English texts.
            Assert.Contains("mod language en", Game.Type("lf lang English"));
            Assert.Contains("took 2.00 stamina", Game.Type("lf stamina"));
            Game.Type("lf gear SwordIron");
            // The ratio is 25.0 / 20.0 = 1.25.
            Assert.Contains("slash 25.0, without the mark 20.0, x1.25", Game.Type("lf dmg keen"));
            Game.Type("lf shots reset");
            // After the reset, one projectile set up by the first member's Humanoid has to be the
            // only one counted.
            new GameObject("arrow").AddComponent<Projectile>().Setup(FactionMember.All.First().Humanoid, Vector3.forward);
            Assert.Contains("settlement folk fired 1 projectiles", Game.Type("lf shots"));
            Assert.Contains("reputation 45", Game.Type("lf tradechest 1"));
            Assert.Contains("chest contents: Woodx20 Stonex10", Game.Type("lf chestinfo"));
        }
    }
}
