/*
 * Shows and drives a paged list of employed staff of one category, ordered by a chosen column and
 * drawn over a background picture with sprites from a sheet. Mouse arms a button on press, acts
 * only on release over the same button, selects rows and changes the ordering, while Key handles
 * keyboard shortcuts. Category, Selected, Page, Order and Descending are shared by Draw, Mouse,
 * Tooltip and Key, and Draw shows the pressed and hovered state that Mouse last stored in _pressed
 * and _hovered. Selection is kept as a person Id rather than a row, so it follows the person when
 * the list is reordered.
 */
namespace BrileRel.Client.Ui.Windows;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Staff;

/// <summary>The Staff Management window shared by gameplay, the options screen and the demo menu.</summary>
internal sealed class StaffManagementScreen
{
    /// <summary>
    /// Drives all paging arithmetic: page p shows list indexes (p - 1) * 10 through p * 10 - 1.
    /// </summary>
    public const int RowsPerPage = 10;

    /// <summary>
    /// Window-local hit areas, relative to the origin passed to Draw; ButtonAt tests them, and
    /// Button draws the pressed sprite at their top-left corner.
    /// </summary>
    private static readonly Rectangle Close = new(603, 443, 26, 26);
    private static readonly Rectangle ScrollUp = new(12, 86, 31, 74);
    private static readonly Rectangle ScrollDown = new(12, 274, 31, 74);
    private static readonly Rectangle Bonus = new(319, 372, 112, 39);
    private static readonly Rectangle PayRise = new(319, 418, 112, 39);
    private static readonly Rectangle Sack = new(438, 372, 45, 85);
    private static readonly Rectangle View = new(497, 373, 83, 82);
    /// <summary>
    /// Left edges of the 58x58 tabs at Y 15; tab i stands for StaffClasses.HireOrder[i], so
    /// HireOrder needs at least four entries.
    /// </summary>
    private static readonly int[] TabX = [53, 119, 185, 251];
    private static readonly Color RowBlank = new(60, 174, 203);
    private static readonly Color SkillBlank = new(57, 166, 198);
    private static readonly Color PortraitBack = new(210, 255, 255);
    private static readonly Color Red = new(221, 83, 0);
    /// <summary>
    /// X is where the specialism icon is drawn; Empty and Full are the sprite indexes for partly
    /// and fully completed training.
    /// </summary>
    private static readonly (Specialism Kind, int X, int Empty, int Full)[] Specialisms =
        [(Specialism.Surgeon, 188, 17, 20), (Specialism.Psychiatrist, 228, 18, 21), (Specialism.Researcher, 268, 19, 22)];

    const string Palette = "STAFF01V";
    /// <summary>
    /// Key of the button armed by the last press, or null when that press landed on no button.
    /// </summary>
    string? _pressed;
    /// <summary>
    /// Visible row (0 to 9) under the pointer, or null, as computed by RowAt in Mouse.
    /// </summary>
    int? _hovered;

    public StaffClass Category { get; private set; } = StaffClass.Doctor;
    public int? Selected { get; private set; }
    public int Page { get; private set; } = 1;
    public StaffOrder Order { get; private set; }
    public bool Descending { get; private set; }

    /// <summary>Reports whether the original Staff Management assets are present.</summary>
    public static bool IsAvailable(IWindowHost host)
    {
        // Draw dereferences the picture and both fonts with !, so it relies on this check having
        // passed.
        OriginalGraphics? graphics = host.Graphics;
        return graphics is not null && graphics.Picture(Palette) is not null
            && graphics.Sheet("STAFF02V", Palette, "QDATA", complex: true) is not null
            && graphics.Font("FONT01V", Palette) is not null
            && graphics.Font("FONT02V", Palette) is not null;
    }

    /// <summary>Converts a progress value into the game's 40-step bars.</summary>
    public static int Bar(decimal share)
        => StaffScreen.Bar(share);

    /// <summary>Lists the employed staff for the selected category.</summary>
    public List<Humanoid> List(IWindowHost host)
        => Ordered(StaffLabels.Employed(host.Simulation, host.Player)
            .Where(h => h.Profile.Class == Category));

