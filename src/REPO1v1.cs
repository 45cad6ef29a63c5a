/*
 * Plugin entry point that binds config, applies Harmony patches and drives the per-frame shop,
 * upgrade-reset and weapon logic.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace REPO1v1;

[BepInPlugin("Zenrera.REPO1v1", "REPO1v1", "1.2.0")]
public class REPO1v1 : BaseUnityPlugin
{
    /// <summary>
    /// Also hosts the item respawn coroutines, so they keep running after the item itself is
    /// destroyed.
    /// </summary>
    internal static REPO1v1 Instance { get; private set; } = null!;
    internal new static BepInEx.Logging.ManualLogSource Logger => Instance._logger;
    private BepInEx.Logging.ManualLogSource _logger => base.Logger;
    internal Harmony? Harmony { get; set; }

    private void Awake()
    {
        Instance = this;

        PluginConfig.Bind(Config);

        // Unparented and flagged HideAndDontSave, so scene loads leave it and its Update running.
        gameObject.transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        Patch();

        Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
    }

    internal void Patch()
    {
        Harmony ??= new Harmony(Info.Metadata.GUID);

        Harmony.PatchAll();
    }

    internal void Unpatch()
    {
        Harmony?.UnpatchSelf();
    }

    private void Update()
    {
        PvpShop.Update();    // infinite batteries
        UpgradeReset.Update(); // reset-upgrades hotkey
        PvpWeapons.Update(); // zoom key while holding a gun
    }
}
