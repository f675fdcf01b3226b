/*
 * Builds the in-game menu bar and supplies part of the IWindowHost interface for the map screen.
 * MenuBarMenus assembles FILE, OPTIONS and CHARTS, then DEBUG when _debugStatus is set and CHEATS
 * once unlocked or in debug. Each item pairs a label from Original with an action and, for
 * toggles, a predicate for its checked state. Settings change through ApplyConfig with `with`
 * copies of the config, while game changes go to the session as speeds or submitted commands.
 * StartLevel restarts or advances the campaign through SelectLevel, carries the salary offer into
 * the new hospital and then picks a movie.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content;
using BrileRel.Content.Interface;
using BrileRel.Content.Settings;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;

namespace BrileRel.Client.Maps;

internal sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
    /// <summary>A map's name for its labels, or null when there is none to give — the campaign's <c>level.N</c> name, capitalized by <paramref name="capitals"/>, else the file's name in capitals.</summary>
    internal static string? LevelTitle(string fileName, OriginalTexts? texts, bool capitals = true)
    {
        // The pattern has no room for a directory, and case is ignored. For example, "level.l3"
        // captures 3 and asks for text string (12, 4).
        Match level = Regex.Match(fileName, @"^LEVEL\.L(\d+)$", RegexOptions.IgnoreCase);
        // If TryParse fails, for example on a digit run too long for an int, the method falls
        // through to the file-name branch below.
        if (level.Success && int.TryParse(level.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, out int number))
        {
            // Both returns are null when no texts are loaded or the string lookup gives null.
            if (!capitals)
                return texts?.String(12, number + 1);
            return texts?.String(12, number + 1)?.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        }

        // With a path such as "maps/Custom.map" this gives "CUSTOM". An empty name, such as a bare
        // extension, gives null.
        string name = System.IO.Path.GetFileNameWithoutExtension(fileName);
        return name.Length > 0 ? name.ToUpper(System.Globalization.CultureInfo.CurrentCulture) : null;
    }

    /// <summary>
    /// This is null in a network session and on the last level, so the menu only offers a next
    /// level when one exists.
    /// </summary>
    string? IWindowHost.NextLevelTitle => _session is LocalSession && _levelIndex + 1 < _levels.Count ? LevelTitle(_levels[_levelIndex + 1].Name, _texts, capitals: false) : null; // the main menu's casing rather than the briefing's

    /// <summary>The player's name, from the config or its default.</summary>
    string IWindowHost.PlayerName => NewGameWindow.DefaultName(_config.PlayerName);

    /// <summary>
    /// This is null outside a network session or when no listed player has this number.
    /// </summary>
    string? IWindowHost.NetworkPlayerName(int player) => (_session as NetworkSession)?.Players.FirstOrDefault(p => p.Player == player)?.Name;

    /// <summary>
    /// Yields null when the lookup for this action gives null.
    /// </summary>
    string? IWindowHost.HotkeyText(string action) => _hotkeys[action]?.ToString();

    private bool IsPlacingObject => _buildTool.IsPlacingObject || _furnishTool.IsActive; // the build menu and furnish tool share the placed thing

    void IWindowHost.StartLevel(bool next)
    {
        // In a network session nothing is reloaded and no movie plays.
        if (_session is not LocalSession) return; // the host's table of levels is its own

        // This step has to come before SelectLevel.
        _windows.CloseAll(); // a widget still referencing the old world is stale once SelectLevel disposes it
        // On the last level `next` still reloads (see the clamp below), but advancing stays false,
        // so no salary is carried and the win-game movie is chosen instead.
        bool advancing = next && _levelIndex + 1 < _levels.Count;
        // Before SelectLevel disposes the session the salary offer reads money off.
        long advanceSalary = advancing ? Simulation?.Hospitals[_session.Player].SalaryOffer ?? 0 : 0;
        // The index is clamped to the last level. With 12 levels at index 11, Math.Min(12, 11)
        // reloads index 11.
        SelectLevel(next ? Math.Min(_levelIndex + 1, _levels.Count - 1) : _levelIndex);
        // the salary offer is paid into the newly selected level's hospital
        if (advanceSalary > 0 && _session is LocalSession restarted) restarted.Simulation.Hospitals[restarted.Player].BringSalary(advanceSalary);

        // _levelIndex is read again here, after SelectLevel has run.
        if (advancing) switch (_campaignMovies)
        {
            case CampaignMovies.Original:
                PlayAdvanceMovie(_levelIndex + 1);
                break;
            case CampaignMovies.Custom:
                // This aligns a shorter campaign to the end of twelve movie numbers. With 5 levels
                // at index 2 it gives 12 - 5 + 2 = 9, and the result never drops below 1.
                PlayAdvanceMovie(Math.Max(1, 12 - _levels.Count + _levelIndex));
                break;
        }
        else if (next && _campaignMovies != CampaignMovies.None)
            PlayMovie(_movieFiles.WinGame, true);
    }

    void IWindowHost.UnlockCheatsMenu() => _cheatsMenuUnlocked = true; // OPTIONS ▸ CHEATS appears

    /// <summary>
    /// The text's width is the first element of the measured size in FONT01V with the MPALETTE
    /// palette. It is 0 when graphics or the font is unavailable.
    /// </summary>
    private int MenuBarMeasure(string text) => ((IWindowHost)this).Graphics?.Font("FONT01V", "MPALETTE")?.Measure(text).Item1 ?? 0;

    private List<MenuBarMenu> MenuBarMenus()
    {
        // Do routes a click through MenuAction by string key. Speed sets the session's speed and
        // shows checked while that speed is current.
        MenuBarItem Do(string name, string fallback, string action) => new(Original(name, fallback), () => MenuAction(action));
        MenuBarItem Speed(string name, string fallback, GameSpeed speed) => new(Original(name, fallback), () => _session?.SetSpeed(speed), () => _session?.Speed == speed);

        // The capacity matches the three menus always added, and the list can grow to five.
        var menus = new List<MenuBarMenu>(3);
        menus.Add(new MenuBarMenu(Original("menu.file", "FILE"), new[]
        {
            Do("menu_file.load", "LOAD", "load"), Do("menu_file.save", "SAVE", "save"),
            Do("menu_file.restart", "RESTART", "restart"), Do("menu_file.quit", "QUIT", "quit"),
        }));
        // The conditional spreads add the levels entry only in a network session and the music
        // entries only when music exists. That is decided when the list is built.
        menus.Add(new MenuBarMenu(Original("menu.options", "OPTIONS"),
        [
            // the levels entry shows in a network game only
            .. _session is NetworkSession ? new[] { Do("brilerel.menu.levels", "Levels", "levels") } : Array.Empty<MenuBarItem>(),
            new(Original("menu_options.sound", "SOUND"), ToggleSounds, () => _config.PlaySounds),
            new(Original("menu_options.announcements", "ANNOUNCEMENTS"), ToggleAnnouncements, () => _config.PlayAnnouncements),
            .. _music.HasMusic ? new[] { new MenuBarItem(Original("menu_options.music", "MUSIC"), ToggleMusic, () => _config.PlayMusic) } : Array.Empty<MenuBarItem>(),
            MenuBarItem.Menu(Original("menu_options.sound_vol", "SOUND VOLUME"), Volumes(_config.SoundVolume, v => _config with { SoundVolume = v, PlaySounds = true })),
            MenuBarItem.Menu(Original("menu_options.announcements_vol", "ANNOUNCEMENTS VOLUME"), Volumes(_config.AnnouncementVolume, v => _config with { AnnouncementVolume = v, PlayAnnouncements = true })),
            .. _music.HasMusic ? new[]
            {
                MenuBarItem.Menu(Original("menu_options.music_vol", "MUSIC VOLUME"), Volumes(_config.MusicVolume, v => _config with { MusicVolume = v })),
                new(Original("menu_options.jukebox", "JUKEBOX"), () => _windows.Open(new JukeboxWindow(_music.Playlist.Count))),
            } : Array.Empty<MenuBarItem>(),
            new(Original("menu_options.lock_windows", "LOCK WINDOWS"), () => _windows.LockWindows = !_windows.LockWindows, () => _windows.LockWindows),
            new(Original("menu_options.edge_scrolling", "EDGE SCROLLING"), () => ApplyConfig(_config with { PreventEdgeScrolling = !_config.PreventEdgeScrolling }), () => !_config.PreventEdgeScrolling),
            new(Original("menu_options.capture_mouse", "CAPTURE MOUSE"), () => ApplyConfig(_config with { CaptureMouse = !_config.CaptureMouse }), () => _config.CaptureMouse),
            new(Original("menu_options.twentyfour_hour_clock", "24 HOUR CLOCK"), () => ApplyConfig(_config with { TwentyFourHourClock = !_config.TwentyFourHourClock }), () => _config.TwentyFourHourClock),
            new(Original("menu_options.adviser_disabled", "ADVISER"), ToggleAdviser, () => !_config.AdviserDisabled),
            MenuBarItem.Menu(Original("menu_options.wage_increase", "WAGE REQUESTS"), new[]
            {
                new MenuBarItem(Original("menu_options_wage_increase.grant", "GRANT"), () => _session?.Submit(new SetPolicyCommand(PolicyKind.GrantWageIncrease, 1)), () => OwnPolicies()?.GrantWageIncrease == true),
                new MenuBarItem(Original("menu_options_wage_increase.deny", "DENY"), () => _session?.Submit(new SetPolicyCommand(PolicyKind.GrantWageIncrease, 0)), () => OwnPolicies()?.GrantWageIncrease == false),
            }),
            MenuBarItem.Menu(Original("menu_options.warmth_colors", "WARMTH COLOURS"), new[]
            {
                new MenuBarItem(Original("menu_options_warmth_colors.choice_1", "RED"), () => _temperatureTheme = 1, () => _temperatureTheme == 1),
                new MenuBarItem(Original("menu_options_warmth_colors.choice_2", "BLUE GREEN RED"), () => _temperatureTheme = 2, () => _temperatureTheme == 2),
                new MenuBarItem(Original("menu_options_warmth_colors.choice_3", "YELLOW ORANGE RED"), () => _temperatureTheme = 3, () => _temperatureTheme == 3),
            }),
            MenuBarItem.Menu(Original("menu_options.game_speed", "GAME SPEED"), new[]
            {
                Speed("menu_options_game_speed.pause", "PAUSE", GameSpeed.Pause),
                Speed("menu_options_game_speed.slowest", "SLOWEST", GameSpeed.Slowest),
                Speed("menu_options_game_speed.slower", "SLOWER", GameSpeed.Slower),
                Speed("menu_options_game_speed.normal", "NORMAL", GameSpeed.Normal),
                Speed("menu_options_game_speed.max_speed", "MAX SPEED", GameSpeed.MaxSpeed),
                Speed("menu_options_game_speed.and_then_some_more", "AND THEN SOME MORE", GameSpeed.AndThenSomeMore),
                Speed("brilerel.menu.insane_speed", "Insane", GameSpeed.Insane),
            }),
        ]));
        // Bank and statement both go through OpenBank. Each Window item constructs a fresh window
        // on every click.
        menus.Add(new MenuBarMenu(Original("menu.charts", "CHARTS"), new[]
        {
            new MenuBarItem(Original("menu_charts.bank_manager", "BANK MANAGER"), () => OpenBank(statement: false)),
            new MenuBarItem(Original("menu_charts.statement", "STATEMENT"), () => OpenBank(statement: true)),
            Window("menu_charts.staff_listing", "STAFF LISTING", () => new StaffManagementWindow()),
            Window("menu_charts.town_map", "TOWN MAP", () => new TownMapWindow()),
            Window("menu_charts.casebook", "CASEBOOK", () => new CasebookWindow()),
            Window("menu_charts.research", "RESEARCH", () => new ResearchWindow()),
            Window("menu_charts.status", "STATUS", () => new ProgressReportWindow()),
            Window("menu_charts.graphs", "GRAPHS", () => new GraphWindow()),
            Window("menu_charts.policy", "POLICY", () => new PolicyWindow()),
            Window("menu_charts.machine_menu", "MACHINE MENU", () => new MachineMenuWindow()),
            Window("menu_charts.adviser_history", "ADVISER HISTORY", () => new AdviserHistoryWindow()),
            new MenuBarItem(Original("menu_charts.briefing", "BRIEFING"), ShowBriefing),
        }));
        if (_debugStatus)
        {
            // Jump to level lists at most the first 12 levels, labelled L1 upward. Each entry is
            // checked when its index is current. The salary-raise check only indexes Hospitals
            // when the player number is in range.
            menus.Add(new MenuBarMenu(Original("menu.debug", "DEBUG"),
            [
                .. _session is LocalSession && _levels.Count > 0 ? new[] // the submenu follows the campaign's levels (so not in a network session, whose map is the host's)
                {
                    MenuBarItem.Menu(Original("menu_debug.jump_to_level", "JUMP TO LEVEL"), [.. _levels.Take(12).Select((_, index) => new MenuBarItem(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"L{index + 1}"), () => SelectLevel(index), () => _levelIndex == index))]),
                } : Array.Empty<MenuBarItem>(),
                new MenuBarItem(Original("menu_debug.transparent_walls", "TRANSPARENT WALLS"), () => _wallsTransparentToggled = !_wallsTransparentToggled, () => _wallsTransparentToggled),
                new MenuBarItem(Original("menu_debug.limit_camera", "LIMIT CAMERA"), () => _limitCamera = !_limitCamera, () => _limitCamera),
                new MenuBarItem(Original("menu_debug.disable_salary_raise", "DISABLE SALARY RAISE"), () => _session?.Submit(new CheatCommand(CheatKind.ToggleSalaryRaise)),
                    () => Simulation is { } sim && _session is { } debugged && debugged.Player < sim.Hospitals.Count && Cheats.SalaryRaiseDisabled(sim, sim.Hospitals[debugged.Player])),
                Window("menu_debug.make_debug_patient", "MAKE DEBUG PATIENT", () => new DebugPatientWindow(MakeDebugPatient)),
                Do("menu_debug.make_debug_rat", "MAKE DEBUG RAT", "debugrat"),
                Window("menu_debug.lua_console", "LUA CONSOLE", () => new DebugConsoleWindow(MenuAction)),
                MenuBarItem.Menu(Original("menu_debug.map_overlay", "MAP OVERLAY"), new[] // the map's debug views (see MapOverlay)
                {
                    new MenuBarItem(Original("menu_debug_overlay.none", "NONE"), () => _overlay = MapOverlay.None, () => _overlay == MapOverlay.None),
                    new MenuBarItem(Original("menu_debug_overlay.flags", "FLAGS"), () => _overlay = MapOverlay.Passable, () => _overlay == MapOverlay.Passable),
                    new MenuBarItem(Original("menu_debug_overlay.positions", "POSITIONS"), () => _overlay = MapOverlay.Positions, () => _overlay == MapOverlay.Positions),
                    new MenuBarItem(Original("menu_debug_overlay.heat", "HEAT"), () => _overlay = MapOverlay.Temperature, () => _overlay == MapOverlay.Temperature),
                    new MenuBarItem(Original("menu_debug_overlay.parcel", "PARCEL"), () => _overlay = MapOverlay.Parcels, () => _overlay == MapOverlay.Parcels),
                }),
                Do("brilerel.menu.save_replay", "Save replay", "savereplay"),
                Do("brilerel.menu.watch_replay", "Watch replay", "replays"),
            ]));
        }
        if (_cheatsMenuUnlocked || _debugStatus) // once unlocked, or with --debug-status, which carries the lot from the start
        {
            menus.Add(new MenuBarMenu(Original("menu.cheats_title", "CHEATS"),
            [
                Window("menu.cheats", "CHEATS", () => new CheatsWindow()),
            ]));
        }

        // Session type, music and unlock flags are read when this runs. Checked predicates and
        // actions read the state at the time they are invoked.
        return menus;
    }

    /// <summary>A menu label from the language strings, or the fallback, without the padding the
    /// original's labels carry.</summary>
    private static string Original(string key, string fallback) => UiText.Get(key, fallback).Trim();

    /// <summary>A menu item that opens a window.</summary>
    private MenuBarItem Window(string key, string fallback, Func<UiWindow> open) => new(Original(key, fallback), () => _windows.Open(open()));

    /// <summary>
    /// This gives ten items from 10% to 100%, and a click stores level / 10, so 7 stores 0.7m.
    /// `current` is captured at build time. The item is checked when Math.Round(current * 10)
    /// equals the level, and decimal rounding defaults to even, so 0.65 gives 6.5, which rounds to
    /// 6 and checks 60%. The sound and announcement setters also switch that channel on, but the
    /// music setter does not.
    /// </summary>
    private List<MenuBarItem> Volumes(decimal current, Func<decimal, GameConfig> set) => Enumerable.Range(1, 10).Select(level =>
        new MenuBarItem(UiText.Get($"menu_options_volume.{level * 10}", $"{level * 10}%").Trim(), () => ApplyConfig(set(level / 10m)),
            () => Math.Round(current * 10) == level)).ToList();

    /// <summary>
    /// This is null without a simulation or session, or when the player number is past the hospital
    /// list. The GRANT and DENY predicates then compare null to true and false, so neither shows
    /// checked.
    /// </summary>
    private HospitalPolicies? OwnPolicies() => Simulation is { } sim && _session is { } side && side.Player < sim.Hospitals.Count ? sim.Hospitals[side.Player].Policies : null;
}
