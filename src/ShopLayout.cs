using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace REPO1v1;

/// <summary>
/// Fills the purchase room with items. First the planned shelf racks (see ArmoryRacks) are
/// spawned; whatever they couldn't take goes into the map's own item volumes (regular ones
/// first, then the secret ones). Afterwards all item volumes are removed from the shop.
/// </summary>
internal static class ShopLayout
{
    internal static void Populate()
    {
        ArmoryRacks.EnsurePlanned();
        foreach (ArmoryRacks.Placement placed in ArmoryRacks.Placements)
            SpawnItem(placed.Item, placed.Position, placed.Rotation);

        ShopManager shop = ShopManager.instance;
        // The copy is reversed, and SpawnShopItem takes items off this copy, never off
        // ArmoryRacks.UnplacedItems. The count below reflects only what the volumes accepted.
        List<Item> leftover = Enumerable.Reverse(ArmoryRacks.UnplacedItems).ToList();
        int placedOnVolumes = 0;

        foreach (ItemVolume itemVolume in shop.itemVolumes.Concat(
                     shop.secretItemVolumes.Values.SelectMany(list => list)))
        {
            if (leftover.Count == 0)
                break;
            // Volumes may already be destroyed Unity objects; those are skipped, not counted.
            if (itemVolume == null)
                continue;

            // Takes items off the leftover list and counts the ones it placed
            PunManager.instance.SpawnShopItem(itemVolume, leftover, ref placedOnVolumes, false);
        }

        if (placedOnVolumes > 0 || leftover.Count > 0)
            REPO1v1.Logger.LogInfo(
                $"{placedOnVolumes} item(s) put on the shop's own shelves, {leftover.Count} left out: " +
                string.Join(", ", leftover.Select(i => i.itemName)));

        // Remove all item volumes of the map
        foreach (ItemVolume itemVolume in shop.itemVolumes)
            if (itemVolume != null)
                Object.Destroy(itemVolume.gameObject);
        // Cleared after destroying so the shop keeps no references to destroyed volumes.
        shop.itemVolumes.Clear();

        foreach (List<ItemVolume> volumeList in shop.secretItemVolumes.Values)
        {
            foreach (ItemVolume itemVolume in volumeList)
                if (itemVolume != null)
                    Object.Destroy(itemVolume.gameObject);
            // Only the lists are emptied; the dictionary keeps its keys with empty lists.
            volumeList.Clear();
        }
    }

    /// <summary>
    /// Places one item unconditionally. The callers decide which items get spawned.
    /// </summary>
    internal static void SpawnItem(Item item, Vector3 position, Quaternion rotation)
    {
        // In multiplayer the item is spawned as a room object so it exists once for everyone
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, position, rotation);
        else
            Object.Instantiate(item.prefab.Prefab, position, rotation);
    }
}
