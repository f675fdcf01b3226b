using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Formats;

namespace BrileRel.Client.Rendering;

/// <summary>
/// Every frame of a sprite sheet packed into shared texture pages so the renderer
/// can batch everything that reads.
/// </summary>
/// <remarks>
/// Packing frames into 2,048-square pages means the renderer rarely has to change
/// texture between frames, so SpriteBatch can collapse each scene section to a
/// few draw calls.
/// </remarks>
internal sealed class SpriteAtlas : IDisposable
{
    /// <summary>
    /// Pages are 2,048 pixels square before trimming; frames are packed at their scaled size, so a
    /// scaled frame plus its gutter must fit in one page.
    /// </summary>
    private const int PageSize = 2048;

    /// <summary>A 1px gutter stops linear filtering bleeding one frame into another.</summary>
    private const int Padding = 1;

    private readonly GraphicsDevice _device;
    private readonly Palette _palette;
    private readonly Func<IndexedImage, bool> _isFloorTile;
    private readonly List<Texture2D> _pages = new();
    private (int Page, Rectangle Source)[] _entries = Array.Empty<(int, Rectangle)>();

    public SpriteAtlas(GraphicsDevice device, SpriteSheet sheet, Palette palette, int scale = 1,
        Func<IndexedImage, bool>? isFloorTile = null)
    {
        _device = device;
        _palette = palette;
        // With no predicate, every frame goes through the general scaler.
        _isFloorTile = isFloorTile ?? (_ => false);
        Sheet = sheet;
        SetScale(scale);
    }

    public SpriteSheet Sheet { get; }

    /// <summary>Pixel scale the pages are packed at - 1, 2 or 4.</summary>
    public int Scale { get; private set; }
    public int Count => _entries.Length;

    /// <summary>
    /// Packs the frames at <paramref name="scale"/> times their native size with a
    /// pixel-art scaler rather than a bilinear stretch. Floor tiles go through the
    /// tile scaler, everything else through the general one.
    /// </summary>
    /// <remarks>
    /// Callers keep drawing in the sheet's own pixel coordinates: the draws scale
    /// the source rect back down by the scale.
    /// </remarks>
    public void SetScale(int scale)
    {
        if (scale is not (1 or 2 or 4))
        {
            throw new ArgumentOutOfRangeException(nameof(scale), scale, "Scale must be 1, 2 or 4.");
        }

        Scale = scale;
        // Scale 1 takes no scaler passes, 2 takes one and 4 takes two.
        int passes = scale switch { 1 => 0, 2 => 1, _ => 2 };

        var images = new IndexedImage[Sheet.Count];
        // Each frame writes only its own slot, but the floor-tile predicate and the scalers run on
        // worker threads at the same time, so they must tolerate concurrent calls.
        Parallel.For(0, images.Length, i =>
            images[i] = _isFloorTile(Sheet[i])
                ? PixelArtScaler.ScaleTile(Sheet[i], _palette, passes)
                : PixelArtScaler.Scale(Sheet[i], _palette, passes));

        // The old pages are dropped only after scaling, and each rescale builds a fresh entry
        // table.
        DisposePages();
        // Frames skipped by the packer keep the default entry; the draws never read it because
        // they return early on empty frames.
        _entries = new (int, Rectangle)[images.Length];

        List<(int Index, int Page, Rectangle Source)> placements = Pack(images);
        foreach (IGrouping<int, (int Index, int Page, Rectangle Source)> page in placements.GroupBy(p => p.Page))
        {
            // Each page is trimmed to its lowest frame plus the gutter. For example, a last frame
            // ending at row 300 gives a page 301 rows high, not 2,048.
            int height = page.Max(p => p.Source.Bottom + Padding);
            var pixels = new Color[PageSize * height];

            foreach ((int index, _, Rectangle source) in page)
            {
                IndexedImage image = images[index];
                for (int y = 0; y < image.Height; y++)
                {
                    for (int x = 0; x < image.Width; x++)
                    {
                        PaletteColor color = _palette[image[x, y]];
                        // Stored premultiplied for SpriteBatch's default blend. For example, (200,
                        // 100, 50, 128) becomes (100, 50, 25, 128).
                        pixels[(source.Y + y) * PageSize + source.X + x] = new Color(
                            color.R * color.A / 255, color.G * color.A / 255, color.B * color.A / 255, (int)color.A);
                    }
                }
            }

            var texture = new Texture2D(_device, PageSize, height);
            texture.SetData(pixels);
            _pages.Add(texture);
        }

        foreach ((int index, int page, Rectangle source) in placements)
        {
            _entries[index] = (page, source);
        }
    }

