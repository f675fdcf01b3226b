namespace BrileRel.Content.Settings;

using System.Globalization;
using System.Text;
using BrileRel.Content.Interface;

/// <summary>
/// The per-user settings file, config.yaml, and where it is. It holds CorsixTH's
/// settings (the keys of its config.lua and their meaning), written as YAML with
/// a comment before each key: the window size, the language and its fonts, the
/// install folder, the sound, music and announcer volumes, the movies, the clock
/// format and the warmth colours, the scrolling and the user folders (levels,
/// campaigns, saves, screenshots). Absent or mistyped keys take the defaults.
/// </summary>
public sealed record GameConfig
{
    /// <summary>Whether the window is the whole screen.</summary>
    public bool Fullscreen { get; init; }

    /// <summary>The window's client width, in pixels, at least 640.</summary>
    public int Width { get; init; } = 1280;

    /// <summary>The window's client height, in pixels, at least 480.</summary>
    public int Height { get; init; } = 800;

    /// <summary>
    /// How many screen pixels each of the game's pixels takes, 1 to 4; 0 follows
    /// the display scale of the system.
    /// </summary>
    public int UiScale { get; init; }

    /// <summary>The language used for the in-game text.</summary>
    public string Language { get; init; } = "English";

    /// <summary>Whether the window shakes during an earthquake.</summary>
    public bool EnableScreenShake { get; init; } = true;

    /// <summary>Whether the adviser is off.</summary>
    public bool AdviserDisabled { get; init; }

    /// <summary>Whether building a room shows what it is and does.</summary>
    public bool RoomInformationDialogs { get; init; } = true;

    /// <summary>
    /// How often the game saves itself: 0 never, 1 monthly, 2 weekly, 3 daily.
    /// </summary>
    public int AutosaveFrequency { get; init; } = 1;

    /// <summary>
    /// The folder holding the game's DATA, LEVELS and QDATA folders; empty for
    /// wherever the game is looked for.
    /// </summary>
    public string ThemeHospitalInstall { get; init; } = PlaceholderInstall;

    /// <summary>
    /// A font file for the letters the game's own ones do not have — the font of
    /// every language the player picks that has no font of its own; empty for a
    /// font beside the game, else one of the system that has them.
    /// </summary>
    public string UnicodeFont { get; init; } = PlaceholderUnicodeFont;

    /// <summary>
    /// A font file for each such language, by the language's name — English,
    /// Russian, ...; overrides <see cref="UnicodeFont"/> for the language, and
    /// empty falls back to it.
    /// </summary>
    public LanguageFonts LanguageFonts { get; init; } = LanguageFonts.None;

    /// <summary>
    /// The folder of the player's own levels, listed by the main menu's Single
    /// Scenario; empty for the Levels folder beside the saves folder.
    /// </summary>
    public string Levels { get; init; } = string.Empty;

    /// <summary>
    /// The folder of the player's own campaigns, in the Custom Campaign flow;
    /// empty for the Campaigns folder beside the saves folder.
    /// </summary>
    public string Campaigns { get; init; } = string.Empty;

    /// <summary>
    /// Map-file levels, not campaign ones, played without money or goals.
    /// </summary>
    public bool FreeBuildMode { get; init; }

    /// <summary>
    /// True offers to remove a destroyed room.
    /// </summary>
    public bool RemoveDestroyedRooms { get; init; }

    /// <summary>
    /// True makes the game remember the extra objects usually added to each room.
    /// </summary>
    public bool EnableAverageContents { get; init; }

    /// <summary>
    /// False shows insurance payments in green like all the others.
    /// </summary>
    public bool EnableInsuranceBlueBanknote { get; init; } = true;

    /// <summary>
    /// False hides the machine menu from the bottom panel.
    /// </summary>
    public bool MachineMenuButton { get; init; } = true;

    public bool PlaySounds { get; init; } = true;

    public decimal SoundVolume { get; init; } = 0.5m;

    public bool PlayAnnouncements { get; init; } = true;

