using HarmonyLib;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
/// Batteries without a visual logic or battery transform get their battery visuals
/// turned off.
/// </summary>
[HarmonyPatch(typeof(ItemBattery))]
internal static class ItemBatteryPatch
{
    /// <summary>
    /// Without these parts the visuals would reference missing objects, so they are turned off.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(ItemBattery.Start))]
    private static void Start_Postfix(ItemBattery __instance)
    {
        if (__instance.batteryVisualLogic == null || __instance.batteryTransform == null)
            __instance.hasBatteryVisuals = false;
    }

    /// <summary>Skips the charging visuals on batteries without a visual logic.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemBattery.BatteryChargingVisuals))]
    private static bool BatteryChargingVisuals_Prefix(ItemBattery __instance)
    {
        // Returning false skips the vanilla charging visuals.
        return __instance.batteryVisualLogic != null;
    }
}
