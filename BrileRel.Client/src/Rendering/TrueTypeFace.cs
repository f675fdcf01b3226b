using System.Runtime.InteropServices;
using System.Text;
using StbTrueTypeSharp;

namespace BrileRel.Client.Rendering;

/// <summary>
/// A TrueType font, loaded once and then asked two questions: how wide is this string laid out,
/// and what does this glyph look like at a given pixel size. Nothing else.
/// </summary>
/// <remarks>
/// Layout is in whole pixels.
/// <para>
/// The glyphs come from FreeType when it is there (<see cref="FreeTypeGlyphs"/>) and from
/// StbTrueTypeSharp when it is not. The caches are not synchronised, so a face is used from one
/// thread at a time.
/// </para>
/// <para>
/// Where the face has the letters to measure, the pixel size is derived from their outlines
/// instead of the whole line box; see <see cref="PixelSizeFor"/>.
/// </para>
/// </remarks>
internal sealed class TrueTypeFace : IDisposable
{
    /// <summary>
    /// The share of the requested average width that the face's average lowercase advance may
    /// take up when a size is chosen by width.
    /// </summary>
    private const double WidthShare = 0.9;

    private readonly StbTrueType.stbtt_fontinfo _info;
    private readonly FreeTypeGlyphs? _hinted;
    private readonly Dictionary<int, int> _glyphIndices = new();
    private readonly Dictionary<(int Size, bool Monochrome, int Glyph), GlyphMetrics> _metrics = new();
    private float _scale;

    private TrueTypeFace(StbTrueType.stbtt_fontinfo info, FreeTypeGlyphs? hinted)
    {
        _info = info;
        _hinted = hinted;
        // PixelSize starts at 0, so this call always runs through and sets _scale before any
        // metrics are read.
        SetPixelSize(14);
    }

    /// <summary>The pixel size glyphs and metrics are reported at; see <see cref="SetPixelSize"/>.</summary>
    public int PixelSize { get; private set; }

    /// <summary>
    /// Whether the glyphs are hinted through FreeType. <c>false</c> for an unhinted fallback,
    /// whose glyphs are StbTrueTypeSharp's outlines.
    /// </summary>
    public bool IsHinted => _hinted != null;

    /// <summary>
    /// Whether the hinted glyphs are rendered in black and white rather than in grey levels.
    /// Always <c>false</c> when there is no FreeType here; setting it then does nothing.
    /// </summary>
    public bool Monochrome
    {
        get => _hinted?.Monochrome ?? false;
        set
        {
            if (_hinted is not null && _hinted.Monochrome != value)
                _hinted.Monochrome = value;
        }
    }

    /// <summary>
    /// Loads the face of a font, hinted where FreeType can open it and unhinted through
    /// StbTrueTypeSharp otherwise. The header is validated with StbTrueTypeSharp either way.
    /// Returns <c>null</c> for data that is not a readable font.
    /// </summary>
    public static TrueTypeFace? Load(byte[] data) => Load(data, hinted: true);

    /// <summary>
    /// Like <see cref="Load(byte[])"/>, but with <paramref name="hinted"/> false the glyphs are
    /// always StbTrueTypeSharp's unhinted outlines.
    /// </summary>
    public static unsafe TrueTypeFace? Load(byte[] data, bool hinted)
    {
        // Shorter data cannot hold the 12-byte sfnt table directory header.
        if (data.Length < 12)
            return null;
        int offset;
        fixed (byte* pointer = data)
            offset = StbTrueType.stbtt_GetFontOffsetForIndex(pointer, 0);
        // A negative offset means the data is neither a font nor a collection that has a font at
        // index 0.
        if (offset < 0)
            return null;
        try
        {
            var info = StbTrueType.CreateFont(data, offset);
            if (info == null)
                return null;
            return new TrueTypeFace(info, hinted ? FreeTypeGlyphs.Open(data) : null);
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException
            or ArgumentException or NullReferenceException || exception.GetType() == typeof(Exception))
        {
            // The header was readable but the font is structurally damaged. Treat as
            // "font missing" instead of crashing the client.
            return null;
        }
    }

