// Stand-in for the one call of HarmonyX (the Harmony fork that the loader ships) that the plug-in
// makes and the real Lib.Harmony lacks: PatchAll(Type), which applies one class's patches.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
