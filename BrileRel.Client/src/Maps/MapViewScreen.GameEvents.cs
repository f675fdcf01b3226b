/*
 * Once per frame, compares the simulation with what the screen last saw and reacts to each change
 * by opening a window, showing a notice or playing a sound. Each check keeps its own last-seen
 * value in a field, often compared by reference, and overwrites it once the check is done.
 * Comparing the session by reference resets the sound helpers and the adviser whenever a different
 * session appears. Hotkeys then toggle windows, with the bank handled by two helpers that keep its
 * two pages apart. The explicit IWindowHost members give windows access to the simulation, the
 * player, sounds and command submission.
 */
namespace BrileRel.Client.Maps;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client;
using BrileRel.Client.Audio;
using BrileRel.Client.Input;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content;
using BrileRel.Sim;
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Rooms;

/// <summary>The play screen: the level's map with the windows, sounds and
/// hotkeys that go with it.</summary>
internal sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
    /// <summary>Opens the windows and notices that the game's events call
    /// for — faxes, auctions, missions, poached staff, the yearly report and
    /// the level's end — drives the announcer and the world's sounds, and
    /// answers the window hotkeys.</summary>
    private void UpdateWindowKeys(KeyboardState keys, Func<Keys, bool> pressed)
    {
        // The window opens only when a pending fax is missing from last frame's set, so faxes
        // already seen don't reopen it every frame. The set is replaced wholesale, so a fax that
        // drops out and comes back counts as new again.
        var newFaxes = FaxWindow.Pending(Simulation, _session.Player, false).ToHashSet(StringComparer.Ordinal);
        if (newFaxes.Any(fax => !_seenFaxes.Contains(fax)))
        {
            _windows.Open(new FaxWindow());
            _sounds.Play("NewFax.wav");
        }
        _seenFaxes = newFaxes;
        // Raise requests are tracked by staff id in the same way, but a new one only plays a sound
        // and opens no window.
        var raised = RaiseRequests().Select(staff => staff.Id).ToHashSet();
        if (raised.Any(id => !_seenRaises.Contains(id)))
        {
            _sounds.Play("NewFax.wav");
        }
        _seenRaises = raised;
        PauseForWindows();
        // A different session object, even for the same level, resets the repair, announcement and
        // world-sound trackers so their state doesn't carry over between sessions.
        if (!ReferenceEquals(_session, _repairSession))
        {
            _repairSession = _session;
            _repairs.Reset();
            _announcements.Reset();
            _worldSounds.Reset();
        }
        // True when any receptionist employed by the player is in the Staffing phase; it is passed
        // to every announcer request and to the announcer's update.
        var staffed = Simulation.Entities.Any(
            e => e is Humanoid h && h.Behaviour is ReceptionistBehaviour { Phase: ReceptionistPhase.Staffing }
                && h.Employer == _session.Player);
        // Repair lines always go to the announcer at Critical priority.
        foreach (var line in _repairs.Update(Simulation, _session.Player))
        {
            _announcer.Request(line, AnnouncementPriority.Critical, Simulation.Hours, staffed);
        }
        // Two outputs from the same tracker: Update yields sound names played at once, while
        // TakeAnnouncements yields lines that queue with the announcer at their own priority.
        foreach (var line in _announcements.Update(Simulation, _session.Player))
        {
            _sounds.Play(line);
        }
        foreach (var (line, priority) in _announcements.TakeAnnouncements())
        {
            _announcer.Request(line, priority, Simulation.Hours, staffed);
        }
        // World sounds receive three sinks: a positional player that maps a tile to a screen
        // point, a plain player, and the announcer at Critical priority.
        _worldSounds.Update(
            Simulation,
            Environment.TickCount64,
            _session.IsPaused,
            (name, tile) => _sounds.PlayAt(name, ScreenOf(tile), ViewSize),
            _sounds.Play,
            line => _announcer.Request(line, AnnouncementPriority.Critical, Simulation.Hours, staffed));
        _announcer.Update(
            Environment.TickCount64,
            Simulation.Hours,
            _session.IsPaused,
            staffed,
            _config.PlayAnnouncements,
            name =>
            {
                var length = _sounds.PlayAnnouncement(name);
                // A subtitle is queued only when subtitles are enabled, the announcement reports a
                // positive length and a last-played line exists, so a sound that did not play gets
                // no subtitle.
                if (_config.EnableAnnouncerSubtitles && length > TimeSpan.Zero && _sounds.LastPlayed is { } line)
                {
                    _subtitles.Queue(_texts, line, Environment.TickCount64);
                }
                return length;
            });
        // Runs after the announcer so that a subtitle queued this frame is already in this update.
        _subtitles.Update(Environment.TickCount64);
        _hellSounds.Update(
            Simulation,
            _session.Speed,
            Environment.TickCount64,
            hole => _sounds.PlayAt("LAVA00*.WAV", ScreenOf(hole), ViewSize));
        if (HotkeyInput.Pressed(_hotkeys["ingame_openFirstMessage"], keys, pressed))
        {
            ToggleFax();
        }
        // The watch window opens while the watch runs and no main menu is shown. The close branch
        // runs only while the main menu is open, so a watch that stops on its own leaves its
        // window alone here.
        var watched = WatchWindow.IsRunning(Simulation, _session.Player) && _mainMenu is null;
        if (watched && !_windows.Windows.OfType<WatchWindow>().Any())
        {
            _windows.Open(new WatchWindow());
        }
        else if (!watched && _mainMenu is not null)
        {
            foreach (var window in _windows.Windows.OfType<WatchWindow>().ToList())
            {
                _windows.Close(window);
            }
        }
        // The auction window is reopened on the next frame if it is closed while an auction is
        // still running.
        if (Simulation.Auction is not null && !_windows.Windows.Any(w => w is AuctionWindow))
        {
            _windows.Open(new AuctionWindow());
        }

        var sold = Simulation.LastAuction;
        // The notice needs either an earlier result or _auctionWatched; on the first pass both are
        // unset, so a result that already exists then is recorded silently. A negative Winner
        // means nobody bid.
        if (sold is not null && !ReferenceEquals(sold, _lastAuctionSeen))
        {
            if (_lastAuctionSeen is not null || _auctionWatched)
            {
                ShowNotice(
                    sold.Winner < 0
                        ? UiText.Format("brilerel.auction.unsold", "Plot %1% was not sold: nobody bid", sold.Parcel)
                        : UiText.Format(
                            "brilerel.auction.sold",
                            "Plot %1% sold to %2% for $%3%",
                            sold.Parcel,
                            ProgressReportScreen.HospitalName(this, sold.Winner),
                            sold.Bid));
            }
            _lastAuctionSeen = sold;
        }
        // Set after the check, so only the first pass through absorbs an existing result without a
        // notice.
        _auctionWatched = true;
        var missionResult = Simulation.LastNetMission;
        // Net mission results follow the same pattern as auctions, with _netMissionWatched gating
        // the first pass.
        if (missionResult is not null && !ReferenceEquals(missionResult, _lastNetMissionSeen))
        {
            if (_netMissionWatched)
            {
                _windows.Open(new InformationWindow(
                    NetMissionTexts.Result(
                        this,
                        missionResult,
                        _session.Player,
                        i => ProgressReportScreen.HospitalName(this, i))));
            }
            _lastNetMissionSeen = missionResult;
        }
        var netMission = Simulation.Hospitals[_session.Player].NetMission;
        // The mission is identified by its index and deadline. A new deadline on the same index
        // counts as a change, and a change to null is only recorded.
        var missionSeen = netMission.Current is { } mission
            ? (mission.Index, netMission.Deadline)
            : ((int, int)?)null;
        if (missionSeen != _netMissionSeen)
        {
            if (_netMissionWatched && netMission.Current is { } started)
            {
                _windows.Open(new InformationWindow(
                    NetMissionTexts.Mission(
                        this,
                        started,
                        netMission.MonthsLeft(Simulation.Date.MonthOfGame - 1))));
            }
            _netMissionSeen = missionSeen;
        }
        _netMissionWatched = true;
        var poach = Simulation.Hospitals[_session.Player].LastPoach;
        if (poach is not null && !ReferenceEquals(poach, _lastPoachSeen))
        {
            // On the first pass an old poach stays silent, but one whose tick is the current or
            // previous tick is still shown. For example, with Tick 50, a poach at tick 49 shows
            // and one at tick 30 does not.
            if (_lastPoachSeen is not null || poach.Tick >= Simulation.Tick - 1)
            {
                // When the staff entity can't be found, "?" stands in for the name.
                var name = Simulation.FindEntity(poach.StaffId) is Humanoid poached
                    ? StaffLabels.Name(this, poached)
                    : "?";
                ShowNotice(poach.Listened
                    ? UiText.Format(
                        "brilerel.poach.listened",
                        "%1% is unhappy and asks their hospital for much more money",
                        name)
                    : UiText.Format("brilerel.poach.refused", "%1% is happy where they are", name));
            }
            _lastPoachSeen = poach;
        }
        // Ids of profiled staff employed by another hospital; a negative Employer is excluded. On
        // the next frame, any of these ids now employed by the player triggers a "joined" notice.
        var elsewhere = Simulation.Entities.OfType<Humanoid>()
            .Where(h => h.Profile is not null && h.Employer >= 0 && h.Employer != _session.Player)
            .Select(h => h.Id)
            .ToHashSet();
        // Null only before the first pass, so staff already working for the player at load raise
        // no notice.
        if (_staffElsewhere is not null)
        {
            foreach (var joined in Simulation.Entities.OfType<Humanoid>()
                .Where(h => h.Profile is not null && h.Employer == _session.Player && _staffElsewhere.Contains(h.Id)))
            {
                ShowNotice(UiText.Format("brilerel.poach.joined", "%1% has left their hospital and joined yours", StaffLabels.Name(this, joined)));
            }
        }
        _staffElsewhere = elsewhere;
        var hospital = Simulation.Hospitals[_session.Player];
        // Opens one report when the year rises above the last seen; a jump of several years still
        // opens just one. The first pass only records the year.
        if (_lastYearSeen is { } year && Simulation.Date.Year > year)
        {
            _windows.Open(new AnnualReportWindow());
        }
        _lastYearSeen = Simulation.Date.Year;
        // Reacts once per change of outcome. A win opens the win-letter fax when fax screens are
        // available, and the level-end window otherwise. A loss also plays the movie and lists who
        // the level was lost to.
        if (hospital.Outcome != EndOutcome.None && hospital.Outcome != _lastOutcome)
        {
            if (hospital.Outcome == EndOutcome.Won && FaxScreen.IsAvailable(this))
            {
                _winLetterPending = true;
                _windows.Open(new FaxWindow());
            }
            else
            {
                _windows.Open(new LevelEndWindow());
                if (hospital.Outcome == EndOutcome.Lost)
                {
                    PlayLoseMovie();
                    _windows.Open(new InformationWindow(LevelEndWindow.LostLines(_texts, hospital.LostTo)));
                }
            }
        }
        else if (hospital.Outcome == EndOutcome.Won
            && hospital.SalaryOffers > _lastSalaryOffers
            && hospital.SalaryOffer > 0
            && ((IWindowHost)this).HasNextLevel
            && FaxScreen.IsAvailable(this))
        {
            _winLetterPending = true;
            _windows.Open(new FaxWindow());
        }
        // Stored after both branches so the checks above compare with the previous frame.
        _lastOutcome = hospital.Outcome;
        _lastSalaryOffers = hospital.SalaryOffers;
        if (HotkeyInput.Pressed(_hotkeys["ingame_toggleAdvisor"], keys, pressed))
        {
            ToggleAdviser();
        }
        if (HotkeyInput.Pressed(_hotkeys["global_releaseMouse"], keys, pressed))
        {
            _mouseReleased = true;
        }
        if (HotkeyInput.Pressed(_hotkeys["global_resetApp"], keys, pressed))
        {
            Restart();
        }
        if (HotkeyInput.Pressed(_hotkeys["global_screenshot"], keys, pressed))
        {
            RequestScreenshot();
        }
        if (HotkeyInput.Pressed(_hotkeys["ingame_saveMenu"], keys, pressed))
        {
            MenuAction("save");
        }
        if (HotkeyInput.Pressed(_hotkeys["ingame_restartLevel"], keys, pressed))
        {
            MenuAction("restart");
        }
        if (HotkeyInput.Pressed(_hotkeys["ingame_toggleSounds"], keys, pressed))
        {
            ToggleSounds();
        }
        if (HotkeyInput.Pressed(_hotkeys["ingame_toggleAnnouncements"], keys, pressed))
        {
            ToggleAnnouncements();
        }
        if (HotkeyInput.Pressed(_hotkeys["ingame_toggleMusic"], keys, pressed))
        {
            ToggleMusic();
        }
        if (HotkeyInput.Pressed(_hotkeys["ingame_jukebox"], keys, pressed) && _music.HasMusic)
        {
            _windows.Toggle(new JukeboxWindow(_music.Playlist.Count));
        }
        // The factories run only when their key is pressed, so no window is built on frames
        // without a press. The casebook has two keys that open the same window.
        foreach (var (hotkey, window) in new (string, Func<UiWindow>)[]
        {
            ("ingame_panel_hireStaff", () => new HireWindow()),
            ("ingame_panel_staffManage", () => new StaffManagementWindow()),
            ("ingame_panel_townMap", () => new TownMapWindow()),
            ("ingame_panel_casebook", () => new CasebookWindow()),
            ("ingame_panel_research", () => new ResearchWindow()),
            ("ingame_panel_status", () => new ProgressReportWindow()),
            ("ingame_panel_charts", () => new GraphWindow()),
            ("ingame_panel_policy", () => new PolicyWindow()),
            ("ingame_panel_machineMenu", () => new MachineMenuWindow()),
            ("ingame_panel_adviserHistory", () => new AdviserHistoryWindow()),
            ("ingame_showCheatWindow", () => new CheatsWindow()),
            ("global_showLuaConsole", () => new DebugConsoleWindow(MenuAction)),
            ("ingame_panel_casebook_alt02", () => new CasebookWindow()),
        })
        {
            if (HotkeyInput.Pressed(_hotkeys[hotkey], keys, pressed))
            {
                _windows.Toggle(window());
                _sounds.Play("selectx.wav");
            }
        }
        // The manager key passes false and the statement key passes true.
        foreach (var (hotkey, statement) in new[] { ("ingame_panel_bankManager", false), ("ingame_panel_bankStats", true) })
        {
            if (HotkeyInput.Pressed(_hotkeys[hotkey], keys, pressed))
            {
                ToggleBank(statement);
                _sounds.Play("selectx.wav");
            }
        }
    }

    /// <summary>Brings the bank in open or shut, but keeps either page in
    /// line with the key that asked for it: with the bank open the key is the
    /// switch between the manager and the statement.</summary>
    private void ToggleBank(bool statement)
    {
        // Without the bank-manager screen, the two pages are separate windows, each toggled on its
        // own.
        if (!BankManagerScreen.IsAvailable(this))
        {
            _windows.Toggle(statement ? (UiWindow)new BankStatementWindow() : new BankManagerWindow(false));
            return;
        }
        var bank = _windows.Windows.OfType<BankManagerWindow>().FirstOrDefault();
        // Closes the bank only when it already shows the page this key asks for. Example: the
        // statement is showing and the manager key is pressed; false differs from true, so
        // OpenBank(false) turns the page instead of closing.
        if (bank is not null && bank.IsShowingStatement == statement)
        {
            _windows.Close(bank);
        }
        else
        {
            OpenBank(statement);
        }
    }

    /// <summary>Opens the bank on the statement or on the manager's menu — or,
    /// with one already open, turns it to the page asked for.</summary>
    private void OpenBank(bool statement)
    {
        // Unlike ToggleBank this never closes anything; it opens the page, or turns an open bank
        // to it.
        if (!BankManagerScreen.IsAvailable(this))
        {
            _windows.Open(statement ? (UiWindow)new BankStatementWindow() : new BankManagerWindow(false));
            return;
        }
        var bank = _windows.Windows.OfType<BankManagerWindow>().FirstOrDefault();
        if (bank is not null)
        {
            bank.ShowStatement(statement);
        }
        else
        {
            _windows.Open(new BankManagerWindow(statement));
        }
    }

    /// <summary>Judges the hospital and brings the adviser's head to what it
    /// has to say.</summary>
    private void UpdateAdviser()
    {
        // A new session clears the adviser and its figure, and builds fresh checks on the same
        // adviser and random source.
        if (!ReferenceEquals(_session, _adviserSession))
        {
            _adviserSession = _session;
            _adviser.Clear();
            _adviserFigure.Reset();
            _adviserChecks = new AdviserChecks(_adviser, _adviserRandom);
            // A tutorial belongs only to its own session, so it is dropped when a different
            // session appears.
            if (_tutorial is not null && !ReferenceEquals(_session, _tutorialSession))
            {
                _tutorial = null;
                Tutorial.Current = null;
            }
            _tutorial?.SayAgain();
            switch (_tutorial)
            {
                // Without a tutorial, an opening watch that is still held is released by command.
                case null:
                    if (Simulation is { } watched && _session.Player < watched.Hospitals.Count && watched.Hospitals[_session.Player].IsOpeningWatchHeld)
                    {
                        _session.Submit(new HoldOpeningWatchCommand(false));
                    }
                    break;
            }
            // Rooms already active are marked as described, so loading a game doesn't open a
            // description for every room type present.
            _roomsDescribed.Clear();
            if (IsWindowHostReady)
            {
                _roomsDescribed.UnionWith(Simulation.Entities.OfType<Room>()
                    .Where(room => room.IsActive)
                    .Select(room => room.RoomType));
            }
        }
        if (!IsWindowHostReady)
        {
            return;
        }
        var now = Environment.TickCount64;
        // True only when the current session is the one the tutorial started with.
        _adviserChecks.StartedWithTutorial = _tutorialSession is not null && ReferenceEquals(_session, _tutorialSession);
        _adviserChecks.Observe(Simulation, _session.Player, _texts, now);
        _adviser.Update(now);
        _adviserFigure.Update(now, _adviser.Current);
        DescribeNewRooms(Simulation, _session.Player);
    }

    /// <summary>Opens the room's description for a room the player built that
    /// nothing has described yet.</summary>
    private void DescribeNewRooms(Simulation simulation, int player)
    {
        foreach (var room in simulation.Entities.OfType<Room>())
        {
            // Ownership is checked before Add so another player's room doesn't use up a type. Add
            // comes before the config check, so with dialogs turned off each type is still marked
            // and won't be described if they are turned on later in the session.
            if (!room.IsActive
                || !RoomBuilder.IsOwnedBy(simulation.Map, room, player)
                || !_roomsDescribed.Add(room.RoomType)
                || !_config.RoomInformationDialogs)
            {
                continue;
            }
            // A room type without description lines opens nothing, but it stays marked as
            // described.
            if (_texts?.RoomDescription(room.RoomType) is { Count: > 0 } lines)
            {
                _windows.Open(new InformationWindow(lines, simulation.Content.FindRoom(room.RoomType) is { } definition ? UiText.Room(definition) : null));
            }
        }
    }

    Adviser IWindowHost.Adviser => _adviser;

    /// <summary>
    /// Ready means a session with a simulation whose hospital list includes the player's index; the
    /// adviser code returns early until then.
    /// </summary>
    private bool IsWindowHostReady
    {
        get
        {
            if (_session is { } session && session.Simulation is { } simulation)
            {
                var player = session.Player;
                return player < simulation.Hospitals.Count;
            }
            return false;
        }
    }

    Simulation IWindowHost.Simulation => Simulation;

    int IWindowHost.Player => _session.Player;

    OriginalTexts? IWindowHost.Texts => _texts;

    void IWindowHost.Submit(Command command)
    {
        // Staff ids whose raise was answered are recorded before the command goes to the session.
        if (command is AnswerRaiseCommand raise)
        {
            _raisesAnswered.Add(raise.StaffId);
        }
        _session?.Submit(command);
    }

    void IWindowHost.Open(UiWindow window) => _windows.Open(window);

    void IWindowHost.Close(UiWindow window) => _windows.Close(window);

    void IWindowHost.Notice(string text) => ShowNotice(text);

    void IWindowHost.PlaySound(string name) => _sounds.Play(name);

    /// <summary>
    /// Reads as on only while a cover-up is running, even if the flag was set earlier.
    /// </summary>
    bool IWindowHost.IsVaccinationMode => _vaccinationMode && CoverUpRunning() is not null;

    /// <summary>
    /// Turning the mode on needs a running cover-up; turning it off always works.
    /// </summary>
    void IWindowHost.ToggleVaccinationMode()
        => _vaccinationMode = !_vaccinationMode && CoverUpRunning() is not null;

    /// <summary>The epidemic in the player's hospital while it is being
    /// covered up and its watch is running, otherwise null.</summary>
    private Epidemic? CoverUpRunning()
    {
        // Guards against a missing simulation or session and against a player index outside the
        // hospital list.
        if (Simulation is not { } simulation || _session is null || _session.Player >= simulation.Hospitals.Count)
        {
            return null;
        }
        return simulation.Hospitals[_session.Player].Epidemics.Current is { IsCoverUp: true, IsWatchRunning: true } epidemic
            ? epidemic
            : null;
    }

    /// <summary>Whether this person is an infected patient who is neither
    /// vaccinated nor yet marked for vaccination during a cover-up.</summary>
    private bool IsVaccinationTarget(Humanoid humanoid)
    {
        if (CoverUpRunning() is null)
        {
            return false;
        }
        // Only infected patients who are neither vaccinated nor already marked count.
        return humanoid.Behaviour is PatientBehaviour { IsInfected: true, IsVaccinated: false, IsMarkedForVaccination: false };
    }

    /// <summary>
    /// Stays pending only while the player's outcome is still Won.
    /// </summary>
    bool IWindowHost.IsWinLetterPending
        => _winLetterPending && Simulation is not null && _session is not null
            && Simulation.Hospitals[_session.Player].Outcome == EndOutcome.Won;

    void IWindowHost.DeclineWinLetter()
    {
        _winLetterPending = false;
        // Clearing the flag comes first, so the letter is no longer pending when the decline
        // command is submitted.
        _session?.Submit(new DeclineSalaryOfferCommand());
    }

    void IWindowHost.PickUpStaff(int staffId)
    {
        // The picked-up staff id is stored for later clicks on the map.
        _pickedUpStaff = staffId;
        _sounds.Play("pickup.wav");
        ShowNotice(UiText.Get("brilerel.status.picked_up", "Picked up: click to put them down, right click lets them go"));
    }

    /// <summary>
    /// Centers the camera on the tile's center point.
    /// </summary>
    void IWindowHost.CenterOn(TilePosition tile) => _camera.Center = Camera.TileCenter(tile.X, tile.Y);

    /// <summary>
    /// Only local sessions have a next level, and only when the level list goes past the current
    /// index.
    /// </summary>
    bool IWindowHost.HasNextLevel => _session is LocalSession && _levelIndex + 1 < _levels.Count;

    OriginalGraphics IWindowHost.Graphics => _graphics;

    /// <summary>
    /// Remote sessions have no title.
    /// </summary>
    string? IWindowHost.LevelTitle => _session is LocalSession session ? LevelTitle(session.Name, _texts, true) : null;
}
