using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;

using MgVec2 = Microsoft.Xna.Framework.Vector2;

namespace BrileRel.Client.Ui.Windows;

/// <summary>Directory browser shown as a tree view of the drives. OK confirms the selected
/// directory and calls the completion with its path; Cancel closes without confirming.</summary>
internal sealed class DirectoryBrowserWindow : UiWindow
{
    /// <summary>Client area.</summary>
    public static readonly Point Size = new(500, 423);

    /// <summary>Tree view area, beneath the instruction line and above the buttons.</summary>
    private static readonly Rectangle TreeArea = new(5, 55, 490, 340);
    /// <summary>
    /// Rows are as tall as one level of indent is wide, so each caret or indentation icon fills a
    /// square 14 pixels on each side.
    /// </summary>
    private const int RowHeight = 14;
    private const int LevelIndent = 14;
    /// <summary>Width of the tree's own vertical scrollbar at the right.</summary>
    private const int ScrollbarWidth = 20;

    private static readonly Color ScrollbarColour = new(164, 156, 208);

    private string _instruction;
    private Action<string> _choose;

    public DirectoryBrowserWindow(string instruction, Action<string> choose, DirectoryTree? tree = null)
    {
        _instruction = instruction;
        _choose = choose;
        // With no tree passed in, the browser lists the machine's volumes.
        _tree = tree ?? DirectoryTree.ForVolumes();
        _panels = new ResizablePanels();
    }

    /// <summary>The selected directory, null until a row has been selected.</summary>
    public DirectoryTree.Node? Selected { get; private set; }

    /// <summary>The forest being browsed, exposed so tests can inspect it directly.</summary>
    public DirectoryTree Tree => _tree;
    private readonly DirectoryTree _tree;
    private readonly ResizablePanels _panels;

    public override string Title => _instruction;
    public override bool UsesResizableLook => true;

    /// <summary>
    /// Any two directory browsers count as the same window, whatever their instruction or tree.
    /// </summary>
    public override bool IsSameAs(UiWindow other) => other is DirectoryBrowserWindow;

    public override Vector2? DefaultPosition => new(0.5f, 0.25f);
    public override Vector2? FullscreenPosition => new(0.5f, 0.25f);

    // Driven by whether the resizable skin is available.
    public override bool IsFullscreen(IWindowHost host) => ResizablePanels.IsAvailable(host);

    // Keep the 500x423 client size in fullscreen so the directory list retains its width
    // instead of stretching wide.
    public override Point FullscreenSize => Size;
    /// <summary>Rows that fit in the tree area whole, the partial row at the bottom is hidden.</summary>
    private static int VisibleRows => (TreeArea.Height - TreeArea.Height % RowHeight) / RowHeight;

    /// <summary>
    /// The row area leaves out the scrollbar column and the hidden partial row: 470 wide and 24 ×
    /// 14 = 336 high, against the 340-pixel tree area.
    /// </summary>
    private static Rectangle RowArea => new(TreeArea.X, TreeArea.Y, TreeArea.Width - ScrollbarWidth, VisibleRows * RowHeight);

    private int _first;

    private List<DialogPanel> Panels(IWindowHost host) =>
    [
        DialogPanel.Button(
            new Rectangle(130, 400, 100, 18), UiText.Get("install.ok", "OK"),
            _ => Confirm(host)),
        DialogPanel.Button(
            new Rectangle(260, 400, 100, 18), UiText.Get("install.cancel", "Cancel"),
            _ => host.Close(this)),
    ];

    private void Confirm(IWindowHost host)
    {
        if (Selected is not null)
            Choose(host, Selected);
    }

    /// <summary>Confirms a chosen directory, calling the completion with its path, and closes.</summary>
    private void Choose(IWindowHost host, DirectoryTree.Node node)
    {
        // The completion runs before the window closes.
        _choose(node.Path);
        host.Close(this);
    }

