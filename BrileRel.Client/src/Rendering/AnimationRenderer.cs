using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Formats;

namespace BrileRel.Client.Rendering;

/// <summary>
/// Draws a creature's animation: a frame is a stack of sprites from the sprite sheet.
/// </summary>
internal sealed class AnimationRenderer : IDisposable
{
    /// <summary>
    /// Element flag bits. With both alpha bits set, the element is not drawn. Alpha50 draws at half
    /// strength and Alpha75 at a quarter.
    /// </summary>
    private const byte FlipHorizontal = 1;
    private const byte FlipVertical = 2;
    private const byte Alpha50 = 4;
    private const byte Alpha75 = 8;
    /// <summary>
    /// The layer that IsVisible also shows at an id four above the element's own.
    /// </summary>
    private const int HeadLayer = 5;

    private readonly SpriteAtlas _sprites;

    /// <summary>Ticks in one cycle of the wobble.</summary>
    public const int JellyPeriod = 540;

    /// <summary>Ticks at the start of each cycle during which the wobble shows.</summary>
    public const int JellyDuration = 90;

    // Columns outside the band are not drawn; the full int range means no clip.
    private int _clipLeft = int.MinValue;
    private int _clipRight = int.MaxValue;

    public AnimationRenderer(GraphicsDevice device, AnimationSet animations, SpriteSheet sprites,
        Palette palette, int scale = 1)
    {
        Animations = animations;
        _sprites = new SpriteAtlas(device, sprites, palette, scale);
    }

    public AnimationSet Animations { get; }
    public int Scale => _sprites.Scale;

    public void SetScale(int scale) => _sprites.SetScale(scale);

    /// <summary>
    /// Draws a frame with the point <paramref name="x"/>, <paramref name="y"/>
    /// at the frame's own origin. Mirroring keeps the origin and swaps the sprites side for side.
    /// </summary>
    public void DrawFrame(SpriteBatch batch, int frame, int x, int y, ReadOnlySpan<byte> layers, bool flipHorizontally = false)
        => DrawFrame(batch, frame, x, y, layers, flipHorizontally, Color.White);

    /// <summary>
    /// Draws a frame as <see cref="DrawFrame(SpriteBatch, int, int, int, ReadOnlySpan{byte}, bool)"/>
    /// does, tinted with <paramref name="tint"/>.
    /// </summary>
    public void DrawFrame(SpriteBatch batch, int frame, int x, int y, ReadOnlySpan<byte> layers, bool flipHorizontally, Color tint)
        => DrawFrame(batch, frame, x, y, layers, flipHorizontally, tint, int.MinValue, int.MaxValue);

    /// <summary>
    /// Draws a frame showing only the rows from <paramref name="top"/> up to <paramref name="bottom"/>.
    /// </summary>
    public void DrawFrameRows(SpriteBatch batch, int frame, int x, int y, ReadOnlySpan<byte> layers,
        bool flipHorizontally, int top, int bottom)
        => DrawFrame(batch, frame, x, y, layers, flipHorizontally, Color.White, top, bottom);

    /// <summary>
    /// How many frames an animation runs and the rows its art reaches across all of them.
    /// </summary>
    public (int Frames, int Top, int Bottom) Extent(int animation, ReadOnlySpan<byte> layers)
    {
        // Frames are walked from the animation's first frame, frame by frame with Advance.
        int first = Animations.FirstFrame(animation);
        int frames = Animations.Length(first);
        int top = int.MaxValue;
        int bottom = int.MinValue;
        for (int frame = 0; frame < frames; frame++)
        {
            foreach (var e in Animations.Elements(Animations.Advance(first, frame)))
            {
                int height = _sprites.HeightOf(e.Sprite);
                // A layered element counts only when its layer is set to it.
                if (e.LayerId != 0 && (e.Layer >= layers.Length ? 0 : layers[e.Layer]) != e.LayerId)
                    continue;
                // Sprites with no height add nothing to the extent.
                if (height == 0)
                    continue;
                top = Math.Min(top, e.Y);
                // Bottom is one row past the sprite's last row plus one: Y -40 with height 30
                // gives top -40, bottom -9. With no counted elements the result stays (frames,
                // int.MaxValue, int.MinValue).
                bottom = Math.Max(bottom, e.Y + height + 1);
            }
        }
        return (frames, top, bottom);
    }

