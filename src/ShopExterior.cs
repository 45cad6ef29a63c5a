using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace REPO1v1;

/// <summary>
/// Tidies the baked scenery around the shop for the added arena rooms: hides exterior
/// pieces reaching into them, opens the shop's garage doors and gives loose scenery
/// meshes collision.
/// </summary>
internal static class ShopExterior
{
    /// <summary>How far outside the rooms a piece is still taken care of.</summary>
    const float OutsideReach = 32;

    /// <summary>Any piece this size or larger is checked against where the floor is.</summary>
    const float LargePiece = 30;

    /// <summary>The area around the truck, which is never touched.</summary>
    static readonly Bounds TruckArea = new(new Vector3(0, 2.5f, -7.5f), new Vector3(8, 6, 15));

    /// <summary>
    /// Whether every scenery piece in <paramref name="area"/> can be hidden; if not,
    /// <paramref name="blocker"/> describes the first one that can't.
    /// </summary>
    internal static bool CanClear(LevelGenerator generator, Bounds area,
        List<Bounds> shopRooms, out string blocker)
    {
        // Stops at the first piece that cannot be hidden. Pieces come from a set, so which one
        // gets reported is not fixed.
        foreach (var piece in PiecesIn(generator, area))
        {
            if (IsHideable(piece, shopRooms))
                continue;

            var bounds = BoundsOf(piece);
            // These are the only ways IsHideable refuses, checked in the same order, so anything
            // left over must reach a shop room.
            var why = IsNetworkedObject(piece.transform)
                ? "networked"
                : bounds.Intersects(TruckArea)
                    ? "reaches the truck area"
                    : "reaches a shop room";
            blocker = $"{PathOf(piece.transform)} [{piece.GetType().Name}]"
                + $" center {bounds.center} size {bounds.size}, {why}";
            return false;
        }

        blocker = "";
        return true;
    }

    /// <summary>Hides the pieces of shop exterior that reach into the added rooms.</summary>
    internal static void ClearAroundAddedRooms(LevelGenerator generator)
    {
        var rooms = Object.FindObjectsOfType<Module>();
        // Shop rooms here exclude the start room, so start-room scenery may still be hidden.
        var shopRooms = rooms
            .Where(module => IsShopModule(module) && !IsStartRoom(module))
            .Select(module => RoomBounds(module.transform.position))
            .ToList();

        var hidden = 0;
        // Only added arena rooms, which are neither shop nor start room, get pieces hidden. A
        // piece in two rooms is hidden and counted twice.
        foreach (var module in rooms.Where(module => !IsShopModule(module) && !IsStartRoom(module)))
            foreach (var piece in PiecesIn(generator, RoomBounds(module.transform.position)))
                if (IsHideable(piece, shopRooms))
                {
                    Hide(piece);
                    hidden++;
                }

        if (hidden > 0)
            REPO1v1.Logger.LogInfo($"Hid {hidden} piece(s) of shop exterior inside added rooms");
    }

    /// <summary>Switches off the garage doors in the shop rooms.</summary>
    internal static void OpenShutters()
    {
        var opened = 0;
        foreach (var module in Object.FindObjectsOfType<Module>()
            .Where(module => IsShopModule(module) && !IsStartRoom(module)))
            foreach (var part in module.GetComponentsInChildren<Transform>(true))
                if (part.name == "Garage Door")
                {
                    part.gameObject.SetActive(false);
                    opened++;
                }

        if (opened > 0)
            REPO1v1.Logger.LogInfo($"Opened {opened} shutter(s) in the shop");
    }