    /// <summary>Selects a directory row from a click. The caret toggles its children, anywhere
    /// else on the row selects it, and selecting the current directory again confirms it as
    /// OK would. Kept public so it stays reachable from tests.</summary>
    public void ClickRow(IWindowHost host, DirectoryTree.Node node, bool onSprite)
    {
        if (onSprite)
        {
            node.Toggle();
            // Collapsing a node can leave the scroll position past the end of the list.
            _first = Math.Clamp(_first, 0, Math.Max(0, _tree.Visible().Count - VisibleRows));
            return;
        }

        // A second click on the row that is already selected confirms it. The caret branch above
        // returns first, so toggling never confirms.
        if (Selected == node)
        {
            Choose(host, node);
            return;
        }

        Selected = node;
    }

    /// <summary>The directory under a point within the tree area, with whether the point fell
    /// on its caret rather than its name, null below the last row or outside the area.</summary>
    public (DirectoryTree.Node NodeAt, bool OnSprite)? NodeAt(Point local)
    {
        if (!RowArea.Contains(local))
            return null;
        var visible = _tree.Visible();
        // For example, with _first = 10 a point at local Y 83 gives (83 - 55) / 14 = 2, so visible
        // row 12.
        int index = _first + (local.Y - RowArea.Y) / RowHeight;
        if (index >= visible.Count)
            return null;
        var node = visible[index];
        // The caret sits at the node's level indent, the name follows it.
        int offset = local.X - RowArea.X;
        // Points in the indentation to the left of the caret hit nothing. At level 2, offsets 0–28
        // give null, 29–41 hit the caret and 42 or more hit the name.
        if (offset <= node.Level * LevelIndent)
            return null;
        return (node, offset < (node.Level + 1) * LevelIndent);
    }

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        _panels.Draw(batch, host, origin, Size, Panels(host), mouse);
        var look = host.Graphics.Resizable!;
        var font = ResizablePanels.Font(host)!;
        int y = origin.Y + 15;
        foreach (string line in MapViewScreen.WrapToWidth(_instruction, Size.X - 10, text => font.Measure(text).Width))
        {
            font.Draw(batch, line, new MgVec2(origin.X + 5, y));
            y += font.LineHeight;
        }

