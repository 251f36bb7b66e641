// Stand-in for BepInEx's additions to Harmony (PatchAll(Type), UnpatchSelf()), handing on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class BepInExHarmonyExtensions
    {
        /// <summary>Applies the patches of one class, including those marked only on its methods.</summary>
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
