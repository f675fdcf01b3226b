using System.Text;

namespace BrileRel.Formats;

/// <summary>
/// A font drawn from a sprite sheet: sprite 0 is the space, and each later sprite the next code page 437
/// character. Glyphs added with <see cref="WithGlyphs"/> go after the sheet's own sprites.
/// </summary>
public sealed class BitmapFont
{
    /// <summary>The character of sprite 0.</summary>
    private const int FirstCharacter = 32;

    private static readonly Dictionary<int, int> CodePage = Enumerable.Range(FirstCharacter, 256 - FirstCharacter)
        .GroupBy(value => (int)Cp437.ToUnicode((byte)value))
        .ToDictionary(group => group.Key, group => group.First());

    private readonly int _letterSpacing;
    private readonly Dictionary<int, int> _added;

    public BitmapFont(SpriteSheet sheet, int letterSpacing, int lineSpacing)
        : this(sheet, letterSpacing, lineSpacing, [])
    {
    }

    private BitmapFont(SpriteSheet sheet, int letterSpacing, int lineSpacing, Dictionary<int, int> added)
    {
        Sheet = sheet;
        _letterSpacing = letterSpacing;
        LineSpacing = lineSpacing;
        _added = added;
    }

    public SpriteSheet Sheet { get; }

    /// <summary>Extra pixels between two lines.</summary>
    public int LineSpacing { get; }

    /// <summary>The sprite drawing <paramref name="rune"/>; false when the sheet has none, or an empty one.</summary>
    public bool TryGetGlyph(Rune rune, out int sprite)
    {
        if (!_added.TryGetValue(rune.Value, out sprite))
            sprite = CodePage.TryGetValue(rune.Value, out int code) ? code - FirstCharacter : -1;
        return sprite >= 0 && sprite < Sheet.Count && !Sheet[sprite].IsEmpty;
    }

    public bool HasGlyph(Rune rune) => TryGetGlyph(rune, out _);

    /// <summary>This font with <paramref name="glyphs"/>, by code point, over its own letters.</summary>
    public BitmapFont WithGlyphs(IReadOnlyDictionary<int, IndexedImage> glyphs)
    {
        var images = Enumerable.Range(0, Sheet.Count).Select(index => Sheet[index]).ToList();
        var added = new Dictionary<int, int>(_added);
        foreach (var (codepoint, image) in glyphs)
        {
            added[codepoint] = images.Count;
            images.Add(image);
        }
        return new BitmapFont(SpriteSheet.FromImages(images), _letterSpacing, LineSpacing, added);
    }

    /// <summary>Each glyph of <paramref name="text"/> with its x from the line's start; letters without one are left out.</summary>
    public List<(int Glyph, int XAdvance)> Layout(string text)
    {
        var glyphs = new List<(int Glyph, int XAdvance)>();
        int x = 0;
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (!TryGetGlyph(rune, out int sprite))
                continue;
            glyphs.Add((sprite, x));
            x += Sheet[sprite].Width + _letterSpacing;
        }
        return glyphs;
    }

    /// <summary>The width up to the last glyph's right edge, and the tallest glyph's height.</summary>
    public (int Width, int Height) MeasureLine(string text)
    {
        int width = 0, height = 0;
        foreach ((int glyph, int x) in Layout(text))
        {
            width = x + Sheet[glyph].Width;
            height = Math.Max(height, Sheet[glyph].Height);
        }
        return (width, height);
    }
}
