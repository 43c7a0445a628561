/*
 * The game as the start program (stubs/Host) joins it, once for the whole test run: the BepInEx
 * folders in a temporary game folder, the title menu, the mod's Plugin created as the chain loader
 * does (so Awake binds the config, applies every patch and registers the lf command), Jotunn's
 * prefab and item events once the game's prefabs exist, and a world hosted on this machine with the
 * local player in it. Tests that touch the game join the "game" collection; the run is serial, since
 * the game and the mod keep their state in statics.
 */
using System;
using System.IO;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LivingFactions.Tests
{
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Game> { }

    public sealed class Game : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "lf-tests-" + Guid.NewGuid().ToString("N"));
        public readonly GameObject Manager;
        bool _ready;

        public Game()
        {
            Paths.GameRootPath = Root;
            Directory.CreateDirectory(Paths.ConfigPath);
            Utils.SetSaveDataPath(Path.Combine(Root, "saves"));
            WorldStart.Menu();
            Manager = new GameObject("BepInEx_Manager");
            Manager.AddComponent<Plugin>();
        }

        /// <summary>Starts (or loads) a world from the title menu's side, then runs frames until the
        /// factions are seeded or loaded.</summary>
        public Player StartWorld(string name)
        {
            LeaveWorld();
            SimHost.Sim = null;   // one a test set up without the game, which would pass for this world's
            Player me = WorldStart.Start(World.GetCreateWorld(name, FileHelpers.FileSource.Local), new PlayerProfile("Lab", FileHelpers.FileSource.Local));
            if (!_ready) { _ready = true; PrefabManager.VanillaReady(); }
            for (int i = 0; i < 600 && !SimHost.Active; i++) Frames(1);
            Assert.True(SimHost.Active, "the factions never started");
            return me;
        }

        /// <summary>Leaves the world, as logging out does; the next frame unloads (and saves) the factions.</summary>
        public void LeaveWorld()
        {
            if (ZNet.instance == null) return;
            WorldStart.Stop();
            Frames(1);
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Loop.Frame(1f / 60f);
        }

        /// <summary>A line typed into the game console, as the player types it; what it printed.</summary>
        public static string Type(string line)
        {
            var was = System.Console.Out;
            var seen = new StringWriter();
            System.Console.SetOut(seen);
            try { global::Console.instance.TryRunCommand(line); }
            finally { System.Console.SetOut(was); }
            return seen.ToString();
        }

        public void Dispose()
        {
            LeaveWorld();
            UnityEngine.Object.Destroy(Manager);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
