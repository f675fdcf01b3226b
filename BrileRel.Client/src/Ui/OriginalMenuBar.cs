using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;

namespace BrileRel.Client.Ui;

/// <summary>
/// The original's top-of-screen menu bar: <c>PULLDV</c>
/// frame pieces and the two stock-book bitmap fonts. FONT01V prints the
/// captions and the clock, and FONT02V prints the hovered item of an open
/// menu. Bar height is one piece: 16px. A title block is its caption
/// plus 32 pixels. Menus and submenus are six pixels plus fourteen a row high.
/// Their width is the widest caption plus a fourteen-pixel text indent plus
/// ten. A submenu opens off its parent item, ten pixels overlapping the menu's
/// right edge. They answer to the pointer: an open menu stays open while the
/// pointer is over the bar or either menu rectangle. A five-and-a-half-second
/// idle window runs before the bar hides.
/// </summary>
internal sealed class OriginalMenuBar
{
    /// Bar height in pixels: a single 16-pixel frame piece.
    public const int Height = 16;
    /// Menu-box height beyond its rows, in pixels.
    private const int Padding = 6;
    /// Item-text row pitch in pixels.
    private const int ItemHeight = 14;
    /// Item-text x offset from the menu-box edge, in pixels.
    private const int TextIndent = 14;
    /// Milliseconds the bar stays up past the pointer leaving it.
    private const long HideAfter = 5555;

    private int _hovered = -1, _subHovered = -1;
    private int? _open, _sub;
    private long _hideAt;

    /// Whether the menu bar is showing.
    public bool IsVisible { get; private set; }

    /// The index of the open menu, else <see langword="null"/>.
    public int? OpenMenu => _open;

    /// <summary>Whether the <c>PULLDV</c> frame sheet and both bitmap
    /// fonts exist. A host without them renders without the bar.</summary>
    public static bool IsAvailable(IWindowHost host)
    {
        // The sheet is requested as optional and the fonts are not, but all three must come back
        // non-null for the bar to count as available.
        return host.Graphics is { } graphics &&
               graphics.Sheet("PULLDV", "MPALETTE", "DATA", complex: true) != null &&
               graphics.Font("FONT01V", "MPALETTE") != null &&
               graphics.Font("FONT02V", "MPALETTE") != null;
    }

    /// Shows the bar and starts its idle timer.
    public void Appear(long now)
    {
        IsVisible = true;
        // Until now passes _hideAt, the bar stays up even with the pointer away. Each later frame
        // over the bar or a menu pushes the deadline back.
        _hideAt = now + HideAfter;
    }

    /// Each menu's title block, laid left to right along the bar. A block is
    /// its caption plus 32 pixels wide.
    public static List<Rectangle> TitleAreas(IReadOnlyList<MenuBarMenu> menus, Func<string, int> measure)
    {
        var areas = new List<Rectangle>();
        int x = 0;
        foreach (var menu in menus)
        {
            // Example: a caption measuring 40 pixels gives a 72-pixel block, and the next block
            // starts at x = 72.
            int width = measure(menu.Title) + 32;
            // Blocks sit one pixel down, so their bottom edge is at y = 17.
            areas.Add(new Rectangle(x, 1, width, Height));
            x += width;
        }
        return areas;
    }

    /// An open menu's own bounds beneath its title block: Padding pixels plus
    /// ItemHeight pixels a row high, and at least 20 pixels each way.
    public static Rectangle MenuArea(Rectangle title, MenuBarMenu menu, Func<string, int> measure)
    {
        // DefaultIfEmpty keeps Max from throwing on a menu with no items, and the floor of 20 then
        // sets the width. Example: a widest caption of 50 gives 50 + 14 + 10 = 74.
        int width = Math.Max(20, menu.Items.Select(item => measure(item.Title) + TextIndent + 10).DefaultIfEmpty(0).Max());
        // The menu tucks two pixels under its title block, so with the title at y = 1 it starts at
        // y = 15. Three items give 6 + 3 × 14 = 48 pixels.
        return new Rectangle(title.X, title.Y + Height - 2, width, Math.Max(20, Padding + menu.Items.Count * ItemHeight));
    }

