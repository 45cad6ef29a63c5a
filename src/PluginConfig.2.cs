using BepInEx.Configuration;
using UnityEngine;

namespace REPO1v1;

/// <summary>
/// Bound once in Awake. Callers read .Value at use time, so an edited value applies on its next
/// read.
/// </summary>
internal static class PluginConfig
{
    internal static ConfigEntry<int> ShopCurrency { get; private set; }
    internal static ConfigEntry<float> ItemRespawnDelay { get; private set; }
    internal static ConfigEntry<bool> DisableShopKeeper { get; private set; }
    internal static ConfigEntry<string> ExcludedItems { get; private set; }
    internal static ConfigEntry<KeyboardShortcut> ResetUpgradesKey { get; private set; }
    internal static ConfigEntry<int> ExtraRooms { get; private set; }
    internal static ConfigEntry<bool> VerifiedShopsOnly { get; private set; }

    internal static void Bind(ConfigFile config)
    {
        // In $K: 9_999 means 9,999K. TopUpCurrency only raises money to this value and never
        // lowers money that is already higher.
        ShopCurrency = config.Bind("Shop", "Currency", 9_999,
            "Money (in $K) given to the team in every PvP shop, so nothing is ever too expensive.");
        // Read again for every respawn, as the wait before the item comes back.
        ItemRespawnDelay = config.Bind("Shop", "ItemRespawnSeconds", 0.5f,
            "Seconds before a used or destroyed shop item reappears in its spot.");
        DisableShopKeeper = config.Bind("Shop", "DisableShopKeeper", true,
            "Keep the shop keeper asleep so he does not punish players for fighting.");
        ExcludedItems = config.Bind("Shop", "ExcludedItems",
            "drone, Roll Staff, Void Staff, Zero Gravity Staff, Phase Bridge, Semibot Walkies, Leaf Blower, POCKET C.A.R.T., C.A.R.T., Valuable Tracker, Hauler, Scout",
            "Items not stocked in the PvP shop, comma separated: exact item names, or item types " +
            "(drone, orb, cart, vehicle, ...).");

        ResetUpgradesKey = config.Bind("Upgrades", "ResetKey", new KeyboardShortcut(KeyCode.F9),
            "Key that removes all of your own upgrades while in the PvP shop.");

        // 0 adds no rooms. The limit from free space is applied where rooms are placed, not here.
        ExtraRooms = config.Bind("Stage", "ArenaRoomCount", 3,
            "Extra rooms added right next to the shop in every PvP shop, each from a different random map " +
            "(Arctic, Manor, Museum, Wizard). Limited by free space around the shop. 0 = shop only.");
        VerifiedShopsOnly = config.Bind("Stage", "VerifiedShopsOnly", true,
            "Only use shop layouts (start room variants) verified to fit every extra room and item. " +
            "Off = any shop layout.");
    }
}
