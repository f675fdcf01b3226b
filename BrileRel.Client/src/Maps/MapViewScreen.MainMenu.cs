/*
 * Handles the main menu and the screens reached from it: the tutorial's closing messages, the
 * update check, custom levels and campaigns, the map editor, the options and the bottom panel
 * buttons. OpenMainMenu pauses the session, opens the menu with a tip window and starts the update
 * check. MainMenuAction turns each menu action string into a window, and those windows call back
 * into StartCustomLevel, StartCustomCampaign, LoadGame or StartMapEditor. The map editor replaces
 * _session with a paused simulation of the editor's map, and QuitMapEditor leads back through
 * ReturnToMainMenu. All of these share _session, _windows, _config, _levels and the editor fields,
 * and they change them in place.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Audio;
using BrileRel.Client.Rendering;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Client.Input;
using BrileRel.Content;
using BrileRel.Content.Interface;
using BrileRel.Content.Saves;
using BrileRel.Content.Settings;
using BrileRel.Content.Levels;
using BrileRel.Formats;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Staff;
using System.ComponentModel;
using System.Diagnostics;

namespace BrileRel.Client.Maps;

internal sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
    /// <summary>
    /// Collects every closing message into one list so that a single InformationWindow shows them
    /// all, then submits HoldOpeningWatchCommand(false) when there is a session.
    /// </summary>
    private void FinishTutorial()
    {
        var messages = new List<string>();
        // Each introduction text can hold several messages separated by "//". Empty pieces are
        // dropped and the rest are trimmed, so "A // B //" gives "A" and "B".
        foreach (var message in new[] { 15, 16, 17 })
        {
            // When _texts is null, or a text is missing, the result is null and that number adds
            // nothing.
            string? text = _texts?.IntroductionText(message);
            if (text is not null)
            {
                messages.AddRange(text.Split("//",
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
        }
        // Text 1 is added after texts 15 to 17, but only when _levelIndex is not 0.
        if (_levelIndex != 0)
        {
            string? first = _texts?.IntroductionText(1);
            if (first is not null)
            {
                messages.AddRange(first.Split("//",
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
        }
        // The fallback text means the window never opens with an empty list.
        if (messages.Count == 0)
        {
            messages.Add(UiText.Get("brilerel.status.tutorial_done",
                "That's the basic mechanics of putting a hospital together. Build diagnosis and treatment rooms, hire staff for them, and keep an eye on your reputation."));
        }
        _windows.Open(new InformationWindow(messages));
        _session?.Submit(new HoldOpeningWatchCommand(false));
    }

    /// <summary>What the player has done, for the tutorial's hints.</summary>
    private TutorialView? TutorialView()
    {
        // Returns null when there is no session or simulation, or when the player index is not
        // below Hospitals.Count. The lookups further down rely on a valid player index.
        if (_session is not { } session ||
            session.Simulation is not { } simulation ||
            session.Player >= simulation.Hospitals.Count)
        {
            return null;
        }
        int player = session.Player;
        // Parcel owners are one above the player index, so player 0 owns parcels marked 1.
        int owner = player + 1;
        // Only humanoids with a profile are kept, so the Profile! reads in the class counts below
        // never meet null.
        List<Humanoid> staff = simulation.Entities.OfType<Humanoid>()
            .Where(h => h.Profile is not null && h.Employer == player)
            .ToList();
        // The build tool reports the build stage, room type, blueprint, placement validity and
        // missing objects in one call. They go into the view unchanged.
        var (stage, roomType, blueprint, valid, missing) = _buildTool.TutorialState(simulation, player);
        bool? hiringValid = null;
        // Hiring validity is worked out only while a hire is pending and a staff tile is known.
        // The profile is looked up again in the current AvailableStaff list, and an index of -1
        // (profile no longer offered) makes it false.
        if (_hiring is (var hireClass, var hiredProfile) && _staffTile is { } staffTile)
        {
            int index = simulation.AvailableStaff(hireClass).ToList().IndexOf(hiredProfile);
            hiringValid = index >= 0 &&
                StaffHiring.Check(simulation, hireClass, index, new TilePosition(staffTile.X, staffTile.Y), player)
                == StaffHireProblem.None;
        }
        // ReceptionDeskValid has three states. If the furnish ghost is a reception desk, it is
        // true when the ghost colour is white. If a reception desk is being placed with no ghost,
        // it is false. Otherwise it is null. ReceptionDesks counts only desks on parcels whose
        // owner is player + 1. HiringValid turns a null hiringValid into false.
        return new TutorialView
        {
            CorridorWindowOpen = _windows.Windows.OfType<FurnishCorridorWindow>().Any(),
            ReceptionDeskValid = _furnishTool.Ghost is ("reception_desk", _, _, var c)
                ? c == Color.White
                : _furnishTool.IsActive && _furnishTool.PlacingId == "reception_desk" ? false : null,
            ReceptionDesks = simulation.Entities.OfType<RoomObject>()
                .Count(o => o.ObjectType == "reception_desk" &&
                    simulation.Map.GetParcelOwner(simulation.Map[o.Tile.X, o.Tile.Y].Parcel) == owner),
            HireWindowOpen = _windows.Windows.OfType<HireWindow>().Any(),
            HireCategory = _windows.Windows.OfType<HireWindow>().FirstOrDefault()?.Category,
            HiringClass = _hiring?.Class,
            HiringValid = hiringValid == true,
            Receptionists = staff.Count(h => h.Profile!.Class == StaffClass.Receptionist),
            Doctors = staff.Count(h => h.Profile!.Class == StaffClass.Doctor),
            RoomListOpen = _roomList || _windows.Windows.Any(w => w is BuildRoomWindow),
            BuildStage = stage,
            BuildRoomType = roomType,
            Blueprint = blueprint,
            PlacementValid = valid,
            MissingObjects = missing,
            ActiveGpOffices = simulation.Entities.OfType<Room>().Count(r =>
                r is { RoomType: "gp", IsActive: true } && RoomBuilder.IsOwnedBy(simulation.Map, r, player)),
            InformationWindowOpen = _windows.Windows.OfType<InformationWindow>().Any(),
        };
    }

    private void OpenMainMenu()
    {
        // The game is paused while the menu is open.
        _session?.SetSpeed(GameSpeed.Pause);
        // The version is shown with three components, for example "1.2.3", or as "?" when the
        // assembly has no version.
        _mainMenu = new MainMenuWindow(MainMenuAction, typeof(MapViewScreen).Assembly.GetName().Version?.ToString(3) ?? "?");
        // The update check is started before the menu opens. ShowUpdateFound later shows its
        // result.
        StartUpdateCheck();
        _windows.Open(_mainMenu);
        // Next(Count) picks a tip index from 0 to Count - 1.
        _tipOfTheDay = new TipOfTheDayWindow(_adviserRandom.Next(TipOfTheDayWindow.Tips.Count));
        _windows.Open(_tipOfTheDay);
    }

    /// <summary>
    /// Each window is closed only if it is still referenced, and its field is cleared, so a second
    /// call does nothing.
    /// </summary>
    private void CloseMainMenu()
    {
        if (_mainMenu is not null)
        {
            _windows.Close(_mainMenu);
            _mainMenu = null;
        }
        if (_tipOfTheDay is not null)
        {
            _windows.Close(_tipOfTheDay);
            _tipOfTheDay = null;
        }
    }

    // MapView::amGetGrabbableObject(): the corner up to the left first, the
    // drawn one on top.
    private RoomObject? GrabbableObjectAt(Simulation simulation, TilePosition tile)
    {
        // The last in entity order is the one drawn on top. Only what the player may pick up
        // counts.
        RoomObject? Of(int x, int y, Direction? facing) => simulation.Entities.OfType<RoomObject>().LastOrDefault(o =>
            o.Tile == new TilePosition(x, y) && (facing is null || o.Orientation == facing)
            && CorridorObjects.CanPickUp(simulation, o.Id, _session!.Player));
        // Candidates are tried in this order and the first hit wins: the tile itself with no
        // facing, then the tile at y + 1 facing south, then the tile at x + 1 facing east.
        return Of(tile.X, tile.Y, null) ?? Of(tile.X, tile.Y + 1, Direction.South) ?? Of(tile.X + 1, tile.Y, Direction.East);
    }

    private void StartUpdateCheck()
    {
        // A check starts only when updates are enabled, no input script is running and
        // _updateCheck is still null. Once set, the field never returns to null in this code, so
        // at most one check runs.
        if (_config.CheckForUpdates && InputScript.Current is null && _updateCheck is null)
        {
            _updateCheck = UpdateCheck.FindAsync(UpdateCheck.CurrentVersion());
        }
    }

    private void ShowUpdateFound()
    {
        // Returns without doing anything while the check is still running or was never started.
        if (_updateCheck is not { IsCompleted: true } check)
        {
            return;
        }
        // The finished task is replaced by a completed null result. Later calls then find nothing
        // to show, and StartUpdateCheck will not start another check.
        _updateCheck = Task.FromResult<UpdateInfo?>(null);
        // A failed check, a null result, or a window host that is not ready means nothing is
        // shown, and the result is dropped for good by the line above.
        if (check.IsCompletedSuccessfully && check.Result is { } update && IsWindowHostReady)
        {
            _windows.Open(new UpdateWindow(update, OpenWebPage));
        }
    }

    private static void OpenWebPage(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler. The returned Process,
            // if any, is disposed right away because it is not needed.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // A failure to open the page is only written to standard error, and the game carries
            // on.
            Console.Error.WriteLine($"Could not open {url}: {exception.Message}");
        }
    }

    /// <summary>
    /// Action strings that match no case are ignored.
    /// </summary>
    private void MainMenuAction(string action)
    {
        // The campaign and level folders fall back to subfolders of the save directory when the
        // configuration gives none.
        string userDir = _saves.Directory;
        switch (action)
        {
            case "newgame":
                // The window's callback passes the chosen difficulty and tutorial flag on to
                // StartCampaign. SavePlayerName is passed in to keep the entered name.
                _windows.Open(new NewGameWindow(AvailableDifficulties(_install), _config.PlayerName,
                    (difficulty, tutorial) => StartCampaign(difficulty, tutorial), SavePlayerName));
                break;
            case "campaign":
                // The game looks for a "Campaigns" folder under the user folder too.
                _windows.Open(new CustomCampaignWindow(CustomGames.FindCampaigns(
                        [GameConfig.UserFolder(_config.Campaigns, userDir, "Campaigns")]),
                    StartCustomCampaign));
                break;
            case "scenario":
                // The configured free-build setting is handed to the window, and StartCustomLevel
                // receives the choice the player makes there.
                _windows.Open(new CustomLevelWindow(CustomGames.FindLevels(
                        [GameConfig.UserFolder(_config.Levels, userDir, "Levels")]),
                    _config.FreeBuildMode, StartCustomLevel));
                break;
            case "continue":
                // Loads the newest save. When there is none, an error message is shown in its
                // place.
                string? recent = _saves.MostRecentSave();
                if (recent is not null) LoadGame(recent);
                else _windows.Open(new InformationWindow(["Error while loading game: There are no saved games."]));
                break;
            case "load":
                // The original defaults its folder to SAVE.
                _windows.Open(new SaveLoadWindow(_saves, false,
                    name => SaveGameTo(name), file => LoadGame(file),
                    _install.FindDirectory("SAVE")));
                break;
            case "options":
                _windows.Open(NewOptionsWindow());
                break;
            case "mapeditor":
                // A blank map with no path, so the first save picks a new file name through
                // NewMapPath.
                StartMapEditor(MapEditor.Blank(), null);
                break;
            case "exit":
                // ExitRequested is set only when the player confirms.
                _windows.Open(new ConfirmWindow(UiText.Get("brilerel.status.confirm_exit", "You are about to quit from BrileRel. Are you sure this is what you want to do?"),
                    () => ExitRequested = true));
                break;
        }
    }

    // No campaigns behind a custom level.
    private void StartCustomLevel(CustomLevelEntry level, bool freeBuild)
    {
        // A single custom level has no campaign movies, so any movies left from a campaign are
        // switched off.
        _campaignMovies = CampaignMovies.None;
        // The level list gets one entry. The file is read only when the loader lambda runs, and
        // freeBuild is captured so that a free-build choice wraps the loaded map with
        // WithFreeBuild.
        _levels = [
            new LevelSource(Path.GetFileName(level.Path), () => freeBuild
                ? LevelMapLoader.LoadFile(level.Path, _install).WithFreeBuild()
                : LevelMapLoader.LoadFile(level.Path, _install)),
        ];
        // The level list stays hidden, and the only entry is selected straight away.
        _levelList = false;
        SelectLevel(0);
    }

    // Kp::KeeperLevelList: the levels in the order the campaign file gives,
    // rather than by number.
    private void StartCustomCampaign(CustomCampaignEntry campaign)
    {
        IReadOnlyList<string> levels;
        bool movie;
        // If the campaign file cannot be read or parsed, a message is shown and the method returns
        // before _levels changes, so the current level list stays as it was.
        try
        {
            (CustomCampaign custom, levels) = LevelMapLoader.LoadCampaign(campaign.Path);
            movie = custom.Movie;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            _windows.Open(new InformationWindow([UiText.Format("brilerel.status.cannot_start_campaign", "Cannot start the campaign: %1%", exception.Message)]));
            return;
        }
        // One LevelSource per path, in the order the campaign file lists them. Each is named by
        // its file name.
        _levels = [.. levels.Select(path => new LevelSource(
            Path.GetFileName(path),
            // The file is read when its level is picked.
            () => LevelMapLoader.LoadFile(path, _install)))];
        _levelList = false;
        // Movies are used only when the campaign file asks for them.
        _campaignMovies = movie ? CampaignMovies.Custom : CampaignMovies.None;
        SelectLevel(0);
        if (movie)
        {
            // For a campaign of 3 levels this passes Math.Max(1, 9) = 9. With 12 or more levels it
            // passes 1.
            PlayAdvanceMovie(Math.Max(1, 12 - _levels.Count));
        }
    }

    // --- The map editor ----------------------------------------------------

    private void StartMapEditor(MapEditor editor, string? path)
    {
        // Everything on screen is closed first. The loop then closes any BottomPanel still listed
        // after CloseAll, and ToList copies the list first so that closing a panel does not change
        // the list being walked.
        CloseMainMenu();
        _windows.CloseAll();
        foreach (var panel in _windows.Windows.OfType<BottomPanel>().ToList())
        {
            _windows.Close(panel);
        }
        // The previous session is disposed before it is replaced.
        _session?.Dispose();
        // The editor runs on an ordinary Simulation built from the editor's map with free level
        // rules.
        var simulation = new Simulation(editor.Map, 1, BaseGameContent.Create(), LevelRules.Free);
        // The session is named "Map Editor" for a new map, or after the file name for a loaded
        // one.
        var session = new LocalSession(path is null
            ? UiText.Get("main_menu.map_edit", "Map Editor")
            : Path.GetFileName(path), simulation, _saves, 0);
        // Kept paused so the simulation does not advance while the map is being edited.
        session.SetSpeed(GameSpeed.Pause);
        _session = session;
        _error = null;
        // Changed is set to an empty action.
        _editorTool = new MapEditorTool(editor) { Changed = () => { } };
        _editorPath = path;
        PrepareMapIfReady();
        OpenMapEditorWindow();
    }

    private void OpenMapEditorWindow()
    {
        // Opens the editor window only when an editor tool exists and no editor window is already
        // open.
        if (_editorTool is { } tool && !_windows.Windows.OfType<MapEditorWindow>().Any())
        {
            _windows.Open(new MapEditorWindow(tool, _blocks, MapEditorAction));
        }
    }

    private void UpdateMapEditor(MapEditorTool tool, MouseState mouse)
    {
        // The hovered tile, if any, is converted to a TilePosition. When the pointer is not over a
        // tile, it is null.
        TilePosition? hovered = _hoveredTile is { } hoveredTile
            ? new TilePosition(hoveredTile.X, hoveredTile.Y) : null;
        // Passes the left button's held state and each button's press and release edges, found by
        // comparing with _previousMouse. For example, a left button that was released last frame
        // and is pressed now gives held true, press true and release false.
        tool.Update(hovered, mouse.LeftButton == ButtonState.Pressed,
            mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released,
            mouse.LeftButton == ButtonState.Released && _previousMouse.LeftButton == ButtonState.Pressed,
            mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released,
            mouse.RightButton == ButtonState.Released && _previousMouse.RightButton == ButtonState.Pressed);
        // The parcel check: entering it shows the colours, leaving it hides
        // them again.
        if (tool.Mode == EditorMode.Parcel)
        {
            _overlay = MapOverlay.Parcels;
        }
        else if (_overlay == MapOverlay.Parcels)
        {
            // Leaving parcel mode clears the overlay only if it is the parcel overlay, so any
            // other overlay chosen by the player stays.
            _overlay = MapOverlay.None;
        }
    }

    // KeeperMapEditor objects: only the mapping objects are drawn.
    private void DrawEditorObjects(SpriteBatch batch, TilePosition tile, int anchorX, int anchorY)
    {
        // Nothing is drawn outside the map editor.
        if (_editorTool is not { } tool)
        {
            return;
        }
        foreach (var placed in tool.Editor.Objects)
        {
            // Only objects on this tile whose ObjectType is 58 or 59 are drawn. Every other object
            // is skipped.
            if (placed.Tile != tile ||
                placed.ObjectType is not (58 or 59))
            {
                continue;
            }
            // An odd Direction draws the flipped frame. For example, Direction 3 is flipped and 2
            // is not.
            bool flipped = (placed.Direction & 1) != 0;
            // Type 59 uses animation 312 when flipped and 308 otherwise. Type 58 uses 318 when
            // flipped and 316 otherwise.
            int frame = placed.ObjectType == 59
                ? (flipped ? 312 : 308) : (flipped ? 318 : 316);
            // Only the first frame of the chosen animation is drawn, at the tile's anchor.
            _animations.DrawFrame(batch, _animations.Animations.FirstFrame(frame),
                anchorX, anchorY, NoLayers);
        }
    }

    private void MapEditorAction(string action)
    {
        // Editor actions are ignored once the editor tool is gone.
        if (_editorTool is not { } tool)
        {
            return;
        }
        // The same levels folder as the custom level list, so saved maps are picked up there.
        string folder = GameConfig.UserFolder(_config.Levels, _saves.Directory, "Levels");
        switch (action)
        {
            case "save":
                // A new map gets a free name. A loaded or already saved map is overwritten at its
                // own path.
                string target = _editorPath ?? NewMapPath(folder);
                try
                {
                    tool.Editor.Save(target);
                    // The path is remembered only after the save succeeds, so a failed first save
                    // still picks a free name next time.
                    _editorPath = target;
                    ShowNotice(UiText.Format("brilerel.status.map_saved", "Saved the map as %1%", target));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _windows.Open(new InformationWindow([UiText.Format("brilerel.status.cannot_save_map", "Cannot save the map: %1%", exception.Message)]));
                }
                break;
            case "load":
                // A missing folder gives an empty list. Otherwise the .map files are sorted by
                // path, ignoring case.
                var paths = Directory.Exists(folder)
                    ? Directory.GetFiles(folder, "*.map").OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList()
                    : [];
                _windows.Open(new MapListWindow(paths, LoadEditorMap));
                break;
            case "restart":
                // Restarting discards the current map, and only after the player confirms.
                _windows.Open(new ConfirmWindow(UiText.Get("brilerel.status.confirm_new_map", "Start again with a blank map? Changes not saved are lost."),
                    () => StartMapEditor(MapEditor.Blank(), null)));
                break;
            case "quit":
                _windows.Open(new ConfirmWindow(UiText.Get("brilerel.status.confirm_leave_editor", "Leave the map editor? Changes not saved are lost."),
                    QuitMapEditor));
                break;
        }
    }

    // KeeperMapEditorWindow::amOnSave(): Map (n).map, counting up while the
    // name is taken.
    private static string NewMapPath(string folder)
    {
        // Counts up from 1 until a name is free. For example, with Map 1.map and Map 2.map present
        // it returns Map 3.map. The invariant format keeps the number free of culture-specific
        // formatting.
        for (int number = 1; ; number++)
        {
            string path = Path.Combine(folder, FormattableString.Invariant($"Map {number}.map"));
            if (!File.Exists(path))
            {
                return path;
            }
        }
    }

    private void LoadEditorMap(string path)
    {
        try
        {
            // The map is parsed from the file's bytes, and the editor restarts with this path so
            // that a later save overwrites the same file.
            StartMapEditor(MapEditor.Open(Formats.MapFile.Parse(File.ReadAllBytes(path))), path);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A failed load leaves the current editor and its map as they were.
            _windows.Open(new InformationWindow([UiText.Format("brilerel.status.cannot_load_map", "Cannot load the map: %1%", exception.Message)]));
        }
    }

    private void QuitMapEditor()
    {
        // Clears the editor state before returning, so no editor tool or path is left over in the
        // menu.
        _editorTool = null;
        _editorPath = null;
        ReturnToMainMenu();
    }

    private void ReturnToMainMenu()
    {
        // Resets the screen's per-game state, then closes every window.
        _campaignMovies = CampaignMovies.None;
        _levelList = false;
        _roomList = false;
        _overlay = MapOverlay.None;
        _windows.CloseAll();
        // The bottom panel is reopened only when _bottomPanel is null.
        if (_bottomPanel is null)
        {
            _windows.Open(new BottomPanel(BottomPanelAction));
        }
        // Level 0 is selected before the menu opens. OpenMainMenu then pauses the session.
        SelectLevel(0);
        OpenMainMenu();
    }

    // --- Options (WinGameMenu → WinGameOptions) --------------------------------

    private void ApplyConfig(GameConfig config)
    {
        // All change checks compare against the old _config, so they have to come before _config
        // is replaced further down.
        bool midiChanged = config.MidiApi != _config.MidiApi
            || config.MidiPort != _config.MidiPort
            || config.Soundfont != _config.Soundfont;
        bool musicChanged = config.PlayOwnMusic != _config.PlayOwnMusic
            || config.AudioMusic != _config.AudioMusic;
        bool saveLocationChanged = !string.Equals(config.Savegames, _config.Savegames,
            StringComparison.Ordinal);
        if (config.Fullscreen != _config.Fullscreen)
        {
            // Only a request flag is set here. The fullscreen switch itself happens elsewhere.
            _fullscreenToggleRequested = true;
        }
        if (config.Width != _config.Width || config.Height != _config.Height)
        {
            _windowSizeRequest = new Point(config.Width, config.Height);
        }
        _config = config;
        if (saveLocationChanged)
        {
            // A new save store is created only when the save folder setting actually changes.
            _saves = new SaveGameStore(SavesDirectory(config));
        }
        if (musicChanged)
        {
            // A music change rebuilds the whole music player and starts a random track. A
            // MIDI-only change just swaps the player, and when both change, the rebuild covers it.
            _music.Dispose();
            _music = CreateMusic(config);
            _music.PlayRandom();
        }
        else if (midiChanged)
        {
            _music.SetPlayer(NewMidiPlayer(config), config.MusicVolume);
        }
        // The build tool uses the new value for the next new room it furnishes.
        _buildTool.AverageContents = config.EnableAverageContents;
        OriginalBottomPanel.MachineMenuButton = config.MachineMenuButton;
        ScreenCanvas.Requested = config.UiScale;
        _adviser.IsEnabled = !config.AdviserDisabled;
        _scrolling = new MapScrolling(config.ScrollSettings());
        // Sound effects are always reloaded, whatever changed.
        _sounds.Dispose();
        _sounds = SoundEffects.Load(_install, config, VoiceOf(config));
        _music.SetVolume(config.MusicVolume);
        if (config.PlayMusic != _music.PlayMusic)
        {
            // TogglePlayMusic is called only when the configured setting differs from the player's
            // current state, so the two end up matching.
            _music.TogglePlayMusic();
        }
        if (!string.Equals(config.UnicodeFont, _unicodeFonts.Configured, StringComparison.Ordinal))
        {
            // Each text renderer is switched to TrueType before the old font set is disposed and a
            // new one is loaded for the configured font.
            _text.UseTrueType(); _blackText?.UseTrueType(); _bottomPanel?.UseTrueType(); _graphics.UseTrueType();
            _unicodeFonts.Dispose();
            _unicodeFonts = new BrileRel.Client.Rendering.UnicodeFonts(config.UnicodeFont, AppContext.BaseDirectory, null, null, null);
        }
        // Texts are always reloaded and made current for UiText before the language font is
        // applied.
        _texts = LoadTexts(_install, config);
        UiText.Current = _texts;
        ApplyLanguageFont();
        // The original writes its settings when you leave the screen; here
        // they are written as soon as they take effect.
        if (_configPath is not null)
        {
            // If saving fails, a notice says so and the method returns without "Settings saved".
            // The new settings still stay in effect in memory.
            try
            {
                config.Save(_configPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                ShowNotice(UiText.Format("brilerel.status.cannot_save_settings", "Cannot save the settings: %1%", exception.Message));
                return;
            }
        }
        ShowNotice(UiText.Get("brilerel.status.settings_saved", "Settings saved"));
    }

    // WinOpGeneral: the game text redraws behind the open window before OK.
    private void PreviewLanguage(GameConfig config)
    {
        // Only Language and LanguageFonts are copied into the current configuration. All other
        // settings are kept, and nothing is written to disk.
        _config = _config with { Language = config.Language, LanguageFonts = config.LanguageFonts };
        _texts = LoadTexts(_install, _config);
        UiText.Current = _texts;
        ApplyLanguageFont();
    }

    // Whether the room edit window's last button press was this button, and clears it.
    private bool TakeButton(BuildButton button)
    {
        // A matching press is consumed, so it returns true only once per press.
        if (_buildButton != button)
        {
            return false;
        }
        _buildButton = null;
        return true;
    }

    // --- Bottom panel buttons (BottomPanel::amPushButton via
    // MapView::amManageBottomPanel) ----------------------------------------

    private void BottomPanelAction(string action)
    {
        // While the build or furnish tool is active, the button is ignored and a reminder is shown
        // for 4000 ms past the current tick count.
        if (_buildTool.IsActive || _furnishTool.IsActive)
        {
            // KeeperBlockObjects::amManageLeftButton refuses while a
            // piece is held.
            _buildReminderUntil = Environment.TickCount64 + 4000;
            return;
        }
        switch (action)
        {
            case "rooms":
                // ToggleRoomList opens the room list if it is closed and closes it if it is open.
                ToggleRoomList();
                break;
            case "corridor":
                // Picking one item starts the furnish tool with that definition. BuyMany starts it
                // with a whole batch.
                _windows.Open(new FurnishCorridorWindow(definition => _furnishTool.Start(definition))
                {
                    BuyMany = batch => _furnishTool.Start(batch),
                });
                break;
            case "edit":
                // Windows are closed and the flag is set so that the next click on the map picks
                // the room to edit.
                _pickingRoomToEdit = true;
                _windows.CloseAll();
                ShowNotice(UiText.Get("brilerel.status.edit_room_hint", "Click a room to edit it; right click or Esc cancels"));
                break;
        }
    }
}