    /// A submenu's own bounds off its parent item at <c>item</c>. It overlaps
    /// the parent menu's <c>menu</c> right edge by ten pixels and starts at
    /// the item's row.
    public static Rectangle SubmenuArea(Rectangle menu, int item, IReadOnlyList<MenuBarItem> items, Func<string, int> measure)
    {
        int width = Math.Max(20, items.Select(i => measure(i.Title) + TextIndent + 10).DefaultIfEmpty(0).Max());
        // Parent row i starts at menu.Y + i × 14, so the submenu's top lines up with that row.
        return new Rectangle(menu.Right - 10, menu.Y + item * ItemHeight, width, Math.Max(20, Padding + items.Count * ItemHeight));
    }

    /// The row under <c>at</c> within an area of <c>count</c> items, else -1.
    public static int ItemAt(Rectangle area, int count, Point at)
    {
        if (!area.Contains(at))
        {
            return -1;
        }
        // Adding 12 and taking one row off maps offsets 0 and 1 to -1. A plain (offset - 2) / 14
        // would give 0 there under truncating division. Offsets 2 to 15 are row 0 and 16 to 29 are
        // row 1.
        int row = (at.Y - area.Y + 12) / ItemHeight - 1;
        // The padding below the last row hits nothing.
        return row is < 0 || row >= count ? -1 : row;
    }

    /// Appears on pointer motion near the bar, tracks the open menu and the
    /// submenu under the pointer, and opens or selects on clicks. A submenu
    /// row's activation closes the menus at once. Returns whether the bar
    /// owns the pointer. The Y &lt; 22 zone covers the title row's 16
    /// pixels plus a six-pixel underhang.
    public bool Update(
        IWindowHost host,
        IReadOnlyList<MenuBarMenu> menus,
        Func<string, int> measure,
        MouseState mouse,
        MouseState previous,
        long now)
    {
        var at = new Point(mouse.X, mouse.Y);
        var titles = TitleAreas(menus, measure);
        // The areas come from the state left by the previous call. This call's clicks change _open
        // only after hit testing.
        var menuArea = _open is { } o ? MenuArea(titles[o], menus[o], measure) : Rectangle.Empty;
        // The stored submenu index is rechecked against the current items, because menus arrives
        // fresh with each call.
        var submenu = _open is { } oo && _sub is { } ss && ss < menus[oo].Items.Count ? menus[oo].Items[ss].Submenu : null;
        // _sub always has a value when submenu is non-null.
        var submenuArea = submenu != null ? SubmenuArea(menuArea, _sub!.Value, submenu, measure) : Rectangle.Empty;
        // The original keeps an open menu open while the pointer is over it or
        // the bar, with a five-and-a-half-second idle timeout before it hides.
        // A submenu counts as over the menu.
        bool overBar = at.Y < 22;
        // | binds tighter than &&, so the _open check guards both tests. The six-pixel inflate
        // gives slack around each box.
        bool overMenu = _open != null && Inflate(menuArea, 6).Contains(at) | (submenu != null && Inflate(submenuArea, 6).Contains(at));
        if (overBar | overMenu)
        {
            IsVisible = true;
            _hideAt = now + HideAfter;
        }
        else if (IsVisible && now >= _hideAt)
        {
            // Hiding closes the open menu. The submenu goes with it at the next call, since it
            // needs _open.
            IsVisible = false;
            _open = null;
        }
        if (!IsVisible)
        {
            // A hidden bar ignores clicks and leaves the pointer to whatever lies beneath.
            return false;
        }
        // Only the 16-pixel title row picks a title. The underhang down to y = 22 keeps the bar
        // alive without choosing one. Past the last block, FindIndex gives -1.
        int hoveredTitle = at.Y < Height ? titles.FindIndex(area => area.X <= at.X && at.X < area.Right) : -1;
        // Probe the submenu before the root item: where the two overlap, the
        // submenu wins.
        int hoveredSubItem = submenu != null ? ItemAt(submenuArea, submenu.Count, at) : -1;
        // The root item is suppressed while the submenu has the pointer.
        int hoveredItem = hoveredSubItem < 0 && _open is { } hi ? ItemAt(menuArea, menus[hi].Items.Count, at) : -1;
        // A sound tracks the pointer onto a new item.
        if ((hoveredItem >= 0 && hoveredItem != _hovered) || (hoveredSubItem >= 0 && hoveredSubItem != _subHovered))
        {
            // _hovered and _subHovered are stored below, so the sound plays once per entry rather
            // than every frame.
            host.PlaySound("HLight5.wav");
        }
        if (hoveredItem >= 0 && _open is { } open)
        {
            // A root item without a submenu closes the open submenu. Leaving the root menu leaves
            // _sub alone, so the pointer can cross into the submenu.
            _sub = menus[open].Items[hoveredItem].Submenu != null ? hoveredItem : null;
        }
        _hovered = hoveredItem;
        _subHovered = hoveredSubItem;

        // Edges come from the previous state, so a held button presses once and releases once.
        bool pressed = mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released;
        bool released = mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed;
        // Pressing the title that is already open leaves it open; it does not toggle.
        if (pressed)
        {
            // A press on a title other than the open one opens its menu; a
            // press off the bar and the open menu closes it.
            if (hoveredTitle >= 0 && hoveredTitle != _open)
            {
                _open = hoveredTitle;
                host.PlaySound("selectx.wav");
            }
            else if (!(overMenu || hoveredTitle >= 0))
            {
                // A press on the underhang or the slack around a menu keeps the menu open.
                _open = null;
            }
        }
        else
        {
            // A press-drag along the title row switches the open menu.
            if (mouse.LeftButton == ButtonState.Pressed && hoveredTitle >= 0 && _open != null)
            {
                // Dragging only switches menus that are already open, and plays no sound.
                _open = hoveredTitle;
            }
            // Item activation lands on release, closing the menus before the
            // item acts. A submenu item always activates; a root item does so
            // only when it has no submenu of its own.
            if (released && submenu != null && hoveredSubItem >= 0)
            {
                // The item is taken before the state is cleared. The clearing comes before Act, so
                // the action sees OpenMenu as null.
                var item = submenu[hoveredSubItem];
                _open = null;
                _sub = null;
                _hovered = -1;
                _subHovered = -1;
                item.Act();
            }
            else if (released && _open is { } openMenu && hoveredItem >= 0 && menus[openMenu].Items[hoveredItem].Submenu == null)
            {
                var item = menus[openMenu].Items[hoveredItem];
                _open = null;
                _sub = null;
                _hovered = -1;
                item.Act();
            }
        }
        // No submenu outlives its menu.
        if (_open == null)
        {
            _sub = null;
        }
        // Ownership follows the pointer's position, not whether a click was handled.
        return overBar | overMenu;
    }

