using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
///     The vanilla revive item refuses to do anything in the shop because of SemiFunc.RunIsShop()
///     (ItemReviveItem.Update and ItemReviveItem.UpdatePlayerTarget). While a PvP match is running
///     those calls report that this is not the shop, so the item works in the arena.
/// </summary>
[HarmonyPatch]
internal static class PvpRevivePatch {
    /// <summary>
    /// Resolved once; ReplaceShopCheck compares every call instruction against this method.
    /// </summary>
    private static readonly MethodInfo RunIsShop = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.RunIsShop));

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ItemReviveItem), "Update")]
    private static IEnumerable<CodeInstruction> Update_Transpiler(IEnumerable<CodeInstruction> instructions) {
        return ReplaceShopCheck(instructions);
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ItemReviveItem), "UpdatePlayerTarget")]
    private static IEnumerable<CodeInstruction> UpdatePlayerTarget_Transpiler(
        IEnumerable<CodeInstruction> instructions) {
        return ReplaceShopCheck(instructions);
    }

    private static IEnumerable<CodeInstruction> ReplaceShopCheck(IEnumerable<CodeInstruction> instructions) {
        // Each call to RunIsShop becomes a call to IsShopForRevive. Labels and exception blocks
        // move onto the new instruction so branches that targeted the old call still land on it.
        foreach (var instruction in instructions)
            if (instruction.Calls(RunIsShop))
                yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(PvpRevivePatch), nameof(IsShopForRevive)))
                    .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
            else
                yield return instruction;
    }

    // The patched calls take no arguments, so this works as a drop-in replacement for RunIsShop()
    // and returns false during a match, which lets the item revive.
    private static bool IsShopForRevive() {
        // Outside a match this returns exactly what RunIsShop returns, so the item behaves as it
        // normally does.
        return SemiFunc.RunIsShop() && !PvpShop.IsActive;
    }

    /// <summary>
    ///     During a match only revive items are unequipped; every other item stays in its
    ///     inventory spot.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.ForceUnequip))]
    private static bool ForceUnequip_Prefix(Inventory __instance) {
        // Outside a match the vanilla ForceUnequip runs unchanged.
        if (!PvpShop.IsActive) return true;

        foreach (var spot in __instance.inventorySpots) {
            var equippable = spot != null && spot.IsOccupied() ? spot.CurrentItem : null;
            if (equippable == null || equippable.GetComponent<ItemReviveItem>() == null) continue;

            // Singleplayer passes -1 instead of the grabber's photon view ID.
            var viewId = SemiFunc.IsMultiplayer() ? __instance.physGrabber.photonView.ViewID : -1;
            equippable.GetComponent<ItemEquippable>().ForceUnequip(__instance.playerAvatar.PlayerVisionTarget
                .VisionTransform.position, viewId);
        }

        // Returning false skips the vanilla method, even when no revive item was found.
        return false;
    }

    /// <summary>
    ///     During a match a head's outside level timer is held at zero unless it has fallen below
    ///     the arena, so a head in the shop is not removed.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerDeathHead), nameof(PlayerDeathHead.Update))]
    private static void PlayerDeathHead_Update_Prefix(PlayerDeathHead __instance) {
        // Below y -10 the timer runs normally, so a head that fell out of the arena is still
        // handled by the game.
        if (PvpShop.IsActive && __instance.transform.position.y > -10f) __instance.outsideLevelTimer = 0f;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerDeathHead), nameof(PlayerDeathHead.Trigger))]
    private static void Trigger_Postfix(PlayerDeathHead __instance) {
        // Only the master client or singleplayer schedules the move, so the head is teleported
        // once.
        if (PvpShop.IsActive && SemiFunc.IsMasterClientOrSingleplayer())
            REPO1v1.Instance.StartCoroutine(PlaceHead(__instance));
    }

    /// <summary>
    ///     Waits a moment after the death, then decides: a player with a revive item keeps their
    ///     head where it fell, one without gets it moved onto the checkout circle.
    /// </summary>
    private static IEnumerator PlaceHead(PlayerDeathHead head) {
        // The player is read before the wait because the head may be destroyed during it.
        var player = head.playerAvatar;
        yield return new WaitForSeconds(1.5f);

        // Checked again after the wait: a destroyed head or player, a player no longer disabled,
        // or a finished match all stop here.
        if (head == null || player == null || !player.isDisabled || !PvpShop.IsActive) yield break;

        if (HasReviveItem(player)) {
            REPO1v1.Logger.LogInfo($"{player.playerName} died with a revive item; reviving on the spot");
            yield break;
        }

        // With no shop manager or no extraction point the head stays where it fell.
        var circle = ShopManager.instance != null ? ShopManager.instance.extractionPoint : null;
        if (circle != null) {
            // The head is dropped 0.8 units above the checkout point.
            head.physGrabObject.Teleport(circle.position + Vector3.up * 0.8f, Quaternion.identity);
            REPO1v1.Logger.LogInfo($"{player.playerName} died without a revive item; head moved to the checkout");
        }
    }

    /// <summary>
    ///     A revive item the player last equipped or targeted, or one still equipped with the
    ///     player as its owner.
    /// </summary>
    private static bool HasReviveItem(PlayerAvatar player) {
        // Scans every revive item in the scene on each death. Being its last equipper or its
        // target is enough; otherwise the item counts only if it is equipped and owned by this
        // player.
        return Object.FindObjectsOfType<ItemReviveItem>().Any(revive => {
            if (revive.lastEquipper != player && revive.playerTarget != player) {
                var equippable = revive.GetComponent<ItemEquippable>();
                if (equippable == null || !equippable.isEquipped || equippable.GetOwnerPlayerAvatar() != player)
                    return false;
            }

            return true;
        });
    }
}
