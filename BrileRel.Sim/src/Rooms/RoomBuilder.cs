using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Pathfinding;

namespace BrileRel.Sim.Rooms;

// RoomBuilder.CheckArea, .CheckTile, .Check, .CheckReachability, .CheckDoor,
// .CheckWindow, .IsCorner, .WallNear: the general placement geometry. Each
// scan stops at the first problem and returns it.
public static partial class RoomBuilder
{
    // RoomBuilder.CheckArea: is AREA valid for a room of TYPE. The area does
    // not include the walls.
    public static RoomPlanProblem CheckArea(
        LevelMap map, RoomDefinition? definition, TileRect area, int player)
    {
        if (definition is null)
            return RoomPlanProblem.UnknownRoomType;
        // The minimum applies to each side on its own, so a 2x5 area fails a minimum size of 3.
        if (area.Width < definition.MinimumSize || area.Height < definition.MinimumSize)
            return RoomPlanProblem.TooSmall;
        // Right and Bottom are exclusive, so an area ending exactly at the map edge passes. This
        // runs before the tile scan, so map[x, y] is only read on the map.
        if (area.X < 0 || area.Y < 0 || area.Right > map.Width || area.Bottom > map.Height)
            return RoomPlanProblem.OutsideMap;
        for (int y = area.Y; y < area.Bottom; y++)
            for (int x = area.X; x < area.Right; x++)
            {
                RoomPlanProblem problem = CheckTile(map, area, new TilePosition(x, y), player);
                if (problem != RoomPlanProblem.None)
                    return problem;
            }
        return RoomPlanProblem.None;
    }

    // RoomBuilder.CheckTile: can AREA include this tile, given the area
    // around it.
    public static RoomPlanProblem CheckTile(
        LevelMap map, TileRect area, TilePosition position, int player)
    {
        int x = position.X, y = position.Y;
        MapTile tile = map[x, y];
        if (tile.Has(TileFlags.Room))
            return RoomPlanProblem.OverlapsRoom;
        if (!tile.Has(TileFlags.Hospital | TileFlags.Buildable))
            return RoomPlanProblem.NotBuildable;
        // Parcel owners count from one above the player number, so player 0 needs owner 1.
        if (map.GetParcelOwner(tile.Parcel) != player + 1)
            return RoomPlanProblem.NotOwned;
        // Walls on the area's own left column and top row are allowed, because they become the
        // room's walls. A west or north wall any further in would stand inside the room.
        if (x > area.X && tile.WestWall != 0 || y > area.Y && tile.NorthWall != 0)
            return RoomPlanProblem.WallInside;
        return RoomPlanProblem.None;
    }

    // RoomBuilder.Check: the whole plan, in order: area, reachability, door,
    // then each window.
    public static RoomPlanProblem Check(
        LevelMap map, GameContent content, RoomPlan plan, int player)
    {
        // A null definition is passed on, and CheckArea reports it as UnknownRoomType.
        RoomDefinition? definition = content.FindRoom(plan.RoomType);
        RoomPlanProblem problem = CheckArea(map, definition, plan.Area, player);
        // Each later test runs only if every earlier one passed, so only the first problem is
        // returned.
        if (problem == RoomPlanProblem.None)
            problem = CheckReachability(map, plan.Area);
        if (problem == RoomPlanProblem.None)
            problem = CheckDoor(map, content, plan.Area, plan.Door, definition?.SwingDoors ?? false);
        if (problem != RoomPlanProblem.None)
            return problem;
        IReadOnlyList<DoorPlacement> windows = plan.WindowList;
        if (windows.Count > RoomPlan.MaxWindows)
            return RoomPlanProblem.TooManyWindows;
        for (int i = 0; i < windows.Count; i++)
        {
            // The definition is not null here, since CheckArea would already have returned
            // UnknownRoomType.
            problem = CheckWindow(map, definition!, plan.Area, plan.Door, windows[i]);
            if (problem != RoomPlanProblem.None)
                return problem;
            // A window listed twice counts as standing in an existing wall: the first copy passes
            // and the repeat fails.
            for (int j = 0; j < i; j++)
                if (windows[j] == windows[i])
                    return RoomPlanProblem.WindowInWall;   // already in the wall
        }
        return RoomPlanProblem.None;
    }

