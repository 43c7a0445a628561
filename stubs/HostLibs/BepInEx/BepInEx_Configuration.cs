// Stand-in skeleton for BepInEx.Configuration.
using UnityEngine;
namespace BepInEx.Configuration
{
    public class ConfigEntry<T> { }
    public class ConfigFile { }
    public struct KeyboardShortcut { }
}
