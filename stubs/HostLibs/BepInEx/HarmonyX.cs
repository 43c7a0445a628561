// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks: removes this instance's patches.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
