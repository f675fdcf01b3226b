using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using BrileRel.Sim.Maps;

namespace BrileRel.Sim.Serialization;

/// <summary>Primitive reads from a simulation stream, little-endian. Symmetric with
/// <see cref="SimWriter"/>. EOF and malformed data both surface as
/// <see cref="InvalidDataException"/> — a corrupt file must never read past its
/// record.</summary>
public sealed class SimReader(Stream stream)
{
    /// <summary>
    /// Scratch space for the widest primitive, eight bytes. The span Fill returns points into it
    /// and is overwritten by the next read.
    /// </summary>
    readonly byte[] _buffer = new byte[8];

    /// <summary>The format version of the chunk being read. Set by the caller
    /// after it validates the chunk header.</summary>
    public int Version { get; set; }

    public byte ReadByte()
    {
        int value = stream.ReadByte();
        // Stream.ReadByte returns -1 at end of stream; any other result fits in a byte.
        return value < 0
            ? throw new InvalidDataException("Unexpected end of simulation data.")
            : (byte)value;
    }

    public bool ReadBool()
    {
        byte value = ReadByte();
        // Only 0 and 1 are accepted, matching what SimWriter writes, so a stray byte reads as
        // corruption rather than as true.
        return value switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidDataException($"Invalid boolean value {value} in simulation data."),
        };
    }

    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Fill(2));
    public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Fill(4));
    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Fill(4));
    public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Fill(8));
    public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Fill(8));

    public decimal ReadDecimal()
    {
        var bits = new[] { ReadInt32(), ReadInt32(), ReadInt32(), ReadInt32() };
        try
        {
            // The decimal constructor throws ArgumentException when the flags word has stray bits
            // or a scale above 28.
            return new decimal(bits);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("A decimal is malformed.", exception);
        }
    }

    public TilePosition ReadTile() => new(ReadInt32(), ReadInt32());

    public string ReadString(int maxBytes = 256)
    {
        // maxBytes limits the encoded byte count, not the number of characters.
        byte[] bytes = ReadBytes(ReadCount(maxBytes));
        try
        {
            // throwOnInvalidBytes is true, so a bad sequence throws instead of decoding to U+FFFD.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("Invalid UTF-8 string in simulation data.", exception);
        }
    }

    public byte[] ReadBytes(int count)
    {
        var bytes = new byte[count];
        try
        {
            stream.ReadExactly(bytes);
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("Unexpected end of simulation data.", exception);
        }
        return bytes;
    }

    /// <summary>Reads a non-negative count and rejects one beyond <paramref name="max"/>. Every
    /// length field in a save file goes through here, so a corrupt record fails with
    /// a clear error rather than an out-of-memory.</summary>
    public int ReadCount(int max)
    {
        int count = ReadInt32();
        // For example, with max 256 both -1 and 257 are rejected.
        return count < 0 || count > max
            ? throw new InvalidDataException($"Count {count} in simulation data is outside 0..{max}.")
            : count;
    }

    ReadOnlySpan<byte> Fill(int count)
    {
        try
        {
            stream.ReadExactly(_buffer, 0, count);
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("Unexpected end of simulation data.", exception);
        }
        return _buffer.AsSpan(0, count);
    }
}
