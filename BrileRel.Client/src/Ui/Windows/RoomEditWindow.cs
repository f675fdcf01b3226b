/*
 * Side panel for a room being built or edited, driven entirely by a BuildRoomTool, and done once
 * the tool no longer has an edit panel. In fullscreen form, drawing and mouse handling go to a
 * RoomEditScreen that shares the tool and the press callback. The row form has two stages: before
 * furnishing, a step text with Confirm and Cancel; while furnishing, the objects still needed,
 * optional extras to buy, and Confirm, Pick up and Take down. Every button goes through the press
 * callback except extra purchases, which go straight to the tool.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Sim;
using BrileRel.Sim.Definitions;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// Editing a room: what to buy for it, and confirmation.
/// </summary>
internal sealed class RoomEditWindow : UiWindow
{
    private readonly Maps.BuildRoomTool _tool;
    /// <summary>
    /// The toolbar buttons confirm and take down, so the screen uses them to.
    /// </summary>
    private readonly System.Action<BuildButton> _press;
    private readonly RoomEditScreen _screen;
    /// <summary>
    /// Line count the screen reported at the last IsFullscreen check; FullscreenSize reads it for
    /// its height, so it stays 0 until that check has run.
    /// </summary>
    private int _lines;

    public RoomEditWindow(Maps.BuildRoomTool tool, System.Action<BuildButton> press)
    {
        _tool = tool;
        _press = press;
        _screen = new RoomEditScreen(_tool, _press);
    }

    public override string Title =>
        _tool.RoomType is { } type ? UiText.Room(type) : UiText.Get("brilerel.build.room", "Room");

    public override bool IsDone(IWindowHost host) => !_tool.HasEditPanel;

    public override bool IsFullscreen(IWindowHost host)
    {
        if (!RoomEditScreen.IsAvailable(host))
        {
            return false;
        }

        // Caching the count here is a side effect of the check, which keeps the height current on
        // each call while the screen is available.
        _lines = _screen.Lines(host).Count;
        return true;
    }

    /// <summary>
    /// Fixed width of 186, with the height taken from the cached line count.
    /// </summary>
    public override Point FullscreenSize => new(186, RoomEditScreen.Height(_lines));
    public override Vector2? FullscreenPosition => new(0.9f, 0.1f);

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse) =>
        _screen.Draw(batch, host, origin, mouse);

    public override void FullscreenMouse(
        IWindowHost host, Point local, MouseState mouse, MouseState previous
        ) => _screen.Mouse(host, this, local, mouse, previous);

    /// <summary>
    /// Answered by the screen type itself, without this window's screen instance.
    /// </summary>
    public override string? FullscreenTooltip(IWindowHost host, Point local) =>
        RoomEditScreen.Tooltip(host, local);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        Simulation simulation = host.Simulation;
        Sim.Definitions.RoomDefinition? room = _tool.RoomType;
        // With no room type chosen there are no rows at all.
        if (room is null)
        {
            yield break;
        }

        // Before furnishing, only step 0's text is shown; Confirm is enabled as CanPressConfirm
        // decides, and Cancel sends the same Back button that Take down sends later.
        if (!_tool.IsFurnishing)
        {
            yield return WindowCell.Line(RoomEditScreen.StepText(host, _tool, 0), false, false);
            yield return WindowRow.Gap;
            yield return WindowRow.Of(
                WindowCell.Button(
                    UiText.Get("tooltip.place_objects_window.confirm", "Confirm"), () => _press(BuildButton.Confirm),
                    _tool.CanPressConfirm(simulation), Tutorial.Lit("confirm")),
                WindowCell.Button(UiText.Get("tooltip.place_objects_window.cancel", "Cancel"), () => _press(BuildButton.Back))
                );
            yield break;
        }

        // What a furnished copy of this room would still need.
        IReadOnlyList<(string Object, int Count)> missing = _tool.Missing(simulation);
        // The last flag is set only when the list is empty, which sets the all-in-place message
        // apart from the still-needed heading.
        yield return WindowCell.Line(
            missing.Count == 0
                ? UiText.Get("brilerel.build.all_in_place", "Everything needed is in place.")
                : UiText.Get("brilerel.build.still_needed", "Still needed:"),
            false, missing.Count == 0);
        foreach ((string objectType, int count) in missing)
        {
            yield return WindowRow.Of(
                "  " + UiText.ObjectName(simulation.Content, objectType),
                WindowCell.Number(count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        // The extras section appears only when the room type lists additional objects.
        IReadOnlyList<string>? extras = room.AdditionalObjects;
        if (extras is not null && extras.Count > 0)
        {
            yield return WindowRow.Gap;
            yield return WindowCell.Line(UiText.Get("brilerel.build.buy_more", "Buy more:"), dim: true);
            Sim.Research.ResearchDepartment research = simulation.Hospitals[host.Player].Research;
            // Ids that FindObject does not resolve to an ObjectDefinition are dropped by OfType
            // before the research check.
            IEnumerable<ObjectDefinition> definitions = extras
                .Select(simulation.Content.FindObject)
                .OfType<ObjectDefinition>()
                // Research can hold one off.
                .Where(o => research.CanBuy(simulation.Rules, o.Id));
            foreach (ObjectDefinition definition in definitions)
            {
                // Extras are priced by the research department, while the room cost in the Confirm
                // label comes from the rules.
                int cost = research.ObjectCost(simulation.Rules, definition.Id);
                // A zero count leaves the cell blank. The Buy button needs enough balance for
                // every queued copy plus this one: at cost 500 with 2 queued, it needs 1500.
                int queued = _tool.ExtrasToPlace(definition.Id);
                yield return WindowRow.Of(
                    "  " + UiText.Object(definition),
                    WindowCell.Number(queued > 0 ? queued.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty),
                    WindowCell.Number(Maps.MoneyText.Format(cost)),
                    WindowCell.Button(UiText.Get("brilerel.build.buy", "Buy"),
                        () => _tool.PlaceExtra(definition), simulation.Hospitals[host.Player].Balance >= cost * (queued + 1)));
            }
        }

        yield return WindowRow.Gap;
        // The room's cost appears on Confirm only for a new room, not while editing. Pick up is
        // always enabled and stays highlighted while picking up is on, and its label switches to
        // Stop picking up.
        yield return WindowRow.Of(
            WindowCell.Button(
                _tool.IsEditing
                    ? UiText.Get("tooltip.place_objects_window.confirm", "Confirm")
                    : UiText.Format("brilerel.build.confirm_cost", "Confirm %1%",
                        Maps.MoneyText.Format(simulation.Rules.RoomCost(room.Id))),
                () => _press(BuildButton.Confirm), _tool.CanConfirm(simulation), Tutorial.Lit("confirm")),
            WindowCell.Button(
                _tool.IsPickingUp ? UiText.Get("brilerel.build.stop_picking_up", "Stop picking up") : UiText.Get("tooltip.staff_window.pick_up", "Pick up"),
                () => _press(BuildButton.PickUp), enabled: true, highlight: _tool.IsPickingUp),
            WindowCell.Button(UiText.Get("brilerel.build.take_down", "Take down"), () => _press(BuildButton.Back))
            );
    }
}
