using System.Diagnostics.CodeAnalysis;

namespace BrileRel.Formats;

/// <summary>
/// An original-resource 256-colour palette of 3-byte RGB or 4-byte RGBA entries.
/// </summary>
public sealed class Palette
{
    public const int Size = 256;
    /// <summary>The final entry, made transparent by default.</summary>
    public const byte TransparentIndex = 0xFF;

    private readonly PaletteColor[] _colors;

    private Palette(PaletteColor[] colors) => _colors = colors;

    public PaletteColor this[int index] => _colors[index];
    public ReadOnlySpan<PaletteColor> Colors => _colors;

    /// <summary>
    /// <paramref name="eightBit"/> takes components as 8-bit values, retaining
    /// entries above 63; the default expands 6-bit VGA components.
    /// </summary>
    public static Palette Parse(ReadOnlySpan<byte> data, bool eightBit = false, bool transparentLastEntry = true)
    {
        if (data.Length is not (768 or 1024))
            throw new InvalidDataException($"Palette data must be {768} or {1024} bytes, not {data.Length}.");
        // 768 / 256 = 3 bytes per entry (RGB); 1024 / 256 = 4 bytes (RGBA).
        int stride = data.Length / Size;
        PaletteColor[] colors = new PaletteColor[Size];
        for (int i = 0; i < Size; i++)
        {
            ReadOnlySpan<byte> c = data.Slice(i * stride, stride);
            PaletteColor color = new(eightBit ? c[0] : Expand6Bit(c[0]),
                eightBit ? c[1] : Expand6Bit(c[1]),
                eightBit ? c[2] : Expand6Bit(c[2]),
                stride == 4 ? c[3] : (byte)0xFF);
            // The magenta check runs after expansion, so 6-bit 63,0,63 also matches; an RGBA entry
            // must also have alpha FF.
            colors[i] = IsMagenta(color) ? PaletteColor.Transparent : color;
        }
        // This runs after the magenta pass, so entry 255 ends transparent whatever it held.
        if (transparentLastEntry) colors[TransparentIndex] = PaletteColor.Transparent;
        return new(colors);
    }

    internal static byte Expand6Bit(byte component)
        => (byte)(((component & 0x3F) * 255 + 31) / 63);

    private static bool IsMagenta(PaletteColor color)
        => color.R == 0xFF && color.G == 0 && color.B == 0xFF && color.A == 0xFF;
}

/// <summary>A colour; colour-key pixels are <see cref="Transparent"/>.</summary>
public readonly record struct PaletteColor(byte R, byte G, byte B, byte A)
{
    // The magenta FF 00 FF mask colour maps here as well.
    public static readonly PaletteColor Transparent = new(0, 0, 0, 0);
    /// <summary>
    /// Any colour with zero alpha counts, not only Transparent.
    /// </summary>
    public bool IsTransparent => A == 0;
}
