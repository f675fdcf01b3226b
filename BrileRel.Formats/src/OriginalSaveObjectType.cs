using System.Buffers.Binary;

namespace BrileRel.Formats;

/// <summary>One 14-byte object-table record.</summary>
public sealed record OriginalSaveObjectType(int Type, ReadOnlyMemory<byte> Raw)
{
    /// <summary>Object cost (int32 at 0).</summary>
    public int Cost => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span);

    /// <summary>Start-up wear (uint16 at 8).</summary>
    public int StartStrength => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(8));

    /// <summary>Objects already bought before the save (uint16 at 10).</summary>
    public int Bought => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(10));

    /// <summary>Availability flag (byte 12).</summary>
    public bool Available => Raw.Span[12] != 0;

    /// <summary>Stored improvement count: byte 13, halved.</summary>
    public int Improvements => Raw.Span[13] / 2;
}
