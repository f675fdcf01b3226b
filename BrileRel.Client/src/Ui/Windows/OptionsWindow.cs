/*
 * Edits a `GameConfig` in two ways. When a sub-dialog opener is supplied and the host supports
 * resizable panels, `Look` draws a tabbed dialog. Its miscellaneous settings go straight to the
 * apply callback through `ApplyNow`, and its navigation buttons close this window and open
 * another. Otherwise `Rows` builds the classic framed window, where every edit only replaces the
 * private draft record and nothing reaches the game until Apply. The one exception is language and
 * font steps, which are sent through the preview callback. `Closed` restores the starting config
 * if a preview was sent but nothing was applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Content.Settings;

namespace BrileRel.Client.Ui.Windows;

/// <summary>"Options": the game settings, covering sounds, announcer, music,
/// screen size, language, autosave and the keyboard hotkeys, with Apply and
/// Cancel.</summary>
internal sealed class OptionsWindow : UiWindow
{
    /// <summary>
    /// Takes the whole edited config; called on every tabbed-dialog change and by the classic Apply
    /// button.
    /// </summary>
    private readonly Action<GameConfig> _apply;
    /// <summary>
    /// When null, the Hotkeys entry is left out of both layouts.
    /// </summary>
    private readonly Action? _hotkeys;
    /// <summary>
    /// Maps a language name to its font choices; a null callback or a null result hides the classic
    /// Font row.
    /// </summary>
    private readonly Func<string, LanguageFontChoices?>? _fonts;
    /// <summary>
    /// Receives a config that is the starting one with only the draft's language and fonts copied
    /// in.
    /// </summary>
    private readonly Action<GameConfig>? _preview;
    // The tabbed dialog's sub-window openers; null when there is no live game (the
    // title screen).
    private readonly Action<SettingsDialogKind>? _openDialog;
    /// <summary>
    /// When null, the tabbed dialog has no Folders button.
    /// </summary>
    private readonly Action? _folders;
    private readonly IReadOnlyList<string> _languages;
    /// <summary>
    /// The config as it was on opening: Apply is enabled only while the draft differs from it, and
    /// `Closed` restores it after an unapplied preview.
    /// </summary>
    private readonly GameConfig _current;
    /// <summary>
    /// Replaced through `with` on every edit rather than changed in place, so comparing it with
    /// `_current` shows whether anything changed.
    /// </summary>
    private GameConfig _draft;
    /// <summary>
    /// Set only once a preview has actually been sent, so `Closed` reverts only when there is
    /// something to revert.
    /// </summary>
    private bool _previewing;
    /// <summary>
    /// Once true, `Closed` keeps whatever was previewed.
    /// </summary>
    private bool _applied;
    // Draws the dialog's panels and handles their clicks.
    private readonly ResizablePanels _panels;
    /// <summary>
    /// Known only after the first `DrawFullscreen` or `FullscreenMouse`; until then the tabbed
    /// buttons' `_host?.Close` calls do nothing.
    /// </summary>
    private IWindowHost? _host;

    public OptionsWindow(GameConfig current, Action<GameConfig> apply,
        IReadOnlyList<string>? languages = null, Action? hotkeys = null,
        Func<string, LanguageFontChoices?>? fonts = null,
        Action<GameConfig>? preview = null,
        Action<SettingsDialogKind>? openDialog = null, Action? folders = null)
    {
        _apply = apply;
        _hotkeys = hotkeys;
        _fonts = fonts;
        _preview = preview;
        _openDialog = openDialog;
        _folders = folders;
        // A missing list becomes empty, which makes `StepLanguage` return at once and the classic
        // Language row plain text.
        _languages = languages ?? Array.Empty<string>();
        _current = current;
        // The draft starts equal to the current config, so Apply starts disabled.
        _draft = current;
        _panels = new ResizablePanels();
    }

    // The tooltip of a settings button, when the language has one.
    internal static string? TooltipKey(string name) =>
        UiText.Current?.Named("tooltip.options_window." + name);

    /// <summary>The window always uses the resizable panel look.</summary>
    public override bool UsesResizableLook => true;

    public override string Title => UiText.Get("options_window.caption", "Options");

    /// <summary>The tabbed dialog where its sub-windows are openable (a live
    /// game); the title screen keeps the classic framed window.</summary>
    public override bool IsFullscreen(IWindowHost host)
        => _openDialog != null && ResizablePanels.IsAvailable(host);

    /// <summary>
    /// `Look` rebuilds every panel from the current draft on each call, so size, tooltips and
    /// button lookups all reflect the latest edit.
    /// </summary>
    public override Point FullscreenSize => Look().Size;

    /// <summary>The dialog opens above the middle of the screen.</summary>
    public override Vector2? FullscreenPosition => new(0.5f, 0.25f);

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host,
        Point origin, MouseState mouse)
    {
        // Storing the host here gives the closures built in `Look` a host to close this window
        // with.
        _host = host;
        var (size, panels) = Look();
        _panels.Draw(batch, host, origin, size, panels, mouse);
    }

    public override void FullscreenMouse(IWindowHost host, Point local,
        MouseState mouse, MouseState previous)
    {
        _host = host;
        _panels.Mouse(host, Look().Panels, local, mouse, previous);
    }

    public override string? FullscreenTooltip(IWindowHost host, Point local)
        => ResizablePanels.Tooltip(Look().Panels, local);

    public override Point? FindFullscreenButton(IWindowHost host, string text,
        int nth) => ResizablePanels.FindButton(Look().Panels, text, nth);

    /// <summary>The tabbed settings dialog: the miscellaneous settings and the
    /// buttons that open the other settings windows.</summary>
    private (Point Size, List<DialogPanel> Panels) Look()
    {
        // A keyed string of the options window with its fallback text.
        string Text(string name, string fallback) =>
            UiText.Get("options_window." + name, fallback);
        // Each navigation button closes this dialog before asking for the sub-window.
        DialogNavButton Dialog(string name, string fallback, SettingsDialogKind kind) => new(
            Text(name, fallback),
            // The sub-window replaces this dialog.
            () =>
            {
                _host?.Close(this);
                _openDialog?.Invoke(kind);
            }, TooltipKey(name));

        // Frequency codes run 0 to 3, and any other value shows as Daily. The tabbed stepper
        // wraps: from 3 a +1 step gives (3+1+4)%4 = 0, which is Off, and from 0 a -1 step gives 3.
        // The update-check setting ignores the step and simply toggles.
        string autosaveText = _draft.AutosaveFrequency switch
        {
            0 => Text("option_off", "Off"),
            1 => UiText.Get("autosave_frequency.monthly", "Monthly"),
            2 => UiText.Get("autosave_frequency.weekly", "Weekly"),
            _ => UiText.Get("autosave_frequency.daily", "Daily"),
        };
        // Miscellaneous: update checks, the game language and the autosave frequency.
        List<DialogSetting> miscellaneous =
        [
            new(Text("check_for_updates", "Check for Updates"),
                _draft.CheckForUpdates
                    ? Text("option_on", "On") : Text("option_off", "Off"),
                _ => ApplyNow(() => _draft = _draft with
                {
                    CheckForUpdates = !_draft.CheckForUpdates,
                }), TooltipKey("check_for_updates"),
                _draft.CheckForUpdates, false),
            new(Text("language", "Game Language"), _draft.Language,
                step => ApplyNow(() => StepLanguage(step)), TooltipKey("language"),
                false, false),
            new(Text("autosave_frequency", "Autosave Frequency"), autosaveText,
                step => ApplyNow(() => _draft = _draft with
                {
                    AutosaveFrequency = (_draft.AutosaveFrequency + step + 4) % 4,
                }), TooltipKey("autosave_frequency"),
                false, false),
        ];
        // Only the sub-windows that can be opened are offered.
        List<DialogNavButton> navigation =
        [
            Dialog("graphics", "Graphics", SettingsDialogKind.Graphics),
            Dialog("customise", "Customise", SettingsDialogKind.Customise),
            ..(_hotkeys == null ? Array.Empty<DialogNavButton>() :
            [
                new(Text("hotkey", "Hotkeys"), () =>
                {
                    // Reachable only when `_hotkeys` is non-null, since the button is left out
                    // otherwise.
                    _host?.Close(this);
                    _hotkeys();
                }, TooltipKey("hotkey")),
            ]),
            Dialog("sound", "Sound", SettingsDialogKind.Sound),
            Dialog("accessibility", "Accessibility", SettingsDialogKind.Accessibility),
            ..(_folders == null ? Array.Empty<DialogNavButton>() :
            [
                new(Text("folder", "Folders"), () =>
                {
                    _host?.Close(this);
                    _folders();
                }, TooltipKey("folder")),
            ]),
            new(Text("back", "Back"), () => _host?.Close(this),
                TooltipKey("back")),
        ];
        // Panels are built fresh from the draft on each call, so a change made by a click shows on
        // the next draw.
        return SettingsDialogLayout.Build(Title, miscellaneous, navigation, 135, 250);
    }

    /// <summary>The dialog's settings apply immediately, so a change shows in the
    /// game at once.</summary>
    private void ApplyNow(Action change)
    {
        // The change runs first so the apply callback sees the new draft. Setting `_applied` keeps
        // `Closed` from reverting, and language steps in this layout are applied rather than
        // previewed.
        change();
        _applied = true;
        _apply(_draft);
    }

    /// <summary>
    /// Classic layout: each button only replaces `_draft`, and the rows are rebuilt from the draft
    /// on every enumeration.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        yield return Switch(
            UiText.Get("brilerel.options.sound_effects", "Sound effects"),
            _draft.PlaySounds, on => _draft = _draft with { PlaySounds = on });
        // Volumes move in steps of 0.1 and are clamped to 0 to 1. For example, 0.95 with + becomes
        // 1, shown as "100 %".
        yield return Stepper(UiText.Get("audio_window.sound_volume", "Sound volume"),
            Percent(_draft.SoundVolume),
            () => _draft = _draft with { SoundVolume = Math.Max(0m, _draft.SoundVolume - 0.1m) },
            () => _draft = _draft with { SoundVolume = Math.Min(1m, _draft.SoundVolume + 0.1m) });
        yield return Switch(UiText.Get("accessibility_window.enable_screen_shake", "Screen shake"), _draft.EnableScreenShake,
            on => _draft = _draft with { EnableScreenShake = on });

        // Accessibility settings.
        yield return Switch(UiText.Get("brilerel.options.adviser", "Adviser"),
            !_draft.AdviserDisabled,
            on => _draft = _draft with { AdviserDisabled = !on });
        yield return Switch(UiText.Get("brilerel.options.room_information", "Room information"),
            _draft.RoomInformationDialogs,
            on => _draft = _draft with { RoomInformationDialogs = on });
        // The setting is stored negated, so On writes `PreventEdgeScrolling = false`.
        yield return Switch(UiText.Get("brilerel.options.edge_scrolling", "Edge scrolling"),
            !_draft.PreventEdgeScrolling,
            on => _draft = _draft with { PreventEdgeScrolling = !on });
        // Both scroll speeds move by 1 and stay within 1 to 10.
        yield return Stepper(UiText.Get("accessibility_window.scroll_speed", "Scroll speed"),
            _draft.ScrollSpeed.ToString(CultureInfo.InvariantCulture),
            () => _draft = _draft with { ScrollSpeed = Math.Max(1m, _draft.ScrollSpeed - 1) },
            () => _draft = _draft with
            { ScrollSpeed = Math.Min(10m, _draft.ScrollSpeed + 1) });
        yield return Stepper(UiText.Get("accessibility_window.shift_scroll_speed", "Shift scroll speed"),
            _draft.ShiftScrollSpeed.ToString(CultureInfo.InvariantCulture),
            () => _draft = _draft with
            { ShiftScrollSpeed = Math.Max(1m, _draft.ShiftScrollSpeed - 1) },
            () => _draft = _draft with
            { ShiftScrollSpeed = Math.Min(10m, _draft.ShiftScrollSpeed + 1) });

        // Miscellaneous settings.
        string autosaveText = _draft.AutosaveFrequency switch
        {
            0 => UiText.Get("options_window.option_off", "off"),
            1 => UiText.Get("autosave_frequency.monthly", "monthly"),
            2 => UiText.Get("autosave_frequency.weekly", "weekly"),
            _ => UiText.Get("autosave_frequency.daily", "daily"),
        };
        // Unlike the tabbed dialog, this stepper clamps at 0 and 3 instead of wrapping.
        yield return Stepper(UiText.Get("options_window.autosave_frequency", "Autosave"), autosaveText,
            () => _draft = _draft with
            { AutosaveFrequency = Math.Max(0, _draft.AutosaveFrequency - 1) },
            () => _draft = _draft with
            { AutosaveFrequency = Math.Min(3, _draft.AutosaveFrequency + 1) });
        yield return Switch(UiText.Get("customise_window.remove_destroyed_rooms", "Remove destroyed rooms"), _draft.RemoveDestroyedRooms,
            on => _draft = _draft with { RemoveDestroyedRooms = on },
            UiText.Get("tooltip.customise_window.remove_destroyed_rooms", "If you would like to be able to remove destroyed rooms for a fee, turn this option on"));
        yield return Switch(UiText.Get("customise_window.enable_avg_contents", "Average Contents"), _draft.EnableAverageContents,
            on => _draft = _draft with { EnableAverageContents = on },
            UiText.Get("tooltip.customise_window.enable_avg_contents", "If you would like the game to remember which extra objects you usually add while building rooms, turn this option on"));
        yield return Switch(
            UiText.Get("customise_window.enable_insurance_blue_banknote", "Insurance Blue Banknote"), _draft.EnableInsuranceBlueBanknote,
            on => _draft = _draft with { EnableInsuranceBlueBanknote = on },
            UiText.Get("tooltip.customise_window.enable_insurance_blue_banknote", "Patient payments made via an insurance company feature a blue floating banknote animation. If you prefer the original display style, where all payments are in green, you can disable this option"));
        yield return Switch(UiText.Get("options_window.check_for_updates", "Check for Updates"), _draft.CheckForUpdates,
            on => _draft = _draft with { CheckForUpdates = on },
            UiText.Get("tooltip.options_window.check_for_updates", "Sets whether the game should look for updates on launch."));

        yield return Switch(UiText.Get("brilerel.options.announcements", "Announcements"), _draft.PlayAnnouncements,
            on => _draft = _draft with { PlayAnnouncements = on });
        yield return Stepper(UiText.Get("audio_window.announcement_volume", "Announcement volume"),
            Percent(_draft.AnnouncementVolume),
            () => _draft = _draft with { AnnouncementVolume = Math.Max(0m, _draft.AnnouncementVolume - 0.1m) },
            () => _draft = _draft with
            { AnnouncementVolume = Math.Min(1m, _draft.AnnouncementVolume + 0.1m) });
        yield return Switch(UiText.Get("brilerel.options.music", "Music"), _draft.PlayMusic,
            on => _draft = _draft with { PlayMusic = on });
        yield return Stepper(UiText.Get("audio_window.music_volume", "Music volume"), Percent(_draft.MusicVolume),
            () => _draft = _draft with { MusicVolume = Math.Max(0m, _draft.MusicVolume - 0.1m) },
            () => _draft = _draft with { MusicVolume = Math.Min(1m, _draft.MusicVolume + 0.1m) });
        yield return Switch(UiText.Get("accessibility_window.enable_announcer_subtitles", "Announcer subtitles"), _draft.EnableAnnouncerSubtitles,
            on => _draft = _draft with { EnableAnnouncerSubtitles = on },
            UiText.Get("tooltip.accessibility_window.enable_announcer_subtitles", "If you would like the game to display subtitles for your hospital's announcements, turn this option on"));

        // The screen size is shown read-only; this window offers no control for it.
        string screen = string.Create(CultureInfo.InvariantCulture, $"""{_draft.Width} x {_draft.Height}""");
        yield return WindowRow.Of([UiText.Get("brilerel.options.screen", "Screen"),
            _draft.Fullscreen
                ? UiText.Format("brilerel.options.screen_fullscreen", "%1%, fullscreen", screen) : screen]);
        string langLabel = UiText.Get("options_window.language", "Language");
        // With one or no languages there is nothing to step through, so the value is shown as
        // plain text.
        yield return _languages.Count > 1
            // Previewed while stepping.
            ? Stepper(langLabel, _draft.Language,
                () => Preview(() => StepLanguage(-1)), () => Preview(() => StepLanguage(1)))
            : WindowRow.Of([langLabel, _draft.Language]);
        // Fonts are looked up for the draft language, so after a language step the Font row lists
        // the new language's fonts. The button closures query again at click time for the same
        // reason.
        var fonts = _fonts?.Invoke(_draft.Language);
        if (fonts is not null)
        {
            yield return Stepper(UiText.Get("folders_window.font_label", "Font"), FontName(fonts),
                () => Preview(() => StepFont(_fonts?.Invoke(_draft.Language)?.Fonts ?? [], -1)),
                () => Preview(() => StepFont(_fonts?.Invoke(_draft.Language)?.Fonts ?? [], 1)));
        }

        if (_hotkeys is not null)
        {
            // "Hotkeys" leads to the bindings editor.
            WindowCell assign = WindowCell.Button(UiText.Get("brilerel.options.assign", "Assign"), () =>
            {
                host.Close(this);
                _hotkeys();
            });
            yield return WindowRow.Of(
            [
                UiText.Get("options_window.hotkey", "Hotkeys"),
                assign with { Tooltip = UiText.Get("tooltip.options_window.hotkey", "Change keyboard hotkeys.") },
            ]);
        }

        // Apply is enabled only while the draft differs from `_current` by record equality;
        // stepping a value back to where it started disables it again.
        yield return WindowRow.Gap;
        yield return WindowRow.Of(
        [
            WindowCell.Button(UiText.Get("graphics_window.apply", "Apply"), () =>
            {
                // `_applied` is set before `Close`, because closing calls `Closed`, which would
                // otherwise undo the preview.
                _applied = true;
                _apply(_draft);
                host.Close(this);
            }, enabled: _draft != _current),
            WindowCell.Button(UiText.Get("graphics_window.cancel", "Cancel"), () => host.Close(this)),
        ]);
    }

    /// <summary>Closing without Apply reverts the preview.</summary>
    public override void Closed()
    {
        // Cancel, Apply and every other way of closing end here; only an unapplied preview is
        // rolled back.
        if (_previewing && !_applied)
        {
            _previewing = false;
            _preview?.Invoke(_current);
        }
    }

    /// <summary>Applies one picker step to the draft and previews it.</summary>
    private void Preview(Action step)
    {
        // Snapshots language and fonts so that a step that changes nothing, such as a font step
        // with no choices, sends no preview.
        var before = (_draft.Language, _draft.LanguageFonts);
        step();
        if (_preview is null ||
            (_draft.Language, _draft.LanguageFonts).Equals(before))
        {
            return;
        }

        _previewing = true;
        // Built on `_current`, not the draft, so unapplied edits like volumes stay out of the game
        // while a language or font is previewed.
        _preview(_current with
        {
            Language = _draft.Language,
            LanguageFonts = _draft.LanguageFonts,
        });
    }

    private void StepLanguage(int step)
    {
        if (_languages.Count == 0)
        {
            return;
        }

        // The loop keeps the last match, comparing the trimmed draft language without regard to
        // case.
        int index = -1;
        for (int i = 0; i < _languages.Count; i++)
        {
            if (string.Equals(_languages[i], _draft.Language.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                index = i;
            }
        }

        // An unknown language goes to the first entry whichever way it is stepped. Otherwise the
        // step wraps: with 3 languages, index 0 stepped -1 gives (0-1+3)%3 = 2, the last one.
        int next = index < 0 ? 0 : (index + step + _languages.Count) % _languages.Count;
        _draft = _draft with { Language = _languages[next] };
    }

    private string FontName(LanguageFontChoices choices)
    {
        // An unset font shows the language's default font.
        string? chosen = _draft.LanguageFont([_draft.Language]);
        // No chosen font means the default: the two known markers get translated names and any
        // other default is shown as given.
        if (chosen is null)
        {
            return choices.Default switch
            {
                LanguageFontChoices.GameFont => UiText.Get("brilerel.options.game_font", "Game font"),
                LanguageFontChoices.SystemFont => UiText.Get("brilerel.options.system_font", "System"),
                var other => other,
            };
        }

        // Paths compare without regard to case to find the display name.
        foreach (var (name, path) in choices.Fonts)
        {
            if (string.Equals(path, chosen, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }

        // A chosen font that is not among the choices shows its file name without extension.
        return Path.GetFileNameWithoutExtension(chosen);
    }

    /// <summary>Steps the per-language font stepper: the language's default, then
    /// each selectable font of the language.</summary>
    private void StepFont(IReadOnlyList<(string Name, string Path)> choices, int step)
    {
        if (choices.Count == 0)
        {
            return;
        }

        // Index 0 is the language's default font.
        List<string?> options = [null, .. choices.Select(c => c.Path)];
        string? chosen = _draft.LanguageFont([_draft.Language]);
        // An unset font is null and matches the null default slot at index 0.
        int index = options.FindIndex(path => string.Equals(
            path, chosen, StringComparison.OrdinalIgnoreCase));
        // An unmatched font counts as index 0. With two fonts there are 3 options, so stepping -1
        // from the default gives (0-1+3)%3 = 2, the last font, and +1 from there wraps back to 0.
        // At index 0 the draft is given null, the default slot.
        int next = ((index < 0 ? 0 : index) + step + options.Count) % options.Count;
        _draft = _draft.WithLanguageFont(_draft.Language, options[next]);
    }

    /// <summary>
    /// For example, 0.35 gives "35 %". `Math.Round` on a decimal rounds a midpoint to even, so
    /// 0.125 shows as "12 %".
    /// </summary>
    private static string Percent(decimal fraction) =>
        string.Create(CultureInfo.InvariantCulture, $"""{(int)Math.Round(fraction * 100m)} %""");

    /// <summary>
    /// The button for the current state is highlighted and disabled, so only the opposite choice
    /// can be clicked.
    /// </summary>
    private static WindowRow Switch(string label, bool on, Action<bool> set, string? tooltip = null) =>
        WindowRow.Of([new WindowCell(label) { Tooltip = tooltip },
            WindowCell.Button(UiText.Get("options_window.option_on", "On"), () => set(true), enabled: !on, highlight: on),
            WindowCell.Button(UiText.Get("options_window.option_off", "Off"), () => set(false), enabled: on, highlight: !on)]);

    /// <summary>
    /// The value sits between the - and + buttons, and each button runs its action as given with no
    /// clamping of its own.
    /// </summary>
    private static WindowRow Stepper(string label, string value, Action down, Action up) =>
        WindowRow.Of([label, WindowCell.Button("-", down), WindowCell.Number(value), WindowCell.Button("+", up)]);
}