    /// Draws the bar when visible. The frame pieces come first, then the title
    /// captions and the clock, then an open menu and its hovered submenu.
    public void Draw(SpriteBatch batch, IWindowHost host, IReadOnlyList<MenuBarMenu> menus, int screenWidth, DateTime clock, bool twentyFourHours = true)
    {
        if (!IsVisible)
        {
            return;
        }
        var graphics = host.Graphics;
        // The sheet and fonts are used unchecked, so callers must first see IsAvailable return
        // true.
        var sheet = graphics.Sheet("PULLDV", "MPALETTE", "DATA", complex: true);
        var white = graphics.Font("FONT01V", "MPALETTE");
        var blue = graphics.Font("FONT02V", "MPALETTE");
        // The bar's frame: the left pieces, a middle run every ten pixels,
        // then the right pieces.
        void Panel(int sprite, int x, int y) => sheet.Draw(batch, sprite, x, y, Color.White);
        Panel(1, 0, 0); Panel(4, 0, 6); Panel(7, 0, 10);
        // Middle pieces run every ten pixels from x = 10 to screenWidth - 10 inclusive, in bands
        // at y = 0, 6 and 10. At 800 wide the last one lands at 790, where the right pieces then
        // draw over it.
        for (int x = 10; x <= screenWidth - 10; x += 10) { Panel(2, x, 0); Panel(5, x, 6); Panel(8, x, 10); }
        Panel(3, screenWidth - 10, 0); Panel(6, screenWidth - 10, 6); Panel(9, screenWidth - 10, 10);
        var titles = TitleAreas(menus, text => white.Measure(text).Width);
        for (int i = 0; i < menus.Count; i++)
        {
            var area = titles[i];
            // Captions centre in their block, and integer division drops any odd pixel.
            white.Draw(batch, menus[i].Title,
                new Vector2(area.X + (area.Width - white.Measure(menus[i].Title).Width) / 2,
                            area.Y + (Height - white.LineHeight) / 2));
        }
        // The clock, in the chosen hour format (the 12/24-hour time setting).
        string time = clock.ToString(twentyFourHours ? "HH:mm" : "hh:mm tt", CultureInfo.InvariantCulture);
        // Invariant culture keeps the AM/PM designator the same across locales. The longer 12-hour
        // string starts 20 pixels further left.
        white.Draw(batch, time, new Vector2(screenWidth - (twentyFourHours ? 45 : 65), 1 + (Height - white.LineHeight) / 2));
        if (_open is not { } openTitle)
        {
            return;
        }
        var menu = menus[openTitle];
        var menuArea = MenuArea(titles[openTitle], menu, text => white.Measure(text).Width);
        DrawMenu(batch, sheet, white, blue, menuArea, menu.Items, _hovered);
        // This is the same bounds check as in Update.
        if (_sub is { } hoveredSub && hoveredSub < menu.Items.Count && menu.Items[hoveredSub].Submenu is { } submenu)
        {
            DrawMenu(batch, sheet, white, blue, SubmenuArea(menuArea, hoveredSub, submenu, text => white.Measure(text).Width), submenu, _subHovered);
        }
    }