    /// <summary>
    /// Like <see cref="DrawFrame(SpriteBatch, int, int, int, ReadOnlySpan{byte}, bool)"/>, with the
    /// layered sprites wobbling sideways row by row for the first <see cref="JellyDuration"/> ticks
    /// of every <see cref="JellyPeriod"/>.
    /// </summary>
    public void DrawFrameJelly(SpriteBatch batch, int frame, int x, int y, ReadOnlySpan<byte> layers,
        bool flipHorizontally, long effectTicks)
    {
        // The phase within the cycle. For example, effectTicks 1100 gives t 20, which lies inside
        // the 90-tick wobble.
        int t = (int)(effectTicks % JellyPeriod);
        if (t >= JellyDuration)
        {
            DrawFrame(batch, frame, x, y, layers, flipHorizontally);
            return;
        }
        // At most two pixels, easing in at the start and out at the end.
        int amplitude = Math.Min(t, Math.Min(JellyDuration - t, 2));
        foreach (var element in Animations.Elements(frame))
        {
            if (!IsVisible(element, layers))
                continue;
            int width = _sprites.WidthOf(element.Sprite);
            if (width == 0)
                continue;
            // Mirroring the frame toggles each element's own mirror bit, so an element already
            // mirrored is drawn unmirrored.
            byte flags = flipHorizontally ? (byte)(element.Flags ^ FlipHorizontal) : element.Flags;
            if ((flags & (Alpha50 | Alpha75)) == (Alpha50 | Alpha75))
                continue;
            int height = _sprites.HeightOf(element.Sprite);
            // Mirrored, the element's span is reflected about x. For x 100, X 10 and width 20, it
            // moves from 110..130 to 70..90.
            int drawX = flipHorizontally ? x - element.X - width : x + element.X;
            SpriteEffects effects = SpriteEffects.None;
            if ((flags & FlipHorizontal) != 0) effects |= SpriteEffects.FlipHorizontally;
            if ((flags & FlipVertical) != 0) effects |= SpriteEffects.FlipVertically;
            Color tint = ((flags & Alpha50) != 0) ? Color.White * 0.5f
                       : ((flags & Alpha75) != 0) ? Color.White * 0.25f
                       : Color.White;
            int top = y + element.Y;
            // Plain sprites are drawn whole; layered ones in bands of rows that share one sideways
            // offset.
            if (element.Layer == 0 && element.LayerId == 0)
            {
                DrawSprite(batch, element.Sprite, new Vector2(drawX, top), tint, effects, int.MinValue, int.MaxValue);
                continue;
            }
            int band = 0;
            int previous = 0;
            // Row runs up to height inclusive so the last band is always drawn. The sway repeats
            // every 16 rows and its phase cycles every 50 ticks.
            for (int row = 0; row <= height; row++)
            {
                int sway = (int)Math.Round(Math.Sin(((row / 16.0) + (effectTicks % 50) / 50.0) * 2 * Math.PI) * amplitude);
                if (sway != previous || row == height)
                {
                    if (row > band)
                        DrawSprite(batch, element.Sprite, new Vector2(drawX + previous, top), tint, effects, top + band, top + row);
                    band = row;
                    previous = sway;
                }
            }
        }
    }

    private void DrawFrame(SpriteBatch batch, int frame, int x, int y, ReadOnlySpan<byte> layers, bool flipHorizontally, Color tint, int top, int bottom)
    {
        foreach (var element in Animations.Elements(frame))
        {
            if (!IsVisible(element, layers))
                continue;

            int width = _sprites.WidthOf(element.Sprite);
            if (width == 0)
                continue;

            byte flags = flipHorizontally ? (byte)(element.Flags ^ FlipHorizontal) : element.Flags;
            if ((flags & (Alpha50 | Alpha75)) == (Alpha50 | Alpha75))
                continue; // both alpha bits: not drawn

            int draw_x = flipHorizontally ? x - element.X - width : x + element.X;

            SpriteEffects effects = SpriteEffects.None;
            if ((flags & FlipHorizontal) != 0) effects |= SpriteEffects.FlipHorizontally;
            if ((flags & FlipVertical) != 0) effects |= SpriteEffects.FlipVertically;

            Color elementTint = ((flags & Alpha50) != 0) ? tint * 0.5f
                              : ((flags & Alpha75) != 0) ? tint * 0.25f
                              : tint;
            // The element's alpha scales the caller's tint rather than replacing it.
            DrawSprite(batch, element.Sprite, new Vector2(draw_x, y + element.Y), elementTint, effects, top, bottom);
        }
    }

