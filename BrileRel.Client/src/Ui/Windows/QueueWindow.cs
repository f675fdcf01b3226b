/*
 * Shows and edits the queue owned by a room door or a reception desk, identified by OwnerId.
 * QueueOf turns that id into its queue, and IsDone closes the window once the owner or its queue
 * no longer resolves. In fullscreen mode a QueueScreen, created on first use, does the drawing and
 * mouse handling. While that screen reports a drag, the window captures the mouse and shows the
 * drag cursor outside a fixed area. Rows builds the list view: a header, size controls, the staff
 * member, then one row per queued patient with open, reorder and send-to-room buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Rooms;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The queue window: a room's door queue (with or without a staff member) or a reception
/// desk's queue.
/// </summary>
internal sealed class QueueWindow(int ownerId) : UiWindow
{
    /// <summary>The room or reception desk whose queue this is.</summary>
    public int OwnerId { get; } = ownerId;

    private QueueScreen? _screen;
    private QueueScreen Screen => _screen ??= new(OwnerId);

    public override string Title => UiText.Get("brilerel.queue.caption", "Queue");

    public override bool IsFullscreen(IWindowHost host) => QueueScreen.IsAvailable(host);

    public override Point FullscreenSize => QueueScreen.Size;

    /// <summary>A dragged-out patient holds mouse capture even outside the window.</summary>
    public override bool CapturesMouse => _screen is { IsDragging: true };

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse) =>
        Screen.Draw(batch, host, origin, mouse);

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous) =>
        Screen.Mouse(host, this, local, mouse, previous);

    public override string? FullscreenTooltip(IWindowHost host, Point local) => QueueScreen.Tooltip(host, local);

    public override GameCursor? FullscreenCursor(IWindowHost host, Point local) =>
        _screen is { IsDragging: true } && !(local.X > 0 && local.X < 605 && local.Y > 0 && local.Y < 120)
            ? GameCursor.QueueDrag
            : null;

    public override bool IsSameAs(UiWindow other) => other is QueueWindow window && window.OwnerId == OwnerId;

    public override bool IsDone(IWindowHost host) => QueueOf(host.Simulation, OwnerId) is null;

    /// <summary>The queue a room or reception desk owns.</summary>
    public static HumanoidQueue? QueueOf(BrileRel.Sim.Simulation simulation, int ownerId) => simulation.FindEntity(ownerId) switch
    {
        Room room => room.DoorQueue,
        RoomObject { Desk: { } desk } => desk.Queue,
        _ => null
    };

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        var simulation = host.Simulation;
        var queue = QueueOf(simulation, OwnerId);
        if (queue is null) yield break;
        var owner = simulation.FindEntity(OwnerId);

        yield return WindowCell.Line(owner is Room room
            ? UiText.RoomName(simulation.Content, room.RoomType)
            : UiText.Get("object.reception_desk", "Reception desk"), false, true);
        // Shrinking is enabled while the maximum is above 0 and growing while it is below 30. A
        // maximum of 28 still enables +5, so the button does not ensure the result stays at 30.
        yield return WindowRow.Of(UiText.Get("queue_window.num_in_queue", "Queue size"),
            WindowCell.Number(UiText.Format("brilerel.machines.uses_of", "%1% of %2%", queue.Count, queue.MaxSize)),
            WindowCell.Button("-5", () => host.Submit(new ChangeQueueSizeCommand(OwnerId, -5)), queue.MaxSize > 0)
                .WithTooltip(OriginalTooltips.Get(host, 75, "Make the queue shorter")),
            WindowCell.Button("-1", () => host.Submit(new ChangeQueueSizeCommand(OwnerId, -1)), queue.MaxSize > 0)
                .WithTooltip(OriginalTooltips.Get(host, 75, "Make the queue shorter")),
            WindowCell.Button("+1", () => host.Submit(new ChangeQueueSizeCommand(OwnerId, 1)), queue.MaxSize < 30)
                .WithTooltip(OriginalTooltips.Get(host, 76, "Make the queue longer")),
            WindowCell.Button("+5", () => host.Submit(new ChangeQueueSizeCommand(OwnerId, 5)), queue.MaxSize < 30)
                .WithTooltip(OriginalTooltips.Get(host, 76, "Make the queue longer")));

        // A staff row appears only for a room whose staff id resolves to a humanoid with a
        // profile; reception desks never show one.
        if (owner is Room workRoom && simulation.FindEntity(workRoom.StaffId) is Humanoid { Profile: not null } worker)
        {
            yield return WindowRow.Of(UiText.Get("brilerel.menu.staff", "Staff"), StaffLabels.Name(host, worker));
        }

        yield return WindowRow.Gap;
        // An empty queue ends with a single notice, skipping the room lookup and the patient rows.
        if (queue.Count == 0)
        {
            yield return WindowCell.Line(UiText.Get("brilerel.patient.nobody_queueing", "Nobody is queueing."), true, false);
            yield break;
        }

        var same = owner as Room;
        // Reception desks get no transfer targets. Rooms collect the player's other active rooms
        // of the same type.
        var others = same is null
            ? []
            : simulation.Entities.OfType<Room>()
                .Where(other => other.Id != same.Id && other.IsActive && other.RoomType == same.RoomType
                                && RoomBuilder.IsOwnedBy(simulation.Map, other, host.Player))
                .ToList();
        for (var i = 0; i < queue.Count; i++)
        {
            // Declared inside the loop, so each button's callback captures this member's id rather
            // than a shared variable.
            var id = queue.Members[i];
            // Members that are not patients get no row, but numbering uses the queue position, so
            // skipped members leave gaps (1., 3.).
            if (simulation.FindEntity(id) is not Humanoid member || member.Behaviour is not PatientBehaviour patient) continue;
            var index = i;
            var cells = new List<WindowCell>
            {
                WindowCell.Number(string.Create(CultureInfo.InvariantCulture, $"{i + 1}.")),
                WindowCell.Button(patient.IsDiagnosed
                        ? host.Texts?.DiseaseName(patient.DiseaseId) ?? patient.DiseaseId
                        : UiText.Format("brilerel.patient.number", "Patient %1%", member.Id),
                    () => host.Open(new PatientWindow(member.Id)))
                    .WithTooltip(OriginalTooltips.Get(host, 80, "Open the patient's window")),
                WindowCell.Number(StaffLabels.Percent((decimal)patient.Health / 1000m)),
                WindowCell.Button(UiText.Get("brilerel.patient.front", "Front"),
                    () => host.Submit(new MoveInQueueCommand(id, 0)), index > 0)
                    .WithTooltip(OriginalTooltips.Get(host, 77, "Move the patient to the front of the queue")),
                WindowCell.Button(UiText.Get("brilerel.patient.back", "Back"),
                    () => host.Submit(new MoveInQueueCommand(id, queue.Count - 1)), index < queue.Count - 1)
                    .WithTooltip(OriginalTooltips.Get(host, 78, "Move the patient to the end of the queue"))
            };

            // At most two transfer buttons are offered, taken from the first matching rooms in
            // entity order.
            foreach (var other in others.Take(2))
            {
                cells.Add(WindowCell.Button(UiText.Format("brilerel.patient.to_room", "To room %1%", other.Id),
                    () => host.Submit(new SendPatientToRoomCommand(id, other.Id))));
            }

            yield return new WindowRow(cells);
        }
    }
}
