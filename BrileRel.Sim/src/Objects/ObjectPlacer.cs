/*
 * Decides whether an object can go at a given tile and facing, and keeps the shared LevelMap's
 * tile flags in step as objects are placed, picked up, moved into rooms or removed. Check runs its
 * tests in a fixed order and returns the first problem found, and SnapToWall calls Check to choose
 * a wall-aligned spot near the cursor. Place, Vacate, Reoccupy and the Occupy and side helpers
 * write Buildable, Passable, per-side Buildable, travel and wall-block flags and the tile's
 * ObjectId. Several path checks briefly change map flags, run a search, and set the flags back in
 * a finally block, so anything reading the map during that search sees the trial state.
 */
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Rooms;

namespace BrileRel.Sim.Objects;

/// <summary>
/// Places and removes objects in rooms, and tells why a spot is wrong.
/// </summary>
public static class ObjectPlacer
{
    /// <summary>
    /// Compared with definition.Id in Place; a match gives the new object a PlantState and notifies
    /// PlantCare.
    /// </summary>
    private const string PlantType = "plant";

    /// <summary>
    /// Object type whose east-facing side is taken as its west side.
    /// </summary>
    private const byte BinObjectType = 50;

    /// <summary>The tile flags that are restored from the original map.</summary>
    private const TileFlags FloorFlags = TileFlags.Passable
        | TileFlags.Buildable
        | TileFlags.BuildableNorth
        | TileFlags.BuildableEast
        | TileFlags.BuildableSouth
        | TileFlags.BuildableWest;

    /// <summary>
    /// Indexed by (int)orientation in IsHeadAgainstWall and SideOf, and opposite facings are found
    /// as (facing + 2) % 4, so the entries must stay in Direction's numeric order. North has Dy -1,
    /// so y grows southward.
    /// </summary>
    private static readonly (Direction Facing, int Dx, int Dy, TileFlags Buildable, FootprintFlags Needed)[] Sides =
    {
        (Direction.North, 0, -1, TileFlags.BuildableNorth, FootprintFlags.NeedNorthSide),
        (Direction.East, 1, 0, TileFlags.BuildableEast, FootprintFlags.NeedEastSide),
        (Direction.South, 0, 1, TileFlags.BuildableSouth, FootprintFlags.NeedSouthSide),
        (Direction.West, -1, 0, TileFlags.BuildableWest, FootprintFlags.NeedWestSide),
    };

    /// <summary>
    /// Only WouldBreakPathfinding uses these, to gather the ring of tiles around a body; their
    /// order sets the order in which ring tiles are compared.
    /// </summary>
    private static readonly (int Dx, int Dy)[] AdjacentDeltas =
    {
        (-1, 0),
        (0, -1),
        (0, 1),
        (1, 0),
    };

    /// <summary>The reason a placement cannot be made here.</summary>
    public static ObjectPlacementProblem Check(
        Simulation simulation,
        string objectId,
        TilePosition tile,
        Direction orientation,
        int player)
    {
        // Tests run cheapest first, and the first failure wins. So when several problems apply,
        // the one earliest in this sequence is reported.
        LevelMap map = simulation.Map;
        var definition = simulation.Content.FindObject(objectId);
        if (definition == null)
        {
            return ObjectPlacementProblem.UnknownObject;
        }

        // Each definition keeps a separate footprint per facing; a facing with no entry cannot be
        // placed at all.
        if (!definition.Orientations.TryGetValue(
                orientation, out ObjectOrientation? layout))
        {
            return ObjectPlacementProblem.NoSuchOrientation;
        }

        // The anchor is bounds-checked before its cell is read for the room id.
        if (!map.Contains(tile.X, tile.Y))
        {
            return ObjectPlacementProblem.OutsideMap;
        }

        // The anchor's room decides which rules apply, and 0 means corridor, as IsAllowedIn shows.
        // Every footprint tile must then lie in this same room.
        int roomId = map[tile.X, tile.Y].RoomId;
        if (!IsAllowedIn(
                simulation, definition, roomId))
        {
            return ObjectPlacementProblem.NotAllowedHere;
        }

        // Footprint offsets are relative to the anchor. Parts are tested in order, and the first
        // failing part ends the check.
        foreach (FootprintTile part in layout.Footprint)
        {
            int x = tile.X + part.X;
            int y = tile.Y + part.Y;
            if (!map.Contains(x, y))
            {
                return ObjectPlacementProblem.OutsideMap;
            }

            // Parcel owners count from 1, so player index p must see owner p + 1; Place turns the
            // owner back into an index with - 1.
            MapTile cell = map[x, y];

            // It all has to be one piece of room...
            if (cell.RoomId != roomId)
            {
                return ObjectPlacementProblem.NotAllowedHere;
            }

            // ...and it all has to be your room.
            if (map.GetParcelOwner(cell.Parcel) != player + 1)
            {
                return ObjectPlacementProblem.NotOwned;
            }

            // A use position may overlap another object's use position.
            var position = new TilePosition(x, y);
            // A non-shareable use position may land where another object already has a use
            // position, but only if IsSharedUseTile accepts that tile. The result relaxes the
            // Buildable test in IsTileFree and the exclusivity test below.
            bool sharedUse = part.IsUsePosition
                && !part.IsShareable
                && IsSharedUseTile(simulation, position);

            // A side part needs its wall side free; other parts need the tile.
            if (part.IsSide)
            {
                // A side part is judged only by the wall-side flag of the whole object's side from
                // SideOf, not by the sides the part would cover.
                if (!cell.Has(SideOf(definition, orientation).Buildable))
                {
                    return ObjectPlacementProblem.Blocked;
                }
            }
            else if (!IsTileFree(cell, part, layout.Footprint, sharedUse))
            {
                // IsTileFree wants Passable for use positions and Buildable for body parts, plus
                // the side flag of every side the part covers.
                return ObjectPlacementProblem.Blocked;
            }

            // The last test for parts that are neither shareable nor shared: the cell must hold no
            // object, and it must not be another object's unshareable use position or a tile
            // beside a door. For example, a body part on the tile just inside a door is Blocked
            // here.
            if (!part.IsShareable && !sharedUse
                && (cell.ObjectId != 0 || !IsTileExclusivelyPassable(simulation, position)))
            {
                return ObjectPlacementProblem.Blocked;
            }
        }

        // Only definitions marked HeadAgainstWall face this test; a front tile that is off the map
        // or in another room counts as a wall.
        if (definition.HeadAgainstWall && !IsHeadAgainstWall(map, roomId, tile, orientation, layout))
        {
            return ObjectPlacementProblem.NeedsWall;
        }

        // A layout with any side part is treated as a side object for every path test below.
        bool sidePlacement = layout.Footprint.Any(p => p.IsSide);
        // Inside a room, only non-side objects are tested, against reachability of use positions
        // from the door. In the corridor, side objects must not split the two tiles across the
        // edge they close, and other objects must not split corridor tiles that reach the
        // hospital.
        if (roomId != 0)
        {
            if (!sidePlacement
                && !KeepsRoomAccessible(simulation, roomId, tile, layout))
            {
                return ObjectPlacementProblem.WouldBlockAccess;
            }
        }
        else if (sidePlacement
            ? !SideObjectKeepsPaths(simulation, tile, SideOf(definition, orientation))
            : WouldBreakPathfinding(simulation, tile, layout))
        {
            return ObjectPlacementProblem.WouldBlockAccess;
        }

        return ObjectPlacementProblem.None;
    }

