/*
 * Draws and drives the bank manager's room and its statement page, with the _statement flag
 * choosing which page is shown. Draw paints the page's background, the animated face and the
 * centred figures, or the statement page. Mouse turns a press and a release on the same button
 * into a Click, which plays a sound and then submits a loan command, opens or closes a window, or
 * changes page or graph state. ButtonAt is shared by drawing, clicking and tooltips, so all three
 * agree on which region is under the pointer. Draw dereferences every graphics lookup that
 * IsAvailable checks, so that check must pass before the screen is drawn.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using System.Globalization;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The bank manager's room: the manager's animated face, the hospital's
/// value, balance, loan and interest, what each insurer owes (with its graph), the
/// loan buttons, and the statement page, which a click anywhere leaves again.</summary>
internal sealed class BankManagerScreen
{
    // one face animation step
    public const long TickMilliseconds = 55;
    private const string Palette = "BANK01V";
    private const string StatPalette = "STAT01V";

    /// <summary>
    /// The face animation is timed from this tick count, so each new screen starts its loop at step
    /// 0.
    /// </summary>
    private readonly long _opened;
    private bool _statement;
    /// <summary>
    /// While set, only this insurer's name is drawn and the ungraph button is live. Switching page
    /// clears it.
    /// </summary>
    private int? _graph;      // the insurer whose graph is open, 1..3
    /// <summary>
    /// Holds the key of the button under the pointer when the left button went down. It is null if
    /// the press landed on no button.
    /// </summary>
    private string? _pressed;

    public BankManagerScreen(bool statement = false)
    {
        _opened = Environment.TickCount64;
        _statement = statement;
    }

    public bool IsShowingStatement => _statement;

    /// <summary>
    /// Clearing the graph here means a return to the room always shows all three insurers.
    /// </summary>
    public void ShowStatement(bool show)
    {
        _statement = show;
        _graph = null;
    }

    /// <summary>
    /// Draw and DrawPressed use "!" on these same lookups, so a false result means the screen
    /// cannot be drawn.
    /// </summary>
    public static bool IsAvailable(IWindowHost host)
    {
        var graphics = host.Graphics;
        return graphics != null && graphics.Picture(Palette) != null
            && graphics.Picture(StatPalette) != null
            && graphics.Sheet("BANK02V", Palette, "QDATA", complex: true) != null
            && graphics.Font("FONT36V", Palette) != null
            && graphics.Font("FONT37V", StatPalette) != null;
    }

    /// <summary>The face's sprites after the given number of animation steps: the
    /// texture, the eyes and the mouth each cycle through their frames during fixed
    /// windows of a 421-step loop.</summary>
    public static (int Base, int Eyes, int Mouth) Face(long ticks)
    {
        int texture = 7;
        int eyes = 9;
        int mouth = 12;
        int textureTicks = 0;
        int eyeTicks = 0;
        int mouthTicks = 0;
        // Steps wrap every 421, which is about 23 seconds at 55 ms a step. The loop replays every
        // step from 1 up to the current one on each call, so the frame depends only on the
        // position in the loop. The windows in the three branches never overlap, so each step
        // advances at most one feature.
        int total = (int)(ticks % 421L);
        for (int tick = 1; tick <= total; tick++)
        {
            // the face texture, three steps a frame
            if (tick >= 24 && tick <= 35 || tick >= 49 && tick <= 54
                || tick >= 70 && tick <= 75 || tick >= 164 && tick <= 175
                || tick >= 189 && tick <= 194 || tick >= 219 && tick <= 224
                || tick >= 340 && tick <= 351)
            {
                // The counters carry over between windows instead of resetting. With ticks = 30,
                // steps 24 to 30 fall in the first window: the texture becomes 8 at step 26 and 7
                // again at step 29, so the result is (7, 9, 12).
                if (++textureTicks > 2)
                {
                    textureTicks = 0;
                    // The texture alternates between sprites 7 and 8.
                    texture = texture == 8 ? 7 : texture + 1;
                }
            }
            // the eyes, four steps a frame
            else if (tick >= 88 && tick <= 99 || tick >= 248 && tick <= 259
                || tick >= 298 && tick <= 321)
            {
                if (++eyeTicks > 3)
                {
                    eyeTicks = 0;
                    // The eyes cycle through sprites 9, 10 and 11.
                    eyes = eyes == 11 ? 9 : eyes + 1;
                }
            }
            // the mouth, four steps a frame
            else if (tick >= 132 && tick <= 139 || tick >= 272 && tick <= 279)
            {
                if (++mouthTicks > 3)
                {
                    mouthTicks = 0;
                    // The mouth cycles through sprites 12 to 15 and then wraps.
                    mouth = mouth == 15 ? 12 : mouth + 1;
                }
            }
        }

        return (texture, eyes, mouth);
    }

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        var graphics = host.Graphics!;
        // This expects host.Player to index an existing hospital.
        var hospital = host.Simulation.Hospitals[host.Player];
        // Button areas are measured from the screen's origin, so the pointer is converted into the
        // same coordinates.
        var local = new Point(mouse.X, mouse.Y) - origin;

        if (_statement)
        {
            batch.Draw(graphics.Picture(StatPalette)!, origin.ToVector2(), Color.White);
            DrawPressed(batch, graphics, origin, local, mouse);
            DrawStatement(batch, host, graphics.Font("FONT37V", StatPalette)!, origin, hospital);
            return;
        }

        batch.Draw(graphics.Picture(Palette)!, origin.ToVector2(), Color.White);
        var smiley = graphics.Sheet("BANK02V", Palette, "QDATA", complex: true)!;
        // The elapsed milliseconds are divided into 55 ms steps. For example, 1,100 ms after
        // opening gives step 20.
        var (texture, eyes, mouth) = Face((Environment.TickCount64 - _opened) / TickMilliseconds);
        // the mouth, then the face texture, then the eyes
        smiley.Draw(batch, mouth, origin.X + 303, origin.Y + 199, Color.White);
        smiley.Draw(batch, texture, origin.X + 298, origin.Y + 173, Color.White);
        smiley.Draw(batch, eyes, origin.X + 296, origin.Y + 165, Color.White);
        // Sprite 1 is drawn only while an insurer's graph is open.
        if (_graph is not null)
            smiley.Draw(batch, 1, origin.X + 417, origin.Y + 150, Color.White);
        DrawPressed(batch, graphics, origin, local, mouse);

        // each text centred in its box
        var font = graphics.Font("FONT36V", Palette)!;
        // The centring uses integer division. Text 43 pixels wide in a 143-pixel box starts 50
        // pixels in.
        void Centred(string text, int x, int y, int width) =>
            font.Draw(batch, text,
                new Vector2(origin.X + x + (width - font.Measure(text).Width) / 2, origin.Y + y));
        Centred(Text(host, 36, 1, "Hospital value"), 60, 109, 143);
        Centred(Money(hospital.Value), 60, 139, 143);
        Centred(Text(host, 36, 2, "Balance"), 60, 174, 143);
        Centred(Money(hospital.Balance), 60, 204, 143);
        Centred(Text(host, 36, 3, "Current loan"), 60, 239, 143);
        Centred(Money(hospital.Loan), 60, 269, 143);
        Centred(Text(host, 36, 4, "Interest payment"), 60, 305, 143);
        // The monthly interest is the yearly rate, in hundredths of a percent, applied to the loan
        // and divided by 12, truncating at each division. A loan of 10000 at rate 500 gives
        // 10000*500/10000 = 500, then 500/12 = 41.
        Centred(Money(hospital.Loan * hospital.InterestRate / 10000L / 12L), 60, 334, 143);

        Centred(Text(host, 36, 5, "Insurance owed"), 430, 102, 158);
        // With a graph open, only that insurer's name is shown, in the first company slot.
        if (_graph is int shown)
        {
            Centred(Company(host, shown), 430, 132, 158);
        }
        else for (int company = 1; company <= 3; company++)
        {
            // Insurer n's name sits at y 72+60n and its amount 30 pixels below, so the rows start
            // at 132, 192 and 252.
            Centred(Company(host, company), 430, 72 + 60 * company, 158);
            Centred(Money(hospital.InsuranceOwed(company)), 430, 102 + 60 * company, 100);
        }
        Centred(Text(host, 36, 6, "Inflation rate"), 430, 312, 100);
        // The inflation figure is a fixed 4.5 and does not come from the simulation.
        Centred(Percent(4.5m), 550, 313, 38);
        Centred(Text(host, 36, 7, "Interest rate"), 430, 342, 100);
        // A rate of 500 displays as "5 %".
        Centred(Percent(hospital.InterestRate / 100m), 550, 342, 38);
    }

    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse,
        MouseState previous)
    {
        // A click counts only when the release lands on the same button as the press. Moving off
        // the button before letting go cancels it.
        string? target = ButtonAt(local)?.Key;
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
            _pressed = target;
        else if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
        {
            string? held = _pressed;
            _pressed = null;
            if (held != null && held == target)
                Click(host, window, held);
        }
    }

    /// <summary>The tooltip under the pointer: the button briefings, and on the main
    /// screen the notes on each figure and on what each insurer owes.</summary>
    public string? Tooltip(IWindowHost host, Point local)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        if (ButtonAt(local) is { } button)
        {
            return button.Key switch
            {
                "close" => _statement ? Tip(162, "Close the statement")
                    : Tip(218, "Close the bank manager"),
                "borrow" => Tip(214, "Borrow $5,000 from the bank"),
                "repay" => Tip(213, "Repay $5,000 of the loan"),
                "graph1" or "graph2" or "graph3" =>
                    Format(Tip(220, "Show the graph of %s"), Company(host, button.Key[^1] - '0')),
                "ungraph" => Tip(222, "Back to the companies"),
                "town" => UiText.Get("brilerel.menu.town_map", "Town map"),
                _ => null,
            };
        }
        // The statement page has tooltips only on its buttons.
        if (_statement)
            return null;
        (int Index, string Fallback, Rectangle Area)[] notes =
        {
            (210, "The value of your hospital", Corners(60, 105, 203, 157)),
            (211, "Your balance", Corners(60, 170, 203, 222)),
            (212, "Your current loan", Corners(60, 235, 203, 287)),
            (215, "The interest you pay each month", Corners(60, 300, 203, 352)),
            (216, "The yearly inflation rate", Corners(430, 308, 589, 331)),
            (217, "The bank's yearly interest rate", Corners(430, 337, 589, 360)),
        };
        foreach (var (index, fallback, area) in notes)
            if (area.Contains(local))
                return Tip(index, fallback);
        for (int company = 1; company <= 3; company++)
        {
            // These regions only apply while no graph is open, because a graph hides the
            // per-insurer rows.
            if (_graph is null && Corners(430, 68 + 60 * company, 589,
                120 + 60 * company).Contains(local))
            {
                return Format(Tip(219, "What %s owes you"), Company(host, company));
            }
        }
        return null;
    }

    /// <summary>Acts on a completed click: closes the screen, opens the town map,
    /// borrows or repays (control held passes the alternate amount), opens or shuts
    /// an insurer's graph, or switches between the room and the statement.</summary>
    private void Click(IWindowHost host, UiWindow window, string key)
    {
        // The Control state is read at the moment of the click and is only passed on to the
        // command.
        bool fast = InputScript.Keyboard().IsKeyDown(Keys.LeftControl)
            || InputScript.Keyboard().IsKeyDown(Keys.RightControl);
        var hospital = host.Simulation.Hospitals[host.Player];
        switch (key)
        {
            case "close":
                host.PlaySound("no4.wav");
                host.Close(window);
                return;
            case "town":
                host.PlaySound("selectx.wav");
                host.Open(new TownMapWindow());
                return;
            case "borrow":
                // Borrowing is refused when another 5000 would exceed MaxLoan. With a limit of
                // 50000, a loan of 45000 may borrow but 46000 may not.
                bool borrowable = hospital.Loan + 5000L <= hospital.MaxLoan;
                host.PlaySound(borrowable ? "selectx.wav" : "wrong2.wav");
                if (borrowable)
                    host.Submit(new BorrowCommand(fast));
                return;
            case "repay":
                // Repaying needs an outstanding loan and a balance covering the smaller of 5000
                // and the loan. A loan of 3000 can be repaid with a balance of 3000.
                bool repayable = hospital.Loan > 0
                    && hospital.Balance >= Math.Min(5000L, hospital.Loan);
                host.PlaySound(repayable ? "selectx.wav" : "wrong2.wav");
                if (repayable)
                    host.Submit(new RepayCommand(fast));
                return;
            case "graph1" or "graph2" or "graph3":
                host.PlaySound("selectx.wav");
                _graph = key[^1] - '0';
                return;
            case "ungraph":
                host.PlaySound("selectx.wav");
                _graph = null;
                return;
            case "statement":
                host.PlaySound("selectx.wav");
                _statement = true;
                _graph = null;
                return;
            case "main":
                host.PlaySound("selectx.wav");
                _statement = false;
                return;
        }
    }

    /// <summary>
    /// Any point inside the 640×480 screen gets the bank cursor for the current page, and any point
    /// outside gets no cursor.
    /// </summary>
    public GameCursor? Cursor(Point local) =>
        new Rectangle(0, 0, 640, 480).Contains(local)
            ? (_statement ? GameCursor.BankSummary : GameCursor.Bank)
            : null;

    /// <summary>The statement page: the column headings, up to twenty transactions
    /// with their date, description, amount and balance, and the current balance.</summary>
    private static void DrawStatement(SpriteBatch batch, IWindowHost host,
        TextRenderer font, Point origin, Hospital hospital)
    {
        void At(string text, int x, int y) =>
            font.Draw(batch, text, new Vector2(origin.X + x, origin.Y + y));
        // centred in each column's box
        void Centred(string text, int x, int y, int width) =>
            At(text, x + (width - font.Measure(text).Width) / 2, y);

        Centred(Text(host, 37, 1, "Date"), 44, 37, 65);
        Centred(Text(host, 37, 2, "Details"), 125, 40, 230);
        Centred(Text(host, 37, 3, "Money out"), 373, 42, 70);
        Centred(Text(host, 37, 4, "Money in"), 449, 41, 70);
        Centred(Text(host, 37, 5, "Balance"), 525, 40, 70);

        // This takes the first twenty stored transactions and draws them in the reverse of their
        // stored order.
        var lines = hospital.Transactions.Take(20).Reverse().ToList();
        for (int drawn = 1; drawn <= lines.Count; drawn++)
        {
            var transaction = lines[drawn - 1];
            // Rows are 15 pixels apart, and the first row is at y 75.
            int y = drawn * 15 + 60;
            var date = BrileRel.Sim.Calendar.GameDate.FromHours(transaction.Hour);
            // The month name comes from text section 6 when texts are loaded, and otherwise falls
            // back to the invariant abbreviated name.
            At(FormattableString.Invariant($"{date.Day} {host.Texts?.String(6, date.Month)
                    ?? CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(date.Month)}"), 48, y);
            At(MoneyPanels.Describe(transaction, hospital), 129, y);
            // money out in one column, money in in the next
            At(Money(Math.Abs(transaction.Amount)), transaction.Amount < 0 ? 377 : 453, y);
            At(Money(transaction.Balance), 529, y);
        }

        Centred(Text(host, 37, 6, "Current balance"), 373, 420, 140);
        // This balance is written as "$123", without the space that Money adds.
        Centred(FormattableString.Invariant($"${hospital.Balance}"), 526, 421, 70);
    }

    /// <summary>Draws the pressed frame of the button the mouse holds down, while
    /// the pointer stays over it.</summary>
    private void DrawPressed(SpriteBatch batch, OriginalGraphics graphics, Point origin,
        Point local, MouseState mouse)
    {
        // The pressed frame shows only while the left button is held after a press that landed on
        // a button.
        if (mouse.LeftButton != ButtonState.Pressed || _pressed == null) return;
        // Buttons with sprite 0 have no pressed frame. The pointer must still be over the button
        // that was pressed.
        if (ButtonAt(local) is not { Sprite: > 0 } button || button.Key != _pressed) return;
        graphics.Sheet("BANK02V", Palette, "QDATA", complex: true).Draw(batch,
            button.Sprite, origin.X + button.Area.X, origin.Y + button.Area.Y, Color.White);
    }

    /// <summary>The clickable regions of both pages; the first match wins.</summary>
    private static readonly Button[] Buttons =
    {
        new("close", new Rectangle(607, 448, 26, 26), 4, Page.Main),
        new("close", new Rectangle(601, 442, 26, 26), 4, Page.Statement),
        new("town", new Rectangle(250, 390, 200, 50), 0, Page.Main),
        new("borrow", new Rectangle(192, 265, 21, 21), 6, Page.Main),
        new("repay", new Rectangle(50, 265, 21, 21), 5, Page.Main),
        new("graph1", new Rectangle(547, 157, 42, 23), 3, Page.Main),
        new("graph2", new Rectangle(547, 217, 42, 23), 3, Page.Main),
        new("ungraph", new Rectangle(547, 277, 42, 23), 2, Page.Main),
        new("graph3", new Rectangle(547, 277, 42, 23), 3, Page.Main),
        new("statement", new Rectangle(230, 100, 160, 300), 0, Page.Main),
        // the statement page: click anywhere to go back to the room
        new("main", new Rectangle(0, 0, 640, 440), 0, Page.Statement),
    };

    /// <summary>
    /// The first matching button wins. ungraph and graph3 share an area, and because ungraph comes
    /// first and only counts while a graph is open, that spot shuts an open graph and otherwise
    /// opens graph3. The town button is listed before the statement area, so it wins where the two
    /// overlap.
    /// </summary>
    private Button? ButtonAt(Point local) => Buttons.FirstOrDefault(button =>
        button.Page == (_statement ? Page.Statement : Page.Main)
        && (button.Key != "ungraph" || _graph is not null)
        && button.Area.Contains(local));

    /// <summary>A clickable region of a page and the sprite drawn while it is
    /// pressed (0 for none).</summary>
    private sealed record Button(string Key, Rectangle Area, int Sprite, Page Page);

    private enum Page
    {
        Main,
        Statement,
    }

    /// <summary>
    /// The fallback is used when no texts are loaded or the entry is missing.
    /// </summary>
    private static string Text(IWindowHost host, int section, int index, string fallback) =>
        host.Texts?.String(section, index) ?? fallback;

    /// <summary>
    /// An insurer without a name falls back to "Company n".
    /// </summary>
    private static string Company(IWindowHost host, int company) =>
        MoneyPanels.InsuranceCompanyName(host.Texts, host.Simulation.Hospitals[host.Player],
            company) ?? FormattableString.Invariant($"Company {company}");

    /// <summary>
    /// Amounts are written as invariant digits with no thousands separators, for example "$ 12500".
    /// </summary>
    private static string Money(long amount) =>
        FormattableString.Invariant($"$ {amount}");

    /// <summary>
    /// The format drops trailing zeros, so 4.5 gives "4.5 %" and 5 gives "5 %".
    /// </summary>
    private static string Percent(decimal value) =>
        FormattableString.Invariant($"{value:0.##} %");

    /// <summary>
    /// Every "%s" is replaced using an ordinal, case-sensitive match.
    /// </summary>
    private static string Format(string template, string name) =>
        template.Replace("%s", name, StringComparison.Ordinal);

    /// <summary>
    /// Edge coordinates become a width and a height, so (60, 105, 203, 157) is a 143×52 box.
    /// </summary>
    private static Rectangle Corners(int left, int top, int right, int bottom) =>
        new(left, top, right - left, bottom - top);
}
