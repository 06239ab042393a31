// Stand-in for the one member of the loader's own Harmony build that the served Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class LoaderHarmony
    {
        /// <summary>Applies the patches that one annotated class declares.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
