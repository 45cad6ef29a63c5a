using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace REPO1v1;

/// <summary>
/// Handles the scenery around the shop and the rooms added to it: opens the
/// shutters of the added shop modules, gives the start room's scenery meshes
/// collision and hides leftover scenery inside the added rooms. Networked
/// objects and the truck are left untouched.
/// </summary>
internal static class ShopExterior
{
    /// <summary>
    /// How far beyond the added rooms scenery still gets collision.
    /// </summary>
    private const float OutsideReach = 32f; // [m]

    /// <summary>
    /// Pieces this big are checked against their actual surface instead of their bounds.
    /// </summary>
    private const float LargePiece = 30f; // [m]

    /// <summary>
    /// The truck area inside the shop: pieces here belong to the truck, never to scenery.
    /// </summary>
    private static readonly Bounds TruckArea = new(
        new Vector3(0f, 2.5f, -7.5f),
        new Vector3(8f, 6f, 15f));

    /// <summary>
    /// Whether every scenery piece in an area is something <see cref="ClearAroundAddedRooms"/>
    /// could hide. Shop preparation must not continue while a piece it cannot touch
    /// (networked, or reaching the truck area) stands inside a room outline.
    /// </summary>
    internal static bool CanClear(LevelGenerator generator, Bounds area, List<Bounds> shopRooms,
        out string blocker)
    {
        // Reports only the first blocking piece. The reason is checked in the same order as
        // IsHideable: networked, then truck area, then shop room.
        foreach (var piece in PiecesIn(generator, area))
        {
            if (IsHideable(piece, shopRooms)) continue;

            var bounds = BoundsOf(piece);
            var reason = IsNetworkedObject(piece.transform) ? "networked"
                : bounds.Intersects(TruckArea) ? "reaches the truck area"
                : "reaches a shop room";
            blocker =
                $"{PathOf(piece.transform)} [{piece.GetType().Name}] center {bounds.center} size {bounds.size}, {reason}";
            return false;
        }

        // Empty blocker means nothing stops clearing.
        blocker = "";
        return true;
    }

    /// <summary>
    /// Hides leftover scenery inside the rooms added around the shop. The start
    /// room and the other shop modules are left alone.
    /// </summary>
    internal static void ClearAroundAddedRooms(LevelGenerator generator)
    {
        var modules = Object.FindObjectsOfType<Module>();
        // Only the added shop modules count here. Colliders reaching them stay, while renderers
        // reaching them are still hidden.
        var shopRooms = modules
            .Where(module => IsShopModule(module) && !IsStartRoom(module))
            .Select(module => RoomBounds(module.transform.position))
            .ToList();

        var hidden = 0;
        // Only added rooms that are not shop modules get cleared.
        foreach (var module in modules.Where(module => !IsShopModule(module) && !IsStartRoom(module)))
        {
            foreach (var piece in PiecesIn(generator, RoomBounds(module.transform.position)))
            {
                if (!IsHideable(piece, shopRooms)) continue;

                Hide(piece);
                hidden++;
            }
        }

        if (hidden > 0)
            REPO1v1.Logger.LogInfo($"Hid {hidden} piece(s) of shop exterior inside added rooms");
    }

    /// <summary>
    /// Opens the shutters ("Garage Door") of every shop module other than the start room.
    /// </summary>
    internal static void OpenShutters()
    {
        var opened = 0;
        foreach (var shopModule in Object.FindObjectsOfType<Module>().Where(module => IsShopModule(module) && !IsStartRoom(module)))
        {
            // Includes inactive children, so doors that are already closed off are counted too.
            foreach (var part in shopModule.GetComponentsInChildren<Transform>(true)
                         .Where(part => part.name == "Garage Door")
                         .ToList())
            {
                // Deactivating removes the door's collision along with its visuals.
                part.gameObject.SetActive(false);
                opened++;
            }
        }

        if (opened > 0)
            REPO1v1.Logger.LogInfo($"Opened {opened} shutter(s) in the shop");
    }