    /// <summary>
    /// Shows the announcer's words as text.
    /// </summary>
    public bool EnableAnnouncerSubtitles { get; init; }

    public decimal AnnouncementVolume { get; init; } = 0.5m;

    /// <summary>
    /// Empty for the default API; MidiPort is likewise empty for the default port.
    /// </summary>
    public string MidiApi { get; init; } = string.Empty;

    public string MidiPort { get; init; } = string.Empty;

    public bool PlayOwnMusic { get; init; }

    /// <summary>
    /// The folder of the player's own music (OGG, MP3, WAV or MIDI), used with PlayOwnMusic.
    /// </summary>
    public string AudioMusic { get; init; } = string.Empty;

    /// <summary>
    /// A .sf2 file; empty for the SoundFont beside the game or the system's.
    /// </summary>
    public string Soundfont { get; init; } = string.Empty;

    /// <summary>
    /// False shows AM and PM on the menu bar's clock.
    /// </summary>
    public bool TwentyFourHourClock { get; init; } = true;

    /// <summary>
    /// 1 Red, 2 Blue Green Red, 3 Yellow Orange Red; reading clamps it to 1–3.
    /// </summary>
    public int WarmthColorsDisplayDefault { get; init; } = 1;

    /// <summary>
    /// One switch over every movie, including the intro and demo.
    /// </summary>
    public bool Movies { get; init; } = true;

    public bool PlayIntro { get; init; } = true;

    /// <summary>
    /// The demo plays when the main menu is left idle.
    /// </summary>
    public bool PlayDemo { get; init; } = true;

    public bool PlayMusic { get; init; } = true;

    public decimal MusicVolume { get; init; } = 0.5m;

    /// <summary>
    /// True stops the map scrolling when the mouse reaches the window's edge.
    /// </summary>
    public bool PreventEdgeScrolling { get; init; }

    /// <summary>
    /// Looks for a newer version on startup.
    /// </summary>
    public bool CheckForUpdates { get; init; } = true;

    public bool CaptureMouse { get; init; } = true;

    /// <summary>
    /// Empty for the Saves folder.
    /// </summary>
    public string Savegames { get; init; } = string.Empty;

    /// <summary>
    /// Lets the right button drag the map as well as the middle one.
    /// </summary>
    public bool RightMouseScrolling { get; init; } = true;

    /// <summary>
    /// Empty for the Screenshots folder beside the settings file.
    /// </summary>
    public string Screenshots { get; init; } = string.Empty;

    /// <summary>
    /// 0 is no momentum, up to 1, as the file's comment gives it.
    /// </summary>
    public decimal ScrollingMomentum { get; init; } = 0.8m;

    /// <summary>
    /// The file's comment gives 10 (very slow) to 1000 (very fast).
    /// </summary>
    public decimal ZoomSpeed { get; init; } = 80m;

    /// <summary>
    /// The file's comment gives 1 (very slow) to 10 (fast); ShiftScrollSpeed is the same while
    /// shift is held.
    /// </summary>
    public decimal ScrollSpeed { get; init; } = 2m;

    public decimal ShiftScrollSpeed { get; init; } = 4m;

    /// <summary>
    /// The name shown in network games.
    /// </summary>
    public string PlayerName { get; init; } = string.Empty;

    /// <summary>The file's name, in the <c>BrileRel</c> folder by default.</summary>
    public const string FileName = "config.yaml";

    /// <summary>The environment variable that points at the file.</summary>
    public const string PathVariable = "BRILEREL_CONFIG";

    /// <summary>The install folder CorsixTH's config.lua ships with — an example.</summary>
    public const string PlaceholderInstall = """X:\ThemeHospital\hospital""";

    /// <summary>The Unicode font CorsixTH's config.lua ships with — an example.</summary>
    public const string PlaceholderUnicodeFont = """X:\ThemeHospital\font.ttc""";