    /// One menu rectangle's frame and item captions (shared by an open menu
    /// and its hovered submenu).
    private static void DrawMenu(SpriteBatch batch, SpriteAtlas sheet, TextRenderer white, TextRenderer blue, Rectangle area, IReadOnlyList<MenuBarItem> items, int hovered)
    {
        void Panel(int sprite, int x, int y) => sheet.Draw(batch, sprite, x, y, Color.White);
        Panel(1, area.X, area.Y);
        // The menu box uses the same pieces as the bar, sized to the area, starting with the top
        // edge.
        for (int x = 10; x <= area.Width - 10; x += 10) Panel(2, area.X + x, area.Y);
        // The body pieces repeat every four pixels down the menu.
        for (int y = 6; y <= area.Height - 6; y += 4)
        {
            Panel(4, area.X, area.Y + y);
            for (int x = 10; x <= area.Width - 10; x += 10) Panel(5, area.X + x, area.Y + y);
        }
        // The bottom band sits at Height - 6 and draws over the last body band. Example: a height
        // of 48 gives body bands at 6, 10, …, 42, and the bottom band also at 42.
        Panel(7, area.X, area.Y + area.Height - 6);
        for (int x = 10; x <= area.Width - 10; x += 10) Panel(8, area.X + x, area.Y + area.Height - 6);
        // The right column goes last so that it covers the middle pieces at the same x.
        Panel(3, area.Right - 10, area.Y);
        for (int y = 6; y <= area.Height - 6; y += 4) Panel(6, area.Right - 10, area.Y + y);
        Panel(9, area.Right - 10, area.Y + area.Height - 6);
        // Item captions print white, the hovered one blue, indented from the
        // left frame edge. A checked item carries sprite 10 at its row.
        for (int i = 0; i < items.Count; i++)
        {
            var colour = i == hovered ? blue : white;
            // Text sits four pixels into its row, while ItemAt's band for row i starts two pixels
            // in.
            int y = area.Y + 4 + i * ItemHeight;
            colour.Draw(batch, items[i].Title, new Vector2(area.X + TextIndent, y));
            // A submenu marker and the check sprite never share a row.
            if (items[i].Submenu != null)
            {
                // Submenu items carry a '+' marker near their right edge.
                white.Draw(batch, "+", new Vector2(area.Right - 10, y));
            }
            else if (items[i].Checked?.Invoke() == true)
            {
                Panel(10, area.X, y);
            }
        }
    }

    /// Grows <c>area</c> by <c>by</c> pixels on each side.
    private static Rectangle Inflate(Rectangle area, int by)
        => new(area.X - by, area.Y - by, area.Width + by * 2, area.Height + by * 2);
}
