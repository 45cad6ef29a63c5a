using HarmonyLib;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
/// In the PvP shop the generated tile layout is replaced by a fixed one after TileGeneration
/// has finished: the main module in the middle of the first row, a dead end and a special
/// module beside it. Safety net: if any of the layout's prefabs doesn't occur in the active
/// level, the vanilla layout stays.
/// </summary>
[HarmonyPatch(typeof(LevelGenerator))]
internal static class FixedLayoutPatch
{
    /// <summary>When set, used instead of a random verified layout.</summary>
    internal static Layout? Forced;

    private static Layout? _current;

    /// <summary>The layout actually applied, or null if the vanilla one stays.</summary>
    internal static Layout? Current => _current;

    [HarmonyPostfix]
    [HarmonyPatch("TileGeneration")]
    private static void TileGeneration_Postfix(LevelGenerator __instance, ref IEnumerator __result)
    {
        // Reset before any early return so the previous level's layout and pinned tiles don't
        // affect a vanilla generation.
        _current = null;
        ForcedTiles.Clear();
        if (!PvpShop.IsActive || (Forced == null && VerifiedLayouts.Length == 0))
            return;
        // Wraps the coroutine; the fixed layout is applied only after the original has run to the
        // end.
        __result = FixAfter(__instance, __result);
    }

    private static IEnumerator FixAfter(LevelGenerator generator, IEnumerator original)
    {
        // Passes on every step of the original so its waits and timing stay the same.
        while (original.MoveNext())
            yield return original.Current;

        // Forced wins. Otherwise VerifiedLayouts is non-empty, as checked in the postfix.
        // Random.Range excludes its upper bound for ints.
        Layout layout = Forced ?? VerifiedLayouts[Random.Range(0, VerifiedLayouts.Length)];

        // Safety net: a layout the active shop level doesn't know can't be spawned
        if (!Exists(generator.Level, layout.Main) ||
            !Exists(generator.Level, layout.DeadEnd) ||
            !Exists(generator.Level, layout.Special))
        {
            REPO1v1.Logger.LogWarning(
                $"Shop layout not available in {generator.Level.name}, using the vanilla one: {layout}");
            // The grid stays as generated and Current stays null.
            yield break;
        }

        // Clear the whole grid, then activate only the layout's three tiles; SpawnModule
        // puts the chosen modules on them.
        for (int x = 0; x < generator.LevelWidth; x++)
            for (int y = 0; y < generator.LevelHeight; y++)
            {
                // Every tile is reset, including the first flag and type, so no tile from the
                // generated layout stays connected.
                generator.LevelGrid[x, y].active = false;
                generator.LevelGrid[x, y].first = false;
                generator.LevelGrid[x, y].type = Module.Type.Normal;
            }

        // Middle column of row 0, e.g. width 5 gives 2 and width 4 gives 2.
        int centreX = generator.LevelWidth / 2;
        // The first flag makes SpawnModule connect this tile downwards as the entry.
        Activate(generator, centreX, 0, Module.Type.Normal).first = true;
        ForcedTiles[(centreX, 0)] = (layout.Main, layout.MainYaw);

        // Left gives (-1, 0) and Right gives (1, 0), so with centre 2 a Left dead end sits at (1,
        // 0).
        var (deadEndDx, deadEndDy) = Offset(layout.DeadEndSide);
        Activate(generator, centreX + deadEndDx, deadEndDy, Module.Type.DeadEnd);
        // NaN means no fixed rotation: SpawnModule's own rotation is kept.
        ForcedTiles[(centreX + deadEndDx, deadEndDy)] = (layout.DeadEnd, float.NaN);

        var (specialDx, specialDy) = Offset(layout.SpecialSide);
        Activate(generator, centreX + specialDx, specialDy, Module.Type.Special);
        ForcedTiles[(centreX + specialDx, specialDy)] = (layout.Special, float.NaN);

        _current = layout;
        REPO1v1.Logger.LogInfo($"Fixed shop layout: {layout}");
    }

    private static LevelGenerator.Tile Activate(LevelGenerator generator, int x, int y, Module.Type type)
    {
        LevelGenerator.Tile tile = generator.LevelGrid[x, y];
        tile.active = true;
        tile.type = type;
        return tile;
    }