    /// <summary>
    /// Where an object dropped at the cursor goes: the anchor is moved to the
    /// cursor's position along a wall of the area and turned to face it. The
    /// closest wall where the object can be placed wins, the lowest
    /// orientation breaking a tie; if none fits, the closest wall is used.
    /// </summary>
    public static (TilePosition Tile, Direction Orientation) SnapToWall(
        Simulation simulation,
        ObjectDefinition definition,
        TileRect area,
        TilePosition cursor,
        int player)
    {
        // One candidate per orientation with a body, scored by how far the cursor is from the wall
        // that orientation snaps to.
        var candidates = new List<(int Score, TilePosition Tile, Direction Orientation)>();
        foreach ((Direction orientation, ObjectOrientation layout) in
            definition.Orientations.OrderBy(pair => pair.Key))
        {
            // The body leaves out use positions and side parts. A layout with no body has nothing
            // to push against a wall and is skipped.
            List<FootprintTile> body = layout.Footprint
                .Where(part => !part.IsUsePosition && !part.IsSide)
                .ToList();
            if (body.Count == 0)
            {
                continue;
            }

            // The bounding box spans the whole footprint, use positions included, so the clamp
            // below keeps use tiles inside the area too.
            int minX = layout.Footprint.Min(p => p.X);
            int maxX = layout.Footprint.Max(p => p.X);
            int minY = layout.Footprint.Min(p => p.Y);
            int maxY = layout.Footprint.Max(p => p.Y);

            // Clamps the anchor so the footprint stays inside the area on both axes. With area X
            // 10 and Right 15, and footprint X 0..1, the bounds are [10, 13]: a cursor at X 20
            // gives 13, covering tiles 13 and 14. Math.Max pins a footprint wider than the area to
            // the left or top edge.
            var onCrossWall = new TilePosition(
                Math.Clamp(cursor.X, area.X - minX, Math.Max(area.X - minX, area.Right - 1 - maxX)),
                Math.Clamp(cursor.Y, area.Y - minY, Math.Max(area.Y - minY, area.Bottom - 1 - maxY)));

            // Each facing moves only one axis onto its wall. For North with area Y 4, cursor Y 6
            // and body min Y -1, the anchor Y is 4 - (-1) = 5, so the front row sits on row 4, and
            // the score is 6 - 4 = 2.
            switch (orientation)
            {
                case Direction.North:
                    candidates.Add((cursor.Y - area.Y, onCrossWall with { Y = area.Y - body.Min(p => p.Y) }, orientation));
                    break;
                case Direction.South:
                    candidates.Add((area.Bottom - 1 - cursor.Y, onCrossWall with { Y = area.Bottom - 1 - body.Max(p => p.Y) }, orientation));
                    break;
                case Direction.West:
                    candidates.Add((cursor.X - area.X, onCrossWall with { X = area.X - body.Min(p => p.X) }, orientation));
                    break;
                // East, and any facing value not matched above, snap to the right-hand wall.
                default:
                    candidates.Add((area.Right - 1 - cursor.X, onCrossWall with { X = area.Right - 1 - body.Max(p => p.X) }, orientation));
                    break;
            }
        }

        // No orientation has a body, so the cursor tile is returned with the lowest facing key and
        // no check is made.
        if (candidates.Count == 0)
        {
            return (cursor, definition.Orientations.Keys.Min());
        }

        // Prefer the closest wall that fits, and fall back to the closest
        // wall anyway so the problem is still explained.
        var tried = candidates
            .OrderBy(c => c.Score)
            .ThenBy(c => c.Orientation)
            .ToList();
        // Check runs in score order, and the first candidate that passes is returned.
        foreach ((int _, TilePosition tile, Direction orientation) in tried)
        {
            if (Check(simulation, definition.Id, tile, orientation, player)
                == ObjectPlacementProblem.None)
            {
                return (tile, orientation);
            }
        }

        // Nothing fits, so the closest wall is returned anyway, letting the caller show Check's
        // problem for that spot.
        return (tried[0].Tile, tried[0].Orientation);
    }

