using HarmonyLib;

namespace REPO1v1.Patches;

[HarmonyPatch(typeof(ExtractionPoint))]
internal static class ExtractionPointPatch
{
    /// <summary>
    /// When nothing is bought and only dead heads are in the shop extraction, the vanilla
    /// click is skipped; once the tube is down, the point goes back to idle.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ExtractionPoint.OnShopClick))]
    private static bool OnShopClick_Prefix(ExtractionPoint __instance)
    {
        // Outside the revive-only case the vanilla click runs unchanged.
        if (!IsReviveOnlyCheckout(__instance)) return true;

        // Only once the tube has fully slammed down (eval 1) is the point reset, so the animation
        // isn't cut short.
        if (__instance.StateIs(ExtractionPoint.State.Active) && __instance.tubeSlamDownEval >= 1f)
            __instance.StateSet(ExtractionPoint.State.Idle); // keep the truck open
        return false;
    }

    /// <summary>Skips the vanilla cancel during a revive-only checkout.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ExtractionPoint.CancelExtraction))]
    private static bool CancelExtraction_Prefix(ExtractionPoint __instance, ref bool __result)
    {
        if (!IsReviveOnlyCheckout(__instance)) return true;

        // Reports that nothing was cancelled.
        __result = false;
        return false;
    }

    /// <summary>Tops the currency back up after the shopping list is destroyed.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(ExtractionPoint.DestroyAllPhysObjectsInShoppingList))]
    private static void DestroyAllPhysObjectsInShoppingList_Postfix()
    {
        // Runs after every shopping list clear, so each purchase leaves the money refilled for the
        // next round.
        PvpShop.TopUpCurrency();
    }

    /// <summary>The revive-only checkout: PvP, nothing bought, at least one head inside.</summary>
    private static bool IsReviveOnlyCheckout(ExtractionPoint extractionPoint)
    {
        // Requires a zero total cost, so any real purchase still goes through the vanilla
        // checkout.
        return extractionPoint.isShop
            && PvpShop.IsActive
            && SemiFunc.ShopGetTotalCost() == 0
            && AnyDeadHeadInExtraction();
    }

    private static bool AnyDeadHeadInExtraction()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            PlayerDeathHead deathHead = player.playerDeathHead;
            if (deathHead != null && deathHead.triggered && deathHead.inExtractionPoint) return true;
        }
        return false;
    }
}
