/*
 * Keeps the open windows in one ordered list whose last entry is the front, and drives them once
 * per frame. Update drops finished windows, rebuilds each window's layout with Lay, then routes
 * the mouse to one of these, in this order: an active drag, a fullscreen window that captures the
 * mouse, or the front window under the pointer. Draw, TooltipAt, CursorAt and FindButton read the
 * layouts stored by the last Update. A window opened since then has no layout and is skipped until
 * the next Update. Fullscreen handling also needs the host that Update records, so nothing
 * fullscreen draws or answers before the first Update.
 */
namespace BrileRel.Client.Ui;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Input;
using BrileRel.Client.Rendering;

/// <summary>
/// Draws every open <see cref="UiWindow"/> as one free-floating panel. Each window has its own width, title, and button grid; a clicked cell's <see cref="WindowCell.OnClick"/> action runs and plays its sound.
/// <list type="bullet">
/// <item><description>Title bars are draggable, and the window you grabbed (or last clicked) is raised above the rest. A fresh open cascades a step down-right, so several never stack exactly on top of one another.</description></item>
/// <item><description>Hovering a cell shows its <see cref="WindowCell.Tooltip"/>.</description></item>
/// <item><description>Esc closes the front window that allows it (<see cref="UiWindow.ClosesWithEsc"/>).</description></item>
/// <item><description>A fullscreen window draws itself and, when it captures the mouse, takes all input.</description></item>
/// </list>
/// </summary>
internal sealed class WindowLayer
{
    /// <summary>
    /// Inner margin around a window's content and the inset of title text; also the default x of
    /// Origin.
    /// </summary>
    private const int Padding = 8;
    private const int ColumnGap = 14;     // between a row's cells
    /// <summary>
    /// Open takes the count of open windows modulo 8, so offsets run from 0 to 168 pixels and the
    /// ninth window starts back at Origin.
    /// </summary>
    private const int CascadeStep = 24;   // each window opens a step down-right of its sibling
    /// <summary>
    /// Width of the draggable band around a bordered fullscreen panel; KeepFramed holds the panel
    /// at least this far inside the screen so the band stays visible.
    /// </summary>
    private const int FullscreenBorder = 9;
    public const int FullscreenWidth = 640;
    public const int FullscreenHeight = 480;
    private static readonly Color PanelColor = new(0, 0, 0, 215);
    private static readonly Color TitleColor = new(0, 48, 144);
    private static readonly Color ButtonColor = new(55, 55, 80);
    private static readonly Color ButtonHover = new(60, 90, 160);
    private static readonly Color DimText = new(140, 140, 140);
    private static readonly Color HighlightText = new(255, 220, 120);
    private static readonly Color TooltipColor = new(40, 40, 24, 235);

    /// <summary>
    /// Z-order: index 0 is drawn first and sits at the back. Hit tests use LastOrDefault or search
    /// from the end, so the front window wins where windows overlap.
    /// </summary>
    private readonly List<OpenWindow> _open = new();
    /// <summary>
    /// Returns the pixel width of a string. Used for column widths, title width and centring text.
    /// </summary>
    private readonly Func<string, int> _measure;
    /// <summary>
    /// Called every time RowHeight is read, so a changed text height takes effect at the next
    /// layout.
    /// </summary>
    private readonly Func<int> _textHeight;
    /// <summary>
    /// Set by a press on a title bar or a fullscreen border, and cleared when the left button is
    /// seen released. While it is set, Update claims all input and no tooltip is drawn.
    /// </summary>
    private OpenWindow? _dragging;
    /// <summary>
    /// One position shared by every bordered fullscreen window, not stored per window. It stays
    /// null until the first border drag, and Lay centres the panel while it is null.
    /// </summary>
    private Point? _fullscreenAt;
    /// <summary>
    /// Pointer position minus the grabbed window's top-left, so the grabbed point stays under the
    /// cursor while dragging.
    /// </summary>
    private Point _dragOffset;
    /// <summary>
    /// The host from the most recent Update; null until Update has run once.
    /// </summary>
    private IWindowHost? _host;

    /// <summary>What a clicked cell that names no sound of its own plays.</summary>
    public const string DefaultButtonSound = "selectx.wav";

    public WindowLayer(Func<string, int> measure, Func<int> textHeight)
    {
        _measure = measure;
        _textHeight = textHeight;
    }

    /// <summary>
    /// For a fixed text height: wraps the constant in a function so RowHeight reads it the same
    /// way.
    /// </summary>
    public WindowLayer(Func<string, int> measure, int textHeight) : this(measure, () => textHeight)
    {
    }

