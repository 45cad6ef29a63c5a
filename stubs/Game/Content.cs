// Stand-in for the game's content: the shop level and four arena levels with their room prefabs
// (15 m square, floor and walls as Default-layer box colliders), the items, the player and the
// run's own objects. Everything is a plain box; there is no art.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public static class GameContent
{
    const float Room = 15f;

    static readonly Material LevelMaterial = new Material(Shader.Find("Standard")) { name = "Level" };
    static GameObject _player;

    /// <summary>
    /// Loads the game as it starts a run: its objects, kept across levels, its items and levels,
    /// and the local player.
    /// </summary>
    public static void Load()
    {
        var game = new GameObject("Game", typeof(GameDirector), typeof(GameManager), typeof(PhotonView),
            typeof(PunManager), typeof(StatsManager), typeof(RunManager), typeof(AssetManager), typeof(InputManager),
            typeof(ChatManager), typeof(DebugCommandHandler), typeof(DebugConsoleUI), typeof(StatsUI));
        var camera = new GameObject("Main Camera", typeof(Camera), typeof(CameraZoom));
        var energy = new GameObject("Energy", typeof(RectTransform));
        TextMeshProUGUI text = energy.AddComponent<TextMeshProUGUI>();
        text.font = new TMP_FontAsset { name = "HUD Font" };
        text.fontSize = 40f;
        energy.AddComponent<EnergyUI>();
        var inventory = new GameObject("Inventory UI", typeof(InventoryUI));
        foreach (GameObject kept in new[] { game, camera, energy, inventory })
            Object.DontDestroyOnLoad(kept);

        foreach (Item item in Items())
            StatsManager.instance.itemDictionary[item.itemName] = item;
        RunManager.instance.levelShop.Add(ShopLevel());
        RunManager.instance.levels.AddRange(new[]
        {
            ArenaLevel("Arctic", "N - 1 - Warehouse", "N - 2 - Triple Portapotty", "N - 3 - Server Room"),
            ArenaLevel("Manor", "N - 1 - Central Mine", "N - 2 - Dining Hall"),
            ArenaLevel("Museum", "N - 1 - Cafe", "N - 2 - Gallery"),
            ArenaLevel("Wizard", "N - 1 - Botanical", "N - 1 - Cell")
        });

        _player = Prefab("Player");
        foreach (System.Type type in new[]
                 {
                     typeof(PhotonView), typeof(Rigidbody), typeof(PhysGrabObject), typeof(PlayerTumble),
                     typeof(PlayerHealth), typeof(PhysGrabber), typeof(Inventory), typeof(PlayerAvatar)
                 })
            _player.AddComponent(type);
        Box(_player.transform, "Body", new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f));
        Part(_player.transform, "Vision", new Vector3(0f, 1.6f, 0f)).AddComponent<PlayerVisionTarget>();
        GameObject head = Box(_player.transform, "Death Head", new Vector3(0f, 1.6f, 0f), new Vector3(0.3f, 0.3f, 0.3f));
        head.AddComponent<Rigidbody>();
        head.AddComponent<PhysGrabObject>();
        head.AddComponent<PlayerDeathHead>();

        SpawnPlayer("Player", "76561190000000001", true, 1);
    }

    /// <summary>Brings a player into the run, as the network does when one joins.</summary>
    public static PlayerAvatar SpawnPlayer(string name, string steamID, bool isLocal, int actorNumber)
    {
        PlayerAvatar avatar = Object.Instantiate(_player, Vector3.zero, Quaternion.identity).GetComponent<PlayerAvatar>();
        avatar.name = name;
        avatar.playerName = name;
        avatar.steamID = steamID;
        avatar.isLocal = isLocal;
        avatar.photonView.Owner = new Player(actorNumber);
        avatar.photonView.ViewID = actorNumber * 1000 + 1;
        Object.DontDestroyOnLoad(avatar);
        return avatar;
    }

    static Level ShopLevel()
    {
        var level = new Level
        {
            name = "Level - Shop",
            ConnectObject = Piece("Shop Connect", new Vector3(4f, 4f, 0.3f)),
            BlockObject = Piece("Shop Block", new Vector3(Room, 5f, 0.3f))
        };
        foreach (string variant in new[] { "Forest 1", "Harbor 1", "Mountain 1" })
            level.StartRooms.Add(StartRoomPrefab("Start Room - Shop " + variant));

        GameObject main = RoomPrefab("Module - Shop - N - Middle Stands");
        Box(main.transform, "Stand", new Vector3(0f, 0.5f, 0f), new Vector3(3f, 1f, 3f));
        var spots = new (float x, float z, SemiFunc.itemVolume volume, SemiFunc.itemSecretShopType secret)[]
        {
            (-1f, -1f, SemiFunc.itemVolume.small, SemiFunc.itemSecretShopType.none),
            (1f, -1f, SemiFunc.itemVolume.medium, SemiFunc.itemSecretShopType.none),
            (-1f, 1f, SemiFunc.itemVolume.upgrade, SemiFunc.itemSecretShopType.none),
            (0f, 1f, SemiFunc.itemVolume.upgrade, SemiFunc.itemSecretShopType.none),
            (1f, 1f, SemiFunc.itemVolume.healthPack, SemiFunc.itemSecretShopType.none),
            (0f, -1f, SemiFunc.itemVolume.small, SemiFunc.itemSecretShopType.shelf)
        };
        foreach ((float x, float z, SemiFunc.itemVolume volume, SemiFunc.itemSecretShopType secret) in spots)
        {
            ItemVolume spot = Part(main.transform, "Item Volume", new Vector3(x, 1.2f, z)).AddComponent<ItemVolume>();
            spot.itemVolume = volume;
            spot.itemSecretShopType = secret;
        }
        // The checkout stands near the south-west walls; a loose crate stands where a rack could
        // go against the south wall, a pillar (structure that can't be moved) at the east wall.
        Part(main.transform, "Extraction Point", new Vector3(-3f, 0f, -4f)).AddComponent<ExtractionPoint>().isShop = true;
        Box(main.transform, "Crate", new Vector3(5.5f, 0.4f, -6.8f), new Vector3(0.3f, 0.6f, 0.2f));
        Box(main.transform, "Pillar", new Vector3(6.6f, 2.5f, -4f), new Vector3(0.3f, 5f, 0.2f));
        level.ModulesNormal1.Add(Register("Level/Shop/", main));

        // The game's own pick has more than one room of each kind.
        level.ModulesNormal1.Add(Register("Level/Shop/", RoomPrefab("Module - Shop - N - Side Stands")));
        level.ModulesDeadEnd1.Add(Register("Level/Shop/", RoomPrefab("Module - Shop - DE - Car Service")));
        level.ModulesDeadEnd1.Add(Register("Level/Shop/", RoomPrefab("Module - Shop - DE - Storage")));
        level.ModulesSpecial.Add(Register("Level/Shop/", RoomPrefab("Module - Shop - S - Cosmetic Machine 01")));
        level.ModulesSpecial.Add(Register("Level/Shop/", RoomPrefab("Module - Shop - S - Arcade")));
        foreach (PrefabRef shopRoom in level.ModulesNormal1.Concat(level.ModulesDeadEnd1).Concat(level.ModulesSpecial))
            Box(shopRoom.Prefab.transform, "Garage Door", new Vector3(0f, 2f, 7.1f), new Vector3(4f, 4f, 0.2f));
        return level;
    }

    static PrefabRef StartRoomPrefab(string name)
    {
        GameObject room = Prefab(name);
        room.AddComponent<PhotonView>();
        room.AddComponent<Module>();
        room.AddComponent<StartRoom>();
        Box(room.transform, "Ground", new Vector3(0f, -0.1f, 0f), new Vector3(Room, 0.2f, Room));
        GameObject truck = Part(room.transform, "Truck", Vector3.zero);
        Box(truck.transform, "Truck Body", new Vector3(0f, 1.5f, 0f), new Vector3(3f, 3f, 6f), false);
        Part(truck.transform, "Truck Safety Spawn Point", new Vector3(0f, 1f, -2f)).AddComponent<TruckSafetySpawnPoint>();
        // Scenery of the lot around the shop: loose meshes without collision, a sign that has it, a
        // networked lamp, a tree where an arena room goes and a networked mailbox further out.
        Box(room.transform, "Rock", new Vector3(11f, 0.5f, 3f), new Vector3(2f, 1f, 2f), false);
        Box(room.transform, "Bush", new Vector3(-11f, 0.5f, 3f), new Vector3(2f, 1f, 2f), false);
        Box(room.transform, "Sign", new Vector3(-11f, 1f, -3f), new Vector3(1f, 2f, 0.2f));
        Box(room.transform, "Street Lamp", new Vector3(11f, 2f, -3f), new Vector3(0.3f, 4f, 0.3f), false)
            .AddComponent<PhotonView>();
        Box(room.transform, "Tree", new Vector3(2f, 2f, 29.5f), new Vector3(1f, 4f, 1f));
        Box(room.transform, "Mailbox", new Vector3(Room * 2f, 0.5f, 30f), new Vector3(0.5f, 1f, 0.5f)).AddComponent<PhotonView>();
        return Register("Level/Shop/", room);
    }

    static Level ArenaLevel(string map, params string[] rooms)
    {
        var level = new Level
        {
            name = "Level - " + map,
            ConnectObject = Piece(map + " Connect", new Vector3(4f, 4f, 0.3f)),
            BlockObject = Piece(map + " Block", new Vector3(Room, 5f, 0.3f))
        };
        foreach (string room in rooms)
        {
            GameObject prefab = RoomPrefab($"Module - {map} - {room}");
            List<PrefabRef> list = room.StartsWith("N - 1") ? level.ModulesNormal1
                : room.StartsWith("N - 2") ? level.ModulesNormal2 : level.ModulesNormal3;
            list.Add(Register($"Level/{map}/", prefab));
        }
        level.ModulesDeadEnd1.Add(Register($"Level/{map}/", RoomPrefab($"Module - {map} - DE - Storage")));

        // One room has a lethal pit, one a hurt collider that isn't one, and one a gap in its floor.
        Transform mine = level.ModulesNormal1.Select(room => room.Prefab.transform).FirstOrDefault(room => room.name.EndsWith("Central Mine"));
        mine?.Find("Floor").gameObject.AddComponent<DeathPitForce>();
        Transform cell = level.ModulesNormal1.Select(room => room.Prefab.transform).FirstOrDefault(room => room.name.EndsWith("Cell"));
        cell?.Find("Floor").gameObject.AddComponent<HurtCollider>();
        Transform cafe = level.ModulesNormal1.Select(room => room.Prefab.transform).FirstOrDefault(room => room.name.EndsWith("Cafe"));
        if (cafe != null)
        {
            cafe.Find("Floor").localScale = new Vector3(6.5f / Room, 1f, 1f);
            cafe.Find("Floor").localPosition = new Vector3(-4.25f, -0.1f, 0f);
            Box(cafe, "Floor", new Vector3(4.25f, -0.1f, 0f), new Vector3(6.5f, 0.2f, Room));
        }
        return level;
    }

    /// <summary>A room module: a floor and four walls, with a network view as rooms have.</summary>
    static GameObject RoomPrefab(string name)
    {
        GameObject room = Prefab(name);
        room.AddComponent<PhotonView>();
        room.AddComponent<Module>();
        Box(room.transform, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(Room, 0.2f, Room));
        Box(room.transform, "Wall North", new Vector3(0f, 2.5f, 7.4f), new Vector3(Room, 5f, 0.2f));
        Box(room.transform, "Wall South", new Vector3(0f, 2.5f, -7.4f), new Vector3(Room, 5f, 0.2f));
        Box(room.transform, "Wall East", new Vector3(7.4f, 2.5f, 0f), new Vector3(0.2f, 5f, Room));
        Box(room.transform, "Wall West", new Vector3(-7.4f, 2.5f, 0f), new Vector3(0.2f, 5f, Room));
        return room;
    }

    static GameObject Piece(string name, Vector3 size)
    {
        GameObject piece = Prefab(name);
        Box(piece.transform, "Frame", new Vector3(0f, size.y / 2f, 0f), size, false);
        return piece;
    }

    static IEnumerable<Item> Items()
    {
        var t = SemiFunc.itemType.gun;
        yield return ItemPrefab("Handgun", t, SemiFunc.itemVolume.medium, new Vector3(0.3f, 0.2f, 0.1f), 10, true);
        yield return ItemPrefab("Shotgun", t, SemiFunc.itemVolume.large_wide, new Vector3(1f, 0.25f, 0.2f), 20, false);
        yield return ItemPrefab("Grenade Launcher", SemiFunc.itemType.launcher, SemiFunc.itemVolume.large_wide,
            new Vector3(0.9f, 0.3f, 0.25f), 25, true);
        yield return ItemPrefab("Baseball Bat", SemiFunc.itemType.melee, SemiFunc.itemVolume.large_long, new Vector3(1f, 0.1f, 0.1f), 5);
        yield return ItemPrefab("Sledge Hammer", SemiFunc.itemType.melee, SemiFunc.itemVolume.large_high, new Vector3(0.4f, 1.2f, 0.3f), 8);
        yield return ItemPrefab("Shock Barrel", SemiFunc.itemType.bulky, SemiFunc.itemVolume.large_high, new Vector3(0.8f, 1.2f, 0.8f), 6);
        yield return ItemPrefab("Grenade", SemiFunc.itemType.grenade, SemiFunc.itemVolume.small, new Vector3(0.15f, 0.15f, 0.15f), 3);
        yield return ItemPrefab("Shockwave Grenade", SemiFunc.itemType.grenade, SemiFunc.itemVolume.small, new Vector3(0.15f, 0.15f, 0.15f), 4);
        yield return ItemPrefab("Explosive Mine", SemiFunc.itemType.mine, SemiFunc.itemVolume.small, new Vector3(0.3f, 0.1f, 0.3f), 4);
        yield return ItemPrefab("Strength Upgrade", SemiFunc.itemType.item_upgrade, SemiFunc.itemVolume.upgrade, new Vector3(0.3f, 0.3f, 0.3f), 9);
        yield return ItemPrefab("Health Upgrade", SemiFunc.itemType.item_upgrade, SemiFunc.itemVolume.upgrade, new Vector3(0.3f, 0.3f, 0.3f), 9);
        yield return ItemPrefab("Health Pack", SemiFunc.itemType.healthPack, SemiFunc.itemVolume.healthPack, new Vector3(0.3f, 0.2f, 0.3f), 2);
        yield return ItemPrefab("Revive Syringe", SemiFunc.itemType.tool, SemiFunc.itemVolume.small, new Vector3(0.1f, 0.3f, 0.1f), 7);
        yield return ItemPrefab("Feather Drone", SemiFunc.itemType.drone, SemiFunc.itemVolume.small, new Vector3(0.3f, 0.1f, 0.3f), 5);
        yield return ItemPrefab("C.A.R.T.", SemiFunc.itemType.cart, SemiFunc.itemVolume.large_plus, new Vector3(1.2f, 1f, 0.8f), 15);
        yield return ItemPrefab("Extraction Tracker", SemiFunc.itemType.tracker, SemiFunc.itemVolume.small, new Vector3(0.2f, 0.1f, 0.2f), 3);
        Item radio = ItemPrefab("Broken Radio", SemiFunc.itemType.tool, SemiFunc.itemVolume.small, new Vector3(0.2f, 0.2f, 0.1f), 1);
        radio.disabled = true;
        yield return radio;
        Item token = ItemPrefab("Upgrade Token", SemiFunc.itemType.player_upgrade, SemiFunc.itemVolume.upgrade, new Vector3(0.1f, 0.1f, 0.1f), 5);
        token.physicalItem = false;
        yield return token;
    }

    /// <summary>
    /// An item: a grabbable body with its mesh and an item volume, and the parts its type has. A gun
    /// has a battery, shown on a visual or not.
    /// </summary>
    static Item ItemPrefab(string name, SemiFunc.itemType type, SemiFunc.itemVolume volume, Vector3 size, int value,
        bool batteryVisual = false)
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<PhotonView>();
        prefab.AddComponent<PhysGrabObject>();
        Box(prefab.transform, "Mesh", Vector3.zero, size);
        Part(prefab.transform, "Item Volume", Vector3.zero).AddComponent<ItemVolume>().itemVolume = volume;
        if (type == SemiFunc.itemType.gun || type == SemiFunc.itemType.launcher)
        {
            ItemBattery battery = prefab.AddComponent<ItemBattery>();
            battery.batteryTransform = Part(prefab.transform, "Battery", new Vector3(0f, size.y, 0f)).transform;
            if (batteryVisual)
                battery.batteryVisualLogic = Box(prefab.transform, "Battery Visual", new Vector3(0f, size.y, 0f),
                    new Vector3(0.05f, 0.3f, 0.05f)).AddComponent<BatteryVisualLogic>();
            prefab.AddComponent<ItemGun>();
        }
        if (type == SemiFunc.itemType.item_upgrade || type == SemiFunc.itemType.healthPack)
            prefab.AddComponent<ItemToggle>();
        if (type == SemiFunc.itemType.item_upgrade)
            prefab.AddComponent<ItemUpgrade>();
        if (type == SemiFunc.itemType.healthPack)
            prefab.AddComponent<ItemHealthPack>();
        if (type == SemiFunc.itemType.grenade || type == SemiFunc.itemType.mine || type == SemiFunc.itemType.healthPack
            || type == SemiFunc.itemType.tool)
            prefab.AddComponent<ItemEquippable>();
        if (name == "Revive Syringe")
            prefab.AddComponent<ItemReviveItem>();

        var item = new Item
        {
            name = name, itemName = name, itemType = type, itemVolume = volume, value = value,
            prefab = Register("Items/", prefab)
        };
        prefab.AddComponent<ItemAttributes>().item = item;
        return item;
    }

    static PrefabRef Register(string folder, GameObject prefab)
    {
        Resources.Add(folder + prefab.name, prefab);
        return new PrefabRef { PrefabName = prefab.name, ResourcePath = folder + prefab.name };
    }

    static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.MakeAsset();
        return prefab;
    }

    static GameObject Part(Transform parent, string name, Vector3 position)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        return part;
    }

    /// <summary>A box mesh, with a collider of its size unless it is only seen.</summary>
    static GameObject Box(Transform parent, string name, Vector3 position, Vector3 size, bool solid = true)
    {
        GameObject box = Part(parent, name, position);
        box.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        box.AddComponent<MeshRenderer>().sharedMaterial = LevelMaterial;
        if (solid)
            box.AddComponent<BoxCollider>();
        return box;
    }
}
