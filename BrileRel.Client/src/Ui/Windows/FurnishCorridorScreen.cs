/*
 * Keeps a quantity per corridor object, keyed by definition id, which Draw renders each frame and
 * Mouse edits through Change, bounded to 0..99 and by the hospital's bank balance. Mouse compares
 * the current and previous mouse states to find press and release edges. Most controls act on
 * release over the same control that was pressed, while the -/+ buttons act on press and then
 * auto-repeat. Confirm runs Buy, which turns the quantities into a flat list of repeated
 * definitions, closes the window and hands the list to the callback. Draw dereferences the sheet
 * and fonts that IsAvailable checks for.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Input;
using BrileRel.Client.Rendering;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Sim.Definitions;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The corridor furnishing screen: pick a quantity of each corridor object, with the
/// hovered object's price and the total, then buy. The object list is the corridor-marked
/// definitions; the purchase is handed on from the screen's confirm.</summary>
internal sealed class FurnishCorridorScreen
{
    /// <summary>
    /// Window size in pixels; every rectangle below is in the same window-local space, measured
    /// from this window's top-left corner.
    /// </summary>
    public static readonly Point Size = new(360, 274);

    /// <summary>The list order.</summary>
    public static readonly string[] Order =
    [
        "reception_desk", "bench", "drinks_machine", "extinguisher", "radiator", "bin", "plant",
    ];

    /// <summary>The object preview animation ids.</summary>
    public static readonly IReadOnlyDictionary<string, int> Previews = new Dictionary<string, int>
    {
        ["analyser"] = 5092, ["autopsy"] = 5102, ["bed"] = 910, ["bench"] = 902, ["bin"] = 5096,
        ["blood_machine"] = 5094, ["bookcase"] = 5104, ["cabinet"] = 5054, ["cardio"] = 918,
        ["cast_remover"] = 5072, ["chair"] = 5056, ["comfortable_chair"] = 5110, ["computer"] = 5090,
        ["console"] = 922, ["couch"] = 5064, ["crash_trolley"] = 916, ["desk"] = 900, ["dna_fixer"] = 5070,
        ["drinks_machine"] = 906, ["electrolyser"] = 930, ["extinguisher"] = 912, ["hair_restorer"] = 5074,
        ["inflator"] = 908, ["jelly_moulder"] = 928, ["lecture_chair"] = 5084, ["loo"] = 5098,
        ["operating_table"] = 5080, ["pharmacy_cabinet"] = 5088, ["plant"] = 934, ["pool_table"] = 5058,
        ["projector"] = 5086, ["radiation_shield"] = 922, ["radiator"] = 914, ["reception_desk"] = 5060,
        ["scanner"] = 920, ["screen"] = 926, ["shower"] = 5100, ["sink"] = 5082, ["skeleton"] = 5108,
        ["slicer"] = 932, ["sofa"] = 5066, ["surgeon_screen"] = 926, ["tv"] = 5052, ["ultrascanner"] = 5068,
        ["video_game"] = 5106, ["x_ray"] = 5076, ["x_ray_viewer"] = 5078,
    };

    /// <summary>
    /// Checked before any row in ButtonAt.
    /// </summary>
    private static readonly Rectangle Cancel = new(9, 237, 129, 28);
    private static readonly Rectangle Confirm = new(154, 238, 197, 28);
    /// <summary>The injectable corridor object table.</summary>
    private Func<IWindowHost, List<ObjectDefinition>>? _source;

    /// <summary>
    /// A missing key counts as zero; ids outside the current list are ignored by Total and Buy.
    /// </summary>
    private readonly Dictionary<string, int> _quantities = [];
    /// <summary>
    /// Row index under the pointer, or -1; it can name one of the ten row slots beyond the item
    /// count, so readers check it against items.Count.
    /// </summary>
    private int _hovered = -1;
    /// <summary>
    /// Key of the control where the left button went down; a release acts only if it lands on the
    /// same key.
    /// </summary>
    private string? _pressed;
    /// <summary>
    /// Environment.TickCount64 milliseconds at which the next held -/+ repeat may fire.
    /// </summary>
    private long _nextRepeat;

    /// <param name="source">The injectable corridor object list; <see langword="null"/>
    /// for the corridor objects on the host's content.</param>
    public FurnishCorridorScreen(Func<IWindowHost, List<ObjectDefinition>>? source = null) =>
        _source = source;

    /// <summary>Whether the screen's sprite sheet and fonts are loaded.</summary>
    public static bool IsAvailable(IWindowHost host) =>
        host.Graphics is { } g && g.Sheet("REQ10V", "MPALETTE", "QDATA") is not null
            && g.Font("FONT01V", "MPALETTE") is not null && g.Font("FONT02V", "MPALETTE") is not null;

    /// <summary>The corridor-marked objects, in list order.</summary>
    private List<ObjectDefinition> List(IWindowHost host) => _source?.Invoke(host) ?? Objects(host);

    /// <summary>
    /// FindObject results that are null are dropped by OfType, and the Where keeps only corridor
    /// objects. The rows therefore follow Order and number at most seven.
    /// </summary>
    public static List<ObjectDefinition> Objects(IWindowHost host) =>
        Order.Select(host.Simulation.Content.FindObject).OfType<ObjectDefinition>()
            .Where(o => o.CorridorObject).ToList();

    /// <summary>The total, in cash.</summary>
    public long Total(IWindowHost host) => List(host)
        .Sum(o => (long)_quantities.GetValueOrDefault(o.Id) * Price(host, o));

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        var g = host.Graphics!;
        var sheet = g.Sheet("REQ10V", "MPALETTE", "QDATA")!;
        var font = g.Font("FONT01V", "MPALETTE")!;
        var small = g.Font("FONT02V", "MPALETTE")!;

        // Pointer in window-local coordinates, so it can be tested against the rectangles
        // directly.
        var local = new Point(mouse.X, mouse.Y) - origin;
        bool held = mouse.LeftButton == ButtonState.Pressed;
        void Panel(int sprite, int left, int y) =>
            sheet.Draw(batch, sprite, origin.X + left, origin.Y + y, Color.White);
        // A control shows pressed only while the button is held, it is the one pressed, and the
        // pointer is still inside, so dragging off it unlights it.
        bool Down(string key, Rectangle area) => held && _pressed == key && area.Contains(local);
        void Text(TextRenderer f, string text, int x, int y) =>
            f.Draw(batch, text, new Vector2(origin.X + x, origin.Y + y), scale: 1);

        // The page panel and its background strips.
        Panel(228, 0, 0);
        // Eight strips, at y = 33, 43, ... 103.
        for (int y = 33; y <= 103; y += 10)
            Panel(229, 0, y);
        Panel(230, 0, 113);
        Panel(231, 0, 148);
        Panel(232, 0, 173);
        Panel(233, 0, 215);
        Panel(234, 0, 248);
        Panel(234, 0, 252);

        Panel(Down("cancel", Cancel) ? 243 : 242, Cancel.X, Cancel.Y);
        Panel(235, 146, 0);
        Panel(236, 146, 223);
        // The tutorial lights Confirm once a reception desk is chosen, and lights row names only
        // before that.
        bool bought = _quantities.GetValueOrDefault("reception_desk") > 0;
        Panel(Down("confirm", Confirm) || (bought && Tutorial.Lit("buy:reception_desk")) ? 238 : 237,
            Confirm.X, Confirm.Y);

        // The ten item rows: the row's name box, lit while pressed, and its -/+ buttons.
        var items = List(host);
        // All ten row frames are drawn; only rows backed by an item get a name box and -/+
        // buttons.
        for (int i = 0; i < 10; i++)
        {
            // Row 0 starts at y = 34, row 3 at 34 + 57 = 91.
            int top = 34 + i * 19;
            Panel(239, 146, top);
            if (i < items.Count)
            {
                Panel(Down("item" + i, ItemBox(i)) || (!bought && Tutorial.Lit("buy:" + items[i].Id))
                    ? 241 : 240, 158, top);
                Panel(Down("less" + i, Less(i)) ? 245 : 244, 285, top + 1);
                Panel(Down("more" + i, More(i)) ? 247 : 246, 329, top + 1);
            }
        }

        Text(font, host.Texts?.String(16, 4) ?? "Choose items", 163, 18);
        // The price line shows the hovered object's price.
        int unit = _hovered >= 0 && _hovered < items.Count ? Price(host, items[_hovered]) : 0;
        Text(font, string.Create(CultureInfo.InvariantCulture,
            $"{((host.Texts?.String(16, 6)) ?? "Price:").TrimEnd()} {unit}"), 24, 173);
        Text(font, string.Create(CultureInfo.InvariantCulture,
            $"{(host.Texts?.String(16, 7) ?? "Total:").TrimEnd()} {Total(host)}"), 24, 202);

        // The row names and their quantities, centred, in the second font while hovered.
        TextRenderer[] fonts = [font, small];
        for (int n = 0; n < items.Count; n++)
        {
            var lit = fonts[n == _hovered ? 1 : 0];
            // Text sits at 39 + n * 19, five pixels below the row's top.
            Text(lit, UiText.Object(items[n]), 163, 20 + (n + 1) * 19);
            string quantity = _quantities.GetValueOrDefault(items[n].Id).ToString(CultureInfo.InvariantCulture);
            // Centres the number in a 19-pixel field at x = 306; a 7-pixel-wide "3" gives 306 + 12
            // / 2 = 312.
            int qx = 306 + (19 - lit.Measure(quantity).Width) / 2;
            Text(lit, quantity, qx, 20 + (n + 1) * 19);
        }

        // The hovered object's preview animation.
        if (_hovered >= 0 && _hovered < items.Count
            && Previews.TryGetValue(items[_hovered].Id, out int animation))
            host.DrawAnimation(batch, animation, origin + new Point(72, 57));
    }

    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous,
        Action<IReadOnlyList<ObjectDefinition>> buy)
    {
        var items = List(host);
        long now = Environment.TickCount64;
        // Hover a row (entering one plays the highlight sound).
        int hovered = local.X is >= 158 and < 158 + 188 && local.Y is >= 34 and < 34 + 190
            ? (local.Y - 15) / 19 - 1 : -1;
        // The hover index is (y - 15) / 19 - 1: y = 60 gives 45 / 19 = 2, then row 1, which spans
        // 53 to 71. The sound plays only on entering a different, real row.
        if (hovered != _hovered && hovered >= 0 && hovered < items.Count)
            host.PlaySound("HLight5.wav");
        _hovered = hovered;

        string? pressed = ButtonAt(local, items.Count);
        // A right press on a name box lowers that row at once, by the modifier step, and ends the
        // frame.
        if (mouse.RightButton == ButtonState.Pressed && previous.RightButton == ButtonState.Released
            && pressed is not null)
        {
            if (pressed.StartsWith("item", StringComparison.Ordinal))
            {
                // The key's last character is the row digit, always one digit because ButtonAt
                // only yields indices below ten.
                Change(host, items[pressed[^1] - '0'], -1);
                return;
            }
        }
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            // -/+ change on the press itself and arm the first repeat 300 ms later; the other
            // controls wait for release. Returning keeps this frame from also being read as a
            // release.
            _pressed = pressed;
            if (pressed?.StartsWith("less", StringComparison.Ordinal) == true
                || pressed?.StartsWith("more", StringComparison.Ordinal) == true)
            {
                Change(host, items[pressed[^1] - '0'], pressed.StartsWith("more", StringComparison.Ordinal) ? 1 : -1);
                _nextRepeat = now + 300;
            }
            return;
        }
        // The repeat while a -/+ button is held: 300 ms, then every 80 ms.
        if (mouse.LeftButton == ButtonState.Pressed && _pressed is { } key && key == pressed
            && now >= _nextRepeat && (key.StartsWith("less", StringComparison.Ordinal)
                || key.StartsWith("more", StringComparison.Ordinal)))
        {
            // Repeats continue only while the pointer stays on the button first pressed.
            Change(host, items[key[^1] - '0'], key.StartsWith("more", StringComparison.Ordinal) ? 1 : -1);
            _nextRepeat = now + 80;
            return;
        }
        // From here on, only a left release edge matters.
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed)
            return;
        string? key_ = _pressed;
        _pressed = null;
        // Releasing away from the pressed control cancels it.
        if (key_ is null || key_ != pressed)
            return;

        switch (key_)
        {
            case "cancel":
                host.PlaySound("no4.wav");
                host.Close(window);
                break;
            case "confirm":
                Buy(host, window, buy);
                break;
            default:
                // A left click on a name raises that row by the modifier step.
                if (key_.StartsWith("item", StringComparison.Ordinal))
                    Change(host, items[key_[^1] - '0'], 1);
                break;
        }
    }

    /// <summary>Close the screen and hand on the chosen corridor objects.</summary>
    public void Buy(IWindowHost host, UiWindow window, Action<IReadOnlyList<ObjectDefinition>> buy)
    {
        host.PlaySound("selectx.wav");
        // Quantities {bench: 2, plant: 1} become [bench, bench, plant], in list order.
        var purchase = List(host)
            .SelectMany(o => Enumerable.Repeat(o, _quantities.GetValueOrDefault(o.Id))).ToList();
        // The window closes and the sound plays even with nothing chosen; only the callback is
        // skipped then.
        host.Close(window);
        if (purchase.Count > 0)
            buy(purchase);
    }

    /// <summary>The hover lines: the button under the pointer, the item rows' names, and the
    /// price and total fields.</summary>
    public string? Tooltip(IWindowHost host, Point local)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        var items = List(host);
        string? button = ButtonAt(local, items.Count);
        switch (button)
        {
            case "cancel":
                return Tip(41, "Cancel");
            case "confirm":
                return Tip(40, "Buy these objects");
            // Any other key is a row control, told apart by prefix.
            case not null:
                if (button.StartsWith("less", StringComparison.Ordinal))
                    return Tip(42, "Buy one less");
                if (button.StartsWith("more", StringComparison.Ordinal))
                    return Tip(43, "Buy one more");
                if (button.StartsWith("item", StringComparison.Ordinal))
                    return UiText.Object(items[button[^1] - '0']);
                break;
        }
        // Hit areas around the price and total lines drawn at y = 173 and 202.
        var priceBox = new Rectangle(20, 168, 107, 19);
        var totalBox = new Rectangle(20, 196, 107, 19);
        return priceBox.Contains(local) ? Tip(38, "The price of the object")
            : totalBox.Contains(local) ? Tip(39, "The total of what you are buying")
            : null;
    }

    /// <summary>Change an item's quantity by one, five (Shift) or ten (Control), within 0..99 and
    /// the bank balance; an unaffordable or full increase warns instead.</summary>
    private void Change(IWindowHost host, ObjectDefinition item, int by)
    {
        // Control takes precedence over Shift when both are held.
        var keys = InputScript.Keyboard();
        int step = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl) ? 10
            : keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift) ? 5 : 1;
        int current = _quantities.GetValueOrDefault(item.Id);
        // From 95, a Control step of +10 clamps to 99, so the change is 4.
        int target = Math.Clamp(current + by * step, 0, 99);
        int change = target - current;
        long funds = host.Simulation.Hospitals[host.Player].Balance;
        // Increases are checked against the whole order's total, and a step that does not fit
        // entirely is refused outright. With a balance of 1000, a total of 800 and a price of 150,
        // Shift's +5 needs 800 + 750 and warns, though one more would fit. Decreases are never
        // blocked.
        if (by > 0 && (current >= 99 || Total(host) + change * Price(host, item) > funds))
        {
            // The named text's %s is replaced with the object's name; without texts, or if the
            // lookup gives null, the English line is used.
            host.Adviser.Say(host.Texts?.Named(current >= 99 ? "adviser.warnings.cannot_buy"
                : "adviser.warnings.cannot_afford_2")?.Replace("%s", item.Name, StringComparison.Ordinal)
                    ?? "You don't have enough money in the bank to make that purchase!",
                Environment.TickCount64);
            host.PlaySound("wrong2.wav");
            return;
        }
        // Zero is stored rather than removed, which reads the same as a missing key.
        _quantities[item.Id] = target;
        host.PlaySound(by > 0 ? "AddItemJ.wav" : "DelItemJ.wav");
    }

    /// <summary>The object's cost in cash for the player's hospital.</summary>
    private static int Price(IWindowHost host, ObjectDefinition item) =>
        host.Simulation.Hospitals[host.Player].Research.ObjectCost(host.Simulation.Rules, item.Id);

    /// <summary>The i-th row's name box.</summary>
    private static Rectangle ItemBox(int i) => new(158, 34 + i * 19, 125, 19);

    /// <summary>The i-th row's -/+ buttons.</summary>
    private static Rectangle Less(int i) => new(285, 35 + i * 19, 17, 17);
    /// <summary>
    /// The -/+ buttons are 17 pixels square, one pixel below the row top, clear of the name box,
    /// which ends at x = 283.
    /// </summary>
    private static Rectangle More(int i) => new(329, 35 + i * 19, 17, 17);

    /// <summary>
    /// Returns "cancel", "confirm", or a prefix of "less", "more" or "item" followed by the row
    /// digit, or null when over none.
    /// </summary>
    private static string? ButtonAt(Point local, int count)
    {
        if (Cancel.Contains(local)) return "cancel";
        if (Confirm.Contains(local)) return "confirm";
        // Only rows that have an item are tested, so empty slots never yield a key.
        for (int i = 0; i < Math.Min(10, count); i++)
        {
            if (Less(i).Contains(local)) return "less" + i;
            if (More(i).Contains(local)) return "more" + i;
            if (ItemBox(i).Contains(local)) return "item" + i;
        }
        return null;
    }
}
