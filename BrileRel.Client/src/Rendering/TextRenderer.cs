using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Formats;

namespace BrileRel.Client.Rendering;

/// <summary>
/// Draws strings with a bitmap font on SpriteBatch, one cached texture per glyph.
/// </summary>
/// <remarks>
/// Glyph textures stay separate rather than being packed: a font has a few hundred
/// of them and they are created on first use, so the cost is paid once. The extent
/// has to match <see cref="BitmapFont.MeasureLine"/> exactly or centring drifts.
/// </remarks>
internal sealed class TextRenderer : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly BitmapFont _font;
    private readonly BitmapFont _ownFont;
    private readonly SheetTextures _glyphs;

    /// <summary>
    /// True when the caller chose the system face over the text's own letters, so
    /// the face is weighed against the font without the added Cyrillic glyphs.
    /// </summary>
    private bool _faceOverMadeLetters;

    private TrueTypeFace? _face;
    private int _trueTypeSize;
    private int _trueTypeLineHeight;

    /// <summary>
    /// How far bitmap text is dropped so it shares the smooth face's baseline,
    /// in source pixels. Zero when the bitmap font has no measured baseline.
    /// </summary>
    private int _bitmapShift;
    private readonly Dictionary<int, Texture2D?> _trueTypeGlyphs = new();

    public TextRenderer(GraphicsDevice device, BitmapFont font, Palette palette)
    {
        _device = device;
        _ownFont = font;

        // Fonts that leave the Cyrillic codepages empty get generated letters there,
        // so such messages do not render as blank strips.
        _font = font.WithGlyphs(CyrillicGlyphs.Build(font));
        _glyphs = new SheetTextures(device, _font.Sheet, palette);

        // Matched against the font's own sheet, not the one with the added glyphs.
        _match = BitmapFontMatch.Find(font.Sheet, palette);
    }

    /// <summary>The bitmap font's measured shape, when one could be found.</summary>
    private readonly BitmapFontMatch? _match;

    /// <summary>
    /// An explicit colour for the TrueType glyphs.
    ///
    /// The caller's tint is multiplied through rather than ignored, so tinted and
    /// faded text still applies to the face; this only supplies the ink.
    /// </summary>
    public Color? TrueTypeColor { get; init; }

    /// <summary>True while a system face is carrying the text.</summary>
    public bool IsTrueType => _face != null;

    /// <summary>Line height of the face in use, or the bitmap font's own line with its spacing.</summary>
    public int LineHeight =>
        _face != null
            ? _trueTypeLineHeight
            : _font.MeasureLine("Mg").Height + _font.LineSpacing;

    /// <summary>
    /// Hands the letters to a system face, or takes the bitmap back.
    ///
    /// Nothing is redone when the same face at the same size is passed again; a new
    /// face or size drops the cached rasterisations and remeasures the line and the
    /// baseline shift.
    /// </summary>
    public void UseTrueType(TrueTypeFace? face = null, int minimumSize = 8, bool chosen = false)
    {
        _faceOverMadeLetters = chosen;
        // The choice flag is stored before this check, so switching it always takes effect even
        // when the face and size are unchanged. A different minimum size only reloads if it
        // changes the computed size.
        if (ReferenceEquals(face, _face) && (face == null || _trueTypeSize == SizeFor(face, minimumSize)))
        {
            return;
        }

        DisposeTrueTypeGlyphs();
        _face = face;
        if (face != null)
        {
            _trueTypeSize = SizeFor(face, minimumSize);
            face.SetPixelSize(_trueTypeSize);
            // "Mg" spans a capital and a descender, which gives a full line height.
            TextLine line = face.Layout("Mg");
            _trueTypeLineHeight = line.Height;

            // Bitmap text is lined up at the face's baseline when the bitmap's is known.
            // Example: a face baseline at 12 and a bitmap baseline at 9 drop bitmap text by 3
            // source pixels.
            _bitmapShift = _match is BitmapFontMatch m && m.Baseline > 0
                ? line.Baseline - m.Baseline
                : 0;
        }
    }

    /// <summary>
    /// Whether the system face will draw <paramref name="text"/>.
    ///
    /// The face takes over only when the bitmap font cannot draw every letter of the
    /// text; asking the bitmap rather than assuming keeps text on the bitmap font
    /// wherever it carries the letters.
    /// </summary>
    public bool IsTrueTypeFor(string text)
    {
        // When the face was chosen, the font without the generated Cyrillic letters is tested, so
        // text that would need them goes to the face.
        return _face != null && !BitmapCanDraw(_faceOverMadeLetters ? _ownFont : _font, text);
    }

    public (int Width, int Height) Measure(string text)
    {
        if (_face == null)
        {
            return _font.MeasureLine(text);
        }

        if (!IsTrueTypeFor(text))
        {
            (int width, int height) = _font.MeasureLine(text);
            // A bitmap line on a face-backed renderer is at least one face line high, so lines of
            // mixed text keep the same spacing.
            return (width, Math.Max(height + _bitmapShift, _trueTypeLineHeight));
        }

        // The face keeps its pixel size as state, so it is set again before every layout and
        // rasterisation.
        _face.SetPixelSize(_trueTypeSize);
        TextLine line = _face.Layout(text);
        return (line.Width, line.Height);
    }

    public void Draw(SpriteBatch batch, string text, Vector2 position, int scale = 1, Color? tint = null,
        Color? outline = null)
    {
        // An outline is the text drawn in its colour one pixel out on every side, under the text.
        if (outline is { } edge)
        {
            foreach ((int dx, int dy) in new[] { (-1, -1), (0, -1), (1, -1), (-1, 0), (1, 0), (-1, 1), (0, 1), (1, 1) })
            {
                Draw(batch, text, position + new Vector2(dx * scale, dy * scale), scale, edge);
            }
        }

        if (_face != null)
        {
            if (IsTrueTypeFor(text))
            {
                DrawTrueType(batch, _face, text, position, scale, tint ?? Color.White);
                return;
            }

            // The shift is in source pixels, so it is multiplied by the draw scale.
            position.Y += _bitmapShift * scale;
        }

        foreach ((int glyph, int xAdvance) in _font.Layout(text))
        {
            Texture2D? texture = _glyphs[glyph];
            if (texture is not null)
            {
                batch.Draw(texture, position + new Vector2(xAdvance * scale, 0), null, tint ?? Color.White,
                    0, Vector2.Zero, scale, SpriteEffects.None, 0);
            }
        }
    }

    /// <summary>
    /// Draws a line with the system face, each glyph placed at its pen position plus
    /// bearing relative to the line's baseline.
    /// </summary>
    private void DrawTrueType(SpriteBatch batch, TrueTypeFace face, string text, Vector2 position,
        int scale, Color tint)
    {
        // An explicit colour replaces the one taken from the bitmap font; either is
        // multiplied by the tint.
        Color ink = TrueTypeColor is { } colour
            ? new Color(colour.R * tint.R / 255, colour.G * tint.G / 255, colour.B * tint.B / 255, (int)tint.A)
            : _match is BitmapFontMatch match
                ? new Color(match.Color.R * tint.R / 255, match.Color.G * tint.G / 255,
                            match.Color.B * tint.B / 255, (int)tint.A)
                : tint;

        face.SetPixelSize(_trueTypeSize);
        TextLine line = face.Layout(text);
        foreach (PlacedGlyph glyph in line.Glyphs)
        {
            Texture2D? texture = GlyphTexture(face, glyph.Index);
            if (texture == null)
            {
                continue;
            }

            // The texture is the ink rectangle; where the atlas origin sat is
            // recoverable as pen + bearing.
            int x = glyph.X + glyph.Metrics.BearingX;
            int y = line.Baseline - glyph.Metrics.BearingY;
            batch.Draw(texture, position + new Vector2(x * scale, y * scale), null, ink,
                0, Vector2.Zero, scale, SpriteEffects.None, 0);
        }
    }

    /// <summary>
    /// A glyph as an 8-bit alpha texture; the ink colour is supplied by the caller.
    ///
    /// Keyed by glyph index alone: the face and size are fixed until the cache is
    /// dropped, so they would be noise in the key.
    /// </summary>
    private Texture2D? GlyphTexture(TrueTypeFace face, int index)
    {
        // Blank glyphs such as spaces are cached as null, so they are rasterised only once.
        if (_trueTypeGlyphs.TryGetValue(index, out Texture2D? cached))
        {
            return cached;
        }

        face.SetPixelSize(_trueTypeSize);
        GlyphBitmap glyph = face.Rasterize(index);

        Texture2D? texture = null;
        if (glyph.Width > 0 && glyph.Height > 0)
        {
            var pixels = new Color[glyph.Pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                byte alpha = glyph.Pixels[i];
                // Alpha copied into every channel is premultiplied white, so the draw colour alone
                // sets the ink.
                pixels[i] = new Color(alpha, alpha, alpha, alpha);
            }

            texture = new Texture2D(_device, glyph.Width, glyph.Height);
            texture.SetData(pixels);
        }

        _trueTypeGlyphs[index] = texture;
        return texture;
    }

    public void Dispose()
    {
        _glyphs.Dispose();
        DisposeTrueTypeGlyphs();
    }

    /// <summary>
    /// Whether the font carries every letter of the text, so no box needs drawing.
    ///
    /// White space counts as carried, so spacing alone never pushes a line onto
    /// the system face.
    /// </summary>
    internal static bool BitmapCanDraw(BitmapFont font, string text)
    {
        // Enumerating by rune tests a surrogate pair as one letter. An empty string counts as
        // drawable.
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (!Rune.IsWhiteSpace(rune) && !font.HasGlyph(rune))
            {
                return false;
            }
        }
        return true;
    }

    private void DisposeTrueTypeGlyphs()
    {
        foreach (Texture2D? texture in _trueTypeGlyphs.Values)
        {
            texture?.Dispose();
        }
        _trueTypeGlyphs.Clear();
    }

    /// <summary>
    /// The pixel size of the system face: sized from the bitmap font's measured
    /// letters when known, otherwise at least 14.
    /// </summary>
    private int SizeFor(TrueTypeFace face, int minimumSize)
    {
        if (_match is not BitmapFontMatch m || m.CapitalHeight <= 0)
        {
            // Without measured letters the size is 14, or the caller's minimum if that is larger.
            return Math.Max(14, minimumSize);
        }

        return face.PixelSizeFor(m.CapitalHeight, m.SmallHeight, m.AverageSmallWidth, minimumSize);
    }
}
