using HarmonyLib;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
/// During a PvP match, the host puts any player who falls below the level back at the
/// truck's safety spawn, tumbling and without velocity, and briefly resets fall damage.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar))]
internal static class OutOfBoundsPatch
{
    /// <summary>
    /// World height under which a player counts as fallen out.
    /// </summary>
    private const float RecoverBelow = -15f;

    [HarmonyPostfix]
    [HarmonyPatch(nameof(PlayerAvatar.Update))]
    private static void Update_Postfix(PlayerAvatar __instance)
    {
        // Cheapest check first; this runs for every avatar every frame.
        if (__instance.transform.position.y >= RecoverBelow) return;
        // Only the host moves players, so clients don't issue competing teleports.
        if (!PvpShop.IsActive || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main) return;
        if (TruckSafetySpawnPoint.instance == null) return;
        if (__instance.isDisabled) return;
        if (__instance.tumble == null) return;

        Transform target = TruckSafetySpawnPoint.instance.transform;
        // Tumbling first so the teleport moves the physics body rather than the controller.
        __instance.tumble.TumbleSet(true, false);
        __instance.tumble.physGrabObject.Teleport(target.position, target.rotation);
        __instance.tumble.physGrabObject.rb.velocity = Vector3.zero;
        __instance.tumble.physGrabObject.rb.angularVelocity = Vector3.zero;
        // Two-second window so landing at the truck isn't counted as a fall.
        __instance.FallDamageResetSet(2f);
        REPO1v1.Logger.LogInfo($"{__instance.playerName} fell out of the shop and was put back at the truck");
    }
}
