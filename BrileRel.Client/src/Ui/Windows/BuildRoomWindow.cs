/*
 * Draws a fullscreen dialog from a sprite sheet and two fonts. The player picks one of four
 * departments, then one of up to ten rooms in it that the rules allow and the player can build.
 * Drawing and mouse handling each rebuild the room list through `Rooms` and share three fields:
 * the chosen category, the hovered row and a pressed tag. The tag is set on mouse-down and checked
 * on release, so a click counts only if released over the control it began on. An affordable room
 * closes the window and goes to the build callback; otherwise the adviser speaks.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;
using BrileRel.Sim;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Economy;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileRel.Client.Ui.Windows;

/// <summary><c>DEPTL</c>: choose a department, then the room to build.</summary>
internal sealed class BuildRoomWindow : UiWindow
{
    /// <summary>
    /// Pixel size reported through `FullscreenSize`.
    /// </summary>
    public static readonly Point Size = new(297, 294);
    /// <summary>
    /// Room ids for each department, in the same order as the category buttons. Psych and ward
    /// appear under two departments.
    /// </summary>
    public static readonly string[][] Categories =
    {
        ["gp", "general_diag", "cardiogram", "scanner", "ultrascan", "blood_machine", "x_ray", "psych", "ward"],
        ["psych", "ward", "operating_theatre", "pharmacy"],
        ["inflation", "slack_tongue", "fracture_clinic", "hair_restoration", "electrolysis",
         "dna_fixer", "jelly_vat", "decontamination"],
        ["staff_room", "research", "toilets", "training"]
    };
    /// <summary>
    /// Maps a room id to the animation drawn for the hovered room; ids not listed draw no preview.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> Previews = new Dictionary<string, int>
    {
        ["gp"] = 900, ["general_diag"] = 916, ["cardiogram"] = 918,
        ["scanner"] = 920, ["ultrascan"] = 5068, ["blood_machine"] = 5094,
        ["x_ray"] = 5076, ["psych"] = 924, ["ward"] = 910,
        ["operating_theatre"] = 5080, ["pharmacy"] = 5088, ["inflation"] = 908,
        ["slack_tongue"] = 932, ["fracture_clinic"] = 5072,
        ["hair_restoration"] = 5074, ["electrolysis"] = 930, ["dna_fixer"] = 5070,
        ["jelly_vat"] = 928, ["decontamination"] = 5100, ["staff_room"] = 5066,
        ["research"] = 5102, ["toilets"] = 5098, ["training"] = 5086
    };
    /// <summary>
    /// Y position of each department label, indexed like `CategoryButtons`.
    /// </summary>
    private static readonly int[] CategoryY = { 21, 53, 84, 116 };
    private static readonly Rectangle[] CategoryButtons =
    {
        new(9, 9, 129, 32), new(9, 41, 129, 31),
        new(9, 72, 129, 32), new(9, 104, 129, 32)
    };
    private static readonly Rectangle Close = new(154, 258, 134, 27);
    private readonly Action<RoomDefinition> _build;
    /// <summary>
    /// Null until a department is picked; while null, the room list is empty, so no row can be
    /// hovered or pressed.
    /// </summary>
    private int? _category;
    /// <summary>
    /// -1 when no room row is under the pointer; otherwise an index into the room list of the
    /// current category.
    /// </summary>
    private int _hovered = -1;
    /// <summary>
    /// Holds "close", "categoryN" or "roomN" from the last mouse-down, and is cleared on release.
    /// </summary>
    private string? _pressed;
    public BuildRoomWindow(Action<RoomDefinition> build) => _build = build;
    public override string Title => UiText.Get("brilerel.build.build_room", "Build a room");

    /// <summary>
    /// The draw code applies ! to these same lookups, relying on this check that the sheet and both
    /// fonts loaded.
    /// </summary>
    public override bool IsFullscreen(IWindowHost host)
        => host.Graphics is { } graphics
            && graphics.Sheet("REQ09V", "MPALETTE", "QDATA") is not null
            && graphics.Font("FONT01V", "MPALETTE") is not null
            && graphics.Font("FONT02V", "MPALETTE") is not null;
    public override Point FullscreenSize => Size;
    public override IEnumerable<WindowRow> Rows(IWindowHost host) => Array.Empty<WindowRow>();
    /// <summary>
    /// Ids are resolved through the content, and any that give no definition are dropped by
    /// `OfType`. The order of `Categories` is kept, then rooms are filtered to those the rules
    /// allow and the player can build.
    /// </summary>
    public static List<RoomDefinition> Rooms(Simulation simulation, int player, int category) => Categories[category]
        .Select(simulation.Content.FindRoom).OfType<RoomDefinition>()
        .Where(room => simulation.Rules.IsRoomAvailable(room) && RoomPurchases.CanBuild(simulation, room, player))
        .ToList();
    public override GameCursor? FullscreenCursor(IWindowHost host, Point local) => GameCursor.Default;
    public override void DrawFullscreen(
        SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        OriginalGraphics graphics = host.Graphics!;
        SpriteAtlas sheet = graphics.Sheet("REQ09V", "MPALETTE", "QDATA")!;
        void Panel(int sprite, int x, int y) =>
            sheet.Draw(batch, sprite, origin.X + x, origin.Y + y, Color.White);
        void Text(TextRenderer font, string text, int x, int y) =>
            font.Draw(batch, text, new Vector2(origin.X + x, origin.Y + y));
        TextRenderer label = graphics.Font("FONT01V", "MPALETTE")!;
        TextRenderer green = graphics.Font("FONT02V", "MPALETTE")!;
        Simulation simulation = host.Simulation;
        Point pointer = new Point(mouse.X, mouse.Y) - origin;
        bool down = mouse.LeftButton == ButtonState.Pressed;
        int[] buttonSprites = { 210, 212, 214, 216 }; int[] buttonY = { 0, 41, 72, 104 };
        // A button shows its pressed sprite (base + 1) only while the button is held, its tag
        // matches and the pointer is still inside it.
        for (int index = 0; index < 4; index++) Panel(
            down && _pressed == "category" + index && CategoryButtons[index].Contains(pointer)
                ? buttonSprites[index] + 1 : buttonSprites[index], 0, buttonY[index]);
        Panel(218, 0, 146);
        // Tiles the middle of the left panel eight times, at y 179 to 249.
        for (int y = 179; y <= 249; y += 10) Panel(219, 0, y);
        Panel(220, 0, 259);
        Panel(221, 146, 0);
        List<RoomDefinition> rooms = _category is { } c ? Rooms(simulation, host.Player, c) : new List<RoomDefinition>();
        // Ten row backgrounds are always drawn, but only rows holding a room can show the pressed
        // sprite.
        for (int index = 0; index < 10; index++) Panel(
            down && index < rooms.Count && _pressed == "room" + index
            && new Rectangle(158, 34 + index * 19, 126, 19).Contains(pointer) ? 223 : 222,
            146, 34 + index * 19);
        Panel(224, 146, 224);
        // Falls back to the English text when the texts or the entry are missing.
        Text(label, host.Texts?.String(16, _category is null ? 2 : 3)
            ?? (_category is null ? "Pick department" : "Pick room type"), 163, 18);
        for (int index = 0; index < 4; index++) Text(
            index == _category ? green : label,
            host.Texts?.String(19, 4 + index) ?? new[] { "Diagnosis", "Treatment", "Clinics", "Facilities" }[index],
            19, CategoryY[index]);
        for (int index = 0; index < Math.Min(10, rooms.Count); index++)
        {
            // The GP room is shown green while the tutorial lights it, even if not hovered.
            var tutorialTarget = rooms[index].Id == "gp" && Tutorial.Lit("room:gp");
            Text(index == _hovered || tutorialTarget ? green : label,
                UiText.Room(rooms[index]), 163, 21 + (index + 1) * 19);
        }
        // Cost is 0 when no room is hovered, so the line then reads the cost prefix followed by 0.
        int cost = _hovered >= 0 && _hovered < rooms.Count
            ? RoomPurchases.BuildCost(simulation, simulation.Hospitals[host.Player], rooms[_hovered]) : 0;
        Text(label, string.Concat(host.Texts?.String(16, 5) ?? "Cost: ",
            cost.ToString(System.Globalization.CultureInfo.InvariantCulture)), 163, 232);
        if (_hovered >= 0 && _hovered < rooms.Count
            && Previews.TryGetValue(rooms[_hovered].Id, out int preview))
        {
            host.DrawAnimation(batch, preview, origin + new Point(70, 200));
        }
    }

    public override void FullscreenMouse(
        IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        Simulation simulation = host.Simulation;
        List<RoomDefinition> rooms = _category is { } c ? Rooms(simulation, host.Player, c) : new List<RoomDefinition>();
        // The hover sound plays on any change of row, including moving off all rows (-1).
        int hovered = RoomAt(local, rooms.Count);
        if (hovered != _hovered)
        {
            host.PlaySound("HLight5.wav"); // button onmouseover
            _hovered = hovered;
        }
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            // On mouse-down, close wins over a room row, and a room row wins over a category.
            _pressed = Close.Contains(local) ? "close"
                : hovered >= 0 ? "room" + hovered : CategoryAt(local) is { } press ? "category" + press : null;
        }
        else if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
        {
            string? pressed = _pressed;
            _pressed = null;
            // A release away from the pressed control clears the tag without acting, so dragging
            // off a control cancels the click.
            if (pressed == "close" && Close.Contains(local))
            {
                host.PlaySound("no4.wav"); // button offclick
                host.Close(this);
            }
            else if (pressed?.StartsWith("category", StringComparison.Ordinal) == true
                     && CategoryAt(local) is { } category && pressed == "category" + category)
            {
                host.PlaySound("selectx.wav");
                _category = category;
                // The room list changes with the category, so the old hover index is dropped.
                _hovered = -1;
            }
            else if (pressed?.StartsWith("room", StringComparison.Ordinal) == true
                     && hovered >= 0 && pressed == "room" + hovered)
            {
                // `hovered` comes from `RoomAt` against this same freshly built list, so it is in
                // range.
                RoomDefinition room = rooms[hovered];
                if (RoomPurchases.CanAfford(simulation, room, host.Player))
                {
                    host.PlaySound("selectx.wav");
                    // The window closes before the callback runs.
                    host.Close(this);
                    _build(room);
                }
                else
                {
                    host.Adviser.Say(host.Texts?.String(11, 73)
                        ?? "You need more money: take a loan from the bank.", Environment.TickCount64);
                    host.PlaySound("wrong2.wav");
                }
            }
        }
    }

    public override string? FullscreenTooltip(IWindowHost host, Point local)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        // Categories 0 to 3 map to tooltips 2 to 5.
        if (CategoryAt(local) is { } category) return Tip(2 + category, "Rooms of this kind");
        if (Close.Contains(local)) return Tip(7, "Close this window");
        return new Rectangle(160, 228, 122, 14).Contains(local) ? Tip(6, "The room's cost") : null;
    }
    private static int? CategoryAt(Point local)
    {
        for (int index = 0; index < CategoryButtons.Length; index++)
            if (CategoryButtons[index].Contains(local)) return index;
        return null;
    }
    private static int RoomAt(Point local, int count)
    {
        // Only the first ten rooms can be hit, matching the ten drawn rows; any further rooms
        // cannot be picked.
        for (int index = 0; index < Math.Min(10, count); index++)
            if (new Rectangle(158, 34 + index * 19, 126, 19).Contains(local)) return index;
        return -1;
    }
}
