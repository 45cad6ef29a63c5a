using HarmonyLib;
using UnityEngine;

namespace REPO1v1;

/// <summary>
/// Makes the shop usable for player vs player before a round: items never run
/// out, money is always available and upgrades can be reset.
/// </summary>
internal static class PvpShop
{
    /// <summary>
    /// The gate for every shop feature: a run manager exists and the current level is the shop.
    /// </summary>
    internal static bool IsActive =>
        RunManager.instance != null && SemiFunc.RunIsShop();

    internal static void Update()
    {
        // RoundDirector can be missing even while IsActive is true.
        if (!IsActive || RoundDirector.instance == null) return;

        // Keep the battery from draining while in the shop.
        RoundDirector.instance.debugInfiniteBattery = true;
    }

    /// <summary>
    /// Keeps the team's money at least at the configured amount while in the shop.
    /// </summary>
    internal static void TopUpCurrency()
    {
        // Only the master client or singleplayer writes the run currency.
        if (!IsActive || !SemiFunc.IsMasterClientOrSingleplayer()) return;

        // Example: 300 becomes 9,999, while 12,000 is kept as it is.
        if (SemiFunc.StatGetRunCurrency() < PluginConfig.ShopCurrency.Value)
            SemiFunc.StatSetRunCurrency(PluginConfig.ShopCurrency.Value);
    }
}
