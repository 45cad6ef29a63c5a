using HarmonyLib;

namespace REPO1v1.Patches;

/// <summary>
///     With the option enabled, the shopkeeper only changes into the PlayerClose and PlayerClosest
///     states; every other state change is blocked.
/// </summary>
[HarmonyPatch(typeof(ShopKeeper))]
internal static class ShopKeeperPatch {
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ShopKeeper.UpdateState))]
    private static bool UpdateState_Prefix(ShopKeeper.State _state) {
        // With the option off the shopkeeper behaves as usual.
        if (!PluginConfig.DisableShopKeeper.Value) return true;
        // Returning false skips UpdateState, so the shopkeeper keeps its current state.
        return _state == ShopKeeper.State.PlayerClose || _state == ShopKeeper.State.PlayerClosest;
    }
}
