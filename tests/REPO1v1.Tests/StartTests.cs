/*
 * Checks the plugin's start-up on the test host: the Harmony patches it owns, where its object
 * lives, the settings file it writes, and how settings already in a file are read back. Every test
 * reads shared state from Host and the static PluginConfig entries. The last test rebinds
 * PluginConfig to a temporary file, so it must rebind to the plugin's own config afterwards or
 * later tests would read the wrong settings.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace REPO1v1.Tests;

public class StartTests : GameTest
{
    [Fact]
    public void Loading_the_plugin_patches_the_game_and_keeps_the_plugin_object()
    {
        // Only methods whose patch info lists the plugin's Harmony ID as an owner are counted, so
        // patches added by other loaded code don't change the total.
        var patched = Harmony.GetAllPatchedMethods()
            .Where(method => Harmony.GetPatchInfo(method).Owners.Contains("Zenrera.REPO1v1")).ToList();

        Assert.Equal(42, patched.Count);
        Assert.Null(REPO1v1.Instance.transform.parent);
        Assert.Equal(HideFlags.HideAndDontSave, REPO1v1.Instance.gameObject.hideFlags);
        Assert.StartsWith("[Info   :   REPO1v1] Zenrera.REPO1v1 v1.2.0 has loaded!", Host.Log);
    }

    [Fact]
    public void The_settings_file_holds_the_thirteen_entries_in_four_sections()
    {
        string[] lines = File.ReadAllLines(Host.ConfigFile);

        // Section headers are compared in the order they appear in the file.
        Assert.Equal(new[] { "[Shop]", "[Stage]", "[Upgrades]", "[Weapons]" }, lines.Where(line => line.StartsWith("[")));
        // Description and default-value lines start with '#', so only real setting lines count
        // toward the 13.
        Assert.Equal(13, lines.Count(line => line.Contains(" = ") && !line.StartsWith("#")));
        Assert.Contains("ResetKey = F9", lines);
        Assert.Contains("Currency = 9999", lines);
    }

    [Theory]
    [InlineData("drone, Roll Staff, Void Staff, Zero Gravity Staff, Phase Bridge, Semibot Walkies, Leaf Blower, "
                + "POCKET C.A.R.T., C.A.R.T., Valuable Tracker, Hauler, Scout", true)]
    [InlineData("drone, Grenade", false)]
    public void Settings_in_the_file_are_read_back_the_old_excluded_list_moving_to_the_new_default(string excluded, bool moved)
    {
        // A random name in the temp folder keeps this test away from the plugin's real settings
        // file.
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".cfg");
        File.WriteAllLines(path, new[]
        {
            "[Shop]", $"ExcludedItems = {excluded}", "Currency = 500",
            "[Upgrades]", "ResetKey = LeftControl + F7",
            "[Weapons]", "AimSensitivity = 5", "ZoomFov = 3", "GrabForce = 2.5", "ZoomKey = Mouse2"
        });
        try
        {
            PluginConfig.Bind(new ConfigFile(path, true));

            // The first row is a list that should be replaced by the new default. "drone, Grenade"
            // is a list of the user's own and must come back unchanged.
            Assert.Equal(moved ? (string)PluginConfig.ExcludedItems.DefaultValue : excluded, PluginConfig.ExcludedItems.Value);
            Assert.Equal(500, PluginConfig.ShopCurrency.Value);
            // The file holds 5 and 3 but the test expects 2 and 10, so out-of-range values are
            // expected to come back as a bound of their entry.
            Assert.Equal(2f, PluginConfig.AimSensitivity.Value);
            Assert.Equal(10f, PluginConfig.ZoomFov.Value);
            Assert.Equal(2.5f, PluginConfig.GrabForce.Value);
            Assert.Equal(KeyCode.F7, PluginConfig.ResetUpgradesKey.Value.MainKey);
            Assert.Equal(new[] { KeyCode.LeftControl }, PluginConfig.ResetUpgradesKey.Value.Modifiers);
            Assert.Equal(KeyCode.Mouse2, PluginConfig.ZoomKey.Value.MainKey);
            // The moved value must also be written to the file, not just held in memory.
            Assert.Contains($"ExcludedItems = {PluginConfig.ExcludedItems.Value}", File.ReadAllLines(path));
        }
        finally
        {
            // Running in finally restores the static entries even when an assertion failed; the
            // temp file is deleted only after that.
            PluginConfig.Bind(REPO1v1.Instance.Config);
            File.Delete(path);
        }
    }
}
