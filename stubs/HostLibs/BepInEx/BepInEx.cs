/*
 * Stand-in for BepInEx's plug-in side, written from the mod's calls: the plug-in attributes, the
 * folders (Paths) and BaseUnityPlugin, which gives the plug-in its config file and log source.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid; Name = name; Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public static class Paths
    {
        // The stand-in's own setter: the start program points it at the game folder it lays out.
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        ConfigFile _config;
        ManualLogSource _logger;

        BepInPlugin Meta => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));

        // Made on first use, so the start program can set Paths before the plug-in wakes.
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Meta.GUID + ".cfg"));
        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Meta.Name);
    }
}
