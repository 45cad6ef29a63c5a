using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPO1v1.Patches;

/// <summary>Shows the upgrade reset key under the energy readout during a PvP match.</summary>
[HarmonyPatch(typeof(EnergyUI))]
internal static class ResetHintPatch
{
    /// <summary>
    /// One hint for the single energy readout; replaced whenever a new EnergyUI starts.
    /// </summary>
    private static TextMeshProUGUI? _hint;

    [HarmonyPostfix]
    [HarmonyPatch(nameof(EnergyUI.Start))]
    private static void Start_Postfix(EnergyUI __instance)
    {
        TextMeshProUGUI energy = __instance.GetComponent<TextMeshProUGUI>();

        GameObject hintObject = new("PvP Upgrade Reset Hint", typeof(RectTransform));
        hintObject.transform.SetParent(__instance.transform, false);
        _hint = hintObject.AddComponent<TextMeshProUGUI>();
        _hint.font = energy.font;
        // About a third of the energy text size.
        _hint.fontSize = energy.fontSize * 0.35f;
        _hint.color = new Color(1f, 0.85f, 0.3f);
        _hint.alignment = TextAlignmentOptions.TopLeft;
        _hint.enableWordWrapping = false;
        _hint.raycastTarget = false;

        // Beneath the energy text's own line, near its left edge.
        RectTransform rect = (RectTransform)hintObject.transform;
        RectTransform energyRect = (RectTransform)__instance.transform;
        // Anchored and pivoted so the box hangs down from the energy rect's bottom-left corner.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 0f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(300f, 30f);
        // Offset by a tenth of the energy rect's height, e.g. 50 high gives 5 units lower.
        rect.anchoredPosition = new Vector2(0f, -energyRect.rect.height * 0.1f);
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(EnergyUI.Update))]
    private static void Update_Postfix()
    {
        if (_hint == null) return;

        bool active = PvpShop.IsActive;
        // Only toggles on change to avoid a SetActive every frame.
        if (_hint.gameObject.activeSelf != active) _hint.gameObject.SetActive(active);
        if (active)
            _hint.text = $"Upgrade Reset  [{PluginConfig.ResetUpgradesKey.Value}]";
    }
}
