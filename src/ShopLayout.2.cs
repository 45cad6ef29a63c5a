using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPO1v1;

/// <summary>
/// Spawns the shop stock: the weapon rack placements first, then the remaining
/// items on the shop's item volumes and secret item volumes, which are removed
/// afterwards.
/// </summary>
internal static class ShopLayout
{
    internal static void Populate()
    {
        // Must run before Placements and UnplacedItems are read.
        ArmoryRacks.EnsurePlanned();
        foreach (var placement in ArmoryRacks.Placements)
            SpawnItem(placement.Item, placement.Position, placement.Rotation);

        var shopManager = ShopManager.instance;
        // SpawnShopItem consumes from this list and the loop stops when it is empty, so afterwards
        // it holds exactly the items left out.
        var remaining = ArmoryRacks.UnplacedItems.Reverse().ToList();
        var spawned = 0;

        foreach (var volume in shopManager.itemVolumes
                     .Concat(shopManager.secretItemVolumes.Values.SelectMany(list => list))
                     .Where(volume => volume != null
                                      && ArmoryRacks.IsInShopArea(volume.transform.position)))
        {
            if (remaining.Count == 0) break;
            if (volume != null)
                PunManager.instance.SpawnShopItem(volume, remaining, ref spawned, false);
        }

        if (spawned > 0 || remaining.Count > 0)
            REPO1v1.Logger.LogInfo(
                $"{spawned} item(s) put on the shop's own shelves, {remaining.Count} left out: {string.Join(", ", remaining.Select(item => item.itemName))}");

        // Volumes are removed only after all spawning, because SpawnShopItem places items on them.
        foreach (var volume in shopManager.itemVolumes)
            if (volume != null) Object.Destroy(volume.gameObject);
        shopManager.itemVolumes.Clear();

        foreach (var list in shopManager.secretItemVolumes.Values)
        {
            foreach (var volume in list)
                if (volume != null) Object.Destroy(volume.gameObject);
            list.Clear();
        }
    }

    /// <summary>
    /// In multiplayer the item is a room object every client sees. PUN allows InstantiateRoomObject
    /// only on the master client.
    /// </summary>
    internal static void SpawnItem(Item item, Vector3 position, Quaternion rotation)
    {
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, position, rotation);
        else
            Object.Instantiate(item.prefab.Prefab, position, rotation);
    }
}