    /// <summary>Orders a staff list by the active column.</summary>
    public List<Humanoid> Ordered(IEnumerable<Humanoid> staff)
    {
        decimal Key(Humanoid h) => Order switch
        {
            StaffOrder.Morale => h.Happiness,
            StaffOrder.Tiredness => h.Fatigue,
            _ => h.Profile.Skill,
        };
        List<Humanoid> list = staff.ToList();
        // Hire order keeps the sequence from StaffLabels.Employed, and descending simply reverses
        // it.
        if (Order == StaffOrder.Hire)
        {
            return Descending ? list.AsEnumerable().Reverse().ToList() : list;
        }

        // LINQ ordering is stable, so staff with equal keys stay in hire order.
        return Descending ? list.OrderByDescending(Key).ToList() : list.OrderBy(Key).ToList();
    }

    /// <summary>Shows a staff category.</summary>
    public void SetCategory(StaffClass category)
    {
        Category = category;
        // The old selection is a person from another category, so it is cleared along with the
        // page.
        Selected = null;
        Page = 1;
    }

    /// <summary>Toggles ascending and descending heading order.</summary>
    public void OrderBy(StaffOrder order)
    {
        // Clicking a new column sorts ascending, clicking it again sorts descending, and a third
        // click returns to hire order ascending. Descending is left untouched on a column change,
        // so moving from a descending column starts the new column descending.
        if (Order != order)
        {
            Order = order;
            return;
        }

        if (!Descending)
        {
            Descending = true;
            return;
        }

        Order = StaffOrder.Hire;
        Descending = false;
    }

    /// <summary>Applies a button shortcut.</summary>
    public void Key(IWindowHost host, string action)
        => Key(action, List(host).Select(h => h.Id).ToList());

    /// <summary>Applies a button shortcut to a rendered list.</summary>
    public void Key(string action, IReadOnlyList<int> listed)
    {
        // IndexOf gives -1 when Category is not in HireOrder; then left does nothing and right
        // jumps to the first category.
        int category = StaffClasses.HireOrder.ToList().IndexOf(Category);
        switch (action)
        {
            case "ingame_scroll_left":
                if (category > 0)
                {
                    SetCategory(StaffClasses.HireOrder[category - 1]);
                }
                break;
            case "ingame_scroll_right":
                if (category < StaffClasses.HireOrder.Count - 1)
                {
                    SetCategory(StaffClasses.HireOrder[category + 1]);
                }
                break;
            case "ingame_scroll_up" or "ingame_scroll_down":
                // Position of the selected person in the rendered list, or -1 when nothing is
                // selected or the person is not listed.
                int selected = Selected is { } chosen ? listed.ToList().IndexOf(chosen) : -1;
                // With no selection, up picks the last entry and down the first; otherwise the
                // selection moves one step. With 23 listed and nothing selected, up picks index 22
                // and sets Page to 22 / 10 + 1 = 3.
                int wanted = selected < 0 ? action == "ingame_scroll_up" ? listed.Count - 1 : 0
                    : selected + (action == "ingame_scroll_up" ? -1 : 1);
                // There is no wraparound, so at either end the key does nothing.
                if (wanted >= 0 && wanted < listed.Count)
                {
                    Selected = listed[wanted];
                    Page = wanted / RowsPerPage + 1;
                }
                break;
        }
    }

    /// <summary>Scrolls the paginated staff list by whole pages.</summary>
    public void Scroll(int count, int by)
    {
        int target = Page + by;
        // Paging only happens when there is more than one page, and the target page must start
        // inside the list. With 23 staff, pages 1 to 3 exist and page 4 is refused because 30 is
        // not below 23.
        if (count > RowsPerPage && target >= 1 && (target - 1) * RowsPerPage < count)
        {
            Page = target;
            // The selection is dropped so it never points at a row off the new page.
            Selected = null;
        }
    }

    /// <summary>Returns the original scroll-dot Y position for the active page.</summary>
    public static int? ScrollDot(int count, int page)
    {
        if (count <= RowsPerPage)
        {
            return null;
        }

        // Ceiling division; count is above 10 here, so pages is at least 2 and the next line
        // cannot divide by zero.
        int pages = (count + RowsPerPage - 1) / RowsPerPage;
        // The dot moves from Y 168 on page 1 to Y 251 on the last page. With 3 pages, page 2 gives
        // 168 + 83 * 1 / 2 = 209.
        return 168 + 83 * (page - 1) / (pages - 1);
    }