    /// <summary>
    /// For example, a text height of 14 gives rows 20 pixels tall; the close box and the title bar
    /// height use this size too.
    /// </summary>
    private int RowHeight => _textHeight() + 6;   // a little breathing room over the bare text height

    /// <summary>Whether windows stay put rather than being dragged.</summary>
    public bool LockWindows { get; set; }

    /// <summary>Where the top-left of a stack of windows starts.</summary>
    public Point Origin { get; set; } = new Point(Padding, 44);

    /// <summary>
    /// Back-to-front order, the same order Draw uses.
    /// </summary>
    public IEnumerable<UiWindow> Windows => _open.Select(open => open.Window);
    /// <summary>
    /// Pinned windows are ignored, so this is true only while some non-pinned window is open.
    /// </summary>
    public bool Any => _open.Any(open => !open.Window.IsPinned);

    /// <summary>Where <paramref name="window"/> is on screen, if it is open.</summary>
    public Rectangle? BoundsOf(UiWindow window) =>
        _open.Find(open => ReferenceEquals(open.Window, window))?.Layout?.Bounds;

    public void Open(UiWindow window)
    {
        // An equivalent window that is already open is raised to the front instead of being added
        // again; the passed instance is not stored in that case.
        int existing = _open.FindIndex(open => open.Window.IsSameAs(window));
        if (existing >= 0)
        {
            OpenWindow open = _open[existing];
            _open.RemoveAt(existing);
            _open.Add(open);   // and take the front while it is at it
            return;
        }

        // Counted before adding. For example, with 3 windows open the new one starts 72 pixels
        // right of and below Origin; with 8 open it starts at Origin again.
        int cascade = _open.Count % 8;
        _open.Add(new OpenWindow(window)
        {
            Position = Origin + new Point(cascade * CascadeStep, cascade * CascadeStep),
            Placed = window.DefaultPosition == null   // a suggested spot is applied on the first layout
        });
    }

    public void Toggle(UiWindow window)
    {
        // Uses IsSameAs, as Open does, so a matching open window is closed, and the window's
        // Closed callback runs through RemoveAt.
        int existing = _open.FindIndex(open => open.Window.IsSameAs(window));
        if (existing >= 0)
        {
            RemoveAt(existing);
        }
        else
        {
            Open(window);
        }
    }

    /// <summary>
    /// Every entry holding this exact instance is removed, and Closed runs for each one.
    /// </summary>
    public void Close(UiWindow window) => RemoveAll(open => ReferenceEquals(open.Window, window));

    public bool CloseTop()
    {
        // Searches from the front but skips pinned windows and those that refuse Esc, so the
        // window closed can sit behind the front one. Returns false when nothing qualifies.
        int top = _open.FindLastIndex(open => !open.Window.IsPinned && open.Window.ClosesWithEsc);
        if (top < 0)
        {
            return false;
        }

        RemoveAt(top);
        return true;
    }

    /// <summary>
    /// The hint under <paramref name="mouse"/>, or <see langword="null"/>. Among overlapping windows the front one is asked first.
    /// <para>A fullscreen window answers for its own bounds, and gives nothing over its border.</para>
    /// </summary>
        public string? TooltipAt(Point mouse)
        {
            // The front-most window whose Area contains the pointer; for a bordered fullscreen
            // window that area includes the border band.
            OpenWindow? open = _open.LastOrDefault(open => open.Layout is { } layout && layout.Area.Contains(mouse));
            // Over a bordered window's border band this gives null. Inside the panel, the window
            // is asked with panel-relative coordinates. With no host yet, the code falls through
            // to the cell lookup, which is empty for fullscreen layouts.
            if (open?.Layout is { Fullscreen: true } full)
            {
                IWindowHost? host = _host;
                if (host != null)
                {
                    return full.Bounds.Contains(mouse) ? open.Window.FullscreenTooltip(host, mouse - full.Bounds.Location) : null;
                }
            }

            // When no cell is hit, the default tuple's Cell is null, so the result is null.
            // Non-button cells can supply tooltips too.
            return open?.Layout?.Cells.FirstOrDefault(cell => cell.Rect.Contains(mouse)).Cell?.Tooltip;
        }

