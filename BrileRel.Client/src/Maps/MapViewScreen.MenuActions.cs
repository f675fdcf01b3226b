using System.Diagnostics;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client;
using BrileRel.Client.Audio;
using BrileRel.Client.Input;
using BrileRel.Client.Movies;
using BrileRel.Client.Rendering;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content;
using BrileRel.Content.Audio;
using BrileRel.Content.Interface;
using BrileRel.Content.Languages;
using BrileRel.Content.Levels;
using BrileRel.Content.Saves;
using BrileRel.Content.Settings;
using BrileRel.Formats;
using BrileRel.Net.Protocol;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using GameTexture = Microsoft.Xna.Framework.Graphics.Texture2D;

namespace BrileRel.Client.Maps;

/// <summary>Shows a map: the host's level when joined over the network, otherwise the chosen one.</summary>
sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
    // ---------- menus ----------

    private void MenuAction(string action)
    {
        switch (action)
        {
            case "save":
            case "load":
                // Saving and loading are offered only in a local game; any other session gets a
                // notice instead of the window.
                if (_session is not LocalSession)
                {
                    ShowNotice(UiText.Get("brilerel.status.only_local_save", "Only local games can be saved and loaded"));
                    break;
                }
                // Refused while a build or furnish tool is active, because the window would
                // otherwise open over a half-placed room or object.
                if (_buildTool.IsActive || _furnishTool.IsActive)
                {
                    ShowNotice(UiText.Get("brilerel.status.finish_building_first", "Finish building before saving or loading"));
                    break;
                }
                _windows.Open(new SaveLoadWindow(_saves, action == "save", SaveGameTo, LoadGame,
                    _install.FindDirectory("SAVE")));
                break;
            case "quicksave":
            case "quickload":
                QuickSave(action == "quickload");
                break;
            case "restart":
                _windows.Open(new ConfirmWindow(Confirmation(7, "Are you sure you want to restart the level?"),
                    () => ((IWindowHost)this).StartLevel(false)));
                break;
            case "quit":
                if (_session is LocalSession)
                    _windows.Open(new ConfirmWindow(Confirmation(1, "Are you sure you want to quit?"), ReturnToMainMenu));
                else
                    _windows.Open(new ConfirmWindow(Confirmation(1, "Are you sure you want to quit?"),
                        () => ExitRequested = true));
                break;
            case "options":
                _windows.Open(NewOptionsWindow());
                break;
            case "savereplay":
                SaveReplay();
                break;
            case "debugrat":
                MakeDebugRat();
                break;
            case "replays":
                _windows.Open(new ReplayListWindow(Path.Combine(_saves.Directory, "Replays"), WatchReplay));
                break;
            case "newgame":
                _windows.Open(new NewGameWindow(AvailableDifficulties(_install), _config.PlayerName, StartCampaign,
                    SavePlayerName));
                break;
            // The guarded cases are tried in order: a network game always toggles the lobby, and
            // only outside one does the level list open. With no levels loaded, "levels" does
            // nothing.
            case "levels" when _session is NetworkSession network:
                ToggleLobby(network);
                break;
            case "levels" when _levels.Count > 0:
                _levelList = true;
                break;
        }
    }

    /// <summary>Saves the game so it can be played back. Only what happened is kept, not every picture.</summary>
    private void SaveReplay()
    {
        // Both a recording and a simulation are needed, because Finish takes the simulation.
        if (_session is not { Recording: { } replay, Simulation: { } simulation })
        {
            ShowNotice(UiText.Get("brilerel.status.no_replay", "There is no game to record"));
            return;
        }
        // The name is the level's file name plus the local time, written with the invariant
        // culture so the digits do not change with the player's locale. Hyphens stand in for the
        // time separators because colons are not allowed in Windows file names.
        string name = string.Create(CultureInfo.InvariantCulture, $"{Path.GetFileNameWithoutExtension(replay.LevelName)} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.cnreplay");
        string path = Path.Combine(_saves.Directory, "Replays", name);
        try
        {
            // The recording is finished before it is written. Only I/O and access errors are
            // turned into a notice; anything else thrown here is not caught.
            replay.Finish(simulation);
            replay.Save(path);
            ShowNotice(UiText.Format("brilerel.status.replay_saved", "Saved the replay %1%", Path.GetFileNameWithoutExtension(path)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowNotice(UiText.Format("brilerel.status.cannot_save_replay", "Cannot save the replay: %1%", exception.Message));
        }
    }

    /// <summary>Replaces the game with a replay of it.</summary>
    private void WatchReplay(string path)
    {
        ReplaySession replay;
        // The replay is fully loaded before the current session is touched, so an unreadable file
        // leaves the game that is running as it was.
        try { replay = new ReplaySession(Path.GetFileNameWithoutExtension(path), Replay.Load(path), BaseGameContent.Create()); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowNotice(UiText.Format("brilerel.status.cannot_watch", "Cannot watch %1%: %2%", Path.GetFileName(path), exception.Message));
            return;
        }

        // The old session is disposed first, and only then replaced. The error and the pending
        // demo steps are cleared because they belonged to the game that was just dropped.
        _session?.Dispose();
        replay.SetSpeed(GameSpeed.MaxSpeed);
        _session = replay;
        _error = null;
        _demoPending = _demoDeskPending = _demoDiagnosisPending = _demoMachinePending = _demoToiletsPending = false;
        _demoFurniture.Clear();
        PrepareMapIfReady();
        ShowNotice(UiText.Get("brilerel.status.watching_replay", "Watching a replay: your commands are not taken; pick a level or load a game to play again"));
    }

    /// <summary>The wording of a confirmation question, by its number in the original texts' section 35.</summary>
    private string Confirmation(int index, string fallback) => _texts?.String(35, index) ?? fallback;

    /// <summary>Writes the running game to a file, so it can be played again.</summary>
    private bool SaveGameTo(string path)
    {
        // Returns false for any session that is not local, so the save window can tell the save
        // did not happen.
        if (_session is not LocalSession local)
            return false;
        try
        {
            SaveGameStore.Save(path, local.Name, local.Simulation);
            ShowNotice(UiText.Format("brilerel.status.saved", "Saved %1%", Path.GetFileNameWithoutExtension(path)));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowNotice(UiText.Format("brilerel.status.cannot_save", "Cannot save: %1%", exception.Message));
            return false;
        }
    }

    /// <summary>The file a screenshot should be written to, if one was asked for; taking it clears the request.</summary>
    public string TakeScreenshotRequest()
    {
        // The request is taken and cleared, so each screenshot is written once even if this is
        // asked for again.
        string request = _screenshotRequest;
        _screenshotRequest = null;
        return request;
    }

    /// <summary>A screenshot was taken, so the game says so with a sound.</summary>
    public void ScreenshotSaved() => _sounds.Play("SNAPSHOT.WAV");

    /// <summary>
    /// Asks for a picture of the screen, once the frame that shows it has been drawn.
    /// </summary>
    private void RequestScreenshot()
    {
        // A configured folder has any trailing separators removed. Without one, a "Screenshots"
        // folder next to the config file is used, or next to "config.yaml" in the working
        // directory when there is no config path.
        string directory = _config.Screenshots is { Length: > 0 } folder
            ? folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_configPath ?? "config.yaml")) ?? ".", "Screenshots");
        string path = Path.Combine(directory,
            FormattableString.Invariant($"Screenshot_{DateTime.Now:yyyyMMdd-HHmmss}.png"));
        // Names only go down to the second, so a second request in the same second finds the file
        // already there. It is refused rather than overwriting the first.
        if (File.Exists(path))
            Console.Error.WriteLine("Screenshot failed: File already exists");
        else
            _screenshotRequest = path;
    }

    /// <summary>The characters the keyboard produces, for any box that is being typed into.</summary>
    public void TextInput(char character) =>
        _windows.Windows.OfType<ITextInputWindow>().FirstOrDefault(window => window.IsCapturing)?.Type(character);

    /// <summary>Opens the chat when someone types in a network game, and hands Return to it while it is typed into.</summary>
    private void UpdateChat(bool returnPressed)
    {
        if (_session is not NetworkSession network)
            return;
        ChatWindow chat = _windows.Windows.OfType<ChatWindow>().FirstOrDefault();
        // Return starts typing only when no tool, editor or main menu would want the key for
        // itself.
        bool typing = returnPressed && !_buildTool.IsActive && !_furnishTool.IsActive
            && _editorTool == null && _mainMenu == null;
        // The chat also opens on its own when messages have arrived since the last look.
        if (chat == null && (typing || network.ChatCount > _chatSeen))
        {
            chat = new ChatWindow(() => network.Chat, network.Say);
            _windows.Open(chat);
        }
        if (typing)
            chat.StartTyping();
        // The count is brought up to date on every call, so messages already seen do not open a
        // chat the player has closed.
        _chatSeen = network.ChatCount;
    }

    public bool TakeFullscreenToggleRequest()
    {
        bool requested = _fullscreenToggleRequested;
        _fullscreenToggleRequested = false;
        return requested;
    }

    public Point? TakeWindowSizeRequest()
    {
        Point? requested = _windowSizeRequest;
        _windowSizeRequest = null;
        return requested;
    }

    private void ToggleFullscreen()
    {
        _fullscreenToggleRequested = true;
        // The flag is only requested here; the switch itself happens when the game loop takes the
        // request.
        _config = _config with { Fullscreen = !_config.Fullscreen };
        SaveConfig();
    }

    private void ToggleSounds()
    {
        _config = _config with { PlaySounds = !_config.PlaySounds };
        // The sounds are loaded again with the new setting, and the old ones are disposed first.
        _sounds.Dispose();
        _sounds = SoundEffects.Load(_install, _config);
        SaveConfig();
    }

    private void ToggleAnnouncements()
    {
        _config = _config with { PlayAnnouncements = !_config.PlayAnnouncements };
        SaveConfig();
    }

    BackgroundMusic IWindowHost.Music => _music;

    int IWindowHost.TemperatureTheme => _temperatureTheme;

    void IWindowHost.SetPlayMusic(bool on)
    {
        _music.PlayMusic = on;
        _config = _config with { PlayMusic = on };
        SaveConfig();
    }

    void IWindowHost.SavePlaylist()
    {
        // A playlist that cannot be written is dropped without a notice.
        try { File.WriteAllLines(DisabledTracksPath, _music.DisabledTracks()); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private string DisabledTracksPath => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_configPath ?? "config.yaml")) ?? ".", "disabledtracks.txt");

    private void ToggleMusic()
    {
        // The setting follows what the music reports after toggling, not just the negated old
        // value.
        _config = _config with { PlayMusic = _music.TogglePlayMusic() };
        SaveConfig();
    }

    /// <summary>Plays a movie when movies are on; otherwise goes straight on to what follows it.</summary>
    /// <param name="path">The file to play, or nothing if there isn't one.</param>
    /// <param name="waitForStop">Whether the game waits for the movie to end rather than carrying on.</param>
    /// <param name="onDone">What to do once the movie has ended.</param>
    /// <param name="sound">A sound to play along with the movie.</param>
    private void PlayMovie(string path, bool waitForStop, Action onDone = null, string sound = null)
    {
        // With movies off or no file, onDone runs at once, before this returns.
        if (!_config.Movies || path == null)
        {
            onDone?.Invoke();
            return;
        }
        // If the movie does not start, neither the music nor the extra sound is touched. The
        // volume is twice the sound volume, capped at 1: for example 0.3 gives 0.6, and 0.5 or
        // more gives 1.
        if (!_movie.Play(path, waitForStop, () =>
        {
            // The music held while it played starts again.
            if (_holdingMusic && _music.IsPaused)
                _music.TogglePause();
            _holdingMusic = false;
            // Whatever the player was doing while it played must not run once it is over.
            _previousMouse = InputScript.Mouse();
            _previousKeys = InputScript.Keyboard();
            onDone?.Invoke();
        }, (float)Math.Clamp(_config.SoundVolume * 2, 0m, 1m)))
            return;
        if (_movie.HasAudio || sound != null)
        {
            // The movie's own sound, or the one played with it: the music is held so it does not talk over it.
            if (_music.Current != null && !_music.IsPaused)
                _holdingMusic = _music.TogglePause();
        }
        if (sound != null)
            _sounds.Play(sound);
    }

    /// <summary>Runs the movie being played, and stops or pauses it when asked to.</summary>
    private void UpdateMovie(bool hasFocus)
    {
        _movie.Update();
        KeyboardState keys = InputScript.Keyboard();
        MouseState mouse = InputScript.Mouse();
        // A key counts on the frame it goes down, as the click does.
        bool Pressed(Keys key) => keys.IsKeyDown(key) && !_previousKeys.IsKeyDown(key);
        if (hasFocus && _movie.IsPlaying)
        {
            // A click counts only on the frame the button goes down, not while it is held.
            if (mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released
                || HotkeyInput.Pressed(_hotkeys["global_stop_movie"], keys, Pressed)
                || HotkeyInput.Pressed(_hotkeys["global_stop_movie_alt"], keys, Pressed))
                _movie.Stop();
            else if (HotkeyInput.Pressed(_hotkeys["global_pause_movie"], keys, Pressed))
                _movie.TogglePause();
        }
        // The previous input is tracked here only while a movie plays; otherwise the rest of the
        // screen keeps it.
        if (_movie.IsPlaying)
        {
            _previousKeys = keys;
            _previousMouse = mouse;
        }
    }

    /// <summary>Counts how long nothing has been happening, and shows the demo movie when that goes on too long.</summary>
    private void UpdateDemoIdle(GameTime gameTime)
    {
        KeyboardState keys = InputScript.Keyboard();
        MouseState mouse = InputScript.Mouse();
        bool somethingHappened = keys.GetPressedKeyCount() > 0
            || mouse.X != _previousMouse.X || mouse.Y != _previousMouse.Y
            || mouse.LeftButton == ButtonState.Pressed || mouse.RightButton == ButtonState.Pressed;
        // Idle time builds up only while the main menu is the topmost window and the demo is
        // enabled; any key, movement or button starts it again from zero.
        if (_mainMenu == null || _windows.Windows.LastOrDefault() != _mainMenu || somethingHappened || !_config.PlayDemo)
        {
            _idleMilliseconds = 0;
            return;
        }
        _idleMilliseconds += gameTime.ElapsedGameTime.TotalMilliseconds;
        // 30240 ms is just over 30 seconds. The count is reset before playing, so the demo comes
        // back only after another full idle spell.
        if (_idleMilliseconds > 30240)
        {
            _idleMilliseconds = 0;
            PlayMovie(_movieFiles.Demo, false);
        }
    }

    /// <summary>The movie that introduces a level, if the campaign has one for it.</summary>
    private void PlayAdvanceMovie(int level)
    {
        if (_movieFiles.Advance.TryGetValue(level, out string path))
            PlayMovie(path, true, sound: level == 12 ? "DICE122M.WAV" : "DICEYFIN.WAV");
    }

    /// <summary>When the level is lost, a movie that shows it, with a headline drawn over it.</summary>
    private void PlayLoseMovie()
    {
        if (_movieFiles.Lose.Count == 0)
            return;
        (int level, string path) = _movieFiles.Lose.ElementAt(Random.Shared.Next(_movieFiles.Lose.Count));
        PlayMovie(path, true);
        // With movies off, or a movie that did not start, there is nothing to draw a headline
        // over.
        if (!_movie.IsPlaying)
            return;
        IReadOnlyList<string> headlines = LoseHeadlines.For(level, _texts);
        GameTexture overlay = headlines is { Count: > 0 }
            ? LoseHeadlines.Render(_device, ((IWindowHost)this).Graphics, headlines[Random.Shared.Next(headlines.Count)])
            : null;
        if (overlay != null)
            _movie.SetOverlay(overlay, _movie.Length - LoseHeadlines.Before(level));
    }

    /// <summary>Opens the lobby to choose the level and see the others, or closes a lobby already open.</summary>
    private void ToggleLobby(NetworkSession network)
    {
        LobbyWindow lobby = _windows.Windows.OfType<LobbyWindow>().FirstOrDefault();
        if (lobby != null)
        {
            _windows.Close(lobby);
            return;
        }
        // The lobby is given functions, not values, so it always shows the session's current
        // levels, level and host.
        _windows.Open(new LobbyWindow(() => network.Levels, () => network.Level, () => network.IsHost, network.ChooseLevel));
    }

    /// <summary>Makes a rat inside the part of the map that is showing.</summary>
    private void MakeDebugRat()
    {
        // The rat's area is the visible part of the world, in world pixels: a top-left of (10,5)
        // showing 40×30 pixels gives (10,5) to (50,35).
        Point topLeft = _camera.TopLeft(ViewSize);
        Point shown = _camera.WorldSize(ViewSize);
        _session?.Submit(new MakeDebugRatCommand(topLeft.X, topLeft.Y, topLeft.X + shown.X, topLeft.Y + shown.Y));
    }

    /// <summary>Remembers the player's name, which the game will call them.</summary>
    private void SavePlayerName(string name)
    {
        _config = _config with { PlayerName = name };
        SaveConfig();
    }

    /// <summary>Writes the settings back to the config file, or says why it could not.</summary>
    private void SaveConfig()
    {
        // Without a config path the settings stay in memory only.
        if (_configPath == null)
            return;
        try { _config.Save(_configPath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { ShowNotice(UiText.Format("brilerel.status.cannot_save_settings", "Cannot save the settings: %1%", exception.Message)); }
    }

    private void ToggleAdviser()
    {
        _config = _config with { AdviserDisabled = !_config.AdviserDisabled };
        _adviser.IsEnabled = !_config.AdviserDisabled;
        if (!_adviser.IsEnabled)
            _adviser.DismissAll();
        // Saved here, not through SaveConfig, so a failed save shows its error and returns without
        // the adviser's status notice.
        if (_configPath != null)
        {
            try { _config.Save(_configPath); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { ShowNotice(UiText.Format("brilerel.status.cannot_save_settings", "Cannot save the settings: %1%", exception.Message)); return; }
        }
        ShowNotice(_adviser.IsEnabled ? UiText.Get("brilerel.status.adviser_back", "The adviser is back") : UiText.Get("brilerel.status.adviser_quiet", "The adviser is quiet"));
    }

    /// <summary>
    /// Each sub-window's way back builds a new options window, so it shows the settings as they are
    /// by then.
    /// </summary>
    private OptionsWindow NewOptionsWindow() => new(_config, ApplyConfig,
            InstalledLanguageNames(_install),
            () => _windows.Open(new HotkeyAssignWindow(_hotkeys, SaveHotkeys,
                () => _windows.Open(NewOptionsWindow()))),
            FontChoices,
            PreviewLanguage,
            OpenSettingsDialog,
            () => _windows.Open(new FolderSettingsWindow(_config, ApplyConfig,
                () => _windows.Open(NewOptionsWindow()),
                SaveGameStore.DefaultDirectory(),
                Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_configPath ?? "config.yaml")) ?? ".", "Screenshots"), Restart)));

    /// <summary>Starts the game again from its executable's path, on the same arguments.</summary>
    private void Restart()
    {
        string executable = Environment.ProcessPath;
        // Without a known executable path nothing is started and the game keeps running.
        if (executable == null)
            return;
        try
        {
            ProcessStartInfo start = new(executable) { UseShellExecute = false };
            // The first argument is the program itself, so it is skipped.
            foreach (string argument in Environment.GetCommandLineArgs().Skip(1))
                start.ArgumentList.Add(argument);
            Process.Start(start)?.Dispose();
            // The game quits only once the new process has started.
            ExitRequested = true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Console.Error.WriteLine("Could not restart: " + exception.Message);
        }
    }

    /// <summary>Plays the player's own music when that is chosen and given, otherwise the original soundtrack.</summary>
    private BackgroundMusic CreateMusic(GameConfig config)
    {
        // The player's own music is used only when it is enabled and a folder is given.
        IReadOnlyList<MusicTrack> tracks = config.PlayOwnMusic && config.AudioMusic.Length > 0
            ? ThemeHospitalInstall.OwnMusicTracks(config.AudioMusic, PcmSources.Extensions, BackgroundMusic.InstructionalExtensions)
            : _install.MusicTracks();
        MidiPlayer midi = NewMidiPlayer(config);
        WaveformPlayer player = new();
        // Track files may be RNC-compressed; they are unpacked when they are read.
        BackgroundMusic background = new(tracks, midi, path => Rnc.DecompressIfNeeded(File.ReadAllBytes(path)), new Random(), player) { PlayMusic = config.PlayMusic };
        background.SetVolume(config.MusicVolume);
        // Turning tracks off carries over: the file lists the tracks that stay off.
        try
        {
            // A missing list leaves every track on; a list that cannot be read is ignored.
            if (File.Exists(DisabledTracksPath))
                background.ReadDisabledTracks(File.ReadAllLines(DisabledTracksPath));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return background;
    }

    /// <summary>How the soundtrack's tunes are played: by a soundfont when no MIDI API is set and one is found, otherwise by a MIDI port.</summary>
    private static MidiPlayer NewMidiPlayer(GameConfig config)
    {
        IMidiOutput output = null;
        // A soundfont is tried only when no MIDI API is set. Otherwise, or when no soundfont is
        // found, the Windows MIDI port is used. With neither there is no MidiPlayer.
        if (config.MidiApi.Length == 0)
        {
            string soundfont = SoundFonts.Find(config.Soundfont, AppContext.BaseDirectory);
            if (soundfont != null)
                output = SoftSynthMidiOutput.Open(soundfont);
        }
        output ??= WinMmMidiOutput.Open(config.MidiPort);
        return output != null ? new MidiPlayer(output) : null;
    }

    /// <summary>Opens one of the settings dialogs.</summary>
    private void OpenSettingsDialog(SettingsDialogKind kind)
    {
        // The jukebox button is given no action when there is no music to list.
        _windows.Open(new SettingsDialog(kind, _config, ApplyConfig, () => _windows.Open(NewOptionsWindow()), FontChoices, _music.HasMusic ? () => _windows.Open(new JukeboxWindow(_music.Playlist.Count)) : null,
            // The sound cards are asked when the dialog opens, not when the game starts.
            WinMmMidiOutput.Ports, DisplayModes.Available,
            ScreenCanvas.SystemDpiScale()));
    }

    /// <summary>What the Options window lets the player choose a UI font from for a language.</summary>
    private LanguageFontChoices FontChoices(string language)
    {
        CorsixLanguage entry = TranslationFiles.Value.Find(language);
        // Keyed by English name, so one language under different names shares a single scan.
        string key = entry?.EnglishName ?? language.Trim();
        if (!_fontChoices.TryGetValue(key, out Task<IReadOnlyList<(string Path, string Title)>> scan))
        {
            // The scan is kept, so opening the window again, or choosing from several languages' fonts, does not repeat it.
            UnicodeFonts fonts = _unicodeFonts;
            // The sample holds the native name and every translated string, so the fonts offered
            // must cover the language's characters.
            string sample = entry is null ? language : entry.NativeName + string.Concat(TranslationFiles.Value.Load(language, _ => null).Strings.Values);
            _fontChoices[key] = scan = Task.Run<IReadOnlyList<(string, string)>>(() => fonts.Choices(sample));
        }
        // While the scan is running, or if it failed, the list is empty. The cached task is never
        // started again, so a failed scan stays empty.
        return new LanguageFontChoices(entry is { UsesGameFont: false } ? "System" : "Game font", scan.IsCompletedSuccessfully ? scan.Result : []);
    }

    /// <summary>The translations, read once from the Languages folder beside the program.</summary>
    private static readonly string LanguagesDirectory = Path.Combine(AppContext.BaseDirectory, "Languages");
    private static readonly Lazy<CorsixLanguages> TranslationFiles = new(() => CorsixLanguages.Load(LanguagesDirectory));

    /// <summary>The game's strings for the configured language: its own LANG-n.DAT where installed,
    /// else English or the first one installed, with the translation laid over them.</summary>
    private static OriginalTexts LoadTexts(ThemeHospitalInstall install, GameConfig config)
    {
        StringTable Table(int number) => StringTable.Parse(install.ReadDataFile("DATA", $"LANG-{number}.DAT"));
        int wanted = config.OriginalLanguageNumber() ?? TranslationFiles.Value.OriginalStringsNumber(config.Language) ?? 0;
        int number = new[] { wanted, 0, 1, 2, 3, 4, 5 }.First(n => install.FileExists("DATA", $"LANG-{n}.DAT"));
        return new OriginalTexts(Table(number), TranslationFiles.Value.Load(config.Language, Table));
    }

    /// <summary>The languages to choose from: the game's own that are installed, then the translations.</summary>
    private static IReadOnlyList<string> InstalledLanguageNames(ThemeHospitalInstall install) =>
        Enumerable.Range(0, 6).Where(n => install.FileExists("DATA", $"LANG-{n}.DAT")).Select(n => GameConfig.OriginalLanguageName(n)!)
            .Concat(TranslationFiles.Value.Languages.Select(language => language.NativeName))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The translation's recorded announcements for the configured language, if it has any.</summary>
    private static LanguageVoice VoiceOf(GameConfig config) =>
        LanguageVoice.Load(TranslationFiles.Value.VoiceDirectory(LanguagesDirectory, config.Language));

    /// <summary>The campaign difficulties whose level settings are installed.</summary>
    private static IReadOnlyList<Difficulty> AvailableDifficulties(ThemeHospitalInstall install) =>
        new[] { Difficulty.Easy, Difficulty.Medium, Difficulty.Hard }
            .Where(difficulty => install.FileExists("LEVELS", LevelRulesLoader.FilePrefix(difficulty) + "00.SAM")).ToList();

    /// <summary>Draws the texts in the font the language needs: the game's bitmap fonts, or a TrueType
    /// face where the player chose one for the language or the language needs one.</summary>
    private void ApplyLanguageFont()
    {
        CorsixLanguage entry = TranslationFiles.Value.Find(_config.Language);
        string chosen = _config.LanguageFont(entry?.Names ?? [_config.Language]);
        TrueTypeFace face = chosen is not null ? _unicodeFonts.Chosen(chosen)
            : entry is { UsesGameFont: false } ? _unicodeFonts.Find(entry.NativeName + string.Concat(_texts.Language?.Strings.Values ?? []))?.Face
            : null;
        _text.UseTrueType(face, chosen: chosen is not null);
        _blackText?.UseTrueType(face, chosen: chosen is not null);
        _bottomPanel?.UseTrueType(face, chosen: chosen is not null);
        _graphics.UseTrueType(face, chosen: chosen is not null);
    }

    /// <summary>Saves the hotkeys next to the config file, or says why it could not.</summary>
    private void SaveHotkeys(Hotkeys hotkeys)
    {
        _hotkeys = hotkeys;
        // The hotkeys are taken in memory first, so they apply even when there is nowhere to save
        // them.
        if (_configPath is not { } path || Path.GetDirectoryName(Path.GetFullPath(path)) is not { } folder)
            return;
        try { hotkeys.Save(Path.Combine(folder, "hotkeys.yaml")); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { ShowNotice(UiText.Format("brilerel.status.cannot_save_hotkeys", "Cannot save the hotkeys: %1%", exception.Message)); }
    }

    /// <summary>The hotkeys the player has chosen, next to the config file, or the defaults when there are none.</summary>
    private static Hotkeys LoadHotkeys(string configPath)
    {
        if (configPath is not { } path || Path.GetDirectoryName(Path.GetFullPath(path)) is not { } folder)
            return new Hotkeys();
        try { return Hotkeys.Load(Path.Combine(folder, "hotkeys.yaml")); }
        // The file is the player's own, so a damaged one costs them their choices, not the game.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Console.Error.WriteLine($"Cannot read hotkeys.yaml: {exception.Message}; using the default keys.");
            return new Hotkeys();
        }
    }

    private void StartCampaign(Difficulty difficulty, bool tutorial = false)
    {
        // A network game's level belongs to its host, so the campaign starts only outside one.
        if (_session is { } current && current is not LocalSession)
        {
            ShowNotice(UiText.Get("brilerel.status.no_new_game_in_network", "A new game can only be started outside a network game"));
            return;
        }
        IReadOnlyList<LevelSource> campaign = OriginalLevels(_install, difficulty);
        if (campaign.Count == 0)
        {
            ShowNotice(UiText.Get("brilerel.status.no_original_levels", "The original levels are not installed"));
            return;
        }
        // The campaign is the first twelve; the levels after them are the network games'.
        _levels = [.. campaign.Take(LevelRulesLoader.CampaignLevels)];
        _levelList = false;
        _campaignMovies = CampaignMovies.Original;
        // Level indexes start at 0 while the movie numbers start at 1, so both refer to the first
        // level.
        SelectLevel(0);
        PlayAdvanceMovie(1);
        // The tutorial comes last because it ties itself to whatever session is current at that
        // moment.
        if (tutorial)
            StartTutorial();
    }

    /// <summary>
    /// Puts the tutorial over the game that is starting, and remembers which game it belongs to.
    /// </summary>
    private void StartTutorial()
    {
        _tutorial = new Tutorial(_adviser, () => _texts, FinishTutorial);
        _tutorialSession = _session;
        Tutorial.Current = _tutorial;
        // The opening is held while the tutorial runs.
        _session?.Submit(new HoldOpeningWatchCommand(true));
        // The tutorial is started only when there is a view to show it in.
        if (TutorialView() is { } view)
            _tutorial.Start(view);
    }

    /// <summary>Shows what the level being played is about, from the game's own introduction for the level.</summary>
    private void ShowBriefing()
    {
        // Introductions are numbered from 1, so _levelIndex 0 reads introduction 1. Only the
        // original campaign has them.
        string briefing = _campaignMovies == CampaignMovies.Original ? _texts?.IntroductionText(_levelIndex + 1) : null;
        // Without an introduction, the game gives a general welcome for a custom map.
        briefing ??= UiText.Get("information.custom_game", "Welcome to BrileRel. Have fun with this custom map!");
        // "//" separates the parts of the text, and empty parts are dropped: "A // B//" gives "A"
        // and "B".
        _windows.Open(new InformationWindow([.. briefing.Split("//", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)], null));
    }
}