    /// <summary>Reconstructs the original 10-row pointer detection for an exact local pointer position.</summary>
    public int? RowAt(Point local, int count)
    {
        // All four bounds are exclusive, so the row area spans Y 82 to 350.
        if (local.X <= 50 || local.X >= 624 || local.Y <= 81 || local.Y >= 351)
        {
            return null;
        }

        // Rows are 27 pixels tall: Y 82 to 107 is row 0, 108 is row 1 and 350 is row 9.
        int visible = (local.Y - 81) / 27;
        // Rows past the last person on the page give null. With 23 staff on page 3, only rows 0 to
        // 2 are hit.
        return count - (Page - 1) * RowsPerPage > visible ? visible : null;
    }

    /// <summary>Draws the Staff Management page.</summary>
    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        OriginalGraphics graphics = host.Graphics!;
        SpriteAtlas? sheet = graphics.Sheet("STAFF02V", Palette, "QDATA", complex: true);
        var compact = graphics.Font("FONT01V", Palette)!;
        var small = graphics.Font("FONT02V", Palette)!;
        Point local = new(mouse.X, mouse.Y);
        local -= origin;
        bool held = mouse.LeftButton == ButtonState.Pressed;
        // Every employed person, used only for the per-tab counts.
        List<Humanoid> everyone = StaffLabels.Employed(host.Simulation, host.Player).ToList();
        List<Humanoid> category = List(host);
        // Null when the selected Id is not in this category's ordered list.
        Humanoid? chosen = category.FirstOrDefault(h => h.Id == Selected);

        batch.Draw(graphics.Picture(Palette)!, origin.ToVector2(), Color.White);
        // Button draws the pressed sprite only while the left button is held on the armed button
        // with the pointer still inside it.
        Button("close", Close, 10);
        // The active tab, and a tab held down under the pointer, are drawn pressed.
        for (int i = 0; i < TabX.Length; i++)
        {
            if (StaffClasses.HireOrder[i] != Category
                && (!held || _pressed != $"tab{i}" || !new Rectangle(TabX[i], 15, 58, 58).Contains(local)))
            {
                continue;
            }

            Draw(1, TabX[i], 15);
        }

        Button("up", ScrollUp, 2);
        Button("down", ScrollDown, 3);
        Button("bonus", Bonus, 7);
        Button("raise", PayRise, 8);
        Button("sack", Sack, 9);
        if (ScrollDot(category.Count, Page) is { } dotY)
        {
            Draw(11, 21, dotY);
        }

        // Short pages always show blank rows, but a full page has no empty row.
        int first = (Page - 1) * RowsPerPage;
        // Blank rows start after the last person on the page: 23 staff on page 3 blank rows 3 to
        // 9, while a full page starts at 10 and draws none.
        for (int row = category.Count - first; row < RowsPerPage; row++)
        {
            Block(50, 55 + (row + 1) * 27, 580, 27, RowBlank);
        }

        // Non-doctors have no seniority or specialisms, so those panel areas are covered with
        // blank colour.
        if (Category != StaffClass.Doctor)
        {
            Block(225, 365, 90, 39, SkillBlank);
            Block(142, 406, 168, 54, SkillBlank);
        }

        // Headings come from text group 24, with English fallbacks when no text table is loaded.
        Text(compact, host.Texts?.String(24, 3) ?? "MORALE", 323, 31, 95);
        Text(compact, host.Texts?.String(24, 4) ?? "TIREDNESS", 427, 31, 95);
        Text(compact, host.Texts?.String(24, 5) ?? "SKILL", 530, 31, 95);
        for (int i = 0; i < TabX.Length; i++)
        {
            int count = everyone.Count(h => h.Profile.Class == StaffClasses.HireOrder[i]);
            Text(compact, count.ToString(System.Globalization.CultureInfo.InvariantCulture), TabX[i], 57, 58);
        }

        for (int visible = 0; visible < RowsPerPage && first + visible < category.Count; visible++)
        {
            Humanoid person = category[first + visible];
            // Row Y inside the list; row 0 sits at 90.
            int y = 63 + (visible + 1) * 27;
            // The hovered row draws its name and wage in the other font, but its list number
            // always stays in the compact font.
            bool hot = visible == _hovered;
            var ink = hot ? small : compact;
            compact.Draw(batch, (first + visible + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                new Vector2(origin.X + 58, origin.Y + y));
            ink.Draw(batch, StaffLabels.Name(host, person), new Vector2(origin.X + 88, origin.Y + y));
            Text(ink, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"${person.Profile.Wage}"), 230, y, 80);
            // Strip turns each Bar result into a width in pixels. Fatigue is inverted so a full
            // bar means rested, and skill is divided by 1000 before scaling.
            Strip(16, 351, y + 2, Bar(person.Happiness));
            Strip(15, 456, y + 2, Bar(1 - person.Fatigue));
            Strip(14, 559, y + 2, Bar(person.Profile.Skill / 1000m));
        }

