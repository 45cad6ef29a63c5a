using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
///     When no debug level is set, ChangeLevel is pointed at a random shop map, preferring maps
///     that have a usable start room; the previous debug level is restored afterwards.
/// </summary>
[HarmonyPatch(typeof(RunManager))]
internal static class RunManagerPatch {
    [HarmonyPrefix]
    [HarmonyPatch(nameof(RunManager.ChangeLevel))]
    private static void ChangeLevel_Prefix(RunManager __instance, out Level __state) {
        // The finalizer writes this value back even if ChangeLevel throws, so the random pick
        // never outlives the call.
        __state = __instance.debugLevel;
        // A debug level that is already set is left alone.
        if (__instance.debugLevel != null) return;

        var withStart = __instance.levelShop.Where(level => ShopVariantPatch.UsableStartRooms(level).Count > 0)
            .ToList();
        // Falls back to every shop map when none has a usable start room; with no shop maps at
        // all, debugLevel stays null.
        var pool = withStart.Count > 0 ? withStart : __instance.levelShop;
        if (pool.Count > 0) __instance.debugLevel = pool[Random.Range(0, pool.Count)];
    }

    [HarmonyFinalizer]
    [HarmonyPatch(nameof(RunManager.ChangeLevel))]
    private static void ChangeLevel_Finalizer(RunManager __instance, Level __state) {
        __instance.debugLevel = __state;
    }
}
