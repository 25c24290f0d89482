// Stand-in for the two HarmonyX calls (the Harmony that BepInEx 5 ships) that Lib.Harmony lacks, handed on to Lib.Harmony.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this Harmony instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }

        /// <summary>HarmonyX's Patch with an IL manipulator, which this package always passes as null.</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