    // RoomBuilder.CheckReachability: whether a new room's walls would seal off
    // part of the level.
    public static RoomPlanProblem CheckReachability(LevelMap map, TileRect area)
    {
        // The footprint is closed for the duration of the test and opened
        // again after it, as found.
        var changed = new List<(int X, int Y, bool Open)>();
        // Only tiles on the map are closed and recorded, so an area partly off the map still gets
        // back exactly what was changed.
        for (int y = area.Y; y < area.Bottom; y++)
            for (int x = area.X; x < area.Right; x++)
                if (map.Contains(x, y))
                {
                    // Each tile's own earlier state is kept, so a tile that was already closed
                    // stays closed afterwards.
                    changed.Add((x, y, map[x, y].Has(TileFlags.Passable)));
                    map[x, y].Set(TileFlags.Passable, false);
                }
        try
        {
            var pathfinder = new Pathfinder();
            // Each open neighbour along the outline must be reachable from the
            // one found before it.
            TilePosition? previous = null;
            // Each neighbour is tested only against the one before it. If every link holds, all
            // open neighbours are connected, so one search per neighbour is enough.
            bool Reachable(int x, int y, TileFlags towardsRoom)
            {
                // Tiles off the map, closed, or not leading towards the room
                // are skipped.
                if (!map.Contains(x, y) || !map[x, y].Has(TileFlags.Passable)
                    || !map[x, y].Has(towardsRoom))
                    return true;
                var tile = new TilePosition(x, y);
                // The first open neighbour has nothing to compare with and is only recorded.
                if (previous is TilePosition last
                    && pathfinder.FindDistance(map, last, tile) is null)
                    return false;
                previous = tile;
                return true;
            }
            previous = null;
            // The outline is walked clockwise: the row above from west to east, the column to the
            // right downwards, the row below from east to west, then the column to the left
            // upwards. For a 3x2 area at (5,5) that is (5..7,4), (8,5..6), (7..5,7), (4,6..5).
            for (int x = area.X; x < area.Right; x++)   // the room's north wall
                if (!Reachable(x, area.Y - 1, TileFlags.CanTravelSouth))
                    return RoomPlanProblem.BlocksOffParts;
            for (int y = area.Y; y < area.Bottom; y++)
                if (!Reachable(area.Right, y, TileFlags.CanTravelWest))
                    return RoomPlanProblem.BlocksOffParts;
            for (int x = area.Right - 1; x >= area.X; x--)   // the room's south wall
                if (!Reachable(x, area.Bottom, TileFlags.CanTravelNorth))
                    return RoomPlanProblem.BlocksOffParts;
            for (int y = area.Bottom - 1; y >= area.Y; y--)
                if (!Reachable(area.X - 1, y, TileFlags.CanTravelEast))
                    return RoomPlanProblem.BlocksOffParts;
            return RoomPlanProblem.None;
        }
        finally
        {
            // The map is restored whatever the check finds.
            foreach ((int x, int y, bool open) in changed)
                map[x, y].Set(TileFlags.Passable, open);
        }
    }

    // RoomBuilder.CheckDoor: whether AREA and its door may be left as they
    // are.
    public static RoomPlanProblem CheckDoor(
        LevelMap map, GameContent content, TileRect area, DoorPlacement door, bool swing = false)
    {
        TilePosition beyond;
        // The door must lie on the area's perimeter, and this also gives the tile it opens onto.
        if (OutsideTile(area, door) is TilePosition given)
            beyond = given;
        else
            return RoomPlanProblem.DoorNotOnPerimeter;
        if (IsCorner(area, door))
            return RoomPlanProblem.DoorInCorner;
        ushort wall = WallAt(map, door);
        if (wall != 0)
        {
            // An existing wall may only give way to the door on the area's own
            // top or left edge, and never an external one.
            if (!area.Contains(door.Tile) || content.IsExternalWall(wall))
                return RoomPlanProblem.DoorInWall;
        }
        // The tile the door opens onto must exist, be passable hospital floor and not belong to a
        // room.
        if (!map.Contains(beyond.X, beyond.Y)
            || !map[beyond.X, beyond.Y].Has(TileFlags.Passable | TileFlags.Hospital)
            || map[beyond.X, beyond.Y].Has(TileFlags.Room))
            return RoomPlanProblem.DoorBlocked;
        if (!swing)
            return RoomPlanProblem.None;
        return CheckSwingDoor(map, content, area, door);
    }

    private static RoomPlanProblem CheckSwingDoor(
        LevelMap map, GameContent content, TileRect area, DoorPlacement door)
    {
        // Up and down along the wall: the doors above and below.
        DoorPlacement up = door with { Tile = door.Edge == EdgeOrientation.North
            ? door.Tile with { X = door.Tile.X - 1 }
            : door.Tile with { Y = door.Tile.Y - 1 } };
        // For a north-edge door, up and down are the west and east neighbours; for a west-edge
        // door they are the north and south ones.
        DoorPlacement down = door with { Tile = door.Edge == EdgeOrientation.North
            ? door.Tile with { X = door.Tile.X + 1 }
            : door.Tile with { Y = door.Tile.Y + 1 } };
        if (OutsideTile(area, down) is null)
            return RoomPlanProblem.DoorNotOnPerimeter;
        bool outside = !area.Contains(door.Tile);
        int start = door.Edge == EdgeOrientation.North ? area.X : area.Y;
        int edge = door.Edge == EdgeOrientation.North ? up.Tile.X : up.Tile.Y;
        // On the area's own top or left edge, the piece before the door must be at least two
        // pieces past the start. With start 10, a door at 12 puts up at 11 and is refused; 13 is
        // the first allowed.
        if (IsCorner(area, up) || (!outside && edge < start + 2))
            return RoomPlanProblem.DoorInCorner;
        // The piece before the door is checked as an ordinary door, with swing off so the check
        // does not recurse.
        return CheckDoor(map, content, area, up, false);
    }

