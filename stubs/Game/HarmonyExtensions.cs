// Stand-in for Harmony.UnpatchSelf() of the Harmony build that BepInEx ships; Lib.Harmony 2.4.3 lacks it.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
