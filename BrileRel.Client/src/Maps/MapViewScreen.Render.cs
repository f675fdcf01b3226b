/*
 * Draws the map view each frame in two passes. World content is first drawn at block scale into an
 * offscreen target sized to the camera's world area. That target is then stretched onto the screen
 * below the status bar, and the status strip, build-mode frame, panels, windows, menu bar,
 * tooltips and either a film or the cursor are layered over it. The cursor choice reads tool,
 * hover and simulation state. The remaining members free resources, build the tile textures,
 * convert tile positions to screen positions, and start sessions from levels, quick saves and save
 * files; each successful load disposes the previous session and resets per-session state.
 */
using System;
using System.IO;
using System.Linq;
using BrileRel.Client.Input;
using BrileRel.Client.Rendering;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui;
using BrileRel.Content;
using BrileRel.Content.Interface;
using BrileRel.Content.Saves;
using BrileRel.Formats;
using BrileRel.Sim;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BrileRel.Client.Maps;

internal sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
    /// <summary>Renders the map each frame.</summary>
    public void Draw(SpriteBatch batch)
    {
        var view = ViewSize;
        var world = _camera.WorldSize(view);
        // The shake offset moves only the world pass; the sound positions computed later use
        // TopLeft without it.
        var origin = _camera.TopLeft(view) + ShakeOffset();
        int scale = _blocks.Scale;
        // The target holds the world area at block scale, for example a 320 by 200 world at scale
        // 2 gives a 640 by 400 target.
        EnsureTarget(new Point(world.X * scale, world.Y * scale));
        // Everything up to the first batch.End goes into the offscreen target, not onto the
        // screen.
        _device.SetRenderTarget(_target);
        _device.Clear(Background);
        var map = Map;
        if (map is not null)
        {
            var visible = new Rectangle(origin, world);
            // Translating by minus origin and then scaling maps the world point origin to target
            // pixel (0,0), so a point 10 units right of origin lands 10 times scale pixels across.
            batch.Begin(transformMatrix: Matrix.CreateTranslation(-origin.X, -origin.Y, 0f)
                * Matrix.CreateScale(scale, scale, 1f), samplerState: SamplerState.PointClamp);
            // The per-tile entity lookups must be filled before the renderer's callbacks query
            // _entitiesByTile and _earlyByTile.
            CollectEntitiesByTile();
            _humanoids.BeginFrame();
            _objects.BeginFrame();
            _drawnDoors.Clear();
            _frameSounds.BeginFrame();
            // The build tool's ghost takes precedence over the furnish tool's.
            var ghost = _buildTool.Ghost ?? _furnishTool.Ghost;
            // ghostTile is the tile the object is drawn on, which may differ from its placement
            // tile g.Tile; it is null with no ghost or no simulation, and it takes precedence over
            // the staff arrival tile as the see-through tile.
            TilePosition? ghostTile = ghost is { } g && Simulation is { } sim
                ? ObjectDrawing.DrawTile(sim.Content, g.ObjectType, g.Tile, g.Orientation) : null;
            var blueprint = _buildTool.Blueprint;
            // While staff are being placed, the tile under the pointer is
            // seen through.
            _renderer.SeeThroughAt = ghostTile
                ?? ((_hiring is not null || _pickedUpStaff is not null) && _staffTile is { } arrival
                    ? new BrileRel.Sim.Maps.TilePosition(arrival.X, arrival.Y)
                    : ghostTile);
            // The renderer calls back per tile, so blueprint marks, entities, editor objects and
            // the ghost are drawn in with that tile's other content rather than on top of the
            // whole map.
            _renderer.Draw(batch, map, visible,
                drawEntities: (tile, anchorX, anchorY) =>
                {
                    if (blueprint is not null)
                        _blueprints.DrawTile(batch, blueprint, tile, anchorX, anchorY);
                    DrawEntities(batch, tile, anchorX, anchorY);
                    DrawEditorObjects(batch, tile, anchorX, anchorY);
                    // The ghost is drawn once, on its draw tile only.
                    if (tile != ghostTile || ghost is null)
                        return;
                    // This is reached only when ghostTile is set, which required Simulation, so
                    // Simulation is not null here.
                    _objects.Draw(batch, ghost.Value.ObjectType, ghost.Value.Tile,
                        ghost.Value.Orientation, Simulation.Tick, ghost.Value.Tint, null, null, null);
                },
                // Only people and rats count as a tile's content.
                isAnimated: tile => _entitiesByTile.TryGetValue(tile, out var all)
                    && all.Any(e => e is Humanoid or Rat),
                drawEarlyEntities: (tile, anchorX, anchorY) =>
                {
                    // Entities in _earlyByTile go through a separate callback, gated by the
                    // hasEarly predicate below.
                    DrawEarlyEntities(batch, tile, anchorX, anchorY);
                },
                hasEarly: tile => _earlyByTile.TryGetValue(tile, out var early)
                    && early.Count > 0);
            // The overlay and staff being placed are drawn after the renderer returns, so they sit
            // above all map tiles.
            DrawOverlay(batch, map, visible);
            DrawPlacingStaff(batch);
            // Editor outlines appear only while the pointer is over a tile or a drag is under way.
            if (_editorTool is { } tool && (_hoveredTile is not null || tool.IsDragging))
                foreach (var (corner, height, width) in tool.Outlines())
                    for (int du = 0; du < height; du++)
                    for (int dv = 0; dv < width; dv++)
                    {
                        var tile = new TilePosition(corner.X + du, corner.Y + dv);
                        // Isometric projection of a 64 by 32 outline: tile (3,1) gives x = 32*2 -
                        // 32 = 32 and y = 16*4 = 64; subtracting 32 centres the 64-wide outline on
                        // the tile's x.
                        batch.Draw(_cellOutline, new Vector2(32 * (tile.X - tile.Y) - 32, 16 * (tile.X + tile.Y)),
                            CellOutlineColor);
                    }
            _buildTool.DrawPreview(batch, _diamond);
            if (_buildTool.IsActive && _hoveredTile is { } hovered)
                batch.Draw(_cellOutline, new Vector2(32 * (hovered.X - hovered.Y) - 32, 16 * (hovered.X + hovered.Y)),
                    CellOutlineColor);
            batch.End();
            // The capture is written after batch.End, once the target holds the finished frame; it
            // runs once, clears its path and asks the program to exit.
            if (_capturePath is not null && _target is not null)
            {
                using (var file = File.Create(_capturePath))
                    _target.SaveAsPng(file, _target.Width, _target.Height);
                Console.WriteLine($"Saved {_target.Width}x{_target.Height} capture to {_capturePath}");
                _capturePath = null;
                ExitRequested = true;
            }
            RenderCloseUps(batch, map);
        }
        // Sound positions are taken relative to the unshaken camera corner and scaled by zoom into
        // screen pixels.
        foreach (var (number, x, y) in _frameSounds.TakeDue())
            _sounds.PlayNumberAt(number,
                (new Vector2(x, y) - _camera.TopLeft(view).ToVector2()) * _camera.Zoom, view);

        // From here on drawing goes to the screen.
        ScreenCanvas.Bind(_device);
        _device.Clear(Background);
        // At zoom below block scale the target is shrunk and filtered linearly; at or above it
        // pixels stay sharp, e.g. scale 2 with zoom 1.5 uses LinearClamp.
        var roomSampler = _camera.Zoom >= scale ? SamplerState.PointClamp : SamplerState.LinearClamp;
        // Opaque blending copies the target as is, ignoring its alpha.
        batch.Begin(blendState: BlendState.Opaque, samplerState: roomSampler);
        // The map occupies world size times zoom pixels directly under the status bar, e.g. 320 by
        // 200 at zoom 2 gives 640 by 400 starting at y = StatusHeight.
        var viewport = new Rectangle(0, StatusHeight,
            (int)MathF.Round(world.X * _camera.Zoom), (int)MathF.Round(world.Y * _camera.Zoom));
        batch.Draw(_target, viewport, Color.White);
        batch.End();
        // The map stops at the status bar, so the date and menu bar share a
        // black strip above it.
        batch.Begin(samplerState: SamplerState.PointClamp);
        // Build mode edges the map in its own colour.
        var viewportSize = _device.Viewport;
        bool buildMode = _buildTool.IsActive || _furnishTool.IsActive;
        if (ShowsStatusBar)
            batch.Draw(_pixel, new Rectangle(0, 0, viewportSize.Width, StatusHeight),
                buildMode ? BuildModeColor : Color.Black);
        if (buildMode)
        {
            // The side strips run from the status bar to the window's bottom edge.
            int bottom = viewportSize.Height - StatusHeight;
            // Left, right and bottom strips, each BuildFrameWidth thick, form the build-mode
            // frame.
            batch.Draw(_pixel, new Rectangle(0, StatusHeight, BuildFrameWidth, bottom), BuildModeColor);
            batch.Draw(_pixel, new Rectangle(viewportSize.Width - BuildFrameWidth, StatusHeight, BuildFrameWidth, bottom), BuildModeColor);
            batch.Draw(_pixel, new Rectangle(0, viewportSize.Height - BuildFrameWidth, viewportSize.Width, BuildFrameWidth), BuildModeColor);
        }
        // Only the editor keeps the status rows; the game shows the date
        // on its panel instead.
        if (ShowsStatusBar)
        {
            _text.Draw(batch, StatusLine(), new Vector2(8, 4));
            // An error message replaces the hovered tile's line until it is cleared.
            _text.Draw(batch, _error ?? TileLine(), new Vector2(8, 4 + _text.LineHeight + 2));
            DrawDatePanel(batch, viewportSize);
        }
        else
        {
            // Without the bottom panel the date panel is drawn here instead.
            if (_bottomPanel is null)
                DrawDatePanel(batch, viewportSize);
            if (_debugStatus)
                DrawDebugWindow(batch, viewportSize);
        }
        // Windows open below the status bar.
        _windows.Origin = new Point(8, StatusHeight + 8);
        DrawRoomList(batch);
        // The main menu counts as active only while it is open among the windows.
        var mainMenuActive = _mainMenu is not null && _windows.Windows.Contains(_mainMenu);
        // Only the main menu has the full-screen backdrop.
        if (mainMenuActive)
        {
            var viewSize = new Point(viewportSize.Width, viewportSize.Height);
            if (_menuBackground is not null)
            {
                var (cacheWidth, cacheHeight) = _menuBackground.Size;
                var (wantedWidth, wantedHeight) = MenuBackground.SizeFor(viewSize);
                // When the viewport's wanted backdrop size changes, as on a resize, the cached
                // backdrop is dropped and reloaded below.
                if (cacheWidth != wantedWidth || cacheHeight != wantedHeight)
                {
                    _menuBackground.Dispose();
                    _menuBackground = null;
                }
            }
            // Load may return null, in which case the backdrop draw is skipped and the panel,
            // adviser and menu bar are not hidden.
            _menuBackground ??= MenuBackground.Load(_device, viewSize);
            _menuBackground?.Draw(batch, _pixel,
                new Rectangle(0, 0, viewportSize.Width, viewportSize.Height),
                _windows.BoundsOf(_mainMenu!));
        }
        else if (_menuBackground is not null)
        {
            // Leaving the menu frees the backdrop.
            _menuBackground.Dispose();
            _menuBackground = null;
        }
        // Set when the bottom panel draws a clock, so the brief line is not drawn as well.
        bool clockDrawn = false;
        if (IsWindowHostReady)
        {
            // Drawn over the map, under the windows and menu bar.
            var mouse = InputScript.Mouse();
            if (!mainMenuActive || _menuBackground is null)
            {
                clockDrawn = DrawBottomPanel(batch, viewportSize, new Point(mouse.X, mouse.Y));
                DrawAdviser(batch, viewportSize);
            }
        }
        // Outside the editor, the brief line stands in for a missing clock.
        if (!ShowsStatusBar && !clockDrawn)
            DrawBriefLine(batch, viewportSize, buildMode);
        // A second ready block keeps subtitles, windows, menu bar and tooltips above the brief
        // line.
        if (IsWindowHostReady)
        {
            var mouse = InputScript.Mouse();
            DrawSubtitles(batch);
            _windows.Draw(batch, _text, _pixel, new Point(mouse.X, mouse.Y));
            if (OriginalMenuBar.IsAvailable(this))
            {
                // The menu bar steps aside while the main menu's backdrop
                // covers the screen.
                if (!mainMenuActive || _menuBackground is null)
                    _menuBar.Draw(batch, this, MenuBarMenus(), viewportSize.Width, DateTime.Now,
                        _config.TwentyFourHourClock);
            }
            if (_bottomPanel is not null)
            {
                // The tooltip is drawn after the windows and menu bar so it stays readable over
                // them.
                var describe = OriginalBottomPanel.TooltipAt(viewportSize,
                    new Point(mouse.X, mouse.Y), ((IWindowHost)this).HotkeyText);
                if (describe is not null)
                    OriginalBottomPanel.DrawTooltip(batch, _text, _pixel, viewportSize,
                        new Point(mouse.X, mouse.Y), describe);
            }
        }
        DrawLevelList(batch);
        // While a film plays no cursor is drawn.
        if (_movie.IsPlaying)
        {
            // A film owns the surface while it runs, cursor included.
            _movie.Draw(batch, _pixel, new Rectangle(0, 0, viewportSize.Width, viewportSize.Height));
        }
        else if (_cursors is not null)
        {
            var mouse = InputScript.Mouse();
            _cursors.Draw(batch, CurrentCursor(mouse), new Point(mouse.X, mouse.Y));
        }
        // This closes the batch begun for the screen overlay, which every branch above draws into.
        batch.End();
    }

    /// <summary>True when the game draws its own cursor.</summary>
    public bool DrawsCursor => _cursors is not null;

    /// <summary>The game keeps the pointer inside its window.</summary>
    /// <remarks>
    /// Not while a menu, a film or a window covering the game is up.
    /// </remarks>
    public bool CapturesMouse =>
        _config.CaptureMouse && !_mouseReleased && _session is not null
        && _mainMenu is null && !_movie.IsPlaying
        && !_windows.Windows.Any(window => window.IsFullscreen(this) && MouseGrabPolicy.CoversGame(window.FullscreenSize));

    /// <summary>
    /// Chooses the cursor the original game would show here.
    /// </summary>
    private GameCursor CurrentCursor(MouseState mouse)
    {
        // The checks run in priority order and the first match wins, so a window's own cursor
        // overrides any map state.
        if (_cursorOverWindow && _windows.CursorAt(new Point(mouse.X, mouse.Y)) is { } hovered)
            return hovered;
        if (_pickingRoomToEdit)
            return GameCursor.EditRoom;
        if (_pickedUpStaff is not null)
            return GameCursor.Grab;
        // The sleep cursor shows while the build tool waits for a room.
        if (Simulation is { } clock && _buildTool.IsWaitingForRoom(clock))
            return GameCursor.Sleep;
        // clicked only matters for the final fallback.
        bool clicked = mouse.LeftButton == ButtonState.Pressed || mouse.RightButton == ButtonState.Pressed;
        // A build cursor of null falls through to the later checks.
        if (!_cursorOverWindow && _buildTool.IsActive
            && _buildTool.Cursor(_hoveredTile is { } at ? new TilePosition(at.X, at.Y) : null) is { } buildCursor)
            return buildCursor;
        // Map hover cursors apply only outside windows, in a session, with a hovered tile and
        // neither placement tool active.
        if (!_cursorOverWindow && Simulation is { } play && _session is not null && _hoveredTile is { } point
            && !_buildTool.IsActive && !_furnishTool.IsActive)
        {
            var tile = new TilePosition(point.X, point.Y);
            // While vaccinating, anything but an infected patient shows the
            // epidemic hover cursor.
            if (_vaccinationMode && CoverUpRunning() is not null
                && (play.FindEntity(_hoveredHumanoid) is not Humanoid suspect
                    || suspect.Behaviour is not PatientBehaviour { IsInfected: true }))
                return GameCursor.EpidemicHover;
            // A hovered person picks among epidemic, patient, staff and default, and no later map
            // check runs.
            if (play.FindEntity(_hoveredHumanoid) is Humanoid person)
            {
                // An infected patient during a running cover-up gets the
                // epidemic cursor.
                if (person.Behaviour is PatientBehaviour { IsInfected: true }
                    && person.HospitalPlayer < play.Hospitals.Count
                    && play.Hospitals[person.HospitalPlayer].Epidemics.Current is { IsCoverUp: true } cover
                    && cover.IsWatchRunning)
                    return GameCursor.Epidemic;
                if (person.Behaviour is PatientBehaviour)
                    return GameCursor.Patient;
                // Fired staff and people without a profile get the default cursor.
                if (person.Profile is not null && !person.IsFired)
                    return GameCursor.Staff;
                return GameCursor.Default;
            }
            // A rat under the pointer, or one near it, shows the rat cursors.
            if (play.Entities.OfType<Rat>().Any(
                rat => !rat.IsGone && RatDrawing(rat).Tile == tile))
                return GameCursor.KillRatHover;
            // With no rat on the tile itself, a nearby rat belonging to the session's player still
            // shows the kill cursor.
            if (RatNear(play, _session.Player, point) is not null)
                return GameCursor.KillRat;
            // A machine counts only while its room is active.
            if (MachineUnderCursor(play, tile) is { } machine
                && play.FindEntity(machine.RoomId) is Room { IsActive: true })
                return GameCursor.Repair;
            // Desks and room doors both show the queue cursor.
            if (DeskUnderCursor(play, tile) is not null
                || play.Entities.OfType<RoomDoor>().Any(door => door.Tile == tile))
                return GameCursor.Queue;
        }
        return clicked ? GameCursor.Clicked : GameCursor.Default;
    }

    /// <summary>Releases the loaded content.</summary>
    public void Dispose()
    {
        // Members that may never have been created are released with ?., so disposing early does
        // not throw on them.
        _session?.Dispose();
        _target?.Dispose();
        _blueprints.Dispose();
        _floatingDollars.Dispose();
        _cursors?.Dispose();
        _panelSprites?.Dispose();
        _bottomPanel?.Dispose();
        _graphics.Dispose();
        // Each cached close-up owns its own resources.
        foreach (var closeUp in _closeUps.Values)
            closeUp.Dispose();
        _blackText?.Dispose();
        _animations.Dispose();
        _blocks.Dispose();
        _text.Dispose();
        _unicodeFonts.Dispose();
        _diamond.Dispose();
        _cellOutline.Dispose();
        _pixel.Dispose();
        _sounds.Dispose();
        _music.Dispose();
        _movie.Dispose();
        _menuBackground?.Dispose();
    }

    /// <summary>A white 64 by 32 tile diamond, tinted when drawn.</summary>
    private static Texture2D CreateDiamond(GraphicsDevice device) => CreateTileTexture(device, inside => inside <= 1f);

    /// <summary>The rim of the tile diamond, one pixel wide.</summary>
    private static Texture2D CreateCellOutline(GraphicsDevice device) => CreateTileTexture(device, inside => inside is <= 1f and > 1f - 1f / 16f);

    /// <summary>A 64 by 32 texture, white where the pixel's diamond distance from the centre (1 on
    /// the rim) passes the test and clear elsewhere.</summary>
    private static Texture2D CreateTileTexture(GraphicsDevice device, Func<float, bool> test)
    {
        // Each pixel's distance is measured from the centre (31.5, 15.5) and scaled so the
        // diamond's rim is 1: pixel (31,15) gives about 0.05 and is inside, corner (0,0) gives
        // about 1.95 and is outside.
        var pixels = new Color[64 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 64; x++)
                pixels[y * 64 + x] = test(Math.Abs(x - 31.5f) / 32f + Math.Abs(y - 15.5f) / 16f) ? Color.White : Color.Transparent;
        var texture = new Texture2D(device, 64, 32);
        // For the outline test, pixel (1,15) gives about 0.98, inside the band above 15/16, while
        // (0,15) gives about 1.016 and is clear.
        texture.SetData(pixels);
        return texture;
    }

    /// <summary>Where a tile's centre is on screen.</summary>
    private Vector2 ScreenOf(TilePosition tile)
    {
        // Unlike Draw, no shake offset is added here.
        var origin = _camera.TopLeft(ViewSize);
        return (Camera.TileCenter(tile.X, tile.Y) - origin.ToVector2()) * _camera.Zoom;
    }

    /// <summary>
    /// Height of the status bar. Two lines and a gap scale with the text, so
    /// larger fonts need a taller bar or the second line runs off its edge.
    /// </summary>
    private int StatusHeight => ShowsStatusBar ? Math.Max(36, 2 * _text.LineHeight + 10) : 0;

    /// <summary>True while the map editor is open.</summary>
    private bool ShowsStatusBar => _editorTool is not null;

    /// <summary>The map area's size: what is left of the window under the bar.</summary>
    private Point ViewSize => new(_device.Viewport.Width, Math.Max(1, _device.Viewport.Height - StatusHeight));

    /// <summary>Loads the chosen level and starts a session from it.</summary>
    private void SelectLevel(int index)
    {
        // With no levels only an error is set, and the current session is left running.
        if (_levels.Count == 0)
        {
            _error = UiText.Get("brilerel.status.no_levels", "No levels found.");
            return;
        }
        // Per-session tracking is reset before the old session is disposed, so nothing carries
        // over to the new level.
        CloseMainMenu();
        _levelIndex = index;
        _lastYearSeen = null;
        _lastOutcome = EndOutcome.None;
        _lastSalaryOffers = 0;
        // The old session is discarded before loading, so a failed load leaves no session at all.
        _session?.Dispose();
        _session = null;
        try
        {
            var loaded = _levels[index].Load();
            var session = new LocalSession(
                _levels[index].Name,
                loaded.StartSimulation(1),
                _saves,
                _config.AutosaveFrequency);
            session.SetSpeed(_initialSpeed);
            _session = session;
            _error = null;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            _error = UiText.Format("brilerel.status.cannot_load_level", "Cannot load %1%: %2%",
                _levels[index].Name, exception.Message);
        }
        // This runs whether or not the load succeeded.
        PrepareMapIfReady();
    }

    /// <summary>Quick save and quick load hotkeys.</summary>
    /// <remarks>
    /// A quick load with nothing saved yet makes one instead.
    /// </remarks>
    private bool UpdateQuickSave(KeyboardState keys, Func<Keys, bool> pressed)
    {
        // Hotkeys are ignored unless a local session exists.
        if (_session is not LocalSession)
            return false;
        // If both keys are pressed in the same frame, load takes precedence, since QuickSave
        // receives load as true.
        bool save = HotkeyInput.Pressed(_hotkeys["ingame_quickSave"], keys, pressed);
        bool load = HotkeyInput.Pressed(_hotkeys["ingame_quickLoad"], keys, pressed);
        if (!save && !load)
            return false;
        return QuickSave(load);
    }

    /// <summary>Writes or loads the quick save.</summary>
    private bool QuickSave(bool load)
    {
        // The return value is true only when a game was actually loaded; saving always returns
        // false.
        if (_session is not LocalSession local)
            return false;
        if (_buildTool.IsActive || _furnishTool.IsActive)
        {
            ShowNotice(UiText.Get("brilerel.status.finish_building_first", "Finish building before saving or loading"));
            return false;
        }
        // A quick load with no file falls through to writing a save, and the notice says so.
        if (load && File.Exists(_saves.QuickSavePath))
            return LoadGame(_saves.QuickSavePath);
        try
        {
            SaveGameStore.Save(_saves.QuickSavePath, local.Name, local.Simulation);
            ShowNotice(load
                ? UiText.Get("brilerel.status.no_quick_save", "There was no quick save to load, so one has been made")
                : UiText.Get("brilerel.status.quick_saved", "Quick saved"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowNotice(UiText.Format("brilerel.status.cannot_save", "Cannot save: %1%", exception.Message));
        }
        return false;
    }

    /// <summary>Restores a saved game's simulation into a new local session.</summary>
    private bool LoadGame(string path)
    {
        SavedGame saved;
        // A file of exactly 420314 bytes is imported as an original game save; any other file goes
        // through SaveGameStore.
        try
        {
            // Saves of the original game have a fixed length.
            saved = File.Exists(path) && new FileInfo(path).Length == 420314L
                ? ImportOriginalSave(path)
                : SaveGameStore.Load(path, BaseGameContent.Create());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowNotice(UiText.Format("brilerel.status.cannot_load", "Cannot load %1%: %2%",
                Path.GetFileName(path), exception.Message));
            return false;
        }
        // In game with a changeable speed the current speed is kept; from the main menu or
        // otherwise the initial speed is used.
        var speed = _mainMenu is null && _session is { CanChangeSpeed: true } current
            ? current.Speed : _initialSpeed;
        CloseMainMenu();
        _session?.Dispose();
        var session = new LocalSession(saved.LevelName, saved.Simulation, _saves, _config.AutosaveFrequency);
        // A paused speed is turned into normal so the loaded game starts running.
        session.SetSpeed(speed == GameSpeed.Pause ? GameSpeed.Normal : speed);
        _session = session;
        _error = null;
        // The level index is matched by exact ordinal name; without a match the previous index
        // stays.
        var matchingLevel = _levels.ToList().FindIndex(level => string.Equals(
            level.Name, saved.LevelName, StringComparison.Ordinal));
        if (matchingLevel >= 0)
            _levelIndex = matchingLevel;
        // Demo steps from the earlier game are cancelled so they do not act on the loaded one.
        _demoPending = _demoDeskPending = _demoDiagnosisPending = _demoMachinePending
            = _demoToiletsPending = false;
        _demoFurniture.Clear();
        PrepareMapIfReady();
        ShowNotice(UiText.Format("brilerel.status.loaded", "Loaded %1%", Path.GetFileName(path)));
        return true;
    }

    /// <summary>Rebuilds a game from an original game save file's bytes.</summary>
    /// <remarks>
    /// Problems met while rebuilding are reported to the player.
    /// </remarks>
    private SavedGame ImportOriginalSave(string path)
    {
        var save = OriginalSaveGame.Parse(File.ReadAllBytes(path));
        // The current tick count seeds the import.
        var (run, report) = OriginalSaveImporter.Start(_install, save, (ulong)Environment.TickCount64);
        // Import problems are only counted in a notice; the rebuilt game is still returned and
        // loaded.
        if (report.Problems.Count > 0)
            ShowNotice(UiText.Format("brilerel.status.import_problems",
                "Could not rebuild from the save: %1%", report.Problems.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // The level name is built from the save's level number.
        return new SavedGame($"LEVEL.L{save.Level}", run);
    }
}
