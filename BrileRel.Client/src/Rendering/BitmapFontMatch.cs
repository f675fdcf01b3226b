using System.Text;
using Microsoft.Xna.Framework;
using BrileRel.Formats;

namespace BrileRel.Client.Rendering;

/// <summary>
/// The shape of a bitmap font read from its letters, so a system face can be sized and lined up
/// to stand in for it: where its baseline is, the ink colour it is printed in, how tall its
/// capitals and small letters are and how wide its small letters run on average. Pixels.
/// </summary>
/// <param name="Baseline">Rows from a glyph's top down to the line under the capital H's ink.</param>
/// <param name="Color">The colour most of the letters' ink has.</param>
/// <param name="CapitalHeight">The inked rows of H; 0 when the font has none.</param>
/// <param name="SmallHeight">The inked rows of x; 0 when the font has none.</param>
/// <param name="AverageSmallWidth">The average width of the small letters a to z the font has.</param>
internal readonly record struct BitmapFontMatch(
    int Baseline,
    Color Color,
    int CapitalHeight,
    int SmallHeight,
    double AverageSmallWidth)
{
    /// <summary>
    /// Measures the font drawn by <paramref name="sheet"/> in <paramref name="palette"/>; null when
    /// none of its Latin letters has any ink to measure.
    /// </summary>
    public static BitmapFontMatch? Find(SpriteSheet sheet, Palette palette)
    {
        var font = new BitmapFont(sheet, 0, 0);
        var inks = new Dictionary<PaletteColor, int>();
        foreach (char letter in "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz")
        {
            if (!font.TryGetGlyph(new Rune(letter), out int sprite))
                continue;
            foreach (byte index in sheet[sprite].Pixels)
            {
                if (!palette[index].IsTransparent)
                    inks[palette[index]] = inks.GetValueOrDefault(palette[index]) + 1;
            }
        }
        if (inks.Count == 0)
            return null;

        // The colour that covers the most pixels is the ink; shadows and edges are fewer.
        PaletteColor ink = inks.MaxBy(pair => pair.Value).Key;
        (int capitalTop, int capitalBottom) = InkRows(font, palette, 'H');
        (int smallTop, int smallBottom) = InkRows(font, palette, 'x');
        int[] smallWidths = [.. Enumerable.Range('a', 26)
            .Select(letter => font.TryGetGlyph(new Rune(letter), out int sprite) ? sheet[sprite].Width : -1)
            .Where(width => width >= 0)];
        return new BitmapFontMatch(
            capitalBottom,
            new Color(ink.R, ink.G, ink.B),
            capitalBottom - capitalTop,
            smallBottom - smallTop,
            smallWidths.Length == 0 ? 0 : smallWidths.Average());
    }

    /// <summary>
    /// The first inked row of the letter's glyph and the row after its last; (0, 0) when the font
    /// does not draw the letter.
    /// </summary>
    private static (int Top, int Bottom) InkRows(BitmapFont font, Palette palette, char letter)
    {
        if (!font.TryGetGlyph(new Rune(letter), out int sprite))
            return (0, 0);
        IndexedImage glyph = font.Sheet[sprite];
        int top = -1, bottom = 0;
        for (int y = 0; y < glyph.Height; y++)
        {
            for (int x = 0; x < glyph.Width; x++)
            {
                if (palette[glyph[x, y]].IsTransparent)
                    continue;
                if (top < 0)
                    top = y;
                bottom = y + 1;
                break;
            }
        }
        return top < 0 ? (0, 0) : (top, bottom);
    }
}
