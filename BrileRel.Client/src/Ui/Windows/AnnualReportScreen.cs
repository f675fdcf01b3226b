using System.Globalization;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Economy;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The year-end report and trophy-room screens using AWARD02V.</summary>
internal sealed class AnnualReportScreen
{
    /// <summary>
    /// Name of the background picture for the statistics page, and also the palette that every
    /// sheet and font on this screen is loaded with.
    /// </summary>
    private const string Palette = "AWARD02V";
    /// <summary>
    /// False shows the statistics charts and true shows the trophy room; the screen starts on the
    /// charts.
    /// </summary>
    private bool _awardsPage;
    /// <summary>
    /// Index of the open plaque in the trophy list from Prizes, or null; Mouse keeps at most one of
    /// this and _award set.
    /// </summary>
    private int? _trophy;
    /// <summary>
    /// Index of the open scroll in the award list from Prizes, or null.
    /// </summary>
    private int? _award;
    /// <summary>
    /// Key of the button under the cursor when the left button went down; Draw shows that button
    /// pressed, and Mouse acts only if the release lands on the same key.
    /// </summary>
    private string? _pressed;
    /// <summary>
    /// Hit areas in window-local pixels, also used as the draw position of each button's pressed
    /// sprite.
    /// </summary>
    private static readonly Rectangle Close = new(608, 449, 26, 26);
    private static readonly Rectangle ToAwards = new(274, 435, 91, 42);
    private static readonly Rectangle ToStatistics = new(272, 367, 91, 42);
    private static readonly Rectangle PlaqueClose = new(389, 378, 26, 26);
    private static readonly Rectangle ScrollClose = new(369, 358, 26, 26);
    /// <summary>
    /// Each trophy slot pairs the sheet sprite drawn there with its clickable area; only the first
    /// three trophies get a slot.
    /// </summary>
    private static readonly (int Band, Rectangle Area)[] TrophyPlaces =
    [
        (12, new Rectangle(142, 324, 61, 144)), (14, new Rectangle(466, 331, 72, 145)),
        (13, new Rectangle(407, 324, 60, 144))
    ];
    /// <summary>
    /// Sprite drawn over each of the six award places, indexed by award position.
    /// </summary>
    private static readonly int[] Shadows = [4, 4, 4, 7, 7, 9];
    /// <summary>
    /// Draw and the fonts it picks dereference every asset checked here with !, so this must hold
    /// before the screen is shown.
    /// </summary>
    public static bool IsAvailable(IWindowHost host)
    {
        var graphics = host.Graphics;
        return graphics is not null && graphics.Picture("AWARD01V") is not null
            && graphics.Picture(Palette) is not null && graphics.Sheet("AWARD03V", Palette, "QDATA") is not null
            && graphics.Font("FONT45V", Palette) is not null && graphics.Font("FONT46V", Palette) is not null
            && graphics.Font("FONT47V", Palette) is not null;
    }

    public static bool IsTrophy(YearEndAwardKind kind) => YearEndAwards.IsTrophy(kind);

    /// <summary>
    /// Returns the text table and line for a prize's citation: the trophies read table 27, and each
    /// award shares its line with its penalty, 55 for the award and 56 for the penalty. Kinds not
    /// listed (DeathsOverCures) fall back to (56, 14).
    /// </summary>
    public static (int Band, int Text) Text(YearEndAwardKind kind) => kind switch
    {
        YearEndAwardKind.ConsistentReputation => (27, 2), YearEndAwardKind.AllCuredTrophy => (27, 5),
        YearEndAwardKind.NoDeathsTrophy => (27, 8), YearEndAwardKind.ManyCuredTrophy => (27, 11),
        YearEndAwardKind.AllCures => (27, 14), YearEndAwardKind.HappyVips => (27, 17),
        YearEndAwardKind.DrinksSoldTrophy => (27, 20), YearEndAwardKind.HappyStaffTrophy => (27, 24),
        YearEndAwardKind.RatsKilledTrophy => (27, 26), YearEndAwardKind.RatAccuracyTrophy => (27, 29),
        YearEndAwardKind.HealthyPlantsTrophy => (27, 30),
        YearEndAwardKind.HighReputation => (55, 2), YearEndAwardKind.PoorReputation => (56, 2),
        YearEndAwardKind.HighValue => (55, 5), YearEndAwardKind.LowValue => (56, 5),
        YearEndAwardKind.ManyCures => (55, 8), YearEndAwardKind.FewCures => (56, 8),
        YearEndAwardKind.FewDeaths => (55, 11), YearEndAwardKind.ManyDeaths => (56, 11),
        YearEndAwardKind.CuresOverDeaths => (55, 14),
        YearEndAwardKind.HighPopulationShare => (55, 17), YearEndAwardKind.LowPopulationShare => (56, 17),
        YearEndAwardKind.HappyPatients => (55, 20), YearEndAwardKind.UnhappyPatients => (56, 20),
        YearEndAwardKind.HappyStaff => (55, 23), YearEndAwardKind.UnhappyStaff => (56, 23),
        YearEndAwardKind.Clean => (55, 26), YearEndAwardKind.Dirty => (56, 26),
        YearEndAwardKind.ShortWaits => (55, 29), YearEndAwardKind.LongWaits => (56, 29),
        YearEndAwardKind.EmergenciesSaved => (55, 32), YearEndAwardKind.EmergenciesLost => (56, 32),
        YearEndAwardKind.GoodResearch => (55, 35), YearEndAwardKind.PoorResearch => (56, 35),
        YearEndAwardKind.WellKeptMachines => (55, 38), YearEndAwardKind.NeglectedMachines => (56, 38),
        _ => (56, 14)
    };

