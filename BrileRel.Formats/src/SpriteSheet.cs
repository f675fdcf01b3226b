using System.Buffers.Binary;

namespace BrileRel.Formats;

/// <summary>
/// The game packs its sprites in pairs of files: a table of six bytes per sprite — a <c>uint32</c> offset into
/// the data, then width and height in pixels — and a matching data file holding the encoded pixels.  Sprites
/// with no width or height are empty.
/// </summary>
public sealed class SpriteSheet
{
    /// <summary>Data offset, width and height: a <c>uint32</c> then one byte each.</summary>
    public const int TableEntrySize = 6;

    private readonly IndexedImage[] _sprites;

    private SpriteSheet(IndexedImage[] sprites) => _sprites = sprites;

    public int Count => _sprites.Length;
    public IndexedImage this[int index] => _sprites[index];

    public static SpriteSheet FromImages(IEnumerable<IndexedImage> sprites) => new([.. sprites]);

    public static SpriteSheet Parse(ReadOnlySpan<byte> table, ReadOnlySpan<byte> data, bool complex)
    {
        // Trailing bytes short of a whole entry are ignored: a 20-byte table gives 3 sprites.
        var sprites = new IndexedImage[table.Length / TableEntrySize];
        for (var index = 0; index < sprites.Length; index++)
        {
            var entry = table.Slice(index * TableEntrySize, TableEntrySize);
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(entry);
            int width = entry[4], height = entry[5];
            // Empty sprites never read the data file, so their offset may hold any value.
            if (width == 0 || height == 0)
            {
                sprites[index] = IndexedImage.Empty;
                continue;
            }
            // An offset at or past the end of the data hands the decoder an empty span instead of
            // throwing. Otherwise the span runs to the end of the data, not to the next sprite's
            // offset.
            var blob = offset >= (uint)data.Length ? [] : data[(int)offset..];
            sprites[index] = new IndexedImage(width, height, ChunkDecoder.Decode(blob, width, height, complex));
        }
        return new SpriteSheet(sprites);
    }
}
