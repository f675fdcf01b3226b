using BrileRel.Sim.Definitions;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;

namespace BrileRel.Sim.Rooms;

// RoomBuilder.Build, .Remove, .OutsideTile, .SetSwingWalls: the room built
// and taken out again: the wall and floor sprites of the plan, the marks
// on its tiles, and the door, with the original tiles recorded on the room
// so they can be restored.
public static partial class RoomBuilder
{
    // RoomBuilder.Build: PLAN built as a room to DEFINITION. The plan has
    // already been checked (Check).
    internal static Room Build(Simulation simulation, RoomPlan plan, RoomDefinition definition)
    {
        LevelMap map = simulation.Map;
        TileRect area = plan.Area;
        WallSet walls = definition.Walls;
        // Side objects in the area are let go first; the finished room adopts
        // them again below.
        ObjectPlacer.ReleaseSideObjects(simulation, area);
        // The floor and the passable and buildable flags of each tile, as
        // found, for Remove to put back.
        var original = new OriginalTile[area.Width * area.Height];
        for (int y = area.Y; y < area.Bottom; y++)
            for (int x = area.X; x < area.Right; x++)
            {
                MapTile tile = map[x, y];
                // The array is stored row by row. In a 4-wide area at (10,20), tile (12,21) is
                // index 1 * 4 + 2 = 6.
                original[(y - area.Y) * area.Width + (x - area.X)] = new(
                    tile.Floor,
                    tile.Flags & (TileFlags.Passable | TileFlags.Buildable
                        | TileFlags.BuildableNorth | TileFlags.BuildableEast
                        | TileFlags.BuildableSouth | TileFlags.BuildableWest));
            }
        // A plan that passed Check has its door on the perimeter, so this has a value.
        TilePosition outside = OutsideTile(area, plan.Door)!.Value;
        // Whether the tile outside the door was buildable, for Remove to
        // restore.
        var room = simulation.AddEntity(id => new Room(id, definition.Id, area, original)
        {
            DoorOutsideWasBuildable = map[outside.X, outside.Y].Has(TileFlags.Buildable),
        });
        for (int x = area.X; x < area.Right; x++)
            for (int y = area.Y; y < area.Bottom; y++)
            {
                // Litter is cleared from the whole area, ratholes from its
                // edge tiles.
                Litter.RemoveAllAt(simulation, new TilePosition(x, y));
                // Edge tiles are those in the outermost row or column of the area.
                if (x == area.X || x == area.Right - 1 || y == area.Y || y == area.Bottom - 1)
                    Rats.RemoveRatholesAt(simulation, new TilePosition(x, y));
            }
        // The walls: along the top and left sides the inside walls of the
        // area, with a window piece where a window wall stood; and along the
        // outside of the bottom and right edges the outside walls of the room.
        for (int x = area.X; x < area.Right; x++)
        {
            // The inside wall goes on the area's own tiles. The outside wall goes on the tile just
            // past the bottom edge, whose north edge is the room's south wall.
            SetInsideWall(simulation, walls, ref map[x, area.Y], north: true);
            // Past the map's last row there is no tile to hold the south wall.
            if (area.Bottom < map.Height)
                SetOutsideWall(ref map[x, area.Bottom], north: true, walls.OutsideNorth);
        }
        for (int y = area.Y; y < area.Bottom; y++)
        {
            SetInsideWall(simulation, walls, ref map[area.X, y], north: false);
            if (area.Right < map.Width)
                SetOutsideWall(ref map[area.Right, y], north: false, walls.OutsideWest);
        }
        // Windows are written after all the walls, so they replace the wall piece just set.
        // CheckWindow has already kept them on the map.
        foreach (DoorPlacement window in plan.WindowList)
        {
            ref MapTile tile = ref map[window.Tile.X, window.Tile.Y];
            if (window.Edge == EdgeOrientation.North)
                tile.NorthWall = walls.WindowNorth;
            else
                tile.WestWall = walls.WindowWest;
        }
        // The floor, and the room mark on every tile.
        for (int y = area.Y; y < area.Bottom; y++)
            for (int x = area.X; x < area.Right; x++)
            {
                ref MapTile tile = ref map[x, y];
                tile.Floor = definition.FloorSprite;
                tile.RoomId = room.Id;
                tile.Set(TileFlags.Room, true);
            }
        // The door goes in after the walls.
        RoomDoor door = simulation.AddEntity(id =>
            new RoomDoor(id, plan.Door.Tile, plan.Door.Edge, room.Id, definition.SwingDoors));
        door.Place(map);
        // Swing pieces are written after Place, on the door's second tile and the tile beyond it.
        if (door.IsSwing)
            SetSwingWalls(map, walls, area, door);
        room.DoorId = door.Id;
        // Side objects are attached to the finished room.
        ObjectPlacer.AdoptSideObjects(simulation, room);
        // Pathfinding and shadows are rebuilt once, after every tile change.
        map.UpdatePathfinding();
        map.UpdateShadows();
        return room;
    }