    /// <summary>
    /// The family name, or <c>""</c> if none of the naming table entries tried is readable.
    /// </summary>
    public unsafe string FamilyName
    {
        get
        {
            // Platform 3 (Windows) in several languages first; platform 1 (Macintosh, Roman)
            // last.
            (int Platform, int Encoding, int Language)[] encodings =
            [
                (3, 1, 0x0409),
                (3, 1, 0x0419),
                (3, 1, 0x0804),
                (3, 1, 0x0404),
                (3, 1, 0x0411),
                (3, 1, 0x0412),
                (1, 0, 0),
            ];
            foreach (var (platform, encoding, language) in encodings)
            {
                int length;
                // Name ID 1 is the font family. The first entry that is present and non-empty
                // wins, so the order of the list decides which language is returned.
                sbyte* string_ = StbTrueType.stbtt_GetFontNameString(
                    _info, &length, platform, encoding, language, 1);
                if (string_ == null || length <= 0)
                    continue;
                var bytes = new ReadOnlySpan<byte>(string_, length);
                // Platform 3 encoding 1 strings are UTF-16 big-endian. The Macintosh entry is
                // decoded byte for byte as Latin-1.
                return platform == 3
                    ? Encoding.BigEndianUnicode.GetString(bytes)
                    : Encoding.Latin1.GetString(bytes);
            }
            return "";
        }
    }

    /// <summary>Whether the face has a glyph for this codepoint.</summary>
    public bool HasGlyph(int codepoint) => GlyphIndex(codepoint) != 0;

