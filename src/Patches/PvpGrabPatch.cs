using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
/// PvP behaviour while a shop is active:
/// - Tumble requests that don't come from the player's own input are refused.
/// - A held shop item is not released by network release messages while its holder is active.
/// - Held shop items are pulled with more force (GrabForce) and catch up with their holder
///   when they fall too far behind (GrabCatchUpDistance).
/// </summary>
[HarmonyPatch]
internal static class PvpGrabPatch
{
    /// <summary>Shop item currently held by a grabber, or null.</summary>
    internal static PhysGrabObject? HeldItem(PhysGrabber grabber)
    {
        // Checks the grabbed flag so a leftover grabbedPhysGrabObject isn't treated as held.
        PhysGrabObject? held = grabber.grabbed ? grabber.grabbedPhysGrabObject : null;
        if (held == null || held.GetComponent<ItemAttributes>() == null)
            return null;
        return held;
    }

    /// <summary>
    /// Tumble requests with isTumbling = true are refused unless they come from the
    /// player's own input.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerTumble), "TumbleRequest")]
    private static bool TumbleRequest_Prefix(bool _isTumbling, bool _playerInput)
    {
        // Only starting a tumble from outside input is refused. Ending a tumble, or tumbling by
        // the player's own input, still passes.
        if (PvpShop.IsActive && _isTumbling && !_playerInput)
            return false;
        return true;
    }

    /// <summary>
    /// A release without a view ID does not take a held shop item away from its holder;
    /// only a disabled holder loses it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhysGrabber), "ReleaseObjectRPC")]
    private static bool ReleaseObjectRPC_Prefix(PhysGrabber __instance, int _releaseObjectViewID)
    {
        // The release is blocked only while the shop is active, the view ID is -1, a shop item is
        // held and the holder has an active avatar. A null avatar still releases.
        return !PvpShop.IsActive ||
               _releaseObjectViewID != -1 ||
               HeldItem(__instance) == null ||
               __instance.playerAvatar == null ||
               __instance.playerAvatar.isDisabled;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhysGrabber), "PhysGrabLogic")]
    private static void PhysGrabLogic_Prefix(PhysGrabber __instance)
    {
        if (PvpShop.IsActive &&
            __instance.isLocal &&
            HeldItem(__instance) != null)
            __instance.overrideAlwaysGrabbableTimer =
                Mathf.Max(__instance.overrideAlwaysGrabbableTimer, 0.2f);
    }

    /// <summary>
    /// Only where the master or singleplayer runs this, and never for kinematic bodies.
    /// </summary>
    private static bool IsHeldShopItem(PhysGrabObject item) =>
        PvpShop.IsActive &&
        SemiFunc.IsMasterClientOrSingleplayer() &&
        item.playerGrabbing.Count > 0 &&
        item.rb != null &&
        !item.rb.isKinematic &&
        item.GetComponent<ItemAttributes>() != null;

    /// <summary>Multiplies the grab force of everyone holding a shop item for this call.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhysGrabObject), "PhysicsGrabbingManipulation")]
    private static void PhysicsGrabbingManipulation_Prefix(
        PhysGrabObject __instance,
        out List<(PhysGrabber Grabber, float ForceMax)>? __state)
    {
        __state = null;
        // A factor of 1 or less leaves forces unchanged; a null state tells the finalizer there is
        // nothing to restore.
        if (!IsHeldShopItem(__instance) || PluginConfig.GrabForce.Value <= 1f)
            return;

        __state = new List<(PhysGrabber Grabber, float ForceMax)>();
        foreach (PhysGrabber grabber in __instance.playerGrabbing)
        {
            if (grabber == null)
                continue;
            // Each original value is stored for restoring, e.g. forceMax 4 with GrabForce 2 is 8
            // during the call and 4 after it.
            __state.Add((grabber, grabber.forceMax));
            grabber.forceMax *= PluginConfig.GrabForce.Value;
        }
    }

    /// <summary>Restores the original grab forces, even if the method threw.</summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(PhysGrabObject), "PhysicsGrabbingManipulation")]
    private static void PhysicsGrabbingManipulation_Finalizer(List<(PhysGrabber Grabber, float ForceMax)>? __state)
    {
        if (__state == null)
            return;

        foreach (var (grabber, forceMax) in __state)
            if (grabber != null)
                grabber.forceMax = forceMax;
    }

    /// <summary>
    /// A shop item held by a single player that lags too far behind the grab point is moved
    /// towards it and given the player's velocity.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PhysGrabObject), "FixedUpdate")]
    private static void PhysGrabObject_FixedUpdate_Postfix(PhysGrabObject __instance)
    {
        // With several holders the item is left alone.
        if (!IsHeldShopItem(__instance) || __instance.playerGrabbing.Count != 1)
            return;

        PhysGrabber grabber = __instance.playerGrabbing[0];
        if (grabber == null || grabber.physGrabPoint == null || grabber.playerAvatar == null)
            return;

        Vector3 playerVelocity = PlayerVelocity(grabber.playerAvatar);
        float catchUpDistance = PluginConfig.GrabCatchUpDistance.Value;
        // Distance from where the holder pulls to where the item is actually grabbed.
        Vector3 gap = grabber.physGrabPointPullerPosition - grabber.physGrabPoint.position;
        if (gap.magnitude > catchUpDistance)
        {
            // Moves the item until the gap is half the catch-up distance, e.g. distance 1 and gap
            // 3 moves it 2.5, leaving 0.5.
            __instance.rb.position += gap - gap.normalized * (catchUpDistance * 0.5f);
            // Capped at 20 so a bad velocity sample can't fling the item.
            __instance.rb.velocity = Vector3.ClampMagnitude(playerVelocity, 20f);
        }
    }

    /// <summary>Player velocity from the positions of two physics steps; implausible values count as zero.</summary>
    private static Vector3 PlayerVelocity(PlayerAvatar player)
    {
        Vector3 position = player.transform.position;
        Vector3 velocity = Vector3.zero;

        // The first call for a player, or a repeat within the same physics step, gives zero.
        if (LastPositions.TryGetValue(player, out var last) && Time.fixedTime > last.Time)
        {
            velocity = (position - last.Position) / (Time.fixedTime - last.Time);
            // Speeds above 30, such as after a teleport, are treated as zero.
            if (velocity.magnitude > 30f)
                velocity = Vector3.zero;
        }

        // Stored only when time has moved on, so a second call in the same step keeps the older
        // sample.
        if (!LastPositions.TryGetValue(player, out last) || Time.fixedTime > last.Time)
            LastPositions[player] = (position, Time.fixedTime);

        return velocity;
    }

    private static readonly Dictionary<PlayerAvatar, (Vector3 Position, float Time)> LastPositions = new();
}
