using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace REPO1v1
{
    /// <summary>
    /// The PvP shop's display. Every item the shop can sell gets a spawn position and rotation.
    /// Items first go on the shop's own shelf spots in the main room, then on display racks built
    /// against the main room's walls. Tall items go on floor rows along those walls and down the
    /// middle of the rooms.
    ///
    /// Scenery props in a rack's way are disabled. Anything structural or too big makes the wall
    /// segment be skipped instead. Walls too close to the extraction point are never used.
    /// </summary>
    static class ArmoryRacks
    {
        private const float ModuleSize = 15.0f;
        private const float SegmentWidth = 4.6f;
        private const float SegmentOffset = 4.6f;
        private const float MaxPropSize = 6.0f;
        private const float MaxWallPropSize = 10.0f;
        private const float RackDepth = 0.7f;
        private const float FloorRowDepth = 1.2f;
        private const float BoardThickness = 0.05f;
        private const float WallGap = 0.05f;

        /// <summary>
        /// Wall and floor segments whose floor point lies within 5 m of the extraction point are
        /// dropped.
        /// </summary>
        private const float ExtractionClearance = 5.0f;
        private const int RackCapacity = 12;

        internal static IReadOnlyList<Placement> Placements => Plan;
        internal static IReadOnlyList<Item> UnplacedItems => UnplacedList;

        private static LevelGenerator _plannedFor;
        private static int _rackCount;
        private static int _floorRowCount;

        // Items taller than this stand on a floor row rather than on a rack shelf.
        private const float TallItem = 0.7f;
        private const float SlotGap = 0.08f;

        // Why the last wall probe failed.
        private static string _probeFailure;

        // An opaque Standard material from the scene, copied once with every texture stripped.
        private static Material _rackMaterial;

        /// <summary>
        /// Plans where every item goes: the shop's own shelves first, then racks against the main
        /// room's walls, then floor rows. Runs once per level generator.
        /// </summary>
        internal static void EnsurePlanned()
        {
            var generator = LevelGenerator.Instance;
            // The plan is rebuilt only while the shop is active and only when the generator
            // instance changes.
            if (!PvpShop.IsActive || generator == null || _plannedFor == generator ||
                StatsManager.instance == null)
            {
                return;
            }

            // Set before planning, so another call for the same generator returns at once, even if
            // this one stops partway.
            _plannedFor = generator;

            Plan.Clear();
            Unplaced.Clear();
            UnplacedList.Clear();
            RejectedSegments.Clear();
            UsedSegments.Clear();
            _rackCount = 0;
            _floorRowCount = 0;

            // Physics queries use collider poses from the last sync, so each batch of scenery
            // changes is synced before the probes that follow.
            Physics.SyncTransforms();

            ShopExterior.ClearAroundAddedRooms(generator);

            ShopExterior.OpenShutters();
            Physics.SyncTransforms();
            ShopExterior.SolidifyScenery();
            ArenaGround.EnsureBuilt(generator);
            Physics.SyncTransforms();

            Module main = MainRoom();

            // Racks only go against the main room's walls; floor rows may also use its middle.
            var start = FindWallSegments(generator)
                .Where(segment => main != null && segment.Module == main.transform).ToList();
            var walls = new Queue<Segment>(start);
            // Floor rows reuse the same wall segments; UsedSegments keeps them off any segment a
            // rack already holds.
            var floors = new Queue<Segment>(start.Concat(
                RoomCentreSegments().Where(segment => main != null && segment.Module == main.transform)));

            var placeable = StatsManager.instance.itemDictionary.Values
                .Where(item => item != null && !item.disabled && item.physicalItem &&
                               !string.IsNullOrEmpty(item.prefab?.ResourcePath) && !IsExcluded(item))
                .OrderBy(item =>
                {
                    // Types missing from TypeOrder sort after all listed ones; within a type,
                    // items sort by name.
                    int order = Array.IndexOf(TypeOrder, item.itemType);
                    return order < 0 ? TypeOrder.Length : order;
                })
                .ThenBy(item => item.itemName)
                .ToList();

            var onShelves = main != null ? PlaceOnShopShelves(placeable, main) : new HashSet<Item>();
            placeable = placeable.Where(item => !onShelves.Contains(item)).ToList();

            var racks = new List<Row>();
            // Racks are planned before floor rows, so they get first pick of the wall segments.
            foreach (Item item in placeable.Where(item => !StandsOnFloor(item)))
            {
                Place(item, racks, walls, false);
            }

            var floorRows = new List<Row>();
            foreach (Item item in placeable.Where(StandsOnFloor))
            {
                Place(item, floorRows, floors, true);
            }

            CentreShelves(racks.Concat(floorRows));

            REPO1v1.Logger.LogInfo($"PvP shop plan: {Plan.Count}/{placeable.Count + onShelves.Count} items, " +
                           $"{onShelves.Count} on the shop's shelves, {_rackCount} racks, " +
                           $"{_floorRowCount} floor rows" +
                           (Unplaced.Count > 0 ? $", no space for: {string.Join(", ", Unplaced)}" : ""));
            if (RejectedSegments.Count > 0)
            {
                REPO1v1.Logger.LogInfo("Walls skipped because something is in the way:" +
                               string.Concat(RejectedSegments.Select(r => "\n  " + r)));
            }
        }

        /// <summary>The shop's normal room closest to (0, 7.5) on the ground plane, never a start room.</summary>
        private static Module MainRoom()
        {
            return Object.FindObjectsOfType<Module>()
                .Where(module => ShopExterior.IsShopModule(module) && !ShopExterior.IsStartRoom(module) &&
                                 module.name.Contains(" - N - "))
                .OrderBy(module => Vector3.Distance(module.transform.position,
                    new Vector3(0.0f, module.transform.position.y, 7.5f)))
                .FirstOrDefault();
        }

        /// <summary>
        /// Puts items on the main room's own item spots whose volume matches theirs, type by type.
        /// Returns the items that took a spot.
        /// </summary>
        private static HashSet<Item> PlaceOnShopShelves(List<Item> items, Module main)
        {
            UsedShelfSpots.Clear();

            var used = new HashSet<Item>();
            // Positions are rounded to centimetres so float noise cannot reorder spots. The x, z,
            // y order makes the choice of spot repeatable.
            var spots = main.GetComponentsInChildren<ItemVolume>(true)
                .Where(volume => volume.itemSecretShopType == SemiFunc.itemSecretShopType.none)
                .OrderBy(volume => Mathf.Round(volume.transform.position.x * 100.0f))
                .ThenBy(volume => Mathf.Round(volume.transform.position.z * 100.0f))
                .ThenBy(volume => Mathf.Round(volume.transform.position.y * 100.0f))
                .ToList();

            foreach (SemiFunc.itemType type in ShelfTypes)
            {
                foreach (Item item in items.Where(item => item.itemType == type))
                {
                    // Only an exact volume match counts, and the first such spot in the sorted
                    // order is taken. Each spot is removed once used.
                    ItemVolume spot = spots.FirstOrDefault(volume => volume.itemVolume == item.itemVolume);
                    if (spot == null)
                    {
                        continue;
                    }
                    spots.Remove(spot);

                    used.Add(item);
                    Transform shelf = spot.transform;
                    // TryClearSpace rejects rack and floor-row strips that cover one of these, so
                    // the shop's shelves must be filled before any row is built.
                    UsedShelfSpots.Add(shelf.position);
                    // The position is the spot's ItemVolume itself.
                    Plan.Add(new Placement(item, shelf.position,
                        shelf.rotation * Footprint.SpawnOffset(item)));
                }
            }
            return used;
        }

        /// <summary>An item of a floor-standing type, or one too tall for a shelf.</summary>
        private static bool StandsOnFloor(Item item)
        {
            // TallItem equals RackDepth, so this measures with the same cache key, and hence the
            // same orientation, as rack placement does later.
            return FloorTypes.Contains(item.itemType) ||
                   Footprint.Of(item, TallItem).Size.y > TallItem;
        }

        private static bool IsExcluded(Item item)
        {
            // The list is re-read for every item. Blank entries between commas are skipped, and a
            // token matches an item's name or its type name in any capitalisation.
            foreach (string token in PluginConfig.ExcludedItems.Value.Split(','))
            {
                string trimmed = token.Trim();
                if (trimmed.Length > 0 && (string.Equals(trimmed, item.itemName,
                                               StringComparison.OrdinalIgnoreCase) ||
                                           string.Equals(trimmed, item.itemType.ToString(),
                                               StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }

        private static void Place(Item item, List<Row> rows, Queue<Segment> segments, bool isFloor)
        {
            var footprint = Footprint.Of(item, isFloor ? FloorRowDepth : RackDepth);

            // Each pass tries the existing rows, then opens one new row and tries again. The loop
            // ends once the item has a slot or no more segments can be opened.
            for (;;)
            {
                // In this first pass a rack takes at most 12 items; floor rows have no count
                // limit.
                foreach (Row row in rows.Where(row => isFloor || row.Count < RackCapacity))
                {
                    if (TryTakeSlot(row, item, footprint))
                    {
                        row.Count++;
                        return;
                    }
                }

                Row made = null;
                while (made == null && segments.Count > 0)
                {
                    Segment segment = segments.Dequeue();

                    // A segment facing the same way and overlapping one already in use is skipped.
                    if (UsedSegments.Any(used => used.Inward == segment.Inward &&
                                                 Vector3.Distance(used.Floor, segment.Floor) < SegmentWidth - 0.01f))
                    {
                        continue;
                    }

                    made = isFloor ? TryCreateFloorRow(segment) : TryCreateRack(segment);
                    if (made != null)
                    {
                        UsedSegments.Add(segment);
                    }
                }
                if (made == null)
                {
                    // No segment left: any row with room takes it, full racks included.
                    foreach (Row row in rows)
                    {
                        if (TryTakeSlot(row, item, footprint))
                        {
                            row.Count++;
                            return;
                        }
                    }

                    Unplaced.Add(item.itemName);
                    UnplacedList.Add(item);
                    return;
                }
                rows.Add(made);
            }
        }

        /// <summary>Shifts the items of every shelf so that they sit in its middle.</summary>
        private static void CentreShelves(IEnumerable<Row> rows)
        {
            foreach (Row row in rows)
            {
                foreach (var (index, shelf) in row.Slots)
                {
                    var placement = Plan[index];
                    // Used is final only once every item is placed. A shelf with 3.0 m taken
                    // shifts each of its items (4.6 - 3.0) / 2 = 0.8 m along the wall.
                    Vector3 along = row.Segment.Along * ((SegmentWidth - row.Used[shelf]) / 2.0f);
                    Plan[index] = new Placement(placement.Item, placement.Position + along,
                        placement.Rotation);
                }
            }
        }

        private static float Clearance(Row row, int shelf)
        {
            // The top shelf and a floor row get 2.0 m of headroom. Any other shelf gets the gap to
            // the next board less its thickness: 0.65 - 0.1 - 0.05 = 0.5 m on the bottom rack
            // shelf.
            return shelf + 1 >= row.Heights.Length
                ? 2.0f
                : row.Heights[shelf + 1] - row.Heights[shelf] - BoardThickness;
        }

        private static bool TryTakeSlot(Row row, Item item, Footprint footprint)
        {
            float width = footprint.Size.x + SlotGap;

            foreach (int shelf in ShelfOrder(row, footprint))
            {
                if (row.Used[shelf] + width > SegmentWidth)
                {
                    continue;
                }
                // x is measured from the segment's middle. The first item on an empty shelf with a
                // 0.42 m footprint takes 0.5 m and sits at 0.25 - 2.3 = -2.05.
                float x = row.Used[shelf] + width / 2.0f - SegmentWidth / 2.0f;
                row.Used[shelf] += width;

                // Rack items rest on top of the board. A floor row has one height and stands on
                // the floor itself. The extra 0.03 m lifts the item clear of the surface.
                float height = row.Heights[shelf] + (row.Heights.Length > 1 ? BoardThickness : 0.0f);
                // The row's local frame has x along the wall, y up and z out from the wall.
                // Subtracting RootToBottomCentre puts the bottom centre of the measured mesh on
                // the slot, and adding SpawnPoint moves to the item's ItemVolume. Position
                // therefore marks that point, just as shop-shelf placements use the spot's own
                // position. On a rack z is 0.05 + 0.35 = 0.4, the rack's own centre line.
                var point = new Vector3(x, height + 0.03f,
                    WallGap + row.Depth / 2.0f) - footprint.RootToBottomCentre +
                    footprint.SpawnPoint;
                Segment segment = row.Segment;
                // Along, up and Inward are the right, up and forward axes of LookRotation(Inward,
                // up), so the local point is mapped in the same frame the rotation below uses.
                Vector3 position = segment.Floor + segment.Along * point.x + Vector3.up * point.y +
                                   segment.Inward * point.z;
                Quaternion rotation = Quaternion.LookRotation(segment.Inward, Vector3.up) *
                                      footprint.Rotation;

                // Slots keeps the Plan index so CentreShelves can rewrite that entry later. Plan
                // must only be appended to while planning.
                row.Slots.Add((Plan.Count, shelf));
                Plan.Add(new Placement(item, position, rotation));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shelves with enough clearance for this item, emptiest first, with a bonus for the shelf
        /// that suits the item's width.
        /// </summary>
        private static IEnumerable<int> ShelfOrder(Row row, Footprint footprint)
        {
            int shelves = row.Heights.Length;

            // Wide items prefer the bottom shelf, medium ones the second, small ones the third.
            int preferred = shelves == 1 || footprint.Size.x >= 0.7f ? 0
                : footprint.Size.x >= 0.45f ? 1 : Mathf.Min(2, shelves - 1);

            return Enumerable.Range(0, shelves)
                .Where(shelf => footprint.Size.y + BoardThickness <= Clearance(row, shelf))
                .OrderBy(shelf => row.Used[shelf] - (shelf == preferred ? 0.6f : 0.0f))
                .ThenBy(shelf => Mathf.Abs(shelf - preferred));
        }

        /// <summary>
        /// Every wall segment of the shop's added rooms: three per side, on all four sides, unless
        /// a start room lies beyond that side or the segment is too close to the extraction point.
        /// Normal rooms come first, then dead ends, side segments before centre ones, nearest the
        /// truck first.
        /// </summary>
        private static List<Segment> FindWallSegments(LevelGenerator generator)
        {
            Vector3 truck = generator.LevelPathTruck != null
                ? generator.LevelPathTruck.transform.position
                : Vector3.zero;
            Vector3? extraction = ShopManager.instance != null && ShopManager.instance.extractionPoint != null
                ? ShopManager.instance.extractionPoint.position
                : null;

            Module[] modules = Object.FindObjectsOfType<Module>();
            var result = new List<Segment>();

            foreach (Module module in modules.Where(module =>
                         ShopExterior.IsShopModule(module) && !ShopExterior.IsStartRoom(module)))
            {
                var position = module.transform.position;
                Vector3[] sides =
                {
                    Vector3.forward, Vector3.right, Vector3.back, Vector3.left
                };

                foreach (Vector3 outward in sides)
                {
                    // The side's edge is 7.5 m out, half of ModuleSize. A start room within 4 m of
                    // it gives that side no segments.
                    Vector3 edge = position + outward * (ModuleSize / 2.0f);
                    if (modules.Any(other => ShopExterior.IsStartRoom(other) &&
                                             Vector3.Distance(other.transform.position, edge) < 4.0f))
                    {
                        continue;
                    }
                    // This equals Segment.Along for inward = -outward, so the probe offsets line
                    // up with the built segment.
                    Vector3 along = Vector3.Cross(Vector3.up, -outward);

                    // Side shifts come before the centre one; the sort below also puts centre
                    // segments later.
                    foreach (float shift in new[]
                             {
                                 -SegmentOffset, SegmentOffset, 0.0f
                             })
                    {
                        if (TryFindSegment(module.transform, outward, along, shift, out Segment segment) &&
                            (extraction == null ||
                             Vector3.Distance(segment.Floor, extraction.Value) > ExtractionClearance))
                        {
                            result.Add(segment);
                        }
                    }
                }
            }

            // Rooms named with " - N - " come first, " - DE - " next, anything else last. Position
            // breaks the remaining ties, so the order is repeatable.
            return result.OrderBy(segment => segment.Module.name.Contains(" - N - ")
                    ? 0
                    : segment.Module.name.Contains(" - DE - ")
                        ? 1
                        : 2)
                .ThenBy(segment => segment.IsCentre ? 1 : 0)
                .ThenBy(segment => Vector3.Distance(segment.Floor, truck))
                .ThenBy(segment => segment.Floor.x)
                .ThenBy(segment => segment.Floor.z)
                .ToList();
        }

        /// <summary>
        /// Floor segments across the middle of every added room, facing forward and right, clear of
        /// the extraction point.
        /// </summary>
        private static IEnumerable<Segment> RoomCentreSegments()
        {
            Vector3? extraction = ShopManager.instance != null && ShopManager.instance.extractionPoint != null
                ? ShopManager.instance.extractionPoint.position
                : null;

            return Object.FindObjectsOfType<Module>()
                .Where(module => ShopExterior.IsShopModule(module) && !ShopExterior.IsStartRoom(module))
                .OrderBy(module => module.transform.position.magnitude)
                .ThenBy(module => module.transform.position.x)
                .SelectMany(module =>
                    new[]
                        {
                            Vector3.forward, Vector3.right
                        }
                        .SelectMany(inward => new[]
                        {
                            0.0f, -4.0f, 4.0f
                        }
                        .Select(shift => new Segment(
                            module.transform.position + inward * (shift - WallGap - 0.6f),
                            inward, module.transform, true))))
                .Where(segment => extraction == null ||
                                  Vector3.Distance(segment.Floor, extraction.Value) > ExtractionClearance);
        }

        /// <summary>
        /// Finds the module's wall on one side, or records why it can't (in _probeFailure). The
        /// floor is probed out on the lot; seven rays along the segment then look for the wall, and
        /// the nearest hit sets the segment's floor line.
        /// </summary>
        private static bool TryFindSegment(Transform module, Vector3 outward, Vector3 along, float offset,
            out Segment segment)
        {
            segment = default;
            _probeFailure = null;

            int mask = LayerMask.GetMask("Default");

            // 6.3 m out is inside the 7.5 m half-width, just short of the wall.
            Vector3 lot = module.position + along * offset + outward * 6.3f;
            float? floor = FindFloorHeight(lot, module.position.y, mask);
            if (floor == null)
            {
                _probeFailure = "no floor";
                return false;
            }

            Vector3 centre = module.position + along * offset;
            centre.y = floor.Value;

            float? depth = null;
            // Seven rays 0.7 m apart span -2.1 to 2.1 m of the 4.6 m segment, and one miss rejects
            // the side. The nearest hit sets the line, so the rack backs onto the wall's most
            // protruding part.
            for (int i = 0; i <= 6; i++)
            {
                float x = Mathf.Lerp(-2.1f, 2.1f, i / 6.0f);
                float? distance = FindWallDistance(centre + along * x, outward, mask, module);
                if (distance == null)
                {
                    _probeFailure = $"no wall at {x:0.0} (floor {floor.Value:0.00})";
                    return false;
                }
                depth = depth == null ? distance : Mathf.Min(depth.Value, distance.Value);
            }

            segment = new Segment(centre + outward * depth.Value, -outward, module, offset == 0.0f);
            return true;
        }

        /// <summary>The lowest floor under one point that is no lower than 0.4 m below the module.</summary>
        private static float? FindFloorHeight(Vector3 point, float baseHeight, int mask)
        {
            // The ray starts 4.5 m above the module's base and reaches 0.7 m below it; hits more
            // than 0.4 m below the base are ignored. A normal.y above 0.7 accepts surfaces tilted
            // up to about 45 degrees. The lowest accepted hit wins, so tabletops above the floor
            // lose.
            Vector3 aim = new Vector3(point.x, baseHeight + 4.5f, point.z);
            float? floor = null;
            foreach (RaycastHit hit in Physics.RaycastAll(aim, Vector3.down, 5.2f, mask, QueryTriggerInteraction.Ignore))
            {
                if (hit.normal.y > 0.7f && hit.point.y >= baseHeight - 0.4f &&
                    !ShopExterior.IsNetworkedObject(hit.collider.transform) &&
                    hit.collider.name != "Rack Part" && !ArenaGround.IsArenaGround(hit.collider) &&
                    (floor == null || hit.point.y < floor.Value))
                {
                    floor = hit.point.y;
                }
            }
            return floor;
        }

        /// <summary>Distance from a point to the nearest vertical wall 6.5 to 7.7 m out, or null.</summary>
        private static float? FindWallDistance(Vector3 center, Vector3 outward, int mask, Transform module)
        {
            float? depth = null;
            // The ray covers 5 to 9 m out from the point, 0.5 m above the floor. Only
            // near-vertical faces between 6.5 and 7.7 m, around the 7.5 m edge, count.
            Vector3 origin = center + Vector3.up * 0.5f + outward * 5.0f;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, outward, 4.0f, mask, QueryTriggerInteraction.Ignore))
            {
                float distance = 5.0f + hit.distance;
                if (Mathf.Abs(hit.normal.y) < 0.3f && distance > 6.5f && distance < 7.7f &&
                    !ShopExterior.IsNetworkedObject(hit.collider.transform) &&
                    (depth == null || distance < depth.Value))
                {
                    depth = distance;
                }
            }
            return depth;
        }

        private static Row TryCreateRack(Segment segment)
        {
            // A segment more than 1 m above the module's base is on an upper floor. Floor rows
            // don't make this check.
            if (segment.Floor.y - segment.Module.position.y > 1.0f)
            {
                RejectedSegments.Add($"{segment.Module.name}: upper floor at {segment.Floor}");
                return null;
            }
            // The cleared strip is 1.0 m deep. The rack's 0.7 m depth starts 0.05 m off the wall
            // and ends at 0.75 m.
            if (!TryClearSpace(segment, 1.0f))
            {
                return null;
            }

            _rackCount++;

            var row = new Row
            {
                Segment = segment,
                Heights = ShelfHeights,
                Depth = RackDepth,
                Used = new float[ShelfHeights.Length]
            };

            Quaternion rotation = Quaternion.LookRotation(segment.Inward, Vector3.up);
            // 0.4 m is WallGap + RackDepth / 2, matching the z of slots in TryTakeSlot.
            Vector3 center = segment.Floor + segment.Inward * 0.4f;
            // 1.75 + 0.05 = 1.8 m, the top of the top board.
            float backHeight = ShelfHeights[ShelfHeights.Length - 1] + BoardThickness;

            var rack = new GameObject("PvP Display Rack");
            rack.transform.SetPositionAndRotation(center, rotation);
            // The rack keeps its world pose and moves with the module.
            rack.transform.SetParent(segment.Module, true);
            Material material = FindRackMaterial(segment.Module);

            foreach (float height in ShelfHeights)
            {
                AddBox(rack.transform, material, new Vector3(0, height + BoardThickness / 2, 0),
                    new Vector3(SegmentWidth, BoardThickness, RackDepth));
            }
            foreach (float x in new[]
                     {
                         -SegmentWidth / 2, 0, SegmentWidth / 2
                     })
            {
                foreach (float z in new[]
                         {
                             -RackDepth / 2, RackDepth / 2
                         })
                {
                    AddBox(rack.transform, material, new Vector3(x, backHeight / 2, z),
                        new Vector3(0.06f, backHeight, 0.06f));
                }
            }
            AddBox(rack.transform, material, new Vector3(0, backHeight / 2, -RackDepth / 2),
                new Vector3(SegmentWidth, backHeight, 0.03f));
            foreach (float x in new[]
                     {
                         -SegmentWidth / 2, SegmentWidth / 2
                     })
            {
                AddBox(rack.transform, material, new Vector3(x, backHeight / 2, 0),
                    new Vector3(0.03f, backHeight, RackDepth));
            }
            for (int i = 0; i < ShelfHeights.Length; i++)
            {
                // A thin lip runs along the front edge of every shelf, 0.08 m above its board.
                AddBox(rack.transform, material,
                    new Vector3(0, ShelfHeights[i] + SlotGap, RackDepth / 2),
                    new Vector3(SegmentWidth, 0.06f, 0.02f));
            }

            var light = new GameObject("PvP Rack Light").AddComponent<Light>();
            light.transform.SetParent(rack.transform, false);
            light.transform.localPosition = new Vector3(0, backHeight + 0.8f, RackDepth / 2 + 1.2f);
            light.type = LightType.Point;
            light.range = 6.0f;
            light.intensity = 2.5f;
            light.color = new Color(1.0f, 0.93f, 0.8f);
            light.shadows = LightShadows.None;

            return row;
        }

        /// <summary>Floor space against a wall with no shelves: big items stand on it.</summary>
        private static Row TryCreateFloorRow(Segment segment)
        {
            if (!TryClearSpace(segment, FloorRowDepth))
            {
                return null;
            }

            _floorRowCount++;

            return new Row
            {
                Segment = segment,
                Heights = new float[]
                {
                    0
                },
                Depth = FloorRowDepth,
                Used = new float[1]
            };
        }

        /// <summary>
        /// One plain part of the display rack. Named "Rack Part" so the floor probe and the
        /// clearance check ignore it.
        /// </summary>
        private static void AddBox(Transform parent, Material material, Vector3 localPosition, Vector3 size)
        {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = "Rack Part";
            // Layer 0 is Default, the layer every probe here uses, so the probes find these boxes.
            // The "Rack Part" name is how the probes tell them apart.
            box.layer = 0;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = localPosition;
            box.transform.localScale = size;
            if (material != null)
            {
                box.GetComponent<MeshRenderer>().sharedMaterial = material;
            }
        }

        /// <summary>
        /// The metal the racks are built of: a copy of the first opaque Standard material in the
        /// scene (by name), stripped of its textures and tinted as dark steel. Made once.
        /// </summary>
        private static Material FindRackMaterial(Transform module)
        {
            if (_rackMaterial != null)
            {
                return _rackMaterial;
            }

            // A render queue below 2450 means opaque. Sorting by name makes the pick repeatable.
            Material source = Object.FindObjectsOfType<MeshRenderer>().Select(r => r.sharedMaterial)
                        .Where(m => m != null && m.shader != null && m.shader.name == "Standard" &&
                                    m.renderQueue < 2450)
                        .OrderBy(m => m.name)
                        .FirstOrDefault();
            if (source == null)
            {
                return null;
            }

            // A copy, so the scene's own material stays as it is.
            var material = new Material(source)
                {
                    name = "PvP Rack Metal"
                };

            foreach (string slot in new[]
                     {
                         "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap",
                         "_ParallaxMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap"
                     })
            {
                if (material.HasProperty(slot))
                {
                    material.SetTexture(slot, null);
                }
            }
            foreach (string keyword in new[]
                     {
                         "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION", "_PARALLAXMAP", "_DETAIL_MULX2",
                         "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON"
                     })
            {
                material.DisableKeyword(keyword);
            }

            material.color = new Color(0.42f, 0.44f, 0.46f);
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0.6f);
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.35f);
            }

            // 2000 is the opaque geometry queue.
            material.renderQueue = 2000;
            // One material is shared by every rack built afterwards.
            _rackMaterial = material;
            return material;
        }

        /// <summary>
        /// Whether the whole strip in front of the segment has game floor at the segment's height:
        /// seven stations along it, each probed near the wall and at the strip's far edge.
        /// </summary>
        private static bool HasFloor(Segment segment, float depth)
        {
            for (int i = 0; i <= 6; i++)
            {
                float along = Mathf.Lerp(-2.1f, 2.1f, i / 6.0f);
                foreach (float inward in new[]
                         {
                             0.3f, depth - 0.1f
                         })
                {
                    // Each station is probed 0.35 m from the wall and 0.05 m short of the strip's
                    // far edge. Rays start 2.5 m up and reach 0.7 m below the segment's floor, and
                    // a hit counts within 0.35 m of the segment's height.
                    Vector3 origin = segment.Floor + segment.Along * along + segment.Inward * (0.05f + inward) +
                                     Vector3.up * 2.5f;
                    bool underGame = Physics.RaycastAll(origin, Vector3.down, 3.2f, LayerMask.GetMask("Default"),
                        QueryTriggerInteraction.Ignore).Any(hit =>
                        hit.normal.y > 0.7f && Mathf.Abs(hit.point.y - segment.Floor.y) <= 0.35f &&
                        !ArenaGround.IsArenaGround(hit.collider));
                    if (!underGame)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks the strip in front of a segment and the air above it. Scenery props found there
        /// are disabled; a missing floor, a shop shelf spot in use, or anything structural or too
        /// big rejects the segment instead.
        /// </summary>
        private static bool TryClearSpace(Segment segment, float depth)
        {
            if (!HasFloor(segment, depth))
            {
                RejectedSegments.Add($"{segment.Module.name}: no floor under part of it at {segment.Floor}");
                return false;
            }

            Quaternion rotation = Quaternion.LookRotation(segment.Inward, Vector3.up);
            // For a rack (depth 1.0) the box is 4.6 m wide, spans 0.25 to 1.05 m out from the
            // wall, and runs 0.1 to 2.4 m above the floor.
            Vector3 half = new Vector3(SegmentWidth / 2.0f, 1.15f, (depth - 0.2f) / 2.0f);
            Vector3 center = segment.Floor + segment.Inward * (0.25f + half.z) + Vector3.up * 1.25f;

            foreach (Vector3 shelf in UsedShelfSpots)
            {
                Vector3 local = Quaternion.Inverse(rotation) * (shelf - center);
                // A 0.3 m margin around the box, measured in the box's own frame.
                if (Mathf.Abs(local.x) < half.x + 0.3f && Mathf.Abs(local.y) < half.y + 0.3f &&
                    Mathf.Abs(local.z) < half.z + 0.3f)
                {
                    RejectedSegments.Add($"{segment.Module.name}: shop shelf with stock at {shelf}");
                    return false;
                }
            }

            var roots = new HashSet<Transform>();
            foreach (Collider collider in Physics.OverlapBox(center, half, rotation, Physics.AllLayers,
                         QueryTriggerInteraction.Ignore))
            {
                // Rack parts, players and grabbable objects neither block the space nor get
                // disabled.
                if (collider.name == "Rack Part" ||
                    collider.GetComponentInParent<PlayerAvatar>() != null ||
                    collider.GetComponentInParent<PhysGrabObject>() != null)
                {
                    continue;
                }

                Transform propRoot = FindPropRoot(collider.transform, segment.Module);
                if (propRoot == null)
                {
                    RejectedSegments.Add(
                        $"{segment.Module.name}: {PathOf(collider.transform, segment.Module)} " +
                        $"({MaxSize(collider.transform):0.0}m, layer {LayerMask.LayerToName(collider.gameObject.layer)})");
                    return false;
                }
                roots.Add(propRoot);
            }

            // Props are disabled only after the whole box has passed, so a rejected segment leaves
            // the scenery as it was.
            foreach (Transform root in roots)
            {
                root.gameObject.SetActive(false);
            }
            return true;
        }

        /// <summary>
        /// The topmost ancestor of a hit that is still a removable prop: below any folder or
        /// structural name and within the size limit (larger for props directly in a fixture
        /// folder). Null for anything outside the module, networked, extraction machinery or part of
        /// the shopkeeper, or when not even the hit itself qualifies.
        /// </summary>
        private static Transform FindPropRoot(Transform hit, Transform module)
        {
            if (!hit.IsChildOf(module) || ShopExterior.IsNetworkedObject(hit) ||
                IsExtractionMachinery(hit, module) || hit.GetComponentInParent<ShopKeeper>() != null)
            {
                return null;
            }

            Transform root = null;
            // Climbs until it meets a folder, a structural name, an oversized ancestor or the
            // module. The last transform that passed is the root, so the largest qualifying group
            // gets disabled.
            for (Transform transform = hit; transform != null && transform != module; transform = transform.parent)
            {
                if (IsFolder(transform.name) || IsStructural(transform.name))
                {
                    break;
                }
                // Direct children of a fixture folder may be up to 10 m across; others only 6 m.
                bool fixture = transform.parent != null && PropFolders.Contains(transform.parent.name);
                if (MaxSize(transform) > (fixture ? MaxWallPropSize : MaxPropSize))
                {
                    break;
                }
                root = transform;
            }

            return root;
        }

        /// <summary>The hit belongs to an extraction point inside the module other than the module itself.</summary>
        private static bool IsExtractionMachinery(Transform hit, Transform module)
        {
            ExtractionPoint point = hit.GetComponentInParent<ExtractionPoint>();
            return point != null && point.transform != module && point.transform.IsChildOf(module);
        }

        /// <summary>The chain of names below the root, joined by "/".</summary>
        private static string PathOf(Transform transform, Transform root)
        {
            var names = new List<string>();
            for (Transform t = transform; t != null && t != root; t = t.parent)
            {
                names.Insert(0, t.name);
            }
            return string.Join("/", names);
        }

        /// <summary>Structural names in any capitalisation.</summary>
        private static bool IsStructural(string name)
        {
            string lower = name.ToLower();
            return StructuralNames.Any(lower.Contains);
        }

        /// <summary>Known fixture folders, or an all-capital group name.</summary>
        private static bool IsFolder(string name)
        {
            return PropFolders.Contains(name) ||
                   (name.Length > 0 && name == name.ToUpper() && name.Any(char.IsLetter));
        }

        private static bool IsShown(Transform transform, Transform root)
        {
            for (Transform t = transform; t != null && t != root; t = t.parent)
            {
                // Only activeSelf is checked, from the transform up to but not including root.
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        private static float MaxSize(Transform transform)
        {
            Bounds? total = null;
            foreach (Collider collider in transform.GetComponentsInChildren<Collider>())
            {
                total = total == null ? collider.bounds : Encapsulate(total.Value, collider.bounds);
            }
            foreach (Renderer renderer in transform.GetComponentsInChildren<Renderer>())
            {
                total = total == null ? renderer.bounds : Encapsulate(total.Value, renderer.bounds);
            }
            if (total == null)
            {
                return 0.0f;
            }
            Bounds bounds = total.Value;
            return Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        }

        private static Bounds Encapsulate(Bounds bounds, Bounds other)
        {
            bounds.Encapsulate(other);
            return bounds;
        }

        private static (float width, float height, bool standing) SizeOf(SemiFunc.itemVolume volume)
        {
            return volume switch
            {
                SemiFunc.itemVolume.small or
                    SemiFunc.itemVolume.power_crystal or
                    SemiFunc.itemVolume.upgrade or
                    SemiFunc.itemVolume.healthPack =>
                    (0.35f, 0.2f, false),
                SemiFunc.itemVolume.medium => (0.5f, 0.25f, false),
                SemiFunc.itemVolume.large_wide => (1.1f, 0.35f, true),
                SemiFunc.itemVolume.large_high => (0.7f, 0.6f, true),
                SemiFunc.itemVolume.large_plus => (0.9f, 0.45f, true),
                SemiFunc.itemVolume.large_long => (1.8f, 0.6f, true),
                _ => (0.8f, 0.35f, true)
            };
        }

        // Heights of the rack's four shelf boards above the floor.
        private static readonly float[] ShelfHeights = new float[]
        {
            0.1f, 0.65f, 1.2f, 1.75f
        };

        /// <summary>Item types that always stand on a floor row.</summary>
        private static readonly HashSet<SemiFunc.itemType> FloorTypes = new HashSet<SemiFunc.itemType>
        {
            SemiFunc.itemType.cart, SemiFunc.itemType.bulky, SemiFunc.itemType.power_crystal
        };

        /// <summary>The order items are placed in: weapons first.</summary>
        private static readonly SemiFunc.itemType[] TypeOrder = new SemiFunc.itemType[]
        {
            SemiFunc.itemType.gun, SemiFunc.itemType.melee, SemiFunc.itemType.weapon,
            SemiFunc.itemType.grenade, SemiFunc.itemType.mine, SemiFunc.itemType.tool,
            SemiFunc.itemType.item_upgrade, SemiFunc.itemType.player_upgrade, SemiFunc.itemType.healthPack,
            SemiFunc.itemType.drone, SemiFunc.itemType.orb
        };

        private static readonly List<Placement> Plan = new List<Placement>();
        private static readonly List<string> Unplaced = new List<string>();
        private static readonly List<string> RejectedSegments = new List<string>();
        private static readonly List<Segment> UsedSegments = new List<Segment>();
        private static readonly List<Item> UnplacedList = new List<Item>();
        private static readonly List<Vector3> UsedShelfSpots = new List<Vector3>();

        /// <summary>The item types that may take the shop's own shelf spots, in the order they get them.</summary>
        private static readonly SemiFunc.itemType[] ShelfTypes = new SemiFunc.itemType[]
        {
            SemiFunc.itemType.player_upgrade,
            SemiFunc.itemType.item_upgrade,
            SemiFunc.itemType.healthPack,
            SemiFunc.itemType.grenade,
            SemiFunc.itemType.mine,
            SemiFunc.itemType.tool,
            SemiFunc.itemType.orb,
            SemiFunc.itemType.drone,
            SemiFunc.itemType.tracker
        };

        /// <summary>Name parts that mark a transform as structural, never a removable prop.</summary>
        private static readonly string[] StructuralNames = new string[]
        {
            "wall", "floor", "ceiling", "door", "window", "pillar", "column", "stairs", "ramp", "beam"
        };

        /// <summary>
        /// The fixture folders inside the game's scenery. A prop's root never goes above one of
        /// these, and the folders themselves are never disabled.
        /// </summary>
        private static readonly string[] PropFolders = new string[]
        {
            "Not Connected", "Connected"
        };

        internal readonly struct Placement
        {
            internal readonly Item Item;
            internal readonly Vector3 Position;
            internal readonly Quaternion Rotation;

            internal Placement(Item item, Vector3 position, Quaternion rotation)
            {
                Item = item;
                Position = position;
                Rotation = rotation;
            }
        }

        /// <summary>Inward is the direction a rack faces.</summary>
        private readonly struct Segment
        {
            internal readonly Vector3 Floor;
            internal readonly Vector3 Inward;
            internal readonly Transform Module;
            // The room's middle shift rather than a side one.
            internal readonly bool IsCentre;

            internal Segment(Vector3 floor, Vector3 inward, Transform module, bool isCentre)
            {
                Floor = floor;
                Inward = inward;
                Module = module;
                IsCentre = isCentre;
            }

            internal Vector3 Along => Vector3.Cross(Vector3.up, Inward);
        }

        /// <summary>One rack or floor row along a segment, with how much of each shelf is taken.</summary>
        private class Row
        {
            internal Segment Segment;
            internal float[] Heights;
            internal float Depth;
            internal float[] Used;
            internal int Count;
            internal readonly List<(int index, int shelf)> Slots = new List<(int, int)>();
        }

        /// <summary>
        /// One item as it will be spawned, measured from its prefab's meshes; items without a
        /// prefab fall back to a size by their volume class.
        /// </summary>
        private sealed class Footprint
        {
            internal Quaternion Rotation;
            internal Vector3 Size;
            internal Vector3 RootToBottomCentre;
            internal Vector3 SpawnPoint;

            private static readonly Dictionary<(Item, float), Footprint> Cache =
                new Dictionary<(Item, float), Footprint>();

            internal static Footprint Of(Item item, float depth)
            {
                // Depth is part of the key because the chosen orientation depends on it, so rack
                // and floor measurements of one item can differ.
                if (!Cache.TryGetValue((item, depth), out Footprint footprint))
                {
                    footprint = Measure(item, depth);
                    Cache[(item, depth)] = footprint;
                }
                return footprint;
            }

            /// <summary>
            /// Measures the item under its spawn rotation, a quarter turn about the vertical axis,
            /// a quarter roll, and both. The first low orientation that fits the depth wins, then
            /// the first that fits the depth, then the shallowest.
            /// </summary>
            private static Footprint Measure(Item item, float depth)
            {
                GameObject prefab = item.prefab.Prefab;
                if (prefab == null)
                {
                    return FromSizeClass(item);
                }

                Quaternion offset = SpawnOffset(item);
                Quaternion flat = Quaternion.Euler(0.0f, 90.0f, 0.0f);
                Quaternion roll = Quaternion.Euler(0.0f, 0.0f, 90.0f);
                // Order matters: the first candidate that fits wins.
                var candidates = new[] { offset, flat * offset, roll * offset, roll * flat * offset }
                    .Select(rotation => MeasureRotated(prefab, rotation))
                    .Where(measured => measured != null)
                    .ToList();
                if (candidates.Count == 0)
                {
                    return FromSizeClass(item);
                }

                const float LowItem = 0.45f;
                // That is 0.65 m on a rack and 1.15 m on a floor row.
                bool Fits(Footprint f) => f.Size.z <= depth - 0.05f;
                bool FitsLow(Footprint f) => Fits(f) && f.Size.y <= LowItem;

                return candidates.FirstOrDefault(FitsLow) ?? candidates.FirstOrDefault(Fits) ??
                       candidates.OrderBy(f => f.Size.z).First();
            }

            /// <summary>The item's spawn rotation offset, normalised; identity if it is near zero.</summary>
            internal static Quaternion SpawnOffset(Item item)
            {
                Quaternion spawn = item.spawnRotationOffset;
                // A zero or near-zero quaternion would give a degenerate rotation, so identity is
                // used instead.
                float length = Mathf.Sqrt(spawn.x * spawn.x + spawn.y * spawn.y + spawn.z * spawn.z + spawn.w * spawn.w);
                return length < 1e-3f
                    ? Quaternion.identity
                    : new Quaternion(spawn.x / length, spawn.y / length, spawn.z / length, spawn.w / length);
            }

            /// <summary>
            /// The bounds of every shown mesh of the prefab around its root under one rotation, plus
            /// where the prefab's ItemVolume sits after it. Null if the bounds are implausibly small
            /// or large.
            /// </summary>
            private static Footprint MeasureRotated(GameObject prefab, Quaternion rotation)
            {
                Transform prefabRoot = prefab.transform;
                Bounds? totalBounds = null;
                foreach ((Mesh mesh, Transform transform, Renderer renderer) in
                         prefab.GetComponentsInChildren<MeshFilter>(true)
                             .Select(filter => (filter.sharedMesh, filter.transform, filter.GetComponent<Renderer>()))
                             .Concat(prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                                 .Select(skinned => (skinned.sharedMesh, skinned.transform,
                                     (Renderer)skinned))))
                {
                    // Meshes far too large for an item are skipped.
                    if (mesh != null && mesh.bounds.size.magnitude * transform.lossyScale.magnitude > 5.0f)
                    {
                        continue;
                    }
                    if (mesh == null || renderer == null || !renderer.enabled ||
                        !IsShown(transform, prefabRoot) ||
                        transform.GetComponentInParent<BatteryVisualLogic>(true) != null)
                    {
                        continue;
                    }

                    // Maps mesh space to prefab-root space; the candidate rotation is applied
                    // after.
                    Matrix4x4 local = prefabRoot.worldToLocalMatrix * transform.localToWorldMatrix;
                    Bounds box = mesh.bounds;
                    // The eight corners of the mesh's box, one for each combination of the three
                    // low bits.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 point = box.center + Vector3.Scale(box.extents, new Vector3(
                            (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1,
                            (corner & 4) == 0 ? -1 : 1));
                        Vector3 turned = rotation * local.MultiplyPoint3x4(point);
                        if (totalBounds == null)
                        {
                            totalBounds = new Bounds(turned, Vector3.zero);
                        }
                        else
                        {
                            var grown = totalBounds.Value;
                            grown.Encapsulate(turned);
                            totalBounds = grown;
                        }
                    }
                }
                // Totals under 0.05 m or over 4 m across are treated as unmeasurable.
                if (totalBounds == null || totalBounds.Value.size.magnitude < 0.05f ||
                    totalBounds.Value.size.magnitude > 4.0f)
                {
                    return null;
                }

                Bounds bounds = totalBounds.Value;
                ItemVolume volume = prefab.GetComponentInChildren<ItemVolume>(true);
                // Where the ItemVolume sits relative to the root under this rotation; zero if
                // there is none.
                Vector3 spawn = volume != null
                    ? rotation * prefabRoot.InverseTransformPoint(volume.transform.position)
                    : Vector3.zero;

                return new Footprint
                {
                    Rotation = rotation,
                    Size = bounds.size,
                    RootToBottomCentre = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z),
                    SpawnPoint = spawn
                };
            }

            /// <summary>Last resort for an item without a measurable prefab: a size by its volume class.</summary>
            private static Footprint FromSizeClass(Item item)
            {
                (float width, float height, _) = SizeOf(item.itemVolume);
                // The root sits at mid-height. A medium item is 0.5 m wide and 0.5 m tall, with
                // its bottom 0.25 m below the root.
                return new Footprint
                {
                    Rotation = SpawnOffset(item),
                    Size = new Vector3(width, height * 2.0f, 0.4f),
                    RootToBottomCentre = new Vector3(0.0f, -height, 0.0f),
                    SpawnPoint = Vector3.zero
                };
            }
        }
    }
}