    /// <summary>
    /// The number of distinct codepoints in <paramref name="text"/> (white space and control
    /// characters never count) that have no glyph in this face.
    /// </summary>
    public int MissingGlyphs(string text)
    {
        var missing = 0;
        var seen = new HashSet<int>();
        foreach (var rune in text.EnumerateRunes())
        {
            // The set is only added to after white space and controls are skipped, so a repeated
            // missing letter counts once.
            if (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune) || !seen.Add(rune.Value))
                continue;
            if (!HasGlyph(rune.Value))
                missing++;
        }
        return missing;
    }

    /// <summary>
    /// The pixel size at which this face's capital letters stand <paramref name="capitalHeight"/>
    /// tall and its small ones <paramref name="smallHeight"/> (the larger of the two sizes), held
    /// down so that its average lowercase advance fits <paramref name="averageWidth"/> when one
    /// is given. A face that gives none of these comes out at 14; the result is never below
    /// <paramref name="minimum"/>.
    /// </summary>
    public int PixelSizeFor(int capitalHeight, int smallHeight, double averageWidth = 0, int minimum = 8)
    {
        // stbtt_ScaleForMappingEmToPixels(_info, 1) is 1 / unitsPerEm, so perEm is the em size in
        // design units. For example, with a 2048-unit em, an 'H' top of 1434 and capitalHeight 10,
        // the size is round(10 × 2048 / 1434) = round(14.28) = 14.
        var perEm = 1 / StbTrueType.stbtt_ScaleForMappingEmToPixels(_info, 1);
        var size = 0;
        if (capitalHeight > 0)
        {
            var capital = Top('H');
            if (capital > 0)
                size = Math.Max(size, (int)MathF.Round(capitalHeight * perEm / capital));
        }
        if (smallHeight > 0)
        {
            var small = Top('x');
            if (small > 0)
                size = Math.Max(size, (int)MathF.Round(smallHeight * perEm / small));
        }
        // A width limit can only lower the size the heights asked for.
        if (averageWidth > 0)
        {
            var advance = AverageSmallAdvance();
            if (advance > 0)
            {
                // Floored so the average advance stays inside the share. For example, averageWidth
                // 7 × 0.9 = 6.3 px, and 6.3 × 1000 / 500 gives 12.6, so the size is 12. The 1e-6
                // keeps a quotient that should be a whole number from dropping one size through
                // rounding error.
                var width = (int)Math.Floor(averageWidth * WidthShare * perEm / advance + 1e-6);
                size = size == 0 ? width : Math.Min(size, width);
            }
        }
        // size is still 0 only when no height or width could be measured. The minimum is raised to
        // 1 so a zero or negative minimum cannot yield size 0.
        return Math.Max(size == 0 ? 14 : size, Math.Max(minimum, 1));
    }

    /// <summary>
    /// The design advance of this face's lowercase letters, averaged, in design units — 0 where
    /// it draws none at all.
    /// </summary>
    private unsafe double AverageSmallAdvance()
    {
        var sum = 0;
        var count = 0;
        for (var character = 'a'; character <= 'z'; character++)
        {
            var index = GlyphIndex(character);
            if (index == 0)
                continue;
            int advance, _;
            StbTrueType.stbtt_GetGlyphHMetrics(_info, index, &advance, &_);
            sum += advance;
            count++;
        }
        // The sum is of at most 26 advances, so it stays well inside int.
        return count == 0 ? 0 : sum / (double)count;
    }

    /// <summary>
    /// The top of a glyph's outline, in design units; 0 where the face has no such glyph.
    /// </summary>
    private unsafe int Top(char character)
    {
        var index = GlyphIndex(character);
        int x0, y0, x1, top;
        // stbtt_GetGlyphBox returns 0 for a glyph with no outline, such as a space. Top then
        // counts as unmeasurable rather than as 0 units tall.
        return index != 0 && StbTrueType.stbtt_GetGlyphBox(_info, index, &x0, &y0, &x1, &top) != 0
            ? top
            : 0;
    }

    /// <summary>
    /// Selects the pixel size the glyphs and advances are reported at: what
    /// <see cref="Layout"/> measures and <see cref="Rasterize"/> produces. The per-size
    /// caches are kept across changes, so going back to a size costs nothing.
    /// </summary>
    public void SetPixelSize(int size)
    {
        // The early return leaves the scale and the FreeType size untouched when nothing changes.
        size = Math.Max(size, 1);
        if (size == PixelSize)
            return;
        PixelSize = size;
        _scale = StbTrueType.stbtt_ScaleForMappingEmToPixels(_info, size);
        _hinted?.SetPixelSize(size);
    }

    /// <summary>
    /// The glyphs a string becomes and how far it stretches, at the pixel size last selected with
    /// <see cref="SetPixelSize"/>: advance widths and pairwise kerning between the letters; line
    /// feeds are laid out as spaces. Returns glyph indices and offsets, and rasterises nothing.
    /// </summary>
    /// <remarks>
    /// Glyph indices are from the font's <c>cmap</c> and index glyphs as <see cref="Rasterize"/>
    /// draws them.
    /// </remarks>
    public TextLine Layout(string text)
    {
        var glyphs = new List<PlacedGlyph>();
        var pen = 0;
        // The first letter has nothing before it to be kerned against.
        var previous = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            // A line feed takes a space's glyph and advance rather than the missing glyph.
            var codepoint = rune.Value == '\n' ? ' ' : rune.Value;
            var index = GlyphIndex(codepoint);
            // Index 0 is the missing glyph, so no kerning is applied next to it. previous still
            // becomes 0 after a missing glyph, so the glyph after it is not kerned either.
            if (previous != 0 && index != 0)
                pen += (int)MathF.Round(StbTrueType.stbtt_GetGlyphKernAdvance(_info, previous, index) * _scale);
            var metrics = Metrics(index);
            glyphs.Add(new PlacedGlyph(index, pen, metrics));
            previous = index;
            pen += metrics.Advance;
        }
        // The distances the line reaches above and below its pen line, at least those of a
        // lowercase 'l', and its full width.
        var metric = Metrics(GlyphIndex('l'));
        // Starting from 'l' gives a line of only short letters or spaces the same top as a line
        // with ascenders, so mixed lines line up.
        var above = metric.BearingY;
        var below = metric.Height - metric.BearingY;
        var right = 0;
        foreach (var glyph in glyphs)
        {
            above = Math.Max(above, glyph.Metrics.BearingY);
            below = Math.Max(below, glyph.Metrics.Height - glyph.Metrics.BearingY);
            // Width runs to the last inked pixel, not the pen, so the advance of trailing spaces
            // is not counted.
            right = Math.Max(right, glyph.X + glyph.Metrics.BearingX + glyph.Metrics.Width);
        }
        // For empty text the baseline is still the height of 'l', while the width and height are
        // 0.
        var baseline = above;
        var height = glyphs.Count == 0 ? 0 : 1 + above + below;
        return new TextLine(glyphs, glyphs.Count == 0 ? 0 : 1 + right, height, baseline);
    }

    /// <summary>
    /// The alpha coverage of a glyph at the pixel size last selected ([0, 255], row-major),
    /// with its size in pixels. An empty coverage has a meaning (a space): nothing is drawn,
    /// and the pen still advances.
    /// </summary>
    /// <remarks>
    /// Hinted or stb_truetype's unhinted outlines, whichever engine this face was loaded against.
    /// </remarks>
    public GlyphBitmap Rasterize(int glyphIndex)
    {
        if (_hinted != null)
        {
            var (metrics, coverage) = _hinted.Glyph(glyphIndex);
            return new GlyphBitmap(metrics.Width, metrics.Height, coverage);
        }
        var unhinted = Metrics(glyphIndex);
        // Glyphs with an empty box, such as a space, get an empty bitmap and never reach the
        // rasteriser.
        if (unhinted.Width <= 0 || unhinted.Height <= 0)
            return new GlyphBitmap(0, 0, []);
        // Rows are packed with a stride equal to the width, the same value passed as the stride
        // below.
        var coverage_ = new byte[unhinted.Width * unhinted.Height];
        unsafe
        {
            fixed (byte* pointer = coverage_)
                StbTrueType.stbtt_MakeGlyphBitmapSubpixel(
                    _info, pointer, unhinted.Width, unhinted.Height, unhinted.Width,
                    _scale, _scale, 0, 0, glyphIndex);
        }
        return new GlyphBitmap(unhinted.Width, unhinted.Height, coverage_);
    }

    public void Dispose()
    {
        _hinted?.Dispose();
        _info.Dispose();
    }

    private int GlyphIndex(int codepoint)
    {
        if (!_glyphIndices.TryGetValue(codepoint, out var value))
        {
            value = StbTrueType.stbtt_FindGlyphIndex(_info, codepoint);
            _glyphIndices[codepoint] = value;
        }
        return value;
    }

    private unsafe GlyphMetrics Metrics(int glyphIndex)
    {
        // The key holds PixelSize because the caches survive size changes. It holds Monochrome
        // because hinted black-and-white and grey glyphs can differ in size. Without the FreeType
        // glyphs Monochrome is always false, so it does not split the unhinted entries.
        var key = (PixelSize, Monochrome, glyphIndex);
        if (_metrics.TryGetValue(key, out var value))
            return value;
        if (_hinted != null)
        {
            // The metrics come from the same engine Rasterize draws with, so the text is laid
            // out as wide as it is drawn.
            value = _hinted.Glyph(glyphIndex).Metrics;
            _metrics[key] = value;
            return value;
        }
        int advance, left;
        StbTrueType.stbtt_GetGlyphHMetrics(_info, glyphIndex, &advance, &left);
        int x0, y0, x1, y1;
        // subpixel = 0: the same coverage pixels Rasterize produces at these scales.
        StbTrueType.stbtt_GetGlyphBitmapBoxSubpixel(_info, glyphIndex, _scale, _scale, 0, 0, &x0, &y0, &x1, &y1);
        // stbtt's bitmap box is y-down, with y0 negative above the baseline. So -y0 is the height
        // above the baseline. For example, y0 = -10 and y1 = 2 give BearingY 10 and Height 12.
        value = new GlyphMetrics((int)MathF.Round(advance * _scale), x0, -y0, x1 - x0, y1 - y0);
        _metrics[key] = value;
        return value;
    }
}

/// <summary>
/// Where a glyph is from the pen: its advance (to the pen), the offsets of the top-left corner
/// of its coverage from the pen and from the baseline, and the size of that coverage. Pixels.
/// </summary>
internal readonly record struct GlyphMetrics(
    int Advance,
    int BearingX,
    int BearingY,
    int Width,
    int Height);

/// <summary>One glyph of a laid-out line, in pixels from the pen line.</summary>
internal readonly record struct PlacedGlyph(int Index, int X, GlyphMetrics Metrics);

/// <summary>
/// A run of text laid out: its glyphs and the size of the line they fill.
/// </summary>
/// <param name="Baseline">The line's pen height: how far from its top the pen lands.</param>
internal sealed record TextLine(
    IReadOnlyList<PlacedGlyph> Glyphs,
    int Width,
    int Height,
    int Baseline);

/// <summary>A rasterised glyph: 0..255 alpha, row-major.</summary>
internal sealed record GlyphBitmap(int Width, int Height, byte[] Pixels);
