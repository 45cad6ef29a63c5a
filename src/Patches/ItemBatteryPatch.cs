using HarmonyLib;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
/// Guards items whose battery has no visuals: without the visual logic or its transform,
/// hasBatteryVisuals is turned off.
/// </summary>
[HarmonyPatch(typeof(ItemBattery))]
internal static class ItemBatteryPatch
{
    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    private static void Start_Postfix(ItemBattery __instance)
    {
        // Runs after the vanilla Start, so this value overrides whatever Start set.
        if (__instance.batteryVisualLogic == null || __instance.batteryTransform == null)
            __instance.hasBatteryVisuals = false;
    }

    /// <summary>Skips the charging visuals when there is no visual logic.</summary>
    [HarmonyPrefix]
    [HarmonyPatch("BatteryChargingVisuals")]
    private static bool BatteryChargingVisuals_Prefix(ItemBattery __instance)
    {
        // Returning false skips the vanilla method when the visual logic is missing.
        return __instance.batteryVisualLogic != null;
    }
}
