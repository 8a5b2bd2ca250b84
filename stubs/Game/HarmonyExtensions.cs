// Stand-in for Harmony.UnpatchSelf() of the Harmony build that BepInEx ships; Lib.Harmony 2.4.3 lacks it. It removes
// this id's patches whose methods come from the calling plugin, so a game leaving the start keeps the other game's.
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UnpatchSelf(this Harmony harmony)
        {
            var caller = Assembly.GetCallingAssembly();
            foreach (var original in harmony.GetPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(original);
                if (info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).Any(p => p.owner == harmony.Id && p.PatchMethod.DeclaringType.Assembly == caller))
                    harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
            }
        }
    }
}
