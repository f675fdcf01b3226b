/*
 * Builds the map editor palette as button rows plus a drawn canvas, and sends every choice to the
 * shared MapEditorTool through Choose, so the tool holds the current mode, block and number.
 * Opening a page (_page) shows its block buttons on the canvas; Bounds lays them out for both
 * drawing and hit-testing, so the two always agree. Choosing any text mode closes the page again.
 * A parcel number beyond the fixed buttons is typed through the key-capture interface while
 * _typingParcel is set. Save, load, new map and quit go out as strings to the action callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Content.Settings;
using BrileRel.Sim.Maps;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The map editor's palette: pick the painting mode and — on the sprite pages —
/// the block to paint. Clicking a block selects it and clicking it again deselects it;
/// a left drag on the map paints with it, and a right drag copies an area.</summary>
internal sealed class MapEditorWindow : UiWindow, IKeyCaptureWindow
{
    private static readonly Color ButtonColor = new(55, 55, 80);
    private static readonly Color SelectedColor = new(154, 146, 198);
    private readonly MapEditorTool _tool;
    private readonly SpriteAtlas _blocks;
    private readonly Action<string> _action;
    /// <summary>
    /// Index into MapEditorPages.All, with -1 meaning no page is open and the canvas is empty.
    /// </summary>
    private int _page = -1;
    /// <summary>
    /// Holds at most two digits, so a typed parcel is 0 to 99.
    /// </summary>
    private string _parcelText = "10";
    private bool _typingParcel;

    public MapEditorWindow(MapEditorTool tool, SpriteAtlas blocks, Action<string> action)
    {
        _tool = tool;
        _blocks = blocks;
        _action = action;
    }

    public override bool UsesResizableLook => true;

    public bool IsCapturing => _typingParcel;

    /// <summary>The parcel number: digits while the field is open, Return to take it.</summary>
    public void Capture(Hotkey key)
    {
        switch (key.Key)
        {
            // A digit is appended only while the text is shorter than two characters: after "1"
            // and "2" the text is "12", and a third digit is ignored.
            case { Length: 1 } digit when char.IsAsciiDigit(digit[0]) && _parcelText.Length < 2: _parcelText += digit; break;
            // Deleting from empty text leaves it empty.
            case "delete": _parcelText = _parcelText.Length > 0 ? _parcelText[..^1] : _parcelText; break;
            case "return":
                _typingParcel = false;
                // NumberStyles.None accepts digits only. Empty text fails, so the mode stays
                // unchanged; "07" parses to 7.
                if (int.TryParse(_parcelText, NumberStyles.None, CultureInfo.InvariantCulture, out int parcel))
                    Text(EditorMode.Parcel, parcel);
                break;
            // Escape leaves typing but keeps the text, which the button then shows as the next
            // value.
            case "escape": _typingParcel = false; break;
        }
    }

    public override string Title => UiText.Get("main_menu.map_edit", "Map Editor");
    public override bool IsPinned => false;

    // At the top-left.
    public override Vector2? DefaultPosition => new(0.02f, 0.05f);

    /// <summary>The open palette page, or null for the page list.</summary>
    public EditorPage? Page => _page < 0 ? null : MapEditorPages.All[_page];

    /// <summary>The tallest page, so the working area fits every one.</summary>
    public override Point? CanvasSize => new(350,
        MapEditorPages.All.Max(page => page.Buttons.Count > 0
            ? page.Buttons.Max(button => button.Row + button.Height - 1) : 0) * 36);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        var pages = MapEditorPages.All;
        // Three page buttons per row; i + j is the page's index in All, which PageButton stores in
        // _page.
        for (int i = 0; i < pages.Count; i += 3)
            yield return new WindowRow([.. pages.Skip(i).Take(3).Select((page, j) =>
                PageButton(UiText.Get("map_editor_window.pages." + page.Name.ToLowerInvariant().Replace(" ", "_"), page.Name), i + j))]);
        int players = _tool.Editor.Map.PlayerCount;
        // Buttons for 1 to 4 players; the one matching the map's current count is highlighted.
        yield return new WindowRow([.. Enumerable.Range(1, 4).Select(count => WindowCell.Button(
            count == 1
                ? UiText.Get("brilerel.map_editor.one_player", "1 player")
                : UiText.Format("brilerel.map_editor.players", "%1% players", count),
            () => _tool.Editor.Map.SetPlayerCount(count), highlight: players == count))]);
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("map_editor_window.pages.paste", "Paste"),
                () => Text(EditorMode.Paste), enabled: _tool.Clip is not null,
                highlight: _tool.Mode == EditorMode.Paste),
            WindowCell.Button(UiText.Get("map_editor_window.pages.delete_wall", "Delete wall"),
                () => Text(EditorMode.DeleteWall), highlight: _tool.Mode == EditorMode.DeleteWall));
        // Labels are 1-based but the number passed to the tool is 0-based. Players beyond the
        // map's count are disabled, and the heliport row below follows the same rule.
        yield return new WindowRow([.. Enumerable.Range(0, 4).Select(player => WindowCell.Button(
            UiText.Get("map_editor_window.pages.camera_" + (player + 1), $"Camera {player + 1}"),
            () => Text(EditorMode.Camera, player), enabled: player < players,
            highlight: _tool.Mode == EditorMode.Camera && _tool.Number == player))]);
        yield return new WindowRow([.. Enumerable.Range(0, 4).Select(player => WindowCell.Button(
            UiText.Get("map_editor_window.pages.heliport_" + (player + 1), $"Heliport {player + 1}"),
            () => Text(EditorMode.Heliport, player), enabled: player < players,
            highlight: _tool.Mode == EditorMode.Heliport && _tool.Number == player))]);
        // Two rows of five fixed parcels, 0 to 9; higher numbers come from the typed field.
        for (int first = 0; first < 10; first += 5)
            yield return new WindowRow([.. Enumerable.Range(first, 5).Select(parcel => WindowCell.Button(
                UiText.Format("map_editor_window.pages.parcel", "Parcel %d", parcel),
                () => Text(EditorMode.Parcel, parcel),
                highlight: _tool.Mode == EditorMode.Parcel && _tool.Number == parcel))]);
        yield return WindowRow.Of(WindowCell.Button(
            _typingParcel
                ? UiText.Format("brilerel.map_editor.parcel_typing", "Parcel: %1%_", _parcelText)
                : UiText.Format("brilerel.map_editor.set_parcel", "Set parcel: %1%", _parcelText),
            () => _typingParcel = !_typingParcel,
            highlight: _typingParcel || (_tool.Mode == EditorMode.Parcel
                && _tool.Number >= 10))
            with { Tooltip = UiText.Get("map_editor_window.pages.set_parcel_tooltip", "Type a parcel number and press Return") });
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("brilerel.map_editor.save_map", "Save map"),
                () => _action("save"))
                with { Tooltip = UiText.Get("brilerel.map_editor.save_map_tooltip", "Save the map to the maps folder") },
            WindowCell.Button(UiText.Get("brilerel.map_editor.load_map", "Load map"),
                () => _action("load"))
                with { Tooltip = UiText.Get("brilerel.map_editor.load_map_tooltip", "Load a map from the maps folder") },
            WindowCell.Button(UiText.Get("brilerel.map_editor.new_map", "New map"),
                () => _action("restart"))
                with { Tooltip = UiText.Get("brilerel.map_editor.new_map_tooltip", "Start again from a blank map") },
            WindowCell.Button(UiText.Get("brilerel.menu.quit", "Quit"), () => _action("quit"))
                with { Tooltip = UiText.Get("brilerel.map_editor.quit_tooltip", "Back to the main menu") });
        yield return WindowCell.Line(Status());
    }

    public override void CanvasClicked(IWindowHost host, Point local)
    {
        var page = Page;
        if (page == null)
            return;
        foreach (var button in page.Buttons)
        {
            // Bounds are relative to the canvas, as local is; DrawCanvas adds the area's location
            // only when drawing.
            if (!Bounds(button).Contains(local))
                continue;
            if (_tool.Sprite == button)
                _tool.Choose(EditorMode.None, null, 0); // clicking a selected block deselects it
            else
                _tool.Choose(EditorMode.Sprite, button, 0);
            // Stops at the first hit, so one click chooses at most one block.
            break;
        }
    }

    public override void DrawCanvas(SpriteBatch batch, Rectangle area, Texture2D pixel, TextRenderer? text)
    {
        var page = Page;
        if (page == null)
            return;
        foreach (var button in page.Buttons)
        {
            var cell = Bounds(button);
            cell.Offset(area.Location);
            // The cell background marks the selected block; the block's parts are drawn over it.
            batch.Draw(pixel, cell, _tool.Sprite == button ? SelectedColor : ButtonColor);
            int left = cell.X + 1 + button.OriginX;
            int top = cell.Y + 1;
            foreach (var part in button.Parts)
                _blocks.Draw(batch, part.Sprite,
                    left + (part.X - part.Y) * 32,
                    top + (part.X + part.Y) * 16 - 32, Color.White);
        }
    }

    /// <summary>
    /// Rows and columns are 1-based on a 35 × 36 grid, and each cell is 2 pixels smaller so
    /// neighbours stay apart. Column 2, Row 1, size 1 × 1 gives (35, 0, 33, 34).
    /// </summary>
    private static Rectangle Bounds(EditorButton button)
        => new((button.Column - 1) * 35, (button.Row - 1) * 36, 35 * button.Width - 2, 36 * button.Height - 2);

    private WindowCell PageButton(string name, int index)
        => WindowCell.Button(name, () =>
        {
            _page = index;
            // Switching pages drops any selected block, because that block belongs to the page
            // being left.
            _tool.Choose(EditorMode.None, null, 0);
        }, highlight: _page == index);

    /// <summary>Select a text mode — and close the page list, to see the working area.</summary>
    private void Text(EditorMode mode, int number = 0)
    {
        _page = -1;
        _tool.Choose(mode, null, number);
    }

    /// <summary>A tile as "x, y", formatted the same in every culture.</summary>
    private static string Tile(TilePosition tile)
        => FormattableString.Invariant($"{tile.X}, {tile.Y}");

    private string Status() => _tool.Mode switch
    {
        EditorMode.Sprite => UiText.Get("brilerel.map_editor.status_sprite", "Left drag paints; right press while dragging paints in blocks; right drag copies."),
        EditorMode.DeleteWall => UiText.Get("brilerel.map_editor.status_delete_wall", "Left drag removes walls and entrance doors."),
        EditorMode.Parcel => UiText.Format("brilerel.map_editor.status_parcel", "Left drag puts tiles into parcel %1%.", _tool.Number),
        EditorMode.Camera when _tool.Number < _tool.Editor.Map.PlayerCount
            => UiText.Format("brilerel.map_editor.status_camera", "Click the tile where player %1%'s view starts (%2%).", _tool.Number + 1, Tile(_tool.Editor.Map.GetCameraTile(_tool.Number))),
        EditorMode.Heliport when _tool.Number < _tool.Editor.Map.PlayerCount
            => UiText.Format("brilerel.map_editor.status_heliport", "Click the tile where player %1%'s helicopter lands (%2%).", _tool.Number + 1, Tile(_tool.Editor.Map.GetHeliportTile(_tool.Number))),
        EditorMode.Paste => UiText.Get("brilerel.map_editor.status_paste", "Left click pastes the copied area; a left drag fills an area with it."),
        _ => UiText.Get("brilerel.map_editor.status_default", "Choose a page; a right drag on the map copies an area."),
    };
}
