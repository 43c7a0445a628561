/*
 * Mod entry point. On load it reads command-line options, binds config, applies every Harmony
 * patch in the assembly and hooks prefab creation to the prefab and item events. Each frame it
 * drives the simulation and, except on a dedicated server, the client-side systems. On shutdown it
 * saves the simulation and removes the patches.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LivingFactions
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "garroto.livingfactions";
        public const string ModName = "Living Factions";
        public const string Version = "0.8.1";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        Harmony _harmony;
        static bool _mute;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // `-lfmute`: keep the game's audio muted
            var cmdLine = Environment.GetCommandLineArgs();
            if (Array.IndexOf(cmdLine, "-lfmute") >= 0) _mute = true;

            // `-savedir path`: keep saves in the given directory
            for (int i = 0; i + 1 < cmdLine.Length; i++)
                if (cmdLine[i] == "-savedir")
                {
                    Utils.SetSaveDataPath(cmdLine[i + 1]);
                    Log.LogInfo("Saves kept in " + cmdLine[i + 1]);
                    break;
                }

            Net.Init();
            ModConfig.Bind(Config);
            _harmony = new Harmony(Guid);
            // Applies every HarmonyPatch class in this assembly, including those in Hooks,
            // Property and PlayerGroundWork.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            PrefabManager.OnVanillaPrefabsAvailable += Npcs.CreatePrefabs;
            ItemManager.OnVanillaItemsAvailable += CustomItems.CreatePrefabs;
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new LfConsoleCommand());
            Log.LogInfo(ModName + " " + Version + " loaded");
        }

        void Update()
        {
            // Checked every frame, so the volume stays at zero even if something raises it.
            if (_mute && AudioListener.volume != 0f) AudioListener.volume = 0f;
            if (ModConfig.DevTools.Value)
            {
                DevTools.Update();
                Cinema.Update();
            }
            SimHost.Update();          // every machine: world time advances
            // A dedicated server only advances the simulation; everything below runs on clients.
            if (Net.IsDedicated) return;
            Materializer.Update();
            Discovery.Update();
            MinimapNpcs.Update();
            Chests.Update();
            LootSweep.Update();
            NightThief.Update();
            NightWatch.Update();
            Rewards.Update();
            if (SimHost.Active && ZoneSystem.instance != null) Forestry.Update();
            SquadPresence.Update();
            EnvoyPost.Update();
            HudWidget.Update();
            DiplomacyUI.Update();
        }

        void OnDestroy()
        {
            // The simulation is saved before the patches are removed.
            SimHost.Save();
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
