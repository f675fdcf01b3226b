/*
 * Draws the player's policy screen and turns mouse input on it into SetPolicyCommand submissions.
 * Knob positions come from the hospital's stored policy values through SliderX, and drag positions
 * go back to values through SliderValue, so no copy of the values is kept here. Only the drag and
 * press state lives in the instance fields between frames. Mouse gets each frame's button state
 * with the previous one and acts on press and release edges, and Draw reads the same fields to
 * show the dragged knob and the held close icon. Tooltip hit-tests the same rectangles on its own.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The real POLICY02 screen, POL01V and POL02V, with the player line of POLICIES.
/// The knob is dragged along its rail, acting on release, the close icon shows pressed while
/// held, the flags switch on release, the tooltips from TOOLTIP.SIM lines 230-235.</summary>
internal sealed class PolicyScreen
{
    private const string Palette = "POL01V";
    /// <summary>
    /// The knob being dragged. It is set by a press over the knob and cleared on release, and while
    /// it is set Mouse handles nothing else.
    /// </summary>
    private Slider? _dragging;
    /// <summary>
    /// Cursor x minus the knob's left edge at the moment of grabbing, so the knob keeps its place
    /// under the cursor instead of jumping its left edge to it.
    /// </summary>
    private int _grabOffset;
    /// <summary>
    /// Left edge of the knob in window-local pixels during a drag, clamped by Limits; Draw shows it
    /// in place of the stored value until the release submits it.
    /// </summary>
    private int _dragX;
    /// <summary>
    /// Holds "close", "allow", "prohibit" or null for the control the button went down on; a
    /// release acts only when it lands on that same control.
    /// </summary>
    private string? _pressed;

    /// <summary>
    /// True only when the picture, the icon sheet and both fonts all load; Draw dereferences each
    /// of them with !, so it relies on this having returned true.
    /// </summary>
    public static bool IsAvailable(IWindowHost host)
    {
        OriginalGraphics? graphics = host.Graphics;
        return graphics is not null
               && graphics.Picture(Palette) is not null
               && graphics.Sheet("POL02V", Palette, "QDATA", complex: true) is not null
               && graphics.Font("FONT74V", Palette) is not null
               && graphics.Font("FONT105V", Palette) is not null;
    }

    /// <summary>
    /// Maps a value to the knob's left edge: Left plus the floored share of Range that value minus
    /// Base makes of 1000. For SendHome at 500 this is 129 + floor(149.5) = 278. First throws for a
    /// policy with no slider.
    /// </summary>
    public static int SliderX(PolicyKind policy, int value)
    {
        Slider slider = Sliders.First(s => s.Policy == policy);
        return slider.Left + (int)Math.Floor((value - slider.Base) * slider.Range / 1000.0);
    }

    /// <summary>
    /// Inverse of SliderX, with rounding, so Left gives Base and Left + Range gives Base + 1000.
    /// For SendHome at x 278 this is round(149 * 1000 / 299) = 498, so 500 drawn at 278 reads back
    /// as 498.
    /// </summary>
    public static int SliderValue(PolicyKind policy, int x)
    {
        Slider slider = Sliders.First(s => s.Policy == policy);
        return slider.Base + (int)Math.Round((x - slider.Left) * 1000.0 / slider.Range);
    }

    /// <summary>
    /// Draws in layers with the background first, then the close icon and flag, then the knobs with
    /// their captions, and the section titles last.
    /// </summary>
    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        OriginalGraphics graphics = host.Graphics!;
        HospitalPolicies policies = host.Simulation.Hospitals[host.Player].Policies;

        batch.Draw(graphics.Picture(Palette)!, origin.ToVector2(), Color.White);
        SpriteAtlas icons = graphics.Sheet("POL02V", Palette, "QDATA", complex: true)!;
        Rendering.TextRenderer small = graphics.Font("FONT74V", Palette)!;
        Rendering.TextRenderer big = graphics.Font("FONT105V", Palette)!;
        void Text(string text, int x, int y) => big.Draw(batch, text, new Vector2(origin.X + x, origin.Y + y));

        // The pressed close icon, then each knob where its value puts it, then its caption.
        Point local = new Point(mouse.X, mouse.Y) - origin;
        if (mouse.LeftButton == ButtonState.Pressed && _pressed == "close" && Close.Contains(local))
            icons.Draw(batch, 6, origin.X + Close.X, origin.Y + Close.Y, Color.White);

        // The two flags show the one that is set.
        if (policies.StaffAllowedToMove)
            icons.Draw(batch, 4, origin.X + Allow.X, origin.Y + Allow.Y, Color.White);
        else
            icons.Draw(batch, 5, origin.X + Prohibit.X, origin.Y + Prohibit.Y, Color.White);

        foreach (Slider slider in Sliders)
        {
            int x = slider == _dragging ? _dragX : SliderX(slider.Policy, Value(policies, slider.Policy));
            icons.Draw(batch, slider.Sprite, origin.X + x, origin.Y + slider.Y, Color.White);
            // Takes the caption from string table 18 when texts are loaded, or else the fallback,
            // upper-cases it and centres it on the knob: with width 82 and a 40 pixel caption it
            // starts 21 pixels in.
            string caption = (host.Texts?.String(18, slider.Label) ?? slider.Fallback).ToUpperInvariant();
            (int width, _) = small.Measure(caption);
            small.Draw(batch, caption, new Vector2(origin.X + x + (slider.Width - width) / 2, origin.Y + slider.Y + 2));
        }

        // POLICYSTR 1-5 over the four sections.
        string title = host.Texts?.String(18, 1) ?? "Hospital policy";
        // Centres the title over a 300 pixel span from x 160; the section headings start flush at
        // x 161.
        Text(title, 160 + (300 - big.Measure(title).Width) / 2, 78);
        Text(host.Texts?.String(18, 2) ?? "Diagnosis procedure", 161, 100);
        Text(host.Texts?.String(18, 3) ?? "Diagnosis termination", 161, 181);
        Text(host.Texts?.String(18, 4) ?? "Staff rest", 161, 262);
        Text(host.Texts?.String(18, 5) ?? "Staff leave rooms", 161, 374);
    }

    /// <summary>
    /// Handles a press edge, an ongoing drag and a release edge in that order, and each branch
    /// returns, so one frame does only one of them.
    /// </summary>
    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous)
    {
        HospitalPolicies policies = host.Simulation.Hospitals[host.Player].Policies;

        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            // Hit-tests each knob at its current position with strict bounds, so edge pixels miss.
            // Where knobs overlap, the first in Sliders wins, which puts SendHome ahead of the
            // taller GuessCure knob on the same rail.
            _dragging = Sliders.FirstOrDefault(slider =>
            {
                int x = SliderX(slider.Policy, Value(policies, slider.Policy));
                return local.X > x && local.Y > slider.Y
                       && local.X < x + slider.Width && local.Y < slider.Y + slider.Height;
            });
            // No knob was hit, so this remembers which button went down; Allow is tested before
            // Prohibit because their rectangles share the column at x 395.
            if (_dragging is not null)
            {
                _dragX = SliderX(_dragging.Policy, Value(policies, _dragging.Policy));
                _grabOffset = local.X - _dragX;
            }
            else
                _pressed = Close.Contains(local) ? "close"
                    : Allow.Contains(local) ? "allow"
                    : Prohibit.Contains(local) ? "prohibit"
                    : null;
            return;
        }

        // Every frame of a drag moves the knob, the release frame included, so the value submitted
        // is where the button came up, clamped to the rail and to the paired knob.
        if (_dragging is { } knob)
        {
            (int minX, int maxX) = Limits(policies, knob);
            _dragX = Math.Clamp(local.X - _grabOffset, minX, maxX);
            // The release need not be an edge here, since no other branch runs while a knob is
            // held.
            if (mouse.LeftButton == ButtonState.Released)
            {
                host.Submit(new SetPolicyCommand(knob.Policy, SliderValue(knob.Policy, _dragX)));
                _dragging = null;
            }
            return;
        }

        // Clears _pressed before the checks, so a release off every control still ends the press.
        if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
        {
            string? pressed = _pressed;
            _pressed = null;
            if (pressed == "close" && Close.Contains(local))
            {
                host.PlaySound("no4.wav");
                host.Close(window);
            }
            else if (pressed == "allow" && Allow.Contains(local) || pressed == "prohibit" && Prohibit.Contains(local))
            {
                host.PlaySound("selectx.wav");
                // Stores 1 for allow and 0 for prohibit, and submits even when the flag already
                // has that value.
                host.Submit(new SetPolicyCommand(PolicyKind.StaffAllowedToMove, pressed == "allow" ? 1 : 0));
            }
        }
    }

    /// <summary>
    /// Returns the tip for the first region that contains the point, in the order checked, or null.
    /// The close icon and flags are tested before the larger section bands.
    /// </summary>
    public static string? Tooltip(IWindowHost host, Point local)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        if (Close.Contains(local))
            return Tip(230, "Close the policy screen");            // POLYDLG3
        if (Allow.Contains(local))
            return Tip(231, "Staff may leave their rooms to work where they are needed");   // POLYDLG6
        if (Prohibit.Contains(local))
            return Tip(232, "Staff stay in the rooms you put them in");                     // POLYDLG5
        // Corners takes edges, so this band is 318 by 55 pixels from 161, 119.
        if (Corners(161, 119, 479, 174).Contains(local))
            return Tip(233, "When patients are sent home or their cure is guessed");         // POLYDLG1
        if (Corners(161, 210, 479, 249).Contains(local))
            return Tip(234, "Diagnosis goes on until the doctors are this certain");         // POLYDLG0
        if (Corners(161, 285, 479, 324).Contains(local))
            return Tip(235, "How tired staff are before they rest in the staff room");       // POLYDLG2
        return null;
    }

    /// <summary>
    /// Gives the range of left edges a dragged knob may take, which is its whole rail, except that
    /// SendHome stops at the GuessCure knob and GuessCure at SendHome, so the knobs cannot cross on
    /// screen. With GuessCure at 700, the SendHome knob stops at x 338.
    /// </summary>
    private static (int Min, int Max) Limits(HospitalPolicies policies, Slider slider)
    {
        int min = slider.Left;
        int max = slider.Left + slider.Range;
        // The send home knob stops at the guess cure knob, and the converse.
        if (slider.Policy == PolicyKind.SendHome)
            max = SliderX(PolicyKind.GuessCure, policies.GuessCure);
        else if (slider.Policy == PolicyKind.GuessCure)
            min = SliderX(PolicyKind.SendHome, policies.SendHome);
        return (min, max);
    }

    /// <summary>
    /// The default arm serves GoToStaffRoom. Only slider policies are passed in.
    /// </summary>
    private static int Value(HospitalPolicies policies, PolicyKind policy) => policy switch
    {
        PolicyKind.SendHome => policies.SendHome,
        PolicyKind.GuessCure => policies.GuessCure,
        PolicyKind.StopProcedure => policies.StopProcedure,
        _ => policies.GoToStaffRoom,
    };

    /// <summary>
    /// Builds a Rectangle from left, top, right and bottom edges; its Contains then takes the left
    /// and top edges but not the right and bottom ones.
    /// </summary>
    private static Rectangle Corners(int left, int top, int right, int bottom)
        => new(left, top, right - left, bottom - top);

    /// <summary>Sprite, the knob's top, size, rail start, value range and base, and the
    /// caption string index with its fallback.</summary>
    private sealed record Slider(
        PolicyKind Policy, int Sprite, int Y, int Width, int Height,
        int Left, int Range, int Base, int Label, string Fallback);

    /// <summary>
    /// Sets the order of drawing and hit-testing. SendHome and GuessCure share the rail from x 129
    /// over 299 pixels. StopProcedure has Base 1000, so its rail spans values 1000 to 2000, and
    /// GoToStaffRoom spans 0 to 1000 over 250 pixels from 149.
    /// </summary>
    private static readonly Slider[] Sliders =
    [
        new(PolicyKind.SendHome, 1, 135, 82, 28, 129, 299, 0, 7, "Send home"),
        new(PolicyKind.GuessCure, 2, 119, 82, 44, 129, 299, 0, 6, "Guess cure"),
        new(PolicyKind.StopProcedure, 3, 210, 92, 28, 124, 299, 1000, 8, "Stop procedure"),
        new(PolicyKind.GoToStaffRoom, 3, 285, 92, 28, 149, 250, 0, 9, "Staff room"),
    ];

    /// <summary>
    /// Window-local hit rectangles for the close icon and the two flags; Allow and Prohibit overlap
    /// by one column at x 395.
    /// </summary>
    private static readonly Rectangle Close = new(607, 447, 26, 26);
    private static readonly Rectangle Allow = new(348, 379, 48, 17);
    private static readonly Rectangle Prohibit = new(395, 379, 48, 17);
}
