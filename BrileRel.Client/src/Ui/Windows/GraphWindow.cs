/*
 * Plots the player hospital's statistics as up to eight lines over the last twelve sampled points,
 * with toggle and scale buttons laid out as window rows above a drawn canvas. When GraphsScreen's
 * art is present, the whole screen is handed to it instead. Rows resamples the statistics into
 * _values on each call, and DrawCanvas draws from that cached list, so the canvas shows whatever
 * the latest Rows call picked. The toggles flip _shown and the scale buttons set _scale, which the
 * next Rows call uses.
 */
using System.Collections;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Economy;
namespace BrileRel.Client.Ui.Windows;
/// <summary>The graphs dialog: the last twelve points, a month, a year or four
/// years apart, with a grid line at each.</summary>
internal sealed class GraphWindow : UiWindow
{
    /// <summary>
    /// Twelve columns 25 pixels apart put the oldest column 275 pixels left of the newest.
    /// </summary>
    public const int Points = 12;
    private const int Spacing = 25;
    /// <summary>
    /// The pixel height that each line's full range is stretched over.
    /// </summary>
    private const int GraphHeight = 268;
    /// <summary>Each line's text key.</summary>
    private static readonly string[] LineNames = ["money_in", "money_out", "wages", "balance", "visitors", "cures", "deaths", "reputation"];
    /// <summary>The eight lines, as the build draws them.</summary>
    internal static readonly (string Label, Color Colour, Func<MonthStatistics, long> Value)[] Lines =
    [
        ("Money in", new Color(182, 32, 16), s => s.MoneyIn),
        ("Money out", new Color(215, 81, 8), s => s.MoneyOut),
        ("Wages", new Color(194, 162, 0), s => s.Wages),
        ("Balance", new Color(28, 138, 36), s => s.Balance),
        ("Visitors", new Color(0, 101, 198), s => s.Visitors),
        ("Cures", new Color(36, 40, 154), s => s.Cures),
        ("Deaths", new Color(130, 0, 178), s => s.Deaths),
        ("Reputation", new Color(215, 12, 101), s => s.Reputation)
    ];
    /// <summary>
    /// LineNames and Lines are paired by position, so index 3 gives the key "graphs.balance" with
    /// "Balance" as the fallback.
    /// </summary>
    internal static string LineName(int line) => UiText.Get("graphs." + LineNames[line], Lines[line].Label);
    /// <summary>
    /// One visibility flag per line, all on at first, kept per window instance.
    /// </summary>
    private readonly bool[] _shown = Enumerable.Repeat(true, Lines.Length).ToArray();
    /// <summary>
    /// 3 samples monthly, 2 yearly and 1 every four years, as mapped in Values.
    /// </summary>
    private int _scale = 3;
    private readonly GraphsScreen _screen = new();
    private IReadOnlyList<MonthStatistics> _values = [];
    public override string Title => UiText.Get("brilerel.menu.graphs", "Graphs");
    public override string Hotkey => "F8";
    // With the original graph art it replaces the whole screen with the
    // dialog's own.
    public override bool IsFullscreen(IWindowHost host) => GraphsScreen.IsAvailable(host);
    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
        => _screen.Draw(batch, host, origin, mouse);
    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
        => _screen.Mouse(host, this, local, mouse, previous);
    public override string? FullscreenTooltip(IWindowHost host, Point local) => GraphsScreen.Tooltip(host, local);
    public override Point? CanvasSize => new(0x18B, 0x120);
    /// <summary>
    /// Walks back from the newest month in steps of 1, 12 or 48 and stops at twelve points or the
    /// start of the list, so index 0 is the newest. With 30 months at the yearly scale it takes
    /// indices 29, 17 and 5. An empty list gives no points.
    /// </summary>
    public static IReadOnlyList<MonthStatistics> Values(IReadOnlyList<MonthStatistics> statistics, int scale)
    {
        var months = scale switch { 1 => 48, 2 => 12, _ => 1 };
        var values = new List<MonthStatistics>();
        for (var index = statistics.Count - 1; values.Count < Points && index >= 0; index -= months) values.Add(statistics[index]);
        return values;
    }
    /// <summary>
    /// Gives the value's fraction of the way from minimum to maximum, 0 to 1 for values between
    /// them. A flat range gives 0, so nothing divides by zero.
    /// </summary>
    public static double Height(long value, long minimum, long maximum) => maximum == minimum ? 0 : (double)(value - minimum) / (maximum - minimum);
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        // Resampled on every call, and DrawCanvas reads only this cached list.
        _values = Values(host.Simulation.Hospitals[host.Player].Statistics, _scale);
        // Select's index restarts at zero for the second row, hence the +4 there.
        yield return new WindowRow(Lines.Take(4).Select(
            (line, i) => Toggle(host, i)).ToList());
        yield return new WindowRow(Lines.Skip(4).Select(
            (line, i) => Toggle(host, i + 4)).ToList());
        // Each scale button is disabled and highlighted while its scale is the active one.
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("brilerel.graphs.months", "Months"), () => _scale = 3, _scale != 3, _scale == 3)
                .WithTooltip(OriginalTooltips.Get(host, 177, "Change the graph's time scale")),
            WindowCell.Button(UiText.Get("brilerel.graphs.years", "Years"), () => _scale = 2, _scale != 2, _scale == 2)
                .WithTooltip(OriginalTooltips.Get(host, 177, "Change the graph's time scale")),
            WindowCell.Button(UiText.Get("brilerel.graphs.four_years", "4 years"), () => _scale = 1, _scale != 1, _scale == 1)
                .WithTooltip(OriginalTooltips.Get(host, 177, "Change the graph's time scale")),
            WindowCell.Button(UiText.Get("brilerel.graphs.figures", "Figures"), () => host.Open(new GraphFiguresWindow()))
                .WithTooltip(UiText.Get("brilerel.graphs.figures_tooltip", "Show the figures behind the graphs")));
        // A single point gives no segment, so the message shows until there are two.
        if (_values.Count < 2)
            yield return WindowCell.Line(UiText.Get("brilerel.graphs.empty", "The graphs start after the first month."));
    }
    public override void DrawCanvas(SpriteBatch batch, Rectangle area, Texture2D pixel, TextRenderer text)
    {
        // The newest point sits at x 275, and the grid runs left from there to x 0.
        const int right = 275;
        var bottom = area.Y + GraphHeight;
        for (var point = 0; point < Points; point++)
            batch.Draw(pixel, new Rectangle(area.X + right - point * Spacing, area.Y, 1, GraphHeight), new Color(60, 60, 60));
        // The grid is drawn even when there is too little to plot.
        if (_values.Count < 2) return;
        for (var line = 0; line < Lines.Length; line++)
        {
            if (!_shown[line]) continue;
            var (_, colour, getter) = Lines[line];
            var lineName = LineName(line);
            // Each line gets its own range, widened to take in zero, so lines of very different
            // size all fill the height. For example, values 40 to 100 give a range of 0 to 100,
            // and 100 is drawn at the top.
            var minimum = Math.Min(0, _values.Min(getter));
            var maximum = Math.Max(0, _values.Max(getter));
            Vector2? previous = null;
            for (var index = 0; index < _values.Count; index++)
            {
                var position = new Vector2(area.X + right - index * Spacing, bottom - (float)(Height(getter(_values[index]), minimum, maximum) * GraphHeight));
                if (previous is { } start) DrawLine(batch, pixel, start, position, colour);
                previous = position;
            }
            var value = getter(_values[0]);
            var formatted = line is <= 3 ? MoneyText.Format(value) : value.ToString(CultureInfo.InvariantCulture);
            // The newest value is labelled 6 pixels right of its point and 6 above it. Labels here
            // are not moved apart.
            var top = bottom - (float)(Height(value, minimum, maximum) * GraphHeight) - 6;
            text.Draw(batch, formatted + " " + lineName, new Vector2(area.X + right + 6, top), tint: colour);
        }
    }
    private WindowCell Toggle(IWindowHost host, int line) => WindowCell.Button(LineName(line), () => _shown[line] = !_shown[line], enabled: true, highlight: _shown[line])
        .WithTooltip(line == 7
            ? UiText.Get("tooltip.graphs.reputation", "Toggle reputation")
            : OriginalTooltips.Get(host, 178 + line, "Toggle " + Lines[line].Label.ToLowerInvariant()));
    /// <summary>
    /// Stretches the one-pixel texture to the segment's length and turns it by the segment's angle.
    /// The 0.5 origin centres the 2-pixel thickness on the line.
    /// </summary>
    private static void DrawLine(SpriteBatch batch, Texture2D pixel, Vector2 from, Vector2 to, Color colour)
    {
        var delta = to - from;
        var angle = MathF.Atan2(delta.Y, delta.X);
        batch.Draw(pixel, from, null, colour, angle, new Vector2(0, 0.5f), new Vector2(delta.Length(), 2), SpriteEffects.None, 0);
    }
}
