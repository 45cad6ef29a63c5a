using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;

namespace REPO1v1;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
public class REPO1v1 : BaseUnityPlugin
{
    /// <summary>
    /// Set first thing in Awake. Logger reads through Instance, so any use before Awake fails.
    /// </summary>
    internal static REPO1v1 Instance { get; private set; } = null!;
    internal new static ManualLogSource Logger => Instance._logger;
    private ManualLogSource _logger => base.Logger;
    internal Harmony? Harmony { get; set; }

    private void Awake()
    {
        Instance = this;
        PluginConfig.Bind(Config);

        // Moved to the root and flagged HideAndDontSave so the plugin object, and the coroutines
        // ItemRespawner starts on it, outlive scene loads.
        gameObject.transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        Patch();

        Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
    }

    internal void Patch()
    {
        // Reuses one Harmony instance, so Patch after Unpatch keeps the same id.
        Harmony ??= new Harmony(Info.Metadata.GUID);
        Harmony.PatchAll();
    }

    internal void Unpatch()
    {
        Harmony?.UnpatchSelf();
    }

    private void Update()
    {
        // Called every frame. Each handler checks its own conditions.
        PvpShop.Update();
        UpgradeReset.Update();
    }
}
