using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;

namespace BrileRel.Client.Ui;

/// <summary>
/// The shared drawing, hit-testing and click handling for dialogs made of
/// <see cref="DialogPanel"/>s that sit directly on the resizable window.
/// </summary>
internal sealed class ResizablePanels
{
    /// <summary>The panel that holds the last mouse-button press, to match the release against.</summary>
    private int? _pressed;

    /// <summary>
    /// Which button made the pending press, so only a release of that same button can fire it, and
    /// the handler gets -1 or +1.
    /// </summary>
    private bool _pressedRight;

    /// <summary>
    /// Whether the resizable frame look and the dialog font are both loaded,
    /// so a caller can fall back to its own look otherwise.
    /// </summary>
    public static bool IsAvailable(IWindowHost host)
    {
        OriginalGraphics? graphics = host.Graphics;
        return graphics is not null
            && graphics.Resizable is not null
            && graphics.Font("FONT01V", "MPALETTE") is not null;
    }

    /// <summary>The dialog font every draw routine of the group uses.</summary>
    public static Rendering.TextRenderer? Font(IWindowHost host) =>
        host.Graphics.Font("FONT01V", "MPALETTE");

    /// <summary>
    /// Draw the window frame at the given origin and size and every panel on
    /// it. The panels lie in window-local coordinates and are offset by
    /// <paramref name="origin"/>. A panel held down under the mouse is drawn
    /// with its bevel flipped.
    /// </summary>
    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, Point size, IReadOnlyList<DialogPanel> panels, MouseState mouse, Color? colour = null)
    {
        ResizableLook look = host.Graphics.Resizable!;
        TextRenderer font = Font(host)!;
        look.DrawWindow(batch, new Rectangle(origin, size), colour ?? ResizableLook.PanelDefault);
        // Panel areas are window-local, so the pointer is moved into that frame before
        // hit-testing.
        Point local = new Point(mouse.X, mouse.Y) - origin;
        bool held = mouse.LeftButton == ButtonState.Pressed || mouse.RightButton == ButtonState.Pressed;
        for (int i = 0; i < panels.Count; i++)
        {
            DialogPanel panel = panels[i];
            Rectangle area = new(origin + panel.Area.Location, panel.Area.Size);
            // Only the panel holding the press looks pushed, and only while the pointer stays over
            // it. Flipping the bevel rather than setting it makes a sunken, switched-on button
            // rise while pressed.
            bool down = held && _pressed == i && panel.Area.Contains(local);
            look.DrawBevel(
                batch, area, panel.Colour, panel.Lowered != down,
                panel.Label, font, tint: panel.Tint, highlight: panel.Highlight, shadow: panel.Shadow,
                leftAligned: panel.LeftAligned);
        }
    }

    /// <summary>
    /// Press and release handling: a press notes the panel under the pointer,
    /// and a release of the same button over that panel plays the click sound
    /// and fires its handler, so a press dragged away onto another button
    /// does not fire. The handler receives -1 for the right button and +1
    /// for the left.
    /// </summary>
    public void Mouse(IWindowHost host, IReadOnlyList<DialogPanel> panels, Point local, MouseState mouse, MouseState previous)
    {
        bool left = mouse is { LeftButton: ButtonState.Pressed } && previous.LeftButton == ButtonState.Released;
        bool right = mouse is { RightButton: ButtonState.Pressed } && previous.RightButton == ButtonState.Released;
        // A new press replaces any pending one, even of the other button; with both pressed in one
        // frame, the right button wins. Returning keeps a press from counting as a release in the
        // same frame.
        if (left || right)
        {
            _pressed = ButtonAt(panels, local);
            _pressedRight = right;
            return;
        }
        // A release of the other button is ignored and leaves the press pending.
        if ((_pressedRight
            ? mouse.RightButton == ButtonState.Released && previous.RightButton == ButtonState.Pressed
            : mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
            == false)
        {
            return;
        }
        int? pressed = _pressed;
        // The press is used up whether or not it fires.
        _pressed = null;
        // Requiring ButtonAt to return the same index also keeps the lookup in range if the panel
        // list shrank.
        if (pressed is not null
            && ButtonAt(panels, local) == pressed
            && panels[pressed.Value].Click is { } click)
        {
            host.PlaySound("selectx.wav");
            click(_pressedRight ? -1 : 1);
        }
    }

    /// <summary>The tooltip of the topmost panel under the pointer, if any.</summary>
    public static string? Tooltip(IReadOnlyList<DialogPanel> panels, Point local) =>
        panels.LastOrDefault(panel => panel.Tooltip is not null && panel.Area.Contains(local)) is { } hit
            ? hit.Tooltip
            : null;

    /// <summary>
    /// The centre of the <paramref name="nth"/> (1-based) clickable panel
    /// whose label matches the text, case-insensitively; a trailing '*'
    /// matches by prefix.
    /// </summary>
    public static Point? FindButton(IReadOnlyList<DialogPanel> panels, string text, int nth)
    {
        bool prefix = text.EndsWith('*');
        string wanted = prefix ? text[..^1] : text;
        List<DialogPanel> matches = panels.Where(panel => panel.Click is not null && panel.Label is { } label
            && (prefix ? label.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)
                : label.Equals(wanted, StringComparison.OrdinalIgnoreCase))).ToList();
        // nth must be 1 or more; fewer matches than nth gives null.
        return matches.Count < nth ? null : matches[nth - 1].Area.Center;
    }

    private static int? ButtonAt(IReadOnlyList<DialogPanel> panels, Point local)
    {
        // Searching from the end lets the topmost, last-drawn panel win where areas overlap, as
        // Tooltip does. Panels without a handler, such as disabled buttons, are never hit.
        for (int i = panels.Count - 1; i >= 0; i--)
        {
            if (panels[i].Click is not null && panels[i].Area.Contains(local))
            {
                return i;
            }
        }
        return null;
    }
}
