using HarmonyLib;

namespace REPO1v1.Patches;

/// <summary>
/// While an upgrade or health pack with a usable toggle is held during a PvP match, the
/// interact key is appended to its prompt.
/// </summary>
[HarmonyPatch(typeof(ItemAttributes))]
internal static class ItemPromptPatch
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(ItemAttributes.ShowingInfo))]
    private static void ShowingInfo_Postfix(ItemAttributes __instance)
    {
        // Only the local holder sees the change.
        if (!PvpShop.IsActive || !__instance.physGrabObject.grabbedLocal) return;
        if (__instance.itemType != SemiFunc.itemType.item_upgrade && __instance.itemType != SemiFunc.itemType.healthPack)
            return;

        ItemToggle? itemToggle = __instance.itemToggle;
        // A disabled toggle can't be used, so no key is advertised.
        if (itemToggle == null || itemToggle.disabled) return;

        string interactKey = InputManager.instance.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
        // Rebuilt from the localized name each call, so the key is never appended twice.
        __instance.promptName = __instance.GetItemNameLocalized() + " <color=#FFFFFF>[" + interactKey + "]</color>";
    }
}