    /// <summary>
    /// Top-left of an award slot: indexes 0 to 2 form the left column at x 16, 3 to 5 the right
    /// column at x 525, and index modulo 3 picks the row, so index 4 gives (525, 189).
    /// </summary>
    public static Point AwardPlace(int index) => new(index < 3 ? 16 : 525, (index % 3) switch
    {
        0 => 74,
        1 => 189,
        _ => 304
    });

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        var graphics = host.Graphics!;
        var hospital = host.Simulation.Hospitals[host.Player];
        var sheet = graphics.Sheet("AWARD03V", Palette, "QDATA")!;
        // Mouse position relative to the window, the same space as the hit rectangles.
        var local = new Point(mouse.X, mouse.Y) - origin;
        var held = mouse.LeftButton == ButtonState.Pressed;
        // The awards page uses AWARD01V as its background and the statistics page uses the palette
        // picture.
        batch.Draw(graphics.Picture(_awardsPage ? "AWARD01V" : Palette)!, origin.ToVector2(), Color.White);
        void Sprite(int sprite, int x, int y) => sheet.Draw(batch, sprite, origin.X + x, origin.Y + y, Color.White);
        // Draws a button's pressed sprite only while the left button is held, the press began on
        // that button and the cursor is still inside it.
        void Tap(string key, Rectangle area, int sprite) { if (held && _pressed == key && area.Contains(local)) { Sprite(sprite, area.X, area.Y); } }
        Tap("close", Close, 1);
        // On the statistics page only the close and awards buttons exist, so the trophy-room
        // drawing is skipped.
        if (!_awardsPage)
        {
            Tap("awards", ToAwards, 3);
            DrawStatistics(batch, host, graphics.Font("FONT45V", Palette)!, origin);
            return;
        }
        // Prizes is recomputed on each Draw call from the same list ButtonAt reads, so slot
        // indexes match between drawing and hit testing.
        var (trophies, awards) = Prizes(hospital);
        for (var i = 0; i < Math.Min(3, trophies.Count); i++)
        {
            Sprite(TrophyPlaces[i].Band, TrophyPlaces[i].Area.X, TrophyPlaces[i].Area.Y);
        }
        for (var i = 0; i < Math.Min(6, awards.Count); i++)
        {
            var place = AwardPlace(i); var award = awards[i];
            // The badge sprite depends on whether money plus reputation is positive; a total of
            // zero or less takes sprite 11.
            Sprite(award.Money + award.Reputation > 0 ? 10 : 11, place.X + 12, place.Y + 11);
            // Frame sprite 23 and then the slot's shadow from Shadows are drawn over the badge.
            Sprite(23, place.X, place.Y); Sprite(Shadows[i], place.X, place.Y);
        }
        // The bounds check skips the plaque when the stored index is past the current trophy list.
        if (_trophy is int trophy && trophy < trophies.Count)
        {
            // Four stacked plaque pieces; the citation is centred in a 185-pixel column starting
            // at (225, 105).
            Sprite(19, 206, 87); Sprite(20, 206, 161); Sprite(21, 206, 233); Sprite(22, 206, 321);
            Tap("plaque", PlaqueClose, 2);
            Motivation(batch, host, graphics.Font("FONT46V", Palette)!, origin, trophies[trophy], 225, 105, 185, 330);
        }
        else if (_award is int selected && selected < awards.Count)
        {
            Sprite(16, 206, 87); Sprite(17, 206, 200); Sprite(18, 206, 304);
            // A scroll whose money plus reputation is not positive gets the extra sprite 15.
            if (awards[selected].Money + awards[selected].Reputation <= 0)
            {
                Sprite(15, 300, 341);
            }
            Tap("scroll", ScrollClose, 2);
            Motivation(batch, host, graphics.Font("FONT47V", Palette)!, origin, awards[selected], 235, 125, 165, 290);
        }
        else { Tap("statistics", ToStatistics, 3); }
    }

    /// <summary>
    /// A click completes on release: a fresh press stores the button under the cursor, and a
    /// release acts only over that same button, so dragging off cancels it.
    /// </summary>
    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous)
    {
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released) { _pressed = ButtonAt(host, local); return; }
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed) { return; }
        // _pressed is cleared on every release, whether or not it matches.
        var pressed = _pressed; _pressed = null;
        if (pressed is null || pressed != ButtonAt(host, local)) { return; }
        // Close plays no4.wav and every other button plays selectx.wav.
        host.PlaySound(pressed == "close" ? "no4.wav" : "selectx.wav");
        switch (pressed)
        {
            case "close": host.Close(window); return;
            case "awards": _awardsPage = true; return;
            case "statistics": _awardsPage = false; return;
            case "plaque": _trophy = null; return;
            case "scroll": _award = null; return;
        }
        // Slot keys end in a single digit, 0 to 2 for trophies and 0 to 5 for awards, so the last
        // character minus '0' is the index; opening one overlay clears the other.
        if (pressed.StartsWith("trophy", StringComparison.Ordinal)) { _trophy = pressed[^1] - '0'; _award = null; return; }
        if (pressed.StartsWith("award", StringComparison.Ordinal)) { _award = pressed[^1] - '0'; _trophy = null; }
    }

    /// <summary>
    /// The checks run in priority order: Close is always tested first, then only the buttons of the
    /// current state, so while a plaque or scroll is open nothing behind it reacts.
    /// </summary>
    private string? ButtonAt(IWindowHost host, Point local)
    {
        if (Close.Contains(local)) { return "close"; }
        if (!_awardsPage) { return ToAwards.Contains(local) ? "awards" : null; }
        if (_trophy is not null) { return PlaqueClose.Contains(local) ? "plaque" : null; }
        if (_award is not null) { return ScrollClose.Contains(local) ? "scroll" : null; }
        if (ToStatistics.Contains(local)) { return "statistics"; }
        var (trophies, awards) = Prizes(host.Simulation.Hospitals[host.Player]);
        for (var i = 0; i < Math.Min(3, trophies.Count); i++)
        {
            if (TrophyPlaces[i].Area.Contains(local)) { return "trophy" + i; }
        }
        for (var i = 0; i < Math.Min(6, awards.Count); i++)
        {
            // Award slots are 105 by 103 pixels, placed from AwardPlace.
            if (new Rectangle(AwardPlace(i), new Point(105, 103)).Contains(local)) { return "award" + i; }
        }
        return null;
    }

    /// <summary>
    /// Splits last year's prizes into trophies and the rest, keeping their order from
    /// LastYearAwards.
    /// </summary>
    private static (List<YearEndAward> Trophies, List<YearEndAward> Awards) Prizes(Hospital hospital) =>
        (hospital.LastYearAwards.Where(award => IsTrophy(award.Kind)).ToList(),
            hospital.LastYearAwards.Where(award => !IsTrophy(award.Kind)).ToList());

    /// <summary>
    /// Draws the citation wrapped to width pixels and centred line by line from (x, y), then a
    /// label and a signed value centred in a 200-pixel band at x 220, with the value 25 pixels
    /// below the label at kindY.
    /// </summary>
    private static void Motivation(SpriteBatch batch, IWindowHost host, TextRenderer font, Point origin,
        YearEndAward prize, int x, int y, int width, int kindY)
    {
        var (band, line) = Text(prize.Kind);
        // A %d in the text becomes Detail, or is removed when Detail is 0; without a text table
        // the kind's name is shown instead.
        var message = (host.Texts?.String(band, line) ?? prize.Kind.ToString()).Replace("%d",
            prize.Detail == 0 ? string.Empty : prize.Detail.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        var lines = MapViewScreen.WrapToWidth(message, width, line => font.Measure(line).Width);
        for (var index = 0; index < lines.Count; index++)
        {
            font.Draw(batch, lines[index],
                new Vector2(origin.X + x + (width - font.Measure(lines[index]).Width) / 2, origin.Y + y + index * font.LineHeight), 1);
        }
        // Money takes precedence: reputation is shown only when Money is 0.
        var cash = prize.Money != 0;
        var kind = cash ? host.Texts?.String(63, 2) ?? "Cash" : host.Texts?.String(63, 1) ?? "Reputation";
        // Both formats always sign the number: Money 250 gives +250, Money 0 gives +0, and
        // Reputation -3 gives -3%.
        var value = cash ? prize.Money.ToString("+0;-0", CultureInfo.InvariantCulture)
            : prize.Reputation.ToString("+0'%';-0'%'", CultureInfo.InvariantCulture);
        font.Draw(batch, kind, new Vector2(origin.X + 220 + (200 - font.Measure(kind).Width) / 2, origin.Y + kindY), 1);
        font.Draw(batch, value, new Vector2(origin.X + 220 + (200 - font.Measure(value).Width) / 2, origin.Y + kindY + 25), 1);
    }

    /// <summary>
    /// Draws the charts page: a year title and six ranked tables, each listing every entry from
    /// Entries with its name at x and its value right-aligned 170 pixels further right.
    /// </summary>
    private static void DrawStatistics(SpriteBatch batch, IWindowHost host, TextRenderer font, Point origin)
    {
        // Centres text in a band width pixels wide starting at x; a 200-pixel band and an 80-pixel
        // text put the text 60 pixels in.
        void Centred(string text, int x, int at, int width) =>
            font.Draw(batch, text, new Vector2(origin.X + x + (width - font.Measure(text).Width) / 2, origin.Y + at), 1);
        var simulation = host.Simulation;
        // The title year is the simulation year plus 1998, so year 2 shows as 2000.
        Centred(UiText.Format("brilerel.annual_report.charts", "Charts %1%", simulation.Date.Year + 1998), 210, 30, 200);
        var entries = Entries(host);
        // Each tuple gives the line in text table 26, a fallback label, the table position, the
        // sort direction and the value read from an entry; only Deaths ranks ascending, so the
        // fewest deaths come first.
        foreach (var (line, fallback, x, y, ascending, value) in new (int, string, int, int, bool, Func<ChartEntry, long>)[]
        {
            (1, "Money", 140, 98, false, entry => entry.Money), (2, "Salary", 328, 98, false, entry => entry.Salary),
            (4, "Cures", 140, 205, false, entry => entry.Cured), (5, "Deaths", 328, 205, true, entry => entry.Deaths),
            (10, "Visitors", 140, 310, false, entry => entry.Visitors), (11, "Total value", 328, 310, false, entry => entry.Value)
        })
        {
            Centred(host.Texts?.String(26, line) ?? fallback, x, y, 170);
            var rank = 0;
            foreach (var entry in Ranked(entries, value, ascending))
            {
                // Rows start 30 pixels under the heading and are 15 pixels apart; the list is
                // drawn with no cap on the number of rows.
                var at = y + 30 + rank * 15;
                font.Draw(batch, entry.Name.ToUpperInvariant(), new Vector2(origin.X + x, origin.Y + at), 1);
                var text = value(entry).ToString(CultureInfo.InvariantCulture);
                font.Draw(batch, text, new Vector2(origin.X + x + 100 + 70 - font.Measure(text).Width, origin.Y + at), 1);
                rank++;
            }
        }
    }

    /// <summary>A player or competitor hospital supplied to a year-end chart.</summary>
    internal readonly record struct ChartEntry(string Name, long Money, long Salary, long Cured, long Deaths, long Visitors, long Value);

    /// <summary>
    /// Gathers chart rows: the non-vacant hospitals in index order, then every competitor in
    /// simulation order.
    /// </summary>
    internal static List<ChartEntry> Entries(IWindowHost host)
    {
        var simulation = host.Simulation;
        // Names are looked up with each hospital's index before vacant ones are dropped, so names
        // stay aligned with Hospitals; money here is balance minus loan.
        var entries = simulation.Hospitals.Select((hospital, index) => (hospital, Entry: new ChartEntry(
            ProgressReportScreen.HospitalName(host, index), hospital.Balance - hospital.Loan, hospital.PlayerSalary,
            hospital.Cured, hospital.Deaths, hospital.Visitors, hospital.Value))).Where(pair => !pair.hospital.IsVacant)
            .Select(pair => pair.Entry).ToList();
        // Competitor money is the balance alone.
        entries.AddRange(simulation.Competitors.Select(c => new ChartEntry(c.Name, c.Balance, c.PlayerSalary,
            c.Cured, c.Deaths, c.Visitors, c.Value)));
        return entries;
    }

    /// <summary>The graph order: the selected value, then player index or competitor order.</summary>
    internal static IEnumerable<ChartEntry> Ranked(IReadOnlyList<ChartEntry> entries, Func<ChartEntry, long> value,
        bool ascending) =>
        (ascending ? entries.Select((entry, i) => (entry, i)).OrderBy(e => value(e.entry)).ThenBy(e => e.i)
            : entries.Select((entry, i) => (entry, i)).OrderByDescending(e => value(e.entry)).ThenBy(e => e.i))
            .Select(e => e.entry);
}
