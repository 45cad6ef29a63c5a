// Stand-in for the game's own assembly, its shop and run state: the stats manager (items, upgrade
// levels and the run's currency), the shop manager and its item volumes, the network manager's
// shop population and upgrade commands, the extraction point's checkout, the shopkeeper and the
// round director.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public bool disabled;
    public bool physicalItem = true;
    public PrefabRef prefab;
    public Quaternion spawnRotationOffset = Quaternion.identity;
    public int value;
}

public class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    /// <summary>"runStats" holds the run's figures; each "playerUpgrade..." the levels per Steam id.</summary>
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>
    {
        ["runStats"] = new Dictionary<string, int> { ["currency"] = 0 },
        ["playerUpgradeHealth"] = new Dictionary<string, int>(),
        ["playerUpgradeStamina"] = new Dictionary<string, int>(),
        ["playerUpgradeStrength"] = new Dictionary<string, int>()
    };

    void Awake() => instance = this;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    public Dictionary<SemiFunc.itemSecretShopType, List<ItemVolume>> secretItemVolumes =
        new Dictionary<SemiFunc.itemSecretShopType, List<ItemVolume>>();
    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    public Transform extractionPoint;
    bool _initialized;

    void Awake() => instance = this;

    void Update()
    {
        if (_initialized || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            return;
        _initialized = true;
        ShopInitialize();
    }

    /// <summary>Gathers the level's item volumes, regular and secret, and has them stocked.</summary>
    void ShopInitialize()
    {
        foreach (ItemVolume volume in FindObjectsOfType<ItemVolume>())
        {
            if (volume.itemSecretShopType == SemiFunc.itemSecretShopType.none)
                itemVolumes.Add(volume);
            else if (secretItemVolumes.TryGetValue(volume.itemSecretShopType, out List<ItemVolume> list))
                list.Add(volume);
            else
                secretItemVolumes[volume.itemSecretShopType] = new List<ItemVolume> { volume };
        }

        PunManager.instance.ShopPopulateItemVolumes();
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    public PhotonView photonView;

    void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    /// <summary>The master puts a random matching shop item on every item volume.</summary>
    internal void ShopPopulateItemVolumes()
    {
        if (SemiFunc.IsNotMasterClient())
            return;
        List<Item> items = StatsManager.instance.itemDictionary.Values
            .Where(item => !item.disabled && item.physicalItem && item.prefab.Prefab != null).ToList();
        items.Shuffle();
        int spawned = 0;
        ShopManager shop = ShopManager.instance;
        foreach (ItemVolume volume in shop.itemVolumes)
            SpawnShopItem(volume, items, ref spawned, false);
        foreach (ItemVolume volume in shop.secretItemVolumes.Values.SelectMany(list => list))
            SpawnShopItem(volume, items, ref spawned, true);
    }

    /// <summary>Spawns the first item of the list that fits the volume, and takes it off the list.</summary>
    public void SpawnShopItem(ItemVolume itemVolume, List<Item> itemList, ref int spawnCount, bool isSecret)
    {
        Item item = itemList.FirstOrDefault(candidate => candidate.itemVolume == itemVolume.itemVolume);
        if (item == null)
            return;
        itemList.Remove(item);
        Transform spot = itemVolume.transform;
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, spot.position, spot.rotation * item.spawnRotationOffset);
        else
            Instantiate(item.prefab.Prefab, spot.position, spot.rotation * item.spawnRotationOffset);
        spawnCount++;
    }

    /// <summary>Adds levels of an upgrade to a player; health takes effect at once.</summary>
    public void TesterUpgradeCommandRPC(string _steamID, string upgradeName, int upgradeNum, PhotonMessageInfo _info)
    {
        Dictionary<string, Dictionary<string, int>> stats = StatsManager.instance.dictionaryOfDictionaries;
        if (!stats.TryGetValue("playerUpgrade" + upgradeName, out Dictionary<string, int> levels))
            stats["playerUpgrade" + upgradeName] = levels = new Dictionary<string, int>();
        levels.TryGetValue(_steamID, out int level);
        levels[_steamID] = level + upgradeNum;
        if (upgradeName == "Health")
            UpdateHealthRightAway(_steamID, upgradeNum);
    }

    /// <summary>Each health level is 20 health, added to the maximum and the current health.</summary>
    void UpdateHealthRightAway(string _steamID, int value)
    {
        PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
        if (avatar == null)
            return;
        avatar.playerHealth.maxHealth += 20 * value;
        avatar.playerHealth.health += 20 * value;
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Complete }

    public bool isShop;
    public float tubeSlamDownEval;
    State _state;

    // The shop's checkout registers itself with the shop as the level is built.
    void Awake()
    {
        if (isShop && ShopManager.instance != null)
            ShopManager.instance.extractionPoint = transform;
    }

    void Update()
    {
        tubeSlamDownEval = StateIs(State.Active) ? Mathf.Min(1f, tubeSlamDownEval + Time.deltaTime * 2f) : 0f;
        if (StateIs(State.Active) && isShop)
            CancelExtraction();
    }

    public bool StateIs(State state) => _state == state;

    public void StateSet(State state)
    {
        _state = state;
        if (state == State.Complete)
            DestroyAllPhysObjectsInShoppingList();
    }

    /// <summary>Checking out: once the tube is down a purchase with something to pay completes.</summary>
    public void OnShopClick()
    {
        if (SemiFunc.ShopGetTotalCost() > 0 && StateIs(State.Active) && tubeSlamDownEval >= 1f)
            StateSet(State.Complete);
    }

    /// <summary>Goes back to idle when there is nothing to pay for.</summary>
    public bool CancelExtraction()
    {
        if (SemiFunc.ShopGetTotalCost() > 0)
            return false;
        StateSet(State.Idle);
        return true;
    }

    /// <summary>Takes the bought items and their price.</summary>
    public void DestroyAllPhysObjectsInShoppingList()
    {
        List<ItemAttributes> bought = ShopManager.instance.shoppingList;
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() - SemiFunc.ShopGetTotalCost());
        foreach (ItemAttributes item in bought.Where(item => item != null))
            Destroy(item.gameObject);
        bought.Clear();
    }
}

public class ShopKeeper : MonoBehaviour
{
    public enum State { Idle, PlayerClose, PlayerClosest, PointAtExtract, Attack }

    public State currentState;

    public void UpdateState(State _state) => currentState = _state;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public bool debugInfiniteBattery;

    void Awake() => instance = this;
}
