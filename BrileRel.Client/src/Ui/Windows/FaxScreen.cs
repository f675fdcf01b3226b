/*
 * Draws a bitmap fax screen and turns mouse presses into button ids. IsAvailable checks that the
 * backdrop picture, sprite sheet and font all load; Draw needs that, because it dereferences them
 * without checks. Clicked stores the button under the cursor in _pressed when the left button goes
 * down, and Draw reads that field to show the held button pressed, so both must be called on one
 * instance. Both also take the FaxMessage, whose choices decide where choice buttons sit, so they
 * should be given the same message.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;

namespace BrileRel.Client.Ui.Windows;

internal sealed record FaxMessage(
    IReadOnlyList<string> Lines,
    IReadOnlyList<(string Text, bool Enabled, Action Action)> Choices);

/// <summary>Bitmap fax screen: the backdrop, keypad and control buttons shown pressed while
/// held, the message text and its choice buttons.</summary>
internal sealed class FaxScreen
{
    private static readonly Rectangle Close = new(598, 440, 26, 26);
    private static readonly Rectangle CancelCode = new(471, 349, 87, 20);
    private static readonly Rectangle Validate = new(474, 372, 91, 27);
    private static readonly Rectangle Correct = new(168, 348, 43, 10);
    private static readonly (string Key, Rectangle Area, int Sprite)[] Keys =
    [
        ("1", new(220, 348, 43, 10), 2), ("2", new(272, 348, 44, 10), 3), ("3", new(327, 348, 43, 10), 4),
        ("4", new(219, 358, 44, 10), 5), ("5", new(272, 358, 43, 10), 6), ("6", new(326, 358, 44, 10), 7),
        ("7", new(218, 370, 44, 11), 8), ("8", new(271, 370, 44, 11), 9), ("9", new(326, 370, 44, 11), 10),
        ("*", new(217, 382, 45, 12), 11), ("0", new(271, 382, 44, 11), 12), ("#", new(326, 382, 44, 11), 13),
    ];
    private const string Palette = "FAX01V";
    /// <summary>
    /// Id of the button under the cursor when the left button went down, or null when none was; it
    /// is cleared on release.
    /// </summary>
    private string? _pressed;

    public static bool IsAvailable(IWindowHost host)
    {
        var graphics = host.Graphics;
        return graphics is not null && graphics.Picture(Palette) is not null
            && graphics.Sheet("FAX02V", Palette, "QDATA", complex: true) is not null
            && graphics.Font("FONT51V", Palette) is not null;
    }

    /// <summary>
    /// Choices fill three 48-pixel slots from the bottom: with two choices, index 0 gets y
    /// 175+1*48=223 and index 1 gets 271, so the last choice always sits at 271.
    /// </summary>
    public static Rectangle ChoiceButton(int index, int count) => new(492, 175 + (index + 3 - count) * 48, 43, 43);

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse, FaxMessage? message)
    {
        var graphics = host.Graphics!;
        var sheet = graphics.Sheet("FAX02V", Palette, "QDATA", complex: true)!;
        var font = graphics.Font("FONT51V", Palette)!;
        var local = new Point(mouse.X, mouse.Y) - origin;
        bool held = mouse.LeftButton == ButtonState.Pressed;
        batch.Draw(graphics.Picture(Palette)!, origin.ToVector2(), Color.White);
        // A button shows pressed only while the mouse is held, it was the one pressed down on, and
        // the cursor is still over it.
        bool Pressed(string key, Rectangle area) => held && _pressed == key && area.Contains(local);
        void Button(string key, Rectangle area, int sprite)
        {
            if (Pressed(key, area))
                sheet.Draw(batch, sprite, origin.X + area.X, origin.Y + area.Y, Color.White);
        }

        Button("close", Close, 16);
        Button("cancel", CancelCode, 14);
        Button("validate", Validate, 15);
        Button("correct", Correct, 1);
        foreach (var (key, area, sprite) in Keys)
            Button("key" + key, area, sprite);
        if (message is null)
            return;
        // Message lines are centred in a 360-pixel column.
        int y = 40;
        foreach (string line in message.Lines)
        {
            // Blank lines still take a line of height, keeping gaps between paragraphs.
            if (string.IsNullOrWhiteSpace(line))
            {
                y += font.LineHeight;
                continue;
            }

            foreach (string wrappedLine in MapViewScreen.WrapToWidth(line, 360, text => font.Measure(text).Width))
            {
                // Each wrapped line is centred on its own width: a 100-pixel line starts at
                // 190+(360-100)/2=320.
                font.Draw(batch, wrappedLine, new Vector2(origin.X + 190 + (360 - font.Measure(wrappedLine).Width) / 2, origin.Y + y));
                y += font.LineHeight;
            }
        }
        for (int i = 0; i < message.Choices.Count; i++)
        {
            var (text, enabled, _) = message.Choices[i];
            var area = ChoiceButton(i, message.Choices.Count);
            // Sprite 19 marks a disabled choice, 18 a held one and 17 the normal state.
            sheet.Draw(batch, !enabled ? 19 : Pressed("choice" + i, area) ? 18 : 17, origin.X + area.X, origin.Y + area.Y, Color.White);
            int textY = area.Y + 15;
            // Choice text is left-aligned at x 190, wrapped to 300 pixels, and starts 15 pixels
            // below the top of its button.
            foreach (string line in MapViewScreen.WrapToWidth(text, 300, candidate => font.Measure(candidate).Width))
            {
                font.Draw(batch, line, new Vector2(origin.X + 190, origin.Y + textY));
                textY += font.LineHeight;
            }
        }
    }

    public string? Clicked(Point local, MouseState mouse, MouseState previous, FaxMessage? message)
    {
        string? hit = ButtonAt(local, message);
        // A press only records its target, and nothing is reported until the release.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            _pressed = hit;
            return null;
        }
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed)
            return null;
        string? pressed = _pressed;
        _pressed = null;
        // A release reports a button only if it lands on the one pressed, so dragging off before
        // releasing cancels the click.
        return pressed is not null && pressed == hit ? pressed : null;
    }

    private static string? ButtonAt(Point local, FaxMessage? message)
    {
        // The checks run in a fixed order and the first area that contains the point wins.
        if (Close.Contains(local)) return "close";
        if (CancelCode.Contains(local)) return "cancel";
        if (Validate.Contains(local)) return "validate";
        if (Correct.Contains(local)) return "correct";
        foreach (var key in Keys)
            if (key.Area.Contains(local))
                return "key" + key.Key;
        // Disabled choices are never hit, so pressing one records null and its release reports
        // nothing.
        for (int i = 0; message is not null && i < message.Choices.Count; i++)
            if (message.Choices[i].Enabled && ChoiceButton(i, message.Choices.Count).Contains(local))
                return "choice" + i;
        return null;
    }
}
