using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;
using BrileRel.Content.Settings;
using BrileRel.Formats;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The Folder Locations dialog: the game data, savegames, screenshots and music folders the settings point at, each with a browse button, and a clear button for all but the game data.</summary>
internal sealed class FolderSettingsWindow(GameConfig config, Action<GameConfig> apply, Action back,
	string defaultSaves, string defaultScreenshots, Action restart = null) : UiWindow
{
	/// <summary>
	/// Config is replaced on every Apply, and the rows are rebuilt from it on every draw, so they
	/// show the latest choice.
	/// </summary>
	public GameConfig Config { get; private set; } = config;

	public static readonly Point Size = new(420, 240);
	public override string Title => UiText.Get("folders_window.caption", "Folder Locations");
	public override bool UsesResizableLook => true;

	/// <summary>
	/// Any other folders dialog counts as this one.
	/// </summary>
	public override bool IsSameAs(UiWindow other) => other is FolderSettingsWindow;

	public override Vector2? DefaultPosition => new(0.5f, 0.25f);
	public override Vector2? FullscreenPosition => new(0.5f, 0.25f);

	/// <summary>
	/// The panel form is used whenever the resizable look is available; otherwise the window is
	/// shown through Rows.
	/// </summary>
	public override bool IsFullscreen(IWindowHost host) => ResizablePanels.IsAvailable(host);
	public override Point FullscreenSize => Size;

	private readonly ResizablePanels _panels = new();
	/// <summary>
	/// The host is recorded whenever panels or rows are built. Until then, browse and report
	/// windows are not opened, since each call checks it for null.
	/// </summary>
	private IWindowHost _host;

	/// <summary>Each folder row: its label, the path shown, the tooltip, and its browse and clear actions.</summary>
	private List<(string Label, string PathText, string Tooltip, Action Browse, Action Reset)> Folders()
	{
		// An unset savegames or screenshots folder shows the default one.
		var savegames = Config.Savegames is { Length: > 0 } value ? value : defaultSaves;
		var screenshots = Config.Screenshots is { Length: > 0 } shot ? shot : defaultScreenshots;
		// For an unset music folder, this text serves as both the path shown and the tooltip.
		var none = Tip("not_specified", "No folder location specified yet!");
		return
		[
			(UiText.Get("folders_window.data_label", "TH Data"), Config.ThemeHospitalInstall, Tip("browse_data", "Browse for another location of a Theme Hospital installation. ( Current location: %1% )", Config.ThemeHospitalInstall),
				() => Browse("new_th_location", "Here you can specify a new Theme Hospital installation directory.", ChooseData), null),
			(UiText.Get("folders_window.savegames_label", "Saves"), savegames, Tip("browse_saves", "Browse for another location for your Saved Games directory ( Current location: %1% ) ", savegames),
				() => Browse("savegames_location", "Select the directory you want to use for Saves", ChooseSaves),
				// Clearing the folder sets it back to the default.
				() => Apply(Config with { Savegames = string.Empty })),
			(UiText.Get("folders_window.screenshots_label", "Screenshots"), screenshots, Tip("browse_screenshots", "Browse for another location for your Screenshots directory ( Current location: %1% ) ", screenshots),
				() => Browse("screenshots_location", "Select the directory you want to use for Screenshots",
					path => Apply(Config with { Screenshots = path })),
				() => Apply(Config with { Screenshots = string.Empty })),
			// Clearing the music folder also turns own music off.
			(UiText.Get("folders_window.music_label", "Music"), Config.AudioMusic is { Length: > 0 } music ? music : none, Config.AudioMusic.Length > 0 ? Tip("browse_music", "Browse for another location for your Music directory ( Current location: %1% ) ", Config.AudioMusic) : none,
				() => Browse("music_location", "Select the directory you want to use for your Music.", ChooseMusic),
				() => Apply(Config with { AudioMusic = string.Empty, PlayOwnMusic = false })),
		];
	}

	/// <summary>Opens a folder browser showing the instruction text under <paramref name="instruction"/>.</summary>
	private void Browse(string instruction, string fallback, Action<string> chosen)
		=> _host?.Open(new DirectoryBrowserWindow(UiText.Get("folders_window." + instruction, fallback), chosen));

	/// <summary>Keeps the changed settings and hands them on.</summary>
	private void Apply(GameConfig changed)
	{
		// Config is set before apply runs, so the next rebuild shows the change whatever the
		// callback does.
		Config = changed;
		apply(changed);
	}

	/// <summary>A chosen savegames folder, taken as it is.</summary>
	internal void ChooseSaves(string path) => Apply(Config with { Savegames = path });

	/// <summary>A chosen Theme Hospital install: one that cannot be opened is refused with the reason, otherwise it is kept and the restart follows.</summary>
	internal void ChooseData(string path)
	{
		// A refused install leaves the settings as they were, and no restart happens.
		if (!ThemeHospitalInstall.TryOpen(path, out _, out var reason))
		{
			_host?.Open(new InformationWindow([reason]));
			return;
		}
		Apply(Config with { ThemeHospitalInstall = path });
		// The restart runs only after the new path is applied. With no restart action, the path is
		// just kept.
		restart?.Invoke();
	}

	/// <summary>A chosen music folder: one with a problem is reported, and the folder is cleared with own music off; otherwise it is kept with own music on.</summary>
	internal void ChooseMusic(string path)
	{
		var problem = SettingsDialog.MusicFolderProblem(path);
		if (problem != null)
		{
			// The problem text is split on "//" into lines, each trimmed, with empty parts
			// dropped. For example, "A // B //" gives two lines.
			if (_host is { } host) host.Open(new InformationWindow(problem.Split("//").Select(part => part.Trim()).Where(part => part.Length > 0).ToList()));
			// Any earlier music folder is cleared too, not only the rejected one.
			Apply(Config with { AudioMusic = string.Empty, PlayOwnMusic = false });
			return;
		}
		Apply(Config with { AudioMusic = path, PlayOwnMusic = true });
	}

	/// <summary>The heading, a row per folder with its browse and clear buttons, and Back at the foot.</summary>
	private List<DialogPanel> Panels(IWindowHost host)
	{
		// The panels are built again on every draw, click, tooltip and button search, so they
		// always follow Config.
		_host = host;
		List<DialogPanel> panels =
		[
			DialogPanel.Title(new(110, 10, 200, 20), Title),
		];
		// The four folders sit at y 50, 75, 100 and 125. Back then lands at 165 and, being 40
		// high, ends at 205 within the 240-high dialog.
		var row = 50;
		foreach (var (label, path, tooltip, browse, reset) in Folders())
		{
			panels.Add(DialogPanel.Caption(new(20, row, 130, 20), label));
			// The game data row has no clear button, so its path button widens to end at 400. The
			// others end at 380, where the X starts.
			var buttonWidth = reset == null ? 240 : 220;
			panels.Add(DialogPanel.Button(new(160, row, buttonWidth, 20), path, _ => browse(), tooltip, false));
			// The clear button sits at the dialog's right edge.
			if (reset != null)
				panels.Add(DialogPanel.Button(new(380, row, 20, 20), "X", _ => reset(),
					UiText.Get("tooltip.folders_window.clear_directory", "Clear current directory selection"), false));
			row += 25;
		}
		panels.Add(DialogPanel.Button(new(50, row + 15, 320, 40), UiText.Get("folders_window.back", "Back"), _ =>
		{
			// This window closes before back runs.
			host.Close(this);
			back();
		}, UiText.Get("tooltip.folders_window.back", "Close this menu and go back to the Settings Menu"), false));
		return panels;
	}

	public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
		=> _panels.Draw(batch, host, origin, Size, Panels(host), mouse);

	public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
		=> _panels.Mouse(host, Panels(host), local, mouse, previous);

	public override string FullscreenTooltip(IWindowHost host, Point local)
		=> ResizablePanels.Tooltip(Panels(host), local);

	public override Point? FindFullscreenButton(IWindowHost host, string text, int nth)
		=> ResizablePanels.FindButton(Panels(host), text, nth);

	/// <summary>A tooltip text from the folders window's tooltip keys.</summary>
	internal static string Tip(string name, string fallback, params object[] args) => UiText.Format("tooltip.folders_window." + name, fallback, args);

	public override IEnumerable<WindowRow> Rows(IWindowHost host)
	{
		_host = host;
		foreach (var (label, path, tooltip, browse, reset) in Folders())
			if (reset is not null)
				yield return WindowRow.Of(
					new WindowCell(label),
					WindowCell.Button(path, browse) with { Tooltip = tooltip },
					WindowCell.Button("X", reset));
			else
				yield return WindowRow.Of(
					new WindowCell(label),
					WindowCell.Button(path, browse) with { Tooltip = tooltip });
		// A gap before Back, as in the panel form.
		yield return WindowRow.Gap;
		yield return WindowRow.Of(WindowCell.Button(UiText.Get("folders_window.back", "Back"), () =>
		{
			// This window closes before back runs, as in the panel form.
			host.Close(this);
			back();
		}));
	}
}