    /// <summary>
    /// Gives a box collider to scenery meshes of the start room around the added
    /// rooms. Pieces with an existing collider, pieces on other layers, the truck,
    /// networked objects and pieces reaching a room or an occupied space are left alone.
    /// </summary>
    internal static void SolidifyScenery()
    {
        var modules = Object.FindObjectsOfType<Module>();
        var startRoom = modules.FirstOrDefault(IsStartRoom);
        var otherRooms = modules.Where(module => !IsStartRoom(module)).ToList();
        if (startRoom == null || otherRooms.Count == 0) return;

        // Unlike elsewhere, this set holds the non-shop rooms plus only the shop module centred
        // within 1 m of (0, 0, 7.5).
        var shopRooms = otherRooms
            .Where(module => !IsShopModule(module) || Vector3.Distance(module.transform.position,
                new Vector3(0f, 0f, 7.5f)) < 1f)
            .Select(module => RoomBounds(module.transform.position))
            .ToList();

        // All added rooms plus the courtyard between them.
        var area = new Bounds(otherRooms[0].transform.position, Vector3.zero);
        foreach (var module in otherRooms) area.Encapsulate(module.transform.position);
        // Expand grows the full size, hence ×2 for OutsideReach on each side. Example: rooms
        // spanning x -15..15 give -47..47.
        area.Expand(new Vector3(OutsideReach, 100f, OutsideReach) * 2f);

        var added = 0;
        foreach (var mesh in startRoom.GetComponentsInChildren<MeshRenderer>())
        {
            var bounds = mesh.bounds;
            // The larger horizontal side of the piece's bounds.
            var footprint = Mathf.Max(bounds.size.x, bounds.size.z);

            var filter = mesh.GetComponent<MeshFilter>();
            // Keeps only pieces a player could walk into: at least 0.3 m tall, footprint 0.3–12 m,
            // reaching somewhere between 0.3 m and 2 m height. Zero or negative scale is skipped.
            if (!mesh.enabled || filter == null || filter.sharedMesh == null
                || mesh.gameObject.layer != LayerMask.NameToLayer("Default")
                || mesh.GetComponent<Collider>() != null
                || IsNetworkedObject(mesh.transform)
                || IsTruckPart(mesh.transform)
                || mesh.transform.lossyScale.x <= 0f || mesh.transform.lossyScale.y <= 0f
                || mesh.transform.lossyScale.z <= 0f
                || bounds.size.y < 0.3f || footprint < 0.3f || footprint > 12f
                || bounds.min.y > 2f || bounds.max.y < 0.3f
                || !area.Contains(bounds.center)
                || bounds.Intersects(TruckArea)
                || shopRooms.Any(room => room.Intersects(bounds)))
                continue;

            // Any non-trigger collider on any layer in that space skips the piece. The 90% box
            // lets pieces that merely touch neighbours through.
            if (Physics.OverlapBox(bounds.center, bounds.extents * 0.9f, Quaternion.identity, ~0,
                    QueryTriggerInteraction.Ignore).Length > 0) continue;

            // Unity sizes a box collider added next to a renderer to the mesh bounds.
            mesh.gameObject.AddComponent<BoxCollider>();
            added++;
        }

        if (added > 0)
            REPO1v1.Logger.LogInfo($"Gave {added} piece(s) of shop exterior collision");
    }

    /// <summary>
    /// True if the piece or any ancestor is named starting with "Truck".
    /// </summary>
    private static bool IsTruckPart(Transform transform)
    {
        for (var current = transform; current != null; current = current.parent)
            if (current.name.StartsWith("Truck")) return true;
        return false;
    }

    /// <summary>
    /// Networked objects (items, players) never belong to the scenery. A view on a
    /// module itself marks a room, not an object.
    /// </summary>
    internal static bool IsNetworkedObject(Transform transform)
    {
        // GetComponentInParent includes the object itself, so the nearest view decides.
        var photonView = transform.GetComponentInParent<PhotonView>();
        return photonView != null && photonView.GetComponent<Module>() == null;
    }

    /// <summary>
    /// Case-sensitive substring match on the module's object name.
    /// </summary>
    internal static bool IsShopModule(Module module) => module.name.Contains("Shop");

    internal static bool IsStartRoom(Module module) => module.GetComponentInChildren<StartRoom>() != null;

    /// <summary>
    /// Example: a module at y = 0 gives y -0.2..5.0 over a 14 × 14 m footprint.
    /// </summary>
    private static Bounds RoomBounds(Vector3 moduleCenter) => new(
        moduleCenter - Vector3.up * 0.1f + Vector3.up * 2.5f,
        new Vector3(14f, 5.2f, 14f));