    // RoomBuilder.CheckWindow: whether a window may be put where it is.
    public static RoomPlanProblem CheckWindow(
        LevelMap map, RoomDefinition? definition, TileRect area, DoorPlacement door, DoorPlacement window)
    {
        if (!definition!.Walls.HasWindows)
            return RoomPlanProblem.NoWindows;
        // A window on the bottom or right side sits on the tile past the area, which may be off
        // the map.
        if (OutsideTile(area, window) is null || !map.Contains(window.Tile.X, window.Tile.Y))
            return RoomPlanProblem.WindowNotOnPerimeter;
        if (IsCorner(area, window))
            return RoomPlanProblem.WindowInCorner;
        if (window == door)
            return RoomPlanProblem.WindowOnDoor;
        // Any wall already on that edge, including an external one, rules the window out.
        return WallAt(map, window) == 0 ? RoomPlanProblem.None : RoomPlanProblem.WindowInWall;
    }

    // RoomBuilder.IsCorner: whether the wall piece at EDGE is the end of its
    // wall.
    public static bool IsCorner(TileRect area, DoorPlacement edge) => edge.Edge == EdgeOrientation.North
        ? edge.Tile.X == area.X || edge.Tile.X == area.Right - 1
        : edge.Tile.Y == area.Y || edge.Tile.Y == area.Bottom - 1;

    // RoomBuilder.WallNear: the place on AREA's wall nearest to TILE to set an
    // entrance in, the fractions deciding at the corners, or null when the
    // area is too small or TILE is not next to its wall.
    public static DoorPlacement? WallNear(
        TileRect area, TilePosition tile, int fractionX = 128, int fractionY = 128)
    {
        // With fewer than 3 tiles a side has only corner pieces; width 2 gives X and Right - 1,
        // and both are corners.
        if (area.Width < 3 || area.Height < 3)
            return null;
        int col = tile.X, row = tile.Y;
        int right = area.Right - 1, down = area.Bottom - 1;
        // At the top-left and bottom-right corners the choice splits on fractionX >= fractionY; at
        // the other two it splits on fractionX + fractionY >= 256. The default of 128, 128
        // satisfies both.
        bool fraction = fractionX >= fractionY;
        bool part = fractionX + fractionY >= 256;
        if (col == area.X && row == area.Y)
            return fraction
                ? new(new TilePosition(col + 1, row), EdgeOrientation.North)
                : new(new TilePosition(col, row + 1), EdgeOrientation.West);
        if (col == right && row == down)
            return fraction
                ? new(new TilePosition(area.Right, row - 1), EdgeOrientation.West)
                : new(new TilePosition(col - 1, area.Bottom), EdgeOrientation.North);
        if (col == area.X && row == down)
            return part
                ? new(new TilePosition(col + 1, area.Bottom), EdgeOrientation.North)
                : new(new TilePosition(col, row - 1), EdgeOrientation.West);
        if (col == right && row == area.Y)
            return part
                ? new(new TilePosition(area.Right, row + 1), EdgeOrientation.West)
                : new(new TilePosition(col - 1, row), EdgeOrientation.North);
        bool onNorth = col >= area.X && col <= right;
        bool onWest = row >= area.Y && row <= down;
        // Clamping keeps the entrance off the corner pieces. For Y 5 and Bottom 10, a row of 2
        // becomes 6 and a row of 12 becomes 8.
        int throughNorthRow = Math.Clamp(row, area.Y + 1, down - 1);
        int throughWestCol = Math.Clamp(col, area.X + 1, right - 1);
        // A tile on an edge column or row, or one step outside it, gets the wall on that side; a
        // tile any farther away gives null.
        if (onWest && (col == area.X - 1 || col == area.X))
            return new DoorPlacement(new TilePosition(area.X, throughNorthRow), EdgeOrientation.West);
        if (onNorth && (row == area.Y - 1 || row == area.Y))
            return new DoorPlacement(new TilePosition(throughWestCol, area.Y), EdgeOrientation.North);
        if (onWest && (col == area.Right || col == right))
            return new DoorPlacement(new TilePosition(area.Right, throughNorthRow), EdgeOrientation.West);
        if (onNorth && (row == area.Bottom || row == down))
            return new DoorPlacement(new TilePosition(throughWestCol, area.Bottom), EdgeOrientation.North);
        return null;
    }
}
