using BrileRel.Sim.Maps;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Entities;

/// <summary>A room door on the north or west border of a tile.</summary>
public sealed class RoomDoor : Entity
{
    /// <summary>The most ticks a swing-door frame is shown for.</summary>
    public const int CloseFrameTicks = 2;

    /// <summary>The tick a swing door started its swing, -1 while it has not swung.</summary>
    public long SwingStart { get; private set; } = -1;

    /// <summary>How many ticks each swing-door frame is shown for.</summary>
    public int SwingFrameTicks { get; private set; } = 1;
    public RoomDoor(int id, TilePosition tile, EdgeOrientation edge, int roomId, bool isSwing = false)
        : base(id)
    {
        Tile = tile;
        Edge = edge;
        RoomId = roomId;
        IsSwing = isSwing;
    }

    /// <summary>Gets a value indicating whether the door is a swing door.</summary>
    public bool IsSwing { get; }

    /// <summary>Gets the second tile a wider door blocks, one west of a northern door or one north of a western door.</summary>
    public TilePosition SlaveTile => Edge == EdgeOrientation.North ? Tile with { X = Tile.X - 1 } : Tile with { Y = Tile.Y - 1 };

    /// <summary>Gets the tile past the door from the entry tile, beyond its slave tile.</summary>
    public TilePosition BeyondTile => Edge == EdgeOrientation.North ? Tile with { X = Tile.X + 1 } : Tile with { Y = Tile.Y + 1 };

    /// <summary>Gets a value indicating whether the current swing passes into the room.</summary>
    public bool SwingIn { get; private set; }

    /// <summary>Gets the ticks between the start of the swing and anyone being able to cross.</summary>
    public int SwingCrossTicks { get; private set; }

    /// <summary>
    /// Overwrites any earlier swing. A SwingStart of 0 or more marks the door as having swung.
    /// </summary>
    internal void StartSwing(long tick, bool swingIn, int crossTicks, int frameTicks)
    {
        SwingStart = tick;
        SwingIn = swingIn;
        SwingCrossTicks = crossTicks;
        SwingFrameTicks = frameTicks;
    }

    /// <summary>Asks whether the door is still showing its animation at a tick.</summary>
    public bool IsSwingBusy(long tick, SwingDoorAnimations? animations)
    {
        // A plain door, a door that has never swung, or missing animation data never counts as
        // busy.
        if (!IsSwing || SwingStart < 0 || animations is null)
        {
            return false;
        }

        AnimationRef animation = SwingIn ? animations.MasterIn : animations.MasterOut;
        // The door stays busy for the cross ticks plus twice the length of the master animation
        // for the swing's direction. For example, a start of 100, 4 cross ticks and a length of 6
        // keep it busy for ticks below 116.
        return tick < SwingStart + SwingCrossTicks + animation.Length * 2;
    }

    /// <inheritdoc />
    public override EntityKind Kind => EntityKind.RoomDoor;

    /// <summary>Gets the tile the door blocks first.</summary>
    public TilePosition Tile { get; }

    /// <summary>Gets the north or west border the door sits on.</summary>
    public EdgeOrientation Edge { get; }

    /// <summary>Gets the room the door leads into.</summary>
    public int RoomId { get; }

    /// <inheritdoc />
    public override void Update(Simulation simulation)
    {
    }

    /// <summary>Gets the tile of the open door space beyond the border.</summary>
    public TilePosition OtherSide => Edge == EdgeOrientation.North ? Tile with { Y = Tile.Y - 1 } : Tile with { X = Tile.X - 1 };

    /// <summary>Picks the tile of the door that is inside the area.</summary>
    public TilePosition InsideTile(TileRect area) => area.Contains(Tile) ? Tile : OtherSide;

    /// <summary>
    /// The entry tile must be on the map, since it is indexed without a check. The other side may
    /// be off it.
    /// </summary>
    internal void Place(LevelMap map)
    {
        ref MapTile tile = ref map[Tile.X, Tile.Y];
        if (Edge == EdgeOrientation.North)
        {
            tile.NorthWall = 0;
            tile.Set(TileFlags.TallNorth | TileFlags.DoorNorth, true);
        }
        else
        {
            tile.WestWall = 0;
            tile.Set(TileFlags.TallWest | TileFlags.DoorWest, true);
        }

        tile.Set(TileFlags.Buildable, false);
        tile.Set(TileFlags.DoNotIdle, true);

        // OtherSide lies one tile north or west, so a door on row or column 0 has no other side on
        // the map.
        if (map.Contains(OtherSide.X, OtherSide.Y))
        {
            map[OtherSide.X, OtherSide.Y].Set(TileFlags.Buildable, false);
            map[OtherSide.X, OtherSide.Y].Set(TileFlags.DoNotIdle, true);
        }

        if (IsSwing)
        {
            // The leaf of a swing door sweeps a three-tile-wide space on both sides of the border,
            // so nothing may be placed on any of those tiles.
            foreach (TilePosition walkable in SwingWalkableTiles())
            {
                if (map.Contains(walkable.X, walkable.Y))
                {
                    map[walkable.X, walkable.Y].Set(TileFlags.Buildable, false);
                    map[walkable.X, walkable.Y].Set(TileFlags.DoNotIdle, true);
                }
            }
        }
    }

