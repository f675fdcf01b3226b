/*
 * Shows a room's patient queue as an interactive dialog and turns mouse gestures into simulation
 * commands, alongside a small per-patient dropdown and a cheat panel. QueueScreen keeps press,
 * hover, drag and dropdown state between frames. Mouse updates that state from the current and
 * previous mouse states and submits size changes, queue moves or room transfers. Draw reads the
 * same state to show pressed buttons, the counters and the spaced patient row, and both look the
 * queue up again by owner id on every call. A right click on a patient opens QueuePopupWindow at
 * the pointer, which sends the patient to reception or home; CheatsWindow builds button rows that
 * submit CheatCommand values for the player's hospital.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Input;
using BrileRel.Client.Rendering;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Rooms;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The interactive queue contents, with tooltips 71–80. Patients may be dragged within a queue,
/// to its front or back, or onto another active room of the same type; a right click sends them to reception or home.</summary>
internal sealed class QueueScreen
{
    /// <summary>
    /// Row geometry in dialog-local pixels: RowX and RowY place the first patient, RowWidth is the
    /// span the row is spread over, and Gap is how far a hovered patient steps aside.
    /// </summary>
    private const int RowX = 239;
    private const int RowY = 75;
    private const int RowWidth = 276;
    private const int Gap = 10;

    /// <summary>
    /// Outer size of the dialog; Drop treats any local point outside 0..603 by 0..121 as a drop
    /// onto the map.
    /// </summary>
    public static readonly Point Size = new(604, 122);
    /// <summary>
    /// Hit boxes of the three dialog buttons in dialog-local coordinates. Smaller and Larger lie
    /// inside the max-size counter's tooltip box, so Tooltip must test them first.
    /// </summary>
    private static readonly Rectangle Smaller = new(97, 89, 17, 17), Larger = new(144, 89, 17, 17), Close = new(562, 17, 24, 24);

    /// <summary>
    /// Entity id of the room whose queue is shown; every call finds the queue again through it.
    /// </summary>
    private readonly int queueOwnerId;
    /// <summary>
    /// The button ("smaller", "larger" or "close") the left button went down on; its action fires
    /// only if the release lands on that same button.
    /// </summary>
    private string? pressed;
    /// <summary>
    /// Id of the patient under the pointer, kept between calls so HoveredPatient and Draw can apply
    /// the hover offset to it.
    /// </summary>
    private int? hovered;
    /// <summary>
    /// Id of the carried patient and the local point where the press began; null when nothing is
    /// carried.
    /// </summary>
    private (int Id, Point Start)? dragged;
    /// <summary>
    /// The open patient dropdown, if any, so a new click can close it before anything else happens.
    /// </summary>
    private QueuePopupWindow? popup;

    public QueueScreen(int ownerId) => queueOwnerId = ownerId;

    /// <summary>A patient is being dragged out of the row.</summary>
    public bool IsDragging => dragged is not null;

    /// <summary>
    /// True only when the host has graphics and both the dialog sheet and the font load; Draw and
    /// the dropdown rely on this with null-forgiving operators.
    /// </summary>
    public static bool IsAvailable(IWindowHost host)
    {
        OriginalGraphics? art = host.Graphics;
        return art is not null && art.Sheet("REQ06V", "MPALETTE", "QDATA") is not null && art.Font("FONT01V", "MPALETTE") is not null;
    }

    /// <summary>
    /// Inclusive box x 219..534, y 15..105 holding the patient row; hovering, the row tooltip and
    /// in-row drops all use it.
    /// </summary>
    public static bool InQueueBox(Point local) => local.X is >= 219 and <= 534 && local.Y is >= 15 and <= 105;

    /// <summary>
    /// Spreads the patients evenly over RowWidth, less 20 pixels while one is hovered so the
    /// 20-pixel shift after it keeps the row length. Example: 5 patients give 276/4 = 69, or 256/4
    /// = 64 with a hover, the last then sitting at 4·64+20 = 276. One or no patient gives 0.
    /// </summary>
    public static int Spacing(int count, bool hovered) => count <= 1 ? 0 : (RowWidth - (hovered ? 20 : 0)) / (count - 1);

    public static int DropPosition(int x, int count)
    {
        // Divides the offset from x 220 by the unhovered spacing and clamps into 0..count-1.
        // Example: x 359 with 5 patients gives 139/69 = 2. With one or no patient the divisor is 1
        // and the clamp yields 0; points left of 220 also clamp to 0.
        return Math.Clamp((x - 220) / Math.Max(1, count <= 1 ? 1 : RowWidth / (count - 1)), 0, Math.Max(0, count - 1));
    }

    /// <summary>
    /// Closes and forgets the dropdown, so this screen never leaves two open.
    /// </summary>
    private void ClosePopup(IWindowHost host)
    {
        if (popup is not null)
        {
            host.Close(popup);
            popup = null;
        }
    }

    /// <summary>
    /// Handles one frame of input by comparing current and previous states, so each branch acts
    /// only on a press or release edge: hover first, then right press, left press, and finally left
    /// release.
    /// </summary>
    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous)
    {
        Simulation simulation = host.Simulation;
        HumanoidQueue? queue = QueueWindow.QueueOf(simulation, queueOwnerId);
        // With the owner's queue gone, input is ignored and any drag or press state stays as it
        // was.
        if (queue is null) return;
        var members = Members(simulation, queue);
        // While carrying or outside the row nothing is hovered; otherwise x is taken relative to
        // the row box's left edge at 219. HoveredPatient still reads the previous hover, since the
        // right side is evaluated before this assignment.
        hovered = dragged is not null || !InQueueBox(local) ? null : HoveredPatient(members, local.X - 219);
        // A right press on a hovered patient replaces any open dropdown with a new one placed at
        // the screen pointer.
        if (mouse.RightButton == ButtonState.Pressed && previous.RightButton == ButtonState.Released && hovered is { } patient)
        {
            ClosePopup(host);
            popup = new QueuePopupWindow(patient, new Point(mouse.X, mouse.Y));
            host.Open(popup);
            return;
        }
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            ClosePopup(host);
            // Buttons take priority, so only a press on none of them can pick up the hovered
            // patient.
            pressed = Smaller.Contains(local) ? "smaller" : Larger.Contains(local) ? "larger" : Close.Contains(local) ? "close" : null;
            if (pressed is null && hovered is { } held) dragged = (held, local);
            return;
        }
        // Past this point only a left release edge is handled.
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed) return;
        // A release while carrying always ends the drag, wherever it lands, and never triggers a
        // button.
        if (dragged is { } drag)
        {
            dragged = null;
            // Local coordinates drive the zone tests; the screen point is kept for the map lookup
            // when dropped outside the dialog.
            Drop(host, queue, members, drag.Id, local, new Point(mouse.X, mouse.Y));
            return;
        }
        // The pressed button is cleared before acting, so a stale value cannot fire on a later
        // release.
        string? release = pressed;
        pressed = null;
        KeyboardState keyboard = InputScript.Keyboard();
        // Control gives steps of 10, otherwise Shift gives 5, otherwise 1; with both held, Control
        // wins.
        int step = keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl) ? 10 : keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift) ? 5 : 1;
        switch (release)
        {
            // Each case also needs the release inside the same button, so sliding off before
            // letting go cancels it.
            case "smaller" when Smaller.Contains(local):
                host.PlaySound("selectx.wav");
                // The step's sign carries the direction: negative shortens the queue, positive
                // lengthens it.
                host.Submit(new ChangeQueueSizeCommand(queueOwnerId, -step));
                break;
            case "larger" when Larger.Contains(local):
                host.PlaySound("selectx.wav");
                host.Submit(new ChangeQueueSizeCommand(queueOwnerId, step));
                break;
            case "close" when Close.Contains(local):
                host.PlaySound("no4.wav");
                host.Close(window);
                break;
        }
    }

    /// <summary>
    /// The dialog (sprite 364), a held button pressed (365 smaller, 366 larger, 367 close), the
    /// four counters, and the patients standing along the row: the hovered one steps Gap pixels
    /// right and those after it twice that, the dragged one follows the pointer.
    /// </summary>
    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        HumanoidQueue? queue = QueueWindow.QueueOf(host.Simulation, queueOwnerId);
        // As in Mouse, nothing is drawn when the owner's queue cannot be found.
        if (queue is null) return;
        // IsAvailable is checked before the window draws this screen.
        SpriteAtlas sheet = host.Graphics!.Sheet("REQ06V", "MPALETTE", "QDATA")!;
        TextRenderer font = host.Graphics.Font("FONT01V", "MPALETTE")!;
        // Pointer relative to the dialog, so it can be tested against the local hit boxes.
        Point local = new Point(mouse.X, mouse.Y) - origin;
        bool down = mouse.LeftButton == ButtonState.Pressed;
        sheet.Draw(batch, 364, origin.X, origin.Y, Color.White);
        // A button shows its pressed sprite only while the left button is down, it was the one
        // pressed, and the pointer is still over it, matching the release rule in Mouse.
        if (down && pressed == "smaller" && Smaller.Contains(local)) sheet.Draw(batch, 365, origin.X + Smaller.X, origin.Y + Smaller.Y, Color.White);
        if (down && pressed == "larger" && Larger.Contains(local)) sheet.Draw(batch, 366, origin.X + Larger.X, origin.Y + Larger.Y, Color.White);
        if (down && pressed == "close" && Close.Contains(local)) sheet.Draw(batch, 367, origin.X + Close.X, origin.Y + Close.Y, Color.White);

        // Each counter's label sits at the left of its box and its figure in the column between
        // the two size buttons, x 114 to 144.
        (string Label, int Value, int Y)[] counters =
        [
            (UiText.Get("queue_window.num_in_queue", "Queue size"), queue.Count, 19),
            (UiText.Get("queue_window.num_expected", "Expected"), Expected(host.Simulation, queue), 43),
            (UiText.Get("queue_window.num_entered", "Visitors"), queue.VisitorCount, 66),
            (UiText.Get("queue_window.max_queue_size", "Max size"), queue.MaxSize, 91),
        ];
        foreach ((string label, int value, int y) in counters)
        {
            font.Draw(batch, label, new Vector2(origin.X + 20, origin.Y + y));
            string figure = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Centres the figure in the 30-pixel column: a figure 12 pixels wide starts at 114 + 9
            // = 123. The invariant culture keeps the digits independent of the user's settings.
            font.Draw(batch, figure, new Vector2(origin.X + 114 + (30 - font.Measure(figure).Width) / 2, origin.Y + y));
        }

        var members = Members(host.Simulation, queue);
        // Uses the hovered spacing while a patient is hovered; shift is added to every patient
        // after that one.
        int spacing = Spacing(members.Count, hovered is not null), shift = 0;
        for (int index = 0; index < members.Count; index++)
        {
            Humanoid member = members[index];
            // The carried patient is left out of the row but keeps its index, so its slot stays
            // empty.
            if (dragged is { } drag && drag.Id == member.Id) continue;
            int x = RowX + index * spacing + shift;
            // Example with spacing 64 and index 1 hovered: index 1 sits at 239+64+10 and index 2
            // at 239+128+20.
            if (member.Id == hovered)
            {
                x += Gap;
                shift = 2 * Gap;
            }
            host.DrawIdle(batch, member, origin + new Point(x, RowY));
        }

        // The carried patient is drawn at the raw screen pointer, not offset by origin, and only
        // while its entity still exists.
        if (dragged is { } held && host.Simulation.FindEntity(held.Id) is Humanoid carried)
            host.DrawIdle(batch, carried, new Point(mouse.X, mouse.Y));
    }

    /// <summary>
    /// Tests areas in order so the size buttons win over the counter box that contains them; each
    /// number is the tooltip index and the string its fallback.
    /// </summary>
    public static string? Tooltip(IWindowHost host, Point local)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        if (Smaller.Contains(local)) return Tip(75, "Make the queue shorter");
        if (Larger.Contains(local)) return Tip(76, "Make the queue longer");
        if (Close.Contains(local)) return Tip(79, "Close this window");
        if (new Rectangle(15, 15, 148, 21).Contains(local)) return Tip(71, "How many are in the queue");
        if (new Rectangle(15, 39, 148, 21).Contains(local)) return Tip(72, "How many are on their way to the queue");
        if (new Rectangle(15, 62, 148, 21).Contains(local)) return Tip(73, "How many have gone in");
        if (new Rectangle(15, 87, 148, 21).Contains(local)) return Tip(74, "The most who may queue");
        // The front and back drop zones lie just outside the row box, left of x 219 and right of x
        // 534.
        if (new Rectangle(168, 25, 45, 80).Contains(local)) return Tip(77, "Drag a patient here to move them to the front");
        if (new Rectangle(543, 51, 43, 54).Contains(local)) return Tip(78, "Drag a patient here to move them to the back");
        // Points in none of the listed areas get no tooltip.
        return InQueueBox(local) ? Tip(80, "Drag a patient to move them, right click to send them to reception or home") : null;
    }

    /// <summary>
    /// Turns a finished drag into at most one command. The patient must still be in the queue;
    /// zones are tested in order, and a drop inside the dialog but in none of them does nothing.
    /// </summary>
    private void Drop(IWindowHost host, HumanoidQueue queue, System.Collections.Generic.List<Humanoid> members, int id, Point local, Point screen)
    {
        if (!queue.Contains(id)) return;
        // The front zone (open bounds x 171..209, y 26..104) moves the patient to index 0 and the
        // back zone to Count-1; in-row drops use DropPosition over the resolved member count.
        if (local.X is > 170 and < 210 && local.Y is > 25 and < 105) host.Submit(new MoveInQueueCommand(id, 0));
        else if (local.X is > 542 and < 585 && local.Y is > 50 and < 105) host.Submit(new MoveInQueueCommand(id, queue.Count - 1));
        else if (InQueueBox(local)) host.Submit(new MoveInQueueCommand(id, DropPosition(local.X, members.Count)));
        else if (local.X < 0 || local.Y < 0 || local.X >= Size.X || local.Y >= Size.Y)
        {
            Simulation simulation = host.Simulation;
            // Outside the dialog the room under the screen point is used, but only a different,
            // active room of the owner's type that the player owns; a tile without a room entity,
            // or a missing owner room, sends nothing.
            if (host.TileAtScreen(screen) is { } tile && simulation.FindEntity(simulation.Map[tile.X, tile.Y].RoomId) is Room room && simulation.FindEntity(queueOwnerId) is Room owner && room.Id != owner.Id && room.RoomType == owner.RoomType && room.IsActive && RoomBuilder.IsOwnedBy(simulation.Map, room, host.Player))
                host.Submit(new SendPatientToRoomCommand(id, room.Id));
        }
    }

    /// <summary>
    /// Finds the patient nearest to x using the unhovered spacing, returning null for an empty row
    /// or when the nearest is over 25 pixels away.
    /// </summary>
    private int? HoveredPatient(System.Collections.Generic.List<Humanoid> members, int x)
    {
        // Takes off another 15 pixels, so index 0 is measured from local x 234. Example: 5
        // patients, spacing 69, pointer at local 300: x becomes 66, and index 1 at 69 wins with
        // distance 3.
        x -= 15;
        int spacing = Spacing(members.Count, false), shift = 0;
        (int Id, int Distance)? best = null;
        for (int index = 0; index < members.Count; index++)
        {
            int distance = Math.Abs(index * spacing + shift - x);
            // The patient hovered last time gets 10 added to its distance, and those after it are
            // measured 20 further right, following the drawn shift.
            if (members[index].Id == hovered) { shift = 20; distance += 10; }
            // Strict less-than keeps the earlier patient on a tie.
            if (best is null || distance < best.Value.Distance) best = (members[index].Id, distance);
        }
        return best is { Distance: <= 25 } found ? found.Id : null;
    }

    /// <summary>
    /// Counts humanoids whose patient behaviour targets this room but who are not yet in its queue,
    /// scanning every entity on each draw.
    /// </summary>
    private int Expected(Simulation simulation, HumanoidQueue queue) => simulation.Entities.OfType<Humanoid>().Count(h => h.Behaviour is PatientBehaviour { TargetId: var target } && target == queueOwnerId && !queue.Contains(h.Id));

    /// <summary>
    /// Resolves queue ids to humanoids in queue order and drops ids that no longer resolve to one;
    /// every index calculation in the screen uses this list's count.
    /// </summary>
    private static System.Collections.Generic.List<Humanoid> Members(Simulation simulation, HumanoidQueue queue) => queue.Members.Select(simulation.FindEntity).OfType<Humanoid>().ToList();
}

/// <summary>The queue's own patient dropdown, sprites 375–379.</summary>
internal sealed class QueuePopupWindow(int patientId, Point at) : UiWindow
{
    /// <summary>
    /// Side-by-side button hit boxes in popup-local coordinates.
    /// </summary>
    private static readonly Rectangle Reception = new(12, 12, 81, 54), Home = new(95, 12, 81, 54);
    public int PatientId { get; } = patientId;
    public override string Title => UiText.Get("brilerel.queue.caption", "Queue");
    /// <summary>
    /// The sprite popup is used only when the queue graphics load; otherwise the host falls back to
    /// Rows.
    /// </summary>
    public override bool IsFullscreen(IWindowHost host) => QueueScreen.IsAvailable(host);
    public override Point FullscreenSize => new(188, 68);
    /// <summary>
    /// Opens at the screen point where the right click happened.
    /// </summary>
    public override Point? FullscreenScreenPosition => at;
    /// <summary>
    /// Done once the patient no longer exists or is no longer a patient in one of the four waiting
    /// or walking phases.
    /// </summary>
    public override bool IsDone(IWindowHost host) => host.Simulation.FindEntity(PatientId) is Humanoid { Behaviour: PatientBehaviour { Phase: PatientPhase.Waiting or PatientPhase.InDoorQueue or PatientPhase.InReceptionQueue or PatientPhase.WalkingToReception } } == false;

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        SpriteAtlas sheet = host.Graphics!.Sheet("REQ06V", "MPALETTE", "QDATA")!;
        Point local = new Point(mouse.X, mouse.Y) - origin;
        bool down = mouse.LeftButton == ButtonState.Pressed;
        // Background first, then a pressed button only while held over the one pressed, then
        // sprite 377 at y + 58.
        sheet.Draw(batch, 375, origin.X, origin.Y, Color.White);
        if (down && pressed == "reception" && Reception.Contains(local)) sheet.Draw(batch, 378, origin.X + Reception.X, origin.Y + Reception.Y, Color.White);
        if (down && pressed == "home" && Home.Contains(local)) sheet.Draw(batch, 379, origin.X + Home.X, origin.Y + Home.Y, Color.White);
        sheet.Draw(batch, 377, origin.X, origin.Y + 58, Color.White);
    }

    private string? pressed;
    /// <summary>
    /// Same press/release pairing as the queue buttons: the action runs only when the release lands
    /// on the button pressed.
    /// </summary>
    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
            pressed = Reception.Contains(local) ? "reception" : Home.Contains(local) ? "home" : null;
        else if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
        {
            string? release = pressed;
            pressed = null;
            // A release off both buttons, or on the other one, cancels.
            if (release is null || release != (Reception.Contains(local) ? "reception" : Home.Contains(local) ? "home" : null)) return;
            host.PlaySound("selectx.wav");
            host.Submit(release == "reception" ? new SendPatientToReceptionCommand(PatientId) : new SendPatientHomeCommand(PatientId));
            // The popup closes itself after submitting, so one gesture sends one command.
            host.Close(this);
        }
    }

    public override string? FullscreenTooltip(IWindowHost host, Point local) => Reception.Contains(local) ? UiText.Get("tooltip.queue_window.patient_dropdown.reception", "Send the patient back to reception") : Home.Contains(local) ? UiText.Get("tooltip.queue_window.patient_dropdown.send_home", "Send the patient home") : null;
    /// <summary>
    /// Text fallback for when the sprite dialog is unavailable; each button submits at once and
    /// closes the popup, without the click sound.
    /// </summary>
    public override System.Collections.Generic.IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        yield return WindowRow.Of(WindowCell.Button(UiText.Get("rooms_short.reception", "Reception"), () => { host.Submit(new SendPatientToReceptionCommand(PatientId)); host.Close(this); }),
            WindowCell.Button(UiText.Get("brilerel.queue.home", "Home"), () => { host.Submit(new SendPatientHomeCommand(PatientId)); host.Close(this); }));
    }
}

/// <summary>Hospital cheats and debug toggles, opened with F11.</summary>
internal sealed class CheatsWindow : UiWindow
{
    public override bool UsesResizableLook => true;
    public override string Title => UiText.Get("cheats_window.caption", "Cheats");
    public override string? Hotkey => "F11";
    public override System.Collections.Generic.IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        // The player's hospital supplies the status line and each toggle's state as the rows are
        // built.
        Hospital hospital = host.Simulation.Hospitals[host.Player];
        // The first row is a single line saying whether the hospital is already marked as cheated.
        yield return hospital.Cheated ? WindowCell.Line(UiText.Get("cheats_window.cheated.yes", "This hospital has cheated."), dim: true) : WindowCell.Line(UiText.Get("brilerel.cheats.marked", "Cheats are marked on the hospital once used."));
        yield return WindowRow.Of(Cheat(host, UiText.Get("cheats_window.cheats.money", "Money +$10,000"), CheatKind.Money), Cheat(host, UiText.Get("cheats_window.cheats.all_research", "All research"), CheatKind.AllResearch), Cheat(host, UiText.Get("cheats_window.cheats.create_patient", "Create patient"), CheatKind.CreatePatient));
        yield return WindowRow.Of(Cheat(host, UiText.Get("cheats_window.cheats.vip", "VIP"), CheatKind.Vip), Cheat(host, UiText.Get("cheats_window.cheats.emergency", "Emergency"), CheatKind.Emergency), Cheat(host, UiText.Get("cheats_window.cheats.epidemic", "Epidemic"), CheatKind.Epidemic));
        yield return WindowRow.Of(Cheat(host, UiText.Get("cheats_window.cheats.earthquake", "Earthquake"), CheatKind.Earthquake), Cheat(host, UiText.Get("cheats_window.cheats.toggle_earthquake", "Earthquakes on/off"), CheatKind.ToggleEarthquakes), Cheat(host, UiText.Get("cheats_window.cheats.toggle_epidemic", "Epidemics on/off"), CheatKind.ToggleEpidemics));
        yield return WindowRow.Of(Cheat(host, UiText.Get("cheats_window.cheats.increase_prices", "Prices +50 %"), CheatKind.IncreasePrices), Cheat(host, UiText.Get("cheats_window.cheats.decrease_prices", "Prices -50 %"), CheatKind.DecreasePrices), Cheat(host, UiText.Get("cheats_window.cheats.max_reputation", "Max reputation"), CheatKind.MaxReputation));
        yield return WindowRow.Of(Cheat(host, UiText.Get("cheats_window.cheats.reset_death_count", "Reset deaths"), CheatKind.ResetDeathCount), Cheat(host, UiText.Get("cheats_window.cheats.end_month", "End month"), CheatKind.EndMonth), Cheat(host, UiText.Get("cheats_window.cheats.end_year", "End year"), CheatKind.EndYear));
        // Toggle buttons take their on state from the hospital's ActiveCheats flags rather than
        // keeping their own.
        yield return WindowRow.Of(Toggle(host, UiText.Get("brilerel.cheats.roujin", "Roujin's challenge"), CheatKind.ToggleSpawnRate, hospital.ActiveCheats.HasFlag(ToggleCheats.SpawnRate)), Toggle(host, UiText.Get("brilerel.cheats.no_rest", "No rest"), CheatKind.ToggleNoRest, hospital.ActiveCheats.HasFlag(ToggleCheats.NoRest)), Toggle(host, UiText.Get("brilerel.cheats.queue_jump", "Queue jump"), CheatKind.ToggleQueueJump, hospital.ActiveCheats.HasFlag(ToggleCheats.QueueJump)));
        yield return WindowRow.Of(Toggle(host, UiText.Get("brilerel.cheats.super_doctors", "Super doctors"), CheatKind.ToggleSuperDoctor, hospital.ActiveCheats.HasFlag(ToggleCheats.SuperDoctor)), Cheat(host, UiText.Get("cheats_window.cheats.win_level", "Win level"), CheatKind.WinLevel), Cheat(host, UiText.Get("cheats_window.cheats.lose_level", "Lose level"), CheatKind.LoseLevel));
        yield return WindowRow.Of(Cheat(host, UiText.Get("cheats_window.cheats.repair_all_machines", "Repair all machines"), CheatKind.RepairAllMachines), Toggle(host, UiText.Get("cheats_window.cheats.toggle_invulnerable_machines", "Invulnerable machines"), CheatKind.ToggleInvulnerableMachines, hospital.ActiveCheats.HasFlag(ToggleCheats.InvulnerableMachines)), Cheat(host, UiText.Get("cheats_window.cheats.show_infected", "Show infected"), CheatKind.ShowInfected));
    }

    /// <summary>
    /// Maps each cheat to its tooltip; any kind without an entry falls back to its enum name.
    /// </summary>
    internal static string Tooltip(CheatKind cheat) => cheat switch
    {
        CheatKind.Money => UiText.Get("tooltip.cheats_window.cheats.money", "Adds $10,000 to your bank balance"),
        CheatKind.AllResearch => UiText.Get("tooltip.cheats_window.cheats.all_research", "Completes all research"),
        CheatKind.Emergency => UiText.Get("tooltip.cheats_window.cheats.emergency", "Creates an emergency"),
        CheatKind.Vip => UiText.Get("tooltip.cheats_window.cheats.vip", "Creates a VIP"),
        CheatKind.ToggleEarthquakes => UiText.Get("tooltip.cheats_window.cheats.toggle_earthquake", "Toggle earthquakes"),
        CheatKind.Earthquake => UiText.Get("tooltip.cheats_window.cheats.earthquake", "Creates an earthquake"),
        CheatKind.ToggleEpidemics => UiText.Get("tooltip.cheats_window.cheats.toggle_epidemic", "Toggle whether epidemics can happen"),
        CheatKind.Epidemic => UiText.Get("tooltip.cheats_window.cheats.epidemic", "Creates a contagious patient who may cause an epidemic to happen"),
        CheatKind.CreatePatient => UiText.Get("tooltip.cheats_window.cheats.create_patient", "Creates a Patient at the map border"),
        CheatKind.EndMonth => UiText.Get("tooltip.cheats_window.cheats.end_month", "Jumps to the end of the month"),
        CheatKind.EndYear => UiText.Get("tooltip.cheats_window.cheats.end_year", "Jumps to the end of the year"),
        CheatKind.LoseLevel => UiText.Get("tooltip.cheats_window.cheats.lose_level", "Lose the current level"),
        CheatKind.WinLevel => UiText.Get("tooltip.cheats_window.cheats.win_level", "Win the current level"),
        CheatKind.IncreasePrices => UiText.Get("tooltip.cheats_window.cheats.increase_prices", "Increase all prices by 50% (max. 200%)"),
        CheatKind.DecreasePrices => UiText.Get("tooltip.cheats_window.cheats.decrease_prices", "Decrease all prices by 50% (min. 50%)"),
        CheatKind.ResetDeathCount => UiText.Get("tooltip.cheats_window.cheats.reset_death_count", "Reset the hospital death count to zero"),
        CheatKind.MaxReputation => UiText.Get("tooltip.cheats_window.cheats.max_reputation", "Set the hospital reputation to the maximum"),
        CheatKind.RepairAllMachines => UiText.Get("tooltip.cheats_window.cheats.repair_all_machines", "Repairs all machines in the hospital"),
        CheatKind.ToggleInvulnerableMachines => UiText.Get("tooltip.cheats_window.cheats.toggle_invulnerable_machines", "Toggle whether machines wear down when used"),
        CheatKind.ShowInfected => UiText.Get("tooltip.cheats_window.cheats.show_infected", "Shows all infected patients' contagious icon"),
        CheatKind.ToggleSpawnRate => UiText.Get("brilerel.cheats.roujin_tooltip", "Toggle Roujin's challenge: many more patients arrive"),
        CheatKind.ToggleNoRest => UiText.Get("brilerel.cheats.no_rest_tooltip", "Toggle whether staff never get tired"),
        CheatKind.ToggleQueueJump => UiText.Get("brilerel.cheats.queue_jump_tooltip", "Toggle whether new patients go to the front of every queue"),
        CheatKind.ToggleSuperDoctor => UiText.Get("brilerel.cheats.super_doctors_tooltip", "Toggle whether doctors have the best skills"),
        _ => cheat.ToString(),
    };

    /// <summary>
    /// One-shot button: clicking submits the cheat and posts a notice naming it.
    /// </summary>
    private static WindowCell Cheat(IWindowHost host, string text, CheatKind cheat) => WindowCell.Button(text, () => Use(host, text, cheat)).WithTooltip(Tooltip(cheat));
    private static void Use(IWindowHost host, string text, CheatKind cheat)
    {
        host.Submit(new CheatCommand(cheat));
        host.Notice(UiText.Format("brilerel.cheats.used", "Cheat: %1%", text));
    }

    /// <summary>
    /// Labelled with the current state from the flags; clicking only submits the command, without a
    /// notice, and the label changes once the rows are built again.
    /// </summary>
    private static WindowCell Toggle(IWindowHost host, string text, CheatKind cheat, bool on) =>
        WindowCell.Button(on ? UiText.Format("brilerel.cheats.toggle_on", "%1%: on", text) : UiText.Format("brilerel.cheats.toggle_off", "%1%: off", text), () => host.Submit(new CheatCommand(cheat)), true, on).WithTooltip(Tooltip(cheat));
}
