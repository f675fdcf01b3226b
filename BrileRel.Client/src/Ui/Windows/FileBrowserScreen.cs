using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The Save and Load chooser: a list of savegames sortable by name or by last change, with a scrollbar, Back and confirm buttons, and a name box when saving.</summary>
internal sealed class FileBrowserScreen
{
	/// <summary>The size of the chooser.</summary>
	public static readonly Point Size = new(450, 380);

	private readonly ResizablePanels _panels = new();
	private static readonly Color ScrollbarColour = new(164, 156, 208);

	private const int RowHeight = 14;
	private const int HeaderHeight = 15;
	private const int ScrollbarWidth = 20;
	private const int ListX = 5, ListY = 35;
	private static int ListHeight(bool saving) => saving ? 265 : 295;
	/// <summary>
	/// The list height is cut down to whole rows and the header is taken off. Saving: 265 becomes
	/// 252, and (252 - 15) / 14 gives 16 rows. Loading: 295 becomes 294, giving 19 rows.
	/// </summary>
	private static int VisibleRows(bool saving)
		=> (ListHeight(saving) - ListHeight(saving) % RowHeight - HeaderHeight) / RowHeight;
	/// <summary>
	/// The width is 450 - 10 - 20 = 420, so the scrollbar starts at x 425.
	/// </summary>
	private static Rectangle ListArea(bool saving)
		=> new(ListX, ListY, Size.X - 10 - ScrollbarWidth, ListHeight(saving) - ListHeight(saving) % RowHeight);

	private int _first;
	private bool _descending = true;
	private bool _byName;