    /// <summary>
    /// The font file set for the first of the language's names that has one, or
    /// nothing.
    /// </summary>
    public string? LanguageFont(IEnumerable<string> names) =>
        names.Select(name => LanguageFonts.GetValueOrDefault(name.Trim()))
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));

    /// <summary>This file, with a font for a language, or without one.</summary>
    public GameConfig WithLanguageFont(string language, string? path) =>
        this with { LanguageFonts = LanguageFonts.With(language, path) };

    /// <summary>The path the file points at when the arguments do not say otherwise.</summary>
    public const string PathFileName = "config.path.txt";

    /// <summary>
    /// A file just written as text, in whatever spelling the person used: a
    /// folder (the file's own name goes into it), a YAML (or TXT) name (left as
    /// it is), anything else taken to be a folder. Blank text points nowhere.
    /// </summary>
    public static string? FromPathFile(string contents)
    {
        // Trimmed so a trailing newline left by an editor does not become part of the path.
        var text = contents.Trim();
        if (text.Length == 0)
        {
            // Null lets DefaultPath fall through to the per-user folder.
            return null;
        }

        // The extension is compared in upper case, so "Config.YML" counts as a file. A folder gets
        // the file's own name added: "D:\Games\BrileRel" becomes
        // "D:\Games\BrileRel\config.yaml". Any other extension is taken as a folder, so
        // "settings.ini" becomes "settings.ini/config.yaml".
        return Path.GetExtension(text).ToUpperInvariant() switch
        {
            ".YAML" or ".YML" or ".TXT" => text,
            _ => Path.Combine(text, FileName),
        };
    }

    /// <summary>
    /// The one file to load, named before any of the game's folders are known:
    /// the <c>BRILEREL_CONFIG</c> variable, then the install's own (a file beside
    /// the game named <see cref="PathFileName"/>), then wherever the person's own
    /// files go — <c>XDG_CONFIG_HOME</c> or <c>~/.config</c> on Linux and
    /// elsewhere, the <c>AppData</c> folder on Windows, in an <c>BrileRel</c>
    /// folder.
    /// </summary>
    public static string DefaultPath()
    {
        // An empty variable counts as unset and falls through to the next place.
        var asked = LegacyFolders.EnvironmentVariable(PathVariable);
        if (asked is { Length: > 0 })
        {
            // Returned even when no file is there; Load then writes the defaults to it.
            return asked;
        }

        // The pointer file is looked for in the folder the program runs from.
        var pointed = Path.Combine(AppContext.BaseDirectory, PathFileName);
        if (File.Exists(pointed))
        {
            var path = FromPathFile(File.ReadAllText(pointed));
            // A blank pointer file falls through to the per-user folder.
            if (path is not null)
            {
                return path;
            }
        }

        // On Windows, with no AppData, the program's folder is used. Elsewhere an empty
        // XDG_CONFIG_HOME counts as unset, and .config under HOME is used instead.
        var folder = OperatingSystem.IsWindows()
            ? Environment.GetEnvironmentVariable("AppData") ?? AppContext.BaseDirectory
            : Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
                ? config
                : Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "~", ".config");
        // E.g. XDG_CONFIG_HOME=/home/u/.config gives /home/u/.config/BrileRel/config.yaml.
        return Path.Combine(folder, "BrileRel", FileName);
    }

    /// <summary>
    /// The settings in the file: defaults, written out, when there is none, so
    /// that the settings and what they are read from agree.
    /// </summary>
    public static GameConfig Load(string path)
    {
        // Only a missing file is created; an existing one is always parsed, so Load never
        // overwrites a file that is there.
        if (!File.Exists(path))
        {
            var defaults = new GameConfig();
            try
            {
                // Writing the defaults leaves the person a commented file to edit; it is written
                // again the same way next time if this fails.
                defaults.Save(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder the person cannot write to still leaves the defaults in use.
            }

            // The defaults are returned whether or not they could be written.
            return defaults;
        }

        return Parse(File.ReadAllText(path));
    }

    /// <summary>The settings in the file's YAML text.</summary>
    public static GameConfig Parse(string text) => FromValues(SettingsYaml.Parse(text));

    /// <summary>Settings out of the file's keys; absent or mistyped keys take the defaults.</summary>
    internal static GameConfig FromValues(Dictionary<string, object?> values)
    {
        // Only a parsed boolean counts, so a quoted 'true' is text and keeps the fallback.
        bool Bool(string name, bool fallback) => values.GetValueOrDefault(name) is bool value ? value : fallback;
        // Only whole numbers inside the int range count: 2.0 gives 2, while 2.5 or 3000000000 keep
        // the fallback instead of being rounded or overflowing.
        int Int(string name, int fallback) =>
            values.GetValueOrDefault(name) is decimal value && value == decimal.Truncate(value)
            && value is >= int.MinValue and <= int.MaxValue ? (int)value : fallback;
        // Numbers are not range-checked here; whatever value the file holds is kept.
        decimal Number(string name, decimal fallback) =>
            values.GetValueOrDefault(name) is decimal value ? value : fallback;
        // A value that is not text keeps the fallback, e.g. a bare number under player_name leaves
        // it empty.
        string Text(string name, string fallback) => values.GetValueOrDefault(name) as string ?? fallback;

        // The fallbacks come from a fresh instance, so each one is the property's initialiser;
        // changing a default there changes both new files and what a missing key reads as.
        var defaults = new GameConfig();
        // Each key name here must match the one ToText writes, or a saved value never reads back.
        // ui_scale is clamped to 0–4, so 7 reads as 4 and -1 as 0. warmth_colors_display_default
        // is clamped to 1–3, so 0 reads as 1 and 5 as 3. An unicode_fonts that is not a mapping
        // keeps the default, and entries whose value is not text are dropped.
        return new GameConfig
        {
            Fullscreen = Bool("fullscreen", defaults.Fullscreen),
            Width = Int("width", defaults.Width),
            Height = Int("height", defaults.Height),
            UiScale = Math.Clamp(Int("ui_scale", defaults.UiScale), 0, 4),
            Language = Text("language", defaults.Language),
            EnableScreenShake = Bool("enable_screen_shake", defaults.EnableScreenShake),
            AdviserDisabled = Bool("adviser_disabled", defaults.AdviserDisabled),
            RoomInformationDialogs = Bool("room_information_dialogs", defaults.RoomInformationDialogs),
            AutosaveFrequency = Int("autosave_frequency", defaults.AutosaveFrequency),
            ThemeHospitalInstall = Text("theme_hospital_install", defaults.ThemeHospitalInstall),
            UnicodeFont = Text("unicode_font", defaults.UnicodeFont),
            LanguageFonts = values.GetValueOrDefault("unicode_fonts") is Dictionary<string, object?> fonts
                ? new LanguageFonts(fonts.Where(field => field.Value is string)
                    .Select(field => KeyValuePair.Create(field.Key, (string)field.Value!)))
                : defaults.LanguageFonts,
            Levels = Text("levels", defaults.Levels),
            Campaigns = Text("campaigns", defaults.Campaigns),
            FreeBuildMode = Bool("free_build_mode", defaults.FreeBuildMode),
            RemoveDestroyedRooms = Bool("remove_destroyed_rooms", defaults.RemoveDestroyedRooms),
            EnableAverageContents = Bool("enable_avg_contents", defaults.EnableAverageContents),
            EnableInsuranceBlueBanknote =
                Bool("enable_insurance_blue_banknote", defaults.EnableInsuranceBlueBanknote),
            MachineMenuButton = Bool("machine_menu_button", defaults.MachineMenuButton),
            PlaySounds = Bool("play_sounds", defaults.PlaySounds),
            SoundVolume = Number("sound_volume", defaults.SoundVolume),
            PlayAnnouncements = Bool("play_announcements", defaults.PlayAnnouncements),
            EnableAnnouncerSubtitles = Bool("enable_announcer_subtitles", defaults.EnableAnnouncerSubtitles),
            AnnouncementVolume = Number("announcement_volume", defaults.AnnouncementVolume),
            PlayMusic = Bool("play_music", defaults.PlayMusic),
            Movies = Bool("movies", defaults.Movies),
            TwentyFourHourClock = Bool("twentyfour_hour_clock", defaults.TwentyFourHourClock),
            WarmthColorsDisplayDefault =
                Math.Clamp(Int("warmth_colors_display_default", defaults.WarmthColorsDisplayDefault), 1, 3),
            MidiApi = Text("midi_api", defaults.MidiApi),
            MidiPort = Text("midi_port", defaults.MidiPort),
            Soundfont = Text("soundfont", defaults.Soundfont),
            PlayOwnMusic = Bool("play_own_music", defaults.PlayOwnMusic),
            AudioMusic = Text("audio_music", defaults.AudioMusic),
            PlayIntro = Bool("play_intro", defaults.PlayIntro),
            PlayDemo = Bool("play_demo", defaults.PlayDemo),
            MusicVolume = Number("music_volume", defaults.MusicVolume),
            PreventEdgeScrolling = Bool("prevent_edge_scrolling", defaults.PreventEdgeScrolling),
            CaptureMouse = Bool("capture_mouse", defaults.CaptureMouse),
            CheckForUpdates = Bool("check_for_updates", defaults.CheckForUpdates),
            Screenshots = Text("screenshots", defaults.Screenshots),
            Savegames = Text("savegames", defaults.Savegames),
            RightMouseScrolling = Bool("right_mouse_scrolling", defaults.RightMouseScrolling),
            ScrollingMomentum = Number("scrolling_momentum", defaults.ScrollingMomentum),
            ZoomSpeed = Number("zoom_speed", defaults.ZoomSpeed),
            ScrollSpeed = Number("scroll_speed", defaults.ScrollSpeed),
            ShiftScrollSpeed = Number("shift_scroll_speed", defaults.ShiftScrollSpeed),
            PlayerName = Text("player_name", defaults.PlayerName),
        };
    }

    /// <summary>Writes the file, creating its folder when there is none.</summary>
    public void Save(string path)
    {
        // The full path makes a bare file name resolve to the current folder. GetDirectoryName
        // gives null only for a root, which needs no creating.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (folder is not null)
        {
            // Does nothing when the folder is already there.
            Directory.CreateDirectory(folder);
        }

        // The whole file is rewritten, so any hand edits to comments or extra keys are replaced.
        File.WriteAllText(path, ToText());
    }

    /// <summary>The file's text, one key per line, each with its comment.</summary>
    public string ToText()
    {
        // Each block starts with a blank line and ends with a newline, so every key sits on its
        // own line under its comment. Keys end with \n on every system.
        var text = new StringBuilder();
        text.Append(
            """
            #------------------------ BrileRel configuration file -------------------------
            # Lines starting with # (like this one) are ignored. This is YAML.
            # Text settings have their values between single quotes, e.g.
            #  setting: 'value'
            # (a quote inside is written twice). Number settings have nothing around their
            # value, e.g. setting: 42; true and false are written as they are.
            # If you wish to go back to the default settings for everything, you can delete
            # this text file and it will be re-created when you play the game.
            # The settings and their meaning are CorsixTH's.
            #------------------------------------------------------------------------------
            # Language to use for ingame text. Between the square braces should be one of:
            #  English  / en / eng
            #  French   / fr / fre / fra
            #  German   / de / ger / deu
            #  Italian  / it / ita
            #  Spanish  / es / spa
            #  Swedish  / sv / swe
            # or one of CorsixTH's translations the game's font can draw:
            #  Brazilian Portuguese / pt_br / br    Danish / da / dk    Dutch / nl / dut
            #  Finnish / fi / fin    Norwegian / nb / nob    Portuguese / pt
            # or one drawn with a Unicode font (see unicode_font below):
            #  Russian / ru / rus    Ukrainian / uk / ukr    Polish / pl / pol
            #  Czech / cs / cze    Hungarian / hu / hun    Greek / el / gre
            #  Chinese (simplified) / zh(s)    Chinese (traditional) / zh(t)
            #  Japanese / ja / jp    Korean / ko / kor
            # The game's own language files (LANG-n.DAT) are used where installed, with
            # CorsixTH's translation laid over them; otherwise English, or the first one
            # installed, is used.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "language: {0}\n", Quote(Language));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Fullscreen mode. If this is set to false, then the game will run in a window.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "fullscreen: {0}\n", Yaml(Fullscreen));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Screen size. Must be at least 640 by 480.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "width: {0}\nheight: {1}\n", Width, Height);

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Interface scale: how many screen pixels each of the game's pixels takes, 1 to
            # 4, so that the game stays sharp on a screen of high density. 0 follows the
            # display scale of the system (150 % and up gives 2).
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "ui_scale: {0}\n", UiScale);

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Screen shake during earthquakes. If this is set to false, the screen keeps
            # still.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "enable_screen_shake: {0}\n", Yaml(EnableScreenShake));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Adviser. If set to true, the adviser does not give any advice.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "adviser_disabled: {0}\n", Yaml(AdviserDisabled));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Room information dialogs. If set to true, a room's description is shown the
            # first time one is built.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "room_information_dialogs: {0}\n", Yaml(RoomInformationDialogs));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # How often the game saves itself:
            #  0 never, 1 monthly (default), 2 weekly, 3 daily
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "autosave_frequency: {0}\n", AutosaveFrequency);

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Free build mode: levels from a map file (--map), but not campaign levels, are
            # played without money. Building and staff cost nothing and there are no goals.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "free_build_mode: {0}\n", Yaml(FreeBuildMode));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # By default the player selects any extra objects they want for each room they
            # build. If you would like the game to remember what you usually add, then
            # change this option to true.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "enable_avg_contents: {0}\n", Yaml(EnableAverageContents));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # By default patient payments made via an insurance company feature a blue
            # floating banknote animation, allowing for immediate visual distinction
            # from payments made directly to the hospital. If you prefer the original
            # display style, where all payments are in green, you can disable this option.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "enable_insurance_blue_banknote: {0}\n", Yaml(EnableInsuranceBlueBanknote));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # By default machine menu is shown in a bottom panel. If you would like the
            # game to hide it change this option to false.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "machine_menu_button: {0}\n", Yaml(MachineMenuButton));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # By default destroyed rooms can't be removed. If you would like the game to
            # give you the option of removing a destroyed room change this option to true.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "remove_destroyed_rooms: {0}\n", Yaml(RemoveDestroyedRooms));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Theme Hospital install folder: the folder with the game's DATA, LEVELS and
            # QDATA folders. When it is not there, the game is looked for in the usual places.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "theme_hospital_install: {0}\n", Quote(ThemeHospitalInstall));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Font file setting.
            # Specify a font file here if you wish to play the game in a language not
            # present in the original game. Examples include Russian, Chinese and Polish.
            # When it is not there, CorsixTHUnicode.ttf or GoNotoKurrent-Regular.ttf beside
            # the game is used, else a font of the system that has the language's letters.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "unicode_font: {0}\n", Quote(UnicodeFont));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # A font file for each language, by the language's name, chosen in the
            # options window or written here, e.g.
            #  unicode_fonts:
            #    Russian: 'C:\Windows\Fonts\tahoma.ttf'
            # A language without one is drawn with the game's own font, or, when that
            # has not its letters, with unicode_font above, else a font of the system.
            #

            """);
        // An empty map is written as {} so the key still reads back as a mapping; a bare key with
        // nothing under it would read as null.
        text.Append(LanguageFonts.Count > 0 ? "unicode_fonts:\n" : "unicode_fonts: {}\n");
        // Sorted without regard to case so the same fonts always give the same file, whatever
        // order they were added in.
        foreach (var (name, path) in LanguageFonts.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Names are quoted as well as paths, so a name like Chinese (simplified) stays one
            // key.
            text.AppendFormat(CultureInfo.InvariantCulture, "  {0}: {1}\n", Quote(name), Quote(path));
        }

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Folders of your own levels and campaigns, listed by the main menu's Single
            # Scenario and Custom Campaign. Left empty, they are the Levels and Campaigns
            # folders beside the saves folder.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "levels: {0}\ncampaigns: {1}\n",
            Quote(Levels), Quote(Campaigns));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Sounds: By default enabled and set at level 0.5
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "play_sounds: {0}\n", Yaml(PlaySounds));
        text.AppendFormat(CultureInfo.InvariantCulture, "sound_volume: {0}\n", Number(SoundVolume));
        text.AppendFormat(CultureInfo.InvariantCulture, "play_announcements: {0}\n", Yaml(PlayAnnouncements));
        text.AppendFormat(CultureInfo.InvariantCulture, "announcement_volume: {0}\n", Number(AnnouncementVolume));
        text.AppendFormat(CultureInfo.InvariantCulture, "enable_announcer_subtitles: {0}\n", Yaml(EnableAnnouncerSubtitles));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Background music: By default enabled and set at level 0.5
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "play_music: {0}\n", Yaml(PlayMusic));
        text.AppendFormat(CultureInfo.InvariantCulture, "music_volume: {0}\n", Number(MusicVolume));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Midi API and Device settings. Empty for the default; the sound settings
            # list the APIs and ports there are.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "midi_api: {0}\nmidi_port: {1}\n",
            Quote(MidiApi), Quote(MidiPort));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # SoundFont: the default MIDI synthesiser plays the music with the
            # GeneralUser-GS or FluidR3 SoundFont beside the game, or the system's, where
            # there is one; another SoundFont file (.sf2) can be given here.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "soundfont: {0}\n", Quote(Soundfont));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Custom music. If you want to listen to your own music, set play_own_music to
            # true and audio_music to the folder of your music (OGG, MP3, WAV or MIDI
            # files). A file called "names.txt" with a file name on one row followed by the
            # name to show on the next names the songs.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "play_own_music: {0}\naudio_music: {1}\n", Yaml(PlayOwnMusic), Quote(AudioMusic));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Movie global on/off switch.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "movies: {0}\n", Yaml(Movies));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # The menu bar's clock: 24 hours (true) or AM and PM (false).
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "twentyfour_hour_clock: {0}\n", Yaml(TwentyFourHourClock));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Warmth Colors display settings.
            # This specifies which display method is set for warmth colours by default.
            # Possible values: 1 (Red), 2 (Blue Green Red) and 3 (Yellow Orange Red).
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "warmth_colors_display_default: {0}\n", WarmthColorsDisplayDefault);

        text.Append(
            """

            # Intro movie: Enabled by default
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "play_intro: {0}\n", Yaml(PlayIntro));

        text.Append(
            """

            # Demo movie (played on idle at main menu): Enabled by default
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "play_demo: {0}\n", Yaml(PlayDemo));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Edge scrolling: By default enabled (prevent_edge_scrolling = false).
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "prevent_edge_scrolling: {0}\n", Yaml(PreventEdgeScrolling));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Capture mouse: By default enabled (capture_mouse = true).
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "capture_mouse: {0}\n", Yaml(CaptureMouse));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Automatically check for updates.
            # If set to true, the game will automatically check for and alert you to newer
            # versions on startup.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "check_for_updates: {0}\n", Yaml(CheckForUpdates));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Screenshots. By default, the "Screenshots" folder alongside this config file
            # is used for saving screenshots. Should this not be suitable, point this to a
            # folder which is more suitable.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "screenshots: {0}\n", Quote(Screenshots));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Savegames. By default, the "Saves" folder is used for saved games. Point this
            # to another folder to keep them there instead.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "savegames: {0}\n", Quote(Savegames));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Right Mouse Scrolling: whether the right mouse button drags the map as well as
            # the middle one (CorsixTH has it off; on here, as the game always had it).
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "right_mouse_scrolling: {0}\n", Yaml(RightMouseScrolling));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Scrolling Momentum.
            # Determines the amount of momentum when scrolling the map with the mouse.
            # This should be a value between 0 and 1 where 0 is no momentum
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "scrolling_momentum: {0}\n", Number(ScrollingMomentum));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Zoom Speed: By default this is set at 80
            # Any number value between 10 and 1000, 10 is very slow and 1000 is very fast!
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "zoom_speed: {0}\n", Number(ZoomSpeed));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Scroll Speeds: The speed of scrolling with and without shift being held.
            # Any number value between 1 and 10, 1 is very slow and 10 is fast!
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "scroll_speed: {0}\nshift_scroll_speed: {1}\n",
            Number(ScrollSpeed), Number(ShiftScrollSpeed));

        text.Append(
            """

            #------------------------------------------------------------------------------
            # Your name in network games, between single quotes like 'NAME'.
            #

            """);
        text.AppendFormat(CultureInfo.InvariantCulture, "player_name: {0}\n", Quote(PlayerName));

        return text.ToString();
    }

    /// <summary>The edge, momentum and wheel-dolly values.</summary>
    public ScrollSettings ScrollSettings() => new(
        ScrollSpeed: (double)ScrollSpeed,
        ShiftScrollSpeed: (double)ShiftScrollSpeed,
        ZoomSpeed: (double)ZoomSpeed,
        Momentum: (double)ScrollingMomentum,
        PreventEdgeScrolling);

    /// <summary>The game's own translations: the names of each and its number.</summary>
    private static readonly (string[] Names, int Number)[] OriginalLanguages =
    [
        (["English", "en", "eng"], 0),
        (["Français", "French", "fr", "fre", "fra"], 1),
        (["Deutsch", "German", "de", "ger", "deu"], 2),
        (["Italiano", "Italian", "it", "ita"], 3),
        (["Español", "Spanish", "es", "spa", "esp", "sp"], 4),
        (["Svenska", "Swedish", "sv", "swe"], 5),
    ];

    /// <summary>
    /// The number of the game's own translation the language names (the first
    /// ones of Text.GetStringArray), or nothing for one of CorsixTH's own.
    /// </summary>
    public int? OriginalLanguageNumber()
    {
        foreach (var (names, number) in OriginalLanguages)
        {
            // Trimmed and compared without regard to case, so " french " gives 1. A translation
            // that is not the game's own, such as Russian, gives null.
            if (names.Any(name => string.Equals(name, Language.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return number;
            }
        }

        // Null means the language is one of CorsixTH's translations, not one of the game's own
        // files.
        return null;
    }

    /// <summary>The name of one of the game's translations, by Text.GetStringArray's number, or nothing.</summary>
    public static string? OriginalLanguageName(int number) =>
        OriginalLanguages.FirstOrDefault(language => language.Number == number).Names?[0];

    /// <summary>
    /// Written in lower case as the header tells the reader; bool.ToString would give True and
    /// False.
    /// </summary>
    private static string Yaml(bool value) => value ? "true" : "false";

    /// <summary>
    /// Invariant, so 0.5 is never written as 0,5 under a culture with a decimal comma, which would
    /// not read back as a number.
    /// </summary>
    private static string Number(decimal value) =>
        value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The folder one of the user-pointed settings names, or the folder after it
    /// beside the saves folder when there is none.
    /// </summary>
    public static string UserFolder(string configured, string savesFolder, string name) =>
        string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(savesFolder)) ?? savesFolder,
                name)
            : configured;

    /// <summary>
    /// Text values are written in the single-quoted form the header describes, a quote inside
    /// written twice: O'Neil becomes 'O''Neil'.
    /// </summary>
    private static string Quote(string value) => SettingsYaml.Quote(value);
}
