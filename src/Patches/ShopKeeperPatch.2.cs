using HarmonyLib;

namespace REPO1v1.Patches
{
    // With the shopkeeper disabled, only its idle and point-at-extract states are entered.
    [HarmonyPatch(typeof(ShopKeeper))]
    internal static class ShopKeeperPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("UpdateState")]
        private static bool UpdateState_Prefix(ShopKeeper.State _state)
        {
            // When the option is off, every state change goes through.
            if (!PluginConfig.DisableShopKeeper.Value) return true;

            // False skips UpdateState for every other state, so the shopkeeper stays in whatever
            // state it held.
            return _state == ShopKeeper.State.Idle || _state == ShopKeeper.State.PointAtExtract;
        }
    }
}
