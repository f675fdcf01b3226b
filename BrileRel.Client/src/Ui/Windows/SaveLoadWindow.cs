/*
 * Lists save files and lets the player save or load, drawn as a fullscreen file browser when
 * resizable panels are available and as rows of window cells otherwise. Games() collects files
 * from the store directory, the quick save, the Autosaves subfolder and, when loading, the
 * original game's folder, with the newest first. Typed names come in through Capture and Type.
 * Return leaves the name in _pendingSave, and the next FullscreenMouse or Rows call acts on it.
 * The save and load delegates report success, and the window closes itself only when they return
 * true.
 */
using BrileRel.Content.Saves;
using BrileRel.Content.Settings;
using BrileRel.Sim.Calendar;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System.IO;

#nullable enable

namespace BrileRel.Client.Ui.Windows;

/// <summary>The save/load files: the player's own games, the ones from the original game, the
/// autosaves. Saving offers a typed name or the in-game date; an existing save is overwritten only
/// once confirmed.</summary>
/// <param name="save">Saves the current game to the path; false when nothing was saved.</param>
/// <param name="load">Loads a save; false when it could not be loaded.</param>
/// <param name="originalSaves">The folder of the original game's save files, if its data is here.</param>
internal sealed class SaveLoadWindow(SaveGameStore store, bool saving,
    Func<string, bool> save, Func<string, bool> load, string? originalSaves = null)
    : UiWindow,
        ITextInputWindow,
        IKeyCaptureWindow
{
    /// <summary>
    /// Caps the typed characters. Extension is added later, so a full name gives a 44-character
    /// file name.
    /// </summary>
    public const int MaxNameLength = 40;

    /// <summary>
    /// While true, IsCapturing tells the host to route keys here and Type accepts characters.
    /// </summary>
    private bool _typing;
    private string _name = string.Empty;
    private readonly FileBrowserScreen _browser = new FileBrowserScreen();

    /// <summary>The save the player last clicked in the browser.</summary>
    private string? _selected;
    /// <summary>
    /// Capture has no host to save with, so Return only records the file name here. The next mouse
    /// or Rows pass saves it and clears it.
    /// </summary>
    private string? _pendingSave;
    /// <summary>
    /// In the row view, the path whose row shows the confirming button instead of the plain
    /// Overwrite button.
    /// </summary>
    private string? _confirmOverwrite;

    public override bool UsesResizableLook => true;
    public string TypedName => _name;
    public bool IsCapturing => _typing;

    public void Capture(Hotkey key)
    {
        // Keys are matched by name, and any other key is ignored.
        switch (key.Key)
        {
            case "escape":
                _typing = false;
                return;
            case "backspace":
                // Backspace on an empty name leaves it empty.
                _name = _name.Length > 0 ? _name[..^1] : _name;
                return;
            case "return":
                _typing = false;
                // The name is trimmed first, so "  May  " becomes "May.sav", and a name of only
                // spaces clears any pending save.
                _pendingSave = _name.Trim().Length > 0 ? _name.Trim() + Extension : null;
                return;
        }
    }

    public void Type(char character)
    {
        // Characters can arrive while not typing; they are dropped, as is anything past
        // MaxNameLength.
        if (!_typing || _name.Length >= MaxNameLength)
            return;
        // Only letters, digits and the listed punctuation are kept.
        if (!char.IsLetterOrDigit(character) && character is not (' ' or '-' or '_' or '(' or ')' or '+' or '.'))
            return;
        // A character that passed the list is still dropped if the platform forbids it in file
        // names.
        if (Array.IndexOf(Path.GetInvalidFileNameChars(), character) >= 0)
            return;
        _name += character;
    }

    /// <summary>
    /// When this is false, the host shows Rows instead of the browser.
    /// </summary>
    public override bool IsFullscreen(IWindowHost host) => ResizablePanels.IsAvailable(host);
    public override Point FullscreenSize => FileBrowserScreen.Size;
    public override Vector2? FullscreenPosition => new Vector2(0.5f, 0.25f);

    private List<DialogPanel> BrowserPanels(IWindowHost host)
    {
        string caption = saving
            ? UiText.Format("save_game_window.caption", "Save Game (%1%)", Extension)
            : UiText.Format("load_game_window.caption", "Load Game (%1%)", Extension);
        string button = saving
            ? UiText.Get("save_game_window.save_button", "Save")
            : UiText.Get("load_game_window.load_button", "Load");
        // The panels are rebuilt on each call, so the callbacks use the host passed in now.
        return _browser.Panels(caption, saving, _name, _typing, button,
            back: () => host.Close(this),
            ok: () => Confirm(host),
            startTyping: () => _typing = !_typing);
    }

    /// <summary>
    /// A typed name takes precedence over a selected row. When loading with nothing selected,
    /// nothing happens.
    /// </summary>
    private void Confirm(IWindowHost host)
    {
        if (saving && _name.Trim().Length > 0)
        {
            _typing = false;
            TrySave(host, Path.Combine(store.Directory, _name.Trim() + Extension));
            return;
        }
        if (_selected is not null)
        {
            Choose(host, _selected);
            return;
        }
        if (saving)
            host.Open(new InformationWindow([UiText.Get("save_game_window.missing_filename",
                "Please enter the name of the new save or select the save to overwrite.")]));
    }

    private void Choose(IWindowHost host, string path)
    {
        if (saving)
        {
            TrySave(host, path);
            return;
        }
        // A failed load leaves the window open.
        if (load(path))
            host.Close(this);
    }

    /// <summary>Saves over a file that is already there only once asked.</summary>
    private void TrySave(IWindowHost host, string path)
    {
        // An existing file is only saved over from the confirmation's callback, and the window
        // closes only if that save succeeds.
        if (File.Exists(path))
            host.Open(new ConfirmWindow(
                UiText.Get("confirmation.overwrite_save", "A game has already been saved there. Are you sure you want to overwrite it?"),
                () => { if (save(path)) host.Close(this); }));
        else if (save(path))
            host.Close(this);
    }

    /// <summary>
    /// The list is gathered and sorted again on every draw.
    /// </summary>
    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse) =>
        _browser.Draw(batch, host, origin, mouse, BrowserPanels(host), _browser.Sorted(new List<(string Path, string Label)>(Games())), saving, _selected);

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        // This is the same sorted list Draw uses, so row indices from the browser match these
        // entries.
        var games = _browser.Sorted(new List<(string Path, string Label)>(Games()));
        // When saving and not typing, hovering a row copies that save's name into _name, so OK
        // would target it, and an existing file still asks for confirmation.
        if (saving && _browser.RowAt(local, games.Count, saving) is { } hovered
            && !_typing)
            _name = Path.GetFileNameWithoutExtension(games[hovered].Path);
        if (_browser.Mouse(host, local, mouse, previous, BrowserPanels(host), games.Count, saving) is { } clicked)
        {
            host.PlaySound("selectx.wav");
            // A click both selects the row and acts on it at once: it loads the file, or tries to
            // save over it.
            _selected = games[clicked].Path;
            Choose(host, games[clicked].Path);
        }
        // Handles a Return press from Capture now that a host is available.
        if (saving && _pendingSave is { } name)
        {
            _pendingSave = null;
            TrySave(host, Path.Combine(store.Directory, name));
        }
    }
    public override string? FullscreenTooltip(IWindowHost host, Point local) => ResizablePanels.Tooltip(BrowserPanels(host), local);
    public override Point? FindFullscreenButton(IWindowHost host, string text, int nth) => ResizablePanels.FindButton(BrowserPanels(host), text, nth);

    public override string Title => saving
        ? UiText.Label("save_game_window.caption", "Save game")
        : UiText.Label("load_game_window.caption", "Load game");
    /// <summary>
    /// Any other SaveLoadWindow counts as the same window, whether it saves or loads.
    /// </summary>
    public override bool IsSameAs(UiWindow other) => other is SaveLoadWindow;

    /// <summary>When saving, the name and save-as rows; then every save with when it was saved and a
    /// button to load or overwrite it.</summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        // In the row view, an existing file is not saved over. Instead, _confirmOverwrite arms
        // that row's confirming button.
        if (saving && _pendingSave is { } pendingName)
        {
            _pendingSave = null;
            string path = Path.Combine(store.Directory, pendingName);
            if (File.Exists(path))
                _confirmOverwrite = path;
            else if (save(path))
            {
                host.Close(this);
                // Nothing more is yielded once the window has closed.
                yield break;
            }
        }
        if (saving)
        {
            // Naming the save: clicking the name opens it up for typing and closes again, Return keeps it.
            yield return WindowRow.Of(WindowCell.Button(
                _typing ? "Name: " + _name + "_" :
                _name.Length > 0 ? "Name: " + _name + " (click to edit, Return to save)" : "Type a name for a new save",
                () => _typing = !_typing, enabled: true, highlight: _typing));

            // With the default text, day 12 of month 3 of year 1 gives "Year 1 month 3 day
            // 12.sav".
            GameDate date = host.Simulation.Date;
            string name = UiText.Format("brilerel.save_game.file_name", "Year %1% month %2% day %3%",
                date.Year, date.Month, date.Day) + Extension;
            yield return WindowRow.Of(WindowCell.Button(UiText.Format("brilerel.save_game.save_as", "Save as \"%1%\"", name),
                () => { if (save(Path.Combine(store.Directory, name))) host.Close(this); }));
            yield return WindowRow.Gap;
        }

        // Rows keep Games() order, newest first; the browser's own Sorted ordering is not applied
        // here.
        var games = new List<(string Path, string Label)>(Games());
        if (games.Count == 0)
        {
            yield return WindowCell.Line(UiText.Get("brilerel.save_game.none", "No saved games yet."));
            yield break;
        }
        yield return WindowRow.Of(UiText.Get("brilerel.save_game.name", "Saved game"),
            UiText.Get("brilerel.save_game.saved_at", "Saved at"), string.Empty);
        foreach ((string path, string description) in games)
        {
            // A fixed pattern and the invariant culture give the same timestamp text on every
            // system.
            string saved = File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm",
                System.Globalization.CultureInfo.InvariantCulture);
            // When loading, the button is Load. When saving, it is the confirming button for the
            // armed path, otherwise Overwrite, which only arms confirmation and is disabled for
            // the quick save.
            var action = !saving
                ? WindowCell.Button(UiText.Get("load_game_window.load_button", "Load"),
                    () => { if (load(path)) host.Close(this); })
                : _confirmOverwrite == path
                    ? WindowCell.Button(UiText.Get("brilerel.save_game.confirm_overwrite", "Sure? Overwrite"),
                        () => { _confirmOverwrite = null; if (save(path)) host.Close(this); })
                    : WindowCell.Button(UiText.Get("brilerel.save_game.overwrite", "Overwrite"),
                        () => _confirmOverwrite = path, enabled: path != store.QuickSavePath);
            yield return WindowRow.Of(description, saved, action);
        }
    }

    /// <summary>This game's saves, the quick save and the autosaves, and when loading the original
    /// game's saves of the expected size; the newest first.</summary>
    private IEnumerable<(string Path, string Label)> Games()
    {
        // The store's own saves are labelled by their file name without the extension.
        var all = new List<(string Path, string Label)>();
        if (Directory.Exists(store.Directory))
            all.AddRange(Directory.EnumerateFiles(store.Directory, "*.sav")
                .Select(path => (path, Path.GetFileNameWithoutExtension(path))));
        if (File.Exists(store.QuickSavePath))
            all.Add((store.QuickSavePath, UiText.Get("brilerel.save_game.quick_save", "Quick save")));
        // Autosaves sit in a subfolder of the store directory.
        string autosaves = Path.Combine(store.Directory, "Autosaves");
        if (Directory.Exists(autosaves))
            all.AddRange(Directory.EnumerateFiles(autosaves, "*.sav")
                .Select(path => (path, Path.GetFileNameWithoutExtension(path))));
        // The original game's saves are offered only when loading, and only files of exactly this
        // length in bytes are listed.
        if (!saving && originalSaves is not null && Directory.Exists(originalSaves))
            all.AddRange(Directory.EnumerateFiles(originalSaves, "*.H*")
                .Where(path => new FileInfo(path).Length == 420314)
                .Select(path => (path, UiText.Format("brilerel.save_game.original", "Theme Hospital: %1%",
                    Path.GetFileName(path)))));
        // UTC write times keep the order independent of time zone; the sort runs each time the
        // result is enumerated.
        return all.OrderByDescending(game => File.GetLastWriteTimeUtc(game.Path));
    }

    /// <summary>The extension of a game's save file, as the game names them.</summary>
    public const string Extension = ".sav";
}
