/*
 * Declares the plugin's settings and binds them to the BepInEx config file, where other classes
 * read their current values. The properties stay null until Bind runs, so the plugin binds them in
 * Awake before applying its Harmony patches. Ranged entries use AcceptableValueRange, which
 * BepInEx clamps values to.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace REPO1v1;

/// <summary>Config options for the PvP shop.</summary>
internal static class PluginConfig
{
    internal static ConfigEntry<int> ShopCurrency { get; private set; }
    internal static ConfigEntry<float> ItemRespawnDelay { get; private set; }
    internal static ConfigEntry<bool> DisableShopKeeper { get; private set; }
    internal static ConfigEntry<string> ExcludedItems { get; private set; }
    internal static ConfigEntry<KeyboardShortcut> ResetUpgradesKey { get; private set; }
    internal static ConfigEntry<int> ExtraRooms { get; private set; }
    internal static ConfigEntry<float> AimSensitivity { get; private set; }
    internal static ConfigEntry<KeyboardShortcut> ZoomKey { get; private set; }
    internal static ConfigEntry<float> ZoomFov { get; private set; }
    internal static ConfigEntry<bool> StraightShots { get; private set; }
    internal static ConfigEntry<float> GrabForce { get; private set; }
    internal static ConfigEntry<float> GrabCatchUpDistance { get; private set; }
    internal static ConfigEntry<bool> VerifiedShopsOnly { get; private set; }

    internal static void Bind(ConfigFile config)
    {
        // The shop top-up only raises run currency that is below this amount and never lowers it.
        ShopCurrency = config.Bind("Shop", "Currency", 9999,
            "Money (in $K) given to the team in every PvP shop, so nothing is ever too expensive.");
        // Each respawn also waits the extra delay for a slot that keeps losing items, 2 s per loss
        // up to 20 s; for example, the second quick loss gives 0.5 + 4 = 4.5 s.
        ItemRespawnDelay = config.Bind("Shop", "ItemRespawnSeconds", 0.5f,
            "Seconds before a used or destroyed shop item reappears in its spot.");
        DisableShopKeeper = config.Bind("Shop", "DisableShopKeeper", true,
            "Keep the shop keeper asleep so he does not punish players for fighting.");
        // The check below is an exact string comparison, so a list the user edited is kept, and
        // only the old default list, which lacks the newer cart and tracker entries, is replaced.
        ExcludedItems = config.Bind("Shop", "ExcludedItems",
            "drone, Roll Staff, Void Staff, Zero Gravity Staff, Phase Bridge, Semibot Walkies, Leaf Blower, "
            + "POCKET C.A.R.T., C.A.R.T., B.I.G. C.A.R.T., ORB CART, Valuable Tracker, Extraction Tracker, Hauler, Scout",
            "Items not stocked in the PvP shop, comma separated:"
            + " exact item names, or item types (drone, orb, cart, vehicle, ...).");
        // upgrade older installs whose config still carries the previous default list
        if (ExcludedItems.Value == "drone, Roll Staff, Void Staff, Zero Gravity Staff, Phase Bridge, "
                + "Semibot Walkies, Leaf Blower, POCKET C.A.R.T., C.A.R.T., Valuable Tracker, Hauler, Scout")
            ExcludedItems.Value = (string)ExcludedItems.DefaultValue;
        ResetUpgradesKey = config.Bind("Upgrades", "ResetKey", new KeyboardShortcut(KeyCode.F9),
            "Key that removes all of your own upgrades while in the PvP shop.");
        // While a weapon is held, mouse input is multiplied by this value and, when zoomed, also
        // by the current field of view over the normal one; for example, 0.6 at FOV 35 against 70
        // gives 0.3.
        AimSensitivity = config.Bind("Weapons", "AimSensitivity", 0.6f,
            new ConfigDescription(
                "Aim sensitivity while holding a weapon,"
                + " relative to your normal sensitivity. While zoomed in (Weapons.ZoomKey"
                + " or a scope) it is lowered further in proportion to the zoom.",
                new AcceptableValueRange<float>(0.1f, 2f)));
        ZoomKey = config.Bind("Weapons", "ZoomKey", new KeyboardShortcut(KeyCode.Mouse1),
            "Hold to zoom in (aim down sights) while holding a gun or launcher."
            + " Default: right mouse button.");
        // Passed as the target field of view to the camera zoom override each frame while the zoom
        // key is held with a gun or launcher.
        ZoomFov = config.Bind("Weapons", "ZoomFov", 35f,
            new ConfigDescription(
                "Field of view while zoomed in (smaller = more zoom).",
                new AcceptableValueRange<float>(10f, 70f)));
        // The spread is zeroed once when a gun starts, so a change only reaches guns created
        // afterwards.
        StraightShots = config.Bind("Weapons", "StraightShots", true,
            "Guns shoot exactly where they point (no random spread).");
        GrabForce = config.Bind("Weapons", "GrabForce", 4f,
            new ConfigDescription(
                "How much harder held shop items (weapons...) are pulled to"
                + " your hands than vanilla, so they keep up when you sprint and turn. 1 = vanilla.",
                new AcceptableValueRange<float>(1f, 6f)));
        GrabCatchUpDistance = config.Bind("Weapons", "GrabCatchUpDistance", 0.2f,
            new ConfigDescription(
                "A held shop item lagging further behind your hands than this"
                + " (metres) is put back into them.",
                new AcceptableValueRange<float>(0.1f, 2f)));
        ExtraRooms = config.Bind("Stage", "ArenaRoomCount", 3,
            "Extra rooms added right next to the shop in every PvP shop,"
            + " each from a different random map (Arctic, Manor, Museum, Wizard)."
            + " Limited by free space around the shop. 0 = shop only.");
        VerifiedShopsOnly = config.Bind("Stage", "VerifiedShopsOnly", true,
            "Only use shop layouts (start room variants) verified to fit every extra room and item."
            + " Off = any shop layout.");
    }
}