    // RoomBuilder.Remove: ROOM, its objects and its door taken out, and its
    // tiles restored as found.
    internal static void Remove(Simulation simulation, Room room)
    {
        LevelMap map = simulation.Map;
        TileRect area = room.Area;
        // The ids are collected into a list first, so no entity is removed while Entities is still
        // being enumerated.
        foreach (int id in simulation.Entities.OfType<RoomObject>()
            .Where(o => o.RoomId == room.Id).Select(o => o.Id).ToList())
            simulation.RemoveEntity(id);
        if (simulation.FindEntity(room.DoorId) is RoomDoor door)
        {
            // The buildable state recorded at build time is handed back for the tile outside the
            // door.
            door.Unplace(map, room.DoorOutsideWasBuildable, area);
            simulation.RemoveEntity(door.Id);
        }
        for (int x = area.X; x < area.Right; x++)
        {
            // The inside walls of the area are cleared, or given the wall of
            // another room lying just past them.
            ClearWall(simulation, room, new(x, area.Y), north: true, new(x, area.Y - 1), shared: true);
            // The outside walls of the room are cleared, unless another room
            // occupies the tile just outside.
            ClearWall(simulation, room, new(x, area.Bottom), north: true, new(x, area.Bottom), shared: false);
        }
        for (int y = area.Y; y < area.Bottom; y++)
        {
            // The left and right sides follow the same rules as the top and bottom.
            ClearWall(simulation, room, new(area.X, y), north: false, new(area.X - 1, y), shared: true);
            ClearWall(simulation, room, new(area.Right, y), north: false, new(area.Right, y), shared: false);
        }
        for (int y = area.Y; y < area.Bottom; y++)
            for (int x = area.X; x < area.Right; x++)
            {
                ref MapTile tile = ref map[x, y];
                // This is read before the room entity is removed below.
                OriginalTile original = room.OriginalTileAt(new TilePosition(x, y));
                tile.Floor = original.Floor;
                // Only the six flags Build recorded are replaced; every other flag keeps its
                // current value.
                tile.Flags = (tile.Flags & ~(TileFlags.Passable | TileFlags.Buildable
                    | TileFlags.BuildableNorth | TileFlags.BuildableEast | TileFlags.BuildableSouth
                    | TileFlags.BuildableWest)) | original.Flags;
                tile.ObjectId = 0;
                tile.RoomId = 0;
                tile.Set(TileFlags.Room, false);
            }
        // The room entity goes last, once no tile names it any more.
        simulation.RemoveEntity(room.Id);
        map.UpdatePathfinding();
        map.UpdateShadows();
    }

    // RoomBuilder.OutsideTile: the tile on the outer side of DOOR, or null
    // if DOOR is not along the wall of AREA at all.
    internal static TilePosition? OutsideTile(TileRect area, DoorPlacement door)
    {
        TilePosition at = door.Tile;
        // A north piece on the top row opens onto the tile above it. A north piece on the row just
        // past the bottom is the room's south wall, so that tile itself is outside. With Y 5 and
        // Bottom 9, (7,5) gives (7,4) and (7,9) gives (7,9).
        if (door.Edge == EdgeOrientation.North && at.X >= area.X && at.X < area.Right)
        {
            if (at.Y == area.Y)
                return at with { Y = at.Y - 1 };
            if (at.Y == area.Bottom)
                return at;
        }
        // West pieces work the same way, using the left column and the column just past the right
        // side.
        if (door.Edge == EdgeOrientation.West && at.Y >= area.Y && at.Y < area.Bottom)
        {
            if (at.X == area.X)
                return at with { X = at.X - 1 };
            if (at.X == area.Right)
                return at;
        }
        return null;
    }

    /// <summary>
    /// An edge off the map counts as having no wall.
    /// </summary>
    private static ushort WallAt(LevelMap map, DoorPlacement edge) => !map.Contains(edge.Tile.X, edge.Tile.Y)
        ? (ushort)0
        : edge.Edge == EdgeOrientation.North ? map[edge.Tile.X, edge.Tile.Y].NorthWall : map[edge.Tile.X, edge.Tile.Y].WestWall;

