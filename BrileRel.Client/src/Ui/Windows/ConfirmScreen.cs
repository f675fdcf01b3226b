/*
 * Lays out, draws and hit-tests a yes/no confirmation dialog built from the REQ04V sheet and the
 * FONT01V font. Measure must run for a question before Draw, because it sets how many 11-pixel
 * middle strips sit between the top and the bottom. LastY, the button rectangles and Size all
 * follow from that count. Clicked remembers across frames which button a press began on, and Draw
 * reads the same state to show that button pressed.
 */
namespace BrileRel.Client.Ui.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using System;

/// <summary>
/// The framed yes/no dialog: a top, as many middle strips as the wrapped question
/// needs, a bottom, and Cancel and OK buttons with pressed sprites.
/// </summary>
internal sealed class ConfirmScreen
{
    private const int TextWidth = 153;

    private int _middles = 1;
    /// <summary>
    /// Top of the bottom strip: with one middle strip it is 33, which gives a Size of 183 by 96.
    /// </summary>
    private int LastY => 22 + _middles * 11;
    private string? _pressed;

    public Point Size => new(167 + 16, LastY + 63);

    public static bool IsAvailable(IWindowHost host)
    {
        OriginalGraphics? graphics = host.Graphics;
        return graphics != null
            && graphics.Sheet("REQ04V", "MPALETTE", "QDATA") != null
            && graphics.Font("FONT01V", "MPALETTE") != null;
    }

    public void Measure(IWindowHost host, string question)
    {
        TextRenderer font = host.Graphics.Font("FONT01V", "MPALETTE")!;
        int lines = MapViewScreen.WrapToWidth(question, TextWidth, text => font.Measure(text).Width).Count;
        // Rounds the text height up to whole strips and never gives fewer than one; for example, 3
        // lines at a line height of 8 give 24/11, so 3 strips and a LastY of 55.
        _middles = Math.Max(1, (int)Math.Ceiling(lines * font.LineHeight / 11.0));
    }

    private Rectangle CancelArea => new(8, LastY + 20, 82, 34);
    /// <summary>
    /// The two hit areas meet at x 90 without overlapping, so a point matches at most one of them.
    /// </summary>
    private Rectangle OkArea => new(90, LastY + 20, 82, 34);

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse, string question)
    {
        OriginalGraphics graphics = host.Graphics;
        SpriteAtlas sheet = graphics.Sheet("REQ04V", "MPALETTE", "QDATA")!;
        TextRenderer font = graphics.Font("FONT01V", "MPALETTE")!;
        Point cursor = new Point(mouse.X, mouse.Y) - origin;
        bool down = mouse.LeftButton == ButtonState.Pressed;
        void Sprite(int index, int x, int y) => sheet.Draw(batch, index, origin.X + x, origin.Y + y, Color.White);
        Sprite(357, 0, 0);
        for (int i = 0; i < _middles; i++)
            Sprite(358, 0, 22 + i * 11);
        Sprite(359, 0, LastY);
        // The pressed sprite shows only while the button is held, the press began on that button,
        // and the pointer is still over it.
        Sprite(down && _pressed == "cancel" && CancelArea.Contains(cursor) ? 361 : 360, 0, LastY + 10);
        Sprite(down && _pressed == "ok" && OkArea.Contains(cursor) ? 363 : 362, 90, LastY + 10);
        int line = origin.Y + 17;
        foreach (string text in MapViewScreen.WrapToWidth(question, TextWidth, t => font.Measure(t).Width))
        {
            font.Draw(batch, text, new Vector2(origin.X + 17, line), 1);
            line += font.LineHeight;
        }
    }

    /// <summary>Clicking outside both buttons keeps the dialog open; a button acts on
    /// release when the press began on it. Returns "ok", "cancel", or null.</summary>
    public string? Clicked(Point local, MouseState mouse, MouseState previous)
    {
        // On the press edge only the button under the pointer is remembered, and nothing is
        // returned until release.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            _pressed = OkArea.Contains(local) ? "ok" : CancelArea.Contains(local) ? "cancel" : null;
            return null;
        }
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed)
            return null;
        string? pressed = _pressed;
        _pressed = null;
        return pressed == "ok" && OkArea.Contains(local) ? "ok"
            : pressed == "cancel" && CancelArea.Contains(local) ? "cancel" : null;
    }

    public string? Tooltip(IWindowHost host, Point local) => OkArea.Contains(local)
        ? OriginalTooltips.Get(host, 87, "Confirm") : CancelArea.Contains(local)
        ? OriginalTooltips.Get(host, 86, "Cancel") : null;
}
