using HarmonyLib;

namespace REPO1v1.Patches;

/// <summary>
/// Lets the shop extraction point work as a revive station in the PvP shop: with nothing to
/// buy but a dead player's head inside, checking out still starts the transaction instead of
/// being cancelled. After a purchase the shop's currency is topped up again.
/// </summary>
[HarmonyPatch(typeof(ExtractionPoint))]
internal static class ExtractionPointPatch
{
    /// <summary>
    /// Only used as revive/continue station: shop + PvP + a shopping list that costs 0
    /// while a dead player's head is in the extraction point.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("OnShopClick")]
    private static bool OnShopClick_Prefix(ExtractionPoint __instance)
    {
        // Normal purchases, and checkouts without a dead head, keep the vanilla behaviour.
        if (!IsReviveOnlyCheckout(__instance))
            return true;

        // Start the transaction even though nothing is being bought
        if (__instance.StateIs(ExtractionPoint.State.Active) && __instance.tubeSlamDownEval >= 1f)
            __instance.StateSet(ExtractionPoint.State.Complete);

        // Skips the vanilla OnShopClick even when the state or tube check fails, so the click then
        // does nothing.
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch("CancelExtraction")]
    private static bool CancelExtraction_Prefix(ExtractionPoint __instance, ref bool __result)
    {
        if (!IsReviveOnlyCheckout(__instance))
            return true;

        // An empty shopping list is no reason to cancel here
        __result = false;
        // Skips the vanilla method; the checkout is reported as not cancelled.
        return false;
    }

    /// <summary>After the bought items are removed, the PvP shop's currency is topped up again.</summary>
    [HarmonyPostfix]
    [HarmonyPatch("DestroyAllPhysObjectsInShoppingList")]
    private static void DestroyAllPhysObjectsInShoppingList_Postfix()
    {
        // Runs after every call; whether anything changes is up to PvpShop.
        PvpShop.TopUpCurrency();
    }

    private static bool IsReviveOnlyCheckout(ExtractionPoint extractionPoint)
    {
        return extractionPoint.isShop &&
               PvpShop.IsActive &&
               SemiFunc.ShopGetTotalCost() == 0 &&
               AnyDeadHeadInExtraction();
    }

    private static bool AnyDeadHeadInExtraction()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            PlayerDeathHead deathHead = player.playerDeathHead;
            if (deathHead != null && deathHead.triggered && deathHead.inExtractionPoint)
                return true;
        }
        return false;
    }
}