    /// <summary>
    /// Gives the start room's collider-less meshes around the rooms a box collider, so
    /// they can be stood on. Truck parts, networked objects, pieces inside the rooms and
    /// pieces that already overlap something are left alone.
    /// </summary>
    internal static void SolidifyScenery()
    {
        var rooms = Object.FindObjectsOfType<Module>();
        var start = rooms.FirstOrDefault(IsStartRoom);
        var exterior = rooms.Where(module => !IsStartRoom(module)).ToList();
        if (start == null || exterior.Count == 0)
            return;

        // These volumes get no new colliders. They are every added room plus the shop module at
        // (0, 0, 7.5).
        var shopRooms = exterior.Where(module => !IsShopModule(module)
            || Vector3.Distance(module.transform.position, new Vector3(0, 0, 7.5f)) < 1).Select(module =>
            RoomBounds(module.transform.position)).ToList();
        // Starts with zero size at the first room and grows to enclose every room position.
        var area = new Bounds(exterior[0].transform.position, Vector3.zero);
        foreach (var module in exterior)
            area.Encapsulate(module.transform.position);
        // grow outward so pieces around the outermost rooms are included
        area.Expand(new Vector3(OutsideReach, 100, OutsideReach) * 2);

        var added = 0;
        foreach (var renderer in start.GetComponentsInChildren<MeshRenderer>())
        {
            var bounds = renderer.bounds;
            var extent = Mathf.Max(bounds.size.x, bounds.size.z);
            var filter = renderer.GetComponent<MeshFilter>();
            // Only visible layer-0 meshes qualify. They must be 0.3–12 m wide, at least 0.3 m
            // tall, have a bottom no higher than 2 m and a top above 0.3 m, and sit inside the
            // grown box.
            if (!renderer.enabled
                || filter == null || filter.sharedMesh == null
                || renderer.gameObject.layer != 0
                || renderer.GetComponent<Collider>() != null
                || IsNetworkedObject(renderer.transform) || IsTruckPart(renderer.transform)
                || renderer.transform.lossyScale.x <= 0 || renderer.transform.lossyScale.y <= 0
                || renderer.transform.lossyScale.z <= 0
                || bounds.size.y < 0.3f
                || extent < 0.3f
                || extent > 12
                || bounds.min.y > 2
                || bounds.max.y < 0.3f
                || !area.Contains(bounds.center) || bounds.Intersects(TruckArea)
                || shopRooms.Any(room => room.Intersects(bounds))
                || Physics.OverlapBox(bounds.center, bounds.extents * 0.9f,
                    Quaternion.identity, ~0, QueryTriggerInteraction.Ignore).Length > 0)
                continue;
            // Unity sizes a BoxCollider added next to a mesh to that mesh's bounds.
            renderer.gameObject.AddComponent<BoxCollider>();
            added++;
        }

        if (added > 0)
            REPO1v1.Logger.LogInfo($"Gave {added} piece(s) of shop exterior collision");
    }

    static bool IsTruckPart(Transform transform)
    {
        for (var current = transform; current != null; current = current.parent)
            if (current.name.StartsWith("Truck"))
                return true;
        return false;
    }

    /// <summary>
    /// Whether the piece belongs to a networked object: one under a PhotonView that is not
    /// a room module's own.
    /// </summary>
    internal static bool IsNetworkedObject(Transform transform)
    {
        var view = transform.GetComponentInParent<Photon.Pun.PhotonView>();
        // A room module's own PhotonView does not make its scenery networked.
        return view != null && view.GetComponent<Module>() == null;
    }

    /// <summary>Shop rooms carry "Shop" in their name.</summary>
    internal static bool IsShopModule(Module module) => module.name.Contains("Shop");

    /// <summary>The start room is the module holding a <see cref="StartRoom"/>.</summary>
    internal static bool IsStartRoom(Module module) =>
        module.GetComponentInChildren<StartRoom>() != null;

    /// <summary>
    /// A room module's volume: 14 m square and 5.2 m tall, starting just below the
    /// module's position.
    /// </summary>
    static Bounds RoomBounds(Vector3 moduleCenter) =>
        new(moduleCenter - Vector3.up * 0.1f + Vector3.up * 2.5f, new Vector3(14, 5.2f, 14));

