/*
 * Models one leaf of an entrance door on a north or west tile edge. A right leaf also covers the
 * neighbouring tile along the edge and keeps a partner id. Place sets door, build and idle flags
 * on the map. OnOccupantChange keeps a running occupant count that decides IsOpen, and a right
 * leaf forwards each change to its partner. State is written and read back in the same field
 * order.
 */
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Entities;

public sealed class EntranceDoor : Entity
{
    public const byte LeftObjectType = 58;
    public const byte RightObjectType = 59;

    public EntranceDoor(int id, TilePosition tile, EdgeOrientation orientation, bool isRight)
        : base(id)
    {
        Tile = tile;
        Orientation = orientation;
        IsRight = isRight;
    }

    public override EntityKind Kind => EntityKind.EntranceDoor;

    public TilePosition Tile { get; }
    public EdgeOrientation Orientation { get; }
    public bool IsRight { get; }
    public int PartnerId { get; internal set; }
    public int OccupantCount { get; private set; }
    /// <summary>
    /// The door stays open while at least one occupant is counted, so calls with +1 and -1 deltas
    /// must balance.
    /// </summary>
    public bool IsOpen => OccupantCount > 0;

    public IEnumerable<TilePosition> ObservedTiles
    {
        get
        {
            // For a north-edge door at (5,5), the tile above, (5,4), is observed. A right leaf
            // also yields (6,5) and (6,4). A west-edge door uses the tile to the left, and a right
            // leaf adds the tile below and the one below-left.
            if (Orientation == EdgeOrientation.North)
            {
                yield return Tile with { Y = Tile.Y - 1 };
                if (IsRight)
                {
                    yield return Tile with { X = Tile.X + 1 };
                    yield return new TilePosition(Tile.X + 1, Tile.Y - 1);
                }
            }
            else
            {
                yield return Tile with { X = Tile.X - 1 };
                if (IsRight)
                {
                    yield return Tile with { Y = Tile.Y + 1 };
                    yield return new TilePosition(Tile.X - 1, Tile.Y + 1);
                }
            }
        }
    }

    /// <summary>
    /// The door tile and, for a right leaf, the next tile along the edge are kept unbuildable and
    /// marked as no-idle spots.
    /// </summary>
    public IEnumerable<TilePosition> KeepClearTiles
    {
        get
        {
            yield return Tile;
            if (IsRight)
            {
                yield return Orientation == EdgeOrientation.North ? Tile with { X = Tile.X + 1 } : Tile with { Y = Tile.Y + 1 };
            }
        }
    }

    public override void Update(Simulation simulation)
    {
    }

    internal void Place(LevelMap map)
    {
        // The door's own tile is indexed without a bounds check, so it must lie inside the map.
        ref var tile = ref map[Tile.X, Tile.Y];
        tile.Set(Orientation == EdgeOrientation.North ? TileFlags.DoorNorth : TileFlags.DoorWest, true);
        tile.Set(TileFlags.Buildable, false);
        tile.Set(TileFlags.DoNotIdle, true);
        foreach (var clearTile in KeepClearTiles)
        {
            // Extra clear tiles can fall off the map edge, so they are skipped rather than
            // indexed.
            if (!map.Contains(clearTile.X, clearTile.Y))
            {
                continue;
            }

            map[clearTile.X, clearTile.Y].Set(TileFlags.Buildable, false);
            map[clearTile.X, clearTile.Y].Set(TileFlags.DoNotIdle, true);
        }
    }

    internal void OnOccupantChange(Simulation simulation, int delta)
    {
        OccupantCount += delta;
        // Only a right leaf forwards the delta. If its partner id is unset or does not resolve to
        // an EntranceDoor, only this count changes.
        if (IsRight && simulation.FindEntity(PartnerId) is EntranceDoor partner)
        {
            partner.OnOccupantChange(simulation, delta);
        }
    }

    /// <summary>
    /// Constructor arguments are read first, then the initializers, which matches the WriteState
    /// order: tile, orientation, IsRight, partner, count.
    /// </summary>
    internal static EntranceDoor ReadState(int id, SimReader reader) => new(
        id,
        reader.ReadTile(),
        (EdgeOrientation)reader.ReadByte(),
        reader.ReadBool())
    {
        PartnerId = reader.ReadInt32(),
        OccupantCount = reader.ReadInt32()
    };

    protected override void WriteState(SimWriter writer)
    {
        writer.WriteTile(Tile);
        writer.WriteByte((byte)Orientation);
        writer.WriteBool(IsRight);
        writer.WriteInt32(PartnerId);
        writer.WriteInt32(OccupantCount);
    }
}
