/*
 * The program's start and its world: the plug-in loads, a hosted world is seeded, saved and
 * continued, and the settings in the .cfg reach the next world.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using LivingFactions.Core;
using UnityEngine;
using Xunit;

namespace LivingFactions.Tests
{
    [Collection("game")]
    public class HostTests
    {
        readonly Game _game;
        public HostTests(Game game) { _game = game; }

        [Fact]
        public void TheProgramStartsWithItsConfigPatchesAndCommand()
        {
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
            Assert.All(typeof(ModConfig).GetFields().Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)),
                f => Assert.Contains("\n" + ((ConfigEntryBase)f.GetValue(null)).Key + " = ", cfg));
            string log = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            Assert.Contains("Living Factions 0.8.1 loaded", log);
            Assert.NotEmpty(HarmonyLib.Harmony.GetAllPatchedMethods());
            _game.StartWorld("HostStart");
            Assert.Contains("factions", Game.Type("lf help"));
        }

        [Fact]
        public void APatchedGameMethodRunsThroughTheMod()
        {
            // A settlement's field refuses the player: FieldPatch stands before Pickable.Interact.
            Player me = _game.StartWorld("HostPatch");
            var field = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Barley"), me.transform.position, Quaternion.identity);
            var pick = field.GetComponent<Pickable>();
            pick.m_itemPrefab = ObjectDB.instance.GetItemPrefab("Barley");
            field.GetComponent<ZNetView>().GetZDO().Set(Materializer.HashSettlement, SimHost.Sim.State.Settlements[0].Id);
            Assert.False(pick.Interact(me, false, false));
            Assert.Equal(0, me.GetInventory().CountItems("$item_barley"));
            field.GetComponent<ZNetView>().GetZDO().Set(Materializer.HashSettlement, 0);
            Assert.True(pick.Interact(me, false, false));
        }

        [Fact]
        public void AHostedWorldIsSeededSavedAndContinued()
        {
            _game.StartWorld("HostSave");
            var factions = SimHost.Sim.State.Factions.Select(f => f.Name).ToList();
            Assert.NotEmpty(factions);
            Assert.NotEmpty(SimHost.Sim.State.Chronicle);
            double day = SimHost.Sim.State.Day;
            Game.Type("lf skip 2");
            Assert.True(SimHost.Sim.State.Day >= day + 2);
            day = SimHost.Sim.State.Day;
            _game.LeaveWorld();
            string file = Directory.GetFiles(SimHost.DataDir, "HostSave_*.json").Single();
            Assert.True(File.Exists(file + ".bak") || Directory.GetFiles(Path.Combine(SimHost.DataDir, "history"), "HostSave_*", SearchOption.AllDirectories).Length > 0);
            _game.StartWorld("HostSave");
            Assert.Equal(factions, SimHost.Sim.State.Factions.Select(f => f.Name).ToList());
            Assert.True(SimHost.Sim.State.Day >= day);
        }

        [Fact]
        public void AnUnreadableStateFileFallsBackToItsBackup()
        {
            _game.StartWorld("HostBroken");
            Game.Type("lf skip 1");
            WorldStart.Save();   // the game's world save, so the save on leaving keeps a backup past the skip
            _game.LeaveWorld();
            string file = Directory.GetFiles(SimHost.DataDir, "HostBroken_*.json").Single();
            File.WriteAllText(file, "{ not json");
            _game.StartWorld("HostBroken");
            // A new seed would start on day 0: the day skipped shows the state came from the backup.
            Assert.True(SimHost.Sim.State.Day >= 1);
            // With the backup unreadable too, the newest kept copy in history/ serves.
            _game.LeaveWorld();
            File.WriteAllText(file, "{ not json");
            File.WriteAllText(file + ".bak", "");
            _game.StartWorld("HostBroken");
            Assert.True(SimHost.Sim.State.Day >= 1);
        }

        [Fact]
        public void AStateFromANewerVersionIsRefused()
        {
            Assert.Null(SimHost.ParseState("{\"Version\": 2}", "test state"));
            Assert.Null(SimHost.ParseState("{ not json", "test state"));
            Assert.NotNull(SimHost.ParseState("{\"Version\": 1}", "test state"));
        }

        [Fact]
        public void SettingsInTheCfgReachTheNextWorld()
        {
            // The .cfg edited by hand and read again, as on the game's next start.
            string cfg = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), was = File.ReadAllText(cfg);
            File.WriteAllText(cfg, was.Replace("\nWars = true", "\nWars = false"));
            ModConfig.Bind(new ConfigFile(cfg));
            try
            {
                _game.StartWorld("HostPeace");
                Assert.False(SimHost.Sim.Balance.EnableWars);
            }
            finally
            {
                File.WriteAllText(cfg, was);
                ModConfig.Bind(Plugin.Instance.Config);
            }
        }
    }
}
