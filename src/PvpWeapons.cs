using HarmonyLib;
using UnityEngine;

namespace REPO1v1;

/// <summary>
/// Weapon comfort in the PvP shop: straight shots (no random spread), a zoom key
/// while holding a gun or launcher, and an aim sensitivity that drops while zoomed in.
/// </summary>
[HarmonyPatch]
internal static class PvpWeapons
{
    static bool _zooming;

    static SemiFunc.itemType? HeldType(out PhysGrabObject held)
    {
        var grabber = PhysGrabber.instance;
        held = grabber != null && grabber.grabbed ? grabber.grabbedPhysGrabObject : null;
        var attributes = held != null ? held.GetComponent<ItemAttributes>() : null;
        return attributes != null && attributes.item != null ? attributes.item.itemType : null;
    }

    static bool IsGun(SemiFunc.itemType? type) =>
        type == SemiFunc.itemType.gun || type == SemiFunc.itemType.launcher;

    static bool IsWeapon(SemiFunc.itemType? type) =>
        IsGun(type) || type == SemiFunc.itemType.melee;

    internal static void Update()
    {
        // Cleared first, so any early return ends the zoom and the ItemAlt suppression on the same
        // frame.
        _zooming = false;
        if (!PvpShop.IsActive || CameraZoom.Instance == null
            || ChatManager.instance != null && ChatManager.instance.StateIsActive())
            return;

        var type = HeldType(out var held);
        if (held == null || !IsGun(type))
            return;

        // The zoom override is renewed every frame the key is held and lapses once it isn't.
        if (PluginConfig.ZoomKey.Value.IsPressed())
        {
            _zooming = true;
            CameraZoom.Instance.OverrideZoomSet(PluginConfig.ZoomFov.Value, 0.1f, 8f, 8f,
                held.gameObject, 50);
        }
    }

    // aim sensitivity while holding a weapon, lowered further the more the camera
    // is zoomed in
    static float SensitivityScale()
    {
        // Melee weapons get the reduced sensitivity too, though only guns and launchers can zoom.
        if (!PvpShop.IsActive || !IsWeapon(HeldType(out _)))
            return 1f;

        var scale = PluginConfig.AimSensitivity.Value;
        var camera = Camera.main;
        var normalFov = CameraZoom.Instance != null ? CameraZoom.Instance.playerZoomDefault : 0f;
        // For example, normal 70°, zoomed 35°, setting 0.6 gives 0.6 × 35 / 70 = 0.3. The 1°
        // margin ignores tiny field-of-view differences. normalFov > 1 rules out a missing
        // CameraZoom (0).
        if (camera != null && normalFov > 1f && camera.fieldOfView < normalFov - 1f)
            scale *= camera.fieldOfView / normalFov;

        return scale;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.GetMouseX))]
    static void GetMouseX_Postfix(ref float __result) => __result *= SensitivityScale();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.GetMouseY))]
    static void GetMouseY_Postfix(ref float __result) => __result *= SensitivityScale();

    // while zooming, the game's own use of the same key is suppressed
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.KeyHold))]
    static void KeyHold_Postfix(InputKey key, ref bool __result)
    {
        // Suppressed only while this mod's zoom is active.
        if (_zooming && key == InputKey.ItemAlt)
            __result = false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemGun), "Start")]
    static void ItemGun_Start_Postfix(ItemGun __instance)
    {
        // Applied when a gun starts, so only guns that start inside the PvP shop lose their
        // spread.
        if (PvpShop.IsActive && PluginConfig.StraightShots.Value)
            __instance.gunRandomSpread = 0f;
    }
}
