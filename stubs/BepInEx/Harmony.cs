// Stand-in for a member of HarmonyX, the Harmony fork that BepInEx ships, written for this
// project's tests and example. The real Lib.Harmony package has no UnpatchSelf, so it is added
// here as an extension method that hands on to Lib.Harmony's UnpatchAll.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    // Takes out every patch made by this Harmony instance's id, and no others.
    public static void UnpatchSelf(this Harmony harmony)
    {
        if (harmony == null)
        {
            throw new ArgumentNullException(nameof(harmony));
        }
        harmony.UnpatchAll(harmony.Id);
    }
}
