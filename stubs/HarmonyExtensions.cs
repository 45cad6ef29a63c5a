// Stand-in for the one member the plugin calls that the mod loader's Harmony build has and
// Lib.Harmony lacks: UnpatchSelf, which removes the patches made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
