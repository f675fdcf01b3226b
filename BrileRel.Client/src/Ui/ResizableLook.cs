using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Formats;

namespace BrileRel.Client.Ui;

/// <summary>
/// The shared delineation of the original's resizable windows: the 40px
/// border frame that surrounds them, plus the fills, bevelled boxes and
/// sprite helpers the surfaces use, and the tree-panel palette.
/// </summary>
internal sealed class ResizableLook : IDisposable
{
    /// The frame ring's outward offset from the window bounds, in pixels.
    private const int BorderOffset = 9;
    /// The 40-pixel frame's piece pitch in pixels.
    private const int BorderSize = 40;
    private readonly SpriteAtlas? _borders;
    private readonly SpriteAtlas? _tree;
    private readonly Texture2D _pixel;

    /// A palette transcribed from the reference window's pixel readout
    /// (0-255), the tree's resting background.
    public static readonly Color PanelDefault = new(154, 146, 198);
    /// The tree's hovered-header background.
    public static readonly Color SettingHover = new(133, 128, 183);
    /// A tree header's disabled-scope background.
    public static readonly Color Disabled = new(127, 123, 149);
    /// The tree window's title text.
    public static readonly Color Title = new(174, 166, 218);

    public ResizableLook(GraphicsDevice device, Palette palette)
    {
        var sheet = AuxSprites.Load();
        // Without the aux sheet, _borders stays null and every border draw becomes a no-op.
        _borders = sheet != null ? new SpriteAtlas(device, sheet, palette, 1) : null;
        // The tree panels' emblems draw from their own sheet and palette;
        // without them the atlas stays absent.
        var tree = AuxSprites.LoadTree();
        // Item1 is the sheet and Item2 is its palette.
        _tree = tree is { } loaded ? new SpriteAtlas(device, loaded.Item1, loaded.Item2, 1) : null;
        _pixel = new Texture2D(device, 1, 1);
        // A 1×1 white texture, stretched and tinted by the draw colour, serves every fill.
        _pixel.SetData(new[] { Color.White });
    }

    /// Draws one of the tree sheet's emblems at a tree panel's top-left (a
    /// no-op when the tree's sheet is absent).
    public void DrawTreeIcon(SpriteBatch batch, int sprite, int x, int y)
    {
        _tree?.Draw(batch, sprite, x, y, Color.White);
    }

    /// Draws one sprite of the border sheet (a no-op when the sheet is
    /// absent).
    public void DrawAux(SpriteBatch batch, int sprite, int x, int y)
    {
        _borders?.Draw(batch, sprite, x, y, Color.White);
    }

    /// A flat colour fill.
    public void Fill(SpriteBatch batch, Rectangle area, Color colour) => batch.Draw(_pixel, area, colour);

    /// Whether the border sheet loaded, the invariant behind
    /// <see cref="DrawWindow"/> (a host without it draws the fill alone).
    public bool IsAvailable => _borders != null;

    /// The window delineation: the filled face, then the 40px border
    /// surround around it.
    public void DrawWindow(SpriteBatch batch, Rectangle area, Color colour)
    {
        batch.Draw(_pixel, area, colour);
        DrawFrame(batch, area);
    }

    /// The bare 40-pixel frame ring around <c>area</c>, with no fill of its
    /// own, for surfaces whose face rides under their translucency, such as
    /// the modal page.
    public void DrawFrame(SpriteBatch batch, Rectangle area)
    {
        var borders = _borders;
        if (borders is null)
        {
            return;
        }
        // The left and top edges sit nine pixels outside the area, while the right and bottom
        // pieces start at the area's own edge.
        int left = area.X - BorderOffset, top = area.Y - BorderOffset;
        int right = area.X + area.Width, bottom = area.Y + area.Height;
        int rightCorner = area.X + area.Width - BorderSize, bottomCorner = area.Y + area.Height - BorderSize;
        // Edge pieces stop short of the corners. Example: X = 100 and Width = 200 give corners at
        // x = 91 and 260, top pieces at 140, 180 and 220, and right pieces at x = 300.
        for (int x = area.X + BorderSize; x <= rightCorner - 1; x += BorderSize)
        {
            borders.Draw(batch, 11, x, top, Color.White);
            borders.Draw(batch, 16, x, bottom, Color.White);
        }
        for (int y = area.Y + BorderSize; y <= bottomCorner - 1; y += BorderSize)
        {
            borders.Draw(batch, 13, left, y, Color.White);
            borders.Draw(batch, 14, right, y, Color.White);
        }
        // Corners are drawn after the edges so they cover any overlap.
        borders.Draw(batch, 10, left, top, Color.White);
        borders.Draw(batch, 12, rightCorner, top, Color.White);
        borders.Draw(batch, 15, left, bottomCorner, Color.White);
        borders.Draw(batch, 17, rightCorner, bottomCorner, Color.White);
    }

