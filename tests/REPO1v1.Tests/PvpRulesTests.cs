/*
 * Tests the PvP rules inside the shop: the shopkeeper, item prompts and batteries, rescuing
 * players who fall out, pulling held items, aiming and zoom, where a dead player's head goes, and
 * the checkout. InShop makes sure a stocked PvP shop exists before a test touches items. Hold and
 * Key return disposables that undo the grab or key press at the end of a using block. Every global
 * a test changes (input axes, game state, master client, player position, health) is put back in
 * finally, because all tests share one scene and one local player. Revive must run after any death
 * so the next test has a living player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using REPO1v1.Patches;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace REPO1v1.Tests;

/// <summary>The PvP rules.</summary>
public class PvpRulesTests : GameTest
{
    /// <summary>
    /// The single grabber instance, used here as the local player's.
    /// </summary>
    static PhysGrabber Grabber => PhysGrabber.instance;

    /// <summary>A stocked PvP shop: another test may have left one that a client never stocked.</summary>
    static void InShop()
    {
        // Regenerates when the shop is off or has fewer items than there are rack placements, i.e.
        // when it was never stocked.
        if (!PvpShop.IsActive || Object.FindObjectsOfType<ItemAttributes>().Length < ArmoryRacks.Placements.Count)
            Host.ChangeLevel();
    }

    /// <summary>
    /// First throws if the shop holds no item of that name.
    /// </summary>
    static ItemAttributes Item(string name) =>
        Object.FindObjectsOfType<ItemAttributes>().First(item => item.item.itemName == name);

    /// <summary>The local player holds the item until the end of a using block.</summary>
    static IDisposable Hold(ItemAttributes item)
    {
        Grabber.GrabStarted(item.physGrabObject);
        // The release uses the same arguments as the mate cleanup further down; the rule test
        // below shows that a view id of -1 would not release.
        return new Host.Restore(() => Grabber.ReleaseObjectRPC(true, 0f, 7));
    }

    static IDisposable Key(KeyCode key)
    {
        // Held until the returned object is disposed.
        Input.SetKey(key, true);
        return new Host.Restore(() => Input.SetKey(key, false));
    }

    /// <summary>Revives the player once the head's move to the checkout has run out.</summary>
    static void Revive(PlayerAvatar player)
    {
        // Waits 80 frames first, so the head's move to the checkout cannot run again after the
        // reset. Health is then set to full, the head's trigger and extraction flags are cleared,
        // and the head goes back to local (0, 1.6, 0).
        Host.Frames(80);
        player.isDisabled = false;
        player.playerHealth.health = player.playerHealth.maxHealth;
        player.playerDeathHead.triggered = player.playerDeathHead.inExtractionPoint = false;
        player.playerDeathHead.transform.localPosition = new Vector3(0f, 1.6f, 0f);
    }

    [Theory]
    [InlineData(true, ShopKeeper.State.Attack, ShopKeeper.State.Idle)]
    [InlineData(true, ShopKeeper.State.PlayerClose, ShopKeeper.State.PlayerClose)]
    [InlineData(true, ShopKeeper.State.PlayerClosest, ShopKeeper.State.PlayerClosest)]
    [InlineData(false, ShopKeeper.State.Attack, ShopKeeper.State.Attack)]
    public void The_disabled_shopkeeper_only_turns_to_close_players(bool disabled, ShopKeeper.State to, ShopKeeper.State state)
    {
        // Cases: a disabled keeper asked to Attack stays Idle, but still takes PlayerClose and
        // PlayerClosest; with the setting off, Attack is taken.
        var keeper = new GameObject("Shop Keeper").AddComponent<ShopKeeper>();
        using (Host.Setting(PluginConfig.DisableShopKeeper, disabled))
            keeper.UpdateState(to);
        // Destroyed before the assert; currentState is still readable on the destroyed component.
        Object.Destroy(keeper.gameObject);
        Assert.Equal(state, keeper.currentState);
    }

    [Theory]
    [InlineData("Shotgun", false)]
    [InlineData("Handgun", true)]
    public void A_battery_without_visual_logic_has_no_visuals_and_charges_without_failing(string gun, bool visuals)
    {
        InShop();
        var battery = Item(gun).GetComponent<ItemBattery>();
        // Charged for one frame. The test passes only if that frame does not throw, and the
        // shotgun must then report no battery visuals while the handgun does.
        battery.charging = true;
        try
        {
            Host.Frames(1);
            Assert.Equal(visuals, battery.hasBatteryVisuals);
        }
        finally
        {
            battery.charging = false;
        }
    }

    [Theory]
    [InlineData("Strength Upgrade", " <color=#FFFFFF>[<u><b>E</b></u>]</color>")]
    [InlineData("Health Pack", " <color=#FFFFFF>[<u><b>E</b></u>]</color>")]
    [InlineData("Handgun", "")]
    public void A_held_upgrade_or_health_pack_shows_the_interact_key(string name, string key)
    {
        InShop();
        ItemAttributes item = Item(name);
        // A gun's trigger is a toggle too, as in the game.
        ItemToggle trigger = item.itemToggle == null ? item.itemToggle = item.gameObject.AddComponent<ItemToggle>() : null;
        using (Hold(item))
            Host.Frames(1);
        if (trigger != null)
        {
            item.itemToggle = null;
            Object.Destroy(trigger);
        }
        // The upgrade and the health pack get the interact key appended to their prompt; the
        // handgun gets nothing.
        Assert.Equal(name + key, item.promptName);
    }

    [Fact]
    public void A_player_fallen_below_the_shop_is_put_back_at_the_truck()
    {
        InShop();
        PlayerAvatar player = Host.LocalPlayer;
        Vector3 start = player.transform.position;
        var log = Host.LogFromHere();
        // The player is dropped to y = -20 while moving down at 30 m/s.
        player.tumble.physGrabObject.rb.velocity = Vector3.down * 30f;
        player.transform.position = new Vector3(0f, -20f, 0f);
        try
        {
            Host.Frames(1);
            // After one frame the player is at the truck spawn point with zero velocity and
            // tumbling. The private fall-damage timer, read through Traverse, is 2.
            Assert.Equal(TruckSafetySpawnPoint.instance.transform.position, player.transform.position);
            Assert.Equal(Vector3.zero, player.tumble.physGrabObject.rb.velocity);
            Assert.True(player.tumble.isTumbling);
            Assert.Equal(2f, Traverse.Create(player).Field<float>("_fallDamageResetTimer").Value);
            Assert.Contains("Player fell out of the shop and was put back at the truck", log());
        }
        finally
        {
            player.transform.position = start;
            player.tumble.isTumbling = false;
        }
    }

    [Theory]
    [InlineData(-14f, "main")]
    [InlineData(-20f, "loading")]
    [InlineData(-20f, "client")]
    [InlineData(-20f, "level")]
    public void A_player_is_left_alone_above_the_line_while_loading_on_a_client_or_outside_the_shop(float y, string when)
    {
        if (when == "level")
        {
            Host.ChangeLevel(RunManager.instance.levels[0]);
            // The arena level gets a truck spawn point so there is somewhere the player could be
            // moved to.
            new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>(); // as in the game's levels
        }
        else
            InShop();
        PlayerAvatar player = Host.LocalPlayer;
        Vector3 start = player.transform.position;
        player.transform.position = new Vector3(0f, y, 0f);
        GameDirector.instance.currentState = when == "loading" ? GameDirector.gameState.Load : GameDirector.gameState.Main;
        // A client case sets gameMode to 1 and clears IsMasterClient; finally restores both with
        // the game state.
        GameManager.instance.gameMode = when == "client" ? 1 : 0;
        PhotonNetwork.IsMasterClient = when != "client";
        try
        {
            Host.Frames(1);
            Assert.Equal(y, player.transform.position.y);
        }
        finally
        {
            GameDirector.instance.currentState = GameDirector.gameState.Main;
            GameManager.instance.gameMode = 0;
            PhotonNetwork.IsMasterClient = true;
            player.transform.position = start;
        }
    }

    [Fact]
    public void A_held_shop_item_lagging_behind_is_put_back_in_hand_with_the_holders_velocity()
    {
        InShop();
        PlayerAvatar player = Host.LocalPlayer;
        Vector3 start = player.transform.position;
        ItemAttributes item = Item("Handgun");
        try
        {
            using (Hold(item))
            {
                Host.Frames(1);
                // Records the hand position, then moves the player 0.5 m in one frame, which the
                // comment puts at 25 m/s.
                Vector3 hand = Grabber.physGrabPointPullerPosition;
                player.transform.position += new Vector3(0.5f, 0f, 0f); // 25 m/s
                Host.Frames(1);

                // The item is put back 0.1 m from the recorded hand point, given a velocity of 20
                // m/s along x, and made always grabbable for 0.2 s.
                Assert.Equal(0.1f, Vector3.Distance(hand, item.transform.position), 4);
                Assert.Equal(new Vector3(20f, 0f, 0f), item.physGrabObject.rb.velocity);
                Assert.Equal(0.2f, Grabber.overrideAlwaysGrabbableTimer);
            }
        }
        finally
        {
            player.transform.position = start;
        }
    }

    [Fact]
    public void The_grab_force_is_raised_while_pulling_a_shop_item_and_restored_even_after_a_throw()
    {
        InShop();
        PhysGrabObject item = Item("Shotgun").physGrabObject;
        using (Host.Setting(PluginConfig.GrabCatchUpDistance, 2f))
        using (Hold(item.GetComponent<ItemAttributes>()))
        {
            Vector3 at = item.transform.position, velocity = item.rb.velocity;
            // The hand point is set 1.9 m ahead of the grab point, just inside the 2 m catch-up
            // distance set above.
            Grabber.physGrabPointPullerPosition = Grabber.physGrabPoint.position + Vector3.forward * 1.9f;
            Host.Frames(1);
            // One frame adds 0.32 m/s along z and leaves the position unchanged, while forceMax is
            // raised to 4.
            Assert.Equal(16f * 0.02f, (item.rb.velocity - velocity).z, 4);
            Assert.Equal(at, item.transform.position);
            Assert.Equal(4f, Grabber.forceMax);

            // A null holder makes PhysicsGrabbingManipulation throw when invoked by reflection;
            // ThrowsAny accepts the reflection wrapper exception. forceMax must still be 4
            // afterwards.
            item.playerGrabbing.Add(null);
            try
            {
                Assert.ThrowsAny<Exception>(() =>
                    AccessTools.Method(typeof(PhysGrabObject), "PhysicsGrabbingManipulation").Invoke(item, null));
            }
            finally
            {
                item.playerGrabbing.Remove(null);
            }
            Assert.Equal(4f, Grabber.forceMax);
        }
    }

    [Theory]
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    [InlineData(false, false, true)]
    public void Only_the_players_own_input_tumbles_them(bool tumbling, bool playerInput, bool taken)
    {
        InShop();
        PlayerTumble tumble = Host.LocalPlayer.tumble;
        // Starts in the opposite state so that a taken request shows as a change; it is reset to
        // not tumbling before the assert.
        tumble.isTumbling = !tumbling;
        tumble.TumbleRequest(tumbling, playerInput);
        bool now = tumble.isTumbling;
        tumble.isTumbling = false;
        // A request to tumble is taken only when it comes from player input, while a request to
        // stop is taken either way.
        Assert.Equal(taken ? tumbling : !tumbling, now);
    }

    [Theory]
    [InlineData(-1, false, true)]
    [InlineData(7, false, false)]
    [InlineData(-1, true, false)]
    public void A_release_without_a_view_id_leaves_a_shop_item_with_its_active_holder(int viewId, bool holderDisabled, bool kept)
    {
        InShop();
        using (Hold(Item("Baseball Bat")))
        {
            Grabber.playerAvatar.isDisabled = holderDisabled;
            // A view id of -1 keeps the item held by an active holder. A view id of 7, or a
            // disabled holder, releases it.
            Grabber.ReleaseObjectRPC(true, 0f, viewId);
            Grabber.playerAvatar.isDisabled = false;
            Assert.Equal(kept, Grabber.grabbed);
        }
    }

    [Fact]
    public void Holding_a_gun_with_the_zoom_key_zooms_in_and_lowers_the_aim_sensitivity()
    {
        InShop();
        // Both axes start at full deflection so the sensitivity scale can be read straight from
        // GetMouseX and GetMouseY.
        Input.SetAxis("Mouse X", 1f);
        Input.SetAxis("Mouse Y", -1f);
        try
        {
            using (Hold(Item("Handgun")))
            {
                using (Key(KeyCode.Mouse1))
                {
                    Host.Frames(1);
                    // While zooming with the handgun, the field of view is 35, mouse input is
                    // scaled to 0.3, and ItemAlt is not reported as held.
                    Assert.Equal(35f, Camera.main.fieldOfView);
                    Assert.Equal(0.3f, InputManager.instance.GetMouseX(), 4);
                    Assert.Equal(-0.3f, InputManager.instance.GetMouseY(), 4);
                    Assert.False(InputManager.instance.KeyHold(InputKey.ItemAlt));
                }
                // Ten frames after the key is let go, the view is back at 70, and the held gun
                // still scales the mouse to 0.6.
                Host.Frames(10);
                Assert.Equal(70f, Camera.main.fieldOfView);
                Assert.Equal(0.6f, InputManager.instance.GetMouseX(), 4);
            }
            // Once released, every gun has no random spread.
            Assert.All(Object.FindObjectsOfType<ItemGun>(), gun => Assert.Equal(0f, gun.gunRandomSpread));
        }
        finally
        {
            Input.SetAxis("Mouse X", 0f);
            Input.SetAxis("Mouse Y", 0f);
        }
    }

    [Theory]
    [InlineData("Grenade Launcher", 35f, 0.3f)]
    [InlineData("Baseball Bat", 70f, 0.6f)]
    [InlineData("Grenade", 70f, 1f)]
    public void Launchers_zoom_like_guns_melee_only_lowers_the_sensitivity_other_items_neither(string name, float fov, float scale)
    {
        InShop();
        Input.SetAxis("Mouse X", 1f);
        try
        {
            using (Hold(Item(name)))
            using (Key(KeyCode.Mouse1))
            {
                Host.Frames(1);
                Assert.Equal(fov, Camera.main.fieldOfView);
                Assert.Equal(scale, InputManager.instance.GetMouseX(), 4);
                // ItemAlt reports held exactly when the view is not zoomed, that is for the bat
                // and the grenade.
                Assert.Equal(fov == 70f, InputManager.instance.KeyHold(InputKey.ItemAlt));
            }
        }
        finally
        {
            Input.SetAxis("Mouse X", 0f);
            // Lets the field of view settle back before the next test.
            Host.Frames(10);
        }
    }

    [Theory]
    [InlineData("none")]
    [InlineData("equipped")]
    [InlineData("held by a mate")]
    public void A_dead_players_head_goes_to_the_checkout_unless_a_revive_item_is_theirs_or_aimed_at_them(string revive)
    {
        InShop();
        PlayerAvatar player = Host.LocalPlayer;
        List<InventorySpot> spots = player.GetComponent<Inventory>().inventorySpots;
        var grenade = Item("Grenade").GetComponent<ItemEquippable>();
        var syringe = Item("Revive Syringe").GetComponent<ItemEquippable>();
        PlayerAvatar mate = GameContent.SpawnPlayer("Mate", "76561190000000002", false, 2);
        var log = Host.LogFromHere();
        // The grenade fills slot 0 in every case; the syringe goes to slot 1, into the mate's
        // hands, or stays where it is.
        spots[0].EquipItem(grenade);
        if (revive == "equipped")
            spots[1].EquipItem(syringe);
        if (revive == "held by a mate")
            mate.GetComponent<PhysGrabber>().GrabStarted(syringe.GetComponent<PhysGrabObject>());
        try
        {
            Host.Frames(1);
            player.playerHealth.Hurt(1000, false);
            Transform head = player.playerDeathHead.transform;
            Vector3 fell = head.position;
            // Waits 80 frames after the death for the head to finish any move to the checkout.
            Host.Frames(80);

            Vector3 checkout = ShopManager.instance.extractionPoint.position + Vector3.up * 0.8f;
            // Only with no revive item does the head end 0.8 m above the checkout; otherwise it
            // stays where it fell.
            Assert.Equal(revive == "none" ? checkout : fell, head.position);
            Assert.True(grenade.isEquipped);
            Assert.False(syringe.isEquipped);
            // The grenade remains equipped and the syringe ends unequipped. The syringe records
            // the dead player as its last equipper only when it was equipped.
            Assert.Equal(revive == "equipped" ? player : null, syringe.GetComponent<ItemReviveItem>().lastEquipper);
            Assert.Contains(revive == "none" ? "died without a revive item; head moved to the checkout"
                : "died with a revive item; reviving on the spot", log());
        }
        finally
        {
            mate.GetComponent<PhysGrabber>().ReleaseObjectRPC(true, 0f, 7);
            Object.Destroy(mate.gameObject);
            // Unequips the grenade where it lies and clears the syringe's last equipper before
            // reviving.
            grenade.ForceUnequip(grenade.transform.position, -1);
            syringe.GetComponent<ItemReviveItem>().lastEquipper = null;
            Revive(player);
        }
    }

    [Theory]
    [InlineData(0f, false)]
    [InlineData(-12f, true)]
    public void A_dead_head_in_the_shop_is_not_outside_the_level_unless_below_it(float y, bool outside)
    {
        InShop();
        PlayerAvatar player = Host.LocalPlayer;
        Vector3 start = player.transform.position;
        // At y = -12 the player is below the shop; at y = 0 the player is not.
        player.transform.position = new Vector3(0f, y, 0f);
        try
        {
            player.playerHealth.Hurt(1000, false);
            Host.Frames(50);
            // After 50 frames, the outside-level timer has passed 0.5 only for the head below the
            // shop.
            Assert.Equal(outside, player.playerDeathHead.outsideLevelTimer > 0.5f);
        }
        finally
        {
            Revive(player);
            player.transform.position = start;
        }
    }

    [Fact]
    public void Upgrades_health_packs_and_the_inventory_work_as_outside_the_shop()
    {
        InShop();
        var pack = Item("Health Pack").GetComponent<ItemHealthPack>();
        // Turns the pack on through its toggle; one frame later it must be used, the upgrade's
        // toggle enabled and the inventory UI shown.
        pack.GetComponent<ItemToggle>().toggleState = true;
        Host.Frames(1);

        Assert.False(Item("Strength Upgrade").itemToggle.disabled);
        Assert.True(pack.used);
        Assert.False(Object.FindObjectsOfType<InventoryUI>().Single().hidden);
    }

    [Fact]
    public void A_method_without_a_shop_check_left_is_reported()
    {
        var start = AccessTools.Method(typeof(ItemGun), "Start");
        var log = Host.LogFromHere();
        // Runs the patch's Transpiler by reflection on ItemGun.Start. That method has no shop
        // checks, so the transpiler must return as many instructions as it got and log that none
        // were found.
        var transpiled = (IEnumerable<CodeInstruction>)AccessTools.Method(typeof(ShopRestrictionPatch), "Transpiler")
            .Invoke(null, new object[] { PatchProcessor.GetOriginalInstructions(start), start });

        Assert.Equal(PatchProcessor.GetOriginalInstructions(start).Count, transpiled.Count());
        Assert.Contains("No shop checks found in ItemGun.Start", log());
    }

    [Theory]
    [InlineData(-1, false)]
    [InlineData(10, false)]
    [InlineData(80, true)]
    public void Checking_out_nothing_with_a_dead_head_in_the_checkout_completes(int framesDead, bool completes)
    {
        InShop();
        PlayerAvatar player = Host.LocalPlayer;
        var checkout = ShopManager.instance.extractionPoint.GetComponent<ExtractionPoint>();
        try
        {
            // -1 means the player stays alive. After 10 frames the head is not yet in the
            // checkout, and after 80 frames it has reached it.
            if (framesDead >= 0)
            {
                player.playerHealth.Hurt(1000, false);
                Host.Frames(framesDead); // the head reaches the checkout after 1.5 s
            }
            checkout.StateSet(ExtractionPoint.State.Active);
            Host.Frames(30);
            checkout.OnShopClick();

            // The checkout completes only with the head inside it; in every other case
            // CancelExtraction returns true.
            Assert.Equal(completes, checkout.StateIs(ExtractionPoint.State.Complete));
            Assert.Equal(!completes, checkout.CancelExtraction());
        }
        finally
        {
            // Set back to Idle and the player revived, so the next test finds the usual shop.
            checkout.StateSet(ExtractionPoint.State.Idle);
            Revive(player);
        }
    }
}
