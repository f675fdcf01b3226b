/*
 * Presents an available update with the current and new version strings, the release notes and two
 * buttons. One button passes DownloadUrl to the open callback and closes the window; the other
 * only closes it. When ResizablePanels is available, the window draws fullscreen at a fixed
 * 320x320 from a panel list that Panels rebuilds on every draw, mouse, tooltip and button lookup,
 * so all four use the same layout. Otherwise Rows gives a plain text version.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The update dialog: the current version against the new one in red and green, the
/// release notes, "Go to download page" and "Skip and go to main menu".</summary>
internal sealed class UpdateWindow : UiWindow
{
    /// <summary>The dialog's fixed size.</summary>
    public static readonly Point Size = new(320, 320);

    private static readonly Color OldVersion = new(0xFF, 0x00, 0x00);
    private static readonly Color NewVersion = new(0x00, 0xFF, 0x00);

    private UpdateInfo _update;
    private Action<string> _open;
    private readonly ResizablePanels _panels;
    public UpdateWindow(UpdateInfo update, Action<string> open)
    {
        _update = update;
        _open = open;
        _panels = new ResizablePanels();
    }

    public UpdateInfo Update => _update;
    public override string Title => UiText.Get("update_window.caption", "Update Available!");

    public override bool UsesResizableLook => true;
    /// <summary>
    /// Any other UpdateWindow counts as the same window, whichever update it carries.
    /// </summary>
    public override bool IsSameAs(UiWindow other) => other is UpdateWindow;
    public override Vector2? DefaultPosition => new(0.5f, 0.25f);
    public override Vector2? FullscreenPosition => new(0.5f, 0.25f);

    public override bool IsFullscreen(IWindowHost host) => ResizablePanels.IsAvailable(host);
    public override Point FullscreenSize => Size;

    /// <summary>
    /// Rebuilt on each call from _update and the current localised text. The space between the
    /// version rows, which end at y 90, and the first button at y 225 is left for the notes drawn
    /// in DrawFullscreen.
    /// </summary>
    private List<DialogPanel> Panels(IWindowHost host) => new()
    {
        DialogPanel.Title(new Rectangle(80, 10, 160, 20), Title),
        DialogPanel.Caption(new Rectangle(20, 50, 140, 20), UiText.Get("update_window.current_version", "Current Version:")),
        DialogPanel.Caption(new Rectangle(20, 70, 140, 20), UiText.Get("update_window.new_version", "New Version:")),
        new DialogPanel(new Rectangle(160, 50, 140, 20), _update.CurrentVersion, ResizableLook.PanelDefault, Lowered: true,
            Highlight: ResizableLook.PanelDefault, Shadow: ResizableLook.PanelDefault, Tint: OldVersion),
        new DialogPanel(new Rectangle(160, 70, 140, 20), _update.NewVersion, ResizableLook.PanelDefault, Lowered: true,
            Highlight: ResizableLook.PanelDefault, Shadow: ResizableLook.PanelDefault, Tint: NewVersion),
        // The release notes are drawn below the panels.
        DialogPanel.Button(new Rectangle(20, 225, 280, 40), UiText.Get("update_window.download", "Go to download page"), _ => Download(host),
            tooltip: UiText.Get("tooltip.update_window.download", "Go to the download page for the very latest version")),
        DialogPanel.Button(new Rectangle(20, 270, 280, 40), UiText.Get("update_window.ignore", "Skip and go to main menu"), _ => host.Close(this),
            tooltip: UiText.Get("tooltip.update_window.ignore", "Ignore this update for now. You will be notified again when you next open the game")),
    };

    /// <summary>
    /// Opens the link through the callback given at construction, then closes the dialog.
    /// </summary>
    private void Download(IWindowHost host)
    {
        _open(_update.DownloadUrl);
        host.Close(this);
    }

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        // Panels are drawn first so the notes text lands on top of the dialog background.
        _panels.Draw(batch, host, origin, Size, Panels(host), mouse);
        // The release notes, wrapped to the dialog's width, from y = 100.
        var font = ResizablePanels.Font(host);
        int y = origin.Y + 100;
        // Carriage returns are removed so CRLF text splits into the same paragraphs as LF text.
        // Each paragraph is then wrapped to 280 pixels (the dialog width less 20 on each side)
        // using the font's measured widths.
        foreach (string line in _update.Description.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n')
            .SelectMany(paragraph => MapViewScreen.WrapToWidth(paragraph, Size.X - 40, text => font.Measure(text).Width)))
        {
            // Drawing stops at the first line that would pass y 220, keeping the notes above the
            // download button at 225. With a line height of 12, lines start at 100, 112 and so on
            // up to 208, so ten lines fit and the rest are dropped.
            if (y + font.LineHeight > origin.Y + 220) break;
            font.Draw(batch, line, new Vector2(origin.X + 20, y));
            y += font.LineHeight;
        }
    }

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
        => _panels.Mouse(host, Panels(host), local, mouse, previous);
    public override string? FullscreenTooltip(IWindowHost host, Point local) => ResizablePanels.Tooltip(Panels(host), local);

    public override Point? FindFullscreenButton(IWindowHost host, string text, int nth)
        => ResizablePanels.FindButton(Panels(host), text, nth);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        yield return WindowRow.Of(UiText.Get("update_window.current_version", "Current Version:"), _update.CurrentVersion);
        yield return WindowRow.Of(UiText.Get("update_window.new_version", "New Version:"), _update.NewVersion);
        // The text fallback does no wrapping and shows at most the first 12 lines of the notes.
        foreach (string line in _update.Description.Replace("\r", string.Empty, StringComparison.Ordinal)
            .Split('\n').Take(12))
            yield return line;
        yield return WindowRow.Gap;
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("update_window.download", "Go to download page"), () => Download(host)),
            WindowCell.Button(UiText.Get("update_window.ignore", "Skip and go to main menu"), () => host.Close(this)));
    }
}