    private static (int dx, int dy) Offset(Side side) => side switch
    {
        Side.Left => (-1, 0),
        Side.Right => (1, 0),
        _ => (0, 1)
    };

    private static IEnumerable<PrefabRef> AllModules(Level level) => level.ModulesNormal1
        .Concat(level.ModulesNormal2)
        .Concat(level.ModulesNormal3)
        .Concat(level.ModulesDeadEnd1)
        .Concat(level.ModulesDeadEnd2)
        .Concat(level.ModulesDeadEnd3)
        .Concat(level.ModulesSpecial)
        .Where(module => module != null && !string.IsNullOrEmpty(module.ResourcePath));

    /// <summary>
    /// Only modules with a resource path are considered, since SpawnModule_Prefix instantiates from
    /// that path in multiplayer.
    /// </summary>
    private static bool Exists(Level level, string prefabName) =>
        AllModules(level).Any(module => module.PrefabName == prefabName);

    /// <summary>
    /// Spawns the pinned module on a forced tile, with the layout's rotation where one is given,
    /// and connects it like the vanilla SpawnModule does.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("SpawnModule")]
    private static bool SpawnModule_Prefix(
        LevelGenerator __instance,
        int x,
        int y,
        Vector3 position,
        Vector3 rotation,
        Module.Type type)
    {
        // Tiles that aren't pinned are spawned by the vanilla method.
        if (!ForcedTiles.TryGetValue((x, y), out var forced))
            return true;

        PrefabRef? module = AllModules(__instance.Level)
            .FirstOrDefault(candidate => candidate.PrefabName == forced.Name);
        // If the pinned prefab can't be found, the vanilla method spawns this tile instead.
        if (module == null)
            return true;

        Vector3 spawnRotation = float.IsNaN(forced.RotationY)
            ? rotation
            : new Vector3(0f, forced.RotationY, 0f);
        // A gameMode other than 0 is multiplayer, so the module is a room object that exists once
        // for everyone.
        GameObject gameObject = GameManager.instance.gameMode != 0
            ? PhotonNetwork.InstantiateRoomObject(module.ResourcePath, position, Quaternion.Euler(spawnRotation))
            : Object.Instantiate(module.Prefab, position, Quaternion.Euler(spawnRotation));

        gameObject.transform.parent = __instance.LevelParent.transform;

        Module moduleScript = gameObject.GetComponent<Module>();
        moduleScript.GridX = x;
        moduleScript.GridY = y;
        bool first = __instance.LevelGrid[x, y].first;
        // Connections are top (y+1), bottom (y-1, always for the first tile), right (x+1) and left
        // (x-1).
        moduleScript.ModuleConnectionSet(
            __instance.GridCheckActive(x, y + 1),
            __instance.GridCheckActive(x, y - 1) | first,
            __instance.GridCheckActive(x + 1, y),
            __instance.GridCheckActive(x - 1, y),
            first);

        // Skips the vanilla method so the tile isn't spawned twice.
        return false;
    }

    /// <summary>Known working shop layouts.</summary>
    internal static readonly Layout[] VerifiedLayouts =
    {
        new()
        {
            Main = "Module - Shop - N - Middle Stands", MainYaw = 0f,
            DeadEnd = "Module - Shop - DE - Car Service", DeadEndSide = Side.Left,
            Special = "Module - Shop - S - Cosmetic Machine 01", SpecialSide = Side.Right
        }
    };

    /// <summary>
    /// Top, or any other value, places the module one row above the main one.
    /// </summary>
    internal enum Side { Left, Right, Top }

    internal sealed class Layout
    {
        internal string Main = "";
        internal float MainYaw;
        internal string DeadEnd = "";
        internal Side DeadEndSide;
        internal string Special = "";
        internal Side SpecialSide;

        public override string ToString() => $"{Main} @{MainYaw:0}, {DeadEnd} {DeadEndSide}, {Special} {SpecialSide}";
    }

    /// <summary>Grid tiles the fixed layout pins to a specific prefab and rotation.</summary>
    private static readonly Dictionary<(int X, int Y), (string Name, float RotationY)> ForcedTiles = new();
}
