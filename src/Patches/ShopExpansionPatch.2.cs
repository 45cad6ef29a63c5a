using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPO1v1.Patches
{
    // In PvP, rooms taken from the levels' normal modules are placed on free tiles next to the
    // shop (or next to a room placed that way), so the arena gets rooms of its own.
    [HarmonyPatch(typeof(LevelGenerator))]
    internal static class ShopExpansionPatch
    {
        // Added rooms are spawned slightly above the tile position.
        internal const float RoomLift = 0.1f;

        /// <summary>
        /// Names are matched against PrefabName exactly; a room missing from every level's normal
        /// module lists is simply never picked.
        /// </summary>
        internal static readonly HashSet<string> ArenaRooms = new HashSet<string>
        {
            "Module - Arctic - N - 1 - Warehouse",
            "Module - Arctic - N - 2 - Triple Portapotty",
            "Module - Manor - N - 1 - Congregation Room",
            "Module - Manor - N - 1 - Diagonal Hallway",
            "Module - Manor - N - 1 - Central Mine",
            "Module - Manor - N - 2 - Dining Hall",
            "Module - Manor - N - 3 - Bunk Beds",
            "Module - Manor - N - 3 - Treasure Trove",
            "Module - Museum - N - 1 - Cafe",
            "Module - Wizard - N - 1 - Botanical",
            "Module - Wizard - N - 1 - Cell",
            "Module - Wizard - N - 1 - Recreational",
            "Module - Wizard - N - 2 - Lobby",
            "Module - Wizard - N - 3 - Broken Barricade"
        };

        /// <summary>
        /// Four edge neighbours only (up, right, down, left); diagonal tiles never count towards a
        /// tile's score.
        /// </summary>
        private static readonly (int dx, int dy)[] Offsets =
        {
            (0, 1),
            (1, 0),
            (0, -1),
            (-1, 0)
        };

        /// <summary>
        /// Keyed by grid tile; cleared before each tile generation and filled only when the arena
        /// is expanded. Every other patch here treats an empty map as "no expansion" and leaves the
        /// game's behaviour alone.
        /// </summary>
        private static readonly Dictionary<(int x, int y), ExtraRoom> ExtraTiles =
            new Dictionary<(int x, int y), ExtraRoom>();

        // Tiles we could pick but had to skip (something was in the way), with the reason.
        // Logged after the expansion.
        private static readonly Dictionary<(int x, int y), string> BlockedTiles =
            new Dictionary<(int x, int y), string>();

        /// <summary>
        /// One chosen room: the level it was taken from (its connect and block objects come from
        /// that level too) and the module to spawn.
        /// </summary>
        private class ExtraRoom
        {
            internal Level Level;
            internal PrefabRef Module;
            /// <summary>
            /// Set from the tile it was given. Only rooms that touch the shop let further rooms
            /// chain off them, so rooms stay at most one step away from the shop.
            /// </summary>
            internal bool NextToShop;
        }

        // Forget the rooms added on the previous level.
        [HarmonyPrefix]
        [HarmonyPatch("TileGeneration")]
        private static void TileGeneration_Prefix()
        {
            ExtraTiles.Clear();
        }

        /// <summary>
        /// Wraps the start-room coroutine so the added tiles are marked after the shop grid exists
        /// but before modules are spawned.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("StartRoomGeneration")]
        private static void StartRoomGeneration_Postfix(LevelGenerator __instance,
            ref IEnumerator __result)
        {
            // A configured count of zero or less turns the expansion off.
            if (!PvpShop.IsActive || PluginConfig.ExtraRooms.Value <= 0) return;
            __result = AddRoomsAfter(__instance, __result);
        }

        private static IEnumerator AddRoomsAfter(LevelGenerator generator, IEnumerator original)
        {
            while (original.MoveNext()) yield return original.Current;

            Logger.LogInfo($"Shop layout ({generator.LevelWidth}x{generator.LevelHeight}):\n" +
                DescribeGrid(generator));

            // At most one room per level, so the count is also capped by how many levels have a
            // usable arena room.
            var chosen = PickRooms(PluginConfig.ExtraRooms.Value);
            if (chosen.Count == 0)
            {
                Logger.LogWarning("No arena rooms found in any map; the shop is not expanded.");
                yield break;
            }

            // Kinematic colliders don't take part in this frame's physics step yet.
            Physics.SyncTransforms();

            // Cleared once per expansion, not per room, so the log lists every tile skipped on any
            // pass.
            BlockedTiles.Clear();

            var placed = new List<string>();
            foreach (ExtraRoom room in chosen)
            {
                // Each placed room changes the scores for the next search, so tiles are picked one
                // at a time. Once no tile qualifies, the remaining chosen rooms are dropped.
                LevelGenerator.Tile tile = FindFreeTile(generator, out bool nextToShop);
                if (tile == null) break;

                // The tile is marked active and Normal so the generator spawns a module there;
                // SpawnModule_Prefix then substitutes the chosen room.
                tile.active = true;
                tile.type = Module.Type.Normal;
                room.NextToShop = nextToShop;
                ExtraTiles[(tile.x, tile.y)] = room;
                placed.Add(room.Module.PrefabName);
            }

            // Keeps the generator's module total in line with the added tiles.
            generator.ModuleAmount += placed.Count;
            Logger.LogInfo($"Shop expanded with {placed.Count}/{chosen.Count} room(s): " +
                string.Join(", ", placed));

            if (BlockedTiles.Count > 0)
            {
                Logger.LogInfo("Tiles skipped because something is in the way: " +
                    string.Join(", ", BlockedTiles.Select(pair =>
                        $"({pair.Key.x},{pair.Key.y}) {pair.Value}")));
            }
            if (placed.Count > 0)
            {
                Logger.LogInfo($"Shop layout after expansion (+ = added room):\n" +
                    DescribeGrid(generator));
            }
        }

        // Text map of the active part of the grid for the log.
        private static string DescribeGrid(LevelGenerator generator)
        {
            var active = new List<(int x, int y)>();
            for (int x = 0; x < generator.LevelWidth; x++)
                for (int y = 0; y < generator.LevelHeight; y++)
                    if (generator.LevelGrid[x, y].active) active.Add((x, y));

            if (active.Count == 0) return "(empty)";

            // One tile of margin around the active area, clamped to the grid. The rows always run
            // down to y0, where the truck sits.
            int x0 = Mathf.Max(0, active.Min(t => t.x) - 1);
            int x1 = Mathf.Min(generator.LevelWidth - 1, active.Max(t => t.x) + 1);
            int y1 = Mathf.Min(generator.LevelHeight - 1, active.Max(t => t.y) + 1);

            var lines = new List<string>();
            for (int y = y1; y >= 0; y--)
            {
                var row = new StringBuilder($"y{y,2} ");
                for (int x = x0; x <= x1; x++)
                {
                    LevelGenerator.Tile tile = generator.LevelGrid[x, y];
                    row.Append(!tile.active ? '.'
                        : ExtraTiles.ContainsKey((x, y)) ? '+'
                        : tile.type == Module.Type.Passage ? 'P'
                        : tile.type == Module.Type.DeadEnd ? 'D'
                        : tile.type == Module.Type.Extraction ? 'E'
                        : tile.type == Module.Type.Start ? 'S'
                        : 'N');
                }
                lines.Add(row.ToString());
            }
            // The truck column is LevelWidth/2, matching the horizontal centring in TileCenter.
            lines.Add($"    x{x0}..x{x1}, truck below x{generator.LevelWidth / 2}");
            return string.Join("\n", lines);
        }

        private static bool InGrid(LevelGenerator generator, int x, int y)
        {
            return x >= 0 && x < generator.LevelWidth && y >= 0 && y < generator.LevelHeight;
        }

        private static bool IsShopRoom(LevelGenerator generator, int x, int y)
        {
            // Shop rooms are the generator's own Normal tiles; added rooms are excluded so that
            // scoring counts real shop neighbours only.
            return InGrid(generator, x, y)
                && generator.LevelGrid[x, y].active
                && generator.LevelGrid[x, y].type == Module.Type.Normal
                && !ExtraTiles.ContainsKey((x, y));
        }

        private static bool IsOpenNeighbour(LevelGenerator generator, int x, int y)
        {
            return IsShopRoom(generator, x, y) || ExtraTiles.ContainsKey((x, y));
        }

        private static bool IsYard(LevelGenerator generator, int x, int y)
        {
            // Anything off the grid or inactive counts as open yard, so an added room keeps that
            // side open.
            return !InGrid(generator, x, y) || !generator.LevelGrid[x, y].active;
        }

        private static List<ExtraRoom> PickRooms(int count)
        {
            var found = new List<ExtraRoom>();
            foreach (Level level in RunManager.instance.levels.Where(level => level != null))
            {
                List<PrefabRef> rooms = level.ModulesNormal1.Concat(level.ModulesNormal2)
                    .Concat(level.ModulesNormal3)
                    .Where(module => module != null
                        && !string.IsNullOrEmpty(module.ResourcePath)
                        && ArenaRooms.Contains(module.PrefabName)
                        && !HasDeathPit(module))
                    .ToList();

                if (rooms.Count > 0)
                    found.Add(new ExtraRoom { Level = level, Module = rooms[Random.Range(0, rooms.Count)] });
            }

            // Shuffled so that when there are more levels than the requested count, which levels
            // contribute varies between runs.
            found.Shuffle();
            return found.Take(count).ToList();
        }

        // Rooms with a death pit (or without a prefab) are not used.
        private static bool HasDeathPit(PrefabRef module)
        {
            GameObject prefab = module.Prefab;
            if (prefab == null) return true;

            // A room is rejected on a DeathPitForce anywhere in it, including inactive children,
            // or on any HurtCollider flagged as a death pit.
            if (prefab.GetComponentsInChildren<DeathPitForce>(true).Length == 0)
            {
                return
                    prefab.GetComponentsInChildren<HurtCollider>(true).Any(hurt => hurt.deathPit);
            }

            return true;
        }

        // Picks an empty tile next to the shop, or next to an added room that touches the shop.
        // Tiles with more shop neighbours win; tiles whose exterior can't be cleared are skipped.
        private static LevelGenerator.Tile FindFreeTile(LevelGenerator generator, out bool nextToShop)
        {
            var best = new List<LevelGenerator.Tile>();
            int bestScore = 0;

            for (int x = 0; x < generator.LevelWidth; x++)
            {
                for (int y = 0; y < generator.LevelHeight; y++)
                {
                    if (generator.LevelGrid[x, y].active) continue;

                    int shopNeighbours = Offsets.Count(o => IsShopRoom(generator, x + o.dx, y + o.dy));
                    int extraNeighbours = Offsets.Count(o =>
                        ExtraTiles.TryGetValue((x + o.dx, y + o.dy), out ExtraRoom room) && room.NextToShop);
                    // Each shop neighbour is worth 10 and each shop-touching added room 1, so any
                    // shop contact beats any number of added-room contacts. Example: 1 shop + 2
                    // added = 12 and beats 0 + 3 = 3.
                    int score = shopNeighbours * 10 + extraNeighbours;

                    // The clear check is skipped for tiles that can't beat the current best, which
                    // saves the work for tiles that could win.
                    if (score == 0 || score < bestScore) continue;

                    if (!ShopExterior.CanClear(generator, TileBounds(generator, x, y),
                            ProtectedAreas(generator), out string blockedBy))
                    {
                        BlockedTiles[(x, y)] = blockedBy;
                        continue;
                    }

                    if (score > bestScore)
                    {
                        best.Clear();
                        bestScore = score;
                    }
                    best.Add(generator.LevelGrid[x, y]);
                }
            }

            // Scores of 10 or more come only from touching a shop room directly.
            nextToShop = bestScore >= 10;
            return best.Count > 0 ? best[Random.Range(0, best.Count)] : null;
        }

        // Bounds of the active tiles that are not added rooms.
        private static List<Bounds> ProtectedAreas(LevelGenerator generator)
        {
            var areas = new List<Bounds>();
            for (int x = 0; x < generator.LevelWidth; x++)
            {
                for (int y = 0; y < generator.LevelHeight; y++)
                {
                    if (generator.LevelGrid[x, y].active && !ExtraTiles.ContainsKey((x, y)))
                        areas.Add(TileBounds(generator, x, y));
                }
            }
            return areas;
        }

        private static Vector3 TileCenter(LevelGenerator generator, int x, int y)
        {
            // One tile step is one module's width in world units. The grid is centred on x =
            // LevelWidth/2, and z is offset half a step forward.
            float step = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;
            return new Vector3(
                x * step - (generator.LevelWidth / 2) * step,
                0f,
                y * step + step / 2f);
        }

        internal static Bounds TileBounds(LevelGenerator generator, int x, int y)
        {
            // A 14 by 14 footprint, 5.2 high, lifted 2.5 so it sits on the floor; used both to
            // clear the exterior and to mark protected areas.
            return new Bounds(TileCenter(generator, x, y) + Vector3.up * 2.5f,
                new Vector3(14f, 5.2f, 14f));
        }

        [HarmonyPrefix]
        [HarmonyPatch("SpawnModule")]
        private static bool SpawnModule_Prefix(LevelGenerator __instance, int x, int y,
            Vector3 position, Vector3 rotation)
        {
            // Tiles that are not added rooms are left to the game's own spawning.
            if (!ExtraTiles.TryGetValue((x, y), out ExtraRoom room)) return true;

            __instance.LevelGrid[x, y].type = Module.Type.Normal;

            GameObject module;
            // Outside single player (gameMode 0) the room is a network room object, so every
            // client gets it; that path needs the resource path that PickRooms requires.
            if (GameManager.instance.gameMode != 0)
            {
                module = PhotonNetwork.InstantiateRoomObject(room.Module.ResourcePath,
                    position + Vector3.up * RoomLift, Quaternion.Euler(rotation));
            }
            else
            {
                module = Object.Instantiate(room.Module.Prefab,
                    position + Vector3.up * RoomLift, Quaternion.Euler(rotation));
            }
            module.transform.parent = __instance.LevelParent.transform;

            var component = module.GetComponent<global::Module>();
            component.GridX = x;
            component.GridY = y;
            // Each side opens towards the shop, another added room or empty yard. Order is top,
            // bottom, right, left.
            component.ModuleConnectionSet(
                IsOpenNeighbour(__instance, x, y + 1) || IsYard(__instance, x, y + 1),
                IsOpenNeighbour(__instance, x, y - 1) || IsYard(__instance, x, y - 1),
                IsOpenNeighbour(__instance, x + 1, y) || IsYard(__instance, x + 1, y),
                IsOpenNeighbour(__instance, x - 1, y) || IsYard(__instance, x - 1, y),
                false);

            // Skips the original so the game doesn't spawn its own module on this tile as well.
            return false;
        }

        // Modules that are neither shop rooms nor added rooms get no connection towards an
        // added room.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(global::Module), "ModuleConnectionSet")]
        private static void ModuleConnectionSet_Prefix(global::Module __instance,
            ref bool _top, ref bool _bottom, ref bool _right, ref bool _left)
        {
            LevelGenerator generator = LevelGenerator.Instance;
            if (ExtraTiles.Count == 0 || generator == null) return;

            int x = __instance.GridX;
            int y = __instance.GridY;
            // Shop rooms and added rooms keep their connections. Only the other modules are closed
            // off from added rooms, which keeps the added rooms from leading into the rest of the
            // level.
            if (ExtraTiles.ContainsKey((x, y)) || IsShopRoom(generator, x, y)) return;

            _top &= !ExtraTiles.ContainsKey((x, y + 1));
            _bottom &= !ExtraTiles.ContainsKey((x, y - 1));
            _right &= !ExtraTiles.ContainsKey((x + 1, y));
            _left &= !ExtraTiles.ContainsKey((x - 1, y));
        }

        // Edges of an added room that don't lead to a shop room or another added room get no
        // connect object; the others are spawned from the added room's level.
        [HarmonyPrefix]
        [HarmonyPatch("SpawnConnectObject")]
        private static bool SpawnConnectObject_Prefix(LevelGenerator __instance, Vector3 position,
            out Level __state)
        {
            __state = null;
            // With the original skipped, the finalizer sees null and has nothing to restore.
            if (IsClosedEdge(__instance, position)) return false;
            __state = SwapToRoomLevel(__instance, position);
            return true;
        }

        /// <summary>
        /// A finalizer runs even if the original throws, so the generator's level is always put
        /// back.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch("SpawnConnectObject")]
        private static void SpawnConnectObject_Finalizer(LevelGenerator __instance, Level __state)
        {
            RestoreLevel(__instance, __state);
        }

        // Block objects next to an added room come from that room's level.
        [HarmonyPrefix]
        [HarmonyPatch("SpawnBlockObject")]
        private static bool SpawnBlockObject_Prefix(LevelGenerator __instance, Vector3 position,
            out Level __state)
        {
            __state = SwapToRoomLevel(__instance, position);
            // In PvP, block objects are only spawned next to added rooms.
            return __state != null || !PvpShop.IsActive;
        }

        [HarmonyFinalizer]
        [HarmonyPatch("SpawnBlockObject")]
        private static void SpawnBlockObject_Finalizer(LevelGenerator __instance, Level __state)
        {
            RestoreLevel(__instance, __state);
        }

        private static bool IsClosedEdge(LevelGenerator generator, Vector3 edgePosition)
        {
            float step = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;
            foreach ((int x, int y) in ExtraTiles.Keys)
            {
                Vector3 offset = edgePosition - TileCenter(generator, x, y);
                offset.y = 0f;
                // Only edge points about half a step (±0.5) from an added room's centre belong to
                // that room.
                if (Mathf.Abs(offset.magnitude - step / 2f) > 0.5f) continue;

                // Turns the offset into a unit grid direction. Example: an offset of +step/2 in x
                // gives +1, the right neighbour.
                int edgeX = x + Mathf.RoundToInt(offset.x * 2f / step);
                int edgeY = y + Mathf.RoundToInt(offset.z * 2f / step);
                if (!IsOpenNeighbour(generator, edgeX, edgeY)) return true;
            }
            return false;
        }

        private static Level SwapToRoomLevel(LevelGenerator generator, Vector3 edgePosition)
        {
            float radius = LevelGenerator.ModuleWidth * LevelGenerator.TileSize / 2f;
            foreach (KeyValuePair<(int x, int y), ExtraRoom> tile in ExtraTiles)
            {
                // Matches the first added room whose centre lies within half a step plus 0.5;
                // returns the level it replaced so the caller can restore it.
                if (Vector3.Distance(TileCenter(generator, tile.Key.x, tile.Key.y), edgePosition)
                        >= radius + 0.5f) continue;

                Level original = generator.Level;
                generator.Level = tile.Value.Level;
                return original;
            }
            return null;
        }

        private static void RestoreLevel(LevelGenerator generator, Level original)
        {
            if (original != null) generator.Level = original;
        }
    }
}
