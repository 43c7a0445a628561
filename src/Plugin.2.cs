using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace LivingFactions
{
    /// <summary>
    /// Living Factions: a persistent, living world layer for Valheim. Settlements sit in
    /// the overworld as dormant state; players gain reputation by beating back threats and
    /// lose it by raiding.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "garroto.livingfactions";
        public const string ModName = "Living Factions";
        public const string Version = "0.6.5";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Net.Init();
            ModConfig.Bind(Config);
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            PrefabManager.OnVanillaPrefabsAvailable += Npcs.CreatePrefabs;
            ItemManager.OnVanillaItemsAvailable += CustomItems.CreatePrefabs;
            CommandManager.Instance.AddConsoleCommand(new LfConsoleCommand());
            Log.LogInfo(ModName + " " + Version + " loaded");
        }

        private void Update()
        {
            if (ModConfig.DevTools.Value) DevTools.Update();
            SimHost.Update();
            if (Net.IsDedicated) return;   // a dedicated server has no local player
            Materializer.Update();
            Discovery.Update();
            Chests.Update();
            Rewards.Update();
            if (SimHost.Active && ZoneSystem.instance != null) Forestry.Update();
            HudWidget.Update();
            DiplomacyUI.Update();
        }

        private void OnDestroy()
        {
            SimHost.Save();
            _harmony?.UnpatchSelf();
        }
    }
}
