/*
 * Lists every machine the player owns in one window and lets the player sort the list, scroll it
 * and act on each machine. The static List method rebuilds the sorted entries from the simulation
 * on every call. In fullscreen mode, Update takes those entries and clamps the scroll value to
 * them. Panels turns the visible slice into clickable panels, which DrawFullscreen,
 * FullscreenMouse and the tooltip and button lookups each rebuild. Rows gives the same data as
 * plain window rows for the non-fullscreen layout, with sorting but no scrollbar.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Input;
using BrileRel.Client.Rendering;
using BrileRel.Sim;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Objects;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The window keeps the scroll position, the drag state, the close-button press and the chosen sort
/// across frames. It recomputes the machine list each time it is drawn or receives input.
/// </summary>
internal sealed class MachineMenuWindow : UiWindow
{
    /// <summary>
    /// The columns sit side by side starting at Margin: indicators at x=15 and 47, name at 79,
    /// status at 259, remaining at 371 and strength at 403, so the last column ends at 435. The
    /// close button and scrollbar use the strip at x=446.
    /// </summary>
    private const int RowHeight = 32;
    private const int Margin = 15;
    private const int Width = 480;
    private const int IndicatorWidth = 32;
    private const int NameWidth = 180;
    private const int StatusWidth = 112;
    private static readonly Color Background = new(219, 81, 12);
    private static readonly Color ShadowColour = new(202, 69, 8);
    private static readonly Color HeaderColour = new(232, 95, 16);
    private static readonly Color AssignedButton = new(84, 200, 84);
    private static readonly Color ShadedAssignedButton = new(92, 150, 92);
    private static readonly Color DisabledAssignedButton = new(84, 112, 84);
    private static readonly Color WarningButton = new(219, 36, 36);
    private static readonly Color DisabledColour = new(159, 90, 56);
    private static readonly Rectangle CloseButton = new(446, 15, 24, 24);
    private readonly ResizablePanels _panels = new();
    /// <summary>
    /// Stays null until FullscreenSizeOn first runs. After that the row count is fixed, even if the
    /// screen size later changes.
    /// </summary>
    private int? _rows;
    /// <summary>
    /// This is the 1-based index of the entry shown in the first row. Update clamps it to
    /// 1..entries-visible+1.
    /// </summary>
    private int _value = 1;
    /// <summary>
    /// While dragging, this holds the distance from the thumb top to the point where the thumb was
    /// grabbed. It is null when no drag is in progress.
    /// </summary>
    private int? _dragOffset;
    /// <summary>
    /// This is set only when a press starts inside the close button, so a click counts only if both
    /// the press and the release land on it.
    /// </summary>
    private bool _closePressed;

    public MachineSort Sort { get; private set; }
    public override string Title => UiText.Get("brilerel.toolbar.machines", "Machines");
    public override string? Hotkey => "F10";
    public int VisibleRows => this._rows ?? 4;
    public int ScrollValue => this._value;
    public override bool IsFullscreen(IWindowHost host) =>
        ResizablePanels.IsAvailable(host) && host.Graphics.Sheet("REQ03V", "MPALETTE", "QDATA", true) is not null;
    public override Point FullscreenSize => new(Width, WindowHeight(VisibleRows));
    public override Point FullscreenSizeOn(Rectangle screen)
    {
        int rows = this._rows ?? RowsFor(screen.Height, ScreenCanvas.Scale);
        this._rows = rows;
        return this.FullscreenSize;
    }
    public override Vector2? FullscreenPosition => new(.05f, .05f);
    /// <summary>
    /// Takes a quarter of the scaled height in rows, capped by what fits below the margins and
    /// header. Example: height 768 at scale 1 gives floor(768/4)=192, so 192/32=6, and the cap is
    /// (768-62)/32=22, giving 6 rows. At scale 2 the result is 12. The result is never below 1.
    /// </summary>
    public static int RowsFor(int height, int scale) =>
        Math.Max(1, Math.Min((int)Math.Ceiling(Math.Floor(height * Math.Max(1, scale) / 4d) / RowHeight),
            (height - WindowHeight(0)) / RowHeight));
    /// <summary>
    /// The extra row holds the column headers. Example: 4 rows give 30+5*32=190 pixels.
    /// </summary>
    private static int WindowHeight(int rows) => Margin * 2 + (rows + 1) * RowHeight;
    /// <summary>
    /// The bar spans exactly the visible data rows, starting just below the header row.
    /// </summary>
    private Rectangle ScrollbarBase => new(446, 45,
        24, RowHeight * this.VisibleRows);

    /// <summary>
    /// The result is the clamped value and the thumb rectangle inset one pixel inside the bar. The
    /// thumb height is proportional to visible/entries. Example: bar (446,45,24,128), 10 entries, 4
    /// rows, value 2: the track runs 46..171, the thumb is ceil(0.4*126)=51 high, and its top is
    /// floor(1/7*75)+46=56. With 0 entries, count is treated as 1, so the thumb fills the track and
    /// the value becomes 1.
    /// </summary>
    public static (int Value, Rectangle Thumb) ScrollbarRange(Rectangle bar, int count, int rows, int value)
    {
        int entries = Math.Max(1, count);
        int visible = Math.Min(rows, entries);
        value = Math.Min(value, Math.Max(1, entries - visible + 1));
        int top = bar.Y + 1;
        int track = bar.Height - 2;
        int height = (int)Math.Ceiling(visible / (double)entries * track);
        int bottom = top + track - height;
        int y = (int)Math.Floor((value - 1) / (double)(entries - visible + 1) * (bottom - top)) + top;
        return (value, new Rectangle(bar.X + 1, y, bar.Width - 2, height));
    }
    /// <summary>
    /// This is the inverse of ScrollbarRange for a thumb top at y, and its result is always in
    /// 1..entries-visible+1. A thumb that fills the track gives 1.
    /// Example: track 46..121 and 10 entries in 4 rows: y=56 gives ceil(10*7/75)+1=2, y=121 gives 7.
    /// </summary>
    public static int ScrollbarValueAt(Rectangle bar, int count, int rows, int y)
    {
        int entries = Math.Max(1, count);
        int visible = Math.Min(rows, entries);
        // The thumb height does not depend on the value, so value 1 is used here only to get the
        // height.
        Rectangle thumb = ScrollbarRange(bar, count, rows, 1).Thumb;
        int top = bar.Y + 1;
        int bottom = top + (bar.Height - 2) - thumb.Height;
        y = Math.Clamp(y, top, bottom);
        return Math.Min(entries - visible + 1,
            (int)Math.Ceiling((y - top) * (double)(entries - visible + 1) / Math.Max(1, bottom - top)) + 1);
    }
    /// <summary>
    /// Panels builds six header panels followed by six panels per visible row. Every panel's x is
    /// advanced by the column widths in the same order, so the x positions must stay in step with
    /// the fixed drawing offsets used in DrawFullscreen.
    /// </summary>
    private List<DialogPanel> Panels(IWindowHost host, List<MachineListEntry> machines)
    {
        static string Sorted(string key, string fallback) => UiText.Get(key, fallback)
            + " " + UiText.Get("tooltip.machine_menu.sort", "Click to sort by this value.");
        // The click handler ignores its int argument and only changes the sort. The next Update
        // call then applies the new order.
        Action<int> SortBy(MachineSort sort) => _ => this.Sort = sort;
        var panels = new List<DialogPanel>();
        int x = Margin;
        panels.Add(new(new(x, Margin, IndicatorWidth, RowHeight), "!", HeaderColour, false,
            null, UiText.Get("tooltip.machine_menu.header.smoking", "Danger Indicator")));
        x += IndicatorWidth;
        panels.Add(new(new(x, Margin, IndicatorWidth, RowHeight), "X", HeaderColour, false,
            null, UiText.Get("tooltip.machine_menu.header.assigned", "Repair assignment Indicator")));
        x += IndicatorWidth;
        panels.Add(new(new(x, Margin, NameWidth, RowHeight), UiText.Get("machine_menu.machine", "Machine"),
            HeaderColour, false, SortBy(MachineSort.Name), UiText.Get("tooltip.machine_menu.header.machine", "Machine name")));
        x += NameWidth;
        panels.Add(new(new(x, Margin, StatusWidth, RowHeight), UiText.Get("machine_menu.status", "Status"),
            HeaderColour, false, SortBy(MachineSort.Ratio),
            Sorted("tooltip.machine_menu.header.status", "Status of the machines.")));
        x += StatusWidth;
        panels.Add(new(new(x, Margin, IndicatorWidth, RowHeight), null, HeaderColour, false,
            SortBy(MachineSort.Remaining),
            Sorted("tooltip.machine_menu.header.remaining_strength", "Remaining Strength of the machines.")));
        x += IndicatorWidth;
        panels.Add(new(new(x, Margin, IndicatorWidth, RowHeight), null, HeaderColour, false,
            SortBy(MachineSort.Strength),
            Sorted("tooltip.machine_menu.header.total_strength", "Total Strength of the machines.")));
        for (int row = 1; row <= this.VisibleRows; row++)
        {
            int y = Margin + RowHeight * row;
            // Row 1 with _value 1 maps to index 0. Rows past the end of the list get disabled,
            // click-less panels that still show their tooltips.
            MachineListEntry? entry = this._value + row - 2 < machines.Count ? machines[this._value + row - 2] : null;
            x = Margin;
            if (entry is null)
            {
                panels.Add(new(new(x, y, IndicatorWidth, RowHeight), null, DisabledColour, false, null,
                    UiText.Get("tooltip.machine_menu.smoking", "This box is marked if the machine is at risk of exploding. Click to buy a new machine.")));
                x += IndicatorWidth;
                panels.Add(new(new(x, y, IndicatorWidth, RowHeight), null, DisabledAssignedButton, false, null,
                    UiText.Get("tooltip.machine_menu.assigned", "This box is marked if a handyman is assigned to fix corresponding machine. Click to show assigned handyman.")));
                x += IndicatorWidth;
                panels.Add(new(new(x, y, NameWidth, RowHeight), null, DisabledColour, false, null,
                    UiText.Get("tooltip.machine_menu.machine", "List of machines - click machine to open machine's window and scroll to its location")));
                x += NameWidth;
                panels.Add(new(new(x, y, StatusWidth, RowHeight), null, DisabledColour, false, null,
                    OriginalTooltips.Get(host, 116, "Status")));
                x += StatusWidth;
                panels.Add(new(new(x, y, IndicatorWidth, RowHeight), null, DisabledColour, false, null,
                    UiText.Get("tooltip.machine_menu.remaining_strength", "This value shows remaining strength of the machine")));
                x += IndicatorWidth;
                panels.Add(new(new(x, y, IndicatorWidth, RowHeight), null, DisabledColour, false, null,
                    UiText.Get("tooltip.machine_menu.total_strength", "This value shows total strength of the machine")));
                continue;
            }
            RoomObject machine = entry.Machine;
            int assigned = entry.AssignedHandymanId;
            panels.Add(new(new(x, y, IndicatorWidth, RowHeight), entry.Smoking ? "!" : string.Empty,
                entry.Smoking ? WarningButton : Background,
                false, _ => MachineMenuWindow.WarningClicked(host, machine),
                UiText.Get("tooltip.machine_menu.smoking", "This box is marked if the machine is at risk of exploding. Click to buy a new machine.")));
            x += IndicatorWidth;
            // The panel is clickable only when a handyman is assigned. An id of 0 means no
            // handyman was found for this machine.
            panels.Add(new(new(x, y, IndicatorWidth, RowHeight), assigned is not 0 ? "X" : string.Empty,
                assigned is not 0 ? AssignedButton : ShadedAssignedButton,
                false, assigned is not 0 ? _ => MachineMenuWindow.AssignedClicked(host, machine, assigned) : null,
                UiText.Get("tooltip.machine_menu.assigned", "This box is marked if a handyman is assigned to fix corresponding machine. Click to show assigned handyman.")));
            x += IndicatorWidth;
            panels.Add(new(new(x, y, NameWidth, RowHeight), " " + entry.Name, Background, false,
                _ =>
                {
                    host.CenterOn(machine.Tile); host.Open(new MachineWindow(machine.Id));
                },
                UiText.Get("tooltip.machine_menu.machine", "List of machines - click machine to open machine's window and scroll to its location"), true, null, null, true));
            x += NameWidth;
            // This panel has no label. DrawFullscreen paints the status bar over it afterwards.
            panels.Add(new(new(x, y, StatusWidth, RowHeight), null, Background, false, null,
                OriginalTooltips.Get(host, 116, "Status")));
            x += StatusWidth;
            panels.Add(new(new(x, y, IndicatorWidth, RowHeight), entry.Remaining.ToString(CultureInfo.InvariantCulture),
                Background, false, null,
                UiText.Get("tooltip.machine_menu.remaining_strength", "This value shows remaining strength of the machine")));
            x += IndicatorWidth;
            panels.Add(new(new(x, y, IndicatorWidth, RowHeight), entry.Strength.ToString(CultureInfo.InvariantCulture),
                Background, false, null,
                UiText.Get("tooltip.machine_menu.total_strength", "This value shows total strength of the machine")));
        }
        return panels;
    }
    /// <summary>
    /// The click does nothing once the machine's room is gone or inactive. The window is opened
    /// before AskToReplace is called, so the question is asked from an open window.
    /// </summary>
    private static void WarningClicked(IWindowHost host, RoomObject machine)
    {
        if (host.Simulation.FindEntity(machine.RoomId) is Room { IsActive: true })
        {
            var window = new MachineWindow(machine.Id);
            host.Open(window); window.AskToReplace(host, machine);
        }
    }
    private static void AssignedClicked(IWindowHost host, RoomObject machine, int handyman)
    {
        if (host.Simulation.FindEntity(machine.RoomId) is Room { IsActive: true })
            host.Open(new StaffWindow(handyman));
    }
    /// <summary>
    /// Each call rebuilds the list, so scroll values that no longer fit after machines disappear
    /// are clamped here before any row index is computed.
    /// </summary>
    private List<MachineListEntry> Update(IWindowHost host)
    {
        var rows = List(host.Simulation, host.Player, this.Sort);
        this._value = ScrollbarRange(this.ScrollbarBase, rows.Count, this.VisibleRows, this._value).Value;
        return rows;
    }
    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        var rows = this.Update(host);
        // The panels are drawn first, so the status bars, the header icons, the scrollbar and the
        // close button are layered on top of them.
        this._panels.Draw(batch, host, origin, this.FullscreenSize, this.Panels(host, rows), mouse, Background);
        var look = host.Graphics.Resizable;
        SpriteAtlas sheet = host.Graphics.Sheet("REQ03V", "MPALETTE", "QDATA", true)!;
        look.DrawAux(batch, 25, origin.X + 374, origin.Y + Margin + 2);
        look.DrawAux(batch, 26, origin.X + 407, origin.Y + Margin + 2);
        for (int row = 1; row <= this.VisibleRows; row++)
        {
            int index = this._value + row - 2;
            if (index >= rows.Count)
                continue;
            // This uses the same 1-based index as Panels, so the bar drawn here lines up with the
            // row panel drawn for that entry.
            var machine = rows[index].Machine.Machine;
            look.DrawAux(batch, 24, origin.X + 264, origin.Y + Margin + RowHeight * row + 3);
            // One pixel column of sprite 352 is drawn for each stage, starting at x=293 inside the
            // status column.
            int stages = MachineScreen.StatusWidth(machine.TimesUsed, machine.Strength);
            for (int stage = 0; stage < stages; stage++)
                sheet.Draw(batch, 352, origin.X + 293 + stage, origin.Y + Margin + RowHeight * row + RowHeight / 2 - 2, Color.White);
        }
        Rectangle bar = this.ScrollbarBase;
        look.Fill(batch, new Rectangle(origin + bar.Location, bar.Size), ShadowColour);
        var thumb = ScrollbarRange(bar, rows.Count, this.VisibleRows, this._value).Thumb;
        look.DrawBevel(batch, new Rectangle(origin + thumb.Location, thumb.Size), Background, false);
        Point p = new Point(mouse.X, mouse.Y) - origin;
        // The pressed image is shown only while a press that began on the button is still held and
        // the pointer is still inside the button.
        bool closeHeld = this._closePressed && mouse.LeftButton == ButtonState.Pressed && CloseButton.Contains(p);
        sheet.Draw(batch, closeHeld ? 338 : 337, origin.X + CloseButton.X, origin.Y + CloseButton.Y, Color.White);
    }
    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        var rows = this.Update(host);
        // Press and release are edges found by comparing the current mouse state with the previous
        // one, so each one fires once per click.
        bool pressed = mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released;
        bool released = mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed;
        Rectangle bar = this.ScrollbarBase;
        Rectangle thumb = ScrollbarRange(bar, rows.Count, this.VisibleRows, this._value).Thumb;
        // During a drag, every mouse update moves the value, including the update in which the
        // button is released. All other handling is skipped until the drag ends.
        if (this._dragOffset is int offset)
        {
            this._value = ScrollbarValueAt(bar, rows.Count, this.VisibleRows, local.Y - offset);
            if (released)
                this._dragOffset = null;
        }
        else if (pressed && thumb.Contains(local))
            this._dragOffset = local.Y - thumb.Y;
        else
        {
            if (pressed)
                this._closePressed = CloseButton.Contains(local);
            else if (released && this._closePressed)
            {
                this._closePressed = false;
                if (CloseButton.Contains(local))
                {
                    // Returning here skips the panel mouse handling for this window after it has
                    // been closed.
                    host.PlaySound("selectx.wav"); host.Close(this); return;
                }
            }
            // Panel clicks are handled only when no drag is active and the press did not land on
            // the thumb.
            this._panels.Mouse(host, this.Panels(host, rows), local, mouse, previous);
        }
    }
    /// <summary>
    /// The close button has its own tooltip. Every other point is resolved against freshly built
    /// panels.
    /// </summary>
    public override string? FullscreenTooltip(IWindowHost host, Point local) =>
        CloseButton.Contains(local) ? UiText.Get("tooltip.machine_menu.close", "Close the machine list dialog") :
            ResizablePanels.Tooltip(this.Panels(host, this.Update(host)), local);
    public override Point? FindFullscreenButton(IWindowHost host, string text, int nth) =>
        ResizablePanels.FindButton(this.Panels(host, this.Update(host)), text, nth);
    /// <summary>
    /// In non-fullscreen mode every machine is yielded as a row, without scrolling. The danger
    /// button here opens the machine window directly rather than asking to replace the machine.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        var rows = List(host.Simulation, host.Player, this.Sort);
        yield return WindowRow.Of(
            new WindowCell("!", null, true, false, CellAlign.Left, false)
                { Tooltip = UiText.Get("tooltip.machine_menu.header.smoking", "Danger indicator") },
            new WindowCell("X", null, true, false, CellAlign.Left, false)
                { Tooltip = UiText.Get("tooltip.machine_menu.header.assigned", "Repair assignment indicator") },
            Header(UiText.Get("machine_menu.machine", "Machine"), MachineSort.Name,
                UiText.Get("tooltip.machine_menu.header.machine", "Machine name")),
            Header(UiText.Get("machine_menu.status", "Status"), MachineSort.Ratio,
                UiText.Get("tooltip.machine_menu.header.ratio", "Remaining strength to total strength of the machines")),
            Header(UiText.Get("machine_menu.remaining_strength", "Remain"), MachineSort.Remaining,
                UiText.Get("tooltip.machine_menu.header.remaining_strength", "Remaining strength of the machines")),
            Header(UiText.Get("machine_menu.total_strength", "Strength"), MachineSort.Strength,
                UiText.Get("tooltip.machine_menu.header.total_strength", "Total strength of the machines")));
        // When the list is empty, only the header and a single message line are produced.
        if (rows.Count is 0) { yield return WindowCell.Line(UiText.Get("brilerel.machines.none", "The hospital has no machines.")); yield break; }
        foreach (MachineListEntry entry in rows)
        {
            yield return WindowRow.Of(
                WindowCell.Button(entry.Smoking ? "!" : " ", () => host.Open(new MachineWindow(entry.Machine.Id)), entry.Smoking, entry.Smoking),
                WindowCell.Button(entry.AssignedHandymanId is 0 ? " " : "X", () => host.Open(new StaffWindow(entry.AssignedHandymanId)),
                    entry.AssignedHandymanId is not 0, false),
                WindowCell.Button(entry.Name, () =>
                {
                    host.CenterOn(entry.Machine.Tile);
                    host.Open(new MachineWindow(entry.Machine.Id));
                }),
                WindowCell.Number(string.Create(CultureInfo.InvariantCulture, $"{entry.Percentage}%")),
                WindowCell.Number(entry.Remaining.ToString(CultureInfo.InvariantCulture), false, entry.Smoking),
                WindowCell.Number(entry.Strength.ToString(CultureInfo.InvariantCulture)));
        }
    }
    /// <summary>
    /// Trimming the trailing period first avoids a doubled period. For example, "Machine name"
    /// becomes "Machine name. Click to sort by this value." The button for the current sort is
    /// highlighted.
    /// </summary>
    private WindowCell Header(string text, MachineSort sort, string tooltip) =>
        WindowCell.Button(text, () => this.Sort = sort, highlight: this.Sort == sort)
            with { Tooltip = tooltip.TrimEnd('.') + ". " + UiText.Get("tooltip.machine_menu.sort", "Click to sort by this value.") };
    public static List<MachineListEntry> List(Simulation simulation, int player, MachineSort sort)
    {
        // This maps a machine id to the handyman assigned to it. Only handymen who are not fired
        // and are in the GoingToRepair, WalkingToMachine, WaitingToRepair or Repairing phase count. If several target one machine,
        // the first in entity order wins.
        var assigned = new Dictionary<int, int>();
        foreach (Entity e in simulation.Entities)
            if (e is Humanoid h && h.Behaviour is HandymanBehaviour { TargetId: not 0 } behaviour && !h.IsFired &&
                behaviour.Phase is HandymanPhase.GoingToRepair or HandymanPhase.WalkingToMachine or HandymanPhase.WaitingToRepair or HandymanPhase.Repairing)
                assigned.TryAdd(behaviour.TargetId, h.Id);
        var entries = new List<MachineListEntry>();
        foreach (Entity entity in simulation.Entities)
            if (entity is RoomObject machine && machine.Machine is MachineState state && !machine.IsDestroyed &&
                simulation.FindEntity(machine.RoomId) is Room { IsCrashed: false } room &&
                RoomVisits.Owner(simulation, room) == player)
            {
                int remaining = state.RemainingUses;
                // For example, 3 remaining uses out of strength 8 gives floor(37.5)=37. A strength
                // of 0 or below gives 0 instead of dividing by zero.
                int percentage = state.Strength <= 0 ? 0 : (int)Math.Floor(remaining * 100d / state.Strength);
                string name = UiText.ObjectName(simulation.Content, machine.ObjectType);
                entries.Add(new(machine, name, state.IsBreaking, assigned.GetValueOrDefault(machine.Id), state.Strength, remaining, percentage));
            }
        // A smoking machine still ranks ahead of its percentage,
        // but its tie-breaker is lower remaining strength.
        Comparison<MachineListEntry> compare = sort switch
        {
            MachineSort.Name => static (a, b) => string.CompareOrdinal(a.Name, b.Name),
            MachineSort.Remaining => static (a, b) => a.Remaining.CompareTo(b.Remaining),
            MachineSort.Strength => static (a, b) => a.Strength.CompareTo(b.Strength),
            _ => CompareByRatio,
        };
        // Each entry is paired with its position in entity order, so entries that compare equal
        // keep the order they had in simulation.Entities.
        return entries.Select((entry, index) => (entry, index)).OrderBy(pair => pair.entry, Comparer<MachineListEntry>.Create(compare))
            .ThenBy(pair => pair.index).Select(static pair => pair.entry).ToList();
    }
    /// <summary>
    /// Smoking machines come first. Among smoking machines, lower remaining strength comes first.
    /// All other pairs are ordered by ascending percentage. Example: a smoking machine at 90% ranks
    /// ahead of a non-smoking one at 10%.
    /// </summary>
    private static int CompareByRatio(MachineListEntry a, MachineListEntry b)
    {
        if (a.Smoking != b.Smoking)
            return a.Smoking ? -1 : 1;
        if (a.Smoking && a.Remaining != b.Remaining)
            return a.Remaining.CompareTo(b.Remaining);
        return a.Percentage.CompareTo(b.Percentage);
    }
}
