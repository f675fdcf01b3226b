/*
 * Mutable tile data. Because it is a struct, changes stick only when made through a reference such
 * as LevelMap's indexer, not on a copy.
 */
namespace BrileRel.Sim.Maps;

public struct MapTile
{
    public ushort Floor { get; set; }
    public ushort NorthWall { get; set; }
    public ushort WestWall { get; set; }
    public TileFlags Flags { get; set; }
    public ushort Parcel { get; set; }
    public int RoomId { get; set; }
    public int ObjectId { get; set; }

    public readonly bool Has(TileFlags flags) =>
        (Flags & flags) == flags;

    public void Set(TileFlags flags, bool value)
    {
        Flags = value ? Flags | flags : Flags & ~flags;
    }
}
