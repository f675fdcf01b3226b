/*
 * Draws the research screen from palette art and handles its mouse input and tooltips, all reading
 * the player's hospital research department through the window host. Draw runs each frame, while
 * Mouse tracks one press at a time in instance fields; Draw reads those fields to show the pressed
 * art for the close button and the arrows. Arrow clicks, both single and held, go through Adjust,
 * which picks a step size from the modifier keys and submits an AdjustResearchCommand. The
 * progress bar and the progress tooltip share Progress, which returns null where no fraction can
 * be worked out.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Input;
using BrileRel.Client.Rendering;
using BrileRel.Client.Ui;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Research;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The full-screen research screen. The parchment and the two logo animations come from the
/// original art. Over them go the category labels, each category's share with arrows to
/// change it, its progress bar, the close button and the total.
/// </summary>
internal sealed class ResearchScreen
{
    public const int LabelWidth = 198;
    private const string Palette = "RES01V";
    /// <summary>
    /// Milliseconds per animation tick, so the logos move to a new frame every 4 × 55 = 220 ms.
    /// </summary>
    private const long TickMilliseconds = 55;
    private const long RepeatDelay = 300, RepeatEvery = 80; // press-and-hold repeat
    /// <summary>
    /// Animation time is counted from when this instance was created, so each new screen starts
    /// both logos on their first frames.
    /// </summary>
    private readonly long _opened = Environment.TickCount64;
    /// <summary>
    /// The close button, in coordinates relative to the screen's origin, like every rectangle here.
    /// </summary>
    private static readonly Rectangle Close = new(607, 447, 40, 40);
    /// <summary>
    /// The arrow the left button went down on; it is kept until release so the arrow's pressed art
    /// and its hold-to-repeat only apply to that same arrow.
    /// </summary>
    private (ResearchCategory Category, int Change)? _pressed;
    private bool _closePressed;
    private long _nextRepeat;

    /// <summary>
    /// Checked before the screen is used: Draw dereferences these assets with ! and does not check
    /// them again.
    /// </summary>
    public static bool IsAvailable(IWindowHost host) =>
        host.Graphics is { } graphics && graphics.Picture(Palette) is not null
            && graphics.Sheet("RES02V", Palette, "QDATA") is not null
            && graphics.Font("FONT43V", Palette) is not null;

    /// <summary>
    /// Rows start at 1, and each row is 41 pixels lower; for example, row 2's right arrow is at
    /// (450, 103).
    /// </summary>
    public static Rectangle Arrow(int row, int direction) => new(direction < 0 ? 372 : 450, 21 + row * 41, 40, 40);

    /// <summary>
    /// A research category's label on one line or, when it is wider than
    /// <see cref="LabelWidth"/>, split onto two lines at the last space that fits.
    /// </summary>
    public static IReadOnlyList<string> LabelLines(string label, Func<string, int> width)
    {
        if (width(label) <= LabelWidth)
        {
            return [label];
        }
        // Walks the spaces from right to left and splits at the first one whose prefix fits, so
        // the first line is as long as possible. For example, if "Diagnosis equipment" is too wide
        // but "Diagnosis" fits, the result is "Diagnosis" / "equipment". A space at index 0 is
        // never used, and the second line is not measured.
        for (int i = label.LastIndexOf(' '); i > 0; i = label.LastIndexOf(' ', i - 1))
        {
            if (width(label[..i]) <= LabelWidth)
            {
                return [label[..i], label[(i + 1)..]];
            }
        }
        // If no space gives a fitting prefix, the label is left on one line and may run past the
        // width.
        return [label];
    }

    /// <summary>The frames of the two logos' animations: eight frames each, advancing
    /// every four ticks.</summary>
    public static (int First, int Second) Animation(long ticks) =>
        (5 + (int)((ticks / 4) % 8), 13 + (int)((ticks / 4) % 8));

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        var graphics = host.Graphics!;
        var simulation = host.Simulation!;
        var research = simulation.Hospitals[host.Player].Research;
        batch.Draw(graphics.Picture(Palette)!, origin.ToVector2(), Color.White);
        var logos = graphics.Sheet("RES02V", Palette, "QDATA")!;
        var font = graphics.Font("FONT43V", Palette)!;
        // For example, 2,000 ms after opening gives 2000 / 55 = 36 ticks, 36 / 4 = 9, and 9 % 8 =
        // 1, so frames 6 and 14 are drawn.
        var (first, second) = Animation((Environment.TickCount64 - _opened) / TickMilliseconds);
        logos.Draw(batch, first, origin.X + 2, origin.Y + 312, Color.White);
        logos.Draw(batch, second, origin.X + 480, origin.Y + 365, Color.White);
        var local = new Point(mouse.X, mouse.Y) - origin;
        // Pressed art shows only while the button is still down, the press began on the close
        // button, and the pointer is still over it.
        if (mouse.LeftButton == ButtonState.Pressed && _closePressed && Close.Contains(local))
        {
            logos.Draw(batch, 4, origin.X + Close.X, origin.Y + Close.Y, Color.White);
        }
        var categories = Enum.GetValues<ResearchCategory>();
        for (int row = 1; row <= categories.Length; row++)
        {
            var category = categories[row - 1];
            var area = research.Area(category);
            // The text baseline is 7 pixels below the top of the row's arrows.
            int y = 28 + row * 41;
            // The label, wrapped onto two lines where it would not fit, centred on the row.
            var lines = LabelLines(host.Texts?.String(17, row) ?? category.ToString(), Width);
            int lineHeight = font.LineHeight;
            // Moves wrapped labels up by half of the extra height; for example, two lines with a
            // line height of 12 start 6 pixels above y.
            int labelY = y - ((lines.Count - 1) * lineHeight / 2);
            for (int i = 0; i < lines.Count; i++)
            {
                font.Draw(batch, lines[i], new Vector2(origin.X + 170, origin.Y + labelY + (i * lineHeight)), 1);
            }
            // When an area has nothing left to research, its arrows are covered with a dark panel
            // and the share is replaced by a finished text. ArrowAt also ignores these arrows.
            if (area.Current.IsNone)
            {
                batch.Draw(graphics.Pixel, new Rectangle(origin.X + 372, origin.Y + 21 + row * 41, 120, 30), new Color(24, 24, 20));
                Centred(host.Texts?.String(3, 21) ?? "Done", 270, y, 300);
            }
            else
            {
                Centred(area.Share.ToString(CultureInfo.InvariantCulture), 270, y, 300);
                foreach (int direction in new[] { -1, 1 })
                {
                    if (mouse.LeftButton == ButtonState.Pressed
                        && _pressed == (category, direction) && Arrow(row, direction).Contains(local))
                    {
                        var arrow = Arrow(row, direction);
                        logos.Draw(batch, direction < 0 ? 1 : 2, origin.X + arrow.X, origin.Y + arrow.Y, Color.White);
                    }
                }
                if (Progress(simulation, simulation.Hospitals[host.Player], area.Current) is float progress)
                {
                    // Drawn in whole ten-pixel steps.
                    float filled = 290 * progress;
                    // Only whole segments that end strictly inside the filled width are drawn. At
                    // progress 0.5, filled is 145, so 14 segments cover 140 pixels. At progress 1,
                    // 28 segments cover 280 of the 290 pixels.
                    for (int offset = 0; offset + 10 < filled; offset += 10)
                    {
                        logos.Draw(batch, 3, origin.X + 172 + offset, origin.Y + y + 26, Color.White);
                    }
                }
            }
        }
        Centred(research.Total.ToString(CultureInfo.InvariantCulture), 270, 288, 300);

        int Width(string text) => font.Measure(text).Item1;

        // Centres text in a box that starts at x; with x 270 and width 300, text is centred at 420
        // from the origin.
        void Centred(string text, int x, int top, int width) =>
            font.Draw(batch, text, new Vector2(origin.X + x + (width - font.Measure(text).Item1) / 2, origin.Y + top), 1);
    }

    /// <summary>
    /// Acts on edges by comparing this state with the previous mouse state. A press applies one
    /// step at once, then further steps come 300 ms later and every 80 ms after that, for as long
    /// as the pointer stays on the arrow it was pressed on. Repeats are only checked when this
    /// method is called.
    /// </summary>
    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous)
    {
        long now = Environment.TickCount64;
        var arrow = ArrowAt(host, local);
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            _closePressed = Close.Contains(local);
            _pressed = arrow;
            if (arrow is { } press)
            {
                Adjust(host, press.Category, press.Change);
                _nextRepeat = now + RepeatDelay;
            }
        }
        else if (mouse.LeftButton == ButtonState.Pressed && arrow is { } held && _pressed == held && now >= _nextRepeat)
        {
            // If the pointer leaves the arrow and comes back while held, _pressed is still set, so
            // repeating starts again, usually at once, because _nextRepeat has already passed.
            Adjust(host, held.Category, held.Change);
            _nextRepeat = now + RepeatEvery;
        }
        // Closing needs both the press and the release on the close button. Every release clears
        // the press state.
        if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
        {
            if (_closePressed && Close.Contains(local))
            {
                host.PlaySound("no4.wav");
                host.Close(window);
            }
            _closePressed = false;
            _pressed = null;
        }
    }

    /// <summary>
    /// Text index 163 is for the close button; row n uses 163 + n for decrease and 168 + n for
    /// increase. Arrow tips are tested before the row band that contains them, so the arrows take
    /// priority, except on finished rows, where they are skipped.
    /// </summary>
    public static string? Tooltip(IWindowHost host, Point local)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        if (Close.Contains(local)) return Tip(163, "Close the research screen");
        var categories = Enum.GetValues<ResearchCategory>();
        var simulation = host.Simulation!;
        var research = simulation.Hospitals[host.Player].Research;
        for (int row = 1; row <= categories.Length; row++)
        {
            if (!research.Area(categories[row - 1]).Current.IsNone)
            {
                if (Arrow(row, -1).Contains(local)) return Tip(163 + row, "Decrease the percentage");
                if (Arrow(row, 1).Contains(local)) return Tip(168 + row, "Increase the percentage");
            }
            // Progress towards the next discovery.
            var band = new Rectangle(165, 60 + (row - 1) * 41, 315, 41);
            // The band for row 1 covers y 60 to 100; the progress is truncated to a whole percent,
            // so 0.257 shows as 25.
            if (band.Contains(local))
            {
                var target = research.Area(categories[row - 1]).Current;
                return Progress(simulation, simulation.Hospitals[host.Player], target) is { } done
                    ? UiText.Format("brilerel.research.progress", "Progress towards the next discovery: %1% %%", (int)(done * 100))
                    : UiText.Get("tooltip.research_policy.no_research", "Nothing being researched here");
            }
        }
        return null;
    }

    /// <summary>
    /// A sound plays on every click, whether or not it is allowed. The amount is not limited to
    /// what is left: a share of 3 with Control held submits -20.
    /// </summary>
    private static void Adjust(IWindowHost host, ResearchCategory category, int direction)
    {
        // Shift moves five, Control twenty, both together a hundred.
        var keyboard = InputScript.Keyboard();
        bool shift = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift);
        bool control = keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl);
        int step = shift && control ? 100 : control ? 20 : shift ? 5 : 1;
        var research = host.Simulation!.Hospitals[host.Player].Research;
        var area = research.Area(category);
        // A decrease needs a share above zero; an increase needs the total below 100 and something
        // still to research.
        bool allowed = direction < 0 ? area.Share > 0 : research.Total < 100 && !area.Current.IsNone;
        host.PlaySound(allowed ? "selectx.wav" : "wrong2.wav");
        if (allowed)
        {
            host.Submit(new AdjustResearchCommand(category, direction * step));
        }
    }

    /// <summary>
    /// Returns the first arrow under the point, skipping rows whose area has nothing to research,
    /// so no press is recorded there.
    /// </summary>
    private static (ResearchCategory Category, int Change)? ArrowAt(IWindowHost host, Point local)
    {
        var categories = Enum.GetValues<ResearchCategory>();
        var research = host.Simulation!.Hospitals[host.Player].Research;
        for (int row = 1; row <= categories.Length; row++)
        {
            foreach (int direction in new[] { -1, 1 })
            {
                if (Arrow(row, direction).Contains(local)
                    && !research.Area(categories[row - 1]).Current.IsNone)
                {
                    return (categories[row - 1], direction);
                }
            }
        }
        return null;
    }

    /// <summary>The fraction of an area's next discovery banked, for the bar and tooltip;
    /// nothing where the target has no points or no known requirement.</summary>
    private static float? Progress(Simulation simulation, Hospital hospital, ResearchTarget target)
    {
        var department = hospital.Research;
        // Banked points come from the department's object or drug table, keyed by the target's id.
        // Other kinds, and ids not in the table, give no value.
        decimal? points = target.Kind switch
        {
            ResearchTargetKind.Object => department.Objects.TryGetValue(target.Id, out var research) ? research.Points : (decimal?)null,
            ResearchTargetKind.Drug => department.Drugs.TryGetValue(target.Id, out var score) ? score : (decimal?)null,
            _ => null,
        };
        if (points is not { } banked || department.Required(simulation, hospital, target) is not { } needed || needed <= 0)
        {
            return null;
        }
        // Capped at 1 when more points are banked than needed; for example, 30 banked of 120
        // needed gives 0.25.
        return (float)Math.Min(1m, banked / needed);
    }
}
