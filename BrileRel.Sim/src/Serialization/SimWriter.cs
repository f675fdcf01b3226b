/*
 * Writes primitives to the underlying stream in little-endian byte order, staging each fixed-size
 * number in one shared 8-byte buffer before copying it out. Composite values are built from those
 * primitives: a decimal as four 32-bit words, a tile as X then Y, and a string as a 32-bit byte
 * count followed by its UTF-8 bytes.
 */
using System.Buffers.Binary;
using System.Text;
using BrileRel.Sim.Maps;

namespace BrileRel.Sim.Serialization;

/// <summary>Little-endian primitive writes for a simulation stream. No framing, no
/// length tables — the reader is written to match, so the two sides change
/// together or not at all.</summary>
public sealed class SimWriter(Stream stream)
{
    /// <summary>
    /// Eight bytes holds the widest fixed-size value, a 64-bit integer; each write uses only the
    /// leading bytes it needs.
    /// </summary>
    readonly byte[] _buffer = new byte[8];

    public void WriteByte(byte value) => stream.WriteByte(value);
    /// <summary>
    /// Always 0 or 1, since the reader rejects any other byte.
    /// </summary>
    public void WriteBool(bool value) => stream.WriteByte(value ? (byte)1 : (byte)0);

    public void WriteUInt16(ushort value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(_buffer, value);
        stream.Write(_buffer, 0, 2);
    }

    public void WriteInt32(int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(_buffer, value);
        stream.Write(_buffer, 0, 4);
    }

    public void WriteUInt32(uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(_buffer, value);
        stream.Write(_buffer, 0, 4);
    }

    public void WriteInt64(long value)
    {
        BinaryPrimitives.WriteInt64LittleEndian(_buffer, value);
        stream.Write(_buffer, 0, 8);
    }

    public void WriteUInt64(ulong value)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(_buffer, value);
        stream.Write(_buffer, 0, 8);
    }

    public void WriteDecimal(decimal value)
    {
        foreach (int word in decimal.GetBits(value))
            WriteInt32(word);
    }

    public void WriteTile(TilePosition tile)
    {
        WriteInt32(tile.X);
        WriteInt32(tile.Y);
    }

    public void WriteBytes(ReadOnlySpan<byte> bytes) => stream.Write(bytes);

    public void WriteString(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        // The count is in bytes, not characters: "é" is one char but two UTF-8 bytes, so 2 is
        // written here.
        WriteInt32(bytes.Length);
        WriteBytes(bytes);
    }
}
