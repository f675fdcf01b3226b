/*
 * Draws the full-screen graphs dialog from the GRAPH01V picture, the GRAPH02V control sprites and
 * two fonts, and turns mouse clicks on its close, scale and pen buttons into actions. Draw samples
 * the player hospital's statistics through GraphWindow.Values, plots each shown line with
 * GraphWindow.Lines, spaces the value labels with PlaceLabels and marks the time axis. Mouse
 * records in _pressed which control a press began on and acts only when the release lands on that
 * same control. Draw reads the same field to show a pressed button. The scale and pen visibility
 * are static, so they carry over between instances.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Globalization;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Economy;
namespace BrileRel.Client.Ui.Windows;
/// <summary>The original GRAPH01V dialog, drawn over the whole screen.</summary>
internal sealed class GraphsScreen
{
    private const string Palette = "GRAPH01V";
    /// <summary>
    /// TopY and BottomY bound the plot, and their 268-pixel gap is the height Y scales to.
    /// </summary>
    private const int TopY = 85;
    private const int BottomY = 353;
    private const int RightX = 346;
    private const int Spacing = 25;
    private static readonly Rectangle Close = new(63, 384, 26, 26);
    private static readonly Rectangle Scale = new(371, 384, 65, 26);
    /// <summary>
    /// Top edge of each pen's button, which is 42 pixels square at x 590 (0x24E).
    /// </summary>
    private static readonly int[] PenY = [34, 86, 138, 190, 243, 295, 347, 400];
    /// <summary>
    /// Static, so a pen turned off stays off for every instance, including a newly created one.
    /// </summary>
    private static readonly bool[] Shown = Enumerable.Repeat(true, PenY.Length).ToArray();
    /// <summary>3 months, 2 years, 1 four years. The dialog starts at the monthly
    /// graph.</summary>
    private static int _scale = 3;
    /// <summary>
    /// The control a press began on: "close", "scale", "pen" plus its index, or null.
    /// </summary>
    private string? _pressed;
    /// <summary>
    /// Every asset that Draw loads with ! is checked here, so Draw expects this to have returned
    /// true.
    /// </summary>
    public static bool IsAvailable(IWindowHost host)
    {
        var graphics = host.Graphics;
        return graphics is not null
            && graphics.Picture(Palette) is not null
            && graphics.Sheet("GRAPH02V", Palette, "QDATA") is not null
            && graphics.Font("FONT01V", Palette) is not null
            && graphics.Font("FONT00V", Palette) is not null;
    }
    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        var graphics = host.Graphics!;
        var hospital = host.Simulation.Hospitals[host.Player];
        batch.Draw(graphics.Picture(Palette)!, origin.ToVector2(), Color.White);
        var controls = graphics.Sheet("GRAPH02V", Palette, "QDATA")!;
        var graphFont = graphics.Font("FONT01V", Palette)!;
        var smallFont = graphics.Font("FONT00V", Palette)!;
        var point = new Point(mouse.X, mouse.Y) - origin;
        var holding = mouse.LeftButton == ButtonState.Pressed;
        // A button shows its pressed sprite only while the mouse is held, the press began on that
        // button and the pointer is still over it.
        if (holding && _pressed == "close" && Close.Contains(point)) controls.Draw(batch, 3, origin.X + Close.X, origin.Y + Close.Y, Color.White);
        if (holding && _pressed == "scale" && Scale.Contains(point)) controls.Draw(batch, 2, origin.X + Scale.X, origin.Y + Scale.Y, Color.White);
        for (var line = 0; line < GraphWindow.Lines.Length; line++)
        {
            // Sprite 1 covers the button of a pen that is turned off.
            if (!Shown[line])
                controls.Draw(batch, 1, origin.X + 590, origin.Y + PenY[line], Color.White);
            // Falls back to the built-in label when there is no text table or it yields null.
            var label = host.Texts?.String(7, 4 + line) ?? GraphWindow.Lines[line].Label;
            var measured = graphFont.Measure(label);
            // Centres each name in an 80 by 27 box beside its pen button.
            graphFont.Draw(batch, label, new Vector2(origin.X + 0x1F6 + (80 - measured.Width) / 2, origin.Y + PenY[line] + 7 + (27 - measured.Height) / 2));
        }
        var values = GraphWindow.Values(hospital.Statistics, _scale);
        // Unlike the window, a single point still gets its label, just no segment.
        if (values.Count == 0) return;
        // Each pen is scaled over its own range, and the labels keep the height
        // the line starts at and are then pushed apart so none overlaps another.
        var placed = new List<(int pen, int mark, long value)>();
        // Each line's index travels with its colour and getter, because Shown and the labels are
        // indexed by line.
        foreach (var (line, colour, getter) in GraphWindow.Lines.Select((line, index) => (index, line.Colour, line.Value)))
        {
            if (!Shown[line]) continue;
            var low = Math.Min(0, values.Min(getter));
            var high = Math.Max(0, values.Max(getter));
            for (var index = 1; index < values.Count; index++)
            {
                // Y floors the fraction of 268 pixels above BottomY. With a range of 0 to 200, a
                // value of 100 lands at 353 - 134 = 219, and a flat range sits on BottomY.
                var from = new Vector2(origin.X + RightX - (index - 1) * Spacing, origin.Y + Y(getter(values[index - 1]), low, high));
                var to = new Vector2(origin.X + RightX - index * Spacing, origin.Y + Y(getter(values[index]), low, high));
                DrawLine(batch, graphics.Pixel, from, to, colour);
            }
            // Keeps the row and the value of the newest point for the labels.
            placed.Add((line, Y(getter(values[0]), low, high), getter(values[0])));
        }
        // PlaceLabels needs its rows sorted from top to bottom.
        placed.Sort((a, b) => a.mark.CompareTo(b.mark));
        var height = smallFont.LineHeight;
        var positions = PlaceLabels(placed.Select(line => line.mark).ToList(), height);
        for (var index = 0; index < placed.Count; index++)
        {
            var (line, _, value) = placed[index];
            var label = (host.Texts?.String(7, 4 + line) ?? GraphWindow.Lines[line].Label) + ":";
            smallFont.Draw(batch, label, new Vector2(origin.X + RightX + 3, origin.Y + positions[index]));
            // Values are written as plain integers, money included.
            smallFont.Draw(batch, value.ToString(CultureInfo.InvariantCulture), new Vector2(origin.X + RightX + 60, origin.Y + positions[index]));
        }
        // The points, spaced out backwards from the right, each one's month or
        // year below its tick.
        var statistics = hospital.Statistics;
        var months = _scale switch { 1 => 48, 2 => 12, _ => 1 };
        // 334 is RightX less 12, so each 25-pixel label box is centred on its tick.
        var left = 334;
        // The newest record's month within its year, counting the first record as month 1. For
        // example, 14 records give 14 - 13 / 12 * 12 = 2.
        var month = statistics.Count - (statistics.Count - 1) / 12 * 12;
        // Whole years since the first record, rounded down to the step, so 100 records at the
        // four-year scale give 99 / 48 * 4 = 8. At the monthly scale months / 12 is 0, but years
        // are not shown then.
        var year = (statistics.Count - 1) / months * (months / 12);
        for (var index = 0; index < values.Count; index++)
        {
            var label = months < 12
                ? host.Texts?.String(6, month) ?? DateTimeFormatInfo.InvariantInfo.GetAbbreviatedMonthName(month)
                : year.ToString(CultureInfo.InvariantCulture);
            smallFont.Draw(batch, label, new Vector2(origin.X + left + (Spacing - smallFont.Measure(label).Width) / 2, origin.Y + BottomY + 10));
            batch.Draw(graphics.Pixel, new Rectangle(origin.X + RightX - index * Spacing, origin.Y + BottomY + 4, 1, 4), Color.Black);
            left -= Spacing;
            year -= months / 12;
            month -= months;
            // Wraps the month from 1 back to 12 at the monthly scale.
            if (month < 1) month += 12;
        }
    }
    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous)
    {
        // On the press edge, only remember which control is under the pointer, checking close,
        // then scale, then the pens.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            _pressed = Close.Contains(local) ? "close" : Scale.Contains(local) ? "scale" : PenAt(local) is { } pen ? $"pen{pen}" : null;
            return;
        }
        // Only a release edge goes past here; held or idle buttons return.
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed) return;
        var pressed = _pressed;
        // Cleared before acting, so every release ends the press whether or not it acts.
        _pressed = null;
        if (pressed == "close" && Close.Contains(local))
        {
            host.PlaySound("no4.wav");
            host.Close(window);
        }
        else if (pressed == "scale" && Scale.Contains(local))
        {
            // Cycles 3 to 2 to 1 and back to 3: months, years, four years.
            _scale = _scale == 1 ? 3 : _scale - 1;
            host.PlaySound("selectx.wav");
        }
        else if (pressed?.StartsWith("pen", StringComparison.Ordinal) == true && PenAt(local) is { } pen && pressed == "pen" + pen)
        {
            // Reached only when the pen under the release is the one the press began on.
            Shown[pen] = !Shown[pen];
            host.PlaySound("selectx.wav");
        }
    }
    /// <summary>
    /// Tooltips come from entries 176 and 177 for close and scale and 178 plus the index for pens 0
    /// to 6; pen 7 uses UiText.
    /// </summary>
    public static string? Tooltip(IWindowHost host, Point local)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        if (Close.Contains(local)) return Tip(176, "Close the graphs");
        if (Scale.Contains(local)) return Tip(177, "Change the graph's time scale");
        if (PenAt(local) is not { } pen) return null;
        return pen == 7
            ? UiText.Get("tooltip.graphs.reputation", "Toggle reputation")
            : Tip(178 + pen, "Toggle " + GraphWindow.Lines[pen].Label.ToLowerInvariant());
    }
    private static int? PenAt(Point local)
    {
        // Returns null for points between or beside the pen buttons.
        for (var index = 0; index < PenY.Length; index++)
            if (new Rectangle(0x24E, PenY[index], 42, 42).Contains(local)) return index;
        return null;
    }
    /// <summary>A value's row in the graph area, from its bottom at the minimum
    /// to its top at the maximum.</summary>
    public static int Y(long value, long minimum, long maximum) => maximum == minimum
        ? BottomY
        : BottomY - (int)Math.Floor((double)(value - minimum) / (maximum - minimum) * 268);
    /// <summary>Pushes labels apart so none's markers lie on another's, keeping
    /// each as close as the rest allow to the height its line starts at, and
    /// keeps all of them within the graph.</summary>
    public static List<int> PlaceLabels(IReadOnlyList<int> ideal, int height)
    {
        // Centres each label on its line's row, so an ideal row of 350 with height 10 starts at
        // 345.
        var tops = ideal.Select(y => y - height / 2).ToList();
        // Downward pass: each label starts at least one line below the label above it.
        for (var index = 1; index < tops.Count; index++) tops[index] = Math.Max(tops[index], tops[index - 1] + height);
        // Upward pass: caps each label at the bottom edge or just above the label under it, then
        // keeps it no higher than TopY. Ideal rows 350 and 352 with height 10 become 345 and 355
        // after the first pass, then 333 and 343 after this one.
        for (var index = tops.Count - 1; index >= 0; index--)
        {
            var below = index == tops.Count - 1 ? BottomY - height : tops[index + 1] - height;
            tops[index] = Math.Max(TopY, Math.Min(tops[index], below));
        }
        // Repeats the downward pass so the TopY clamp cannot leave two labels overlapping. If the
        // labels cannot all fit in the plot, this pass wins and the lowest ones run below BottomY.
        for (var index = 1; index < tops.Count; index++) tops[index] = Math.Max(tops[index], tops[index - 1] + height);
        return tops;
    }
    /// <summary>
    /// Same segment drawing as the window's: a stretched, rotated pixel two wide, centred on the
    /// line.
    /// </summary>
    private static void DrawLine(SpriteBatch batch, Texture2D pixel, Vector2 from, Vector2 to, Color colour)
    {
        var delta = to - from;
        batch.Draw(pixel, from, null, colour, MathF.Atan2(delta.Y, delta.X), new Vector2(0, 0.5f), new Vector2(delta.Length(), 2), SpriteEffects.None, 0);
    }
}
