/*
 * Draws a progress report window on a fixed background picture, and handles its close button and
 * tooltips. Draw paints the hospital names, one bar per progress entry from the rules' end
 * conditions, markers for the average patient feelings, an optional free-build notice, a warning
 * chosen by month, and headings. Mouse sets _closePressed when a left press starts on the close
 * rectangle, and Draw shows the pressed sprite only while that press is held over it. Tooltip
 * walks the same progress entries at the same 30 pixel spacing as Draw, so its hover boxes line up
 * with the bars.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Content;
using BrileRel.Sim;
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Economy;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;

namespace BrileRel.Client.Ui.Windows;

internal sealed class ProgressReportScreen
{
    /// <summary>
    /// Window-local coordinates: Draw offsets it by origin, while Mouse and Tooltip test local
    /// points against it directly.
    /// </summary>
    private static readonly Rectangle Close = new(606, 447, 26, 26);
    private const string Palette = "REP01V";
    /// <summary>
    /// Set by Mouse on a fresh left press and cleared on the matching release.
    /// </summary>
    private bool _closePressed;

    public static bool IsAvailable(IWindowHost host)
    {
        OriginalGraphics graphics = host.Graphics;
        // Checks the picture, the REP02V sheet and both fonts that Draw uses with no fallback; the
        // title font is not checked because Draw falls back to the normal font.
        return graphics is not null && graphics.Picture(Palette) is not null &&
               graphics.Sheet("REP02V", Palette, "QDATA", true) is not null &&
               graphics.Font("FONT100V", Palette) is not null && graphics.Font("FONT101V", Palette) is not null;
    }

    /// <summary>Progress icon sheets and sprites.</summary>
    public static (string Sheet, int Sprite) Icon(EndCriterion criterion) => criterion switch
    {
        EndCriterion.Reputation => ("REP02V", 10),
        EndCriterion.Balance => ("REP02V", 11),
        EndCriterion.PercentageCured => ("REP02V", 12),
        EndCriterion.NumCured => ("REP02V", 13),
        EndCriterion.PercentageKilled => ("REP02V", 14),
        EndCriterion.Value => ("REP02V", 15),
        EndCriterion.StaffHappiness => ("MPOINTER", 16),
        EndCriterion.PatientHappiness => ("MPOINTER", 18),
        _ => ("FONT04V", 46)
    };

    /// <summary>Fill height of the 50px progress bar.</summary>
    public static int BarHeight(ProgressEntry entry, decimal now)
    {
        EndGoal goal = entry.Goal;
        // Win goals fill in proportion to now over Value: Value 200 and now 100 give 1 + 24.5 =
        // 25.5, so 25 pixels. Lose goals fill fully at Value and drop to 1 at Bound: Value 20,
        // Bound 60 and now 30 give 1 + 49 × 0.75 = 37.75, so 37. A zero divisor gives a full bar.
        decimal value = entry.IsLoseGoal
            ? goal.Bound == goal.Value ? 50 : 1 + 49 * (1 - (now - goal.Value) / (goal.Bound - goal.Value))
            : goal.Value == 0 ? 50 : 1 + 49 * (now / goal.Value);
        // Flooring and then clamping keeps values past either end inside 0 to 50.
        return (int)Math.Clamp(Math.Floor(value), 0, 50);
    }

    /// <summary>Which of the three warnings is considered in a month.</summary>
    public static int WarningKind(int monthOfGame) =>
        (int)((uint)(monthOfGame * unchecked((int)0x9E3779B1) >>> 16) % 3u) + 1;

    /// <summary>
    /// Maps warmth linearly from 0.08..0.5 onto 0..1, so 0.29 gives 0.21 / 0.42 = 0.5; a missing
    /// value sits at the midpoint.
    /// </summary>
    public static decimal NormaliseWarmth(decimal? warmth) =>
        warmth is null ? 0.5m : warmth < 0.08m ? 0 : warmth > 0.5m ? 1 : (warmth.Value - 0.08m) / 0.42m;

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        OriginalGraphics graphics = host.Graphics;
        Simulation simulation = host.Simulation;
        Hospital hospital = simulation.Hospitals[host.Player];
        batch.Draw(graphics.Picture(Palette), origin.ToVector2(), Color.White);
        SpriteAtlas icons = graphics.Sheet("REP02V", Palette, "QDATA", true);
        TextRenderer normal = graphics.Font("FONT100V", Palette);
        TextRenderer emphasis = graphics.Font("FONT101V", Palette);
        TextRenderer title = graphics.Font("FONT106V", Palette) ?? normal;
        Point local = new(mouse.X, mouse.Y);
        // Turns the mouse position into window-local coordinates so that it can be compared with
        // Close.
        local -= origin;
        // The pressed close sprite appears only while the button is held, the press began on
        // Close, and the pointer is still over it.
        if (mouse.LeftButton == ButtonState.Pressed && _closePressed && Close.Contains(local))
            icons.Draw(batch, 8, origin.X + Close.X, origin.Y + Close.Y, Color.White);

        void Text(TextRenderer font, string text, int x, int y) =>
            font.Draw(batch, text, new Vector2(origin.X + x, origin.Y + y));

        // Hospital names, the player's own emphasised.
        int nameRow = 0;
        // nameRow advances only for drawn hospitals, so vacant slots leave no gap between the 25
        // pixel rows.
        for (int hospital2 = 0; hospital2 < simulation.Hospitals.Count; hospital2++)
            if (!simulation.Hospitals[hospital2].IsVacant)
                Text(hospital2 == host.Player ? emphasis : normal,
                    HospitalName(host, hospital2).ToUpperInvariant(), 272, 73 + nameRow++ * 25);

        // The bars, growing upwards; lose goals use their own sprites.
        int x = 263;
        foreach (ProgressEntry entry in simulation.Rules.EndConditions.ProgressReport(simulation, hospital))
        {
            EndGoal goal = entry.Goal;
            (string sheet, int frame) = Icon(goal.Criterion);
            // REP02V reuses the sheet already loaded; a sheet may come back null, which is why the
            // draw below uses ?.
            SpriteAtlas iconSheet = sheet switch
            {
                "REP02V" => icons,
                "MPOINTER" => graphics.Sheet(sheet, "MPALETTE", "DATA", false),
                _ => graphics.Sheet(sheet, "MPALETTE", "QDATA", false)
            };
            iconSheet?.Draw(batch, frame, origin.X + x, origin.Y + 240, Color.White);
            // A criterion with no measurement is drawn as 0.
            decimal now = EndConditions.Measure(simulation, hospital, goal.Criterion) ?? 0;
            int height = BarHeight(entry, now);
            // Win bars use frames 1 and 2 and lose bars frames 3 and 4; the bar is stacked one
            // sprite per pixel upwards from y 237, and the cap frame sits on top at 237 - height.
            int column = entry.IsLoseGoal ? 2 : 0;
            for (int level = 0; level < height; level++)
                icons.Draw(batch, 1 + column, origin.X + x + 7, origin.Y + 237 - level, Color.White);
            icons.Draw(batch, 2 + column, origin.X + x + 7, origin.Y + 237 - height, Color.White);
            x += 30;
        }

        // Patient feelings, as markers along 96 pixel bars.
        (decimal happiness, decimal hydration, decimal warmth) = PatientFeelings(simulation, host.Player);
        // Each fraction from 0 to 1 becomes an offset of 0 to 96 pixels from x 455; a value of 0.5
        // puts the marker at 48.
        foreach ((decimal fraction, int y) in new[] { (happiness, 193), (hydration, 223), (warmth, 254) })
            icons.Draw(batch, 5, origin.X + 455 + (int)Math.Floor(96 * fraction), origin.Y + y, Color.White);

        // Free build notice, centred.
        if (simulation.Rules.FreeBuild)
        {
            string freeBuild = host.Texts?.Named("progress_report.free_build") ?? "FREE BUILD";
            int lineIndex = 0;
            // Wraps the text to 150 pixels and centres each line within that width, starting at x
            // 265.
            foreach (string line in MapViewScreen.WrapToWidth(freeBuild, 150, text => normal.Measure(text).Width))
                Text(normal, line, 265 + (150 - normal.Measure(line).Width) / 2, 194 + lineIndex++ * normal.LineHeight);
        }

        // One of three warnings, chosen by month, shown when the patient feelings call for it.
        int warning = WarningKind(simulation.Date.MonthOfGame);
        (int frame, string text)? message = (warning, happiness, hydration, warmth) switch
        {
            (1, _, _, < 0.3m) => (6, "Your patients are too cold. Put more radiators in."),
            (1, _, _, > 0.7m) => (5, "Your patients are too hot. Turn the heating down."),
            (2, _, < 0.3m, _) => (4, "Your patients are thirsty. Put more drinks machines in."),
            (3, < 0.6m, _, _) => (2, "Your patients are very unhappy."),
            (3, < 0.8m, _, _) => (3, "Your patients are quite unhappy."),
            _ => null
        };
        // In kind 3 the 0.6 case comes before the 0.8 case, so very unhappy wins over quite
        // unhappy. Kinds 1 and 2 show nothing when warmth or hydration is in range.
        if (message is { } advice)
        {
            icons.Draw(batch, 7, origin.X + 252, origin.Y + 295, Color.White);
            // The chosen frame also serves as the string index in text table 60, and the English
            // sentence is the fallback.
            IReadOnlyList<string> lines = MapViewScreen.WrapToWidth(host.Texts?.String(60, advice.frame) ?? advice.text,
                285, text => normal.Measure(text).Width);
            for (int index = 0; index < lines.Count; index++)
                Text(normal, lines[index], 285, 285 + index * normal.LineHeight);
        }

        // Adding 1999 shows game year 1 as 2000; the invariant culture keeps the number formatting
        // fixed.
        string heading = string.Create(CultureInfo.InvariantCulture,
            $"{host.Texts?.String(60, 1) ?? "Progress report"} {simulation.Date.Year + 1999}");
        Text(normal, heading, 227 + (400 - normal.Measure(heading).Width) / 2, 40);
        Text(title, (host.Texts?.String(60, 8) ?? "Win criteria").ToUpperInvariant(), 263, 172);
        Text(title, string.Create(CultureInfo.InvariantCulture,
            $"{(host.Texts?.String(60, 7) ?? "Percentage of population").ToUpperInvariant()} {PopulationShare(simulation, host.Player)}%"), 450, 65);
    }

    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous)
    {
        // The return keeps a fresh press from also being handled as a release in the same call.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released) { _closePressed = Close.Contains(local); return; }
        if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
        {
            // The window closes only when both press and release land on Close; the flag is
            // cleared after any release.
            if (_closePressed && Close.Contains(local))
            {
                host.PlaySound("no4.wav");
                host.Close(window);
            }
            _closePressed = false;
        }
    }

    public static string? Tooltip(IWindowHost host, Point local)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        if (Close.Contains(local)) return Tip(229, "Close the progress report");
        Simulation simulation = host.Simulation;
        Hospital hospital = simulation.Hospitals[host.Player];
        int x = 263;
        foreach (ProgressEntry entry in simulation.Rules.EndConditions.ProgressReport(simulation, hospital))
        {
            // Each 30 × 90 box matches a bar column that Draw places 30 pixels apart from x 263.
            Rectangle hit = new(x, 180, 30, 90);
            if (hit.Contains(local))
            {
                EndGoal goal = entry.Goal;
                return ProgressReportWindow.Tooltip(host, goal.Criterion, entry.IsLoseGoal, goal.Value,
                    EndConditions.Measure(simulation, hospital, goal.Criterion) ?? 0);
            }
            x += 30;
        }

        if (new Rectangle(265, 71, 147, 20).Contains(local)) return Tip(223, "Your hospital's progress towards winning");
        if (new Rectangle(433, 179, 145, 30).Contains(local)) return Tip(226, "Your patients' average happiness");
        if (new Rectangle(433, 209, 145, 30).Contains(local)) return Tip(227, "How thirsty your patients are on average");
        if (new Rectangle(433, 239, 145, 31).Contains(local)) return Tip(228, "How warm your patients are on average");
        return null;
    }

    private static (decimal Happiness, decimal Hydration, decimal Warmth) PatientFeelings(Simulation simulation, int player)
    {
        // Counts a humanoid only if it has PatientBehaviour, belongs to the player and stands on a
        // hospital tile of a parcel the player owns.
        List<Humanoid> patients = simulation.Entities.OfType<Humanoid>().Where(h =>
            h.Behaviour is PatientBehaviour && h.HospitalPlayer == player && InHospital(simulation.Map, player, h.Tile)).ToList();
        // With no patients, all three feelings sit at the 0.5 midpoint, which none of the warning
        // patterns match.
        if (patients.Count == 0)
            return (0.5m, 0.5m, 0.5m);
        // Hydration is reported as 1 minus the average thirst, so a higher value means less
        // thirsty.
        return (patients.Average(h => h.Happiness),
            1 - patients.Average(h => ((PatientBehaviour)h.Behaviour).Thirst),
            NormaliseWarmth(patients.Average(h => h.Warmth)));
    }

    private static int PopulationShare(Simulation simulation, int player)
    {
        // Adds each hospital's latest Visitors figure, skipping hospitals with no statistics yet.
        int visitors = simulation.Hospitals.Sum(h => h.Statistics.Count > 0 ? h.Statistics[^1].Visitors : 0);
        int own = simulation.Hospitals[player].Statistics is { Count: > 0 } stats ? stats[^1].Visitors : 0;
        // With no visitors the share is split evenly, so 4 hospitals give 25. Otherwise integer
        // division truncates, so 1 visitor out of 3 gives 33.
        return visitors <= 0 ? 100 / Math.Max(1, simulation.Hospitals.Count) : own * 100 / visitors;
    }

    /// <summary>Display name of a hospital: its own name, the network player's, or a default.</summary>
    internal static string HospitalName(IWindowHost host, int index)
    {
        // Tries in order: the hospital's own non-empty name, then the network name, then the
        // player name for the local player, then text table 5 (index 1 maps to 1, 2 to 3, 3 to 2,
        // any other to 4). "Hospital N" with a 1-based number is used only when that text is
        // unavailable.
        if (index >= 0 && index < host.Simulation.Hospitals.Count)
        {
            string? own = host.Simulation.Hospitals[index].Name;
            if (own is { Length: > 0 }) return own;
        }

        string? network = host.NetworkPlayerName(index);
        if (network is { Length: > 0 }) return network;
        return index == host.Player
            ? host.PlayerName
            : host.Texts?.String(5, index == 1 ? 1 : index == 2 ? 3 : index == 3 ? 2 : 4)
              ?? UiText.Format("brilerel.hospital_number", "Hospital %1%", index + 1);
    }

    /// <summary>
    /// Parcel owners are numbered one above the player index; Contains guards the map indexing that
    /// follows.
    /// </summary>
    private static bool InHospital(LevelMap map, int player, TilePosition tile) =>
        map.Contains(tile.X, tile.Y) && map[tile.X, tile.Y].Has(TileFlags.Hospital) &&
        map.GetParcelOwner(map[tile.X, tile.Y].Parcel) == player + 1;
}
