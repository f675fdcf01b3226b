/*
 * Runs the detail window for one staff member, addressed by id. Draw paints sprites, bars and text
 * every frame. Mouse turns clicks into window changes and simulation commands, and Tooltip
 * supplies hover text. All three share one geometry through ButtonAt and InViewCircle. A handyman
 * gets a layout 28 pixels taller, with three priority buttons and a parcel selector, and the sack
 * and pick-up buttons, salary and view circle move 27 pixels lower. Mouse keeps the button under
 * an initial left press in _pressed, which Draw reads to show a pressed sprite and which decides
 * whether a release counts as a click.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui.Windows;

internal sealed class StaffScreen(int staffId)
{
    /// <summary>
    /// Draw fetches the same sheet and font with the null-forgiving operator, so callers must check
    /// this before drawing.
    /// </summary>
    public static bool IsAvailable(IWindowHost host) => host.Graphics is { } graphics &&
        graphics.Sheet("REQ01V", "MPALETTE", "QDATA", complex: true) is not null &&
        graphics.Font("FONT01V", "MPALETTE") is not null;

    public static Point Size(bool handyman) => new(220, handyman ? 332 : 304);

    /// <summary>
    /// The view circle is centred at (55, 248), or (55, 276) for a handyman, with radius 39 (39² =
    /// 1521); a point exactly on the rim is outside.
    /// </summary>
    public static bool InViewCircle(Point local, bool handyman)
    {
        var dx = local.X - 55;
        var dy = local.Y - (handyman ? 276 : 248);
        return dx * dx + dy * dy < 1521;
    }

    /// <summary>
    /// Maps a 0–1 share to 0–40 one-pixel columns, rounding halves up: 0.52 gives 20.8 + 0.5, which
    /// floors to 21.
    /// </summary>
    public static int Bar(decimal share) => (int)Math.Floor(Math.Clamp(share, 0m, 1m) * 40m + 0.5m);

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse, Humanoid staff)
    {
        var graphics = host.Graphics!;
        var sheet = graphics.Sheet("REQ01V", "MPALETTE", "QDATA", complex: true)!;
        var font = graphics.Font("FONT01V", "MPALETTE")!;
        var profile = staff.Profile!;
        var handyman = staff.Behaviour as HandymanBehaviour;
        var height = Size(handyman is not null).Y;
        // Window-local pointer position, in the same coordinates ButtonAt and Tooltip use.
        var local = new Point(mouse.X, mouse.Y) - origin;
        var held = mouse.LeftButton == ButtonState.Pressed;
        void Panel(int sprite, int x, int y) => sheet.Draw(batch, sprite, origin.X + x, origin.Y + y, Color.White);
        // A button shows its pressed sprite only while the left button is held, this button was
        // the one first pressed, and the pointer is still over it; dragging off shows it released
        // again.
        void Button(string key, int sprite, int pressed, int x, int y, int width, int buttonHeight)
        {
            var bounds = new Rectangle(x, y, width, buttonHeight);
            Panel(held && _pressed == key && bounds.Contains(local) ? pressed : sprite, x, y);
        }

        // The close-up is drawn before the frame sprites so the frame overlays it; its offset
        // counts up from the bottom, so it follows the taller handyman layout.
        var face = host.CloseUp(staffId);
        if (face is not null)
            batch.Draw(face, new Rectangle(origin.X + 17, origin.Y + height - 93, 75, 75), Color.White);

        Panel(297, 15, 0);
        for (var y = 51; y <= 121; y += 10) Panel(298, 15, y);
        Panel(299, 104, 50);
        Panel(300, 105, 82);
        Panel(301, 15, 114);
        // Pale fill behind the portrait; it covers the same rectangle that ButtonAt reports as
        // "portrait".
        batch.Draw(graphics.Pixel, new Rectangle(origin.X + 35, origin.Y + 51, 71, 81), new Color(208, 252, 252));

        // This 27-pixel shift must match the shift in ButtonAt and Tooltip, or clicks and tooltips
        // land beside the drawn sack, pick-up and salary areas.
        var shift = handyman is null ? 0 : 27;
        if (handyman is not null)
        {
            Panel(311, 15, 131);
            for (var y = 149; y <= 184; y += 5) Panel(312, 15, y);
            Panel(302, 5, 205);
            Panel(313, 15, 189);
            Button("litter", 314, 315, 37, 145, 49, 48);
            Button("plants", 316, 317, 92, 145, 49, 48);
            Button("machines", 318, 319, 148, 145, 49, 48);
            Panel(240, 21, 210);
            Panel(303, 0, 253);
            Panel(304, 6, 302);
        }
        else
        {
            Panel(302, 5, 178);
            Panel(303, 0, 226);
            Panel(304, 6, 274);
            // For nurses and other non-doctors, a flat fill covers the seniority and skills area.
            if (profile.Class != StaffClass.Doctor)
                batch.Draw(graphics.Pixel, new Rectangle(origin.X + 32, origin.Y + 141, 171, 39),
                    new Color(85, 202, 219));
        }

        Button("sack", 307, 308, 106, 226 + shift, 50, 50);
        Button("pickup", 309, 310, 164, 226 + shift, 37, 50);
        Button("close", 305, 306, 178, 18, 24, 24);

        font.Draw(batch, host.Texts?.Staff.FullName(profile) ?? "Staff", new Vector2(origin.X + 42, origin.Y + 28));
        font.Draw(batch, FormattableString.Invariant($"${profile.Wage}"), new Vector2(origin.X + 135, origin.Y + 198 + shift));
        if (handyman is not null)
        {
            // Parcel 0 means every parcel; the label is centred in a 50-pixel-wide box that starts
            // at x = 35.
            var parcel = handyman.Parcel == 0 ? UiText.Get("handyman_window.all_parcels", "All parcels")
                : UiText.Format("brilerel.staff.parcel", "Parcel %1%", handyman.Parcel);
            font.Draw(batch, parcel, new Vector2(origin.X + 35 + (50 - font.Measure(parcel).Width) / 2, origin.Y + 215));
            foreach (var (task, x) in new[]
                     { (HandymanTaskType.Cleaning, 43), (HandymanTaskType.Watering, 99), (HandymanTaskType.Repairing, 155) })
                for (var i = 0; i < Bar(handyman.Priority(task) / 1000m); i++) Panel(351, x + i, 200);
        }

        // Fatigue is inverted, so the bar grows as the person is more rested; skill uses the same
        // 0–1000 scaling as handyman priorities.
        foreach (var (sprite, share, y) in new[] { (348, staff.Happiness, 56), (349, 1 - staff.Fatigue, 89), (350, profile.Skill / 1000m, 120) })
            for (var i = 0; i < Bar(share); i++) Panel(sprite, 139 + i, y);
        if (profile.Class == StaffClass.Doctor)
        {
            // The seniority marker checks junior first, while StaffLabels.Abilities checks
            // consultant first, so a profile with both flags reads differently in the two places.
            Panel(347, profile.IsJunior ? 38 : profile.IsConsultant ? 89 : 60, 173);
            if (profile.IsSurgeon) Panel(344, 144, 148);
            if (profile.IsPsychiatrist) Panel(345, 155, 154);
            if (profile.IsResearcher) Panel(346, 178, 153);
        }

        StaffFaces.Current?.Draw(batch, profile, origin + new Point(38, 54));
    }

    /// <summary>
    /// Handles, in order: a right-button press edge (cycle staff), a left-button press edge (record
    /// the pressed button), a held left button (re-centre or auto-repeat) and a left-button release
    /// (the actual click).
    /// </summary>
    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse,
        MouseState previous, Humanoid staff)
    {
        var handyman = staff.Behaviour as HandymanBehaviour;
        var now = Environment.TickCount64;
        if (mouse.RightButton == ButtonState.Pressed && previous.RightButton == ButtonState.Released &&
            (InViewCircle(local, handyman is not null) || new Rectangle(33, 19, 139, 23).Contains(local)))
        {
            // With fewer than two staff of this class nothing changes; otherwise this window is
            // swapped for one showing the next person, and the camera moves only when the right
            // click landed on the name strip rather than the view circle.
            var next = NextOfKind(host.Simulation, host.Player, staff);
            if (next is not null)
            {
                host.Close(window);
                host.Open(new StaffWindow(next.Id));
                if (!InViewCircle(local, handyman is not null)) host.CenterOn(next.Tile);
            }

            // The right click is consumed even when no other staff member exists.
            return;
        }

        var hit = ButtonAt(local, handyman is not null);
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            // The press is recorded even when it hits no button (null); a priority button acts at
            // once and then waits RepeatDelay before repeating.
            _pressed = hit;
            if (hit is "litter" or "plants" or "machines" && handyman is not null)
            {
                MorePriority(host, staff, hit);
                _nextRepeat = now + RepeatDelay;
            }

            return;
        }

        if (mouse.LeftButton == ButtonState.Pressed)
        {
            // Holding the left button on the view circle re-centres on the staff member's tile on
            // every call while the pointer stays inside it.
            if (_pressed == "circle" && InViewCircle(local, handyman is not null))
                host.CenterOn(staff.Tile);
            else if (_pressed is "litter" or "plants" or "machines" && hit == _pressed && now >= _nextRepeat)
            {
                // Auto-repeat fires only while the pointer stays on the button first pressed, then
                // follows every RepeatEvery milliseconds.
                MorePriority(host, staff, _pressed);
                _nextRepeat = now + RepeatEvery;
            }

            return;
        }

        // Everything below runs only on the call where the left button goes from pressed to
        // released.
        if (previous.LeftButton != ButtonState.Pressed) return;
        var pressed = _pressed;
        _pressed = null;
        // A click counts only if the press and the release land on the same button; dragging off
        // cancels it.
        if (pressed is null || pressed != hit) return;
        switch (pressed)
        {
            case "close":
                host.PlaySound("no4.wav");
                host.Close(window);
                break;
            case "sack":
                host.PlaySound("selectx.wav");
                // Firing is deferred: FireStaffCommand is submitted only from the confirmation
                // window's callback.
                host.Open(new ConfirmWindow(host.Texts?.Named("confirmation.sack_staff") ??
                    "Are you sure you want to sack this member of staff?", () =>
                        host.Submit(new FireStaffCommand(staff.Id))));
                break;
            case "pickup":
                host.PlaySound("selectx.wav");
                host.Close(window);
                host.PickUpStaff(staff.Id);
                break;
            case "portrait":
                host.PlaySound("selectx.wav");
                host.Close(window);
                host.Open(new StaffManagementWindow());
                break;
            // Looks for the first parcel above the current one, within 1 to ParcelCount − 1, whose
            // owner equals player + 1. If none is found, FirstOrDefault yields 0, which means all
            // parcels. With owned parcels 2 and 5, clicks cycle 0 → 2 → 5 → 0. Math.Max keeps the
            // range empty when ParcelCount is 0.
            case "parcel" when handyman is not null:
            {
                host.PlaySound("selectx.wav");
                var map = host.Simulation.Map;
                var next = Enumerable.Range(1, Math.Max(0, map.ParcelCount - 1))
                    .FirstOrDefault(parcel => parcel > handyman.Parcel &&
                        map.GetParcelOwner(parcel) == host.Player + 1);
                host.Submit(new SetHandymanParcelCommand(staff.Id, next));
                break;
            }
        }
    }

    /// <summary>
    /// Buttons are resolved first through ButtonAt, then plain regions in order; most entries have
    /// one tooltip index for ordinary staff and another for handymen, while the priority buttons
    /// exist only for handymen and use a single index.
    /// </summary>
    public static string? Tooltip(IWindowHost host, Point local, Humanoid staff)
    {
        var handyman = staff.Behaviour is HandymanBehaviour;
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        string Pick(int staffIndex, int handymanIndex, string fallback) => Tip(handyman ? handymanIndex : staffIndex, fallback);
        var profile = staff.Profile;
        var shift = handyman ? 27 : 0;
        return ButtonAt(local, handyman) switch
        {
            "close" => Pick(99, 120, "Close this window"),
            "sack" => Pick(111, 130, "Sack this person"),
            "pickup" => Pick(112, 131, "Pick this person up to put them down elsewhere"),
            "portrait" => Pick(100, 121, "Open the staff management screen"),
            "litter" => Tip(125, "Sweep up more litter"),
            "plants" => Tip(126, "Water the plants more"),
            "machines" => Tip(127, "Repair the machines more"),
            "parcel" => UiText.Get("tooltip.handyman_window.parcel_select", "The plot where the handyman accepts tasks, click to change setting"),
            "circle" => Pick(110, 129, "Left click to zoom to staff, right click to cycle through staff members"),
            _ when new Rectangle(33, 19, 139, 23).Contains(local) => Pick(98, 119, "Name of the staff member"),
            _ when new Rectangle(113, 49, 91, 25).Contains(local) => Pick(101, 122, "Happiness"),
            _ when new Rectangle(113, 74, 91, 35).Contains(local) => Pick(102, 123, "Tiredness"),
            _ when new Rectangle(113, 109, 91, 25).Contains(local) => Pick(103, 124, "Ability"),
            _ when new Rectangle(90, 191 + shift, 114, 23).Contains(local) => Pick(109, 128, "Salary"),
            _ when profile?.Class == StaffClass.Doctor && new Rectangle(30, 141, 81, 41).Contains(local) => Tip(104, "Seniority"),
            _ when profile?.Class == StaffClass.Doctor && new Rectangle(111, 146, 30, 33).Contains(local) => Tip(105, "Skills"),
            _ when profile is not null && profile.IsSurgeon && new Rectangle(143, 148, 12, 29).Contains(local) => Tip(106, "Surgeon"),
            _ when profile is not null && profile.IsPsychiatrist && new Rectangle(155, 148, 22, 29).Contains(local) => Tip(107, "Psychiatrist"),
            _ when profile is not null && profile.IsResearcher && new Rectangle(177, 148, 25, 29).Contains(local) => Tip(108, "Researcher"),
            _ => null
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so a button claims any pixels it
    /// shares with a later region such as the view circle; the handyman-only regions are tested
    /// only for handymen.
    /// </summary>
    private static string? ButtonAt(Point local, bool handyman)
    {
        var shift = handyman ? 27 : 0;
        if (new Rectangle(178, 18, 24, 24).Contains(local)) return "close";
        if (new Rectangle(106, 226 + shift, 50, 50).Contains(local)) return "sack";
        if (new Rectangle(164, 226 + shift, 37, 50).Contains(local)) return "pickup";
        if (new Rectangle(35, 51, 71, 81).Contains(local)) return "portrait";
        if (handyman)
        {
            if (new Rectangle(37, 145, 49, 48).Contains(local)) return "litter";
            if (new Rectangle(92, 145, 49, 48).Contains(local)) return "plants";
            if (new Rectangle(148, 145, 49, 48).Contains(local)) return "machines";
            if (new Rectangle(21, 210, 73, 30).Contains(local)) return "parcel";
        }

        return InViewCircle(local, handyman) ? "circle" : null;
    }

    private static void MorePriority(IWindowHost host, Humanoid staff, string task)
    {
        // While the hospital's HandymanPrioritiesChanged flag is unset, every priority press also
        // makes the adviser speak.
        if (!host.Simulation.Hospitals[host.Player].HandymanPrioritiesChanged)
            host.Adviser.Say(AdviserChecks.HandymanAdjust.Text(host.Texts), Environment.TickCount64, featureDisabled: false);
        host.PlaySound("selectx.wav");
        // Any key other than litter or plants maps to Repairing.
        host.Submit(new IncreaseHandymanPriorityCommand(staff.Id, task switch
        {
            "litter" => HandymanTaskType.Cleaning,
            "plants" => HandymanTaskType.Watering,
            _ => HandymanTaskType.Repairing
        }));
    }

    /// <summary>
    /// Takes the staff of the same class that the player employs, sorted by id, and returns the
    /// next higher id, wrapping to the lowest: with ids 3, 7 and 9, staff 9 leads to 3.
    /// </summary>
    private static Humanoid? NextOfKind(Simulation simulation, int player, Humanoid staff)
    {
        var candidates = simulation.Entities.OfType<Humanoid>().Where(h => h.Profile is { } profile &&
            profile.Class == staff.Profile!.Class && h.Employer == player && !h.IsFired && !h.IsDespawning)
            .OrderBy(h => h.Id).ToList();
        return candidates.Count < 2 ? null
            : candidates.FirstOrDefault(h => h.Id > staff.Id) ?? candidates[0];
    }

    /// <summary>
    /// Milliseconds, compared against Environment.TickCount64.
    /// </summary>
    private const long RepeatDelay = 300, RepeatEvery = 80;
    /// <summary>
    /// This state belongs to the window instance and lasts between Mouse calls; Draw reads _pressed
    /// for the button sprites.
    /// </summary>
    private string? _pressed; private long _nextRepeat;
}
