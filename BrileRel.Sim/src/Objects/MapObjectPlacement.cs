/*
 * Holds one starting object of a level map and serialises it as a tile followed by a type byte and
 * a direction byte.
 */
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Objects;

/// <summary>One of the objects a level map arrives with.</summary>
public readonly record struct MapObjectPlacement(TilePosition Tile, byte ObjectType, byte Direction)
{
    public void Write(SimWriter writer)
    {
        writer.WriteTile(Tile);
        writer.WriteByte(ObjectType);
        writer.WriteByte(Direction);
    }

    /// <summary>
    /// Reads the fields in the order Write emits them.
    /// </summary>
    public static MapObjectPlacement Read(SimReader reader) =>
        new(reader.ReadTile(), reader.ReadByte(), reader.ReadByte());
}
