using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace REPO1v1;

/// <summary>
/// Puts used or destroyed shop items back on their spot after a short delay.
/// Only the master client manages this, only in the shop, and only ever
/// instantiates room objects (networked prefabs) so everyone can see them.
/// </summary>
internal class ItemRespawner : MonoBehaviour
{
    /// <summary>Grabbed items only respawn if set back down within this distance of the spot.</summary>
    private const float TakenDistance = 2f; // [m]

    /// <summary>Destroys within this long of spawning on the same spot count as it being unreachable.</summary>
    private const float BadSpawnSeconds = 5f;

    /// <summary>How often a bad spawn spot is retried before giving up on it.</summary>
    private const int BadSpawnRetries = 2;

    /// <summary>
    /// Spots a tracked item got destroyed on right after spawning, so the item was
    /// not reachable from where it spawned. A spot this observes stops respawning
    /// after a few tries instead of depleting the shop forever. Cleared for every
    /// shop, so it can at worst cause one pointless respawn attempt in a new shop.
    /// </summary>
    private static readonly Dictionary<Vector3, int> BadSpawns = new Dictionary<Vector3, int>();

    /// <summary>
    /// The level BadSpawns was last filled for. Meeting a different LevelGenerator empties the
    /// dictionary, so counts never carry over into a new shop.
    /// </summary>
    private static LevelGenerator _badSpawnsLevel;

    private Item _item;
    private Vector3 _spawnPosition;
    private Quaternion _spawnRotation;
    private LevelGenerator _level;
    private bool _consumed;
    private bool _grabbed;
    private float _spawnTime;
    private PhysGrabObject _physGrabObject;

    /// <summary>
    /// Records the pose and time at the moment of tracking. The respawn reuses exactly this pose.
    /// Items with no Item asset are never tracked.
    /// </summary>
    internal static void Track(ItemAttributes itemAttributes)
    {
        if (!PvpShop.IsActive || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (itemAttributes.item == null) return;

        var tracker = itemAttributes.gameObject.AddComponent<ItemRespawner>();
        tracker._item = itemAttributes.item;
        tracker._physGrabObject = itemAttributes.GetComponent<PhysGrabObject>();
        tracker._spawnPosition = itemAttributes.transform.position;
        tracker._spawnRotation = itemAttributes.transform.rotation;
        tracker._level = LevelGenerator.Instance;
        tracker._spawnTime = Time.time;
    }

    /// <summary>
    /// Runs at most once per tracker, whether the item was carried off or destroyed.
    /// </summary>
    internal void Consume()
    {
        if (_consumed) return;
        _consumed = true;
        // Runs on the plugin object with plain arguments, not fields. This tracker may be in
        // OnDestroy, and a coroutine on a destroyed behaviour would stop.
        REPO1v1.Instance.StartCoroutine(RespawnAfterDelay(_item, _spawnPosition, _spawnRotation, _level));
    }

    private void Update()
    {
        if (_consumed) return;
        if (_physGrabObject != null && _physGrabObject.playerGrabbing.Count > 0)
            _grabbed = true;

        // Grabbed and set back down on the spot: the player decides what happens
        // to the item (evaluate, trade, keep). Carried far away: it is taken.
        if (_grabbed && Vector3.Distance(transform.position, _spawnPosition) > TakenDistance)
            Consume();
    }

    private void OnDestroy()
    {
        // Destroyed before anyone could grab it, right as the shop loaded: the item
        // cannot be reached from where it spawned.
        if (!_consumed && !_grabbed && Time.time - _spawnTime < BadSpawnSeconds
            && LevelGenerator.Instance == _level)
        {
            // Cleared lazily, on the first quick loss seen in a new level.
            if (_badSpawnsLevel != _level)
            {
                BadSpawns.Clear();
                _badSpawnsLevel = _level;
            }

            // An unknown spot reads as 0. Keys are matched by exact position, which a respawn
            // keeps because it reuses the stored pose. With BadSpawnRetries = 2, the first two
            // quick losses on a spot respawn and the third does not.
            BadSpawns.TryGetValue(_spawnPosition, out var badSpawns);
            if (badSpawns >= BadSpawnRetries)
            {
                REPO1v1.Logger.LogWarning(
                    $"{_item.itemName} keeps getting lost right after spawning at {_spawnPosition}; giving up on it.");
                // Skipping Consume ends respawning on this spot for the rest of the level.
                return;
            }

            BadSpawns[_spawnPosition] = badSpawns + 1;
        }

        Consume();
    }

    private static IEnumerator RespawnAfterDelay(Item item, Vector3 position, Quaternion rotation,
        LevelGenerator level)
    {
        yield return new WaitForSeconds(PluginConfig.ItemRespawnDelay.Value);

        // The level ended or changed during the delay, so nothing is spawned into the next one.
        if (level == null || LevelGenerator.Instance != level)
            yield break;
        if (!PvpShop.IsActive || GameDirector.instance.currentState != GameDirector.gameState.Main)
            yield break;

        ShopLayout.SpawnItem(item, position, rotation);
    }
}
