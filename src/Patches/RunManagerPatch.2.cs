using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
/// Makes every level change go to a shop level.
/// </summary>
[HarmonyPatch(typeof(RunManager))]
internal static class RunManagerPatch
{
    /// <summary>
    /// Unless a debug level is set, picks a random shop level as the next level, preferring
    /// those with usable start rooms and falling back to any shop level.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(RunManager.ChangeLevel))]
    private static void ChangeLevel_Prefix(RunManager __instance, out Level? __state)
    {
        // Original value kept so the finalizer can put it back.
        __state = __instance.debugLevel;
        if (__instance.debugLevel != null) return;

        List<Level> shopsWithPvp = __instance.levelShop.Where(level => ShopVariantPatch.UsableStartRooms(level).Count > 0).ToList();
        // Falls back to all shop levels when none has usable start rooms; with no shop levels
        // vanilla picks.
        List<Level> pool = shopsWithPvp.Count > 0 ? shopsWithPvp : __instance.levelShop;
        if (pool.Count > 0)
            __instance.debugLevel = pool[UnityEngine.Random.Range(0, pool.Count)];
    }

    /// <summary>Restores the debug level afterwards.</summary>
    [HarmonyFinalizer]
    [HarmonyPatch(nameof(RunManager.ChangeLevel))]
    private static void ChangeLevel_Finalizer(RunManager __instance, Level? __state)
    {
        // Finalizer so the value is restored even if ChangeLevel throws.
        __instance.debugLevel = __state;
    }
}