    /// <summary>
    /// Sizes come from the unscaled sheet, so callers measure in native pixels whatever the scale.
    /// </summary>
    public int WidthOf(int index) => IsValid(index) ? Sheet[index].Width : 0;
    public int HeightOf(int index) => IsValid(index) ? Sheet[index].Height : 0;

    public void Draw(SpriteBatch batch, int index, int x, int y) => Draw(batch, index, x, y, Color.White);

    public void Draw(SpriteBatch batch, int index, int x, int y, Color tint)
    {
        Draw(batch, index, new Vector2(x, y), tint, SpriteEffects.None);
    }

    public void Draw(SpriteBatch batch, int index, Vector2 position, Color tint, SpriteEffects effects)
    {
        if (!IsValid(index) || Sheet[index].IsEmpty)
        {
            return;
        }

        (int page, Rectangle source) = _entries[index];
        // Source rects are in scaled atlas pixels, and drawing at 1/Scale brings the frame back to
        // its native size on screen.
        batch.Draw(_pages[page], position, source, tint, 0f, Vector2.Zero,
            1f / Scale, effects, 0f);
    }

    /// <summary>
    /// Draws the screen rows <c>[top, bottom)</c> of a frame placed at
    /// <paramref name="position"/>; each drawn row lands exactly where it would in
    /// a full draw of the frame.
    /// </summary>
    /// <remarks>
    /// Frames of one object can be different heights, so a row window in screen
    /// coordinates is the band that splits every frame of an object identically.
    /// </remarks>
    public void DrawRows(SpriteBatch batch, int index, Vector2 position, Color tint,
        SpriteEffects effects, int top, int bottom)
    {
        if (!IsValid(index) || Sheet[index].IsEmpty)
        {
            return;
        }

        int height = Sheet[index].Height;
        // Example: a frame 16 high at y 10, drawn with the window 20 to 30, gives local rows 10 to
        // 16, and those land at screen y 20.
        int start = (int)position.Y;
        int rowTop = Math.Max(0, top - start);
        int rowBottom = Math.Min(height, bottom - start);
        if (rowTop >= rowBottom)
        {
            return;
        }

        // A flipped frame reads its pixels from the far end of the source rect.
        int fromSourceRow = (effects & SpriteEffects.FlipVertically) != 0
            ? height - rowBottom
            : rowTop;

        (int page, Rectangle source) = _entries[index];
        // Rows are converted to atlas pixels by the scale, so a band never cuts a scaled source
        // pixel in half.
        var band = new Rectangle(source.X, source.Y + fromSourceRow * Scale,
            source.Width, (rowBottom - rowTop) * Scale);
        // Leaving effects on the band flips the rows inside it; the source row picked above keeps
        // the flipped band in place.
        batch.Draw(_pages[page], new Vector2(position.X, start + rowTop), band, tint,
            0f, Vector2.Zero, 1f / Scale, effects, 0f);
    }

