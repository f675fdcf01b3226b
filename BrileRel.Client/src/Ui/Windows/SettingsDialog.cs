using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Audio;
using BrileRel.Client.Rendering;
using BrileRel.Content.Settings;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The option panels — Graphics, Customise, Sound and Accessibility.
/// Every row carries its own help text, shown when the cursor rests on it; a
/// row's setting applies at once. The layout and the drawing are
/// <see cref="ResizablePanels"/>.</summary>
internal sealed class SettingsDialog(
    SettingsDialogKind kind,
    GameConfig config,
    Action<GameConfig> apply,
    Action back,
    Func<string, LanguageFontChoices>? fonts = null,
    Action? jukebox = null,
    Func<IReadOnlyList<string>>? midiPorts = null,
    Func<IReadOnlyList<(int Width, int Height)>>? windowSizes = null,
    double density = 1) : UiWindow
{
    public SettingsDialogKind Kind { get; } = kind;
    public GameConfig Config { get; private set; } = config;

    public override bool UsesResizableLook => true;
    public override string Title => UiText.Get($"{Strings}.caption", $"{Kind}");
    public override Vector2? DefaultPosition => new(0.5f, 0.25f);
    public override Vector2? FullscreenPosition => new(0.5f, 0.25f);
    public override bool IsSameAs(UiWindow other) => other is SettingsDialog dialog && dialog.Kind == Kind;
    /// <summary>The panel's string section, which names its caption, labels
    /// and tooltips.</summary>
    private string Strings => Kind switch
    {
        SettingsDialogKind.Graphics => "graphics_window",
        SettingsDialogKind.Customise => "customise_window",
        SettingsDialogKind.Sound => "audio_window",
        _ => "accessibility_window",
    };

    /// <summary>The host the window last drew in.</summary>
    private IWindowHost? _host;

    private readonly ResizablePanels _panels = new();

    public override bool IsFullscreen(IWindowHost host) => ResizablePanels.IsAvailable(host);

    public override Point FullscreenSize => Build().Size;

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host,
        Point origin, MouseState mouse)
    {
        _host = host;
        var (size, panels) = Build();
        _panels.Draw(batch, host, origin, size, panels, mouse);
    }

    public override void FullscreenMouse(IWindowHost host, Point local,
        MouseState mouse, MouseState previous)
    {
        _host = host;
        _panels.Mouse(host, Build().Panels, local, mouse, previous);
    }

    public override string? FullscreenTooltip(IWindowHost host, Point local) =>
        ResizablePanels.Tooltip(Build().Panels, local);

    public override Point? FindFullscreenButton(IWindowHost host, string text,
        int nth) => ResizablePanels.FindButton(Build().Panels, text, nth);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        _host = host;
        foreach (var setting in Settings())
        {
            yield return WindowRow.Of(
                new WindowCell(setting.Label),
                WindowCell.Button(setting.Value, () => setting.Change(1),
                    highlight: setting.On) with
                { Tooltip = setting.Tooltip });
        }
        yield return WindowRow.Gap;
        yield return WindowRow.Of(Navigation(host)
            .Select(nav => WindowCell.Button(nav.Label, nav.Click)
                with
            { Tooltip = nav.Tooltip })
            .ToArray());
    }

    private (Point Size, List<DialogPanel> Panels) Build() =>
        SettingsDialogLayout.Build(Title, Settings(), Navigation(_host),
            Kind is SettingsDialogKind.Customise ? 165 : 135);

    /// <summary>The buttons along the panel's foot: the Jukebox from Sound's,
    /// and "Back", which closes this window and goes back.</summary>
    private List<DialogNavButton> Navigation(IWindowHost? host)
    {
        List<DialogNavButton> navigation = [];
        if (Kind is SettingsDialogKind.Sound && jukebox is not null)
        {
            navigation.Add(new DialogNavButton(UiText.Get("audio_window.jukebox", "Jukebox"),
                jukebox,
                UiText.Get("tooltip.audio_window.jukebox",
                    "Open the Jukebox to control the music")));
        }
        navigation.Add(new DialogNavButton(
            UiText.Get(Kind is SettingsDialogKind.Sound
                ? "audio_window.back" : "options_window.back", "Back"),
            () =>
            {
                host?.Close(this);
                back();
            },
            UiText.Get("tooltip.options_window.back",
                "Close the settings window")));
        return navigation;
    }

    /// <summary>The panel's settings, each with its label, its shown value and
    /// what a step does to it.</summary>
    public List<DialogSetting> Settings()
    {
        string Label(string name, string fallback) =>
            UiText.Get($"{Strings}.{name}", fallback);
        switch (Kind)
        {
            case SettingsDialogKind.Graphics:
            {
                int current = OfferedSizes().FindIndex(offered =>
                    offered.Point.Width == Config.Width && offered.Point.Height == Config.Height);
                (int Width, int Height) shown = current >= 0
                    ? OfferedSizes()[current].Pixels
                    : DisplayModes.ToPixels((Config.Width, Config.Height), density);
                string window = string.Create(CultureInfo.InvariantCulture,
                    $"{shown.Width}x{shown.Height}");
                List<DialogSetting> settings =
                [
                    Flag(Label("fullscreen", "Fullscreen"), Config.Fullscreen,
                        on => Config with { Fullscreen = on }, Tip("")),
                    new(Label("window_size", "Window Size"), window, step =>
                        Apply(NextSize(step)), Tip("window_size"), On: false),
                    new(UiText.Get("brilerel.options.ui_scale", "UI Scale"),
                        UiScaleName(Config.UiScale, ScreenCanvas.AutomaticScale),
                        step => Apply(Config with { UiScale = (int)Wrap(Config.UiScale + step, 0m, 4m) }),
                        Tip("ui_scale"), On: false),
                ];
                // The faces the language offers, when it offers any.
                LanguageFontChoices? choices = fonts?.Invoke(Config.Language);
                if (choices is not null && choices.Fonts is { Count: > 0 })
                {
                    settings.Add(new DialogSetting(
                        UiText.Get("folders_window.font_label", "Font"),
                        FontName(choices), step => Apply(NextFont(choices, step)), null, On: false));
                }
                return settings;
            }

            case SettingsDialogKind.Customise:
                return
                [
                    Flag(Label("movies", "Movies"), Config.Movies,
                        on => Config with { Movies = on }, Tip("movies")),
                    Flag(Label("play_intro", "Play Intro Movie"), Config.PlayIntro,
                        on => Config with { PlayIntro = on }, Tip("play_intro")),
                    Flag(Label("enable_avg_contents", "Average Contents"),
                        Config.EnableAverageContents, on => Config with { EnableAverageContents = on },
                        Tip("enable_avg_contents")),
                    Flag(Label("remove_destroyed_rooms", "Remove destroyed rooms"),
                        Config.RemoveDestroyedRooms, on => Config with { RemoveDestroyedRooms = on },
                        Tip("remove_destroyed_rooms")),
                    Flag(Label("machine_menu_button", "Machine menu button"),
                        Config.MachineMenuButton, on => Config with { MachineMenuButton = on },
                        Tip("machine_menu_button")),
                    Flag(Label("enable_insurance_blue_banknote", "Insurance Blue Banknote"),
                        Config.EnableInsuranceBlueBanknote,
                        on => Config with { EnableInsuranceBlueBanknote = on }, Tip("enable_insurance_blue_banknote")),
                    // These two have labels of their own and no tooltips.
                    Flag(UiText.Get("brilerel.options.adviser", "Adviser"), !Config.AdviserDisabled,
                        on => Config with { AdviserDisabled = !on }),
                    Flag(UiText.Get("brilerel.options.room_information", "Room information"),
                        Config.RoomInformationDialogs,
                        on => Config with { RoomInformationDialogs = on }),
                ];

            case SettingsDialogKind.Sound:
            {
                List<DialogSetting> settings =
                [
                    Volume(Label("sound_volume", "Sound Volume"), Config.PlaySounds,
                        Config.SoundVolume, (on, volume) =>
                            Config with { PlaySounds = on, SoundVolume = volume },
                        Tip("sound_volume")),
                    Volume(Label("announcement_volume", "Announcement Volume"),
                        Config.PlayAnnouncements, Config.AnnouncementVolume,
                        (on, volume) => Config with { PlayAnnouncements = on, AnnouncementVolume = volume },
                        Tip("announcement_volume")),
                    Volume(Label("music_volume", "Music Volume"), Config.PlayMusic,
                        Config.MusicVolume, (on, volume) => Config with { PlayMusic = on, MusicVolume = volume },
                        Tip("music_volume")),
                    // Only switchable once a music folder is set.
                    Config.AudioMusic.Length > 0
                        ? Flag(Label("play_own_music", "Play Own Music"), Config.PlayOwnMusic,
                            on => Config with { PlayOwnMusic = on }, Tip("play_own_music_button"))
                        : new DialogSetting(Label("play_own_music", "Play Own Music"),
                            UiText.Get("options_window.option_off", "Off"), _ => { },
                            Tip("play_own_music_no_folder_set"), On: false),
                    // The current folder's name, its full path on hover.
                    new DialogSetting(UiText.Get("folders_window.music_label", "Music"),
                        Config.AudioMusic.Length > 0
                            ? FolderName(Config.AudioMusic)
                            : UiText.Get("tooltip.folders_window.not_specified",
                                "No folder location specified yet!"),
                        _ => BrowseForMusic(),
                        Config.AudioMusic.Length > 0
                            ? UiText.Format("tooltip.folders_window.browse_music",
                                "Browse for another location for your Music directory ( Current location: %1% ) ",
                                Config.AudioMusic)
                            : UiText.Get("tooltip.folders_window.browse",
                                "Browse for folder location"), On: false),
                ];
                // The MIDI output, shown only when ports are offered.
                IReadOnlyList<string>? ports = midiPorts?.Invoke();
                if (ports is not null && ports.Count > 0)
                {
                    List<string> apis = ["", "Windows MM"];
                    List<string> portChoices = [""];
                    portChoices.AddRange(ports);
                    settings.Add(new DialogSetting(
                        Label("midi_api", "MIDI API"),
                        Config.MidiApi is { Length: > 0 } apiName ? apiName
                            : Label("default_midi_api", "Default (Software)"),
                        step => Apply(Config with
                        {
                            MidiApi = Cycle(apis, Config.MidiApi, step),
                        }), Tip("midi_api"), On: false));
                    settings.Add(new DialogSetting(
                        Label("midi_port", "MIDI Port"),
                        Config.MidiPort is { Length: > 0 } portName ? portName
                            : Label("default_midi_port", "Default"),
                        step => Apply(Config with
                        {
                            MidiPort = Cycle(portChoices, Config.MidiPort, step),
                        }), Tip("midi_port"), On: false));
                }
                return settings;
            }

            default:
                return
                [
                    Flag(Label("enable_screen_shake", "Screen Shake"),
                        Config.EnableScreenShake, on => Config with { EnableScreenShake = on },
                        Tip("enable_screen_shake")),
                    Flag(Label("enable_announcer_subtitles", "Announcer Subtitles"),
                        Config.EnableAnnouncerSubtitles,
                        on => Config with { EnableAnnouncerSubtitles = on },
                        Tip("enable_announcer_subtitles")),
                    new DialogSetting(Label("scroll_speed", "Scroll Speed"),
                        Number(Config.ScrollSpeed),
                        step => Apply(Config with { ScrollSpeed = Wrap(Config.ScrollSpeed + step, 1, 10) }),
                        Tip("scroll_speed"), On: false),
                    new DialogSetting(Label("shift_scroll_speed", "Shift Scroll Speed"),
                        Number(Config.ShiftScrollSpeed),
                        step => Apply(Config with { ShiftScrollSpeed = Wrap(Config.ShiftScrollSpeed + step, 1, 10) }),
                        Tip("shift_scroll_speed"), On: false),
                    new DialogSetting(Label("zoom_speed", "Zoom Speed"), Number(Config.ZoomSpeed),
                        step => Apply(Config with { ZoomSpeed = Next(ZoomSpeeds, Config.ZoomSpeed, step) }),
                        Tip("zoom_speed"), On: false),
                    Flag(UiText.Get("brilerel.options.edge_scrolling", "Edge scrolling"),
                        !Config.PreventEdgeScrolling,
                        on => Config with { PreventEdgeScrolling = !on }),
                ];
        }
    }

    /// <summary>An Off/On switch, flipped by a click, with the help text it is
    /// given.</summary>
    private DialogSetting Flag(string label, bool on, Func<bool, GameConfig> set,
        string? tooltip = null) => new(label,
            on ? UiText.Get("options_window.option_on", "On")
                : UiText.Get("options_window.option_off", "Off"),
            _ => Apply(set(!on)), tooltip, On: on);

    /// <summary>A volume row stepping through Off and ten levels; turning it
    /// off keeps the volume it had.</summary>
    private DialogSetting Volume(string label, bool on, decimal volume,
        Func<bool, decimal, GameConfig> set, string tooltip)
    {
        // The row's level: 0 when off, else the volume in tenths.
        int level = on ? (int)Math.Clamp(Math.Round(volume * 10), 1m, 10m) : 0;
        string shown = level == 0
            ? UiText.Get("customise_window.option_off", "Off")
            : UiText.Get($"menu_options_volume.{level * 10}",
                $"{level * 10}%");
        return new DialogSetting(label, shown, step =>
        {
            // The level steps round the wheel through Off and the ten levels.
            int wrapped = ((level + step) % 11 + 11) % 11;
            Apply(wrapped == 0
                ? set(false, volume)
                : set(true, (decimal)wrapped / 10));
        }, tooltip, On: on);
    }

    private void Apply(GameConfig changed)
    {
        Config = changed;
        apply(changed);
    }

    /// <summary>The last component of a chosen music-folder path; the full
    /// path rides the button's tooltip.</summary>
    private static string FolderName(string path)
    {
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        return name.Length > 0 ? name : path;
    }

    /// <summary>Opens a folder browser to pick the music folder.</summary>
    private void BrowseForMusic()
    {
        _host?.Open(new DirectoryBrowserWindow(
            UiText.Get("folders_window.music_location",
                "Select the directory you want to use for your Music. Upon submission, "
                + "your music will start playing. To switch back to the Theme Hospital original "
                + "soundtrack later, you can do so from Sound Settings."),
            ChooseMusic));
    }

    /// <summary>The browser's answer: a usable folder becomes the music folder
    /// and own music is switched on; anything else shows why in an
    /// information window and clears the music folder.</summary>
    internal void ChooseMusic(string path)
    {
        string? problem = MusicFolderProblem(path);
        if (problem is not null)
        {
            // The message splits at every `//` into its lines, blanks dropped.
            _host?.Open(new InformationWindow(
                [.. from part in problem.Split("//")
                 let trimmed = part.Trim()
                 where trimmed.Length > 0
                 select trimmed]));
            Apply(Config with { AudioMusic = string.Empty, PlayOwnMusic = false });
            return;
        }
        Apply(Config with { AudioMusic = path, PlayOwnMusic = true });
    }

    /// <summary>Why a folder cannot serve as the music folder, or null when it
    /// can: it is no directory, cannot be read, or holds no file with a
    /// playable or instructional extension.</summary>
    public static string? MusicFolderProblem(string path)
    {
        if (!Directory.Exists(path))
            return UiText.Format("errors.custom_music_bad_path",
                "Custom Music directory chosen is not a valid directory. Please check the directory and try again.// %s", path);
        string[] files;
        try { files = Directory.GetFiles(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return UiText.Format("errors.custom_music_bad_path",
                "Custom Music directory chosen is not a valid directory. Please check the directory and try again.// %s", path);
        }
        HashSet<string> playable = new(
            PcmSources.Extensions.Concat(BackgroundMusic.InstructionalExtensions),
            StringComparer.OrdinalIgnoreCase);
        bool containsMusic = files
            .Any(file => playable.Contains(Path.GetExtension(file).TrimStart('.')));
        return containsMusic ? null
            : UiText.Format("errors.custom_music_no_tracks",
                "Custom Music directory chosen contains no playable music files. Please check the directory and try again.// %s", path);
    }

    /// <summary>The interface scale's wording: the number with an "x", or for
    /// the automatic setting "Auto" with the scale it resolves to.</summary>
    internal static string UiScaleName(int scale, int automatic) => scale > 0
        ? ScaleName(scale)
        : UiText.Format("brilerel.options.ui_scale_auto", "Auto (%1%)", ScaleName(automatic));

    private static string ScaleName(int scale) =>
        scale.ToString(CultureInfo.InvariantCulture) + "x";

    /// <summary>The window sizes offered when the client gives none, in
    /// pixels; the setting stores their point dimensions.</summary>
    public static readonly (int Width, int Height)[] WindowSizes =
    [
        (640, 480), (800, 600), (1024, 768), (1280, 960), (1600, 1200), (1920, 1440),
        (1280, 1024), (1280, 720), (1366, 768), (1600, 900), (1920, 1080),
        (2560, 1440), (3840, 2160), (1280, 800), (1440, 900), (1680, 1050), (1920, 1200),
    ];

    /// <summary>Every offered size with its point dimensions — the client's
    /// list when it gave one, else <see cref="WindowSizes"/>.</summary>
    private List<((int Width, int Height) Pixels, (int Width, int Height) Point)> OfferedSizes()
    {
        IReadOnlyList<(int Width, int Height)>? offered = windowSizes?.Invoke();
        IReadOnlyList<(int Width, int Height)> sizes = offered is { Count: > 0 }
            ? offered : WindowSizes;
        return sizes.Select(size => (
            Pixels: size,
            Point: DisplayModes.ToPoints(size, density))).ToList();
    }

    /// <summary>The size after stepping through the offered list — from the
    /// configured size, or, when it's none of them, the first larger one.</summary>
    private GameConfig NextSize(int step)
    {
        // The offered sizes in points, as the setting stores them.
        var sizes = OfferedSizes().Select(offered => offered.Point).ToList();
        int index = sizes.FindIndex(size =>
            size.Width == Config.Width && size.Height == Config.Height);
        if (index < 0)
        {
            // Not one of the sizes: the first with a larger area, else the
            // first of all.
            int area = Config.Width * Config.Height;
            index = sizes.FindIndex(size => size.Width * size.Height > area);
            index = index < 0 ? 0 : index;
        }
        else
        {
            index = (index + step + sizes.Count) % sizes.Count;
        }
        return Config with { Width = sizes[index].Width, Height = sizes[index].Height };
    }

    /// <summary>Steps the language's font through its offered faces. The first
    /// choice on the wheel is the cleared setting, the language's
    /// default.</summary>
    private GameConfig NextFont(LanguageFontChoices choices, int step)
    {
        List<string?> choices2 = [null, .. choices.Fonts.Select(choice => choice.File)];
        string? chosen = Config.LanguageFont([Config.Language]);
        int index = choices2.FindIndex(path =>
            string.Equals(path, chosen, StringComparison.OrdinalIgnoreCase));
        index = (index < 0 ? 0 : index) + step;
        index = (index + choices2.Count) % choices2.Count;
        return Config.WithLanguageFont(Config.Language, choices2[index]);
    }

    private string FontName(LanguageFontChoices choices)
    {
        string? path = Config.LanguageFont([Config.Language]);
        if (path is not null)
        {
            // The face's own name when the language offers it, its file name
            // otherwise.
            string? chosen = choices.Fonts
                .FirstOrDefault(choice => string.Equals(choice.File, path,
                    StringComparison.OrdinalIgnoreCase))
                .Name;
            return chosen ?? Path.GetFileNameWithoutExtension(path);
        }
        return choices.Default switch
        {
            LanguageFontChoices.GameFont => UiText.Get("brilerel.options.game_font", "Game font"),
            LanguageFontChoices.SystemFont => UiText.Get("brilerel.options.system_font", "System"),
            _ => choices.Default,
        };
    }

    /// <summary>Stepping through a setting's choices round the wheel, from the
    /// current one — or the first when the current one is none of them.</summary>
    private static string Cycle(List<string> choices, string current, int step)
    {
        int index = choices.FindIndex(choice => string.Equals(choice, current, StringComparison.Ordinal));
        return choices[index < 0 ? 0 : (index + step + choices.Count) % choices.Count];
    }

    /// <summary>A number wrapped into its range: stepping past an end goes to
    /// the other.</summary>
    private static decimal Wrap(decimal value, decimal low, decimal high) =>
        value < low ? high : value > high ? low : value;

    /// <summary>The item a step away from the current one in a fixed list of
    /// steps, or the first when the current one is none of them.</summary>
    private static decimal Next(decimal[] values, decimal current, int step)
    {
        int index = Array.IndexOf(values, current);
        return values[(index < 0 ? 0 : index + step + values.Length) % values.Length];
    }

    /// <summary>A speed as shown, with up to two decimals.</summary>
    private static string Number(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The zoom speeds stepped through.</summary>
    private static readonly decimal[] ZoomSpeeds = [10, 20, 40, 80, 160, 320, 640, 1000];

    /// <summary>The tooltip for one of this panel's settings, or null when it
    /// has none.</summary>
    private string? Tip(string name) =>
        UiText.Current?.Named($"tooltip.{Strings}.{name}");
}
