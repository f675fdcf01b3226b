/*
 * Draws and drives the casebook window, which lists the player's discovered diseases and shows one
 * selected case's statistics, price, cure type and outstanding requirements. Every draw, click,
 * key and tooltip call rebuilds the sorted disease list through Known and finds the current row
 * through Selected, using the static _chosen id. Mouse turns presses into button actions with
 * auto-repeat, or into list clicks. Price and research changes are submitted to the simulation as
 * commands rather than written directly.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Input;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Economy;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The casebook window.</summary>
internal sealed class CasebookScreen
{
    const string Palette = "DRUGN01V";
    /// <summary>
    /// How long, in milliseconds, the charge field shows the percentage instead of the money price
    /// after a price change or a new selection.
    /// </summary>
    const long PercentMilliseconds = 2_777;
    /// <summary>
    /// Held repeating buttons first act on press, then again after RepeatDelay ms, then every
    /// RepeatEvery ms while the button stays held over the same button.
    /// </summary>
    const long RepeatDelay = 300;
    const long RepeatEvery = 80;
    /// <summary>
    /// Id of the selected disease; static, so the choice survives closing and reopening the window
    /// and can be set from outside through Remember.
    /// </summary>
    static string? _chosen;
    /// <summary>
    /// Each button has its hit area relative to the window origin and the sheet sprite drawn while
    /// it is held; sprite 0 means no pressed image. Repeating buttons act on press and auto-repeat,
    /// the others act on release.
    /// </summary>
    static readonly Button[] Buttons =
    [
        new("close", new(607, 449, 26, 26), 3),
        new("up", new(439, 29, 70, 46), 1, true),
        new("down", new(437, 394, 77, 53), 2, true),
        new("increase", new(354, 133, 22, 22), 5, true),
        new("decrease", new(237, 133, 22, 22), 4, true),
        new("research", new(235, 400, 140, 20), 0)
    ];
    /// <summary>
    /// Key of the button the current left press started on, or null when the press began elsewhere.
    /// </summary>
    string? _pressed;
    long _nextRepeat;
    /// <summary>
    /// Tick count until which the charge field shows the percentage.
    /// </summary>
    long _percentUntil;

    /// <summary>
    /// True only when the background, the sprite sheet and all three fonts load; Draw dereferences
    /// them with ! and relies on this check.
    /// </summary>
    public static bool IsAvailable(IWindowHost host)
    {
        var graphics = host.Graphics;
        return graphics is not null && graphics.Picture(Palette) is not null
            && graphics.Sheet("DRUGN02V", Palette, "QDATA", true) is not null
            && graphics.Font("FONT25V", Palette) is not null
            && graphics.Font("FONT26V", Palette) is not null
            && graphics.Font("FONT24V", Palette) is not null;
    }

    /// <summary>
    /// Lists discovered diseases with pseudo diseases first, since descending on a bool puts true
    /// first, then by upper-cased display name in ordinal order.
    /// </summary>
    public static List<DiseaseDefinition> Known(IWindowHost host)
    {
        var hospital = host.Simulation.Hospitals[host.Player];
        var rules = host.Simulation.Rules.Diseases;
        return DiseaseCatalog.All
            .Where(disease => hospital.PeekCase(disease, rules).Discovered)
            .OrderByDescending(disease => disease.IsPseudo)
            .ThenBy(disease => Name(host, disease).ToUpperInvariant(), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Sprite for the treatment room the cure uses.</summary>
    public static int CureSprite(DiseaseDefinition disease) =>
        disease.TreatmentRooms.Contains("pharmacy") ? 7 : disease.TreatmentRooms.Contains("operating_theatre") ? 8
        : disease.TreatmentRooms.Contains("psych") ? 10 : 6;

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        var graphics = host.Graphics!;
        var simulation = host.Simulation;
        var hospital = simulation.Hospitals[host.Player];
        var known = Known(host);
        var selected = Selected(known);
        batch.Draw(graphics.Picture(Palette)!, origin.ToVector2(), Color.White);
        var sheet = graphics.Sheet("DRUGN02V", Palette, "QDATA", true)!;
        var local = new Point(mouse.X, mouse.Y) - origin;
        var hover = ButtonAt(local);
        // The pressed image appears only while the button that took the press is still under the
        // cursor; research has sprite 0, so it never gets one.
        if (mouse.LeftButton == ButtonState.Pressed && _pressed is { } pressed && hover?.Sprite is > 0 and var sprite && hover.Key == pressed)
            sheet.Draw(batch, sprite, origin.X + hover.Area.X, origin.Y + hover.Area.Y, Color.White);
        var titles = graphics.Font("FONT25V", Palette)!;
        var numbers = graphics.Font("FONT26V", Palette)!;
        void At(TextRenderer font, string text, int x, int y) =>
            font.Draw(batch, text, new Vector2(origin.X + x, origin.Y + y));
        // Centres text horizontally in a box of the given width, starting at x, using the title
        // font's measurement.
        void Centred(string text, int x, int y, int width) =>
            At(titles, text, x + (width - titles.Measure(text).Width) / 2, y);
        At(titles, Text(host, 29, 1, "Reputation"), 278, 68);
        At(titles, Text(host, 29, 2, "Treatment charge"), 260, 113);
        At(titles, Text(host, 29, 3, "Money earned"), 265, 157);
        At(titles, Text(host, 29, 4, "Cured"), 276, 201);
        At(titles, Text(host, 29, 5, "Deaths"), 279, 245);
        At(titles, Text(host, 29, 6, "Sent home"), 270, 289);
        At(titles, Text(host, 29, 8, "Cure"), 255, 354);
        // The labels are drawn even with no disease; with an empty list Selected returns -1 and
        // the values stay blank.
        if (selected < 0)
            return;
        var disease = known[selected];
        DiseaseCase record = hospital.PeekCase(disease, simulation.Rules.Diseases);
        if (hospital.Research.CanConcentrate(simulation, hospital, disease))
            At(string.Equals(hospital.Research.Concentrated, disease.Id, StringComparison.Ordinal) ? numbers : titles,
                Text(host, 29, 7, "Research"), 245, 398);
        // Falls back to the hospital's overall reputation when the case has none, and shows it
        // clamped to 0–1000.
        Centred(Math.Clamp(record.Reputation ?? hospital.Reputation, 0, 1000).ToString(CultureInfo.InvariantCulture), 248, 92, 114);
        // Shows the percentage, for example "120%", until _percentUntil passes, then the price as
        // "$" plus TreatmentPrice.
        Centred(Environment.TickCount64 < _percentUntil ? string.Create(CultureInfo.InvariantCulture, $"{record.PricePercent}%")
            : string.Create(CultureInfo.InvariantCulture, $"${hospital.TreatmentPrice(disease, simulation.Rules.Diseases)}"), 262, 137, 90);
        Centred(string.Create(CultureInfo.InvariantCulture, $"${record.MoneyEarned}"), 248, 181, 114);
        Centred(record.Recoveries.ToString(CultureInfo.InvariantCulture), 248, 225, 114);
        Centred(record.Fatalities.ToString(CultureInfo.InvariantCulture), 248, 269, 114);
        Centred(record.TurnedAway.ToString(CultureInfo.InvariantCulture), 248, 313, 114);
        // Sprite 9 replaces the cure icon while any treatment room is undiscovered.
        var cure = disease.TreatmentRooms.All(hospital.IsRoomDiscovered) ? CureSprite(disease) : 9;
        // Pseudo diseases whose cure maps to the default sprite 6 get no cure icon; Tooltip skips
        // the same case.
        if (!disease.IsPseudo || cure != 6)
            sheet.Draw(batch, cure, origin.X + 306, origin.Y + 352, Color.White);
        // For drug cures the effectiveness number is centred in a 16-pixel slot starting at x 313,
        // over the icon.
        if (cure == 7)
            At(graphics.Font("FONT24V", Palette)!, record.CureEffectiveness.ToString(CultureInfo.InvariantCulture),
                313 + (16 - graphics.Font("FONT24V", Palette)!.Measure(record.CureEffectiveness.ToString(CultureInfo.InvariantCulture)).Width) / 2, 364);
        // Sprite 11 when DiseaseRequirements returns null, otherwise 12.
        if (!disease.IsPseudo)
            sheet.Draw(batch, FaxWindow.DiseaseRequirements(host.Simulation, host.Player, disease) is null ? 11 : 12,
                origin.X + 335, origin.Y + 352, Color.White);
        // Up to seven neighbours are drawn above the selected name, 18 pixels apart: offset 1
        // lands at y 185, offset 7 at y 77. ClickList maps clicks back using the same spacing.
        for (var offset = 1; offset <= 7 && selected - offset >= 0; offset++)
            At(titles, Name(host, known[selected - offset]).ToUpperInvariant(), 409, 203 - offset * 18);
        At(numbers, Name(host, disease).ToUpperInvariant(), 409, 227);
        for (var offset = 1; offset <= 7 && selected + offset < known.Count; offset++)
            At(titles, Name(host, known[selected + offset]).ToUpperInvariant(), 409, 251 + offset * 18);
    }

    /// <summary>
    /// Wheel, press, hold and release are detected by comparing this frame's state with the
    /// previous one.
    /// </summary>
    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous)
    {
        var now = Environment.TickCount64;
        var wheel = mouse.ScrollWheelValue - previous.ScrollWheelValue;
        // Any wheel movement scrolls exactly one row, whatever its size.
        if (wheel != 0)
            Scroll(host, wheel > 0 ? -1 : 1);
        var hover = ButtonAt(local);
        // On a fresh press, repeating buttons act at once; a press outside every button is treated
        // as a list click; a press on a non-repeating button waits for release.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            _pressed = hover?.Key;
            if (hover is { Repeats: true })
            {
                Act(host, window, hover.Key);
                _nextRepeat = now + RepeatDelay;
            }
            else if (hover is null)
                ClickList(host, local);
            return;
        }
        // Auto-repeat only while the cursor is still over the button that took the press, so
        // dragging off pauses it.
        if (mouse.LeftButton == ButtonState.Pressed && hover is { Repeats: true } repeat
            && repeat.Key == _pressed && now >= _nextRepeat)
        {
            Act(host, window, repeat.Key);
            _nextRepeat = now + RepeatEvery;
        }
        // Non-repeating buttons fire only if the release happens over the same button the press
        // started on; leaving it cancels the click.
        if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
        {
            var key = _pressed;
            _pressed = null;
            if (key is not null && hover is { Repeats: false } action && action.Key == key)
                Act(host, window, key);
        }
    }

    /// <summary>
    /// Buttons take priority, then the statistic rows, then the cure and requirement icons of the
    /// selected disease.
    /// </summary>
    public string? Tooltip(IWindowHost host, Point local)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        if (ButtonAt(local)?.Key is { } button)
            return button switch
            {
                "close" => Tip(138, "Close the casebook"),
                "up" => Tip(136, "Scroll up"),
                "down" => Tip(137, "Scroll down"),
                "increase" => Tip(146, "Raise the charge"),
                "decrease" => Tip(145, "Lower the charge"),
                _ => Tip(147, "Concentrate research on treating this disease"),
            };
        // Each statistic row's hover area is given by its corners and lines up with the values
        // drawn in Draw.
        var rows = new (int Index, string Fallback, Rectangle Area)[]
        {
            (139, "The disease's reputation", Corners(249, 72, 362, 117)),
            (140, "The treatment charge", Corners(249, 117, 362, 161)),
            (141, "The money earned", Corners(247, 161, 362, 205)),
            (142, "The patients cured", Corners(247, 205, 362, 249)),
            (143, "The deaths", Corners(247, 249, 362, 293)),
            (144, "The patients sent home", Corners(247, 293, 362, 337)),
        };
        foreach (var (index, fallback, area) in rows)
            if (area.Contains(local))
                return Tip(index, fallback);
        var known = Known(host);
        var selected = Selected(known);
        if (selected < 0)
            return null;
        var disease = known[selected];
        var hospital = host.Simulation.Hospitals[host.Player];
        // Matches the cure icon drawn at 306,352 and follows Draw's rule that skips pseudo
        // diseases with sprite 6.
        if (new Rectangle(306, 352, 29, 29).Contains(local) && !(disease.IsPseudo && CureSprite(disease) == 6))
            return !disease.TreatmentRooms.All(hospital.IsRoomDiscovered)
                ? UiText.Get("tooltip.casebook.cure_type.unknown", "Unknown cure")
                : CureSprite(disease) switch
                {
                    7 => Tip(149, "Drug, %d%% effective").Replace("%d", hospital.PeekCase(disease, host.Simulation.Rules.Diseases).CureEffectiveness.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal).Replace("%%", "%", StringComparison.Ordinal),
                    8 => Tip(151, "Surgery"),
                    10 => Tip(150, "Psychiatry"),
                    _ => Tip(152, "Machine"),
                };
        // The requirements icon area sits to the right of the cure icon, at 335,352.
        return new Rectangle(335, 352, 29, 29).Contains(local) && !disease.IsPseudo
            ? CureRequirementTooltip(host, disease) : null;
    }

    /// <summary>What the cure still needs: rooms to research and build, and staff to employ.</summary>
    internal static string CureRequirementTooltip(IWindowHost host, DiseaseDefinition disease)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        // Builds a "Label (a, b). " fragment, or an empty string when there are no names, so
        // missing parts leave no gap.
        string Part(string text, IEnumerable<string> names)
        {
            var list = names.ToList();
            return list is { Count: > 0 } ? string.Create(CultureInfo.InvariantCulture, $"{text} ({string.Join(", ", list)}). ") : string.Empty;
        }
        var requirements = FaxWindow.DiseaseRequirements(host.Simulation, host.Player, disease);
        // A null result means nothing is missing, so the disease can be treated.
        if (requirements is not var (rooms, staff))
            return Tip(153, "You can treat this disease");
        var hospital = host.Simulation.Hospitals[host.Player];
        // Research lists only undiscovered rooms, while Build lists every required room.
        var research = Part(Tip(154, "Research"), rooms.Where(room => !hospital.IsRoomDiscovered(room)).Select(room => UiText.RoomName(host.Simulation.Content, room)));
        var build = Part(Tip(155, "Build"), rooms.Select(room => UiText.RoomName(host.Simulation.Content, room)));
        var hire = Part(UiText.Get("tooltip.casebook.cure_requirement.hire_staff", "You need to employ staff to handle this treatment"),
            staff.Select(required => string.Create(CultureInfo.InvariantCulture, $"{FaxWindow.StaffTitle(host, required.Kind)}: {required.Count}")));
        // TrimEnd removes the trailing space left by the last fragment.
        return (research + build + hire).TrimEnd();
    }

    /// <summary>
    /// Modifier keys are read at the moment the action fires, so they also apply to each
    /// auto-repeat step.
    /// </summary>
    void Act(IWindowHost host, UiWindow window, string key)
    {
        var keys = InputScript.Keyboard();
        var control = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);
        var shift = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
        switch (key)
        {
            case "close":
                host.PlaySound("no4.wav");
                host.Close(window);
                break;
            case "up":
                Scroll(host, control ? -ListStep : -1);
                break;
            case "down":
                Scroll(host, control ? ListStep : 1);
                break;
            case "increase" or "decrease":
                // Control takes priority over shift: a step of 25, then 5, then 1 percentage
                // point.
                ChangePrice(host, (key == "increase" ? 1 : -1) * (control ? 25 : shift ? 5 : 1));
                break;
            case "research":
                var known = Known(host);
                var selected = Selected(known);
                var hospital = host.Simulation.Hospitals[host.Player];
                // Concentration is checked again here because the selection or research state may
                // have changed since the press.
                if (selected >= 0 && hospital.Research.CanConcentrate(host.Simulation, hospital, known[selected]))
                {
                    host.PlaySound("selectx.wav");
                    host.Submit(new ConcentrateResearchCommand(known[selected].Id));
                }
                break;
        }
    }

    /// <summary>
    /// Mapped scroll actions move the list; left and right change the charge by one point.
    /// </summary>
    public void Key(IWindowHost host, string action)
    {
        switch (action)
        {
            case "ingame_scroll_up":
                Scroll(host, -1);
                break;
            case "ingame_scroll_down":
                Scroll(host, 1);
                break;
            case "ingame_scroll_left":
                ChangePrice(host, -1);
                break;
            case "ingame_scroll_right":
                ChangePrice(host, 1);
                break;
        }
    }

    /// <summary>
    /// Half of int.MaxValue, so control-scrolling jumps to either end after clamping, and Scroll
    /// adds it in long arithmetic so it cannot overflow.
    /// </summary>
    const int ListStep = int.MaxValue / 2;

    void Scroll(IWindowHost host, int by)
    {
        var known = Known(host);
        var selected = Selected(known);
        // Example: selected 3 with by = -ListStep gives a large negative long, which clamps to 0,
        // the first row.
        var next = (long)selected + by;
        next = Math.Clamp(next, 0, Math.Max(known.Count - 1, 0));
        // An empty list, or a move that the clamp turns into no change at either end, plays the
        // error sound and keeps the selection.
        if (selected < 0 || next == selected)
        {
            host.PlaySound("wrong2.wav");
            return;
        }
        Choose(known[(int)next]);
        host.PlaySound("pagetur2.wav");
    }

    /// <summary>
    /// Any out-of-range result still submits, clamped to 50–200: at 198 plus 5 it plays the error
    /// sound and sends 200.
    /// </summary>
    void ChangePrice(IWindowHost host, int by)
    {
        var known = Known(host);
        var selected = Selected(known);
        if (selected < 0)
            return;
        var disease = known[selected];
        var record = host.Simulation.Hospitals[host.Player].PeekCase(disease, host.Simulation.Rules.Diseases);
        var next = record.PricePercent + by;
        host.PlaySound(next < 50 || next > 200 ? "wrong2.wav" : "selectx.wav");
        host.Submit(new SetTreatmentPriceCommand(disease.Id, Math.Clamp(next, 50, 200)));
        // Restarts the window during which the new percentage is shown.
        _percentUntil = Environment.TickCount64 + PercentMilliseconds;
    }

    /// <summary>
    /// Turns a click in the name column into a relative row: y 77–202 gives rows -7 to -1, for
    /// example y 77 gives (0)/18 - 7 = -7; y 270–394 gives rows 1 to 7, for example y 394 gives
    /// 125/18 + 1 = 7.
    /// </summary>
    void ClickList(IWindowHost host, Point local)
    {
        if (local.X is < 395 or > 540 || local.Y is < 77 or > 394)
            return;
        int line;
        // Clicks between y 203 and 269 fall on the selected row and change nothing.
        if (local.Y < 203)
            line = -7 + (local.Y - 77) / 18;
        else if (local.Y > 269)
            line = (local.Y - 269) / 18 + 1;
        else
            return;
        var known = Known(host);
        // Adds the relative row to the current index; targets outside the list are ignored.
        var target = Selected(known) + line;
        if (target is >= 0 and var index && index < known.Count)
        {
            Choose(known[index]);
            host.PlaySound("pagetur2.wav");
        }
    }

    /// <summary>
    /// Lets other windows preselect a disease before the casebook opens; the id only takes effect
    /// if it is found among the known diseases.
    /// </summary>
    public static void Remember(string diseaseId) => _chosen = diseaseId;

    /// <summary>
    /// Selecting a disease also shows its percentage for a moment.
    /// </summary>
    void Choose(DiseaseDefinition disease)
    {
        _chosen = disease.Id;
        _percentUntil = Environment.TickCount64 + PercentMilliseconds;
    }

    /// <summary>
    /// Falls back to the last known disease when _chosen is null or not in the list, and returns -1
    /// only for an empty list.
    /// </summary>
    static int Selected(List<DiseaseDefinition> known)
    {
        var index = known.FindIndex(disease => disease.Id == _chosen);
        return index < 0 ? known.Count - 1 : index;
    }

    /// <summary>
    /// Returns the first button whose area contains the point, or null.
    /// </summary>
    static Button? ButtonAt(Point local) => Buttons.FirstOrDefault(button => button.Area.Contains(local));
    /// <summary>
    /// Uses the disease id as its name when no localized text is loaded.
    /// </summary>
    static string Name(IWindowHost host, DiseaseDefinition disease) => host.Texts?.DiseaseName(disease.Id) ?? disease.Id;
    static string Text(IWindowHost host, int section, int index, string fallback) => host.Texts?.String(section, index) ?? fallback;
    /// <summary>
    /// Converts corner coordinates into a Rectangle's position and size.
    /// </summary>
    static Rectangle Corners(int left, int top, int right, int bottom) => new(left, top, right - left, bottom - top);
    sealed record Button(string Key, Rectangle Area, int Sprite, bool Repeats = false);
}
