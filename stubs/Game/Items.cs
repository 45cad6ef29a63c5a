// Stand-in for the game's own assembly, its items: attributes and prompts, toggles, grabbable
// physics objects, equippables, guns, batteries, upgrades, health packs and the revive item. Each
// does the plain work its patch changes; the upgrade, health pack and revive item refuse to act in
// the shop.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public int value;
    public SemiFunc.itemType itemType;
    public PhysGrabObject physGrabObject;
    public ItemToggle itemToggle;
    public string promptName;

    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        itemToggle = GetComponent<ItemToggle>();
    }

    void Start()
    {
        itemType = item.itemType;
        value = item.value;
        promptName = GetItemNameLocalized();
    }

    // The prompt shows while the local player holds the item.
    void Update()
    {
        if (physGrabObject != null && physGrabObject.grabbedLocal)
            ShowingInfo();
    }

    void ShowingInfo() => promptName = GetItemNameLocalized();

    public string GetItemNameLocalized() => item.itemName;
}

public class ItemToggle : MonoBehaviour
{
    public bool disabled;
    public bool toggleState;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Rigidbody rb;
    public bool grabbedLocal;
    float _knockOutOfGrabDisableTimer;

    void Awake() => rb = GetComponent<Rigidbody>();

    void FixedUpdate()
    {
        _knockOutOfGrabDisableTimer = Mathf.Max(0f, _knockOutOfGrabDisableTimer - Time.fixedDeltaTime);
        if (playerGrabbing.Count > 0)
            PhysicsGrabbingManipulation();
    }

    /// <summary>Each holder pulls the body toward where it holds it, with at most its grab force.</summary>
    void PhysicsGrabbingManipulation()
    {
        foreach (PhysGrabber grabber in playerGrabbing)
        {
            Vector3 pull = grabber.physGrabPointPullerPosition - grabber.physGrabPoint.position;
            rb.velocity += Vector3.ClampMagnitude(pull * 10f, grabber.forceMax) * Time.fixedDeltaTime;
        }
    }

    /// <summary>For this long, hits don't knock the object out of its holders' hands.</summary>
    public void OverrideKnockOutOfGrabDisable(float time) => _knockOutOfGrabDisableTimer = time;

    public void Teleport(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);

    public void DestroyPhysGrabObject()
    {
        foreach (PhysGrabber grabber in playerGrabbing.ToList())
            grabber.ReleaseObjectRPC(true, 0f, -1);
        Destroy(gameObject);
    }
}

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    internal PlayerAvatar owner;
    internal InventorySpot spot;

    public void ForceUnequip(Vector3 dropPosition, int physGrabberPhotonViewID)
    {
        if (spot != null)
            spot.CurrentItem = null;
        isEquipped = false;
        owner = null;
        spot = null;
        transform.position = dropPosition;
    }

    public PlayerAvatar GetOwnerPlayerAvatar() => owner;
}

public class ItemGun : MonoBehaviour
{
    public float gunRandomSpread = 5f;

    // The gun needs nothing set up here; its spread comes from the prefab.
    void Start() { }
}

public class BatteryVisualLogic : MonoBehaviour { }

public class ItemBattery : MonoBehaviour
{
    public BatteryVisualLogic batteryVisualLogic;
    public Transform batteryTransform;
    public bool hasBatteryVisuals;
    public bool charging;

    void Start() => hasBatteryVisuals = batteryTransform != null;

    void Update()
    {
        if (charging)
            BatteryChargingVisuals();
    }

    void BatteryChargingVisuals() => batteryVisualLogic.enabled = charging;
}

public class ItemUpgrade : MonoBehaviour
{
    // An upgrade bought in the shop can't be used there.
    void Start()
    {
        if (SemiFunc.RunIsShop())
            GetComponent<ItemToggle>().disabled = true;
    }
}

public class ItemHealthPack : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool used;

    void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    // Toggled by its holder, the pack is used up; never in the shop.
    void Update()
    {
        if (SemiFunc.RunIsShop())
            return;
        if (!used && GetComponent<ItemToggle>().toggleState)
            UsedRPC();
    }

    void UsedRPC()
    {
        used = true;
        GetComponent<ItemToggle>().toggleState = false;
    }
}

public class ItemReviveItem : MonoBehaviour
{
    public PlayerAvatar lastEquipper;
    public PlayerAvatar playerTarget;

    void Update()
    {
        if (SemiFunc.RunIsShop())
            return;
        ItemEquippable equippable = GetComponent<ItemEquippable>();
        if (equippable != null && equippable.isEquipped)
            lastEquipper = equippable.GetOwnerPlayerAvatar();
        UpdatePlayerTarget();
    }

    /// <summary>While held, targets the nearest dead player.</summary>
    void UpdatePlayerTarget()
    {
        if (SemiFunc.RunIsShop() || GetComponent<PhysGrabObject>().playerGrabbing.Count == 0)
        {
            playerTarget = null;
            return;
        }
        playerTarget = SemiFunc.PlayerGetList().Where(player => player.isDisabled)
            .OrderBy(player => Vector3.Distance(player.playerDeathHead.transform.position, transform.position))
            .FirstOrDefault();
    }
}