        // The tree viewer: a bevelled frame below the instruction line with tree icons drawn
        // at each node's level indent and the name after it.
        var treeRectangle = new Rectangle(origin.X + TreeArea.X, origin.Y + TreeArea.Y, TreeArea.Width, TreeArea.Height);
        look.DrawBevel(batch, treeRectangle, ResizableLook.PanelDefault, true);
        var visible = _tree.Visible();
        // This is clamped again on every draw so a visible list that has shrunk never leaves blank
        // rows at the bottom. Max(0, …) keeps the upper bound at zero when everything fits.
        _first = Math.Clamp(_first, 0, Math.Max(0, visible.Count - VisibleRows));
        // The mouse position is in screen coordinates, and NodeAt takes coordinates local to the
        // window.
        var hoverTarget = NodeAt(new Point(mouse.X, mouse.Y) - origin);
        var hovered = hoverTarget?.NodeAt;
        for (int row = 0; row < VisibleRows && _first + row < visible.Count; row++)
        {
            var node = visible[_first + row];
            int rowX = origin.X + RowArea.X, rowY = origin.Y + RowArea.Y + row * RowHeight;
            // Indentation lines, one per ancestor, draw before the node's own icon.
            for (int level = 0; level < node.Level; level++)
                look.DrawTreeIcon(batch, 1, rowX + level * LevelIndent, rowY);
            // The highlight and label start one indent past the node's own caret.
            int rowStart = (node.Level + 1) * LevelIndent;
            if (node == hovered || node == Selected)
                look.Fill(batch,
                    new Rectangle(rowX + rowStart - 1, rowY, RowArea.Width - rowStart - 1, RowHeight),
                    ScrollbarColour);
            // Icon 1 is an indentation line, 2 a leaf, 3 a collapsed node and 4 an expanded one.
            look.DrawTreeIcon(batch,
                !node.HasChildren ? 2 : node.IsExpanded ? 4 : 3,
                rowX + node.Level * LevelIndent, rowY);
            font.Draw(batch, ResizableLook.ClipLine(node.Label, RowArea.Width - rowStart - 2,
                    text => font.Measure(text).Width),
                new MgVec2(rowX + rowStart, rowY + 2));
        }
        // The tree's own vertical scrollbar at the right of the frame.
        var scrollbar = new Rectangle(
            treeRectangle.Right - ScrollbarWidth, treeRectangle.Y, ScrollbarWidth, treeRectangle.Height);
        look.DrawBevel(batch, scrollbar, ResizableLook.PanelDefault, true);
        if (visible.Count > 0)
        {
            // The thumb is proportional to the share of rows shown and is at least 10 pixels. For
            // example, 24 rows out of 48 give 340 × 24 / 48 = 170.
            int thumbHeight = Math.Max(10, scrollbar.Height * Math.Min(VisibleRows, visible.Count) / visible.Count);
            // When everything fits, the thumb stays at the top, which also avoids dividing by zero
            // or a negative count.
            int thumbY = visible.Count <= VisibleRows ? 0 : (scrollbar.Height - thumbHeight) * _first / (visible.Count - VisibleRows);
            look.DrawBevel(batch,
                new Rectangle(scrollbar.X + 1, scrollbar.Y + thumbY, scrollbar.Width - 2, thumbHeight),
                ScrollbarColour, false);
        }
    }

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        _panels.Mouse(host, Panels(host), local, mouse, previous);
        // Wheel scrolling, then clicks on the scrollbar page up or down and clicks on rows select.
        int total = _tree.Visible().Count;
        // Each wheel change moves three rows, whatever its size. Scrolling up (a positive delta)
        // moves toward the top.
        if (mouse.ScrollWheelValue != previous.ScrollWheelValue)
            _first = Math.Clamp(_first - Math.Sign(mouse.ScrollWheelValue - previous.ScrollWheelValue) * 3,
                0, Math.Max(0, total - VisibleRows));
        // A release acts only if the press began inside the tree area, so a drag that starts on a
        // button or outside never selects a row.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
            _pressedInTree = TreeArea.Contains(local);
        else if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed && _pressedInTree)
        {
            _pressedInTree = false;
            var vertical = new Rectangle(TreeArea.Right - ScrollbarWidth, TreeArea.Y, ScrollbarWidth, TreeArea.Height);
            // Paging needs rows beyond one page. Otherwise a click on the scrollbar falls through
            // to NodeAt, which returns null there because RowArea leaves out that column.
            if (vertical.Contains(local) && total > VisibleRows)
            {
                // This works out the same thumb top as in the draw, but in local coordinates.
                int thumbY = vertical.Y
                    + (vertical.Height - Math.Max(10, vertical.Height * VisibleRows / total)) * _first / (total - VisibleRows);
                // Above the thumb's top pages up by a full page, and anywhere else on the
                // scrollbar pages down. The guard above keeps the upper bound positive.
                _first = Math.Clamp(_first + (local.Y < thumbY ? -VisibleRows : VisibleRows), 0, total - VisibleRows);
                return;
            }
            if (NodeAt(local) is { } t)
                ClickRow(host, t.NodeAt, t.OnSprite);
        }
    }
    private bool _pressedInTree;

    public override string? FullscreenTooltip(IWindowHost host, Point local) =>
        ResizablePanels.Tooltip(Panels(host), local);

    public override Point? FindFullscreenButton(IWindowHost host, string text, int nth = 0) =>
        ResizablePanels.FindButton(Panels(host), text, nth);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        // The text rows show the same window of rows as the drawn tree. Each level indents by two
        // spaces before the caret glyph.
        foreach (var node in _tree.Visible().Skip(_first).Take(VisibleRows))
        {
            string glyph = !node.HasChildren ? " " : node.IsExpanded ? "-" : "+";
            yield return WindowRow.Of(
                WindowCell.Button(new string(' ', node.Level * 2) + glyph, () => ClickRow(host, node, onSprite: true)),
                WindowCell.Button(node.Label, () => ClickRow(host, node, onSprite: false), highlight: node == Selected));
        }

        yield return WindowRow.Gap;
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("install.ok", "OK"), () => Confirm(host)),
            WindowCell.Button(UiText.Get("install.cancel", "Cancel"), () => host.Close(this)));
    }
}
