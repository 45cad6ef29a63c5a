using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
/// Puts a player back at the truck's safety spawn point when they fall below the map during
/// the PvP shop phase. Checked in every avatar's Update on the master client (or in
/// singleplayer); the player is tumbled, teleported and their fall damage reset.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar))]
internal static class OutOfBoundsPatch
{
    /// <summary>Height below which a player counts as fallen out of the map.</summary>
    private const float RecoverBelow = -15f;

    [HarmonyPostfix]
    [HarmonyPatch("Update")]
    private static void Update_Postfix(PlayerAvatar __instance)
    {
        // The height check comes first because this runs every frame for every avatar.
        if (__instance.transform.position.y >= RecoverBelow)
            return;
        // Only the master or singleplayer moves the player; other clients see the result.
        if (!PvpShop.IsActive || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        if (GameDirector.instance == null ||
            GameDirector.instance.currentState != GameDirector.gameState.Main)
            return;
        if (TruckSafetySpawnPoint.instance == null)
            return;
        if (__instance.isDisabled || __instance.tumble == null)
            return;

        Transform spawn = TruckSafetySpawnPoint.instance.transform;
        // The teleport acts on the tumble's phys grab object, so the player is put into tumble
        // first.
        __instance.tumble.TumbleSet(true, false);
        __instance.tumble.physGrabObject.Teleport(spawn.position, spawn.rotation);
        // Both velocities are cleared so the fall speed isn't carried over to the spawn point.
        __instance.tumble.physGrabObject.rb.velocity = Vector3.zero;
        __instance.tumble.physGrabObject.rb.angularVelocity = Vector3.zero;
        // Resets fall damage so landing at the spawn point doesn't count as a fall.
        __instance.FallDamageResetSet(2f);
        REPO1v1.Logger.LogInfo($"{__instance.playerName} fell out of the shop and was put back at the truck");
    }
}