    /// <summary>
    /// Yields six tiles: the entry tile's row or column and the one across the border, each
    /// spanning one tile to either side. A north door at (5,5) gives (4,4), (4,5), (5,4), (5,5),
    /// (6,4) and (6,5).
    /// </summary>
    private IEnumerable<TilePosition> SwingWalkableTiles()
    {
        int x = Tile.X;
        int y = Tile.Y;
        for (int i = -1; i <= 1; i++)
        {
            yield return Edge == EdgeOrientation.North ? new TilePosition(x + i, y - 1) : new TilePosition(x - 1, y + i);
            yield return Edge == EdgeOrientation.North ? new TilePosition(x + i, y) : new TilePosition(x, y + i);
        }
    }

    /// <summary>
    /// Clears the door flags and DoNotIdle on both door tiles, but restores Buildable only outside
    /// the area. Tiles inside the area stay unbuildable.
    /// </summary>
    internal void Unplace(LevelMap map, bool outsideWasBuildable, TileRect area)
    {
        ref MapTile first = ref map[Tile.X, Tile.Y];
        first.Set(Edge == EdgeOrientation.North
            ? TileFlags.TallNorth | TileFlags.DoorNorth
            : TileFlags.TallWest | TileFlags.DoorWest, false);
        first.Set(TileFlags.DoNotIdle, false);
        if (map.Contains(OtherSide.X, OtherSide.Y))
        {
            map[OtherSide.X, OtherSide.Y].Set(TileFlags.DoNotIdle, false);
        }

        // Whichever of the two door tiles lies outside the area gets the caller's saved Buildable
        // value.
        TilePosition outside = area.Contains(Tile) ? OtherSide : Tile;
        if (map.Contains(outside.X, outside.Y))
        {
            map[outside.X, outside.Y].Set(TileFlags.Buildable, outsideWasBuildable);
        }

        if (IsSwing)
        {
            foreach (TilePosition walkable in SwingWalkableTiles())
            {
                if (map.Contains(walkable.X, walkable.Y))
                {
                    map[walkable.X, walkable.Y].Set(TileFlags.DoNotIdle, false);
                    // Swept tiles inside the area keep Buildable cleared.
                    if (!area.Contains(walkable))
                    {
                        map[walkable.X, walkable.Y].Set(TileFlags.Buildable, outsideWasBuildable);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads fields in the same order WriteState writes them, and version 0 counts as the newest
    /// format. Saves before version 62 hold no swing flag, so no byte is read and the door loads as
    /// a plain door.
    /// </summary>
    internal static RoomDoor ReadState(int id, SimReader reader)
    {
        RoomDoor door = new(
            id,
            reader.ReadTile(),
            (EdgeOrientation)reader.ReadByte(),
            reader.ReadInt32(),
            (reader.Version >= 62 || reader.Version == 0) && reader.ReadBool());
        if (door.IsSwing)
        {
            door.SwingStart = reader.ReadInt64();
            door.SwingIn = reader.ReadBool();
            door.SwingCrossTicks = reader.ReadInt32();
            // Frame ticks are stored from version 121 on and clamped to the range 1 to
            // CloseFrameTicks, so a stored 5 loads as 2. Older swing doors get 1.
            door.SwingFrameTicks = reader.Version >= 121 || reader.Version == 0 ? Math.Clamp(reader.ReadInt32(), 1, CloseFrameTicks) : 1;
        }

        return door;
    }

    /// <inheritdoc />
    protected override void WriteState(SimWriter writer)
    {
        // The field order must match ReadState. The swing flag is always written, and the four
        // swing fields only for a swing door.
        writer.WriteTile(Tile);
        writer.WriteByte((byte)Edge);
        writer.WriteInt32(RoomId);
        writer.WriteBool(IsSwing);
        if (IsSwing)
        {
            writer.WriteInt64(SwingStart);
            writer.WriteBool(SwingIn);
            writer.WriteInt32(SwingCrossTicks);
            writer.WriteInt32(SwingFrameTicks);
        }
    }
}