        // The heading row shows category averages; it is skipped when the list is empty because
        // LINQ Average throws on an empty sequence.
        if (category.Count > 0)
        {
            Strip(16, 351, 59, Bar(category.Average(h => h.Happiness)));
            Strip(15, 456, 59, Bar(1 - category.Average(h => h.Fatigue)));
            Strip(14, 559, 59, Bar(category.Average(h => h.Profile.Skill / 1000m)));
        }

        if (chosen is null)
        {
            return;
        }

        StaffProfile profile = chosen.Profile;
        // Top of the selected row's frame; index 12 on page 2 gives 54 + (12 - 10 + 1) * 27 = 135.
        int rowY = 54 + (category.IndexOf(chosen) - first + 1) * 27;
        // Four 1-pixel red lines outline the selected row.
        Block(49, rowY, 581, 1, Red);
        Block(49, rowY + 27, 581, 1, Red);
        Block(49, rowY, 1, 28, Red);
        Block(630, rowY, 1, 28, Red);

        // The close-up portrait fills a 75x75 area inside the View button.
        if (host.CloseUp(chosen.Id) is { } portrait)
        {
            batch.Draw(portrait, new Rectangle(origin.X + View.X + 4, origin.Y + View.Y + 3, 75, 75), Color.White);
        }

        // The face background is drawn before the face so the face sits on top.
        Block(65, 374, 71, 81, PortraitBack);
        StaffFaces.Current?.Draw(batch, profile, origin + new Point(68, 377));