    /// <summary>
    /// The scenery pieces touching an area: enabled colliders overlapping it and enabled
    /// renderers of the level's scene whose bounds intersect it, without those that are
    /// out of the way.
    /// </summary>
    static IEnumerable<Component> PiecesIn(LevelGenerator generator, Bounds area)
    {
        // A set, so a piece found both as a collider and as a renderer appears once.
        var pieces = new HashSet<Component>();
        foreach (var collider in Physics.OverlapBox(area.center, area.extents,
            Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
        {
            if (collider.enabled && IsScenery(collider.transform))
                pieces.Add(collider);
        }

        foreach (var renderer in Object.FindObjectsOfType<Renderer>())
        {
            // Colliders come from a physics query. Renderers come from a scene-wide search, so
            // they are limited to the level's scene.
            if (!renderer.enabled || renderer.gameObject.scene != generator.gameObject.scene
                || !IsScenery(renderer.transform))
                continue;
            if (renderer.bounds.Intersects(area))
                pieces.Add(renderer);
        }

        pieces.RemoveWhere(piece => IsOutOfTheWay(piece, area));
        return pieces;
    }

    /// <summary>
    /// Pieces below the area's floor are out of the way. Large pieces are too, unless
    /// their collider reaches above the floor somewhere inside the area; large pieces
    /// without a collider count as out of the way when at least 3 m tall.
    /// </summary>
    static bool IsOutOfTheWay(Component piece, Bounds area)
    {
        var bounds = BoundsOf(piece);
        // For a room volume this is 0.18 m above its bottom, which is 0.02 m below the module's
        // position.
        var floor = area.min.y + 0.1f + 0.1f - 0.02f;
        if (bounds.max.y < floor)
            return true;
        // Anything narrower than 30 m that reaches the floor is always in the way.
        if (Mathf.Max(bounds.size.x, bounds.size.z) < LargePiece)
            return false;

        var collider = piece as Collider ?? piece.GetComponent<Collider>();
        if (collider != null && collider.enabled)
        {
            var ground = HighestPointInside(collider, area);
            return ground == null || ground.Value < floor;
        }

        // A large mesh without a collider that is at least 3 m tall is treated as backdrop.
        return bounds.size.y >= 3;
    }

    static float? HighestPointInside(Collider collider, Bounds area)
    {
        float? highest = null;
        // A 7 × 7 grid of downward rays through cell centres. In a 14 m room they start 1 m from
        // each edge and are 2 m apart.
        const int columns = 7;
        for (var x = 0; x < columns; x++)
            for (var z = 0; z < columns; z++)
            {
                var from = new Vector3(
                    Mathf.Lerp(area.min.x, area.max.x, (x + 0.5f) / columns),
                    area.max.y,
                    Mathf.Lerp(area.min.z, area.max.z, (z + 0.5f) / columns));
                // Tests only this collider. The ray reaches 0.2 m below the area's bottom.
                if (!collider.Raycast(new Ray(from, Vector3.down), out var hit, area.size.y + 0.2f))
                    continue;
                highest = highest == null ? hit.point.y : Mathf.Max(highest.Value, hit.point.y);
            }
        return highest;
    }

    static bool IsScenery(Transform transform)
    {
        // Players, grabbable items and cameras are never scenery.
        if (transform.GetComponentInParent<PlayerAvatar>() != null
            || transform.GetComponentInParent<PhysGrabObject>() != null
            || transform.GetComponentInParent<Camera>() != null)
            return false;

        var level = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelParent : null;
        // Only objects under the level's parent count.
        if (level == null || !transform.IsChildOf(level.transform))
            return false;

        // outside any room module, or part of the start room
        var module = transform.GetComponentInParent<Module>();
        // Pieces inside any other module belong to that room and are left alone.
        return module == null || IsStartRoom(module);
    }

    /// <summary>
    /// Networked pieces and pieces reaching the truck area are never hidden; colliders
    /// only when they stay clear of the shop rooms.
    /// </summary>
    static bool IsHideable(Component piece, List<Bounds> shopRooms)
    {
        if (IsNetworkedObject(piece.transform))
            return false;
        var bounds = BoundsOf(piece);
        if (bounds.Intersects(TruckArea))
            return false;
        // A renderer is hidden even over a shop room, since that only removes visuals. A collider
        // is kept there so floors and walls stay solid.
        return piece is Renderer || !shopRooms.Any(room => room.Intersects(bounds));
    }

    static string PathOf(Transform transform)
    {
        var path = new List<string>();
        for (var current = transform; current != null; current = current.parent)
            path.Insert(0, current.name);
        return string.Join("/", path);
    }

    static Bounds BoundsOf(Component piece) =>
        piece is Collider collider ? collider.bounds : ((Renderer)piece).bounds;

    static void Hide(Component piece)
    {
        switch (piece)
        {
            case Collider collider:
                collider.enabled = false;
                break;
            case Renderer renderer:
                renderer.enabled = false;
                break;
        }
    }
}
