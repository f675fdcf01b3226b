/*
 * Shows one machine's window in two forms. MachineWindow keeps only the machine id and looks the
 * machine up on each call, so the window is done once the machine is destroyed or its room
 * crashes. When the Qmenu art and main font are decoded it draws through a MachineScreen, which
 * paints sprites, remembers which button a left press began on and acts on release. Otherwise Rows
 * builds a text window with the same facts and buttons, and both routes share the balance check
 * and confirmation for Replace.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Rooms;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The original machine window, drawn from the Qmenu sprite sheet: the machine's name, how often it has been
/// used and its status bar, with Call handyman, Replace and close buttons.
/// </summary>
internal sealed class MachineScreen
{
    public static readonly Point Size = new(188, 206);

    /// <summary>
    /// Hit areas in window-local pixels; the same rectangles choose the pressed sprite in Draw, the
    /// action in Mouse and the tip in Tooltip.
    /// </summary>
    private static readonly Rectangle Repair = new(20, 127, 63, 60);
    private static readonly Rectangle Replace = new(92, 127, 45, 60);
    private static readonly Rectangle Close = new(146, 18, 24, 24);
    private static readonly Rectangle NameBox = new(18, 19, 121, 23);

    /// <summary>The status pill's width: 40 pixels for an unused machine, rounded to the nearest pixel.</summary>
    public static int StatusWidth(int timesUsed, int strength) =>
        strength <= 0 ? 0 : (int)Math.Floor(Math.Clamp(1.0 - (double)timesUsed / strength, 0.0, 1.0) * 40 + 0.5);

    /// <summary>
    /// The button a left press began on: "repair", "replace", "close" or null. Mouse sets it on the
    /// press and clears it on the release, and Draw reads it to show that button pressed.
    /// </summary>
    private string? _pressed;

    /// <summary>Whether the art for drawing the original machine window is decoded: the Qmenu sheet and the
    /// main font. When it is not, the window draws nothing and the caller keeps its text fallback.</summary>
    public static bool IsAvailable(IWindowHost host)
    {
        // Draw fetches this same sheet and font with the null-forgiving operator, so it must only
        // run after this check passes, as MachineWindow.IsFullscreen ensures.
        var graphics = host.Graphics;
        return graphics is not null && graphics.Sheet("REQ03V", "MPALETTE", "QDATA", true) is not null
            && graphics.Font("FONT01V", "MPALETTE") is not null;
    }

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse, RoomObject machine)
    {
        var graphics = host.Graphics!;
        var qmenu = graphics.Sheet("REQ03V", "MPALETTE", "QDATA", true)!;
        var main = graphics.Font("FONT01V", "MPALETTE")!;
        var state = machine.Machine!;
        var local = new Point(mouse.X, mouse.Y) - origin;
        var held = mouse.LeftButton == ButtonState.Pressed;

        void Panel(int sprite, int x, int y) => qmenu.Draw(batch, sprite, origin.X + x, origin.Y + y, Color.White);
        // A button shows its next sprite, the pressed look, only while the left button is held,
        // the press began on it and the pointer is still inside; sliding off shows it raised
        // again.
        void Button(string key, Rectangle area, int sprite) =>
            Panel(held && _pressed == key && area.Contains(local) ? sprite + 1 : sprite, area.X, area.Y);

        // Background: top piece, a middle piece, the strip repeated every 7 pixels from y 131 to
        // 180 (eight copies), then the bottom piece at 182.
        Panel(333, 0, 0);
        Panel(334, 0, 74);
        for (var y = 131; y <= 180; y += 7) Panel(335, 0, y);
        Panel(336, 0, 182);
        Button("repair", Repair, 339);
        Button("replace", Replace, 341);
        Button("close", Close, 337);

        var name = UiText.ObjectName(host.Simulation.Content, machine.ObjectType);
        // A bracketed name marks a machine whose handyman has already been called.
        main.Draw(batch, state.IsRepairCalled ? "(" + name + ")" : name, new Vector2(origin.X + 27, origin.Y + 27));
        main.Draw(batch, state.TotalUsage.ToString(CultureInfo.InvariantCulture), new Vector2(origin.X + 60, origin.Y + 59));

        // The status pill fills from the left towards the right.
        var width = StatusWidth(state.TimesUsed, state.Strength);
        // One copy of sprite 352 per pixel column from x 53. For 3 uses of strength 10, floor(0.7
        // × 40 + 0.5) = 28 columns; used as often as its strength or more, or with strength 0 or
        // less, none are drawn.
        for (var i = 0; i < width; i++) Panel(352, 53 + i, 99);
    }

    public void Mouse(IWindowHost host, MachineWindow window, Point local, MouseState mouse, MouseState previous, RoomObject machine)
    {
        if (mouse.RightButton == ButtonState.Pressed && previous.RightButton != ButtonState.Pressed && NameBox.Contains(local))
        {
            // Jump to the player's next machine in an active room: the next higher id, wrapping around.
            var simulation = host.Simulation;
            // Candidates are the player's working machines: not destroyed, in an active room owned
            // by host.Player, sorted by id.
            var machines = simulation.Entities.OfType<RoomObject>()
                .Where(o => o.Machine is not null && !o.IsDestroyed
                    && simulation.FindEntity(o.RoomId) is Room r && r.IsActive
                    && RoomBuilder.IsOwnedBy(simulation.Map, r, host.Player))
                .OrderBy(o => o.Id).ToList();
            // Next higher id, else the lowest, so the order wraps: with ids 4, 9 and 15, machine
            // 15 goes to 4. The current machine need not be in the list.
            var target = machines.FirstOrDefault(o => o.Id > machine.Id) ?? machines.FirstOrDefault();
            // If the only candidate is this machine, nothing happens and no sound plays.
            if (target is not null && target.Id != machine.Id)
            {
                host.CenterOn(target.Tile);
                host.Close(window);
                host.Open(new MachineWindow(target.Id));
                host.PlaySound("camclick.wav");
            }

            return;
        }

        // On the left press edge, remember the button under the pointer, or null outside all
        // three; nothing acts until release.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton != ButtonState.Pressed)
        {
            _pressed = Repair.Contains(local) ? "repair" : Replace.Contains(local) ? "replace"
                : Close.Contains(local) ? "close" : null;
            return;
        }

        // Past here only the release edge continues; a held or idle button returns.
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed)
        {
            return;
        }

        // The remembered button is cleared on every release, and its action runs only if the
        // pointer is still inside that same button, so a press dragged off does nothing.
        var pressed = _pressed;
        _pressed = null;
        switch (pressed)
        {
            case "repair":
                if (!Repair.Contains(local)) break;
                host.PlaySound("selectx.wav");
                // The click sound plays either way, but the command goes out only for a used
                // machine whose handyman is not already called, the rule the text face uses to
                // enable its button.
                if (machine.Machine is { TimesUsed: not 0, IsRepairCalled: false })
                {
                    host.Submit(new CallHandymanCommand(machine.Id));
                }

                break;
            case "replace":
                if (!Replace.Contains(local)) break;
                host.PlaySound("selectx.wav");
                window.AskToReplace(host, machine);
                break;
            case "close":
                if (!Close.Contains(local)) break;
                host.PlaySound("no4.wav");
                host.Close(window);
                break;
        }
    }

    /// <summary>
    /// Maps a window-local point to an original tooltip by index with an English fallback; the
    /// usage counter and wear areas get tips too, and any other point gets null.
    /// </summary>
    public static string? Tooltip(IWindowHost host, Point local)
    {
        static string Tip(IWindowHost host, int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        if (Repair.Contains(local)) return Tip(host, 117, "Call a handyman to repair the machine");
        if (Replace.Contains(local)) return Tip(host, 118, "Replace the machine");
        if (Close.Contains(local)) return Tip(host, 114, "Close this window");
        if (NameBox.Contains(local)) return Tip(host, 113, "The machine's name; right click for the next machine");
        if (new Rectangle(18, 49, 121, 28).Contains(local)) return Tip(host, 115, "How many times the machine has been used");
        if (new Rectangle(24, 88, 104, 27).Contains(local)) return Tip(host, 116, "How worn the machine is");
        return null;
    }
}

/// <summary>Clicking a machine opens its window, not a menu with one entry. The window has two faces: the
/// original machine window when its art is decoded, and the text-only window of MachineWindow.Rows when it
/// is not.</summary>
internal sealed class MachineWindow : UiWindow
{
    private const int BarLength = 10;
    private readonly MachineScreen _screen = new();

    public MachineWindow(int machineId)
    {
        MachineId = machineId;
    }

    public int MachineId { get; }

    public override string Title => UiText.Get("machine_menu.machine", "Machine");

    /// <summary>
    /// The original machine window when the art for it is decoded. It shows how worn the machine is and its
    /// status bar, and offers Call handyman and Replace.
    /// </summary>
    public override bool IsFullscreen(IWindowHost host) => Machine(host) is not null && MachineScreen.IsAvailable(host);

    public override Point FullscreenSize => MachineScreen.Size;

    public override Vector2? FullscreenPosition => new(-20, 30);

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        if (Machine(host) is { } machine)
        {
            _screen.Draw(batch, host, origin, mouse, machine);
        }
    }

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        if (Machine(host) is { } machine)
        {
            _screen.Mouse(host, this, local, mouse, previous, machine);
        }
    }

    public override string? FullscreenTooltip(IWindowHost host, Point local) => MachineScreen.Tooltip(host, local);

    /// <summary>
    /// Cost is the object cost from the player's hospital research, or 0 when host.Player is not a
    /// valid hospital index; Replace then checks the balance.
    /// </summary>
    internal void AskToReplace(IWindowHost host, RoomObject machine)
    {
        var simulation = host.Simulation;
        var name = UiText.ObjectName(simulation.Content, machine.ObjectType);
        var cost = host.Player >= 0 && host.Player < simulation.Hospitals.Count
            ? simulation.Hospitals[host.Player].Research.ObjectCost(simulation.Rules, machine.ObjectType) : 0;
        Replace(host, name, cost);
    }

    /// <summary>
    /// Any other machine window counts as the same window, whichever machine it shows.
    /// </summary>
    public override bool IsSameAs(UiWindow other) => other is MachineWindow;

    /// <summary>Done as soon as the machine is gone or its room has crashed.</summary>
    public override bool IsDone(IWindowHost host) => Machine(host) is null;

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        if (Machine(host) is not { } machine || machine.Machine is not { } state)
        {
            yield break;
        }

        var simulation = host.Simulation;
        var name = UiText.ObjectName(simulation.Content, machine.ObjectType);
        yield return WindowCell.Line(state.IsRepairCalled ? "(" + name + ")" : name, false, true);

        // How often the machine has been used, and how worn it is as a text bar.
        yield return WindowRow.Of(host.Texts?.String(32, 115) ?? "Times used", WindowCell.Number(state.TotalUsage.ToString(CultureInfo.InvariantCulture)));
        // Same wear as StatusWidth but over 10 characters, halves rounded away from zero: 1 use of
        // strength 4 gives 0.75 × 10 = 7.5, so eight 'I' marks and two dots.
        var filled = state.Strength <= 0 ? 0
            : (int)Math.Round(Math.Clamp(1.0 - (double)state.TimesUsed / state.Strength, 0.0, 1.0) * BarLength, MidpointRounding.AwayFromZero);
        // TotalUsage fills the count row above, while TimesUsed against Strength drives this bar;
        // remaining uses are shown no lower than 0.
        yield return WindowRow.Of(
            host.Texts?.String(32, 116) ?? "Status",
            WindowCell.Number(new string('I', filled) + new string('.', BarLength - filled)),
            WindowCell.Number(UiText.Format("brilerel.machines.uses_of", "%1% of %2%", Math.Max(0, state.RemainingUses), state.Strength), true));
        if (state.IsBreaking)
        {
            yield return WindowCell.Line(UiText.Get("brilerel.machines.smoking", "Smoking: it needs a handyman soon."), highlight: true);
        }

        yield return WindowRow.Gap;
        var cost = host.Player >= 0 && host.Player < simulation.Hospitals.Count
            ? simulation.Hospitals[host.Player].Research.ObjectCost(simulation.Rules, machine.ObjectType) : 0;
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("brilerel.machines.call_handyman", "Call handyman"),
                () => host.Submit(new CallHandymanCommand(MachineId)), enabled: state.TimesUsed != 0 && !state.IsRepairCalled)
                .WithTooltip(OriginalTooltips.Get(host, 117, "Call a handyman to repair the machine")),
            WindowCell.Button(UiText.Format("brilerel.machines.replace", "Replace (%1%)", MoneyText.Format(cost)), () => Replace(host, name, cost))
                .WithTooltip(OriginalTooltips.Get(host, 118, "Replace the machine")));
    }

    /// <summary>
    /// Refuses with a sound and a notice when the player index is invalid or the balance is below
    /// cost. Otherwise it opens a confirmation, and ReplaceMachineCommand is submitted only from
    /// its confirm action. The question is text 35,3 with %s set to the name and %d to the plain
    /// cost, or an English line when no text comes back.
    /// </summary>
    private void Replace(IWindowHost host, string name, int cost)
    {
        var simulation = host.Simulation;
        if (host.Player < 0 || host.Player >= simulation.Hospitals.Count || simulation.Hospitals[host.Player].Balance < cost)
        {
            host.PlaySound("wrong2.wav");
            host.Notice(UiText.Format("adviser.warnings.cannot_afford_machine", "You need at least $%1% in the bank to afford a new %2%!", cost, name));
            return;
        }

        // Ask before replacing.
        var question = host.Texts?.String(35, 3)?.Replace("%s", name, StringComparison.Ordinal)
            .Replace("%d", cost.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            ?? $"Replace the {name} for {MoneyText.Format(cost)}?";
        var id = MachineId;
        host.Open(new ConfirmWindow(question, () => host.Submit(new ReplaceMachineCommand(id))));
    }

    /// <summary>
    /// Returns null unless the id finds a RoomObject with a machine that is not destroyed and its
    /// RoomId finds a Room that has not crashed; a missing room also gives null.
    /// </summary>
    private RoomObject? Machine(IWindowHost host)
    {
        return host.Simulation.FindEntity(MachineId) is RoomObject { Machine: not null, IsDestroyed: false } machine
            && host.Simulation.FindEntity(machine.RoomId) is Room { IsCrashed: false }
            ? machine : null;
    }

    /// <summary>The machine standing on a tile, if any.</summary>
    public static RoomObject? At(Simulation simulation, TilePosition tile)
    {
        // Returns the first machine in entity order whose non-side footprint covers the tile.
        // Parts are offsets from placed.Tile, so a machine at (10, 5) with a part at (1, 0) covers
        // (11, 5); objects lacking a definition or that orientation are skipped.
        foreach (var placed in simulation.Entities.OfType<RoomObject>())
        {
            if (placed.Machine is null || placed.IsDestroyed) continue;
            var definition = simulation.Content.FindObject(placed.ObjectType);
            if (definition is not null && definition.Orientations.TryGetValue(placed.Orientation, out var orientation)
                && orientation.Footprint.Any(part => !part.IsSide && placed.Tile.X + part.X == tile.X && placed.Tile.Y + part.Y == tile.Y))
            {
                return placed;
            }
        }

        return null;
    }
}
