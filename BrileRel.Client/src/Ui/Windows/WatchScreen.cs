/*
 * Draws and handles the countdown watch for the player's opening, emergency or epidemic timer.
 * WatchScreen picks the running countdown, maps its timer to sprites from the WATCH01V sheet, and
 * tracks a press on the end button across mouse events. On release it submits OpenHospitalCommand
 * or toggles vaccination mode. WatchWindow wraps one WatchScreen as a window that stays until no
 * watch runs and reports ClosesWithEsc as false. Without the sheet, it shows text rows with a
 * 13-segment bar per running watch.
 */
using BrileRel.Client.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Disasters;
using BrileRel.Sim;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The shared original watch countdown: drawn at the window's top-left and independent of
/// the controls below. The opening watch has one end-early button; emergency and epidemic watches
/// also show their original emergency or vaccinate mode button.</summary>
internal sealed class WatchScreen
{
    public static readonly Point Size = new(39, 79);

    /// <summary>
    /// Hit area of the end button in watch-local pixels; Draw, Mouse and the hover sprites all test
    /// this same rectangle.
    /// </summary>
    private static readonly Rectangle EndButton = new(8, 0, 27, 28);

    /// <summary>
    /// Set to "end" when a left press begins inside EndButton and cleared on the next release, so a
    /// click counts only if both press and release fall inside the button.
    /// </summary>
    private string? _pressed;

    public static bool IsAvailable(IWindowHost host) => host.Graphics?.Sheet("WATCH01V", "MPALETTE", "DATA") is not null;

    /// <summary>The one watch countdown currently running for the player, in priority order: the
    /// opening watch is checked first, then the emergency watch, then the epidemic watch.</summary>
    public static (WatchKind Kind, int Timer)? Countdown(Simulation simulation, int player)
    {
        var hospital = simulation.Hospitals[player];
        // The opening watch runs while the hospital is not open and its opening watch is not held;
        // it takes priority over any emergency or epidemic.
        if (hospital is not null && !hospital.IsOpen && !hospital.IsOpeningWatchHeld)
            return (WatchKind.Opening, hospital.OpenTimer);
        var emergency = hospital.Emergencies.Current;
        if (emergency is not null && emergency.IsAccepted) return (WatchKind.Emergency, emergency.WatchTimer);
        var epidemic = hospital.Epidemics.Current;
        return epidemic is not null && epidemic.IsWatchRunning ? (WatchKind.Epidemic, epidemic.WatchTimer) : null;
    }

    /// <summary>The face key: above 5 the lit background shows; 1..11 show the faces 12 down to 2;
    /// 12 and above, and 0 and below, show no face.</summary>
    public static (bool Background, int? Sprite) Face(int timer) => (timer > 5, timer switch
    {
        >= 12 => null,
        <= 0 => null,
        _ => 13 - timer,
    });

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        // Nothing is drawn while no countdown runs.
        if (Countdown(host.Simulation, host.Player) is not var (kind, timer)) return;
        var sheet = host.Graphics!.Sheet("WATCH01V", "MPALETTE", "DATA")!;
        void Panel(int sprite, int x, int y) => sheet.Draw(batch, sprite, origin.X + x, origin.Y + y, Color.White);
        var local = new Point(mouse.X, mouse.Y) - origin;
        // Sprite base for the top button: 14 for epidemics, 16 otherwise. The pressed form is the
        // base plus one. It shows while vaccination mode is on during an epidemic, or while the
        // left button is held after a press that began on the end button with the pointer still
        // over it. The emergency watch draws no top button.
        int offset = kind == WatchKind.Epidemic ? 14 : 16;
        bool endHover = EndButton.Contains(local);
        if (kind is not WatchKind.Emergency) Panel((kind == WatchKind.Epidemic && host.IsVaccinationMode)
            || (mouse.LeftButton == ButtonState.Pressed && _pressed == "end" && endHover) ? offset + 1 : offset, 4, 0);
        Panel(13, 0, 28);
        // Hovering draws a further sprite over the top button: 17 for the opening watch, 15 for
        // the epidemic watch, and nothing for emergencies.
        if (endHover && kind == WatchKind.Opening) Panel(17, 4, 0);
        else if (endHover && kind == WatchKind.Epidemic) Panel(15, 4, 0);
        // Example: timer 8 draws background sprite 1 and then face 5 at the same spot; timer 3
        // draws face 10 with no background; timer 12 draws the background only.
        var (background, sprite) = Face(timer);
        // The background is drawn only while the timer is above 5.
        if (background) Panel(1, 2, 47);
        if (sprite is { } face) Panel(face, 2, 47);
    }

    public void Mouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        // Only button edges count: a fresh press records whether it began on the end button, and
        // the following release acts on that record.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
            _pressed = EndButton.Contains(local) ? "end" : null;
        else if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
        {
            string? pressed = _pressed; _pressed = null;
            // The press must have started on the button, and the release must also land on it.
            if (pressed != "end" || !EndButton.Contains(local)) return;
            // The kind is read again at release, so a countdown that changed since the press
            // decides the action; an emergency watch ignores the click.
            var kind = Countdown(host.Simulation, host.Player)?.Kind;
            if (kind == WatchKind.Opening)
            {
                host.PlaySound("selectx.wav");
                host.Submit(new OpenHospitalCommand());
            }
            else if (kind == WatchKind.Epidemic)
            {
                // Pressing END switches rooms to marked vaccination and back.
                host.PlaySound("selectx.wav");
                host.ToggleVaccinationMode();
            }
        }
    }

    public static string? Tooltip(IWindowHost host, Point local)
    {
        if (Countdown(host.Simulation, host.Player) is not var (kind, _)) return null;
        // The tooltip covers the whole 39x79 watch, not just the end button.
        if (!new Rectangle(0, 0, Size.X, Size.Y).Contains(local)) return null;
        return kind switch
        {
            WatchKind.Opening => Tip(238, "Open the hospital now"),
            WatchKind.Emergency => Tip(239, "The time left for the emergency"),
            _ => Tip(240, "The time left to cover up the epidemic"),
        };

        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
    }
}