        /// <summary>
        /// The cursor a fullscreen window wants for <paramref name="mouse"/>: the front one that captures the mouse, else the fullscreen window under the pointer; otherwise <see langword="null"/>.
        /// </summary>
        public GameCursor? CursorAt(Point mouse)
        {
            IWindowHost? host = _host;
            OpenWindow? full;
            WindowLayout? layout;
            if (host != null)
            {
                // A capturing fullscreen window decides the cursor wherever the pointer is. The
                // relative point can be negative or past the panel when the pointer is outside it.
                full = _open.LastOrDefault(open => open.Layout is { Fullscreen: true } && open.Window.CapturesMouse);
                layout = full?.Layout;
                if (full != null && layout != null)
                {
                    return full.Window.FullscreenCursor(host, mouse - layout.Bounds.Location);
                }
            }

            // Tests Bounds, not Area, so over a border band, or over any ordinary window, the
            // result is null.
            OpenWindow? drawn = _open.LastOrDefault(open => open.Layout?.Bounds.Contains(mouse) == true);
            if (drawn?.Layout is not { Fullscreen: true } drawnFull || _host is not IWindowHost drawnHost)
            {
                return null;
            }

            return drawn.Window.FullscreenCursor(drawnHost, mouse - drawnFull.Bounds.Location);
        }