    /// Draws a bevelled colour box: a flat fill inside a one-pixel edge. A
    /// raised box has its highlight above and left and its shadow below and
    /// right; a lowered box has them the other way round. When
    /// <paramref name="label"/> is too wide for the cell it wraps. Lines past
    /// the second join the second line, and each line is clipped to the cell
    /// and trails off with '...'.
    public void DrawBevel(SpriteBatch batch, Rectangle area, Color colour, bool lowered, string? label = null, TextRenderer? font = null, Color? tint = null, Color? highlight = null, Color? shadow = null, bool leftAligned = false)
    {
        // By default each channel shifts by 60, clamped to 0–255. PanelDefault gives a highlight
        // of (214, 206, 255) and a shadow of (94, 86, 138).
        var high = highlight ?? Shade(colour, 60);
        var low = shadow ?? Shade(colour, -60);
        if (lowered)
        {
            // High fills everything, then low covers all but the last column and row. That leaves
            // the highlight at the bottom and right.
            batch.Draw(_pixel, area, high);
            batch.Draw(_pixel, new Rectangle(area.X, area.Y, area.Width - 1, area.Height - 1), low);
        }
        else
        {
            // Low is drawn shifted one pixel down-right, then high over the top-left. That leaves
            // the highlight above and left.
            batch.Draw(_pixel, new Rectangle(area.X + 1, area.Y + 1, area.Width - 1, area.Height - 1), low);
            batch.Draw(_pixel, new Rectangle(area.X, area.Y, area.Width - 1, area.Height - 1), high);
        }
        // The face covers all but a one-pixel ring.
        batch.Draw(_pixel, new Rectangle(area.X + 1, area.Y + 1, area.Width - 2, area.Height - 2), colour);
        if (label != null && font != null)
        {
            // The label wraps only when it is too wide and the box can hold two lines plus two
            // pixels. Otherwise the single line is clipped. The 4 leaves a two-pixel margin on
            // each side.
            var lines = font.Measure(label).Width <= area.Width - 4 || area.Height < font.LineHeight * 2 + 2
                ? new List<string> { label }
                : MapViewScreen.WrapToWidth(label, area.Width - 4, text => font.Measure(text).Width).ToList();
            if (lines.Count > 2)
            {
                // More than two lines fold into two: the rest joins the
                // second line, which the clip below trails off.
                lines = new List<string>(2) { lines[0], string.Join(' ', lines.Skip(1)) };
            }
            // Lines centre vertically. Example: a height of 30, a line height of 12 and two lines
            // put the first line at Y + 4.
            int topLine = area.Y + 1 + (area.Height - lines.Count * font.LineHeight) / 2;
            foreach (var line in lines)
            {
                string printed = ClipLine(line, area.Width - 4, text => font.Measure(text).Width);
                font.Draw(batch, printed, new Vector2(area.X + 2 + (leftAligned ? 0 : (area.Width - 4 - font.Measure(printed).Width) / 2), topLine), tint: tint);
                topLine += font.LineHeight;
            }
        }
    }

    /// Clips <c>line</c> to <c>limit</c> pixels, trailing off with '...'. It
    /// budgets room for the ellipsis plus one more character.
    public static string ClipLine(string line, int limit, Func<string, int> width)
    {
        if (width(line) <= limit)
        {
            return line;
        }
        // Example: a limit of 100 with "..._" measuring 20 drops characters until the rest fits in
        // 80. A line that never fits shrinks to empty and returns just "...".
        int budget = limit - width("..._");
        while (line.Length > 0 && width(line) > budget)
        {
            line = line[..^1];
        }
        return line + "...";
    }

    /// Shifts each channel by <c>by</c> (the hilight/shadow rule).
    public static Color Shade(Color colour, int by) => new(
        Math.Clamp(colour.R + by, 0, 255),
        Math.Clamp(colour.G + by, 0, 255),
        Math.Clamp(colour.B + by, 0, 255));

    public void Dispose()
    {
        // The look owns its pixel texture and both atlases.
        _pixel.Dispose();
        _borders?.Dispose();
        _tree?.Dispose();
    }
}
