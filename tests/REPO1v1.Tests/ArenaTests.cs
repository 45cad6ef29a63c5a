/*
 * Checks what a level change builds: which shop level and start room are picked, the fixed shop
 * layout, the arena rooms added around it and how their edges are closed, scenery cleared from
 * their tiles, and the ground built around the level. Each test drives a change through Host and
 * then inspects the modules and objects found in the scene. Host.LogFromHere gives a function that
 * returns the log written after the call. Tests that alter shared data, such as the shop list, the
 * level list, the start room or a forced layout, undo it in finally and then call Host.ChangeLevel
 * again. That leaves an ordinary shop for whichever test runs next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using REPO1v1.Patches;
using UnityEngine;
using Xunit;

namespace REPO1v1.Tests;

public class ArenaTests : GameTest
{
    /// <summary>
    /// Reads index 0 on every access, so while a test inserts levels in front it names a different
    /// level; tests that do this keep their own reference.
    /// </summary>
    static Level Shop => RunManager.instance.levelShop[0];

    static Module[] Modules => UnityEngine.Object.FindObjectsOfType<Module>();

    /// <summary>
    /// Single throws if no module or more than one stands on the tile, so each lookup also asserts
    /// that the tile is filled exactly once; the start room is never returned.
    /// </summary>
    static Module At(int x, int y) => Modules.Single(m => !ShopExterior.IsStartRoom(m) && m.GridX == x && m.GridY == y);

    /// <summary>
    /// Everything that is neither a shop module nor the start room, which is the set of rooms the
    /// expansion added.
    /// </summary>
    static List<Module> AddedRooms() => Modules.Where(m => !ShopExterior.IsShopModule(m) && !ShopExterior.IsStartRoom(m)).ToList();

    /// <summary>
    /// Searches inactive objects too (the true argument), so hidden doors are found; the prefix ""
    /// matches every object under the level parent.
    /// </summary>
    static GameObject[] Named(string prefix) => LevelGenerator.Instance.LevelParent.GetComponentsInChildren<Transform>(true)
        .Where(t => t.name.StartsWith(prefix)).Select(t => t.gameObject).ToArray();

    [Fact]
    public void A_level_change_goes_to_a_shop_level_with_a_usable_start_room()
    {
        // Kept before the insert, because afterwards Shop would return the first bare level.
        Level shop = Shop;
        // Only a name is set on these levels; the test relies on them offering no usable start
        // room.
        var bare = Enumerable.Range(0, 3).Select(i => new Level { name = $"Level - Bare Shop {i}" }).ToList();
        // Put ahead of the real shop, so a pick that just took the first entry would land on a
        // bare level.
        RunManager.instance.levelShop.InsertRange(0, bare);
        try
        {
            // After a failed level the game itself goes to a normal level.
            RunManager.instance.debugLevel = null;
            RunManager.instance.ChangeLevel(false, true);
            // The shop is chosen over the three bare levels listed before it, and debugLevel is
            // null again after the change.
            Assert.Same(shop, RunManager.instance.levelCurrent);
            Assert.True(RunManager.instance.levelIsShop);
            Assert.Null(RunManager.instance.debugLevel);

            // With no shop level that has one, any shop level will do.
            RunManager.instance.levelShop.Remove(shop);
            RunManager.instance.ChangeLevel(false, true);
            Assert.Contains(RunManager.instance.levelCurrent, bare);
        }
        finally
        {
            // Puts the list back to the single real shop, then regenerates so later tests start
            // from a normal shop.
            RunManager.instance.levelShop.Clear();
            RunManager.instance.levelShop.Add(shop);
            Host.ChangeLevel();
        }
    }

    [Fact]
    public void The_debug_level_is_restored_even_when_the_level_change_throws_and_a_set_one_is_kept()
    {
        GameDirector director = GameDirector.instance;
        // With no director the change throws NullReferenceException; debugLevel must still be null
        // afterwards, so whatever the change sets is undone on the exception path too.
        GameDirector.instance = null;
        try
        {
            Assert.Throws<NullReferenceException>(() => RunManager.instance.ChangeLevel(true, false));
            Assert.Null(RunManager.instance.debugLevel);
        }
        finally
        {
            // Restored before anything else runs, since every later level change needs the
            // director.
            GameDirector.instance = director;
        }

        Level arena = RunManager.instance.levels[0];
        // A change with an explicit level keeps that level as debugLevel, and the PvP shop stays
        // off outside the shop.
        Host.ChangeLevel(arena);
        Assert.Same(arena, RunManager.instance.levelCurrent);
        Assert.Same(arena, RunManager.instance.debugLevel);
        Assert.False(PvpShop.IsActive);
        Host.ChangeLevel();
    }

    [Fact]
    public void The_shop_starts_from_a_verified_start_room_unless_one_is_already_set()
    {
        Host.ChangeLevel();
        // After a plain change, the start room the generator used must be a verified one, and
        // exactly one start-room module was built from it.
        PrefabRef chosen = LevelGenerator.Instance.DebugStartRoom;
        Assert.Contains(chosen.PrefabName, ShopVariantPatch.VerifiedStartRooms);
        Assert.Single(Modules, m => ShopExterior.IsStartRoom(m) && m.name.StartsWith(chosen.PrefabName));

        // Single fails unless exactly one start room ends in "Mountain 1"; the last assertion
        // shows it is not on the verified list.
        PrefabRef unverified = Shop.StartRooms.Single(room => room.PrefabName.EndsWith("Mountain 1"));
        RunManager.instance.ChangeLevel(true, false);
        // Set after the change begins but before generation finishes, then the loop steps frames
        // until Generated; the built start room proves a preset room is kept and not replaced.
        LevelGenerator.Instance.DebugStartRoom = unverified;
        while (!LevelGenerator.Instance.Generated)
            EngineLoop.Step();
        Assert.Single(Modules, m => ShopExterior.IsStartRoom(m) && m.name.StartsWith(unverified.PrefabName));

        // The using block switches VerifiedShopsOnly off only for this check; once the setting is
        // back on, the same room is filtered out.
        using (Host.Setting(PluginConfig.VerifiedShopsOnly, false))
            Assert.Contains(unverified, ShopVariantPatch.UsableStartRooms(Shop));
        Assert.DoesNotContain(unverified, ShopVariantPatch.UsableStartRooms(Shop));
        Host.ChangeLevel();
    }

    [Fact]
    public void The_shop_gets_the_fixed_layout_connected_to_its_neighbours_wherever_the_level_lists_its_rooms()
    {
        // Each of the layout's rooms stands in another kind's list, so the game's own pick never puts it on its tile.
        Level shop = Shop;
        // The lists are rotated so each list holds another kind's rooms: normal gets special, dead
        // end gets normal, special gets dead end.
        var (normal, deadEnd, special) = (shop.ModulesNormal1, shop.ModulesDeadEnd1, shop.ModulesSpecial);
        (shop.ModulesNormal1, shop.ModulesDeadEnd1, shop.ModulesSpecial) = (special, normal, deadEnd);
        var log = Host.LogFromHere();
        try
        {
            Host.ChangeLevel();

            Assert.Contains("Fixed shop layout: Module - Shop - N - Middle Stands @0", log());
            // Tiles (1,0), (2,0) and (3,0) hold the dead end, the main room and the special room,
            // whichever list each came from.
            Module main = At(2, 0);
            Assert.StartsWith("Module - Shop - N - Middle Stands", main.name);
            Assert.StartsWith("Module - Shop - DE - Car Service", At(1, 0).name);
            Assert.StartsWith("Module - Shop - S - Cosmetic Machine 01", At(3, 0).name);
            // The main room is marked First and opens on all four sides.
            Assert.True(main.First && main.ConnectingBottom && main.ConnectingLeft && main.ConnectingRight && main.ConnectingTop);
            // Grid tile types follow the tile (x = 1, 2, 3 give DeadEnd, Normal, Special), not the
            // list a room was taken from.
            Assert.Equal(new[] { Module.Type.DeadEnd, Module.Type.Normal, Module.Type.Special },
                new[] { 1, 2, 3 }.Select(x => LevelGenerator.Instance.LevelGrid[x, 0].type));
        }
        finally
        {
            (shop.ModulesNormal1, shop.ModulesDeadEnd1, shop.ModulesSpecial) = (normal, deadEnd, special);
            // Regenerates with the lists in their original order.
            Host.ChangeLevel();
        }
    }

    [Fact]
    public void A_layout_the_level_lacks_leaves_the_generated_one()
    {
        var log = Host.LogFromHere();
        // Names a main room the shop level does not have, so the fixed layout cannot be built.
        FixedLayoutPatch.Forced = new FixedLayoutPatch.Layout { Main = "Module - Shop - N - Missing", DeadEnd = "x", Special = "y" };
        try
        {
            Host.ChangeLevel();
        }
        finally
        {
            // Cleared in finally so no later change is forced onto this layout.
            FixedLayoutPatch.Forced = null;
        }

        Assert.Contains("Shop layout not available in Level - Shop, using the vanilla one", log());
        // No layout is recorded as current, the game's own first room stays at (2,0), and the
        // layout's special room is absent.
        Assert.Null(FixedLayoutPatch.Current);
        Assert.True(LevelGenerator.Instance.LevelGrid[2, 0].first);
        Assert.DoesNotContain(Modules, m => m.name.Contains("Cosmetic Machine"));
        Host.ChangeLevel();
    }

    [Fact]
    public void Arena_rooms_from_different_maps_are_added_next_to_the_shop()
    {
        var log = Host.LogFromHere();
        Host.ChangeLevel();

        List<Module> rooms = AddedRooms();
        Assert.Equal(3, rooms.Count);
        // The map is the second " - " part of a room name, so the three rooms come from three
        // different maps.
        Assert.Equal(3, rooms.Select(m => m.name.Split(" - ")[1]).Distinct().Count());
        Assert.All(rooms, m => Assert.Contains(m.name.Replace("(Clone)", ""), ShopExpansionPatch.ArenaRooms));
        Assert.DoesNotContain(rooms, m => m.name.Contains("Central Mine"));
        // Every added room sits at y = 0.1, compared to 3 decimals.
        Assert.All(rooms, m => Assert.Equal(0.1f, m.transform.position.y, 3));
        // The tile above the main room is the only one touching a shop room, so it is taken first;
        // every other room touches it.
        Assert.Contains(rooms, m => m.GridX == 2 && m.GridY == 1);
        // Checks that each room is (2,1) or a neighbour of it. For a neighbour, the distance to
        // (2,1) is 1: (1,1) gives 1+0+0. For (2,1) itself, the distance is 0 and the extra term
        // adds 1.
        Assert.All(rooms, m => Assert.Equal(1, Math.Abs(m.GridX - 2) + Math.Abs(m.GridY - 1) + (m.GridX == 2 && m.GridY == 1 ? 1 : 0)));
        Assert.Contains("Shop layout (5x4):", log());
        Assert.Contains("Shop layout after expansion (+ = added room):", log());

        // Connectors around an added room come from its map; block objects of the shop are skipped.
        foreach (GameObject connect in Named("").Where(o => o.name.EndsWith("Connect(Clone)")))
        {
            // Connectors within 8 m of an added room must be named after one of those rooms' maps
            // (the first word of the connector's name); connectors near no added room are not
            // checked.
            var maps = rooms.Where(m => Vector3.Distance(m.transform.position, connect.transform.position) < 8f)
                .Select(m => m.name.Split(" - ")[1]).ToList();
            if (maps.Any())
                Assert.Contains(connect.name.Split(' ')[0], maps);
        }
        Assert.Empty(Named("Shop Block"));
    }

    [Fact]
    public void Added_rooms_are_closed_toward_other_modules_which_are_closed_toward_them()
    {
        Host.ChangeLevel();

        // Of the three rooms at least one stands above the dead end or the special room.
        int x = new[] { 1, 3 }.First(side => AddedRooms().Any(m => m.GridX == side && m.GridY == 1));
        Assert.False(At(x, 0).ConnectingTop);
        Assert.False(At(x, 1).ConnectingBottom);
        // The point (x*15 - 30, 0, 15), for example (-15, 0, 15) when x = 1; no connector may
        // stand within 0.5 m of it.
        var edge = new Vector3(x * 15f - 30f, 0f, 15f);
        Assert.DoesNotContain(Named("").Where(o => o.name.EndsWith("Connect(Clone)")),
            o => Vector3.Distance(o.transform.position, edge) < 0.5f);
        Module top = At(2, 1);
        // The room above the main room stays open on every side.
        Assert.True(top.ConnectingBottom && top.ConnectingTop && top.ConnectingLeft && top.ConnectingRight);
    }

    [Fact]
    public void No_room_is_added_when_none_is_asked_for_or_no_map_has_one()
    {
        // The setting is back at its former value when the using block ends, after the change.
        using (Host.Setting(PluginConfig.ExtraRooms, 0))
            Host.ChangeLevel();
        Assert.Empty(AddedRooms());

        List<Level> levels = RunManager.instance.levels;
        // With an empty level list no map can supply rooms; the list is restored in finally before
        // the log is checked.
        RunManager.instance.levels = new List<Level>();
        var log = Host.LogFromHere();
        try
        {
            Host.ChangeLevel();
        }
        finally
        {
            RunManager.instance.levels = levels;
        }
        Assert.Contains("No arena rooms found in any map; the shop is not expanded.", log());
        Assert.Empty(AddedRooms());
        // Regenerates with the maps back, so later tests get added rooms again.
        Host.ChangeLevel();
    }

    [Fact]
    public void Scenery_is_cleared_from_added_rooms_doors_opened_and_loose_meshes_made_solid()
    {
        var log = Host.LogFromHere();
        Host.ChangeLevel();

        GameObject tree = Named("Tree").Single();
        // A hidden piece keeps its object but loses its renderer and collider; three garage doors
        // are made inactive.
        Assert.False(tree.GetComponent<MeshRenderer>().enabled);
        Assert.False(tree.GetComponent<Collider>().enabled);
        Assert.Equal(3, Named("Garage Door").Count(door => !door.activeSelf));
        // Rock and Bush gain a BoxCollider, while Truck Body and Street Lamp are left without any
        // collider.
        Assert.All(new[] { "Rock", "Bush" }, name => Assert.NotNull(Named(name).Single().GetComponent<BoxCollider>()));
        Assert.All(new[] { "Truck Body", "Street Lamp" }, name => Assert.Null(Named(name).Single().GetComponent<Collider>()));
        Assert.Contains("Hid 2 piece(s) of shop exterior inside added rooms", log());
        Assert.Contains("Opened 3 shutter(s) in the shop", log());
        Assert.Contains("Gave 2 piece(s) of shop exterior collision", log());
    }

    [Fact]
    public void A_tile_with_scenery_that_cannot_be_hidden_is_not_cleared()
    {
        Host.ChangeLevel();
        LevelGenerator generator = LevelGenerator.Instance;

        // Tile (4,1) holds a mailbox that cannot be hidden, so CanClear refuses it and names it in
        // the blocker text, which ends in "networked"; tile (0,2) can be cleared.
        Assert.False(ShopExterior.CanClear(generator, ShopExpansionPatch.TileBounds(generator, 4, 1), new List<Bounds>(),
            out string blocker));
        Assert.Contains("Mailbox", blocker);
        Assert.EndsWith("networked", blocker);
        Assert.True(ShopExterior.CanClear(generator, ShopExpansionPatch.TileBounds(generator, 0, 2), new List<Bounds>(), out _));
    }

    [Fact]
    public void The_arena_ground_surrounds_the_level_and_patches_the_gaps_in_room_floors()
    {
        var log = Host.LogFromHere();
        // Four extra rooms instead of the default; the cafe room checked below is expected among
        // them.
        using (Host.Setting(PluginConfig.ExtraRooms, 4))
            Host.ChangeLevel();
        // Called once more after the change; the Single lookup below fails if this leaves two
        // grounds.
        ArenaGround.EnsureBuilt(LevelGenerator.Instance);

        Transform ground = Named("PvP Arena Ground").Single().transform;
        Assert.True(ground.IsChildOf(LevelGenerator.Instance.LevelParent.transform));
        List<Transform> parts = ground.Cast<Transform>().ToList();
        int tiles = parts.Count(p => p.name == "Ground");
        // The tile count in the log must match the children named Ground.
        Assert.Contains($"{tiles} floor tiles, 4 patches inside room tiles", log());
        Assert.Equal(4, parts.Count(p => p.name.StartsWith("Wall ")));
        // The west wall stands at x = -52.5.
        Assert.Equal(-52.5f, parts.Single(p => p.name == "Wall West").position.x, 3);

        // The cafe's floor has a 2 m gap down its middle; each 0.5 m strip of it gets a patch.
        Module cafe = AddedRooms().Single(m => m.name.Contains("Cafe"));
        List<Transform> patches = parts.Where(p => p.name == "Ground Patch").ToList();
        // Every patch lies within 1 m of the cafe's centre in x, so they cover its 2 m gap, and
        // each is 15 m long in z.
        Assert.All(patches, p => Assert.InRange(p.position.x - cafe.transform.position.x, -1f, 1f));
        Assert.All(patches, p => Assert.Equal(15f, ((BoxCollider)p.GetComponent<Collider>()).size.z, 3));
        List<Vector3> rooms = Modules.Where(m => !ShopExterior.IsStartRoom(m)).Select(m => m.transform.position).ToList();
        // No floor tile lies within 1 m of a room's centre in x and z, so tiles go only where no
        // module stands.
        Assert.DoesNotContain(parts, p => p.name == "Ground"
            && rooms.Any(r => Mathf.Abs(p.position.x - r.x) < 1f && Mathf.Abs(p.position.z - r.z) < 1f));
    }
}