/// <summary>The watch as a floating countdown, drawn and hit like the game's.</summary>
internal sealed class WatchWindow : UiWindow
{
    private readonly WatchScreen _screen = new();

    public override string Title => UiText.Get("brilerel.watch.caption", "Watch");
    public override Vector2? DefaultPosition => new(20, -100);
    public override bool ClosesWithEsc => false;
    public override bool IsFullscreen(IWindowHost host) => WatchScreen.IsAvailable(host);
    public override Point FullscreenSize => WatchScreen.Size;
    public override Vector2? FullscreenPosition => new(20, -100);
    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
        => _screen.Draw(batch, host, origin, mouse);
    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
        => _screen.Mouse(host, local, mouse, previous);
    public override string? FullscreenTooltip(IWindowHost host, Point local) => WatchScreen.Tooltip(host, local);
    /// <summary>
    /// Tests the same three conditions as WatchScreen.Countdown but returns true if any holds,
    /// without choosing one.
    /// </summary>
    public static bool IsRunning(Simulation simulation, int player)
    {
        var hospital = simulation.Hospitals[player];
        return (hospital is not null && !hospital.IsOpen && !hospital.IsOpeningWatchHeld)
            || hospital.Emergencies.Current?.IsAccepted == true
            || hospital.Epidemics.Current?.IsWatchRunning == true;
    }

    /// <summary>
    /// The window is done once no watch is running for the player.
    /// </summary>
    public override bool IsDone(IWindowHost host) => !IsRunning(host.Simulation, host.Player);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        var simulation = host.Simulation;
        var hospital = simulation.Hospitals[host.Player];
        // Unlike Countdown, the rows list every running watch, so opening, emergency and epidemic
        // rows can appear together.
        if (hospital is not null && !hospital.IsOpen && !hospital.IsOpeningWatchHeld)
        {
            const int UpdatesPerDay = 50;
            // Days are rounded up from HoursUntilOpen at 50 per day: 120 gives (120 + 49) / 50 =
            // 3, and 100 gives 2.
            int days = (hospital.HoursUntilOpen + UpdatesPerDay - 1) / UpdatesPerDay;
            // Each bar gets its timer plus one, clamped to 0..13 and padded with dots to 13
            // characters. An OpenTimer of 4 gives five hashes and eight dots, a negative value
            // gives all dots, and 20 gives all hashes.
            yield return WindowRow.Of(
                UiText.Format("brilerel.watch.opening_in", "Opening in %1% days", days),
                Segments(hospital.OpenTimer + 1),
                WindowCell.Button(UiText.Get("brilerel.watch.open_now", "Open now"),
                    () => host.Submit(new OpenHospitalCommand())).WithTooltip(OriginalTooltips.Get(host, 238, "Open the hospital now")));
        }
        var emergency = hospital.Emergencies.Current;
        if (emergency is not null && emergency.IsAccepted)
            yield return WindowRow.Of(
                UiText.Format("brilerel.watch.emergency", "Emergency: %1% cured, %2% lost of %3%", emergency.Cured, emergency.Killed, emergency.Victims),
                Segments(emergency.WatchTimer + 1));
        var epidemic = hospital.Epidemics.Current;
        if (epidemic is not null && epidemic.IsWatchRunning)
            yield return WindowRow.Of(
                UiText.Format("brilerel.watch.epidemic", "Epidemic: %1% infected, the inspector is coming",
                    Epidemics.CountInfectedPatients(simulation, epidemic)),
                Segments(epidemic.WatchTimer + 1));
    }

    // A 13-segment text bar of the time left.
    private static string Segments(int left) => new string('#', Math.Clamp(left, 0, 13)) + new string('.', 13 - Math.Clamp(left, 0, 13));
}
