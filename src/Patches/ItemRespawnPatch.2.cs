using HarmonyLib;

namespace REPO1v1.Patches;

/// <summary>Tracks items for respawning and consumes used health packs.</summary>
[HarmonyPatch]
internal static class ItemRespawnPatch
{
    /// <summary>Tracks every item as soon as it starts.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.Start))]
    private static void ItemAttributes_Start_Prefix(ItemAttributes __instance)
    {
        // Prefix so the item is tracked before its own Start runs.
        ItemRespawner.Track(__instance);
    }

    /// <summary>A used health pack is consumed by its respawner and then destroyed.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemHealthPack), nameof(ItemHealthPack.UsedRPC))]
    private static void ItemHealthPack_UsedRPC_Postfix(ItemHealthPack __instance)
    {
        ItemRespawner? respawner = __instance.GetComponent<ItemRespawner>();
        // Packs without a respawner keep vanilla behaviour.
        if (respawner == null) return;

        // Consumed before destroying, while the component is still alive.
        respawner.Consume();

        __instance.physGrabObject.DestroyPhysGrabObject();
    }
}