    /// <summary>
    /// Whether every body tile whose neighbour in the facing direction is not
    /// part of the body has a wall or another room behind it.
    /// </summary>
    private static bool IsHeadAgainstWall(
        LevelMap map,
        int roomId,
        TilePosition tile,
        Direction orientation,
        ObjectOrientation layout)
    {
        // Dx and Dy of this entry give the step from each body tile toward the object's front.
        var side = Sides[(int)orientation];
        foreach (FootprintTile part in layout.Footprint)
        {
            if (part.IsUsePosition || part.IsSide)
            {
                continue;
            }

            (int X, int Y) beyond = (part.X + side.Dx, part.Y + side.Dy);
            // Only the front edge of the body is tested. In a two-row body facing north, the back
            // row's front neighbour is the front row, so the back row is skipped.
            bool insideBody = layout.Footprint.Any(other =>
                !other.IsUsePosition && !other.IsSide
                && other.X == beyond.X && other.Y == beyond.Y);
            if (insideBody)
            {
                continue;
            }

            int x = tile.X + beyond.X;
            int y = tile.Y + beyond.Y;
            // A front neighbour on the map and in the same room means open floor, which fails the
            // test.
            if (map.Contains(x, y) && map[x, y].RoomId == roomId)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The single place that picks the edge a side object holds, shared by Check, Place, Vacate,
    /// Reoccupy and the side adopt and release steps, so they all agree on that edge.
    /// </summary>
    private static (Direction Facing, int Dx, int Dy, TileFlags Buildable, FootprintFlags Needed) SideOf(
        ObjectDefinition definition,
        Direction orientation)
    {
        if (definition.ObjectType == BinObjectType && orientation == Direction.East)
        {
            orientation = Direction.West;
        }

        return Sides[(int)orientation];
    }

    /// <summary>
    /// False if the tile is an unshareable use position of another object or
    /// the tile on either side of a door.
    /// </summary>
    private static bool IsTileExclusivelyPassable(Simulation simulation, TilePosition tile)
    {
        // Scans every entity for each tested tile. Objects whose definition or layout cannot be
        // found are ignored, and the object being placed is not yet an entity.
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is RoomObject placed)
            {
                ObjectDefinition? definition = simulation.Content.FindObject(placed.ObjectType);
                if (definition == null
                    || !definition.Orientations.TryGetValue(placed.Orientation, out ObjectOrientation? layout))
                {
                    continue;
                }

                foreach (FootprintTile part in layout.Footprint)
                {
                    if (part.IsUsePosition && !part.IsShareable
                        && placed.Tile.X + part.X == tile.X
                        && placed.Tile.Y + part.Y == tile.Y)
                    {
                        return false;
                    }
                }
            }
            else if (entity is RoomDoor door)
            {
                // Both tiles of a room door count, and the far side of an entrance door is worked
                // out by OtherSide.
                if (door.Tile == tile || door.OtherSide == tile)
                {
                    return false;
                }
            }
            else if (entity is EntranceDoor entrance)
            {
                if (entrance.Tile == tile || OtherSide(entrance.Tile, entrance.Orientation) == tile)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Whether the tile is a free, passable use position of another object
    /// and not next to a door.
    /// </summary>
    private static bool IsSharedUseTile(Simulation simulation, TilePosition tile)
    {
        // Cheap cell tests come first: the tile must be empty, passable and not flagged DoNotIdle.
        MapTile cell = simulation.Map[tile.X, tile.Y];
        if (cell.ObjectId != 0 || cell.Has(TileFlags.DoNotIdle) || !cell.Has(TileFlags.Passable))
        {
            return false;
        }

        // Once some use position is found here, later objects are skipped, but doors are still
        // checked, because a tile beside any door must return false. Shareable use positions also
        // count as a use here.
        bool used = false;
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is RoomObject placed)
            {
                if (used)
                {
                    continue;
                }

                ObjectDefinition? definition = simulation.Content.FindObject(placed.ObjectType);
                if (definition == null
                    || !definition.Orientations.TryGetValue(placed.Orientation, out ObjectOrientation? layout))
                {
                    continue;
                }

                used = layout.Footprint.Any(part =>
                    part.IsUsePosition
                    && placed.Tile.X + part.X == tile.X
                    && placed.Tile.Y + part.Y == tile.Y);
            }
            else if (entity is RoomDoor door)
            {
                if (door.Tile == tile || door.OtherSide == tile)
                {
                    return false;
                }
            }
            else if (entity is EntranceDoor entrance)
            {
                if (entrance.Tile == tile || OtherSide(entrance.Tile, entrance.Orientation) == tile)
                {
                    return false;
                }
            }
        }

        return used;
    }

    /// <summary>
    /// Any edge other than North is treated as a west edge, so the tile across lies one step west.
    /// For an entrance at (5,3) facing North, the other side is (5,2).
    /// </summary>
    private static TilePosition OtherSide(TilePosition tile, EdgeOrientation edge)
    {
        if (edge != EdgeOrientation.North)
        {
            return tile with { X = tile.X - 1 };
        }

        return tile with { Y = tile.Y - 1 };
    }

    /// <summary>
    /// Whether the two tiles on either side of a side object stay connected
    /// once the object closes the way between them.
    /// </summary>
    private static bool SideObjectKeepsPaths(
        Simulation simulation,
        TilePosition tile,
        (Direction Facing, int Dx, int Dy, TileFlags Buildable, FootprintFlags Needed) side)
    {
        LevelMap map = simulation.Map;
        TileFlags travel = TravelFlag(side.Facing);
        // If travel across this edge is already shut, closing it cannot cut anything, so the
        // object passes.
        if (!map[tile.X, tile.Y].Has(travel))
        {
            return true;
        }

        var beyond = new TilePosition(tile.X + side.Dx, tile.Y + side.Dy);
        // The reverse flag for the tile beyond, such as East (1) becoming West (3).
        TileFlags travelBack = TravelFlag((Direction)(((int)side.Facing + 2) % 4));
        // Closes the edge in both directions so the pathfinder sees the object in place. The
        // finally block opens both flags again.
        map[tile.X, tile.Y].Set(travel, false);
        map[beyond.X, beyond.Y].Set(travelBack, false);
        try
        {
            // The object also passes when the far tile is impassable, since there is nothing there
            // to cut off.
            return simulation.Pathfinder.TryFindPath(map, tile, beyond, new List<TilePosition>())
                || !map[beyond.X, beyond.Y].Has(TileFlags.Passable);
        }
        finally
        {
            map[tile.X, tile.Y].Set(travel, true);
            map[beyond.X, beyond.Y].Set(travelBack, true);
        }
    }

    /// <summary>
    /// Whether placing the object in the corridor would cut off corridor
    /// tiles around it that can still reach the hospital.
    /// </summary>
    private static bool WouldBreakPathfinding(
        Simulation simulation,
        TilePosition tile,
        ObjectOrientation layout)
    {
        LevelMap map = simulation.Map;
        // Offsets of the tiles that will become impassable.
        List<(int X, int Y)> body = layout.Footprint
            .Where(part => !part.IsUsePosition && !part.IsSide)
            .Select(part => (part.X, part.Y))
            .ToList();

        // The ring of distinct offsets that touch the body but are not part of it.
        var around = new List<(int X, int Y)>();
        foreach ((int x, int y) in body)
        {
            foreach ((int dx, int dy) in AdjacentDeltas)
            {
                (int X, int Y) neighbour = (x + dx, y + dy);
                if (!body.Contains(neighbour) && !around.Contains(neighbour))
                {
                    around.Add(neighbour);
                }
            }
        }

        // Saves each body tile's Passable flag in body order, then marks the tiles impassable to
        // simulate the object. The finally block writes the saved values back by the same index.
        List<bool> wasPassable = body
            .Select(point => map[tile.X + point.X, tile.Y + point.Y].Has(TileFlags.Passable))
            .ToList();
        foreach ((int x, int y) in body)
        {
            map[tile.X + x, tile.Y + y].Set(TileFlags.Passable, false);
        }

        try
        {
            TilePosition? previous = null;
            // Ring tiles that are off the map, inside a room or impassable are skipped. Each kept
            // tile is path-checked against the last kept reference tile.
            foreach ((int dx, int dy) in around)
            {
                var current = new TilePosition(tile.X + dx, tile.Y + dy);
                if (!map.Contains(current.X, current.Y)
                    || map[current.X, current.Y].RoomId != 0
                    || !map[current.X, current.Y].Has(TileFlags.Passable))
                {
                    continue;
                }

                // A failed path breaks the corridor only when both sides still reach the hospital.
                if (previous is TilePosition other
                    && !simulation.Pathfinder.TryFindPath(map, current, other, new List<TilePosition>()))
                {
                    if (IsReachableFromHospital(map, current))
                    {
                        if (IsReachableFromHospital(map, other))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // An unreachable tile is not taken as the new reference. With ring tiles A
                        // reachable, B an isolated pocket and C reachable but cut from A, B is
                        // dropped, then C against A fails with both reachable, so the result is
                        // true.
                        current = other;
                    }
                }

                previous = current;
            }

            return false;
        }
        finally
        {
            for (int i = 0; i < body.Count; i++)
            {
                map[tile.X + body[i].X, tile.Y + body[i].Y].Set(TileFlags.Passable, wasPassable[i]);
            }
        }
    }

    /// <summary>
    /// Breadth-first search along travel flags through passable tiles, stopping at the first tile
    /// flagged Hospital. A start tile that is itself Hospital returns true at once, and an
    /// impassable start returns false.
    /// </summary>
    private static bool IsReachableFromHospital(LevelMap map, TilePosition start)
    {
        if (!map[start.X, start.Y].Has(TileFlags.Passable))
        {
            return false;
        }

        var visited = new HashSet<TilePosition> { start };
        var queue = new Queue<TilePosition>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            TilePosition current = queue.Dequeue();
            MapTile cell = map[current.X, current.Y];
            if (cell.Has(TileFlags.Hospital))
            {
                return true;
            }

            foreach (var side in Sides)
            {
                var next = new TilePosition(current.X + side.Dx, current.Y + side.Dy);
                if (cell.Has(TravelFlag(side.Facing))
                    && map[next.X, next.Y].Has(TileFlags.Passable)
                    && visited.Add(next))
                {
                    queue.Enqueue(next);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Any value other than North, East or South maps to West.
    /// </summary>
    private static TileFlags TravelFlag(Direction direction)
    {
        return direction switch
        {
            Direction.North => TileFlags.CanTravelNorth,
            Direction.East => TileFlags.CanTravelEast,
            Direction.South => TileFlags.CanTravelSouth,
            _ => TileFlags.CanTravelWest,
        };
    }

    /// <summary>
    /// Writes the object into the simulation without running Check again. The anchor's room id is
    /// stored on the object.
    /// </summary>
    internal static RoomObject Place(
        Simulation simulation,
        ObjectDefinition definition,
        TilePosition tile,
        Direction orientation)
    {
        LevelMap map = simulation.Map;
        int roomId = map[tile.X, tile.Y].RoomId;
        // Litter and rat holes are cleared under body parts and under use positions marked
        // CompleteCell; plain use positions keep them.
        foreach (FootprintTile part in definition.Orientations[orientation].Footprint)
        {
            if ((part.Flags & FootprintFlags.CompleteCell) != 0 || !part.IsUsePosition)
            {
                var position = new TilePosition(tile.X + part.X, tile.Y + part.Y);
                Litter.RemoveAllAt(simulation, position);
                Rats.RemoveRatholesAt(simulation, position);
            }
        }

        // The entity is created before the map is marked, so Occupy and OccupySide write the new
        // entity's id.
        RoomObject placed = simulation.AddEntity<RoomObject>(
            id => new RoomObject(id, definition.Id, tile, orientation, roomId));

        // Changes the parcel owner back to a player index. An unowned parcel gives -1, which sets
        // no price, but -1 is still passed to Machines.
        int owner = map.GetParcelOwner(map[tile.X, tile.Y].Parcel) - 1;
        if (owner >= 0 && owner < simulation.Hospitals.Count)
        {
            placed.PurchasePrice = simulation.Hospitals[owner].Research.ObjectCost(simulation.Rules, definition.Id);
        }

        if (definition.Id == PlantType)
        {
            placed.Plant = new PlantState();
            PlantCare.OnPlaced(simulation, placed);
        }

        Machines.OnPlaced(simulation, placed, owner);

        // Side objects mark only their edge. Other objects mark every footprint tile.
        if (definition.Orientations[orientation].Footprint.Any(part => part.IsSide))
        {
            OccupySide(map, tile, SideOf(definition, orientation), placed.Id);
        }
        else
        {
            Occupy(map, tile, definition.Orientations[orientation], placed.Id);
        }

        ReceptionDesks.OnPlaced(simulation, placed);
        // A corridor bench changes the waiting layout, so all queues are arranged again.
        if (definition.Id == "bench" && roomId == 0)
        {
            RoomVisits.ArrangeAllQueues(simulation);
        }

        return placed;
    }

    public static bool CanPickUp(Simulation simulation, int objectId, int player)
    {
        // Only an object whose RoomId resolves to a Room that is not active, closing or crashed
        // can be picked up, and then only by that room's owner. Any other case returns false.
        if (simulation.FindEntity(objectId) is RoomObject placed
            && simulation.FindEntity(placed.RoomId) is Room room
            && !room.IsActive && !room.IsClosing && !room.IsCrashed)
        {
            return RoomBuilder.IsOwnedBy(simulation.Map, room, player);
        }

        return false;
    }

    internal static void PickUp(Simulation simulation, RoomObject placed)
    {
        // The room's tiles are rebuilt from its original floor and its remaining objects. An
        // object whose RoomId does not resolve to a Room gets no map change here.
        simulation.RemoveEntity(placed.Id);
        if (simulation.FindEntity(placed.RoomId) is Room room)
        {
            Reoccupy(simulation, room);
        }
    }

    /// <summary>Frees the walls taken by corridor side objects in the area.</summary>
    internal static void ReleaseSideObjects(Simulation simulation, TileRect area)
    {
        // Snapshots the corridor side objects anchored in the area. Only their wall edges are
        // freed; the entities stay.
        List<RoomObject> inArea = simulation.Entities
            .OfType<RoomObject>()
            .Where(o => o.RoomId == 0 && area.Contains(o.Tile))
            .ToList();
        foreach (RoomObject placed in inArea)
        {
            ObjectDefinition? definition = simulation.Content.FindObject(placed.ObjectType);
            if (definition != null
                && definition.Orientations.TryGetValue(placed.Orientation, out ObjectOrientation? layout)
                && layout.Footprint.Any(part => part.IsSide))
            {
                VacateSide(simulation.Map, placed, SideOf(definition, placed.Orientation));
            }
        }
    }

    /// <summary>Moves corridor side objects inside the room's area into the room.</summary>
    internal static void AdoptSideObjects(Simulation simulation, Room room)
    {
        LevelMap map = simulation.Map;
        // The list is copied before entities are removed and added, so the enumeration is not
        // changed while the loop runs.
        List<RoomObject> inRoom = simulation.Entities
            .OfType<RoomObject>()
            .Where(o => o.RoomId == 0 && room.Area.Contains(o.Tile))
            .ToList();
        foreach (RoomObject placed in inRoom)
        {
            ObjectDefinition? definition = simulation.Content.FindObject(placed.ObjectType);
            if (definition == null
                || !definition.Orientations.TryGetValue(placed.Orientation, out ObjectOrientation? layout)
                || !layout.Footprint.Any(part => part.IsSide))
            {
                continue;
            }

            // The object is created again under the room's id with its purchase price kept. The
            // new entity's id is then written on the map.
            simulation.RemoveEntity(placed.Id);
            RoomObject adopted = simulation.AddEntity<RoomObject>(
                id => new RoomObject(id, placed.ObjectType, placed.Tile, placed.Orientation, room.Id)
                {
                    PurchasePrice = placed.PurchasePrice,
                });
            OccupySide(map, placed.Tile, SideOf(definition, placed.Orientation), adopted.Id);
        }
    }

    internal static void Vacate(Simulation simulation, RoomObject placed)
    {
        // An object whose definition or layout cannot be found leaves the map as it is.
        LevelMap map = simulation.Map;
        ObjectDefinition? definition = simulation.Content.FindObject(placed.ObjectType);
        if (definition == null
            || !definition.Orientations.TryGetValue(placed.Orientation, out ObjectOrientation? layout))
        {
            return;
        }

        // For an object in an existing room, the whole room floor is rebuilt without it, rather
        // than freeing tiles one at a time.
        if (placed.RoomId != 0 && simulation.FindEntity(placed.RoomId) is Room room)
        {
            Reoccupy(simulation, room, placed.Id);
            return;
        }

        if (layout.Footprint.Any(part => part.IsSide))
        {
            VacateSide(map, placed, SideOf(definition, placed.Orientation));
            return;
        }

        // Corridor tiles that are freed, collected so overlapping objects can claim them again
        // below.
        var tiles = new HashSet<TilePosition>();
        foreach (FootprintTile part in layout.Footprint)
        {
            int x = placed.Tile.X + part.X;
            int y = placed.Tile.Y + part.Y;
            if (!map.Contains(x, y))
            {
                continue;
            }

            tiles.Add(new TilePosition(x, y));
            ref MapTile cell = ref map[x, y];
            // Buildable and Passable go back to the map's original flags, or to FloorFlags when
            // the map keeps none.
            TileFlags original = map.HasOriginalTiles ? map.OriginalTile(x, y).Flags : FloorFlags;
            cell.Set(TileFlags.Buildable, (original & TileFlags.Buildable) != 0);
            cell.Set(TileFlags.Passable, (original & TileFlags.Passable) != 0);
            // Use positions never receive an id, so the tile is cleared only when it holds this
            // object's id.
            if (cell.ObjectId == placed.Id)
            {
                cell.ObjectId = 0;
            }

            foreach (var side in Sides)
            {
                int nx = x + side.Dx;
                int ny = y + side.Dy;
                // A side stays unbuildable when the neighbour across it is off the map or in
                // another room.
                bool sameRoom = map.Contains(nx, ny) && map[nx, ny].RoomId == cell.RoomId;
                cell.Set(side.Buildable, sameRoom && (original & side.Buildable) != 0);
            }
        }

        // Other corridor non-side objects that cover any freed tile, such as a shared use
        // position, mark their whole footprint again.
        foreach (RoomObject other in simulation.Entities.OfType<RoomObject>())
        {
            if (other.RoomId != 0 || other.Id == placed.Id)
            {
                continue;
            }

            ObjectDefinition? otherDefinition = simulation.Content.FindObject(other.ObjectType);
            if (otherDefinition == null
                || !otherDefinition.Orientations.TryGetValue(other.Orientation, out ObjectOrientation? otherLayout))
            {
                continue;
            }

            if (!otherLayout.Footprint.Any(part => part.IsSide)
                && otherLayout.Footprint.Any(part =>
                    tiles.Contains(new TilePosition(other.Tile.X + part.X, other.Tile.Y + part.Y))))
            {
                Occupy(map, other.Tile, otherLayout, other.Id);
            }
        }
    }

    internal static void Reoccupy(Simulation simulation, Room room)
    {
        // Passing 0 as the left-out id keeps every object, since 0 is also the empty ObjectId.
        Reoccupy(simulation, room, 0);
    }

    /// <summary>
    /// Restores the room's floor and occupies it again with its objects,
    /// leaving out the object with the given id.
    /// </summary>
    private static void Reoccupy(Simulation simulation, Room room, int leaveOut)
    {
        LevelMap map = simulation.Map;
        TileRect area = room.Area;
        for (int y = area.Y; y < area.Bottom; y++)
        {
            for (int x = area.X; x < area.Right; x++)
            {
                ref MapTile cell = ref map[x, y];
                // Floor bits are replaced by the room's original tile, while travel and wall bits
                // stay as they are. Every object id in the area is cleared first.
                cell.Flags = (cell.Flags & ~FloorFlags) | room.OriginalTileAt(new TilePosition(x, y)).Flags;
                cell.ObjectId = 0;
            }
        }

        if (simulation.FindEntity(room.DoorId) is RoomDoor door)
        {
            TilePosition inside = door.InsideTile(area);
            // The tile inside the door is made unbuildable so no object can be placed in the
            // doorway.
            map[inside.X, inside.Y].Set(TileFlags.Buildable, false);
        }

        foreach (RoomObject placed in simulation.Entities.OfType<RoomObject>())
        {
            // Objects of other rooms, destroyed objects and the left-out object are not put back.
            if (placed.RoomId != room.Id || placed.IsDestroyed || placed.Id == leaveOut)
            {
                continue;
            }

            ObjectDefinition? definition = simulation.Content.FindObject(placed.ObjectType);
            if (definition == null
                || !definition.Orientations.TryGetValue(placed.Orientation, out ObjectOrientation? layout))
            {
                continue;
            }

            if (layout.Footprint.Any(part => part.IsSide))
            {
                OccupySide(map, placed.Tile, SideOf(definition, placed.Orientation), placed.Id);
            }
            else
            {
                Occupy(map, placed.Tile, layout, placed.Id);
            }
        }
    }

    /// <summary>
    /// Whether the tile can take this part of the footprint, including the
    /// sides of the tile the part covers.
    /// </summary>
    private static bool IsTileFree(
        MapTile cell,
        FootprintTile part,
        IReadOnlyList<FootprintTile> footprint,
        bool sharedUse)
    {
        // Use positions need only a walkable tile; body parts need a buildable one.
        var cellFlag = part.IsUsePosition ? TileFlags.Passable : TileFlags.Buildable;
        if (!cell.Has(cellFlag))
        {
            return false;
        }

        // Another object's use tile is passable but unbuildable after Occupy, so an unshareable
        // use position may land there only when sharedUse allowed it.
        if (part.IsUsePosition
            && (part.Flags & FootprintFlags.Shareable) == 0
            && !sharedUse
            && !cell.Has(TileFlags.Buildable))
        {
            return false;
        }

        // Each side the part covers must still be free to build against.
        foreach ((Direction _, int dx, int dy, TileFlags tileFlag, FootprintFlags needed) in Sides)
        {
            if (CoversSide(part, footprint, dx, dy, needed) && !cell.Has(tileFlag))
            {
                return false;
            }
        }

        return true;
    }

    private static bool CoversSide(
        FootprintTile part,
        IReadOnlyList<FootprintTile> footprint,
        int dx,
        int dy,
        FootprintFlags needed)
    {
        // A part covers a side if it is a complete cell, carries that side's flag, or has another
        // part next to it in that direction. In a body at (0,0) and (1,0), (0,0) covers East
        // because (1,0) is there.
        var flags = part.Flags;
        return (flags & (FootprintFlags.CompleteCell | needed)) != 0
            || footprint.Any(other =>
                other.X == part.X + dx && other.Y == part.Y + dy);
    }

    private static void Occupy(
        LevelMap map,
        TilePosition tile,
        ObjectOrientation layout,
        int objectId)
    {
        // Every footprint tile becomes unbuildable, use positions stay passable and body parts
        // become impassable, and only body parts take the id. KeepsRoomAccessible calls this with
        // id -1 for its trial placement.
        foreach (FootprintTile part in layout.Footprint)
        {
            ref MapTile cell = ref map[tile.X + part.X, tile.Y + part.Y];

            cell.Set(TileFlags.Buildable, false);
            cell.Set(TileFlags.Passable, part.IsUsePosition);

            if (!part.IsUsePosition)
            {
                cell.ObjectId = objectId;
            }

            foreach ((Direction _, int dx, int dy, TileFlags tileFlag, FootprintFlags needed) in Sides)
            {
                if (CoversSide(part, layout.Footprint, dx, dy, needed))
                {
                    cell.Set(tileFlag, false);
                }
            }
        }
    }

    private static void VacateSide(
        LevelMap map,
        RoomObject placed,
        (Direction Facing, int Dx, int Dy, TileFlags Buildable, FootprintFlags Needed) side)
    {
        // An anchor off the map leaves everything as it is.
        TilePosition tile = placed.Tile;
        if (!map.Contains(tile.X, tile.Y))
        {
            return;
        }

        ref MapTile cell = ref map[tile.X, tile.Y];
        // With no original tiles, the side's own Buildable flag is used as the original, so the
        // edge becomes buildable again.
        TileFlags original = map.HasOriginalTiles ? map.OriginalTile(tile.X, tile.Y).Flags : side.Buildable;
        cell.Set(side.Buildable, (original & side.Buildable) != 0);
        if (cell.ObjectId == placed.Id)
        {
            cell.ObjectId = 0;
        }

        // Walls are stored only as north or west edges. A south edge is the north edge of the tile
        // below, and an east edge is the west edge of the tile to the right.
        var beyond = new TilePosition(tile.X + side.Dx, tile.Y + side.Dy);
        (TilePosition wallTile, TileFlags blocker) = side.Facing switch
        {
            Direction.North => (tile, TileFlags.BlockedNorth),
            Direction.West => (tile, TileFlags.BlockedWest),
            Direction.South => (beyond, TileFlags.BlockedNorth),
            _ => (beyond, TileFlags.BlockedWest),
        };

        if (map.Contains(wallTile.X, wallTile.Y) && map.Contains(beyond.X, beyond.Y))
        {
            bool originallyBlocked = map.HasOriginalTiles
                && map.OriginalTile(wallTile.X, wallTile.Y).Has(blocker);
            ref MapTile wall = ref map[wallTile.X, wallTile.Y];
            wall.Set(blocker, originallyBlocked);
            // Travel opens again only when no wall lies on that edge and the edge was not blocked
            // in the original map.
            bool open = (blocker == TileFlags.BlockedNorth ? wall.NorthWall : wall.WestWall) == 0
                && !originallyBlocked;
            map[tile.X, tile.Y].Set(TravelFlag(side.Facing), open);
            map[beyond.X, beyond.Y].Set(TravelFlag((Direction)(((int)side.Facing + 2) % 4)), open);
        }
    }

    private static void OccupySide(
        LevelMap map,
        TilePosition tile,
        (Direction Facing, int Dx, int Dy, TileFlags Buildable, FootprintFlags Needed) side,
        int objectId)
    {
        // The edge becomes unbuildable and the anchor takes the id, even when travel across the
        // edge is already shut.
        ref MapTile cell = ref map[tile.X, tile.Y];
        cell.Set(side.Buildable, false);
        cell.ObjectId = objectId;
        if (!cell.Has(TravelFlag(side.Facing)))
        {
            return;
        }

        var beyond = new TilePosition(tile.X + side.Dx, tile.Y + side.Dy);
        // Same north and west storage as VacateSide: a south or east block is set on the tile
        // beyond.
        switch (side.Facing)
        {
            case Direction.North:
                cell.Set(TileFlags.BlockedNorth, true);
                break;
            case Direction.West:
                cell.Set(TileFlags.BlockedWest, true);
                break;
            case Direction.South:
                map[beyond.X, beyond.Y].Set(TileFlags.BlockedNorth, true);
                break;
            default:
                map[beyond.X, beyond.Y].Set(TileFlags.BlockedWest, true);
                break;
        }

        // Travel is cut in both directions across the edge.
        cell.Set(TravelFlag(side.Facing), false);
        map[beyond.X, beyond.Y].Set(TravelFlag((Direction)(((int)side.Facing + 2) % 4)), false);
    }

    private static bool IsAllowedIn(
        Simulation simulation,
        ObjectDefinition definition,
        int roomId)
    {
        // Corridor placements depend only on the CorridorObject flag.
        if (roomId == 0)
        {
            return definition.CorridorObject;
        }

        // The room must exist and not be closing or crashed. An active room takes only corridor
        // objects, and the room type must allow the id; a room type with no definition gives
        // false.
        if (simulation.FindEntity(roomId) is Room room
            && !room.IsClosing && !room.IsCrashed
            && (!room.IsActive || definition.CorridorObject))
        {
            RoomDefinition? roomDefinition = simulation.Content.FindRoom(room.RoomType);
            if (roomDefinition != null)
            {
                return roomDefinition.Allows(definition.Id);
            }
        }

        return false;
    }

    /// <summary>
    /// Whether every use position in the room can still be reached from the
    /// door once the object is in place.
    /// </summary>
    private static bool KeepsRoomAccessible(
        Simulation simulation,
        int roomId,
        TilePosition tile,
        ObjectOrientation layout)
    {
        LevelMap map = simulation.Map;
        // A missing room or door counts as inaccessible.
        if (simulation.FindEntity(roomId) is not Room room
            || simulation.FindEntity(room.DoorId) is not RoomDoor door)
        {
            return false;
        }

        // Saves each footprint cell so the trial Occupy below can be undone in the finally block.
        var saved = layout.Footprint
            .Select(part => (Part: part, Cell: map[tile.X + part.X, tile.Y + part.Y]))
            .ToList();
        Occupy(map, tile, layout, -1);
        try
        {
            // The flood starts from the tile inside the door and stays within the room's area.
            TilePosition start = door.InsideTile(room.Area);
            bool[] reachable = ReachableTiles(map, start, room.Area);
            // Every use position of the room's objects, plus the new object's use positions, must
            // lie inside the area and be reached. With area X 2, Y 3 and Width 4, tile (4,5) maps
            // to index (5-3)*4 + (4-2) = 10.
            return simulation.Entities
                .OfType<RoomObject>()
                .Where(o => o.RoomId == roomId)
                .SelectMany(o => UsePositions(simulation, o))
                .Concat(layout.Footprint
                    .Where(p => p.IsUsePosition)
                    .Select(p => new TilePosition(tile.X + p.X, tile.Y + p.Y)))
                .All(target => room.Area.Contains(target)
                    && reachable[(target.Y - room.Area.Y) * room.Area.Width + (target.X - room.Area.X)]);
        }
        finally
        {
            foreach ((FootprintTile part, MapTile cell) in saved)
            {
                map[tile.X + part.X, tile.Y + part.Y] = cell;
            }
        }
    }

    /// <summary>
    /// A lazy sequence of the object's use tiles on the map. It is empty when the definition or
    /// layout cannot be found.
    /// </summary>
    public static IEnumerable<TilePosition> UsePositions(Simulation simulation, RoomObject placed)
    {
        ObjectDefinition? definition = simulation.Content.FindObject(placed.ObjectType);
        if (definition == null
            || !definition.Orientations.TryGetValue(placed.Orientation, out ObjectOrientation? layout))
        {
            yield break;
        }

        foreach (FootprintTile part in layout.Footprint)
        {
            if (part.IsUsePosition)
            {
                yield return new TilePosition(placed.Tile.X + part.X, placed.Tile.Y + part.Y);
            }
        }
    }

    /// <summary>The tiles of the area reachable from the start, row by row.</summary>
    private static bool[] ReachableTiles(LevelMap map, TilePosition start, TileRect area)
    {
        // Flags are stored row by row in an array the size of the area. A start outside the area
        // or on an impassable tile leaves every flag false.
        var reachable = new bool[area.Width * area.Height];
        if (!area.Contains(start) || !map[start.X, start.Y].Has(TileFlags.Passable))
        {
            return reachable;
        }

        var queue = new Queue<TilePosition>();
        queue.Enqueue(start);
        reachable[(start.Y - area.Y) * area.Width + (start.X - area.X)] = true;
        while (queue.Count > 0)
        {
            TilePosition current = queue.Dequeue();
            MapTile cell = map[current.X, current.Y];
            foreach (var side in Sides)
            {
                var next = new TilePosition(current.X + side.Dx, current.Y + side.Dy);
                // A step needs the travel flag on the current tile and a target inside the area;
                // the area limit keeps the search in the room.
                if (!cell.Has(TravelFlag(side.Facing)) || !area.Contains(next))
                {
                    continue;
                }

                int index = (next.Y - area.Y) * area.Width + (next.X - area.X);
                if (!reachable[index] && map[next.X, next.Y].Has(TileFlags.Passable))
                {
                    reachable[index] = true;
                    queue.Enqueue(next);
                }
            }
        }

        return reachable;
    }
}
