using HarmonyLib;

namespace REPO1v1.Patches;

/// <summary>
/// While an item upgrade or a health pack is held in the PvP shop, its prompt also shows
/// the interact button that uses it.
/// </summary>
[HarmonyPatch(typeof(ItemAttributes))]
internal static class ItemPromptPatch
{
    [HarmonyPostfix]
    [HarmonyPatch("ShowingInfo")]
    private static void ShowingInfo_Postfix(ItemAttributes __instance)
    {
        if (!PvpShop.IsActive)
            return;
        // Only the player holding the item locally sees the button.
        if (!__instance.physGrabObject.grabbedLocal ||
            (__instance.itemType != SemiFunc.itemType.item_upgrade &&
             __instance.itemType != SemiFunc.itemType.healthPack))
            return;

        ItemToggle itemToggle = __instance.itemToggle;
        if (itemToggle == null || itemToggle.disabled)
            return;

        // Replaces the [interact] tag with the bound input, wrapped in underline and bold tags.
        string buttonText = InputManager.instance.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
        // Rebuilt from the localized name on each call, so the button text isn't appended more
        // than once.
        __instance.promptName = __instance.GetItemNameLocalized() + " <color=#FFFFFF>[" + buttonText + "]</color>";
    }
}