    /// <summary>
    /// Draws the part of a sprite that lies inside <paramref name="clip"/> without a
    /// SpriteBatch scissor restart, addressing source pixels by frame origin and flip.
    /// </summary>
    public void DrawCropped(SpriteBatch batch, int index, Vector2 position, Color tint,
        SpriteEffects effects, Rectangle clip)
    {
        if (!IsValid(index) || Sheet[index].IsEmpty)
        {
            return;
        }

        IndexedImage image = Sheet[index];
        int originX = (int)position.X;
        int originY = (int)position.Y;
        Rectangle bounds = new(originX, originY, image.Width, image.Height);
        Rectangle visible = Rectangle.Intersect(bounds, clip);
        if (visible.IsEmpty)
        {
            return;
        }

        int fromFrame = visible.X - originX;
        int rowFromFrame = visible.Y - originY;
        // Flipping mirrors which part of the frame is visible. A crop at the left edge of the
        // screen reads the right edge of the source.
        int xFrame = (effects & SpriteEffects.FlipHorizontally) != 0
            ? image.Width - fromFrame - visible.Width
            : fromFrame;
        int yFrame = (effects & SpriteEffects.FlipVertically) != 0
            ? image.Height - rowFromFrame - visible.Height
            : rowFromFrame;

        (int page, Rectangle source) = _entries[index];
        var band = new Rectangle(
            source.X + xFrame * Scale,
            source.Y + yFrame * Scale,
            visible.Width * Scale,
            visible.Height * Scale);
        batch.Draw(_pages[page], new Vector2(visible.X, visible.Y), band, tint, 0f,
            Vector2.Zero, 1f / Scale, effects, 0f);
    }

    /// <summary>
    /// Draws the part of an unflipped frame that a batch scissor would keep, with no
    /// scissor restart. Exact for any scale.
    /// </summary>
    public void DrawClipped(SpriteBatch batch, int index, int x, int y, Rectangle clip, Color tint)
    {
        if (!IsValid(index) || Sheet[index].IsEmpty)
        {
            return;
        }

        IndexedImage image = Sheet[index];
        Rectangle sprite = new(x, y, image.Width, image.Height);
        Rectangle visible = Rectangle.Intersect(sprite, clip);
        if (visible.IsEmpty)
        {
            return;
        }

        (int page, Rectangle source) = _entries[index];

        // Source addressed by frame origin, so a band uses the same atlas rows as
        // the matching rows of a full draw.
        var band = new Rectangle(
            source.X + (visible.X - x) * Scale,
            source.Y + (visible.Y - y) * Scale,
            visible.Width * Scale,
            visible.Height * Scale);
        batch.Draw(_pages[page], new Vector2(visible.X, visible.Y), band, tint, 0f, Vector2.Zero,
            1f / Scale, SpriteEffects.None, 0f);
    }

    public void Dispose() => DisposePages();

    private bool IsValid(int index) => index >= 0 && index < _entries.Length;

    /// <summary>Row-based first fit. Frames within one sheet are all reasonably near
    /// the same size, so this wastes almost nothing without needing a bin packer.</summary>
    private static List<(int Index, int Page, Rectangle Source)> Pack(IndexedImage[] images)
    {
        var placed = new List<(int, int, Rectangle)>();
        int page = 0;
        int x = 0;
        int y = 0;
        int rowHeight = 0;

        for (int i = 0; i < images.Length; i++)
        {
            IndexedImage image = images[i];
            if (image.IsEmpty)
            {
                continue;
            }

            // The gutter goes on both sides, so a 30x30 frame takes a 32x32 cell and its rect
            // starts one pixel in.
            int width = image.Width + Padding * 2;
            int height = image.Height + Padding * 2;
            if (width > PageSize || height > PageSize)
            {
                throw new InvalidOperationException(
                    $"Sprite {i} ({image.Width}x{image.Height}) does not fit in a {PageSize} texture.");
            }

            // A full row wraps first; if the new row would run off the bottom, the next check
            // starts a fresh page.
            if (x + width > PageSize)
            {
                x = 0;
                y += rowHeight;
                rowHeight = 0;
            }
            if (y + height > PageSize)
            {
                page++;
                x = 0;
                y = 0;
                rowHeight = 0;
            }

            // Placements keep sheet order, so frames on one page are contiguous and pages are
            // numbered from 0 with no gaps.
            placed.Add((i, page, new Rectangle(x + Padding, y + Padding, image.Width, image.Height)));
            x += width;
            rowHeight = Math.Max(rowHeight, height);
        }

        return placed;
    }

    private void DisposePages()
    {
        foreach (Texture2D page in _pages)
        {
            page.Dispose();
        }
        _pages.Clear();
    }
}
