using System.Collections.Generic;
using UnityEngine;

namespace REPO1v1;

/// <summary>
/// Puts pvp shop items back in their spot once someone has used them up or destroyed
/// them, a moment after they are gone. Carrying one away from its spot after grabbing it,
/// or equipping it, counts as taken.
/// </summary>
internal class ItemRespawner : MonoBehaviour
{
    /// <summary>
    /// Grabbing alone does not count as taken; the item must also end up more than 2 m from its
    /// spot.
    /// </summary>
    const float TakenDistance = 2f;

    /// <summary>
    /// Extra delay per spawn slot that keeps losing an item within
    /// <see cref="BadSpawnSeconds"/> of spawning.
    /// </summary>
    const float BadSpawnSeconds = 5f;
    const float BadSpawnExtraDelay = 2f;
    const float BadSpawnMaxDelay = 20f;
    /// <summary>
    /// Keyed by exact spawn position and shared by all respawners. It is emptied whenever a
    /// different level records a failure, so counts never carry over between levels.
    /// </summary>
    static readonly Dictionary<Vector3, int> BadSpawns = new();
    static LevelGenerator _badSpawnsLevel;

    Item _item;
    Vector3 _spawnPosition;
    Quaternion _spawnRotation;
    LevelGenerator _level; // the level the item spawned in, so nothing is added to another level
    bool _consumed;
    bool _grabbed;

    float _spawnTime;
    PhysGrabObject _physGrabObject;
    ItemEquippable _equippable;
    float _extraDelay;

    internal static void Track(ItemAttributes itemAttributes)
    {
        // Only the master client or singleplayer adds a respawner, so only one machine ever
        // respawns an item.
        if (!PvpShop.IsActive || !SemiFunc.IsMasterClientOrSingleplayer() || itemAttributes.item == null)
            return;

        var respawner = itemAttributes.gameObject.AddComponent<ItemRespawner>();
        respawner._item = itemAttributes.item;
        respawner._physGrabObject = itemAttributes.GetComponent<PhysGrabObject>();
        respawner._equippable = itemAttributes.GetComponent<ItemEquippable>();
        respawner._spawnPosition = itemAttributes.transform.position;
        respawner._spawnRotation = itemAttributes.transform.rotation;
        respawner._level = LevelGenerator.Instance;
        respawner._spawnTime = Time.time;
    }

    internal void Consume()
    {
        if (_consumed)
            return;

        _consumed = true;
        // Runs on the plugin, not on this component, because Consume is also reached from
        // OnDestroy and a destroyed object's coroutines stop.
        REPO1v1.Instance.StartCoroutine(
            RespawnAfterDelay(_item, _spawnPosition, _spawnRotation, _level, _extraDelay));
    }

    void Update()
    {
        // Renewed every frame, even after consumption, for as long as the object exists.
        if (_physGrabObject != null)
            _physGrabObject.OverrideKnockOutOfGrabDisable(0.5f);

        if (_consumed)
            return;

        if (_equippable != null && _equippable.isEquipped)
        {
            Consume();
            return;
        }

        if (_physGrabObject != null && _physGrabObject.playerGrabbing.Count > 0)
            _grabbed = true;

        // _grabbed stays set after release, so an item dropped more than 2 m away still counts as
        // taken.
        if (_grabbed && Vector3.Distance(transform.position, _spawnPosition) > TakenDistance)
            Consume();
    }

    void OnDestroy()
    {
        // An item counts as lost right after spawning only if it disappears untouched within 5 s,
        // while the same level is still loaded.
        if (!_consumed && !_grabbed
            && Time.time - _spawnTime < BadSpawnSeconds
            && LevelGenerator.Instance == _level)
        {
            if (_badSpawnsLevel != _level)
            {
                BadSpawns.Clear();
                _badSpawnsLevel = _level;
            }

            // This must run before Consume below, which passes on _extraDelay.
            BadSpawns.TryGetValue(_spawnPosition, out var failures);
            BadSpawns[_spawnPosition] = failures + 1;
            // Failures 0, 1, 2 give 2, 4, 6 s of extra delay. From the tenth failure on it stays
            // at the 20 s cap. The warning fires once, on the third failure.
            _extraDelay = Mathf.Min(BadSpawnExtraDelay * (failures + 1), BadSpawnMaxDelay);
            if (failures == 2)
                REPO1v1.Logger.LogWarning($"{_item.itemName} keeps getting lost right after"
                    + $" spawning at {_spawnPosition}; still replacing it, more slowly.");
        }

        // destroyed without having been taken away from its spot
        Consume();
    }

    static System.Collections.IEnumerator RespawnAfterDelay(
        Item item, Vector3 position, Quaternion rotation, LevelGenerator level, float extraDelay)
    {
        // For example, 0.5 s configured plus 4 s extra gives 4.5 s.
        yield return new WaitForSeconds(PluginConfig.ItemRespawnDelay.Value + extraDelay);

        // the shop level may have been left (and its level object destroyed) meanwhile
        if (level == null || LevelGenerator.Instance != level || !PvpShop.IsActive
            || GameDirector.instance.currentState != GameDirector.gameState.Main)
            yield break;

        ShopLayout.SpawnItem(item, position, rotation);
    }
}
