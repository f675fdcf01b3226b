namespace BrileRel.Formats;

/// <summary>
/// Raw palette-transformation table. Each 256-byte row maps an original
/// palette index to a replacement index; a trailing partial row is dropped.
/// </summary>
public sealed class PaletteRemaps
{
    public const int TableSize = 256;
    private readonly byte[] _data;

    private PaletteRemaps(byte[] data) => _data = data;

    public int Count => _data.Length / TableSize;
    public ReadOnlySpan<byte> this[int index]
    {
        get
        {
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Count);
            // The span points into the table's own array and is not a copy.
            return _data.AsSpan(index * TableSize, TableSize);
        }
    }

    public static PaletteRemaps Parse(ReadOnlySpan<byte> data)
        => new(data[..(data.Length / TableSize * TableSize)].ToArray());
}
