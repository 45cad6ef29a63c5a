/*
 * Adds a small reset-key hint below the energy readout and keeps it in step with the match state.
 * The Start postfix builds the label once and keeps it in the shared static field. The Update
 * postfix only toggles its visibility and refreshes its text, and does nothing until Start has
 * created the label.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
///     Shows "Upgrade Reset [key]" with the configured key under the energy display while a match
///     is running. Built as a child of the energy text.
/// </summary>
[HarmonyPatch(typeof(EnergyUI))]
internal static class ResetHintPatch {
    private static TextMeshProUGUI _hint;

    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    private static void Start_Postfix(EnergyUI __instance) {
        var energy = __instance.GetComponent<TextMeshProUGUI>();
        var child = new GameObject("PvP Upgrade Reset Hint", typeof(RectTransform));
        child.transform.SetParent(__instance.transform, false);

        _hint = child.AddComponent<TextMeshProUGUI>();
        _hint.font = energy.font;
        _hint.fontSize = energy.fontSize * 0.35f;
        _hint.color = new Color(1f, 0.85f, 0.3f);
        _hint.alignment = TextAlignmentOptions.TopLeft;
        _hint.enableWordWrapping = false;
        _hint.raycastTarget = false;

        var rect = (RectTransform)child.transform;
        var energyRect = (RectTransform)__instance.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 0f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(300f, 30f);
        // The label is anchored to the energy text's bottom-left corner with a top-left pivot, so
        // it hangs below that text, moved down by a tenth of the text's height.
        rect.anchoredPosition = new Vector2(0f, -energyRect.rect.height * 0.1f);
    }

    [HarmonyPostfix]
    [HarmonyPatch("Update")]
    private static void Update_Postfix() {
        if (_hint == null) return;

        var inMatch = PvpShop.IsActive;
        // SetActive is only called when the visibility actually changes.
        if (_hint.gameObject.activeSelf != inMatch) _hint.gameObject.SetActive(inMatch);
        if (inMatch) _hint.text = $"Upgrade Reset  [{PluginConfig.ResetUpgradesKey.Value}]";
    }
}
