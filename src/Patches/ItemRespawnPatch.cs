using HarmonyLib;
using Photon.Pun;

namespace REPO1v1.Patches;

/// <summary>
/// Shop items respawn in place (see ItemRespawner). Tracked via ItemAttributes.Start, so any
/// source of an item gets the component; a used health pack is consumed and destroyed.
/// </summary>
[HarmonyPatch]
internal static class ItemRespawnPatch
{
    /// <summary>Context: ItemAttributes.Start (fires on every client after the spawn).</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemAttributes), "Start")]
    private static void ItemAttributes_Start_Prefix(ItemAttributes __instance)
    {
        // A prefix, so tracking happens before the vanilla Start on every client, whatever spawned
        // the item.
        ItemRespawner.Track(__instance);
    }

    /// <summary>
    /// Context: ItemHealthPack.UsedRPC – a tracked health pack is consumed and its phys grab object destroyed.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemHealthPack), "UsedRPC")]
    private static void ItemHealthPack_UsedRPC_Postfix(ItemHealthPack __instance)
    {
        ItemRespawner respawner = __instance.GetComponent<ItemRespawner>();
        // Health packs without a respawner keep the vanilla behaviour.
        if (respawner == null)
            return;

        // Consumed first, while the pack's object still exists, then destroyed.
        respawner.Consume();
        __instance.physGrabObject.DestroyPhysGrabObject();
    }
}
