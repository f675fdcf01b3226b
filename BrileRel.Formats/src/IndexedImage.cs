namespace BrileRel.Formats;

/// <summary>
/// A bitmap of palette indices, stored row by row. Index 255 is the transparent one.
/// </summary>
public sealed class IndexedImage
{
    /// <summary>The image with no pixels; sprites without width or height share it.</summary>
    public static readonly IndexedImage Empty = new(0, 0, []);

    public IndexedImage(int width, int height, byte[] pixels)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }
    public bool IsEmpty => Width == 0 || Height == 0;

    public byte this[int x, int y] => Pixels[y * Width + x];

    /// <summary>A copy with every index passed through <paramref name="table"/>.</summary>
    public IndexedImage Remap(byte[] table)
        => IsEmpty ? this : new(Width, Height, Array.ConvertAll(Pixels, index => table[index]));
}