        int maxSalary = host.Simulation.Rules.MaxSalary;
        // The bonus shows 10% of the wage and the rise shows 110% capped at MaxSalary. A wage of
        // 250 shows $25 and $275.
        Text(compact, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"${profile.Wage / 10}"), 377, 387, 45);
        // Both values use integer division, so a wage of 255 shows $25 and $280.
        Text(compact, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"${Math.Min(profile.Wage * 11 / 10, maxSalary)}"), 377, 432, 45);
        Strip(13, 178, 387, Bar(profile.AttentionToDetail / 1000m));
        // Everything after this point is shown only for doctors.
        if (profile.Class != StaffClass.Doctor)
        {
            return;
        }

        foreach (var (kind, x, empty, full) in Specialisms)
        {
            decimal progress = profile.SpecialismProgress(kind, host.Simulation.Rules.Staff.Training);
            // Completed specialisms show the full icon; partial progress shows the empty icon with
            // a bar of up to 23 pixels, rounded half up, so 0.5 gives Floor(12) = 12. A consultant
            // with partial progress shows nothing.
            if (progress >= 1m)
            {
                Draw(full, x, 408);
            }
            else if (progress > 0 && !profile.IsConsultant)
            {
                Draw(empty, x, 408);
                Strip(13, x + 8, 447, (int)Math.Floor(progress * 23 + 0.5m));
            }
        }

        // Marker sprite 12 sits over the seniority position: 236 for junior, 259 for ordinary and
        // 288 for consultant.
        Draw(12, profile.IsConsultant ? 288 : profile.IsJunior ? 236 : 259, 397);

        // Local helpers share batch, sheet and origin, and take window-local coordinates.
        void Draw(int sprite, int x, int y)
            => sheet.Draw(batch, sprite, origin.X + x, origin.Y + y, Color.White);

        void Block(int x, int y, int width, int height, Color colour)
            => batch.Draw(graphics.Pixel, new Rectangle(origin.X + x, origin.Y + y, width, height), colour);

        void Button(string key, Rectangle area, int sprite)
        {
            if (held && _pressed == key && area.Contains(local))
            {
                Draw(sprite, area.X, area.Y);
            }
        }

        // Centres text within width using integer division, so odd leftovers shift it one pixel
        // left.
        void Text(TextRenderer font, string text, int x, int y, int width)
            => font.Draw(batch, text, new Vector2(origin.X + x + (width - font.Measure(text).Width) / 2, origin.Y + y));

        // Draws the sprite once per pixel of width, each copy one pixel to the right of the last.
        void Strip(int sprite, int x, int y, int width)
        {
            for (int i = 0; i < width; i++)
            {
                Draw(sprite, x + i, y);
            }
        }
    }

    /// <summary>Handles the pointer: presses arm a button, releases on the same button act, a
    /// click on a row selects that person and one on a column heading orders by it.</summary>
    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous)
    {
        List<Humanoid> category = List(host);
        Humanoid? chosen = category.FirstOrDefault(h => h.Id == Selected);
        // Hover is refreshed on every call, not only on clicks, so Draw can highlight the row
        // under the pointer.
        _hovered = RowAt(local, category.Count);
        // Press edge: the button is down now and was up on the previous state.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            // The View button only counts as a button while someone is selected.
            _pressed = ButtonAt(local, chosen is not null);
            // RowAt only returns rows that hold a person on this page, so the index stays inside
            // the list.
            if (_pressed is null && _hovered is { } row)
            {
                Selected = category[(Page - 1) * RowsPerPage + row].Id;
                host.PlaySound("selectx.wav");
            }
            else if (_pressed is null && local.Y is >= 51 and <= 75)
            {
                // The gaps between the heading ranges match no column and do nothing.
                StaffOrder? order = local.X switch
                {
                    >= 321 and <= 421 => StaffOrder.Morale,
                    >= 426 and <= 526 => StaffOrder.Tiredness,
                    >= 530 and <= 629 => StaffOrder.Skill,
                    _ => null,
                };
                if (order is { } column) OrderBy(column);
            }

            // A press never runs an action; actions only run on release.
            return;
        }

        // Release edge: the button is up now and was down on the previous state.
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed) return;
        string? pressed = _pressed;
        // Cleared before the check, so every release disarms the button even when nothing runs.
        _pressed = null;
        // A release over a different button, or over none, cancels the press.
        if (pressed is null || pressed != ButtonAt(local, chosen is not null)) return;
        // Bonus, raise, sack and view need a selected person; without one no case matches and the
        // release does nothing.
        switch (pressed)
        {
            case "close":
                host.PlaySound("no4.wav");
                host.Close(window);
                break;
            case "up":
                Scroll(category.Count, -1);
                break;
            case "down":
                Scroll(category.Count, 1);
                break;
            case "bonus" when chosen is not null:
                host.Submit(new PayBonusCommand(chosen.Id));
                host.PlaySound("cashreg.wav");
                break;
            case "raise" when chosen is not null:
                host.Submit(new IncreaseSalaryCommand(chosen.Id));
                host.PlaySound("bonusal2.wav");
                break;
            case "sack" when chosen is not null:
                host.PlaySound("selectx.wav");
                // The fire command is wrapped in a callback handed to the confirmation window
                // instead of being submitted here.
                host.Open(new ConfirmWindow(host.Texts?.Named("confirmation.sack_staff") ??
                    "Are you sure you want to sack this member of staff?", () =>
                        host.Submit(new FireStaffCommand(chosen.Id))));
                break;
            case "view" when chosen is not null:
                host.PlaySound("selectx.wav");
                // The window closes before the view centres on the person's tile.
                host.Close(window);
                host.CenterOn(chosen.Tile);
                break;
            // String list pattern for "tab" plus one character; digit - '0' turns it into the
            // HireOrder index, and ButtonAt only produces tab0 to tab3.
            case ['t', 'a', 'b', var digit]:
                host.PlaySound("selectx.wav");
                SetCategory(StaffClasses.HireOrder[digit - '0']);
                break;
        }
    }

    /// <summary>Returns the original tooltip for a local screen position.</summary>
    public string? Tooltip(IWindowHost host, Point local)
    {
        // Checks run in priority order: buttons, specialism icons, column headings, row cells,
        // then the detail panel.
        bool doctors = Category == StaffClass.Doctor;
        int count = List(host).Count;
        Humanoid? chosen = List(host).FirstOrDefault(h => h.Id == Selected);
        StaffProfile? profile = chosen?.Profile;
        switch (ButtonAt(local, chosen is not null))
        {
            case "close":
                return Text(60, "Return to the previous screen");
            case "tab0":
                return Text(44, "Show a list of all the doctors employed in your hospital");
            case "tab1":
                return Text(45, "Show a list of all the nurses employed in your hospital");
            case "tab2":
                return Text(46, "Show a list of all the handymen employed in your hospital");
            case "tab3":
                return Text(47, "Show a list of all the receptionists employed in your hospital");
            case "up":
                return Text(55, "Show the previous page");
            case "down":
                return Text(56, "Show the next page");
            case "bonus":
                return Text(57, "Pay this person a 10% bonus");
            case "raise":
                return Text(59, "Give this person a 10% pay rise");
            case "sack":
                return Text(58, "Sack this person");
            case "view":
                return Text(63, "Zoom to the person's location in the hospital");
        }

        // Specialism tooltips appear only where Draw showed an icon, using a 40x52 area at that
        // icon's X.
        if (profile?.Class == StaffClass.Doctor)
        {
            foreach (var (kind, x, _, _) in Specialisms)
            {
                decimal progress = profile.SpecialismProgress(kind, host.Simulation.Rules.Staff.Training);
                if (progress > 0 && (progress >= 1m || !profile.IsConsultant)
                    && new Rectangle(x, 408, 40, 52).Contains(local))
                {
                    // Texts 64 to 66 name the completed specialisms; the partial-progress texts
                    // are three entries later.
                    int textIndex = kind switch { Specialism.Surgeon => 64, Specialism.Psychiatrist => 65, _ => 66 };
                    if (progress < 1m)
                    {
                        // Fills in a printf-style string. Progress 0.456 gives "45% trained", and
                        // textIndex + 3 picks the trained text for that specialism.
                        return Text(textIndex + 3, "%d%% trained").Replace(
                            "%d", ((int)Math.Floor(progress * 100)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                            StringComparison.Ordinal).Replace("%%", "%", StringComparison.Ordinal);
                    }

                    // Fully trained: the specialism's name, with the enum name as fallback.
                    return Text(textIndex, kind.ToString());
                }
            }
        }

        if (local.Y is >= 51 and <= 75 && local.X is >= 321 and <= 421)
        {
            return Text(48, "Staff morale");
        }

        if (local.Y is >= 51 and <= 75 && local.X is >= 426 and <= 526)
        {
            return Text(49, "Tiredness");
        }

        if (local.Y is >= 51 and <= 75 && local.X is >= 530 and <= 629)
        {
            return Text(50, "Skill level");
        }

        // Row cells start at Y 84 and repeat every 27 pixels; only the first 25 pixels of each row
        // count. Y 111 gives (111 - 84) % 27 = 0, so row 1, and only rows that hold a person on
        // the current page qualify.
        if (local.Y is >= 84 and <= 351 && (local.Y - 84) % 27 <= 24 && (Page - 1) * RowsPerPage + (local.Y - 84) / 27 < count)
        {
            if (local.X is >= 193 and <= 313)
            {
                return Text(51, "Current salary");
            }

            if (local.X is >= 321 and <= 421)
            {
                return Text(52, "Morale");
            }

            if (local.X is >= 425 and <= 525)
            {
                return Text(53, "Tiredness");
            }

            if (local.X is >= 529 and <= 628)
            {
                return Text(54, "Skill level");
            }
        }

        if (new Rectangle(146, 367, 80, 40).Contains(local))
        {
            return Text(62, "Attention to detail");
        }

        // Seniority and special skills tooltips exist only on the doctors tab.
        if (doctors && new Rectangle(230, 367, 80, 40).Contains(local))
        {
            return Text(61, "Seniority");
        }

        return doctors && new Rectangle(146, 406, 40, 54).Contains(local) ? Text(70, "Special skills") : null;

        // Looks up an original tooltip by index, using the English text as fallback.
        string Text(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
    }

    /// <summary>
    /// Returns the first hit in this order: close, tabs, scroll up, scroll down, bonus, raise,
    /// sack, then view. Bonus, raise and sack are returned even with no selection, so they arm and
    /// show tooltips, while view needs a chosen person.
    /// </summary>
    static string? ButtonAt(Point local, bool chosen)
    {
        if (Close.Contains(local))
        {
            return "close";
        }

        for (int index = 0; index < TabX.Length; index++)
        {
            if (new Rectangle(TabX[index], 15, 58, 58).Contains(local))
            {
                return $"tab{index}";
            }
        }

        return ScrollUp.Contains(local) ? "up" : ScrollDown.Contains(local) ? "down" : Bonus.Contains(local) ? "bonus"
            : PayRise.Contains(local) ? "raise" : Sack.Contains(local) ? "sack" : chosen && View.Contains(local) ? "view" : null;
    }
}
