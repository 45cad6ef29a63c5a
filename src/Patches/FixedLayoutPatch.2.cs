using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPO1v1.Patches;

/// <summary>
/// Forces a shop level layout: the main room centered at the bottom of the grid, a dead
/// end module on one side of it and a special module on another side.
/// If the forced modules can't be found in the level, the level's vanilla layout is used
/// instead.
/// </summary>
[HarmonyPatch(typeof(LevelGenerator))]
internal static class FixedLayoutPatch
{
    /// <summary>
    /// Prefab names must match module PrefabName exactly or the layout is rejected.
    /// </summary>
    internal sealed class Layout
    {
        internal string Main = "";
        /// <summary>Yaw applied to the main room.</summary>
        internal float MainYaw;
        internal string DeadEnd = "";
        internal Side DeadEndSide;
        internal string Special = "";
        internal Side SpecialSide;

        public override string ToString()
        {
            return $"{Main} @{MainYaw:0}, {DeadEnd} {DeadEndSide}, {Special} {SpecialSide}";
        }
    }

    internal enum Side
    {
        Left,
        Right,
        Top
    }

    /// <summary>When set, used instead of a random verified layout.</summary>
    internal static Layout? Forced;
    private static Layout? _current;

    internal static Layout? Current => _current;

    /// <summary>Every shop layout verified against the level data, shop levels only.</summary>
    internal static readonly Layout[] VerifiedLayouts =
    [
        new Layout
        {
            Main = "Module - Shop - N - Middle Stands",
            MainYaw = 0f,
            DeadEnd = "Module - Shop - DE - Car Service",
            DeadEndSide = Side.Left,
            Special = "Module - Shop - S - Cosmetic Machine 01",
            SpecialSide = Side.Right
        }
    ];

    /// <summary>Runs after the vanilla generation finished, then replaces the whole grid.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(LevelGenerator.TileGeneration))]
    private static void TileGeneration_Postfix(LevelGenerator __instance, ref IEnumerator __result)
    {
        // Cleared on every generation so tiles from a previous level are never forced onto a new
        // one.
        _current = null;
        ForcedTiles.Clear();
        if (!PvpShop.IsActive) return;
        // No layout to force: keep the vanilla level.
        if (Forced == null && VerifiedLayouts.Length == 0) return;

        // Wraps the vanilla coroutine instead of replacing it, so vanilla still sets up everything
        // before the grid is rewritten.
        __result = FixAfter(__instance, __result);
    }

    private static IEnumerator FixAfter(LevelGenerator generator, IEnumerator original)
    {
        // Lets vanilla finish completely before its grid is overwritten.
        while (original.MoveNext())
            yield return original.Current;

        Layout layout = Forced ?? VerifiedLayouts[UnityEngine.Random.Range(0, VerifiedLayouts.Length)];
        // All three modules must exist in this level; a partial layout would leave tiles with no
        // matching prefab.
        if (!Exists(generator.Level, layout.Main) || !Exists(generator.Level, layout.DeadEnd) || !Exists(generator.Level, layout.Special))
        {
            REPO1v1.Logger.LogWarning(
                $"Shop layout not available in {generator.Level.name}, using the vanilla one: {layout}");
            yield break;
        }

        // Wipe whatever the vanilla generation managed to build.
        for (int x = 0; x < generator.LevelWidth; x++)
        for (int y = 0; y < generator.LevelHeight; y++)
        {
            generator.LevelGrid[x, y].active = false;
            generator.LevelGrid[x, y].first = false;
            generator.LevelGrid[x, y].type = Module.Type.Normal;
        }

        // Main room sits at row 0, center column, e.g. width 5 gives column 2.
        int midX = generator.LevelWidth / 2;

        // The main room, the first one.
        Activate(generator, midX, 0, Module.Type.Normal).first = true;
        // NaN yaw in the entries below means keep the generator's rotation.
        ForcedTiles[(midX, 0)] = (layout.Main, layout.MainYaw);

        // The dead end next to it.
        (int dx, int dy) = Offset(layout.DeadEndSide);
        // Left and Right are neighbours in row 0; Top is row 1 above the main room.
        Activate(generator, midX + dx, dy, Module.Type.DeadEnd);
        ForcedTiles[(midX + dx, dy)] = (layout.DeadEnd, float.NaN);

        (int sx, int sy) = Offset(layout.SpecialSide);
        Activate(generator, midX + sx, sy, Module.Type.Special);
        ForcedTiles[(midX + sx, sy)] = (layout.Special, float.NaN);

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

    private static (int dx, int dy) Offset(Side side)
    {
        return side switch
        {
            Side.Left => (-1, 0),
            Side.Right => (1, 0),
            _ => (0, 1)
        };
    }

    /// <summary>
    /// Entries without a resource path are skipped because multiplayer spawning instantiates by
    /// that path.
    /// </summary>
    private static IEnumerable<PrefabRef> AllModules(Level level)
    {
        return level.ModulesNormal1.Concat(level.ModulesNormal2).Concat(level.ModulesNormal3)
            .Concat(level.ModulesDeadEnd1).Concat(level.ModulesDeadEnd2).Concat(level.ModulesDeadEnd3).Concat(level.ModulesSpecial)
            .Where(module => module != null && !string.IsNullOrEmpty(module.ResourcePath));
    }

    private static bool Exists(Level level, string prefabName)
    {
        return AllModules(level).Any(module => module.PrefabName == prefabName);
    }

    /// <summary>Replaces the vanilla module of our tiles with the forced ones when they spawn.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(LevelGenerator.SpawnModule))]
    private static bool SpawnModule_Prefix(LevelGenerator __instance, int x, int y, Vector3 position, Vector3 rotation, Module.Type type)
    {
        // Tiles not in the forced set spawn through vanilla.
        if (!ForcedTiles.TryGetValue((x, y), out (string Name, float Yaw) forced)) return true;

        PrefabRef? prefab = AllModules(__instance.Level)
            .FirstOrDefault(module => module.PrefabName == forced.Name);
        // If the prefab vanished the vanilla module spawns instead.
        if (prefab == null) return true;

        Vector3 moduleRotation = float.IsNaN(forced.Yaw) ? rotation : new Vector3(0, forced.Yaw, 0);

        // Game mode 0 is treated as local; otherwise a room object is used so every client gets
        // the module.
        GameObject module = GameManager.instance.gameMode != 0
            ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, Quaternion.Euler(moduleRotation))
            : UnityEngine.Object.Instantiate(prefab.Prefab, position, Quaternion.Euler(moduleRotation));
        module.transform.parent = __instance.LevelParent.transform;

        Module component = module.GetComponent<Module>();
        component.GridX = x;
        component.GridY = y;

        // Open towards every active neighbor, and downwards for the first room.
        bool open = __instance.LevelGrid[x, y].first;
        // Argument order here is top, bottom, right, left, first.
        component.ModuleConnectionSet(
            __instance.GridCheckActive(x, y + 1),
            __instance.GridCheckActive(x, y - 1) || open,
            __instance.GridCheckActive(x + 1, y),
            __instance.GridCheckActive(x - 1, y),
            open);
        return false;
    }

    private static readonly Dictionary<(int x, int y), (string Name, float Yaw)> ForcedTiles = new();
}
