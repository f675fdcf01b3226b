/*
 * Builds the main menu from the Items table of eight entries, each a text key, an English
 * fallback, the action string handed to the callback and a tooltip. With the resizable art
 * available it draws them as panel buttons plus a right-aligned version line. Without it, Rows
 * yields text buttons with the same labels, actions and tooltips, written out one by one, then a
 * gap and the version. A click only passes the entry's action string to the callback, leaving the
 * caller to act on it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The main menu's buttons window: eight 160x40 buttons stepped every 50 pixels, with the version in its
/// bottom right corner. Without the art for it the window falls back to a text list of the same buttons.
/// </summary>
internal sealed class MainMenuWindow : UiWindow
{
    /// <summary>
    /// Order here is the order on screen, top to bottom; the Action strings are exactly what the
    /// callback receives.
    /// </summary>
    private static readonly (string Key, string Fallback, string Action, string Tooltip)[] Items =
    [
        ("new_game", "Campaign", "newgame", "Start the first level on the campaign"),
        ("custom_campaign", "Custom Campaign", "campaign", "Play a campaign created by the community"),
        ("custom_level", "Single Scenario", "scenario", "Build your hospital in a single scenario"),
        ("continue", "Continue Game", "continue", "Continue your latest saved game"),
        ("load_game", "Load Game", "load", "Load a saved game"),
        ("options", "Settings", "options", "Tweak various settings"),
        ("map_edit", "Map Editor", "mapeditor", "Create a custom map"),
        ("exit", "Exit", "exit", "No, no, please don't leave!"),
    ];

    private Action<string> _action;
    private string _version;
    /// <summary>
    /// With the 50-pixel step in Panels, this height leaves 10 pixels between buttons.
    /// </summary>
    private const int ItemHeight = 40;
    /// <summary>
    /// Kept across frames and given a freshly built panel list on each draw and mouse call.
    /// </summary>
    private readonly ResizablePanels _panels = new();
    /// <summary>
    /// The last button (i = 7) ends at y 410, leaving room for the version line drawn at 435 − 15 =
    /// 420.
    /// </summary>
    public static readonly Point LookSize = new(200, 435);

    public MainMenuWindow(Action<string> action, string version)
    {
        _action = action;
        _version = version;
    }

    public override bool UsesResizableLook => true;

    public override string Title => UiText.Get("brilerel.main_menu.caption", "Main menu");

    /// <summary>Part of the menu rather than a layer over it.</summary>
    public override bool IsPinned => true;

    public override bool IsFullscreen(IWindowHost host) => ResizablePanels.IsAvailable(host);

    public override Point FullscreenSize => LookSize;

    /// <summary>Centred a quarter of the way down.</summary>
    public override Vector2? FullscreenPosition => new(0.5f, 0.25f);

    /// <summary>
    /// Rebuilt on every call, looking the texts up again; button i sits at y 20 + i × 50, so the
    /// first is at 20 and the eighth at 370.
    /// </summary>
    private List<DialogPanel> Panels(IWindowHost host) =>
    [
        ..Items.Select((item, i) => DialogPanel.Button(
            new Rectangle(20, 20 + i * 50, 160, ItemHeight),
            CorsixText.Get(host, "main_menu." + item.Key, item.Fallback),
            _ => _action(item.Action),
            CorsixText.Get(host, "tooltip.main_menu." + item.Key, item.Tooltip),
            false,
            true)),
    ];

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        _panels.Draw(batch, host, origin, LookSize, Panels(host), mouse, null);
        var font = ResizablePanels.Font(host);
        // Right-aligned: its x is 195 minus its measured width, so the text ends 5 pixels inside
        // the 200-pixel width, drawn at alpha 192 of 255.
        var version = CorsixText.Get(host, "main_menu.version", "Version: ") + _version;
        font.Draw(
            batch,
            version,
            new Vector2(origin.X + 5 + 190 - font.Measure(version).Width, origin.Y + LookSize.Y - 15),
            1,
            new Color(255, 255, 255, 192));
    }

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        // Hit testing and pressing go to ResizablePanels with a panel list built the same way as
        // the one drawn.
        _panels.Mouse(host, Panels(host), local, mouse, previous);
    }

    public override string? FullscreenTooltip(IWindowHost host, Point local) =>
        ResizablePanels.Tooltip(Panels(host), local);

    /// <summary>
    /// Looks a button up by its shown text and match index in that same list.
    /// </summary>
    public override Point? FindFullscreenButton(IWindowHost host, string text, int nth) =>
        ResizablePanels.FindButton(Panels(host), text, nth);

    public override Vector2? DefaultPosition => new(0.5f, 0.25f);

    /// <summary>
    /// The text face repeats the eight Items entries in the same order with their labels, action
    /// strings and tooltips, so a change to Items must also be made here to keep both faces alike.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        yield return WindowRow.Of(WindowCell.Button(CorsixText.Get(host, "main_menu.new_game", "Campaign"), () => _action("newgame"))
            with { Tooltip = CorsixText.Get(host, "tooltip.main_menu.new_game", "Start the first level on the campaign") });
        yield return WindowRow.Of(WindowCell.Button(CorsixText.Get(host, "main_menu.custom_campaign", "Custom Campaign"), () => _action("campaign"))
            with { Tooltip = CorsixText.Get(host, "tooltip.main_menu.custom_campaign", "Play a campaign created by the community") });
        yield return WindowRow.Of(WindowCell.Button(CorsixText.Get(host, "main_menu.custom_level", "Single Scenario"), () => _action("scenario"))
            with { Tooltip = CorsixText.Get(host, "tooltip.main_menu.custom_level", "Build your hospital in a single scenario") });
        yield return WindowRow.Of(WindowCell.Button(CorsixText.Get(host, "main_menu.continue", "Continue Game"), () => _action("continue"))
            with { Tooltip = CorsixText.Get(host, "tooltip.main_menu.continue", "Continue your latest saved game") });
        yield return WindowRow.Of(WindowCell.Button(CorsixText.Get(host, "main_menu.load_game", "Load Game"), () => _action("load"))
            with { Tooltip = CorsixText.Get(host, "tooltip.main_menu.load_game", "Load a saved game") });
        yield return WindowRow.Of(WindowCell.Button(CorsixText.Get(host, "main_menu.options", "Settings"), () => _action("options"))
            with { Tooltip = CorsixText.Get(host, "tooltip.main_menu.options", "Tweak various settings") });
        yield return WindowRow.Of(WindowCell.Button(CorsixText.Get(host, "main_menu.map_edit", "Map Editor"), () => _action("mapeditor"))
            with { Tooltip = CorsixText.Get(host, "tooltip.main_menu.map_edit", "Create a custom map") });
        yield return WindowRow.Of(WindowCell.Button(CorsixText.Get(host, "main_menu.exit", "Exit"), () => _action("exit"))
            with { Tooltip = CorsixText.Get(host, "tooltip.main_menu.exit", "No, no, please don't leave!") });

        yield return WindowRow.Gap;
        yield return WindowCell.Line(CorsixText.Get(host, "main_menu.version", "Version: ") + _version, highlight: true);
    }
}