        /// <summary>
        /// The screen centre of the <paramref name="nth"/> (1-based) clickable button whose text is <paramref name="text"/>, front window first; a trailing <c>*</c> matches by prefix. A fullscreen window is asked for its own buttons first.
        /// </summary>
        public Point? FindButton(string text, int nth)
        {
            // For example, "Buy*" matches "Buy 10" and "buy all" by case-insensitive prefix. A
            // fullscreen window receives the text with its asterisk still attached.
            bool prefix = text.EndsWith('*');
            string wanted = prefix ? text[..^1] : text;
            // Front to back, and nth counts within one window at a time: a window with too few
            // matches is passed over rather than adding to a running count.
            for (int i = _open.Count - 1; i >= 0; i--)
            {
                WindowLayout? layout = _open[i].Layout;
                if (layout is { Fullscreen: true } && _host is IWindowHost host)
                {
                    Point? inside = _open[i].Window.FindFullscreenButton(host, text, nth);
                    if (inside is { } pick)
                    {
                        // The fullscreen window answers in panel coordinates, converted here to
                        // screen coordinates.
                        return layout.Bounds.Location + pick;
                    }
                }

                // Only cells in the last layout are searched, so rows scrolled out of view never
                // match. Only cells with an OnClick action count.
                List<(Rectangle Rect, WindowCell Cell)> matches = (_open[i].Layout?.Cells ?? Array.Empty<(Rectangle, WindowCell)>())
                    .Where(cell => cell.Cell.OnClick != null &&
                                   (prefix ? cell.Cell.Text.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)
                                           : cell.Cell.Text.Equals(wanted, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                if (matches.Count >= nth)
                {
                    // nth is 1-based; for example, nth 2 gives the centre of the second match in
                    // this window's cell order.
                    return matches[nth - 1].Rect.Center;
                }
            }

            return null;
        }

        /// <summary>Everything but the pinned windows (<see cref="UiWindow.IsPinned"/>).</summary>
        public void CloseAll() => RemoveAll(open => !open.Window.IsPinned);

    /// <summary>
    /// The entry is removed before Closed runs, so code in that callback already sees the window
    /// gone from the layer.
    /// </summary>
    private void RemoveAt(int index)
    {
        UiWindow window = _open[index].Window;
        _open.RemoveAt(index);
        window.Closed();
    }

    private void RemoveAll(Predicate<OpenWindow> match)
    {
        // Walks backwards so removing an entry does not shift the entries still to be checked.
        for (int i = _open.Count - 1; i >= 0; i--)
        {
            if (match(_open[i]))
            {
                RemoveAt(i);
            }
        }
    }

    /// <returns>Whether a window claimed the click.</returns>
    public bool Update(IWindowHost host, MouseState mouse, MouseState previous, Rectangle screen)
    {
        // Recorded for Draw, TooltipAt, CursorAt and FindButton, which take no host of their own.
        _host = host;
        // Finished windows go before layout, so they neither draw nor receive this frame's click.
        RemoveAll(open => open.Window.IsDone(host));

        // A copy, since a window's rows may close it (the save window on Return).
        foreach (OpenWindow open in _open.ToList())
        {
            // Every window gets a fresh layout each frame; Lay also clamps its scroll and keeps it
            // on screen.
            open.Layout = Lay(open, host, screen);
        }

        Point point = new(mouse.X, mouse.Y);
        // True only on the frame the button goes down, so a held button does not click again each
        // frame.
        bool pressed = mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released;

        // While dragging, every frame returns true and no other window sees the mouse; the frame
        // that sees the release also ends the drag and is still claimed.
        if (_dragging != null)
        {
            if (mouse.LeftButton == ButtonState.Released)
            {
                _dragging = null;
            }
            else if (_dragging.Layout is { Border.IsEmpty: false })
            {
                // A bordered fullscreen window keeps its spot in the layer rather than in its own position.
                _fullscreenAt = point - _dragOffset;
            }
            else
            {
                // Lay clamps this to the screen on the next Update.
                _dragging.Position = point - _dragOffset;
            }

            return true;
        }

        // A fullscreen window that captures the mouse takes all input, outside as well as in.
        OpenWindow? topFull = _open.LastOrDefault(open => open.Layout is { Fullscreen: true } && open.Window.CapturesMouse);
        if (topFull?.Layout is { } topLayout)
        {
            topFull.Window.FullscreenMouse(host, point - topLayout.Bounds.Location, mouse, previous);
            return true;
        }

        // Layout is never null here, because every entry was laid out above.
        OpenWindow? hovered = _open.LastOrDefault(open => open.Layout!.Area.Contains(point));
        if (hovered == null)
        {
            // False when the pointer is over no window.
            return false;
        }

        if (hovered.Layout is { Fullscreen: true } full)
        {
            // A press raises the window to the front.
            if (pressed && !hovered.Window.IsPinned)
            {
                // A press raises the window; pinned windows keep their place in the order.
                _open.Remove(hovered);
                _open.Add(hovered);
            }

            // Inside Area but outside Bounds means the pointer is on the border band.
            if (!full.Bounds.Contains(point))
            {
                // The border around the window drags it.
                if (pressed && !LockWindows)
                {
                    _dragging = hovered;
                    // Measured from the panel's top-left, which is what _fullscreenAt stores.
                    _dragOffset = point - full.Bounds.Location;
                }

                return true;
            }

            hovered.Window.FullscreenMouse(host, point - full.Bounds.Location, mouse, previous);
            return true;
        }

        int wheel = mouse.ScrollWheelValue - previous.ScrollWheelValue;
        if (wheel != 0)
        {
            // Only the sign of the wheel delta counts, so each change moves 3 rows, and scrolling
            // up lowers Scroll. For example, Scroll 5 with a positive delta becomes 2. The new
            // Scroll shows at the next layout.
            hovered.Scroll = Math.Clamp(hovered.Scroll - Math.Sign(wheel) * 3, 0, hovered.Layout.MaxScroll);
        }

        // Hovering with no new press still returns true, so whatever lies beneath the window never
        // sees the pointer.
        if (!pressed)
        {
            return true;
        }

        if (!hovered.Window.IsPinned)
        {
            _open.Remove(hovered);
            _open.Add(hovered);
        }

        WindowLayout layout = hovered.Layout;
        // Pinned windows have an empty Close rectangle, which contains no point, so they cannot be
        // closed here.
        if (layout.Close.Contains(point))
        {
            // The sound plays before the removal, and Closed then runs through RemoveAt.
            host.PlaySound("no4.wav");
            RemoveAt(_open.IndexOf(hovered));
            return true;
        }

        // The title bar stops one RowHeight short of the right edge, so a press on the close box
        // never starts a drag.
        if (layout.TitleBar.Contains(point))
        {
            if (!LockWindows)
            {
                _dragging = hovered;
                _dragOffset = point - hovered.Position;
            }

            return true;
        }

        (Rectangle rect, WindowCell cell) hit = layout.Cells.FirstOrDefault(cell => cell.Cell.OnClick != null && cell.Rect.Contains(point));
        // Only clickable cells are hit. The layout was captured before the action runs, because
        // the action may open or close windows.
        if (hit.cell?.OnClick is { } action)
        {
            // A null Sound falls back to DefaultButtonSound; an empty string plays nothing.
            string sound = hit.cell.Sound ?? DefaultButtonSound;
            if (sound.Length > 0)
            {
                host.PlaySound(sound);
            }

            action();
        }

        if (layout.Canvas.Contains(point))
        {
            // The canvas receives a point relative to its own top-left.
            hovered.Window.CanvasClicked(host, point - layout.Canvas.Location);
        }

        // Any new press inside a window is claimed, even one that hits nothing.
        return true;
    }

    public void Draw(SpriteBatch batch, TextRenderer text, Texture2D pixel, Point mouse)
    {
        // Back to front, so later windows paint over earlier ones.
        foreach (OpenWindow open in _open)
        {
            // A window opened since the last Update has no layout yet.
            if (open.Layout == null)
            {
                continue;
            }

            if (open.Layout.Fullscreen)
            {
                IWindowHost? drawHost = _host;
                if (drawHost != null)
                {
                    // Only bordered fullscreen windows get a frame, and it is drawn before the
                    // window so the window paints over it. A missing Graphics or Resizable skips
                    // the frame.
                    if (!open.Layout.Border.IsEmpty)
                    {
                        drawHost.Graphics?.Resizable?.DrawFrame(batch, open.Layout.Bounds);
                    }

                    open.Window.DrawFullscreen(batch, drawHost, open.Layout.Bounds.Location, InputScript.Mouse());
                }

                continue;
            }

            // Windows that ask for it use the resizable look when the host's graphics provide one;
            // otherwise they fall back to the flat panel below.
            if (open.Window.UsesResizableLook && _host?.Graphics?.Resizable is { } resizable)
            {
                DrawResizable(batch, resizable, text, pixel, open, open.Layout, mouse);
                continue;
            }

            batch.Draw(pixel, open.Layout.Bounds, PanelColor);
            if (!open.Window.IsPinned)
            {
                batch.Draw(pixel, open.Layout.TitleBar, TitleColor);
                text.Draw(batch, open.Layout.TitleText, new Vector2(open.Layout.TitleBar.X + Padding, open.Layout.TitleBar.Y + 3));
                batch.Draw(pixel, open.Layout.Close, open.Layout.Close.Contains(mouse) ? ButtonHover : ButtonColor);
                // Centres the "x" in the close box horizontally.
                text.Draw(batch, "x", new Vector2(open.Layout.Close.X + (open.Layout.Close.Width - _measure("x")) / 2, open.Layout.Close.Y + 3));
            }

            foreach ((Rectangle rect, WindowCell cell) in open.Layout.Cells)
            {
                if (cell.IsButton)
                {
                    // Only the front window, or a pinned one, lights up its hovered button, so
                    // buttons of a covered window do not glow through.
                    bool hover = cell.OnClick != null && rect.Contains(mouse) && (open == _open[^1] || open.Window.IsPinned);
                    batch.Draw(pixel, rect, hover ? ButtonHover : ButtonColor);
                }

                // Dim takes precedence over Highlight.
                Color color = cell.Dim ? DimText : cell.Highlight ? HighlightText : Color.White;
                int measured = _measure(cell.Text);
                // Buttons centre their text; right-aligned text sits flush right; all other text
                // starts at the left edge.
                int x = cell.IsButton ? rect.X + (rect.Width - measured) / 2
                      : cell.Align == CellAlign.Right ? rect.Right - measured : rect.X;
                text.Draw(batch, cell.Text, new Vector2(x, rect.Y + 3), tint: color);
            }

            if (open.Layout.Canvas != Rectangle.Empty)
            {
                open.Window.DrawCanvas(batch, open.Layout.Canvas, pixel, text);
            }

            if (open.Layout.MaxScroll > 0)
            {
                int trackHeight = open.Layout.Bounds.Height - open.Layout.TitleBar.Height;
                // The thumb is proportional to the visible share, with a minimum of 8 pixels. For
                // example, a 180-pixel track with 9 visible rows and MaxScroll 9 gives a 90-pixel
                // thumb, and at Scroll 9 it sits 90 pixels down the track.
                int thumbHeight = Math.Max(8, trackHeight * open.Layout.VisibleRows / (open.Layout.VisibleRows + open.Layout.MaxScroll));
                int thumbY = open.Layout.Bounds.Y + open.Layout.TitleBar.Height
                           + (trackHeight - thumbHeight) * open.Scroll / open.Layout.MaxScroll;
                batch.Draw(pixel, new Rectangle(open.Layout.Bounds.Right - 4, thumbY, 3, thumbHeight), ButtonHover);
            }
        }

        // The hovered cell's tooltip floats above every window, but not while dragging.
        if (_dragging == null)
        {
            string? tip = TooltipAt(mouse);
            if (tip != null && _open.Count > 0)
            {
                // The tooltip is kept left of the right edge of the union of all window bounds.
                Rectangle area = _open.Select(open => open.Layout?.Bounds ?? Rectangle.Empty).Aggregate(Rectangle.Union);
                int width = _measure(tip) + 8;
                // For example, with the mouse at x 300 and a 100-pixel tip, x would be 250; if the
                // union ends at 320, x is clamped to 220.
                int x = Math.Clamp(mouse.X - width / 2, 0, Math.Max(0, area.Right - width));
                // Placed a row plus 8 pixels above the pointer, but never above the top edge.
                int y = Math.Max(0, mouse.Y - RowHeight - 8);
                batch.Draw(pixel, new Rectangle(x, y, width, RowHeight), TooltipColor);
                text.Draw(batch, tip, new Vector2(x + 4, y + 3));
            }
        }
    }

    /// <summary>
    /// Draws the same parts as the flat style using beveled shapes. Buttons without an action get
    /// the Disabled fill, and a hovered button on the front window is drawn pressed while the left
    /// button is down.
    /// </summary>
    private void DrawResizable(SpriteBatch batch, ResizableLook look, TextRenderer text, Texture2D pixel, OpenWindow open, WindowLayout layout, Point mouse)
    {
        look.DrawWindow(batch, layout.Bounds, ResizableLook.PanelDefault);
        if (!open.Window.IsPinned)
        {
            look.DrawBevel(batch, layout.TitleBar, ResizableLook.Title, true, layout.TitleText, text);
            look.DrawBevel(batch, layout.Close, layout.Close.Contains(mouse) ? ResizableLook.SettingHover : ResizableLook.PanelDefault, false, "x", text);
        }

        bool front = open == _open[^1] || open.Window.IsPinned;
        bool down = InputScript.Mouse().LeftButton == ButtonState.Pressed;
        foreach ((Rectangle rect, WindowCell cell) in layout.Cells)
        {
            Color color = cell.Dim ? DimText : cell.Highlight ? HighlightText : Color.White;
            if (!cell.IsButton)
            {
                int width = _measure(cell.Text);
                int x = cell.Align == CellAlign.Right ? rect.Right - width : rect.X;
                text.Draw(batch, cell.Text, new Vector2(x, rect.Y + 3), tint: color);
                continue;
            }

            bool hover = cell.OnClick != null && rect.Contains(mouse) && front;
            Color fill = cell.OnClick == null ? ResizableLook.Disabled : hover ? ResizableLook.SettingHover : ResizableLook.PanelDefault;
            look.DrawBevel(batch, rect, fill, hover && down, cell.Text, text, color);
        }

        if (layout.Canvas != Rectangle.Empty)
        {
            open.Window.DrawCanvas(batch, layout.Canvas, pixel, text);
        }
    }

    /// <summary>
    /// Builds one window's screen geometry for this frame. Fullscreen windows get only bounds.
    /// Other windows get column widths from all rows, a size limited by the screen, a clamped
    /// position, and rectangles for the visible rows only.
    /// </summary>
    private WindowLayout Lay(OpenWindow open, IWindowHost host, Rectangle screen)
    {
        if (open.Window.IsFullscreen(host))
        {
            Point full = open.Window.FullscreenSizeOn(screen);
            // A bordered panel is used only when the screen is larger than the panel in at least
            // one direction, so there is room for the band.
            if (open.Window.HasFullscreenBorder && (screen.Width > full.X || screen.Height > full.Y))
            {
                // The shared dragged spot if any, otherwise the panel centred on the screen.
                Point stored = _fullscreenAt ?? new Point(screen.X + (screen.Width - full.X) / 2, screen.Y + (screen.Height - full.Y) / 2);
                Rectangle panel = new(
                    KeepFramed(stored.X, screen.X, screen.Width, full.X),
                    KeepFramed(stored.Y, screen.Y, screen.Height, full.Y),
                    full.X, full.Y);
                // Position follows the computed panel, so it always matches what is drawn.
                open.Position = panel.Location;
                Rectangle outer = panel;
                // The margins in KeepFramed match FullscreenBorder.
                outer.Inflate(FullscreenBorder, FullscreenBorder);
                // No cells, so tooltips and buttons for fullscreen windows come only from the
                // window's own fullscreen calls.
                return new WindowLayout(panel, Rectangle.Empty, Rectangle.Empty, open.Window.Title, Array.Empty<(Rectangle, WindowCell)>(), 0, 0, Rectangle.Empty, Fullscreen: true, Border: outer);
            }

            // An absolute screen spot is clamped onto the screen, a relative spot goes through
            // Place, and otherwise the panel is centred. When the panel is larger than the screen,
            // Math.Max(0, ...) anchors it at the screen's top-left.
            Rectangle fullBounds = open.Window.FullscreenScreenPosition is { } screenSpot
                ? new Rectangle(Math.Clamp(screenSpot.X, screen.X, Math.Max(screen.X, screen.Right - full.X)), Math.Clamp(screenSpot.Y, screen.Y, Math.Max(screen.Y, screen.Bottom - full.Y)), full.X, full.Y)
                : open.Window.FullscreenPosition is { } relative
                    ? new Rectangle(Place(relative.X, screen.X, screen.Width, full.X), Place(relative.Y, screen.Y, screen.Height, full.Y), full.X, full.Y)
                    : new Rectangle(screen.X + Math.Max(0, (screen.Width - full.X) / 2), screen.Y + Math.Max(0, (screen.Height - full.Y) / 2), full.X, full.Y);
            open.Position = fullBounds.Location;
            return new WindowLayout(fullBounds, Rectangle.Empty, Rectangle.Empty, open.Window.Title, Array.Empty<(Rectangle, WindowCell)>(), 0, 0, Rectangle.Empty, Fullscreen: true);
        }

        // Column widths come from every row, including rows scrolled out of view, so columns do
        // not change width while scrolling.
        List<WindowRow> rows = open.Window.Rows(host).ToList();
        List<int> columns = new();
        int spanWidth = 0;
        foreach (WindowRow row in rows)
        {
            int column = 0, x = 0;
            foreach (WindowCell cell in row.Cells)
            {
                int cellWidth = CellWidth(cell);
                // A span cell ends its row. Its right end feeds spanWidth rather than a column,
                // and any cells after it are ignored here and when cells are placed.
                if (cell.Span)
                {
                    spanWidth = Math.Max(spanWidth, x + cellWidth);
                    break;
                }

                if (column == columns.Count)
                {
                    columns.Add(0);
                }

                columns[column] = Math.Max(columns[column], cellWidth);
                // The running x uses each column's widest width seen so far, so a later span's
                // reach reflects only the rows before it.
                x += columns[column] + ColumnGap;
                column++;
            }
        }

        bool pinned = open.Window.IsPinned;
        int titleHeight = pinned ? 0 : RowHeight;
        string? hotkey = open.Window.Hotkey;
        // For example, the title "Bag" with hotkey "B" becomes "Bag  (B)".
        string title = hotkey == null ? open.Window.Title : $"{open.Window.Title}  ({hotkey})";
        int contentWidth = columns.Count == 0 ? 0 : columns.Sum() + ColumnGap * (columns.Count - 1);
        Point canvas = open.Window.CanvasSize ?? Point.Zero;
        // The widest of the columns, the span rows, the canvas, and the title plus a close box and
        // padding, then padding on both sides. For example, columns of 60 and 80 give 154; a
        // 100-pixel title needs 128; the width is then 170.
        int width = Math.Max(Math.Max(Math.Max(contentWidth, spanWidth), canvas.X), pinned ? 0 : _measure(title) + RowHeight + Padding) + Padding * 2;
        // Pinned windows stretch across the whole screen; others are capped at the screen width.
        width = pinned ? screen.Width : Math.Min(width, screen.Width);

        int canvasSpace = canvas.Y > 0 ? canvas.Y + Padding : 0;
        // Rows that fit the screen, less one spare, but at least 1 and at most the row count. For
        // example, a 480-pixel screen with a 20-pixel title and rows, and no canvas, gives 444 /
        // 20 - 1 = 21 rows.
        int visible = Math.Max(1, Math.Min((screen.Height - titleHeight - canvasSpace - Padding * 2) / RowHeight - 1, rows.Count));
        int height = titleHeight + visible * RowHeight + canvasSpace + Padding * 2;
        if (pinned)
        {
            // Recomputed every layout, so a pinned window stays at the bottom whatever its height.
            open.Position = new Point(screen.X, screen.Bottom - height);   // along the base of the screen
        }

        int maxScroll = Math.Max(0, rows.Count - visible);
        // Clamped again here because the number of rows may have shrunk since the last frame.
        open.Scroll = Math.Clamp(open.Scroll, 0, maxScroll);

        if (!open.Placed)
        {
            open.Placed = true;
            Vector2 aim = open.Window.DefaultPosition!.Value;   // Placed starts true whenever there is none
            // Heights of pinned windows already laid out are taken off the vertical area, so
            // DefaultPosition is measured within the space above them; Math.Max keeps that area at
            // least as tall as the window.
            int stacked = _open.Where(other => other.Window.IsPinned && other.Layout != null).Sum(other => other.Layout!.Bounds.Height);
            open.Position = new Point(Place(aim.X, screen.X, screen.Width, width), Place(aim.Y, screen.Y, Math.Max(height, screen.Height - stacked), height));
        }

        // Keeps the window on screen. When the window is larger than the screen, Math.Max pins it
        // to the screen's top-left.
        Point position = new(
            Math.Clamp(open.Position.X, screen.X, Math.Max(screen.X, screen.Right - width)),
            Math.Clamp(open.Position.Y, screen.Y, Math.Max(screen.Y, screen.Bottom - height)));
        open.Position = position;

        Rectangle bounds = new(position.X, position.Y, width, height);
        // The close box is the square of RowHeight at the right end of the title row.
        Rectangle titleBar = pinned ? Rectangle.Empty : new Rectangle(position.X, position.Y, width - RowHeight, RowHeight);
        Rectangle close = pinned ? Rectangle.Empty : new Rectangle(position.X + width - RowHeight, position.Y, RowHeight, RowHeight);

        List<(Rectangle, WindowCell)> cells = new();
        // Only rows from Scroll onwards get rectangles, and at most VisibleRows of them.
        for (int visibleRow = 0; visibleRow < visible && visibleRow + open.Scroll < rows.Count; visibleRow++)
        {
            int y = position.Y + titleHeight + Padding + visibleRow * RowHeight;
            int x = position.X + Padding;
            int column = 0;
            foreach (WindowCell cell in rows[visibleRow + open.Scroll].Cells)
            {
                if (cell.Span)
                {
                    // A span cell reaches the inner right edge of the window.
                    cells.Add((new Rectangle(x, y, bounds.Right - Padding - x, RowHeight - 2), cell));
                    break;
                }

                // Each column index exists, because the widths were gathered from every row.
                cells.Add((new Rectangle(x, y, columns[column], RowHeight - 2), cell));
                x += columns[column] + ColumnGap;
                column++;
            }
        }

        // The canvas sits at the bottom-left, inside the padding and below the rows.
        Rectangle canvasRect = canvas.Y > 0
            ? new Rectangle(position.X + Padding, bounds.Bottom - Padding - canvas.Y, canvas.X, canvas.Y)
            : Rectangle.Empty;
        return new WindowLayout(bounds, titleBar, close, title, cells, visible, maxScroll, canvasRect);
    }

    /// <summary>
    /// When the screen is too small for the panel plus both border bands, the panel is only kept on
    /// screen. Otherwise it is kept a band's width in from each edge. For example, an 800-pixel
    /// area with a 640-pixel panel allows 9 to 151; a 650-pixel area allows 0 to 10.
    /// </summary>
    private static int KeepFramed(int value, int start, int area, int size) => area < size + 2 * FullscreenBorder
        ? Math.Clamp(value, start, Math.Max(start, start + area - size))
        : Math.Clamp(value, start + FullscreenBorder, start + area - size - FullscreenBorder);

    /// <summary>
    /// Negative values are offsets from the far edge, values from 0 to below 1 are fractions of the
    /// free space, and 1 or more are pixel offsets from the start. For example, -10 with an area of
    /// 800 and size 170 gives start + 620; 0.5 with 630 pixels free gives start + 315; 1 gives
    /// start + 1.
    /// </summary>
    private static int Place(float value, int start, int area, int size)
    {
        if (value < 0f)
        {
            return start + (int)MathF.Ceiling(area - size + value);
        }

        return value < 1f ? start + (int)MathF.Floor((area - size) * value + .5f) : start + (int)value;
    }

    /// <summary>
    /// Buttons get 12 extra pixels so their text does not touch the button's edges.
    /// </summary>
    private int CellWidth(WindowCell cell) => _measure(cell.Text) + (cell.IsButton ? Padding + 4 : 0);

    /// <summary>
    /// The layer's mutable state for one open window, kept across frames.
    /// </summary>
    private sealed class OpenWindow
    {
        public OpenWindow(UiWindow window) => Window = window;

        public UiWindow Window { get; }
        /// <summary>
        /// The top-left; Lay rewrites it every frame after clamping.
        /// </summary>
        public Point Position { get; set; }
        public bool Placed { get; set; }
        /// <summary>
        /// Index of the first visible row, kept within 0 to MaxScroll by Lay.
        /// </summary>
        public int Scroll { get; set; }
        public WindowLayout? Layout { get; set; }
    }

    /// <summary>
    /// The geometry of one window for one frame. Parts a window lacks are empty rectangles, which
    /// contain no point.
    /// </summary>
    private sealed record WindowLayout(
        Rectangle Bounds,
        Rectangle TitleBar,
        Rectangle Close,
        string TitleText,
        IReadOnlyList<(Rectangle Rect, WindowCell Cell)> Cells,
        int VisibleRows,
        int MaxScroll,
        Rectangle Canvas,
        bool Fullscreen = false,
        Rectangle Border = default)
    {
        /// <summary>
        /// For bordered fullscreen windows the border band counts toward hit tests, which makes
        /// border drags possible.
        /// </summary>
        public Rectangle Area => Border.IsEmpty ? Bounds : Border;  // the border band counts as part of the window
    }
}