    /// <summary>
    /// Whether a point lies on an opaque pixel of one of the frame's visible sprites.
    /// </summary>
    public bool HitTest(int frame, int x, int y, ReadOnlySpan<byte> layers, bool flipHorizontally,
        int px, int py)
    {
        // Elements are tested in frame order; the first opaque hit wins.
        foreach (var element in Animations.Elements(frame))
        {
            if (!IsVisible(element, layers))
                continue;
            int width = _sprites.WidthOf(element.Sprite);
            int height = _sprites.HeightOf(element.Sprite);
            if (width == 0 || height == 0)
                continue;

            byte flags = flipHorizontally ? (byte)(element.Flags ^ FlipHorizontal) : element.Flags;
            if ((flags & (Alpha50 | Alpha75)) == (Alpha50 | Alpha75))
                continue; // both alpha bits: not drawn

            int drawX = flipHorizontally ? x - element.X - width : x + element.X;
            int drawY = y + element.Y;
            int fx = px - drawX;
            int fy = py - drawY;
            // Sprite bounds are half-open: a point at drawX + width is outside.
            if (fx < 0 || fy < 0 || fx >= width || fy >= height)
                continue;

            // Map the point back into the unmirrored sprite.
            if ((flags & FlipHorizontal) != 0)
                fx = width - 1 - fx;
            if ((flags & FlipVertical) != 0)
                fy = height - 1 - fy;

            // A pixel value of 255 counts as empty.
            if (_sprites.Sheet[element.Sprite][fx, fy] != 255)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Hides every column outside the half-open band <paramref name="left"/>..<paramref name="right"/>.
    /// </summary>
    public void SetColumnClip(int left, int right)
    {
        _clipLeft = left;
        _clipRight = right;
    }

    public void ClearColumnClip()
    {
        _clipLeft = int.MinValue;
        _clipRight = int.MaxValue;
    }

    public void Dispose() => _sprites.Dispose();

    private void DrawSprite(SpriteBatch batch, int sprite, Vector2 position, Color tint, SpriteEffects effects, int top, int bottom)
    {
        // Without a column clip, the row band goes straight to the atlas.
        if (_clipLeft == int.MinValue && _clipRight == int.MaxValue)
        {
            // No column clip: the whole sprite, or only the rows asked for.
            if (top == int.MinValue && bottom == int.MaxValue)
                _sprites.Draw(batch, sprite, position, tint, effects);
            else
                _sprites.DrawRows(batch, sprite, position, tint, effects, top, bottom);
            return;
        }
        // Columns come from the clip; unbounded rows are clamped so the rectangle's height cannot
        // overflow.
        int clampedTop = Math.Max(top, -1_000_000);
        int clampedBottom = Math.Min(bottom, 1_000_000);
        _sprites.DrawCropped(batch, sprite, position, tint, effects,
            new Rectangle(_clipLeft, clampedTop, _clipRight - _clipLeft, clampedBottom - clampedTop));
    }

    /// <summary>
    /// An element without a layer id always shows; one with an id shows only when its layer is set
    /// to that id.
    /// </summary>
    private static bool IsVisible(AnimationElement element, ReadOnlySpan<byte> layers)
    {
        // With no layer id the element shows whatever its layer holds.
        if (element.LayerId == 0)
            return true;
        // For example, an element with id 3 on the head layer shows when that layer is set to 3 or
        // to 7.
        int current = element.Layer < layers.Length ? layers[element.Layer] : 0;
        // On the head layer an element also shows when the layer is set four above its id.
        return current == element.LayerId
            || (element.Layer == HeadLayer && current - 4 == element.LayerId);
    }
}
