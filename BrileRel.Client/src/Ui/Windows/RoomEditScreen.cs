/*
 * Draws and drives the room-editing panel and its buy window. RoomEditScreen builds its object
 * list from the BuildRoomTool's missing and extra counts, draws sprites, step text and that list,
 * and turns mouse clicks into BuildButton callbacks, tool choices or a new RoomBuyWindow. A click
 * is recorded in _pressed on mouse-down and acted on only at mouse-up over the same control, and
 * Draw reads the same field to show that control held down. RoomBuyWindow hosts a
 * FurnishCorridorScreen filled with research-allowed extras, hands bought objects back to the tool
 * and reports done once the tool stops furnishing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Definitions;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The room-edit panel, drawn inside the windows view: the wall/door/
/// window steps and the furnishing step; the cancel/buy/pick-up/confirm
/// keys, and the objects still to place beside their counts.
/// </summary>
internal sealed class RoomEditScreen
{
    /// <summary>The panel's width.</summary>
    public const int Width = 186;

    /// <summary>
    /// Hit boxes in panel-local pixels for the four keys drawn along y=100. Mouse, Draw and Tooltip
    /// all test against these, so they must match the key sprites.
    /// </summary>
    private static readonly Rectangle Cancel = new(9, 108, 41, 42);
    private static readonly Rectangle Buy = new(51, 108, 41, 42);
    private static readonly Rectangle PickUp = new(93, 108, 41, 42);
    private static readonly Rectangle Confirm = new(135, 108, 43, 42);

    private readonly BuildRoomTool _tool;
    private readonly Action<BuildButton> _press;
    /// <summary>
    /// Which control took the last mouse-down: "cancel", "buy", "pickup", "confirm", "line" plus a
    /// zero-based index, or null.
    /// </summary>
    private string? _pressed;
    /// <summary>
    /// Zero-based index of the object line under the pointer, or -1 when none; Draw shows that line
    /// in the black font.
    /// </summary>
    private int _hovered;

    public RoomEditScreen(BuildRoomTool tool, Action<BuildButton> press)
    {
        _tool = tool;
        _press = press;
        _hovered = -1;
    }

    /// <summary>
    /// Checks every sheet and font that Draw fetches with the null-forgiving operator, so Draw
    /// should only run when this returns true.
    /// </summary>
    public static bool IsAvailable(IWindowHost host)
    {
        var graphics = host.Graphics;

        return graphics is not null
            && graphics.Sheet("REQ05V", "MPALETTE", "QDATA") is not null
            && graphics.Font("FONT01V", "MPALETTE") is not null
            && graphics.Font("FONT02V", "MPALETTE") is not null;
    }

    /// <summary>The panel's height for the given number of object lines.</summary>
    public static int Height(int lines) => 167 + (lines * 29);

    /// <summary>
    /// The objects beside their counts: the missing building
    /// objects, then the room type's additional ones with what is
    /// still wanted for each.
    /// </summary>
    public List<(ObjectDefinition Object, int Count)> Lines(IWindowHost host)
    {
        var simulation = host.Simulation;
        // Missing building objects come first; entries whose type isn't found in the content are
        // dropped.
        var lines = _tool.Missing(simulation)
            .Select(missing => (definition: simulation.Content.FindObject(missing.ObjectType), Count: missing.Missing))
            .Where(line => line.definition is not null)
            .Select(line => (line.definition!, line.Count))
            .ToList();

        foreach (var additional in _tool.RoomType?.AdditionalObjects ?? [])
        {
            var count = _tool.ExtrasToPlace(additional);
            // Skips an extra with a count of zero or less, or one whose type is already listed
            // among the missing objects, so a type appears at most once; if a type is missing 1
            // and also has 2 extras to place, only the missing line with 1 shows.
            if (count <= 0 || !lines.All(line => line.Item1.Id != additional))
            {
                continue;
            }

            var definition = simulation.Content.FindObject(additional);
            if (definition is not null)
            {
                lines.Add((definition, count));
            }
        }

        return lines;
    }

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        var sheet = host.Graphics!.Sheet("REQ05V", "MPALETTE", "QDATA")!;
        var white = host.Graphics!.Font("FONT01V", "MPALETTE")!;
        var black = host.Graphics!.Font("FONT02V", "MPALETTE")!;
        var simulation = host.Simulation!;
        // Pointer position relative to the panel's top-left, the same space as the key rectangles.
        var local = new Point(mouse.X, mouse.Y) - origin;
        var held = mouse.LeftButton == ButtonState.Pressed;

        void Sprite(int sprite, int x, int y) => sheet.Draw(batch, sprite, origin.X + x, origin.Y + y);
        // Centres text in a box of the given width; the integer division rounds odd slack down, so
        // text 100 wide in a 153 box starts 26 pixels in.
        void Text(TextRenderer font, string text, int x, int y, int width) => font.Draw(batch, text, new Vector2(origin.X + x + ((width - font.Measure(text).Width) / 2), origin.Y + y));

        Sprite(112, 0, 0);
        // Repeats the 7-pixel filler strip at 48, 55, ... 83 to join the top sprite to the one at
        // y=90.
        for (var top = 48; top <= 83; top += 7)
        {
            Sprite(113, 0, top);
        }

        Sprite(114, 0, 90);

        var lines = Lines(host);
        var confirmation = _tool.CanPressConfirm(simulation);

        // A key shows its pressed sprite only while the button is held, the press began on that
        // key and the pointer is still inside it. Buy, pick-up and confirm switch to greyed
        // sprites 127, 128 and 129 when unavailable.
        Sprite(held && _pressed == "cancel" && Cancel.Contains(local) ? 116 : 115, 0, 100);
        Sprite(CanBuy(_tool) ? held && _pressed == "buy" && Buy.Contains(local) ? 118 : 117 : 127, 50, 100);
        // Pick-up is also drawn pressed for as long as pick-up mode is on.
        Sprite(_tool.IsFurnishing
            ? _tool.IsPickingUp || held && _pressed == "pickup" && PickUp.Contains(local) ? 120 : 119
            : 128, 92, 100);
        // Confirm is also drawn lit while the tutorial highlights it.
        Sprite(confirmation
            ? held && _pressed == "confirm" && Confirm.Contains(local) || Tutorial.Lit("confirm") ? 122 : 121
            : 129, 134, 100);

        if (lines.Count > 0)
        {
            Sprite(123, 0, 146);

            // A line shows pressed only while the button is held over it and the press started on
            // that same line.
            var pressed = held ? LineAt(local, lines.Count) : -1;

            foreach (var (sprite, position) in LineSprites(lines.Count, pressed >= 0 && _pressed == "line" + pressed ? pressed : -1))
            {
                Sprite(sprite, position.X, position.Y);
            }
        }

        Text(white, _tool.RoomType is null ? string.Empty : UiText.Room(_tool.RoomType), 17, 21, 153);

        var progress = StepText(host, _tool, lines.Count);
        var lineNumber = 0;
        // Step text wraps at 147 pixels, each wrapped line one font line height below the last,
        // starting at y=46.
        foreach (var text in MapViewScreen.WrapToWidth(progress, 147, text => white.Measure(text).Width))
        {
            white.Draw(batch, text, new Vector2(origin.X + 20, origin.Y + 46 + (lineNumber++ * white.LineHeight)));
        }

        for (var line = 1; line <= lines.Count; line++)
        {
            var (definition, count) = lines[line - 1];

            if (definition.Id == _tool.PlacingId)
            {
                var area = new Rectangle(origin.X + 20, origin.Y + 134 + (line * 29), 119, 12);
                var colour = new Color(0xDD, 0x53, 0x00);

                batch.Draw(host.Graphics!.Pixel, new Rectangle(area.X, area.Y, area.Width, 1), colour);
                batch.Draw(host.Graphics!.Pixel, new Rectangle(area.X, area.Bottom, area.Width + 1, 1), colour);
                batch.Draw(host.Graphics!.Pixel, new Rectangle(area.X, area.Y, 1, area.Height), colour);
                batch.Draw(host.Graphics!.Pixel, new Rectangle(area.Right, area.Y, 1, area.Height), colour);
            }

            var font = line - 1 == _hovered ? black : white;
            Text(font, UiText.Object(definition), 15, 136 + (line * 29), 130);
            Text(font, count.ToString(System.Globalization.CultureInfo.InvariantCulture), 151, 136 + (line * 29), 19);
        }
    }

    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous)
    {
        var lines = Lines(host);
        var hovered = LineAt(local, lines.Count);
        // The highlight sound plays when the pointer moves onto a different line, not when it
        // leaves all lines.
        if (hovered != _hovered && hovered >= 0)
        {
            host.PlaySound("Hlight5.wav");
        }

        _hovered = hovered;

        // On the mouse-down edge only the hit control is remembered, keys before lines; nothing
        // acts until release.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            _pressed = Cancel.Contains(local) ? "cancel"
                : Buy.Contains(local) ? "buy"
                : PickUp.Contains(local) ? "pickup"
                : Confirm.Contains(local) ? "confirm"
                : hovered >= 0 ? "line" + hovered
                : null;

            return;
        }

        // Past this point only the release edge is handled.
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed)
        {
            return;
        }

        var pressed = _pressed;
        // Cleared before acting, so any release ends the press, even one outside the control.
        _pressed = null;

        switch (pressed)
        {
            case "cancel" when Cancel.Contains(local):
                host.PlaySound("no4.wav");
                _press(BuildButton.Back);
                break;

            case "buy" when Buy.Contains(local) && CanBuy(_tool):
                host.PlaySound("selectx.wav");
                host.Open(new RoomBuyWindow(_tool));
                break;

            case "pickup" when PickUp.Contains(local) && _tool.IsFurnishing:
                host.PlaySound("selectx.wav");
                _press(BuildButton.PickUp);
                break;

            case "confirm" when Confirm.Contains(local):
                // Confirm is checked again at release; if it can't be pressed, nothing happens and
                // no sound plays.
                if (_tool.CanPressConfirm(host.Simulation!))
                {
                    host.PlaySound("YesX.wav");
                    _press(BuildButton.Confirm);
                }

                break;

            default:
                // A line is chosen only when released over the same index it was pressed on; lines
                // was rebuilt at the top of this call, so hovered indexes the current list.
                if (pressed?.StartsWith("line", StringComparison.Ordinal) == true
                    && hovered >= 0 && pressed == "line" + hovered)
                {
                    host.PlaySound("selectx.wav");
                    _tool.Choose(lines[hovered].Object);
                }

                break;
        }
    }

    public static string StepText(IWindowHost host, BuildRoomTool tool, int lines)
    {
        const int Section = 3;

        // Texts come from section 3 of the host's string table when loaded, otherwise from the
        // English fallback. After the three build steps, pick-up mode is tested before the object
        // count, so it wins even with objects still to place.
        return tool.PanelStep switch
        {
            EditPanelStep.Walls => host.Texts?.String(Section, 11) ?? "Drag out the blueprint, then confirm",
            EditPanelStep.Door => host.Texts?.String(Section, 12) ?? "Place the door",
            EditPanelStep.Windows => host.Texts?.String(Section, 13) ?? "Place windows if you like, then confirm",
            _ when tool.IsPickingUp => host.Texts?.String(Section, 16) ?? "Pick up an object to move it",
            _ when lines > 0 => host.Texts?.String(Section, 14) ?? "Place the objects",
            _ => host.Texts?.String(Section, 15) ?? "Confirm, or buy more objects",
        };
    }

    /// <summary>"Buy" is only wanted with the objects step showing and
    /// the room type having additional objects.</summary>
    private static bool CanBuy(BuildRoomTool tool) => tool.IsFurnishing && (tool.RoomType?.AdditionalObjects.Count ?? 0) > 0;

    /// <remarks>The panel's tooltips, #132-#135.</remarks>
    public static string? Tooltip(IWindowHost host, Point local)
    {
        // Tooltips are looked up by index with the English text as fallback; points outside the
        // four keys give null.
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);

        return Cancel.Contains(local) ? Tip(132, "Take the room down")
            : Buy.Contains(local) ? Tip(133, "Buy more objects for the room")
            : PickUp.Contains(local) ? Tip(134, "Pick up an object to move it")
            : Confirm.Contains(local) ? Tip(135, "Confirm the room")
            : null;
    }

    /// <summary>The 29-pixel lines, each but the last drawn with sprite
    /// 124 and the last one with its own end.</summary>
    internal static IEnumerable<(int Sprite, Point Position)> LineSprites(int lines, int pressed)
    {
        for (var number = 1; number <= lines; number++)
        {
            // Every line but the last uses the 29-pixel strip 124; the last uses end piece 156,
            // drawn 4 pixels higher. With 2 lines the strip is at y=150 and the end at y=175.
            yield return number < lines
                ? (124, new Point(0, 121 + (number * 29)))
                : (156, new Point(0, 117 + (number * 29)));

            // The pressed overlay 125 comes right after its line so it lies on top, placed at that
            // line's touch area.
            if (number - 1 == pressed)
            {
                yield return (125, LineArea(number, lines).Location);
            }
        }
    }

    /// <summary>The touchable areas of the 29-pixel lines, the last one
    /// placed on its own end.</summary>
    private static Rectangle LineArea(int line, int lines) => line < lines
        ? new Rectangle(15, 121 + (line * 29) + 8, 130, 23)
        : new Rectangle(15, 117 + (line * 29) + 12, 130, 23);

    private static int LineAt(Point local, int lines)
    {
        for (var line = 1; line <= lines; line++)
        {
            if (LineArea(line, lines).Contains(local))
            {
                return line - 1;
            }
        }

        return -1;
    }
}

/// <summary>
/// The buy-objects window used while a room is furnished: the bought
/// objects are handed to the room as extras.
/// </summary>
internal sealed class RoomBuyWindow : UiWindow
{
    private readonly BuildRoomTool _tool;
    private readonly FurnishCorridorScreen _screen;

    public RoomBuyWindow(BuildRoomTool tool)
    {
        _tool = tool;
        // The corridor screen takes Buyable as its source of objects.
        _screen = new FurnishCorridorScreen(Buyable);
    }

    public override string Title => UiText.Get("brilerel.buy_objects.caption", "Buy objects");

    /// <summary>
    /// The window reports done as soon as the tool leaves the furnishing step.
    /// </summary>
    public override bool IsDone(IWindowHost host) => !_tool.IsFurnishing;

    public override bool IsFullscreen(IWindowHost host) => FurnishCorridorScreen.IsAvailable(host);

    public override Point FullscreenSize => FurnishCorridorScreen.Size;

    /// <summary>
    /// No ordinary rows, because all content is drawn by the fullscreen screen.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host) => [];

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
        => _screen.Draw(batch, host, origin, mouse);

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
        => _screen.Mouse(host, this, local, mouse, previous, PlaceAll);

    public override string? FullscreenTooltip(IWindowHost host, Point local) => _screen.Tooltip(host, local);

    /// <summary>
    /// Only "global_confirm" is taken, and FullscreenKey treats a key as a press of buy.
    /// </summary>
    public override bool TakesKey(string action) => action == "global_confirm";

    public override void FullscreenKey(IWindowHost host, string action)
        => _screen.Buy(host, this, PlaceAll);

    /// <summary>
    /// Each bought definition is handed to the tool as one extra, so a definition listed twice is
    /// placed twice.
    /// </summary>
    private void PlaceAll(IReadOnlyList<ObjectDefinition> list)
    {
        foreach (var definition in list)
        {
            _tool.PlaceExtra(definition);
        }
    }

    /// <summary>
    /// The additional objects of the room type that can be bought —
    /// not research-locked.
    /// </summary>
    private List<ObjectDefinition> Buyable(IWindowHost host)
    {
        var simulation = host.Simulation!;
        var research = simulation.Hospitals[host.Player].Research;

        // Types not found in the content are dropped by OfType, then those the player's hospital
        // research doesn't allow are filtered out.
        return (_tool.RoomType?.AdditionalObjects ?? [])
            .Select(simulation.Content.FindObject)
            .OfType<ObjectDefinition>()
            .Where(o => research.CanBuy(simulation.Rules, o.Id))
            .ToList();
    }
}
