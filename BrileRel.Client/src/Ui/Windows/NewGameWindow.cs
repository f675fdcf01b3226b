/*
 * Sets up a new campaign: the player name, a difficulty from the supplied list and a tutorial
 * toggle, ending in Start or Cancel. The name is edited in the `_typed` buffer while `IsCapturing`
 * is set, fed by `Type` and `Capture`. It becomes `PlayerName` only through `ConfirmName`. The
 * window has two layouts: positioned panels built by `Panels` for the resizable look, and a row
 * list built by `Rows`. Both layouts read and change the same `Selected`, `Tutorial` and name
 * state. Start and Cancel both commit any pending name before closing, and Start then reports
 * `Selected` and `Tutorial` to the start callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Content.Settings;
using BrileRel.Sim.Economy;

namespace BrileRel.Client.Ui.Windows;

internal sealed class NewGameWindow : UiWindow, ITextInputWindow, IKeyCaptureWindow
{
    /// <summary>
    /// Caps only what `Type` appends. A longer name from `DefaultName` is still copied into
    /// `_typed` by `StartTyping`, and no characters are accepted until backspace brings it under
    /// 15.
    /// </summary>
    public const int NameLimit = 15;

    private readonly IReadOnlyList<Difficulty> _available;
    private readonly Action<Difficulty, bool> _start; // confirmed difficulty and tutorial choice
    private readonly Action<string>? _saveName;
    /// <summary>
    /// Edit buffer that is shown with a trailing underscore while capturing and discarded unless
    /// `ConfirmName` commits it.
    /// </summary>
    private string _typed = string.Empty;

    private readonly ResizablePanels _panels;
    /// <summary>
    /// `Selected` starts at Medium when it is offered, otherwise at the first offered difficulty.
    /// With an empty list, `FirstOrDefault` yields Medium, so `Selected` can hold a value that is
    /// not in `_available`.
    /// </summary>
    public NewGameWindow(IReadOnlyList<Difficulty> available, string playerName,
        Action<Difficulty, bool> start, Action<string>? saveName = null) =>
        (_available, _start, _saveName, _typed, PlayerName, Selected, _panels) =
            (available,
                start,
                saveName,
                string.Empty,
                DefaultName(playerName),
                available.Contains(Difficulty.Medium) ? Difficulty.Medium : available.FirstOrDefault(Difficulty.Medium),
                new ResizablePanels());

    public static readonly Point LookSize = new Point(320, 220);
    public override bool UsesResizableLook => true;

    public string PlayerName { get; private set; }
    public bool IsCapturing { get; private set; } // the text box is the current editing area
    public string TypedName => _typed;
    public Difficulty Selected { get; private set; }

    public override string Title => UiText.Get("new_game_window.caption", "Campaign");
    public bool Tutorial { get; private set; }

    /// <summary>
    /// Any value other than Easy or Hard gets the medium text, the same fallback used by
    /// `Description` and `Uid`.
    /// </summary>
    public static string Name(Difficulty difficulty) => difficulty switch
    {
        Difficulty.Easy => UiText.Get("new_game_window.easy", "Junior (Easy)"),
        Difficulty.Hard => UiText.Get("new_game_window.hard", "Consultant (Hard)"),
        _ => UiText.Get("new_game_window.medium", "Doctor (Medium)")
    };

    public static string Description(Difficulty difficulty) => difficulty switch
    {
        Difficulty.Easy => UiText.Get("tooltip.new_game_window.easy", "If you are new to simulation games this is the option for you"),
        Difficulty.Hard => UiText.Get("tooltip.new_game_window.hard", "If you are used to this kind of game and want more of a challenge, pick this option"),
        _ => UiText.Get("tooltip.new_game_window.medium", "This is the middle way to go if you are unsure what to choose")
    };

    // Falls back to the USER, then USERNAME environment variable, then "PLAYER".
    internal static string DefaultName(string? name)
    {
        // Both null and empty fall through to the environment, but a whitespace-only name is
        // returned unchanged.
        if (!string.IsNullOrEmpty(name))
            return name;
        var user = Environment.GetEnvironmentVariable("USER");
        if (!string.IsNullOrEmpty(user))
            return user;
        var userName = Environment.GetEnvironmentVariable("USERNAME");
        return string.IsNullOrEmpty(userName) ? "PLAYER" : userName;
    }

    public void StartTyping()
    {
        // Editing starts from the current name rather than a blank box, so Escape leaves
        // `PlayerName` exactly as it was.
        _typed = PlayerName;
        IsCapturing = true;
    }

    public void ConfirmName()
    {
        // Lets Start, Cancel and Return call this unconditionally without committing a stale
        // buffer after editing has ended.
        if (!IsCapturing)
            return;
        IsCapturing = false;
        // Blank or unchanged text is dropped without saving. Accepted text is stored untrimmed, so
        // " Ann " keeps its spaces.
        if (_typed.Trim().Length > 0 && _typed != PlayerName)
        {
            PlayerName = _typed;
            _saveName?.Invoke(PlayerName);
        }
    }

    public void Capture(BrileRel.Content.Settings.Hotkey key)
    {
        switch (key.Key)
        {
            // Ends capture without committing. The leftover buffer is overwritten by the next
            // `StartTyping`.
            case "escape": IsCapturing = false; break;
            // The length check keeps the range `[..^1]` from being applied to an empty string.
            case "backspace": _typed = _typed.Length == 0 ? _typed : _typed[..^1]; break;
            case "return": ConfirmName(); break;
        }
    }

    public void Type(char character)
    {
        // Only ASCII letters and digits, space, plus and minus are accepted, and only while
        // capturing and below `NameLimit`.
        if (IsCapturing && _typed.Length < NameLimit &&
            (char.IsAsciiLetterOrDigit(character) ||
             character is ' ' or '+' or '-'))
            _typed += character;
    }

    public override bool IsFullscreen(IWindowHost host) => ResizablePanels.IsAvailable(host);

    public override Point FullscreenSize => LookSize;
    public override Vector2? FullscreenPosition => new Vector2(0.5f, 0.25f);
    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse) =>
        _panels.Draw(batch, host, origin, LookSize, Panels(host), mouse);

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous) =>
        _panels.Mouse(host, Panels(host), local, mouse, previous);

    public override string FullscreenTooltip(IWindowHost host, Point local) => ResizablePanels.Tooltip(Panels(host), local);
    public override Point? FindFullscreenButton(IWindowHost host, string text, int nth) =>
        ResizablePanels.FindButton(Panels(host), text, nth);
    /// <summary>
    /// The panel list is rebuilt on every draw, mouse, tooltip and button lookup, so labels and
    /// lambdas always reflect the current state.
    /// </summary>
    private List<DialogPanel> Panels(IWindowHost host)
    {
        // `IndexOf` gives -1 when `Selected` is not in the list, such as the Medium fallback with
        // an empty list. `Math.Max` clamps that to 0.
        var index = Math.Max(0, _available.ToList().IndexOf(Selected));
        string L(string key, string fallback) => CorsixText.Get(host, "new_game_window." + key, fallback);
        string T(string key, string fallback) => CorsixText.Get(host, "tooltip.new_game_window." + key, fallback);
        return
        [
        DialogPanel.Title(new(80, 10, 160, 20), Title),
        DialogPanel.Caption(new(20, 45, 140, 30), L("player_name", "Player name")),
        new(new Rectangle(165, 45, 140, 30), IsCapturing ? _typed + "_" : PlayerName,
            DialogPanel.TextboxColour, IsCapturing, _ => ToggleTyping(),
            T("player_name", "Enter the name you wish to be referred to as in the game"), true,
            ResizableLook.PanelDefault, ResizableLook.PanelDefault, false),
        DialogPanel.Caption(new(20, 80, 140, 30), L("difficulty", "Difficulty")),
        DialogPanel.Button(new(165, 80, 140, 30), Name(Selected), step =>
        {
            // Steps cyclically through the offered difficulties. Adding `Count` keeps a step of -1
            // non-negative. With 3 entries at index 0, step -1 gives (0 - 1 + 3) % 3 = 2. At index
            // 2, step 1 gives (2 + 1 + 3) % 3 = 0. An empty list leaves `Selected` untouched.
            Selected = _available.Count == 0 ? Selected : _available[(index + step + _available.Count) % _available.Count];
        }, T("difficulty", "Select which difficulty level you want to play the game in"), false, _available.Count > 0),
        DialogPanel.Caption(new(20, 115, 140, 30), L("tutorial", "Tutorial")),
        DialogPanel.Button(new(165, 115, 140, 30), Tutorial ? L("option_on", "On") : L("option_off", "Off"),
            _ => Tutorial = !Tutorial, T("tutorial", "Click this box if you want some help to get started in the game"), Tutorial, true),
        DialogPanel.Button(new(20, 165, 140, 40), L("start", "Start"), _ => StartGame(host),
            T("start", "Start the game with the chosen settings"), false, _available.Count > 0),
        DialogPanel.Button(new(165, 165, 140, 40), L("cancel", "Cancel"), _ => Cancel(host),
            T("cancel", "Oh, I didn't really mean to start a new game!"), false, true)
        ];
    }

    private void ToggleTyping()
    {
        if (IsCapturing)
            ConfirmName();
        else
            StartTyping();
    }

    /// <summary>
    /// The name is committed and saved first, and the window is closed before the callback receives
    /// `Selected` and `Tutorial`.
    /// </summary>
    private void StartGame(IWindowHost host)
    {
        ConfirmName();
        host.Close(this);
        _start(Selected, Tutorial);
    }
    /// <summary>
    /// Cancel still commits a name being typed, so an edit in progress is kept and saved.
    /// </summary>
    private void Cancel(IWindowHost host) { ConfirmName(); host.Close(this); }

    /// <summary>
    /// Row layout: one button per offered difficulty, with the chosen one marked. Start is passed
    /// `_available.Count &gt; 0`, as in the panel layout.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        string L(string key, string fallback) => CorsixText.Get(host, "new_game_window." + key, fallback);
        string T(string key, string fallback) => CorsixText.Get(host, "tooltip.new_game_window." + key, fallback);

        yield return WindowRow.Of(L("player_name", "Player name"), WindowCell.Button(
            IsCapturing ? _typed + "_" : PlayerName, ToggleTyping, true, IsCapturing)
            .WithTooltip(T("player_name", "Enter the name you wish to be referred to as in the game")));

        var difficultyCells = new List<WindowCell> { L("difficulty", "Difficulty") };
        // Labels are looked up under the `Uid` key, with `Name` as the fallback text.
        difficultyCells.AddRange(_available.Select(difficulty => WindowCell.Button(L(Uid(difficulty), Name(difficulty)),
                () => Selected = difficulty, true, difficulty == Selected)
                .WithTooltip(T(Uid(difficulty), Description(difficulty)))));
        yield return WindowRow.Of(difficultyCells.ToArray());
        // Repeats the description of the current choice under the difficulty buttons.
        yield return WindowCell.Line(T(Uid(Selected), Description(Selected)), true, false);

        yield return WindowRow.Of(L("tutorial", "Tutorial"), WindowCell.Button(
            Tutorial ? L("option_on", "On") : L("option_off", "Off"), () => Tutorial = !Tutorial, true, Tutorial)
            .WithTooltip(T("tutorial", "Click this box if you want some help to get started in the game")));

        yield return WindowRow.Gap;
        yield return WindowRow.Of(new[]
        {
            WindowCell.Button(L("start", "Start"), () => StartGame(host), _available.Count > 0)
                .WithTooltip(T("start", "Start the game with the chosen settings")),
            WindowCell.Button(L("cancel", "Cancel"), () => Cancel(host), true)
                .WithTooltip(T("cancel", "Oh, I didn't really mean to start a new game!"))
        });
    }

    /// <summary>
    /// Supplies the key fragment used for the difficulty labels and tooltips in `Rows`. Unknown
    /// values map to medium, matching `Name` and `Description`.
    /// </summary>
    internal static string Uid(Difficulty d) => d switch
    {
        Difficulty.Easy => "easy",
        Difficulty.Hard => "hard",
        _ => "medium"
    };
}
