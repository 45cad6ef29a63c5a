using UnityEngine;

namespace REPO1v1;

/// <summary>
/// While playing inside a PvP shop level, keep batteries full and make sure the
/// team has the configured amount of money.
/// </summary>
internal static class PvpShop
{
    internal static bool IsActive => RunManager.instance != null && SemiFunc.RunIsShop();

    internal static void Update()
    {
        // every battery stays full while in the shop
        if (!IsActive || RoundDirector.instance == null)
            return;

        // Set on every frame while active, because the flag lives on the current RoundDirector
        // instance.
        RoundDirector.instance.debugInfiniteBattery = true;
    }

    internal static void TopUpCurrency()
    {
        if (!IsActive || !SemiFunc.IsMasterClientOrSingleplayer())
            return;

        // Only raises money, so a team above the configured amount keeps the surplus. Only the
        // master client or singleplayer writes the stat.
        if (SemiFunc.StatGetRunCurrency() < PluginConfig.ShopCurrency.Value)
            SemiFunc.StatSetRunCurrency(PluginConfig.ShopCurrency.Value);
    }
}
