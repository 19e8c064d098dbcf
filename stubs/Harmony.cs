// Lib.Harmony 2.4.3 has no Harmony.PatchAll(Type), which src/ calls (the HarmonyX fork has it): this hands on to
// Lib.Harmony's own class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
