using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Rooms;

namespace BrileRel.Client.Maps;

/// The architect placing a room: where its floor will be, and the shell of walls around it.
/// Looks only: this just draws the answer it is given.
internal sealed partial class RoomBlueprint
{
    /// <summary>One floor tile: which sprite, and whether it is the ghost (greenish translucent).</summary>
    public readonly record struct FloorMark(ushort Sprite, bool Translucent);

    /// <summary>One shell piece: the wall animation id, which side it sits on, and whether it is invalid.</summary>
    public readonly record struct WallPiece(int Animation, bool West, bool Invalid, int OffsetX, int OffsetY);

    /// The floor sprite band and its centre band. Sprite numbers.
    public const ushort FloorGood = 24;
    public const ushort FloorGoodCenter = 37;
    public const ushort FloorBad = 67;
    public const int WallAnimation = 120;
    public const int TopCornerAnimation = 124;
    public const int DoorAnimation = 126;
    public const int WindowAnimation = 130;

    private readonly TileRect _area;
    private readonly Dictionary<TilePosition, FloorMark> _floor = new();
    private readonly Dictionary<TilePosition, WallPiece> _walls = new();

    private RoomBlueprint(TileRect area) => _area = area;

    public TileRect Area => _area;
    public FloorMark? FloorAt(TilePosition tile) => _floor.TryGetValue(tile, out FloorMark mark) ? mark : null;
    public WallPiece? WallAt(TilePosition tile) => _walls.TryGetValue(tile, out WallPiece wall) ? wall : null;

    /// Frame the area: floor on every tile, the corner at the top, and the walls along both
    /// axes. A wall is invalid when the tile beside it is not good, unless the room is placed.
    public static RoomBlueprint Create(TileRect area, Func<TilePosition, bool> isGood, bool placed = false)
    {
        // Once placed, no tile counts as bad, so no wall is marked invalid.
        bool Bad(int x, int y) => !placed && !isGood(new TilePosition(x, y));

        var bp = new RoomBlueprint(area);
        for (int y = area.Y; y < area.Bottom; y++)
            for (int x = area.X; x < area.Right; x++)
                bp._floor[new TilePosition(x, y)] = placed
                    ? new FloorMark(FloorGood, false)
                    : new FloorMark(isGood(new TilePosition(x, y)) ? FloorGood : FloorBad, true);

        // The blueprint's middle tiles wear the centre band, picked by where in the footprint they sit.
        if (!placed && area.Width >= 2 && area.Height >= 2)
        {
            // Top-left of the 2x2 centre block, always inside the area. Width 5 at X = 10 gives cx
            // = 10 + 3/2 = 11, so columns 11 and 12.
            int cx = area.X + (area.Width - 2) / 2, cy = area.Y + (area.Height - 2) / 2;
            // Only tiles still showing FloorGood take a centre sprite, so bad tiles keep FloorBad.
            bp.MarkCenter(new TilePosition(cx, cy), FloorGoodCenter + 2);
            bp.MarkCenter(new TilePosition(cx + 1, cy), FloorGoodCenter + 1);
            bp.MarkCenter(new TilePosition(cx, cy + 1), FloorGoodCenter);
            bp.MarkCenter(new TilePosition(cx + 1, cy + 1), FloorGoodCenter + 3);
        }

        // The corner first, then the two long walls, corner-excluded.
        bp._walls[new TilePosition(area.X, area.Y)] = new WallPiece(TopCornerAnimation, false, Bad(area.X, area.Y), 0, 0);
        // The bottom and right walls sit one tile outside the area but judge validity by the floor
        // tile just inside it, and are drawn shifted by -1.
        for (int x = area.X; x < area.Right; x++)
        {
            // Skipping the first column keeps the corner piece from being overwritten.
            if (x != area.X) bp._walls[new TilePosition(x, area.Y)] = new WallPiece(WallAnimation, false, Bad(x, area.Y), 0, 0);
            bp._walls[new TilePosition(x, area.Bottom)] = new WallPiece(WallAnimation, false, Bad(x, area.Bottom - 1), 0, -1);
        }
        for (int y = area.Y; y < area.Bottom; y++)
        {
            if (y != area.Y) bp._walls[new TilePosition(area.X, y)] = new WallPiece(WallAnimation, true, Bad(area.X, y), 2, 0);
            bp._walls[new TilePosition(area.Right, y)] = new WallPiece(WallAnimation, true, Bad(area.Right - 1, y), 2, -1);
        }
        return bp;
    }

    /// <summary>Turn the wall piece under a door placement into a door. With swing, a second
    /// door is set beside that one, one tile back along the wall.</summary>
    public void SetDoor(DoorPlacement door, bool valid, bool swing = false)
    {
        if (swing)
        {
            // The partner tile is one back in Y for any edge but North, and one back in X for
            // North.
            DoorPlacement beside = door.Edge != EdgeOrientation.North
                ? door with { Tile = new TilePosition(door.Tile.X, door.Tile.Y - 1) }
                : door with { Tile = new TilePosition(door.Tile.X - 1, door.Tile.Y) };
            // Its result is not used, so the partner never gets a porch.
            SetWall(beside, DoorAnimation, valid);
        }
        // A door's porch is laid whether or not the door is valid.
        if (SetWall(door, DoorAnimation, valid) && InsideOf(door) is var (inside, side))
            // The floor behind a door is the porch.
            _floor[inside] = new FloorMark(side switch
            {
                Side.North => 26,
                Side.East => 27,
                Side.South => 30,
                _ => 31,
            }, false);
    }

    /// A window on the given tile. The floor in front of a valid one is its porch.
    public void SetWindow(DoorPlacement window, bool valid)
    {
        // A window's porch, unlike a door's, needs the window to be valid.
        if (SetWall(window, WindowAnimation, valid) && valid && InsideOf(window) is var (at, side))
            _floor[at] = new FloorMark(side switch
            {
                Side.North => 33,
                Side.East => 34,
                Side.South => 35,
                _ => 36,
            }, false);
    }

    void MarkCenter(TilePosition tile, int sprite)
    {
        if (_floor.TryGetValue(tile, out FloorMark mark) && mark.Sprite == FloorGood)
            _floor[tile] = mark with { Sprite = (ushort)sprite };
    }

    private enum Side { North, East, South, West }

    /// The floor tile behind a wall piece, and which of the room's sides that wall is: the far
    /// walls sit one tile outside the area, so their floor is one tile back.
    private (TilePosition Inside, Side Side) InsideOf(DoorPlacement edge) => edge.Edge == EdgeOrientation.West
        ? edge.Tile.X == _area.Right ? (new TilePosition(edge.Tile.X - 1, edge.Tile.Y), Side.East) : (edge.Tile, Side.West)
        : edge.Tile.Y == _area.Bottom ? (new TilePosition(edge.Tile.X, edge.Tile.Y - 1), Side.South) : (edge.Tile, Side.North);

    /// A wall piece's animation id and validity, when the piece sits on the placement's side.
    private bool SetWall(DoorPlacement edge, int animation, bool valid)
    {
        // Refused when there is no piece on the tile, when the piece is the top corner, or when
        // the piece's side differs. West pieces take only West edges, and the rest take any other
        // edge.
        if (!_walls.TryGetValue(edge.Tile, out WallPiece wall)
            || wall.Animation == TopCornerAnimation
            || wall.West != (edge.Edge == EdgeOrientation.West)) return false;
        // The given validity replaces the one Create worked out from the floor.
        _walls[edge.Tile] = wall with { Animation = animation, Invalid = !valid };
        return true;
    }
}
