/*
 * Drives the PvP shop through level changes on the test host and checks how items are planned,
 * placed on racks and shelves, kept stocked and paid for. The helpers find items by scanning every
 * live ItemAttributes, so each check sees only what the current level holds after
 * Host.ChangeLevel. Tests that switch to multiplayer or change money, settings or the item
 * dictionary put the single-player master state back in finally blocks, because later tests run in
 * the same game.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace REPO1v1.Tests;

public class StockTests : GameTest
{
    /// <summary>
    /// Every ItemAttributes in the scene counts, so an item a test spawns itself shows up here too.
    /// </summary>
    static ItemAttributes[] Stocked() => Object.FindObjectsOfType<ItemAttributes>();

    /// <summary>
    /// Single throws when the name is missing or appears twice, so calling this also asserts that
    /// the item is stocked exactly once.
    /// </summary>
    static ItemAttributes Stocked(string name) => Stocked().Single(item => item.item.itemName == name);

    /// <summary>Another item of the same kind standing at the spot.</summary>
    static ItemAttributes NewAt(Vector3 spot, ItemAttributes old) =>
        Stocked().FirstOrDefault(item => item != old && item.item == old.item && Vector3.Distance(item.transform.position, spot) < 0.01f);

    /// <summary>
    /// World-space bounds of the item's child named Mesh, used to test items against rack parts and
    /// against one another.
    /// </summary>
    static Bounds MeshBounds(ItemAttributes item) => item.transform.Find("Mesh").GetComponent<Renderer>().bounds;

    [Fact]
    public void Entering_the_shop_plans_racks_against_the_main_walls_and_stocks_every_item_at_its_place()
    {
        // Taken before ChangeLevel so the plan message written during the level change is part of
        // what log() returns.
        var log = Host.LogFromHere();
        Host.ChangeLevel();

        // The default list excludes the drone type and two items by name.
        string[] excluded = { "Feather Drone", "C.A.R.T.", "Extraction Tracker" };
        // Expected stock is every enabled physical item except the excluded names, sorted so spawn
        // order doesn't matter.
        var wanted = StatsManager.instance.itemDictionary.Values
            .Where(item => !item.disabled && item.physicalItem && !excluded.Contains(item.itemName))
            .Select(item => item.itemName).OrderBy(name => name).ToList();
        // 4 items go on the shop's own shelves; every other planned item has to end up on a rack.
        Assert.Contains($"PvP shop plan: {wanted.Count}/{wanted.Count} items, 4 on the shop's shelves", log());
        ItemAttributes[] stocked = Stocked();
        Assert.Equal(wanted, stocked.Select(item => item.item.itemName).OrderBy(name => name));
        // Each planned rack placement must hold an item of its kind at exactly its position.
        Assert.All(ArmoryRacks.Placements, placed =>
            Assert.Contains(stocked, item => item.item == placed.Item && item.transform.position == placed.Position));
        // ViewID 0 means no Photon view was allocated, which is what single-player stocking should
        // give.
        Assert.All(stocked, item => Assert.Equal(0, item.GetComponent<PhotonView>().ViewID));

        // The main room's own spots hold items of their volume; then every item volume of the shop is gone.
        Module main = Object.FindObjectsOfType<Module>().Single(module => module.name.StartsWith("Module - Shop - N - "));
        // The spots come from the module prefab, because the scene's own volumes are expected to
        // be gone. Each local spot position is mapped into world space through the main module's
        // transform so it can be matched to the item standing there.
        var onSpots = Resources.Load<GameObject>("Level/Shop/Module - Shop - N - Middle Stands").GetComponentsInChildren<ItemVolume>(true)
            .Select(spot => (spot.itemVolume, item: stocked.FirstOrDefault(item =>
                item.transform.position == main.transform.TransformPoint(spot.transform.localPosition))))
            .Where(spot => spot.item != null).ToList();
        Assert.Equal(4, onSpots.Count);
        Assert.All(onSpots, spot => Assert.Equal(spot.itemVolume, spot.item.item.itemVolume));
        // Every ItemVolume left in the scene must sit under an item, so none of the shop's free
        // volumes remain.
        Assert.All(Object.FindObjectsOfType<ItemVolume>(), volume => Assert.NotNull(volume.GetComponentInParent<ItemAttributes>()));

        // Racks back onto the main room's walls, clear of the checkout; the crate in the way is off,
        // the wall with a pillar skipped.
        Vector3 checkout = ShopManager.instance.extractionPoint.position;
        var racks = Object.FindObjectsOfType<Transform>().Where(rack => rack.name == "PvP Display Rack").ToList();
        Assert.NotEmpty(racks);
        foreach (Transform rack in racks)
        {
            // The floor point is 0.4 behind the rack's origin against its forward axis, which is
            // the side that backs onto the wall.
            Vector3 floor = rack.position - rack.forward * 0.4f;
            Assert.Same(main.transform, rack.parent);
            // Each rack's floor point must be 7.3 from the module centre along the rack's facing,
            // to three decimals, so all racks stand on the same ring of main walls.
            Assert.Equal(7.3f, Vector3.Dot(main.transform.position - floor, rack.forward), 3);
            // More than 5 from the extraction point keeps every rack clear of the checkout.
            Assert.True(Vector3.Distance(floor, checkout) > 5f);
            Renderer[] parts = rack.GetComponentsInChildren<Renderer>().Where(part => part.name == "Rack Part").ToArray();
            Assert.Equal(17, parts.Length);
            Assert.Single(rack.GetComponentsInChildren<Light>());

            // Its items stand inside its frame, clear of its parts and of one another.
            Bounds frame = parts[0].bounds;
            foreach (Renderer part in parts)
                frame.Encapsulate(part.bounds);
            frame.Expand(Vector3.one * 0.01f);
            // Items belong to this rack when they overlap its frame; parenting is not checked.
            var held = stocked.Select(MeshBounds).Where(item => item.Intersects(frame)).ToList();
            Assert.NotEmpty(held);
            // Only the two lower corners must lie in the frame, both at min.y, so an item may
            // stand taller than the rack; it must touch none of the parts.
            Assert.All(held, item => Assert.True(frame.Contains(item.min) && frame.Contains(new Vector3(item.max.x, item.min.y, item.max.z))
                                                 && !parts.Any(part => part.bounds.Intersects(item))));
            // Each held item may overlap only itself, so no two items on a rack touch.
            Assert.All(held, item => Assert.Single(held, other => other.Intersects(item)));
        }
        Assert.False(main.transform.Find("Crate").gameObject.activeSelf);
        // Matched as a regular expression, so the pattern spans the newline between the heading
        // and the skipped wall's line.
        Assert.Matches("Walls skipped because something is in the way:\n.*Middle Stands.*: Pillar", log());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void In_multiplayer_the_master_stocks_room_objects_and_a_client_keeps_the_games_own_stocking(bool master)
    {
        // Switches to multiplayer; the finally block puts back mode 0 and master status whether
        // the test passes or fails.
        GameManager.instance.gameMode = 1;
        PhotonNetwork.IsMasterClient = master;
        try
        {
            Host.ChangeLevel();

            if (master)
            {
                // As master, every placement becomes an item with a real view ID and an
                // ItemRespawner.
                Assert.Equal(ArmoryRacks.Placements.Count, Stocked().Length);
                Assert.All(Stocked(), item => Assert.NotEqual(0, item.GetComponent<PhotonView>().ViewID));
                Assert.All(Stocked(), item => Assert.NotNull(item.GetComponent<ItemRespawner>()));
                return;
            }
            // Racks are built on every client, but the game's population leaves stocking to the
            // master: the volumes stay, and an item arriving from the master is not tracked here.
            Assert.Contains(Object.FindObjectsOfType<Transform>(), rack => rack.name == "PvP Display Rack");
            Assert.Empty(Stocked());
            Assert.Contains(ShopManager.instance.itemVolumes, volume => volume != null);
            // An item created as a room object after the level is up must not get a respawner on a
            // client.
            GameObject arrived = PhotonNetwork.InstantiateRoomObject("Items/Handgun", Vector3.zero, Quaternion.identity);
            Host.Frames(1);
            Assert.Null(arrived.GetComponent<ItemRespawner>());
        }
        finally
        {
            GameManager.instance.gameMode = 0;
            PhotonNetwork.IsMasterClient = true;
        }
    }

    /// <summary>
    /// Rows: single player from 0 is raised to the 9999 setting, pays 10 at checkout and is raised
    /// back to 9999; from 12000 nothing is raised and the handgun leaves 11990; a client is never
    /// raised, so 0 less 10 gives -10.
    /// </summary>
    [Theory]
    [InlineData(0, false, 9999, 9999)]
    [InlineData(12000, false, 12000, 11990)]
    [InlineData(0, true, 0, -10)]
    public void Opening_the_shop_and_each_checkout_raise_the_money_to_the_setting_where_the_master_writes(
        int start, bool client, int opened, int checkedOut)
    {
        int old = SemiFunc.StatGetRunCurrency();
        GameManager.instance.gameMode = client ? 1 : 0;
        PhotonNetwork.IsMasterClient = !client;
        try
        {
            SemiFunc.StatSetRunCurrency(start);
            Host.ChangeLevel();
            Assert.Equal(opened, SemiFunc.StatGetRunCurrency());

            // A handgun ($10) in the cart, the tube down, then a click on the checkout.
            GameObject handgun = Object.Instantiate(Resources.Load<GameObject>("Items/Handgun"), Vector3.zero, Quaternion.identity);
            ShopManager.instance.shoppingList.Add(handgun.GetComponent<ItemAttributes>());
            var checkout = ShopManager.instance.extractionPoint.GetComponent<ExtractionPoint>();
            // The extraction point is made Active and game time is advanced before the click, so
            // the click happens after the activation has run.
            checkout.StateSet(ExtractionPoint.State.Active);
            EngineLoop.Run(0.6f);
            checkout.OnShopClick();
            Assert.Equal(checkedOut, SemiFunc.StatGetRunCurrency());
        }
        finally
        {
            // Money, mode and master status are restored even if an assertion failed.
            SemiFunc.StatSetRunCurrency(old);
            GameManager.instance.gameMode = 0;
            PhotonNetwork.IsMasterClient = true;
        }
    }

    [Fact]
    public void Batteries_are_infinite_every_frame_in_the_pvp_shop_only()
    {
        // levels[0] is not the PvP shop, so the flag must stay off there.
        Host.ChangeLevel(RunManager.instance.levels[0]);
        Assert.False(RoundDirector.instance.debugInfiniteBattery);

        Host.ChangeLevel();
        // Cleared by hand so the next frame proves the plugin sets it again every frame, not only
        // on entry.
        RoundDirector.instance.debugInfiniteBattery = false;
        Host.Frames(1);
        Assert.True(RoundDirector.instance.debugInfiniteBattery);
    }

    /// <summary>
    /// Rows: a handgun carried 3 away is replaced but one let go 1 away is not; equipping a grenade
    /// or using a health pack counts as taken whatever the distance.
    /// </summary>
    [Theory]
    [InlineData("Handgun", "carry", 3f, true)]
    [InlineData("Handgun", "carry", 1f, false)]
    [InlineData("Grenade", "equip", 0f, true)]
    [InlineData("Health Pack", "use", 0f, true)]
    public void A_taken_shop_item_is_replaced_at_its_spot_after_the_respawn_time(string name, string how, float metres, bool replaced)
    {
        Host.ChangeLevel();
        ItemAttributes item = Stocked(name);
        Vector3 spot = item.transform.position;
        PlayerAvatar player = Host.LocalPlayer;
        Vector3 stand = player.transform.position;
        var grabber = player.GetComponent<PhysGrabber>();
        InventorySpot slot = player.GetComponent<Inventory>().inventorySpots[0];
        try
        {
            if (how == "carry")
            {
                // Grabbed, then the player walks off until the hands are the given distance away, and lets go.
                grabber.GrabStarted(item.physGrabObject);
                // Only the x offset changes between rows, so metres alone decides whether the item
                // was moved far enough.
                player.transform.position = spot + new Vector3(metres, -1.2f, -1.5f);
                Host.Frames(2);
                grabber.ReleaseObjectRPC(true, 0f, grabber.photonView.ViewID);
            }
            else if (how == "equip")
                slot.EquipItem(item.GetComponent<ItemEquippable>());
            else
                item.itemToggle.toggleState = true;
            Host.Frames(2);

            // Nothing may appear by 0.4 s and the replacement must be there by 0.6 s, so the
            // respawn time lies between those two points.
            EngineLoop.Run(0.4f);
            Assert.Null(NewAt(spot, item));
            EngineLoop.Run(0.2f);
            Assert.Equal(replaced, NewAt(spot, item) != null);
        }
        finally
        {
            // Lets go, moves the player back and empties the slot so later tests start with a free
            // player.
            grabber.ReleaseObjectRPC(true, 0f, grabber.photonView.ViewID);
            player.transform.position = stand;
            slot.CurrentItem = null;
        }
    }

    [Fact]
    public void An_item_used_up_as_the_level_changes_is_not_replaced_in_the_next_level()
    {
        // The pack is used just before the level changes. After a second in the new shop, only the
        // one pack that shop stocked itself may exist.
        Host.ChangeLevel();
        Stocked("Health Pack").itemToggle.toggleState = true;
        Host.Frames(1);

        Host.ChangeLevel();
        EngineLoop.Run(1f);
        Assert.Single(Stocked(), item => item.item.itemName == "Health Pack");
    }

    [Fact]
    public void An_item_lost_untouched_right_after_spawning_delays_its_spot_2_s_more_each_time_with_one_warning()
    {
        Host.ChangeLevel();
        var log = Host.LogFromHere();
        ItemAttributes item = Stocked("Handgun");
        Vector3 spot = item.transform.position;

        // Loss n waits 0.4 + 2n s and still finds nothing, then 0.2 s more finds the new item: 2.4
        // to 2.6 s after the first loss, 4.4 to 4.6 after the second, 6.4 to 6.6 after the third.
        // The fourth loss only checks that the warning is not logged again.
        for (int loss = 1; loss <= 4; loss++)
        {
            ItemAttributes lost = item;
            lost.physGrabObject.DestroyPhysGrabObject();
            if (loss == 4)
                break;
            EngineLoop.Run(0.4f + 2f * loss);
            Assert.Null(NewAt(spot, lost));
            EngineLoop.Run(0.2f);
            item = NewAt(spot, lost);
            Assert.NotNull(item);
        }
        // Four losses still produce exactly one warning.
        Assert.Single(Regex.Matches(log(), "Handgun keeps getting lost right after spawning"));
    }

    [Fact]
    public void Excluded_items_match_names_or_types_in_any_case_and_blank_tokens_are_skipped()
    {
        var log = Host.LogFromHere();
        // The setting holds only inside the using block, so this level change builds the shop from
        // it. The empty token between the two commas is skipped, and each other token may match an
        // item's name or type in any case.
        using (Host.Setting(PluginConfig.ExcludedItems, " GRENADE,, melee ,shotgun"))
            Host.ChangeLevel();

        string[] excluded = { "Grenade", "Shockwave Grenade", "Baseball Bat", "Sledge Hammer", "Shotgun" };
        var wanted = StatsManager.instance.itemDictionary.Values
            .Where(item => !item.disabled && item.physicalItem && !excluded.Contains(item.itemName))
            .Select(item => item.itemName).OrderBy(name => name).ToList();
        // Read before the next ChangeLevel, which rebuilds the shop with the restored setting.
        string[] stocked = Stocked().Select(item => item.item.itemName).OrderBy(name => name).ToArray();
        Host.ChangeLevel();
        Assert.Contains($"PvP shop plan: {wanted.Count}/{wanted.Count} items", log());
        Assert.Equal(wanted, stocked);
    }

    [Fact]
    public void A_rack_takes_at_most_twelve_items_before_another_is_built()
    {
        var items = StatsManager.instance.itemDictionary;
        Item grenade = items["Grenade"];
        // Ten copies of the grenade under new names bring the plan to 23 items. With 4 on shelves,
        // 19 go to racks, and a cap of 12 per rack needs 2.
        var extra = Enumerable.Range(1, 10).Select(i => new Item
        {
            itemName = $"Grenade {i}", itemType = grenade.itemType, itemVolume = grenade.itemVolume, prefab = grenade.prefab
        }).ToList();
        extra.ForEach(item => items[item.itemName] = item);
        try
        {
            var log = Host.LogFromHere();
            Host.ChangeLevel();
            Assert.Contains("PvP shop plan: 23/23 items, 4 on the shop's shelves, 2 racks", log());
        }
        finally
        {
            // The copies are removed and the level rebuilt so later tests see the normal item
            // list.
            extra.ForEach(item => items.Remove(item.itemName));
            Host.ChangeLevel();
        }
    }
}