	/// <summary>The savegames in the list's order: by when each was last written, or by name, either way turned about when descending.</summary>
	public List<(string Path, string Name)> Sorted(IReadOnlyList<(string Path, string Name)> games)
	{
		// Date order reads each file's last write time again on every call. Names compare ignoring
		// case in the current culture.
		IEnumerable<(string, string)> ordered = _byName
			? games.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase)
			: games.OrderBy(game => File.GetLastWriteTimeUtc(game.Path));
		// Descending is the ascending order reversed, so ties also come out reversed.
		if (_descending)
			ordered = ordered.Reverse();
		return [.. ordered];
	}

	/// <summary>The heading clicked again turns its own order about; the other heading sorts names ascending and dates descending.</summary>
	private void SortBy(bool byName)
	{
		// Clicking the same heading flips the order. Switching to names starts ascending, and
		// switching to dates starts descending. The list goes back to the top either way.
		_descending = byName == _byName ? !_descending : !byName;
		_byName = byName;
		_first = 0;
	}

	/// <summary>The chooser's panels: title, sort headings, Back and confirm buttons, and the name box when saving.</summary>
	public List<DialogPanel> Panels(string title, bool saving, string typed, bool typing, string okLabel,
		Action back, Action ok, Action startTyping)
	{
		var list = ListArea(saving);
		// (450 - 270) / 3 = 60 leaves equal 60-pixel gaps left of Back, between the two buttons,
		// and right of confirm.
		var gap = (Size.X - 270) / 3;
		List<DialogPanel> panels =
		[
			DialogPanel.Title(new((Size.X - 190) / 2, 10, 190, 20), title),
			// The two sort headings sit along the list's top edge.
			DialogPanel.Button(new(list.X + 1, list.Y + 1, list.Width - 170 + ScrollbarWidth, 13),
				UiText.Get("menu_list_window.name", "Name"), _ => SortBy(byName: true),
				UiText.Get("tooltip.menu_list_window.name", "Click here to sort the list by name")),
			DialogPanel.Button(new(list.X + list.Width - 169 + ScrollbarWidth, list.Y + 1, 150, 13),
				UiText.Get("menu_list_window.save_date", "Last Modified"), _ => SortBy(byName: false),
				UiText.Get("tooltip.menu_list_window.save_date", "Click here to sort the list by last modification date")),
			// Back and confirm sit side by side below the list.
			DialogPanel.Button(new(gap, 340, 135, 30), UiText.Get("menu_list_window.back", "Back"), _ => back(),
				UiText.Get("tooltip.menu_list_window.back", "Close this window")),
			DialogPanel.Button(new(Size.X - 135 - gap, 340, 135, 30), okLabel, _ => ok(),
				UiText.Get("tooltip.menu_list_window.ok", "Confirm choice")),
		];
		if (saving)
			panels.Add(new(new(5, 310, Size.X - 10, 17), typing ? typed + "_" : typed is { Length: > 0 } name ? name : UiText.Get("save_game_window.new_save_game", "New Savegame"), DialogPanel.TextboxColour,
				true, _ => startTyping(), UiText.Get("tooltip.save_game_window.new_save_game", "Enter name for a new savegame"), true,
				ResizableLook.Title, DialogPanel.CaptionColour, false));
		return panels;
	}

	/// <summary>Draws the chooser at <paramref name="origin"/>: its panels, the visible savegame rows with name and date, and the scrollbar beside the list.</summary>
	public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse,
		IReadOnlyList<DialogPanel> panels, IReadOnlyList<(string Path, string Name)> games, bool saving, string selected)
	{
		_panels.Draw(batch, host, origin, Size, panels, mouse);
		var look = host.Graphics.Resizable;
		var font = ResizablePanels.Font(host);
		var list = ListArea(saving);
		var nameWidth = list.Width - 150;
		var visible = VisibleRows(saving);
		// Clamped here because the list may have shrunk since the last draw. Max keeps the upper
		// bound at least 0, since Math.Clamp throws when max is below min.
		_first = Math.Clamp(_first, 0, Math.Max(0, games.Count - visible));
		// The mouse position is made relative to the chooser, as RowAt expects.
		var hover = RowAt(new Point(mouse.X, mouse.Y) - origin, games.Count, saving);
		for (var row = 0; row < visible && _first + row < games.Count; row++)
		{
			// A row under the mouse, or the selected one, is highlighted.
			var (path, name) = games[_first + row];
			var area = new Rectangle(origin.X + list.X, origin.Y + list.Y + HeaderHeight + row * RowHeight, list.Width, RowHeight);
			if ((_first + row) == hover || string.Equals(path, selected, StringComparison.OrdinalIgnoreCase))
				look.DrawBevel(batch, area, ScrollbarColour, false);
			font.Draw(batch, ResizableLook.ClipLine(name, nameWidth, text => font.Measure(text).Width), new(area.X + 2, area.Y + 1), 1);
			var written = File.GetLastWriteTime(path);
			var month = host.Texts?.String(6, written.Month) ?? written.ToString("MMM", CultureInfo.InvariantCulture);
			var date = string.Create(CultureInfo.InvariantCulture, $"{written.Day} {month} {written:yyyy HH:mm:ss}");
			font.Draw(batch, date, new(area.X + list.Width - 140, area.Y + 1), 1);
		}
		// The scrollbar, with a thumb sized and placed for the visible rows among the whole list.
		var bar = new Rectangle(origin.X + list.Right, origin.Y + list.Y, ScrollbarWidth, list.Height);
		look.DrawBevel(batch, bar, ResizableLook.PanelDefault, true);
		if (games.Count > 0)
		{
			// For example, 19 visible of 38 games on the 294-pixel bar gives a 147-pixel thumb. It
			// is never under 10.
			var thumb = Math.Max(10, bar.Height * Math.Min(visible, games.Count) / games.Count);
			// With every game shown the thumb stays at the top, which also avoids dividing by
			// zero.
			var position = games.Count <= visible ? 0 : (bar.Height - thumb) * _first / (games.Count - visible);
			look.DrawBevel(batch, new(bar.X + 1, bar.Y + position, bar.Width - 2, thumb), ScrollbarColour, false);
		}
	}

	/// <summary>Handles the mouse at <paramref name="local"/>: the wheel scrolls three rows a notch, a click on the scrollbar pages the list, and a click on a row returns its index.</summary>
	public int? Mouse(IWindowHost host, Point local, MouseState mouse, MouseState previous,
		IReadOnlyList<DialogPanel> panels, int count, bool saving)
	{
		// Panels take the mouse first, so the headings and buttons act before the list is checked.
		_panels.Mouse(host, panels, local, mouse, previous);
		var visible = VisibleRows(saving);
		// Any wheel change scrolls three rows, whatever its size. Wheel up moves toward the top.
		if (mouse.ScrollWheelValue != previous.ScrollWheelValue)
			_first = Math.Clamp(_first - Math.Sign(mouse.ScrollWheelValue - previous.ScrollWheelValue) * 3, 0, Math.Max(0, count - visible));
		// A click counts on the frame the left button is let go.
		if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed)
			return null;
		// A click on the scrollbar pages the list up or down, by which side of the thumb it falls on.
		var list = ListArea(saving);
		// This rectangle is in local coordinates, unlike the one in Draw, which adds the origin.
		var bar = new Rectangle(list.Right, list.Y, ScrollbarWidth, list.Height);
		// Paging happens only when the list overflows, which also keeps count - visible above zero
		// below.
		if (bar.Contains(local) && count > visible)
		{
			var thumb = Math.Max(10, list.Height * visible / count);
			// The position includes list.Y so it compares directly with local.Y.
			var position = list.Y + (list.Height - thumb) * _first / (count - visible);
			_first = Math.Clamp(_first + (local.Y < position ? -visible : visible), 0, count - visible);
			return null;
		}
		return RowAt(local, count, saving);
	}

	/// <summary>The savegame index of the row under <paramref name="local"/>, if any.</summary>
	public int? RowAt(Point local, int count, bool saving)
	{
		var list = ListArea(saving);
		// The row area starts below the header, so a click on a heading never picks a row.
		var rows = new Rectangle(list.X, list.Y + HeaderHeight, list.Width, VisibleRows(saving) * RowHeight);
		if (!rows.Contains(local)) return null;
		var row = _first + (local.Y - rows.Y) / RowHeight;
		// A click on an empty row below the last game gives null.
		return row < count ? row : null;
	}
}
