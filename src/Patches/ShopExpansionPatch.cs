/*
 * Grows the generated shop during a match by claiming empty grid tiles beside it and filling them
 * with rooms taken from other levels. The start-room postfix wraps the generator's coroutine. Once
 * that coroutine finishes, rooms are picked and their tiles are reserved in ExtraTiles, which
 * every later patch reads. SpawnModule spawns the chosen prefab, ModuleConnectionSet closes
 * neighbours toward added rooms, and the connect and block object patches either skip closed edges
 * or temporarily set the generator's Level to the added room's level, restoring it in a finalizer.
 * ExtraTiles is emptied when tile generation starts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
///     During a match, once the shop's start rooms are generated, extra rooms picked at random from
///     arena maps are placed on free tiles next to the shop. Rooms with a lethal pit are skipped.
///     Connectors around an added room are closed where it has no open neighbour, and connectors
///     and block objects next to it come from the added room's own level.
/// </summary>
[HarmonyPatch(typeof(LevelGenerator))]
internal static class ShopExpansionPatch {
    /// <summary>
    /// One chosen room: the level it comes from (used for its connectors and block objects), its
    /// module prefab, and whether its tile touched an original shop room when it was reserved.
    /// </summary>
    private class ExtraRoom {
        internal Level Level;
        internal PrefabRef Module;
        internal bool NextToShop;
    }

    /// <summary>
    /// PickRooms matches module.PrefabName exactly against this set.
    /// </summary>
    internal static readonly HashSet<string> ArenaRooms = new() {
        // Arctic
        "Module - Arctic - N - 1 - Warehouse",
        "Module - Arctic - N - 2 - Triple Portapotty",
        // Manor
        "Module - Manor - N - 1 - Congregation Room",
        "Module - Manor - N - 1 - Diagonal Hallway",
        "Module - Manor - N - 1 - Central Mine",
        "Module - Manor - N - 2 - Dining Hall",
        "Module - Manor - N - 3 - Bunk Beds",
        "Module - Manor - N - 3 - Treasure Trove",
        // Museum
        "Module - Museum - N - 1 - Cafe",
        // Wizard
        "Module - Wizard - N - 1 - Botanical",
        "Module - Wizard - N - 1 - Cell",
        "Module - Wizard - N - 1 - Recreational",
        "Module - Wizard - N - 2 - Lobby",
        "Module - Wizard - N - 3 - Broken Barricade"
    };

    private static readonly (int, int)[] Offsets = { (0, 1), (1, 0), (0, -1), (-1, 0) };

    /// <summary>
    /// Reserved tiles keyed by grid (x, y); every patch in this class reads this shared table to
    /// recognise added rooms.
    /// </summary>
    private static readonly Dictionary<(int, int), ExtraRoom> ExtraTiles = new();

    /// <summary>
    /// Tiles rejected by ShopExterior.CanClear, with the blocker text it reported, kept only for
    /// the log.
    /// </summary>
    private static readonly Dictionary<(int, int), string> BlockedTiles = new();

    // Height added rooms are lifted by when they are spawned.
    internal const float RoomLift = 0.1f;

    [HarmonyPrefix]
    [HarmonyPatch(nameof(LevelGenerator.TileGeneration))]
    private static void TileGeneration_Prefix() {
        // Emptied before tiles are laid out, so rooms reserved for an earlier layout are not
        // picked up by SpawnModule or the connection patches.
        ExtraTiles.Clear();
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(LevelGenerator.StartRoomGeneration))]
    private static void StartRoomGeneration_Postfix(LevelGenerator __instance, ref IEnumerator __result) {
        // The coroutine is only wrapped when a match is running and at least one extra room is
        // configured; otherwise the generator's enumerator is left unchanged.
        if (PvpShop.IsActive && PluginConfig.ExtraRooms.Value > 0) __result = AddRoomsAfter(__instance, __result);
    }

    /// <summary>
    /// Replays every step of the original start-room coroutine first, so tiles are chosen against
    /// the finished start rooms.
    /// </summary>
    private static IEnumerator AddRoomsAfter(LevelGenerator generator, IEnumerator original) {
        while (original.MoveNext()) yield return original.Current;

        REPO1v1.Logger.LogInfo(
            $"Shop layout ({generator.LevelWidth}x{generator.LevelHeight}):\n{DescribeGrid(generator)}");

        // PickRooms returns at most one room per level, so fewer rooms than configured can come
        // back.
        var rooms = PickRooms(PluginConfig.ExtraRooms.Value);
        if (rooms.Count == 0) {
            REPO1v1.Logger.LogWarning("No arena rooms found in any map; the shop is not expanded.");
            yield break;
        }

        // Pushes pending transform changes to the physics scene so the overlap checks made through
        // CanClear see current positions.
        Physics.SyncTransforms();
        BlockedTiles.Clear();
        var added = new List<string>();

        foreach (var room in rooms) {
            var tile = FindFreeTile(generator, out var nextToShop);
            // When no scoring tile is left, the remaining rooms are dropped; the log then shows
            // added out of picked.
            if (tile == null) break;

            // Marking the tile active takes it out of later FindFreeTile scans and shows it in
            // DescribeGrid; SpawnModule_Prefix recognises it through ExtraTiles.
            tile.active = true;
            tile.type = Module.Type.Normal;
            room.NextToShop = nextToShop;
            ExtraTiles[(tile.x, tile.y)] = room;
            added.Add(room.Module.PrefabName);
        }

        // ModuleAmount is raised by the number of rooms actually placed, not the number requested.
        generator.ModuleAmount += added.Count;
        REPO1v1.Logger.LogInfo(
            $"Shop expanded with {added.Count}/{rooms.Count} room(s): {string.Join(", ", added)}");
        if (BlockedTiles.Count > 0)
            REPO1v1.Logger.LogInfo("Tiles skipped because something is in the way: " + string.Join(", ",
                BlockedTiles.Select(pair => $"({pair.Key.Item1},{pair.Key.Item2}) {pair.Value}")));
        if (added.Count > 0) REPO1v1.Logger.LogInfo($"Shop layout after expansion (+ = added room):\n{DescribeGrid(generator)}");
    }

    // Text map of the grid: N normal, P passage, D dead end, E extraction, S start, + added room,
    // . empty.
    private static string DescribeGrid(LevelGenerator generator) {
        var active = new List<(int, int)>();
        for (var x = 0; x < generator.LevelWidth; x++)
        for (var y = 0; y < generator.LevelHeight; y++)
            if (generator.LevelGrid[x, y].active)
                active.Add((x, y));

        if (active.Count == 0) return "(empty)";

        // Columns are cropped to one tile beyond the active area and rows to one above the top
        // row, clamped to the grid; rows always run down to y 0. Example: active x 3..5 on width
        // 11 prints x2..x6.
        var minX = Mathf.Max(0, active.Min(t => t.Item1) - 1);
        var maxX = Mathf.Min(generator.LevelWidth - 1, active.Max(t => t.Item1) + 1);
        var maxY = Mathf.Min(generator.LevelHeight - 1, active.Max(t => t.Item2) + 1);

        var rows = new List<string>();
        // Rows are printed from the top down, so y grows upward on the page.
        for (var y = maxY; y >= 0; y--) {
            var row = new StringBuilder($"y{y,2} ");
            for (var x = minX; x <= maxX; x++) {
                var tile = generator.LevelGrid[x, y];
                row.Append(!tile.active
                    ? '.'
                    : ExtraTiles.ContainsKey((x, y))
                        ? '+'
                        : tile.type switch {
                            Module.Type.Passage => 'P',
                            Module.Type.DeadEnd => 'D',
                            Module.Type.Extraction => 'E',
                            Module.Type.Start => 'S',
                            _ => 'N'
                        });
            }

            rows.Add(row.ToString());
        }

        // The truck column uses integer division, e.g. 5 for width 11, the same offset TileCenter
        // subtracts.
        rows.Add($"    x{minX}..x{maxX}, truck below x{generator.LevelWidth / 2}");
        return string.Join("\n", rows);
    }

    private static bool InGrid(LevelGenerator generator, int x, int y) {
        return x >= 0 && x < generator.LevelWidth && y >= 0 && y < generator.LevelHeight;
    }

    /// <summary>
    /// Start, passage, dead end and extraction tiles do not count, and neither do tiles added by
    /// this class.
    /// </summary>
    private static bool IsShopRoom(LevelGenerator generator, int x, int y) {
        return InGrid(generator, x, y) &&
               generator.LevelGrid[x, y].active &&
               generator.LevelGrid[x, y].type == Module.Type.Normal &&
               !ExtraTiles.ContainsKey((x, y));
    }

    // Neighbours an added room opens a doorway onto: original shop rooms and other added rooms.
    private static bool IsOpenNeighbour(LevelGenerator generator, int x, int y) {
        return IsShopRoom(generator, x, y) || ExtraTiles.ContainsKey((x, y));
    }

    /// <summary>
    /// Off-grid and inactive tiles count as open yard.
    /// </summary>
    private static bool IsYard(LevelGenerator generator, int x, int y) {
        return !InGrid(generator, x, y) || !generator.LevelGrid[x, y].active;
    }

    /// <summary>
    /// Takes one random qualifying module from normal modules 1 to 3 of each non-null level, then
    /// applies Shuffle to those picks and keeps the first count. Example: three levels with
    /// candidates and count 2 give two rooms from different levels.
    /// </summary>
    private static List<ExtraRoom> PickRooms(int count) {
        var picked = new List<ExtraRoom>();
        foreach (var level in RunManager.instance.levels.Where(level => level != null)) {
            // A ResourcePath is required because the multiplayer spawn in SpawnModule_Prefix
            // instantiates by path.
            var candidates = level.ModulesNormal1.Concat(level.ModulesNormal2).Concat(level.ModulesNormal3)
                .Where(module => module != null && !string.IsNullOrEmpty(module.ResourcePath) &&
                                 ArenaRooms.Contains(module.PrefabName) && !HasDeathPit(module)).ToList();
            if (candidates.Count > 0)
                picked.Add(new ExtraRoom { Level = level, Module = candidates[Random.Range(0, candidates.Count)] });
        }

        picked.Shuffle();
        return picked.Take(count).ToList();
    }

    // A room with a lethal pit is out: any DeathPitForce, or any HurtCollider marked as a death pit.
    private static bool HasDeathPit(PrefabRef module) {
        var prefab = module.Prefab;
        if (prefab == null) return true; // unknown, don't risk it

        // Inactive children are searched too, so a pit disabled in the prefab still rules the room
        // out.
        if (prefab.GetComponentsInChildren<DeathPitForce>(true).Length > 0) return true;

        return prefab.GetComponentsInChildren<HurtCollider>(true).Any(hurt => hurt.deathPit);
    }

    /// <summary>
    /// Scans every inactive tile, keeps only the highest-scoring clearable ones, and picks one at
    /// random. Example: a tile beside one shop room and one shop-adjacent added room scores 11 and
    /// replaces candidates scoring 10.
    /// </summary>
    private static LevelGenerator.Tile FindFreeTile(LevelGenerator generator, out bool nextToShop) {
        var candidates = new List<LevelGenerator.Tile>();
        var bestScore = 0;

        for (var x = 0; x < generator.LevelWidth; x++)
        for (var y = 0; y < generator.LevelHeight; y++) {
            if (generator.LevelGrid[x, y].active) continue;

            var shopNeighbours = Offsets.Count(o => IsShopRoom(generator, x + o.Item1, y + o.Item2));
            var extraNeighbours = Offsets.Count(o =>
                ExtraTiles.TryGetValue((x + o.Item1, y + o.Item2), out var room) && room.NextToShop);

            // Touching an original shop room is worth ten times as much as touching an added room
            // that itself touches the shop; only the best-scoring tiles are kept.
            var score = shopNeighbours * 10 + extraNeighbours;
            // Lower scores can never win, so CanClear is skipped for them; equal scores are still
            // checked.
            if (score == 0 || score < bestScore) continue;

            // Skip tiles where something outside the shop can't be cleared out of the way.
            if (!ShopExterior.CanClear(generator, TileBounds(generator, x, y), ProtectedAreas(generator),
                    out var blocker)) {
                // A rejected tile is checked again on the next call, because each call rescans the
                // grid.
                BlockedTiles[(x, y)] = blocker;
                continue;
            }

            // A higher score discards the candidates gathered so far; equal scores accumulate.
            if (score > bestScore) {
                candidates.Clear();
                bestScore = score;
            }

            candidates.Add(generator.LevelGrid[x, y]);
        }

        // At most four neighbours add 1 each, so a score of 10 or more means at least one original
        // shop room is adjacent.
        nextToShop = bestScore >= 10;
        return candidates.Count > 0 ? candidates[Random.Range(0, candidates.Count)] : null;
    }

    // Bounds of every tile the level generated itself.
    private static List<Bounds> ProtectedAreas(LevelGenerator generator) {
        // Rebuilt for every candidate that reaches CanClear.
        var areas = new List<Bounds>();
        for (var x = 0; x < generator.LevelWidth; x++)
        for (var y = 0; y < generator.LevelHeight; y++)
            if (generator.LevelGrid[x, y].active && !ExtraTiles.ContainsKey((x, y)))
                areas.Add(TileBounds(generator, x, y));
        return areas;
    }

    private static Vector3 TileCenter(LevelGenerator generator, int x, int y) {
        // The tile edge is ModuleWidth * TileSize. Column LevelWidth / 2 is centred on x = 0, and
        // row 0 starts at z = 0, so its centre sits half a tile forward. Example: tile
        // (LevelWidth/2, 0) is at (0, 0, edge/2).
        var tile = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;
        return new Vector3(x * tile - generator.LevelWidth / 2 * tile, 0f, y * tile + tile / 2f);
    }

    /// <summary>
    ///     World-space box a module on this tile occupies.
    /// </summary>
    internal static Bounds TileBounds(LevelGenerator generator, int x, int y) {
        return new Bounds(TileCenter(generator, x, y) + Vector3.up * 2.5f, new Vector3(14f, 5.2f, 14f));
    }

    [HarmonyPrefix]
    [HarmonyPatch("SpawnModule")]
    private static bool SpawnModule_Prefix(LevelGenerator __instance, int x, int y, Vector3 position, Vector3 rotation) {
        // Tiles that are not reserved fall through to the generator's own spawn.
        if (!ExtraTiles.TryGetValue((x, y), out var room)) return true;

        __instance.LevelGrid[x, y].type = Module.Type.Normal;

        // With gameMode 0 the prefab is instantiated locally; otherwise Photon spawns a room
        // object by resource path so every client gets it. Both are raised by RoomLift.
        var result = GameManager.instance.gameMode == 0
            ? Object.Instantiate(room.Module.Prefab, position + Vector3.up * RoomLift, Quaternion.Euler(rotation))
            : PhotonNetwork.InstantiateRoomObject(room.Module.ResourcePath, position + Vector3.up * RoomLift,
                Quaternion.Euler(rotation));

        result.transform.parent = __instance.LevelParent.transform;

        var module = result.GetComponent<Module>();
        // Set before ModuleConnectionSet because ModuleConnectionSet_Prefix reads GridX and GridY
        // to find neighbours.
        module.GridX = x;
        module.GridY = y;

        // Open toward shop rooms, other added rooms and empty yard tiles.
        module.ModuleConnectionSet(IsOpenNeighbour(__instance, x, y + 1) || IsYard(__instance, x, y + 1),
            IsOpenNeighbour(__instance, x, y - 1) || IsYard(__instance, x, y - 1),
            IsOpenNeighbour(__instance, x + 1, y) || IsYard(__instance, x + 1, y),
            IsOpenNeighbour(__instance, x - 1, y) || IsYard(__instance, x - 1, y),
            false);

        // Returning false skips the original SpawnModule, so no vanilla module is created on this
        // tile.
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Module), nameof(Module.ModuleConnectionSet))]
    private static void ModuleConnectionSet_Prefix(Module __instance, ref bool _top, ref bool _bottom, ref bool _right,
        ref bool _left) {
        var generator = LevelGenerator.Instance;
        if (ExtraTiles.Count == 0 || generator == null) return;

        var gridX = __instance.GridX;
        var gridY = __instance.GridY;
        // Added rooms, including the call made from SpawnModule_Prefix, and original shop rooms
        // keep their arguments, so shop rooms can open toward added rooms.
        if (ExtraTiles.ContainsKey((gridX, gridY)) || IsShopRoom(generator, gridX, gridY)) return;

        // Modules other than shop rooms and added rooms stay closed toward an added room.
        _top &= !ExtraTiles.ContainsKey((gridX, gridY + 1));
        _bottom &= !ExtraTiles.ContainsKey((gridX, gridY - 1));
        _right &= !ExtraTiles.ContainsKey((gridX + 1, gridY));
        _left &= !ExtraTiles.ContainsKey((gridX - 1, gridY));
    }

    [HarmonyPrefix]
    [HarmonyPatch("SpawnConnectObject")]
    private static bool SpawnConnectObject_Prefix(LevelGenerator __instance, Vector3 position, out Level __state) {
        // The out parameter must be assigned on every path; null tells the finalizer that nothing
        // was swapped.
        __state = null;

        // An edge of an added room that faces a neighbour that is neither a shop room nor an added
        // room gets no connect object.
        if (IsClosedEdge(__instance, position)) return false;

        __state = SwapToRoomLevel(__instance, position);
        return true;
    }

    [HarmonyFinalizer]
    [HarmonyPatch("SpawnConnectObject")]
    private static void SpawnConnectObject_Finalizer(LevelGenerator __instance, Level __state) {
        // A finalizer runs even if the original throws, so the generator's Level is not left
        // pointing at an added room's level.
        RestoreLevel(__instance, __state);
    }

    /// <summary>
    ///     A block object next to an added room is spawned from that room's own level; during a
    ///     match every other block object is skipped.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("SpawnBlockObject")]
    private static bool SpawnBlockObject_Prefix(LevelGenerator __instance, Vector3 position, out Level __state) {
        __state = SwapToRoomLevel(__instance, position);
        // Returns true when the position is next to an added room or when no match is running.
        return __state != null || !PvpShop.IsActive;
    }

    [HarmonyFinalizer]
    [HarmonyPatch("SpawnBlockObject")]
    private static void SpawnBlockObject_Finalizer(LevelGenerator __instance, Level __state) {
        RestoreLevel(__instance, __state);
    }

    /// <summary>
    /// An edge belongs to an added room when its horizontal distance from the room centre is within
    /// 0.5 of half a tile. Doubling the offset and dividing by the tile edge gives the direction.
    /// Example: an edge half a tile toward +x gives 1, so the neighbour is (roomX+1, roomY).
    /// </summary>
    private static bool IsClosedEdge(LevelGenerator generator, Vector3 edgePosition) {
        var tile = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;

        foreach (var (roomX, roomY) in ExtraTiles.Keys) {
            var delta = edgePosition - TileCenter(generator, roomX, roomY);
            delta.y = 0f;
            if (Mathf.Abs(delta.magnitude - tile / 2f) > 0.5f) continue;

            var otherX = roomX + Mathf.RoundToInt(delta.x * 2f / tile);
            var otherY = roomY + Mathf.RoundToInt(delta.z * 2f / tile);
            if (!IsOpenNeighbour(generator, otherX, otherY)) return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the full 3D distance with the same threshold of half a tile plus 0.5. The first
    /// matching added room in dictionary order wins, and the previous Level is returned for
    /// RestoreLevel.
    /// </summary>
    private static Level SwapToRoomLevel(LevelGenerator generator, Vector3 edgePosition) {
        var tile = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;
        foreach (var ((roomX, roomY), room) in ExtraTiles)
            if (Vector3.Distance(TileCenter(generator, roomX, roomY), edgePosition) < tile / 2f + 0.5f) {
                var original = generator.Level;
                generator.Level = room.Level;
                return original;
            }

        return null;
    }

    private static void RestoreLevel(LevelGenerator generator, Level original) {
        // Null means no swap happened, so the generator's Level is left alone.
        if (original != null) generator.Level = original;
    }
}