    // RoomBuilder.SetSwingWalls: the wall pieces of a swing door on its
    // second tile and on the tile beyond it, chosen by the door's edge and
    // whether it lies inside the area.
    private static void SetSwingWalls(
        LevelMap map, WallSet walls, TileRect area, RoomDoor door)
    {
        SwingWalls? swing = walls.Swing;
        // A wall set without swing pieces leaves the door's neighbours untouched.
        if (swing is null)
            return;
        bool north = door.Edge == EdgeOrientation.North;
        bool outside = !area.Contains(door.Tile);
        // The second tile takes the Left piece and the tile beyond it takes the Right piece.
        foreach ((TilePosition at, bool ahead) in new[] { (door.SlaveTile, true), (door.BeyondTile, false) })
        {
            // Either tile may be off the map near the map's edge.
            if (!map.Contains(at.X, at.Y))
                continue;
            ushort sprite = (north, outside, ahead) switch
            {
                (true, false, true) => swing.InsideNorthLeft,
                (true, false, false) => swing.InsideNorthRight,
                (true, true, true) => swing.OutsideNorthLeft,
                (true, true, false) => swing.OutsideNorthRight,
                (false, false, true) => swing.InsideWestLeft,
                (false, false, false) => swing.InsideWestRight,
                (false, true, true) => swing.OutsideWestLeft,
                _ => swing.OutsideWestRight,
            };
            if (north)
                map[at.X, at.Y].NorthWall = sprite;
            else
                map[at.X, at.Y].WestWall = sprite;
        }
    }

    // RoomBuilder.SetInsideWall: the inside wall of the area along the top or
    // left edge at TILE, a window piece where a window wall stood. An
    // external wall is left as it is.
    private static void SetInsideWall(
        Simulation simulation, WallSet walls, ref MapTile tile, bool north)
    {
        ushort existing = north ? tile.NorthWall : tile.WestWall;
        if (existing != 0 && simulation.Content.IsExternalWall(existing))
            return;
        // An old window wall becomes this room's window piece only if the room has windows;
        // otherwise it gets the plain inside wall.
        bool window = walls.HasWindows && simulation.Content.IsWindowWall(existing);
        if (north)
            tile.NorthWall = window ? walls.WindowNorth : walls.InsideNorth;
        else
            tile.WestWall = window ? walls.WindowWest : walls.InsideWest;
    }

    // RoomBuilder.SetOutsideWall: the outside wall of the room along a bound
    // edge at TILE, but only where no wall is there already.
    private static void SetOutsideWall(ref MapTile tile, bool north, ushort sprite)
    {
        // An existing wall, such as another room's inside wall on that edge, is kept.
        if (north && tile.NorthWall == 0)
            tile.NorthWall = sprite;
        else if (!north && tile.WestWall == 0)
            tile.WestWall = sprite;
    }

    // RoomBuilder.ClearWall: the wall along the tile edge at AT is cleared.
    // An external wall is left as it is. When another room lies at BEYOND, a
    // SHARED wall gets that room's outside or window piece, and any other
    // wall is left in place.
    private static void ClearWall(
        Simulation simulation, Room room, TilePosition at, bool north, TilePosition beyond, bool shared)
    {
        LevelMap map = simulation.Map;
        if (!map.Contains(at.X, at.Y))
            return;
        ref MapTile tile = ref map[at.X, at.Y];
        ushort sprite = north ? tile.NorthWall : tile.WestWall;
        if (sprite != 0 && simulation.Content.IsExternalWall(sprite))
            return;
        // A tile beyond the map counts as having no room.
        int across = map.Contains(beyond.X, beyond.Y) ? map[beyond.X, beyond.Y].RoomId : 0;
        ushort target = 0;
        // If the tile belongs to this room itself, to an entity that is not a room, or to a room
        // with no definition, the wall is cleared.
        if (across != 0 && across != room.Id
            && simulation.FindEntity(across) is Room other
            && simulation.Content.FindRoom(other.RoomType) is RoomDefinition otherDefinition)
        {
            // Across an outside wall lies the other room's own tile, so this edge is that room's
            // inside wall and stays.
            if (!shared)
                return;
            // Across a shared wall, the other room gets its outside piece, or its window piece
            // where a window stood.
            bool window = otherDefinition.Walls.HasWindows && simulation.Content.IsWindowWall(sprite);
            target = north
                ? window ? otherDefinition.Walls.WindowNorth : otherDefinition.Walls.OutsideNorth
                : window ? otherDefinition.Walls.WindowWest : otherDefinition.Walls.OutsideWest;
        }
        if (north)
            tile.NorthWall = target;
        else
            tile.WestWall = target;
    }
}
