namespace BrileRel.Client.Ui.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The informational screens share one renderer: a white panel inside the frame, the
/// text wrapped to the font's real widths from (15,15), an 18x18 Close button at
/// (z-28, z-28) offering sprites 19 (normal) and 20 (hovered), and frame sprites along
/// the edges with x/y steps of 4.
/// </summary>
internal sealed class InformationScreen
{
    private const int TextWidth = 300;
    private const int Margin = 15;
    private const int Bottom = 33;

    /// <summary>
    /// Before Measure the height is 48, which is the 15 top margin plus the 33 bottom with no text
    /// lines.
    /// </summary>
    public Point Size { get; private set; } = new(330, 48);
    private string? _pressed;

    /// <summary>The frame sprites and their font must both be present.</summary>
    public static bool IsAvailable(IWindowHost host)
    {
        OriginalGraphics? graphics = host.Graphics;
        return graphics != null
            && graphics.Sheet("PULLDV", "MPALETTE", "DATA") != null
            && graphics.Font("FONT00V", "MPALETTE") != null;
    }

    /// <summary>Sizes the window's height to the wrapped text.</summary>
    public void Measure(IWindowHost host, IReadOnlyList<string> paragraphs)
    {
        // Callers check IsAvailable first; the ! assumes the font is present.
        TextRenderer font = host.Graphics.Font("FONT00V", "MPALETTE")!;
        int lines = paragraphs.Sum(paragraph => MapViewScreen.WrapToWidth(paragraph, TextWidth,
            text => font.Measure(text).Width).Count);
        // Width stays 330, which is 300 of text plus 15 on each side. Height for 4 lines at 12 px:
        // 15 + 48 + 33 = 96.
        Size = new Point(330, Margin + lines * font.LineHeight + Bottom);
    }

    /// <summary>
    /// Measured from the bottom-right corner, so it follows the height: at 330x96 it is (302, 68,
    /// 18, 18).
    /// </summary>
    private Rectangle CloseArea() => new(Size.X - 28, Size.Y - 28, 18, 18);

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse, IReadOnlyList<string> paragraphs)
    {
        OriginalGraphics graphics = host.Graphics;
        SpriteAtlas sheet = graphics.Sheet("PULLDV", "MPALETTE", "DATA")!;
        TextRenderer font = graphics.Font("FONT00V", "MPALETTE")!;
        int x = Size.X, y = Size.Y;
        // The white panel sits 4 px inside each edge, under the frame strip.
        batch.Draw(graphics.Pixel, new Rectangle(origin.X + 4, origin.Y + 4, x - 8, y - 8), Color.White);
        int line = origin.Y + Margin;
        // Wraps with the same width and measure as Measure, so the line count matches the sized
        // height.
        foreach (string paragraph in paragraphs)
            foreach (string text in MapViewScreen.WrapToWidth(paragraph, TextWidth, t => font.Measure(t).Width))
            {
                font.Draw(batch, text, new Vector2(origin.X + Margin, line), 1);
                line += font.LineHeight;
            }
        void Frame(int sprite, int px, int py) => sheet.Draw(batch, sprite, origin.X + px, origin.Y + py, Color.White);
        // Edge strips step 4 px up to x - 4. The corner sprites drawn afterwards cover the ends
        // where edges meet.
        for (int px = 4; px <= x - 4; px += 4)
        {
            Frame(12, px, 0);
            Frame(16, px, y - 4);
        }
        for (int py = 4; py <= y - 4; py += 4)
        {
            Frame(18, 0, py);
            Frame(14, x - 4, py);
        }
        Frame(11, 0, 0);                   // top left corner
        Frame(17, 0, y - 4);               // bottom left corner
        Frame(13, x - 4, 0);               // top right corner
        Frame(15, x - 4, y - 4);           // bottom right corner
        Rectangle close = CloseArea();
        // Hover is tested in window-local coordinates, the same space as CloseArea.
        Point cursor = new Point(mouse.X, mouse.Y) - origin;
        // The normal sprite is always drawn, and the hover sprite is drawn over it.
        Frame(19, close.X, close.Y);
        if (close.Contains(cursor))
            Frame(20, close.X, close.Y);
    }

    /// <summary>Close buttons act on release while the press began on them.</summary>
    public bool Clicked(Point local, MouseState mouse, MouseState previous)
    {
        // A press only records whether it began on Close and never counts as a click.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            _pressed = CloseArea().Contains(local) ? "close" : null;
            return false;
        }
        // A click needs the release edge, a press that began on Close, and the cursor still on
        // Close, so dragging off cancels it.
        bool clicked = mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed
            && _pressed == "close" && CloseArea().Contains(local);
        // Any released state forgets the press.
        if (mouse.LeftButton == ButtonState.Released)
            _pressed = null;
        return clicked;
    }
}