    /// <summary>
    /// Scenery pieces inside an area: level colliders, plus level renderers without
    /// a collider (decorative meshes). Players, items and UI are never scenery.
    /// </summary>
    private static IEnumerable<Component> PiecesIn(LevelGenerator generator, Bounds area)
    {
        // A piece with both a collider and a renderer appears as two components, and each is
        // checked and hidden on its own.
        var pieces = new HashSet<Component>();

        foreach (var collider in Physics.OverlapBox(area.center, area.extents, Quaternion.identity, ~0,
                     QueryTriggerInteraction.Ignore))
        {
            if (!collider.enabled || !IsScenery(collider.transform)) continue;
            pieces.Add(collider);
        }

        // Renderers are matched by bounds against all objects in the generator's scene, so meshes
        // without a collider are found too.
        foreach (var renderer in Object.FindObjectsOfType<Renderer>())
        {
            if (!renderer.enabled || renderer.gameObject.scene != generator.gameObject.scene
                || !IsScenery(renderer.transform)) continue;

            if (renderer.bounds.Intersects(area))
                pieces.Add(renderer);
        }

        pieces.RemoveWhere(piece => IsOutOfTheWay(piece, area));
        return pieces;
    }

    /// <summary>
    /// A piece hanging over an added room's edge can be so large that its whole
    /// bounds count as "inside" though all of it is far away from the floor. A
    /// large piece is checked with its actual surface: a ray straight down through
    /// the room footprint, and only a surface reaching inside the floor area counts.
    /// </summary>
    private static bool IsOutOfTheWay(Component piece, Bounds area)
    {
        var bounds = BoundsOf(piece);
        // Just below the room's floor: with RoomBounds at y = 0 this is -0.02. Pieces entirely
        // below it are ignored.
        var floorTop = area.min.y + 0.1f + 0.1f - 0.02f;
        if (bounds.max.y < floorTop)
            return true;

        // Pieces under 30 m are judged by their bounds alone.
        if (Mathf.Max(bounds.size.x, bounds.size.z) < LargePiece) return false;

        var collider = piece as Collider ?? piece.GetComponent<Collider>();
        if (collider != null && collider.enabled)
        {
            var highest = HighestPointInside(collider, area);
            // No ray hit means no surface above the room footprint.
            return highest == null || highest.Value < floorTop;
        }

        // A large renderer without an enabled collider counts as out of the way only when at least
        // 3 m tall.
        return bounds.size.y >= 3f;
    }

    private static float? HighestPointInside(Collider collider, Bounds area)
    {
        // 7 × 7 = 49 rays through cell centres, cast from the top and 0.2 m past the bottom.
        const int Grid = 7;
        float? highest = null;
        for (var x = 0; x < Grid; x++)
            for (var z = 0; z < Grid; z++)
            {
                var from = new Vector3(
                    Mathf.Lerp(area.min.x, area.max.x, (x + 0.5f) / Grid),
                    area.max.y,
                    Mathf.Lerp(area.min.z, area.max.z, (z + 0.5f) / Grid));
                if (!collider.Raycast(new Ray(from, Vector3.down), out var hit, area.size.y + 0.2f)) continue;
                highest = highest == null ? hit.point.y : Mathf.Max(highest.Value, hit.point.y);
            }

        return highest;
    }

    /// <summary>
    /// Scenery: part of the current level, yet not attached to any room other than
    /// the start room. Players, the camera and grabbable objects count as no.
    /// </summary>
    private static bool IsScenery(Transform transform)
    {
        if (transform.GetComponentInParent<PlayerAvatar>() != null
            || transform.GetComponentInParent<PhysGrabObject>() != null
            || transform.GetComponentInParent<Camera>() != null)
            return false;

        // Without a level parent nothing counts as scenery.
        var level = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelParent : null;
        if (level == null || !transform.IsChildOf(level.transform)) return false;

        var module = transform.GetComponentInParent<Module>();
        return module == null || IsStartRoom(module);
    }

    /// <summary>
    /// Networked pieces and pieces reaching the truck area are never hidden.
    /// Renderers are hidden otherwise, colliders only when they reach no shop room.
    /// </summary>
    private static bool IsHideable(Component piece, List<Bounds> shopRooms)
    {
        if (IsNetworkedObject(piece.transform)) return false;

        var bounds = BoundsOf(piece);
        if (bounds.Intersects(TruckArea)) return false;
        return piece is Renderer
               || !shopRooms.Any(room => room.Intersects(bounds));
    }

    private static string PathOf(Transform transform)
    {
        var parts = new List<string>();
        for (var current = transform; current != null; current = current.parent)
            parts.Insert(0, current.name);
        return string.Join("/", parts);
    }

    /// <summary>
    /// Only colliders and renderers may be passed, and any other component throws on the cast.
    /// </summary>
    private static Bounds BoundsOf(Component piece) => piece is Collider collider
        ? collider.bounds
        : ((Renderer)piece).bounds;

    private static void Hide(Component piece)
    {
        if (piece is Collider collider) collider.enabled = false;
        else if (piece is Renderer renderer) renderer.enabled = false;
    }
}
