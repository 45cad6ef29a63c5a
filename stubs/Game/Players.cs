// Stand-in for the game's own assembly, its players: avatars, health, tumbling, death heads,
// grabbing, inventories, the truck's safety spawn point and the camera zoom.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public string playerName;
    public string steamID;
    public bool isLocal;
    public bool isDisabled;
    public PlayerTumble tumble;
    public PlayerHealth playerHealth;
    public PlayerDeathHead playerDeathHead;
    public PlayerVisionTarget PlayerVisionTarget;
    float _fallDamageResetTimer;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        tumble = GetComponent<PlayerTumble>();
        playerHealth = GetComponent<PlayerHealth>();
        playerDeathHead = GetComponentInChildren<PlayerDeathHead>(true);
        PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>(true);
        GameDirector.instance.PlayerList.Add(this);
    }

    void OnDestroy() => GameDirector.instance.PlayerList.Remove(this);

    void Update() => _fallDamageResetTimer = Mathf.Max(0f, _fallDamageResetTimer - Time.deltaTime);

    /// <summary>For this long, landing does no fall damage.</summary>
    public void FallDamageResetSet(float time) => _fallDamageResetTimer = time;

    /// <summary>The player is out: the body is disabled and the head drops where it stood.</summary>
    public void PlayerDeath()
    {
        isDisabled = true;
        playerDeathHead.transform.position = transform.position + Vector3.up;
        playerDeathHead.Trigger();
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    /// <summary>Takes health; saving grace leaves at least 1, otherwise at 0 the player dies.</summary>
    public void Hurt(int damage, bool savingGrace)
    {
        PlayerAvatar avatar = GetComponent<PlayerAvatar>();
        if (avatar.isDisabled)
            return;
        health = Mathf.Max(savingGrace ? Mathf.Min(1, health) : 0, health - damage);
        if (health == 0)
            avatar.PlayerDeath();
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool isTumbling;

    void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    public void TumbleRequest(bool _isTumbling, bool _playerInput) => TumbleSet(_isTumbling, _playerInput);

    public void TumbleSet(bool _isTumbling, bool _playerInput) => isTumbling = _isTumbling;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;

    void Awake() => VisionTransform = transform;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool triggered;
    public bool inExtractionPoint;
    public float outsideLevelTimer;

    void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>(true);
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    /// <summary>
    /// A head outside the level's rooms for 5 s goes back to the truck. A head near an extraction
    /// point is in it.
    /// </summary>
    public void Update()
    {
        if (!triggered)
            return;
        inExtractionPoint = FindObjectsOfType<ExtractionPoint>()
            .Any(point => Vector3.Distance(point.transform.position, transform.position) < 1.5f);
        outsideLevelTimer += Time.deltaTime;
        if (outsideLevelTimer > 5f && TruckSafetySpawnPoint.instance != null)
        {
            outsideLevelTimer = 0f;
            physGrabObject.Teleport(TruckSafetySpawnPoint.instance.transform.position, Quaternion.identity);
        }
    }

    public void Trigger()
    {
        triggered = true;
        outsideLevelTimer = 0f;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;

    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public bool isLocal;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float forceMax = 4f;
    public Transform physGrabPoint;
    public Vector3 physGrabPointPullerPosition;
    public float overrideAlwaysGrabbableTimer;

    void Awake()
    {
        playerAvatar = GetComponent<PlayerAvatar>();
        photonView = GetComponent<PhotonView>();
        physGrabPoint = new GameObject("Grab Point").transform;
        DontDestroyOnLoad(physGrabPoint);
    }

    void Start()
    {
        isLocal = playerAvatar.isLocal;
        if (isLocal)
            instance = this;
    }

    void Update() => PhysGrabLogic();

    /// <summary>Holds the grab point on the held object and the pull point in front of the player.</summary>
    void PhysGrabLogic()
    {
        overrideAlwaysGrabbableTimer = Mathf.Max(0f, overrideAlwaysGrabbableTimer - Time.deltaTime);
        if (!grabbed)
            return;
        if (grabbedPhysGrabObject == null)
        {
            ReleaseObjectRPC(true, 0f, -1);
            return;
        }
        physGrabPoint.position = grabbedPhysGrabObject.transform.position;
        physGrabPointPullerPosition = transform.position + transform.rotation * new Vector3(0f, 1.2f, 1.5f);
    }

    public void GrabStarted(PhysGrabObject target)
    {
        grabbed = true;
        grabbedPhysGrabObject = target;
        target.playerGrabbing.Add(this);
        target.grabbedLocal |= isLocal;
        physGrabPoint.position = target.transform.position;
        physGrabPointPullerPosition = physGrabPoint.position;
    }

    public void ReleaseObjectRPC(bool _physGrabEnded, float _disableTimer, int _releaseObjectViewID)
    {
        if (!grabbed)
            return;
        if (grabbedPhysGrabObject != null)
        {
            grabbedPhysGrabObject.playerGrabbing.Remove(this);
            grabbedPhysGrabObject.grabbedLocal = grabbedPhysGrabObject.playerGrabbing.Any(grabber => grabber.isLocal);
        }
        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}

public class InventorySpot
{
    public ItemEquippable CurrentItem;
    readonly Inventory _inventory;

    internal InventorySpot(Inventory inventory) => _inventory = inventory;

    public bool IsOccupied() => CurrentItem != null;

    public void EquipItem(ItemEquippable item)
    {
        CurrentItem = item;
        item.isEquipped = true;
        item.owner = _inventory.playerAvatar;
        item.spot = this;
    }
}

public class Inventory : MonoBehaviour
{
    public List<InventorySpot> inventorySpots = new List<InventorySpot>();
    public PhysGrabber physGrabber;
    public PlayerAvatar playerAvatar;

    void Awake()
    {
        physGrabber = GetComponent<PhysGrabber>();
        playerAvatar = GetComponent<PlayerAvatar>();
        for (int i = 0; i < 3; i++)
            inventorySpots.Add(new InventorySpot(this));
    }

    /// <summary>Drops every equipped item at the player's eyes.</summary>
    public void ForceUnequip()
    {
        foreach (InventorySpot spot in inventorySpots.Where(spot => spot.IsOccupied()))
            spot.CurrentItem.ForceUnequip(playerAvatar.PlayerVisionTarget.VisionTransform.position,
                SemiFunc.IsMultiplayer() ? physGrabber.photonView.ViewID : -1);
    }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    void Awake() => instance = this;
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;

    public float playerZoomDefault = 70f;
    float _overrideZoom, _overrideTimer;
    int _overridePriority;

    void Awake() => Instance = this;

    /// <summary>Zooms to a field of view for a while; a lower priority doesn't replace a running zoom.</summary>
    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority)
    {
        if (_overrideTimer > 0f && priority < _overridePriority)
            return;
        _overrideZoom = zoom;
        _overrideTimer = time;
        _overridePriority = priority;
    }

    void Update()
    {
        Camera camera = GetComponent<Camera>();
        camera.fieldOfView = _overrideTimer > 0f ? _overrideZoom : playerZoomDefault;
        _overrideTimer -= Time.deltaTime;
    }
}
