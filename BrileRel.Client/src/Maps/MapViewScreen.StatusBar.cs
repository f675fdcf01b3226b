/*
 * Handles the map screen's pointer-driven picks and builds its status text and panels. The picks
 * are choosing a room to edit (or a wreck to remove), placing newly hired staff, and putting down
 * carried staff. The input methods compare the current mouse with _previousMouse, so a button
 * counts only on the frame it goes down; they submit commands through _session and report refusals
 * with ShowNotice and a sound. BriefText chooses between a live notice, the build reminder and the
 * active tool's status, and TileLine, DrawBriefLine and DrawBottomPanel show that choice.
 * StatusLine assembles the long status string from the player's hospital, and the Draw methods lay
 * out the debug window, date panel and level list.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Content;
using BrileRel.Content.Interface;
using BrileRel.Client.Audio;
using BrileRel.Client.Input;
using BrileRel.Client.Rendering;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Maps;

internal sealed partial class MapViewScreen : IScreen, IWindowHost
{
    /// <summary>
    /// Picks the room under the pointer to edit it again; a destroyed room is offered for removal instead.
    /// Right click anywhere cancels it.
    /// </summary>
    private void PickRoomToEdit(Simulation simulation, bool clicked, MouseState mouse)
    {
        // A right-button press edge (down now, up on the previous frame) ends picking mode even
        // when the left button was also clicked this frame.
        if (mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released)
        {
            _pickingRoomToEdit = false;
            return;
        }

        // Without a left click on a hovered tile inside the map, picking mode stays on and waits
        // for a later frame.
        if (!clicked || _hoveredTile is not { } tile || !simulation.Map.Contains(tile.X, tile.Y))
        {
            return;
        }

        int player = _session.Player;
        // The tile's RoomId is resolved to an entity; anything that is not a Room falls through to
        // one of the returns below, leaving picking mode on.
        Entity found = simulation.FindEntity(simulation.Map[tile.X, tile.Y].RoomId);

        // A crashed room is never edited; this branch always returns, whether or not removal is
        // offered.
        if (found is Room wreck && wreck.IsCrashed)
        {
            // Removal is offered only when the config allows it and RemovalCost yields a value;
            // when it yields nothing, picking mode stays on.
            if (_config.RemoveDestroyedRooms &&
                RemoveDestroyedRoomCommand.RemovalCost(simulation, wreck, player) is { } cost)
            {
                _pickingRoomToEdit = false;
                // The cost fills the %d placeholder of the confirmation text.
                string confirmation = UiText.Format(
                    "confirmation.remove_destroyed_room", "Would you like to remove the room for $%d?", cost);
                // The removal command is submitted only from the callback handed to the
                // confirmation window, not here.
                _windows.Open(new ConfirmWindow(confirmation,
                    () => _session.Submit(new RemoveDestroyedRoomCommand(wreck.Id))));
            }

            return;
        }

        // Only an active room owned by this player can be picked; otherwise picking mode stays on.
        if (found is not Room room || !room.IsActive || !RoomBuilder.IsOwnedBy(simulation.Map, room, player))
        {
            return;
        }

        // A room type with no definition in the content is ignored and picking continues.
        RoomDefinition definition = simulation.Content.FindRoom(room.RoomType);
        if (definition is null)
        {
            return;
        }

        // Picking mode ends, the edit command goes to the session, and only then does the build
        // tool start editing, stamped with the current tick.
        _pickingRoomToEdit = false;
        _session.Submit(new EditRoomCommand(room.Id));
        _buildTool.StartEditing(definition, room.Id, simulation.Tick);
    }

    /// <summary>Places the staff hired from the window: the pointer picks where; right click or Esc cancels.</summary>
    void IWindowHost.StartHiring(StaffClass staffClass, int index)
    {
        // The profile itself is stored, not just the index, so UpdateHiring can find it again if
        // the list of available staff changes before the click.
        _hiring = (staffClass, Simulation.AvailableStaff(staffClass)[index]);
        // Every window is closed so the next clicks land on the map.
        _windows.CloseAll();
        ShowNotice(UiText.Get(
            "brilerel.status.place_staff_hint",
            "Click in the hospital to place the new member of staff; right click or Esc cancels"));
    }

    /// <summary>
    /// Places the hired member of staff where clicked: cancelled when no longer for sale (slain or gone)
    /// or on right click, and only where they would work - never inside a room.
    /// </summary>
    private bool UpdateHiring(Simulation simulation, MouseState mouse)
    {
        // False means no hire is pending; once one is, the method returns true on every path.
        if (_hiring is not var (staffClass, profile))
        {
            return false;
        }

        // The index is looked up afresh each frame; -1 means the stored profile is no longer in
        // the list, and that flag goes to StaffPlacing.Click with the press edges and the pause
        // state, which decides the outcome.
        int index = simulation.AvailableStaff(staffClass).ToList().IndexOf(profile);
        StaffPlacingClick click = StaffPlacing.Click(
            index < 0,
            mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released,
            mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released,
            _session.IsPaused);
        // Cancelling clears the pending hire without a sound.
        if (click == StaffPlacingClick.Cancel)
        {
            _hiring = null;
            return true;
        }

        // While paused, the hire stays pending so the player can unpause and click again.
        if (click == StaffPlacingClick.Paused)
        {
            ShowNotice(UiText.Get(
                "brilerel.status.paused_place_staff",
                "The game is paused: unpause it to place the new member of staff"));
            _sounds.Play("wrong2.wav");
            return true;
        }

        // A Place click with no _staffTile does nothing; the hire stays pending.
        if (click == StaffPlacingClick.Place && _staffTile is { } clicked)
        {
            TilePosition tile = new TilePosition(clicked.X, clicked.Y);
            // The fresh index from this frame, not the one given to StartHiring, is what the check
            // and the command use.
            StaffHireProblem problem = StaffHiring.Check(simulation, staffClass, index, tile, _session.Player);
            if (problem == StaffHireProblem.None)
            {
                // Advice is given before the command is submitted; movingId 0 marks a new hire
                // rather than a move.
                AdviseOnPlacement(simulation, profile, tile, movingId: 0);
                _session.Submit(new HireStaffCommand(staffClass, index, tile));
                _sounds.Play("plac_st2.wav");
                // The hire is cleared only on success; after a refusal it stays pending for
                // another try.
                _hiring = null;
            }
            else
            {
                // The problem value fills %1% of the refusal text.
                ShowNotice(UiText.Format("brilerel.status.cannot_place_staff", "Cannot place them there: %1%", problem));
                _sounds.Play("wrong2.wav");
            }
        }

        return true;
    }

    /// <summary>
    /// Same flow as UpdateHiring for a staff member already picked up, kept by entity id in
    /// _pickedUpStaff; returns false when nobody is carried and true otherwise.
    /// </summary>
    private bool UpdateCarrying(Simulation simulation, MouseState mouse)
    {
        if (_pickedUpStaff is not { } carried)
        {
            return false;
        }

        // The carried entity counts as gone when it is no longer a Humanoid, or is despawning or
        // fired.
        bool onStaff = simulation.FindEntity(carried) is Humanoid { IsDespawning: false, IsFired: false };
        StaffPlacingClick click = StaffPlacing.Click(!onStaff,
            mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released,
            mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released,
            _session.IsPaused);
        // A Place click with no tile under the pointer is swallowed, and the staff member stays
        // carried.
        if (click == StaffPlacingClick.Place && _staffTile is null)
        {
            return true;
        }

        // The default tile is never used for Place, since that case returned above; any click
        // value the switch does not list leaves everything unchanged.
        PutDownCarried(simulation, carried, _staffTile is { } hand ? new TilePosition(hand.X, hand.Y) : default, click);
        return true;
    }

    private void PutDownCarried(Simulation simulation, int carried, TilePosition hand, StaffPlacingClick click)
    {
        switch (click)
        {
            // While paused, the staff member stays carried.
            case StaffPlacingClick.Paused:
                ShowNotice(UiText.Get(
                    "brilerel.status.paused_put_down_staff",
                    "The game is paused: unpause it to put the member of staff down"));
                _sounds.Play("wrong2.wav");
                break;
            // Cancelling lets go of the staff member where they are and plays the same sound as a
            // successful drop.
            case StaffPlacingClick.Cancel:
                _pickedUpStaff = null;
                _sounds.Play("plac_st2.wav");
                break;
            case StaffPlacingClick.Place:
                // When the entity is not found as a Humanoid, the check and the command are
                // skipped too, and the staff member is simply let go.
                if (simulation.FindEntity(carried) is Humanoid staff && staff.Tile != hand)
                {
                    // Moving to where they already stand is no move at all.
                    StaffHireProblem problem = StaffMoving.Check(simulation, carried, hand, _session.Player);
                    if (problem != StaffHireProblem.None)
                    {
                        // Refused: they keep hold of the member of staff to put them somewhere else.
                        ShowNotice(UiText.Format(
                            "brilerel.status.cannot_put_down_staff",
                            "Cannot put the member of staff down there: %1%", problem));
                        _sounds.Play("wrong2.wav");
                        break;
                    }

                    // The carried id is passed as movingId, unlike the 0 used for a new hire.
                    AdviseOnPlacement(simulation, staff.Profile, hand, carried);
                    _session.Submit(new MoveStaffCommand(carried, hand));
                }

                // Reached after a successful move or a drop on their own tile; the refused case
                // left the switch above without clearing.
                _pickedUpStaff = null;
                _sounds.Play("plac_st2.wav");
                break;
        }
    }

    /// <summary>Shows a notice until it times out (or the next one replaces it).</summary>
    private void ShowNotice(string text)
    {
        // Each call replaces the previous notice and restarts its timer.
        _notice = text;
        // The expiry is on the monotonic tick count, so BriefText shows the notice until
        // NoticeMilliseconds have passed.
        _noticeUntil = Environment.TickCount64 + NoticeMilliseconds;
    }

    /// <summary>The status line: the map editor's cursor, or the hospital's money and what waits on the player.</summary>
    private string StatusLine()
    {
        // The first patient asking a question, with how many are asking.
        string QuestionText(Simulation simulation, int player)
        {
            // An empty string when no patient is asking or the first asker's behaviour is not a
            // PatientBehaviour.
            if (FirstQuestion(simulation, player)?.Behaviour is not PatientBehaviour patient)
            {
                return string.Empty;
            }

            // The count covers every humanoid of this player with an open question, the first
            // asker included, so it is at least 1.
            int waiting = simulation.Entities.Count(entity => entity is Humanoid humanoid &&
                humanoid.Behaviour is PatientBehaviour { Question: not PatientQuestion.None } &&
                humanoid.HospitalPlayer == player);
            // The no-diagnosis-room case adds a percentage by integer division by 10, so a
            // DiagnosisProgress of 735 shows as 73; the disease name falls back to its id when no
            // text or name is found.
            return patient.Question == PatientQuestion.NoDiagnosisRoom
                ? UiText.Format("brilerel.status.status_asking_diagnosis",
                    "   %1% ASKING: no diagnosis room for %2% (%3% %) (K wait, Shift+K send home, Ctrl+K guess cure)",
                    waiting, (UiText.Current?.DiseaseName(patient.DiseaseId) ?? patient.DiseaseId), patient.DiagnosisProgress / 10)
                : UiText.Format("brilerel.status.status_asking_treatment",
                    "   %1% ASKING: no room to treat %2% (K wait, Shift+K send home)", waiting,
                    (UiText.Current?.DiseaseName(patient.DiseaseId) ?? patient.DiseaseId));
        }
        // Empty unless an invitation is pending; the name falls back to the invariant-culture text
        // of InvitedName when _texts is null or gives no name.
        string VipText(Hospital hospital) =>
            !hospital.Vips.IsInvitationPending ? string.Empty : UiText.Format(
                "brilerel.status.status_vip", "   VIP %1% asks to visit (V invite, Shift+V refuse)",
                _texts?.VipName(hospital.Vips.InvitedName) ?? hospital.Vips.InvitedName.ToString(
                    CultureInfo.InvariantCulture));
        // Shown only for a positive loan.
        static string LoanText(Hospital hospital) =>
            hospital.Loan <= 0 ? string.Empty : UiText.Format(
                "brilerel.status.status_loan", "   loan %1%", MoneyText.Format(hospital.Loan));
        // Either the offer, with its keys, or after acceptance the running tally; WatchTimer + 1
        // is shown over 13, so a timer of 0 reads 1/13.
        static string EmergencyText(Hospital hospital)
        {
            if (hospital.Emergencies.Current is not { } emergency)
            {
                return string.Empty;
            }
            return !emergency.IsAccepted
                ? UiText.Format(
                    "brilerel.status.status_emergency_offer",
                    "   EMERGENCY: %1% with %2%, %3% % to cure (E accept, Shift+E refuse)",
                    emergency.Victims, (UiText.Current?.DiseaseName(emergency.DiseaseId) ?? emergency.DiseaseId), emergency.Percentage)
                : UiText.Format("brilerel.status.status_emergency",
                    "   EMERGENCY: cured %1%, lost %2% of %3%, %4%/13 left", emergency.Cured, emergency.Killed,
                    emergency.Victims, emergency.WatchTimer + 1);
        }
        // A positive FaxExpires means the declare-or-cover-up offer is still open; after that, a
        // running watch shows the infected count, and otherwise the inspector's visit is
        // announced.
        static string EpidemicText(Simulation simulation, Hospital hospital)
        {
            if (hospital.Epidemics.Current is not { } epidemic)
            {
                return string.Empty;
            }
            return epidemic.FaxExpires <= 0
                ? (epidemic.IsWatchRunning
                    ? UiText.Format("brilerel.status.status_epidemic",
                        "   EPIDEMIC: %1% infected, %2%/13 left (J vaccinate)",
                        Epidemics.CountInfectedPatients(simulation, epidemic), epidemic.WatchTimer + 1)
                    : UiText.Get("brilerel.status.status_inspector_coming",
                        "   EPIDEMIC: the health inspector is coming"))
                : UiText.Format(
                    "brilerel.status.status_epidemic_offer",
                    "   EPIDEMIC of %1%: declare for %2% (Shift+I) or cover up (I)",
                    (UiText.Current?.DiseaseName(epidemic.DiseaseId) ?? epidemic.DiseaseId), MoneyText.Format(epidemic.DeclareFine));
        }
        // Only Won and Lost produce text; a lost level names the criterion it was lost to, if any.
        static string OutcomeText(Hospital hospital)
        {
            return hospital.Outcome switch
            {
                EndOutcome.Won => UiText.Get("brilerel.status.status_level_won", "   LEVEL WON"),
                EndOutcome.Lost => UiText.Format(
                    "brilerel.status.status_level_lost", "   LEVEL LOST (%1%)", hospital.LostTo?.Criterion),
                _ => string.Empty,
            };
        }

        // In the map editor, the status describes the editor cursor's tile on the editor's own map
        // instead of any game.
        if (_editorTool is { } editor)
        {
            string file = _editorPath is null ? UiText.Get("brilerel.status.new_map", "new map") : Path.GetFileName(_editorPath);
            TilePosition cursor = editor.Cursor;
            MapTile tile = editor.Editor.Map[cursor.X, cursor.Y];
            // Invariant culture keeps the coordinates and tile values free of local number
            // formatting.
            return string.Create(CultureInfo.InvariantCulture,
                $"MAP EDITOR   {file}   tile ({cursor.X}, {cursor.Y})   floor {tile.Floor}   north {tile.NorthWall}   west {tile.WestWall}   parcel {tile.Parcel}   Esc: editor window");
        }

        // The game status is built inside an immediately invoked delegate so the whole line stays
        // one expression; without a session it reads "No game.".
        return _session is null ? UiText.Get("brilerel.status.no_game", "No game.") : new Func<string>(() =>
        {
            Simulation simulation = Simulation;
            // The money segment needs the player's index to be within the hospital list; it is
            // then followed by the loan, VIP, emergency, epidemic, question and outcome parts in
            // that order, each empty when it does not apply.
            string money = simulation is not null && _session.Player < simulation.Hospitals.Count
                ? UiText.Format("brilerel.status.money", "   %1%   cured %2%   died %3%   reputation %4%   value %5%",
                    MoneyText.Format(simulation.Hospitals[_session.Player].Balance),
                    simulation.Hospitals[_session.Player].Cured, simulation.Hospitals[_session.Player].Deaths,
                    simulation.Hospitals[_session.Player].Reputation, MoneyText.Format(simulation.Hospitals[_session.Player].Value))
                    + $"{LoanText(simulation.Hospitals[_session.Player])}{VipText(simulation.Hospitals[_session.Player])}" +
                    $"{EmergencyText(simulation.Hospitals[_session.Player])}{EpidemicText(simulation, simulation.Hospitals[_session.Player])}" +
                    $"{QuestionText(simulation, _session.Player)}{OutcomeText(simulation.Hospitals[_session.Player])}"
                : string.Empty;
            // Shows the level's 1-based position, for example index 2 of 10 reads "(3 of 10)".
            string level = _levels.Count > 0 ? UiText.Format("brilerel.status.status_level_of", "   (%1% of %2%)", _levelIndex + 1, _levels.Count) : string.Empty;
            // Counts every humanoid in the simulation, not only this player's.
            int people = Simulation?.Entities.OfType<Humanoid>().Count() ?? 0;
            string levels = _levels.Count > 0 ? UiText.Get("brilerel.status.status_levels_key", "   F3: levels") : string.Empty;
            // Only a LocalSession reports an autosave failure.
            string autosave = _session is LocalSession local && local.AutosaveError is { } failure
                ? UiText.Format("brilerel.status.status_autosave_failed", "   AUTOSAVE FAILED: %1%", failure)
                : string.Empty;
            // Ward name, level, money and autosave parts come first, then the session status and
            // the view settings: people, wandering, overlay, zoom to two decimals, upscale and the
            // key hints.
            return $"{LevelNames.WardName(_session.Name)}{level}{money}{autosave}" +
                   $"   {_session.Status}   {UiText.Format("brilerel.status.line", "%1% people%2%   overlay %3%   zoom x%4%   upscale x%5%%6%   O: overlay   U: upscale   Esc: quit", people, _wander ? UiText.Get("brilerel.status.wandering", " wandering") : string.Empty, _overlay, _camera.Zoom.ToString("0.00", CultureInfo.InvariantCulture), _blocks.Scale, levels)}";
        })();
    }

    /// <summary>What the player is told just now: a notice while it lasts, the reminder to finish
    /// building, or the active tool's instructions; null when there is nothing.</summary>
    private string BriefText()
    {
        // Priority: a live notice, then the build reminder, then the build tool's status, then the
        // furnish tool's.
        long now = Environment.TickCount64;
        if (_notice is not null && now < _noticeUntil)
        {
            return _notice;
        }
        if (now < _buildReminderUntil)
        {
            return UiText.Get("brilerel.status.build_reminder", "Finish or cancel the building first");
        }
        // Null when neither tool is active, which lets callers fall back to hover information.
        return _buildTool.IsActive ? _buildTool.Status(Simulation)
            : _furnishTool.IsActive ? _furnishTool.Status(Simulation) : null;
    }

    /// <summary>The status bar's second line: what the player is told, or the tile under the pointer
    /// and what is on it.</summary>
    private string TileLine() => BriefText() ?? (_hoveredTile is { } tile
        ? string.Create(CultureInfo.InvariantCulture, $"tile ({tile.X}, {tile.Y})   {HoverInfo()}")
        : string.Empty);

    /// <summary>One line along the bottom of the window, in the build colour while building, for
    /// what the player is told or the hovered thing, when no bottom panel shows it.</summary>
    private void DrawBriefLine(SpriteBatch batch, Viewport viewport, bool buildMode)
    {
        // Nothing is drawn while the main menu is up or when there is neither a brief text nor
        // hover information.
        if (_mainMenu is not null || (BriefText() ?? HoverInfo()) is not { } line)
        {
            return;
        }
        // The bar is one text line plus padding tall, and the text sits half the padding below its
        // top.
        int height = _text.LineHeight + BriefLinePadding;
        batch.Draw(_pixel, new Rectangle(0, viewport.Height - height, viewport.Width, height),
            buildMode ? BuildModeColor : DatePanelColor);
        _text.Draw(batch, line, new Vector2(BriefLinePadding, viewport.Height - height + BriefLinePadding / 2));
    }

    /// <summary>The debug window (--debug-status): the status line wrapped in a panel at the bottom
    /// left, above the bottom panel with room for the faxes rising over it.</summary>
    private void DrawDebugWindow(SpriteBatch batch, Viewport viewport)
    {
        // A third of the viewport width within fixed bounds, for example 1920 gives 640 before
        // clamping.
        int width = Math.Clamp(viewport.Width / 3, DebugWindowMinWidth, DebugWindowMaxWidth);
        // Lines wrap at the panel width less 16, leaving 8 pixels on each side.
        IReadOnlyList<string> lines = WrapToWidth(StatusLine(), width - 16, text => _text.Measure(text).Width);
        // Eight extra pixels give 4 above and 4 below the text.
        int height = lines.Count * _text.LineHeight + 8;
        // With a bottom panel, the window sits above it plus room for the faxes; without one, it
        // starts from the viewport's bottom.
        int bottom = viewport.Height - (_bottomPanel is null ? 0 : OriginalBottomPanel.Height + DebugWindowFaxRoom);
        Rectangle panel = new Rectangle(8, bottom - height - 8, width, height);
        batch.Draw(_pixel, panel, MoneyPanelColor);
        for (int i = 0; i < lines.Count; i++)
        {
            _text.Draw(batch, lines[i], new Vector2(panel.X + 8, panel.Y + 4 + i * _text.LineHeight));
        }
    }

    /// <summary>The original control panel with the player's money, reputation, date, faxes and what
    /// is under the pointer; true when it was drawn, since it carries the clock.</summary>
    private bool DrawBottomPanel(SpriteBatch batch, Viewport viewport, Point mouse)
    {
        // False when there is no panel, session, simulation or hospital for this player, so the
        // caller knows the clock was not drawn.
        if (_bottomPanel is null || _session is null || Simulation is not { } simulation
            || _session.Player >= simulation.Hospitals.Count)
        {
            return false;
        }
        Hospital hospital = simulation.Hospitals[_session.Player];
        // The paused label is null while the game runs; the brief text goes to the panel as its
        // hint.
        _bottomPanel.Draw(batch, viewport, new BottomPanelState(hospital.Balance, hospital.Reputation,
            DateText(simulation.Date), HoverPanelInfo()!,
            _session.IsPaused ? UiText.Get("brilerel.status.paused", "Game paused") : null,
            PanelFaxes(), PanelDialogOpen, Tutorial.Lit, Hint: BriefText()), mouse, InputScript.Mouse());
        return true;
    }

    /// <summary>Clock and game speed shown in a panel of its own at the top right corner of the window.</summary>
    private void DrawDatePanel(SpriteBatch batch, Viewport viewport)
    {
        if (_session is null || Simulation is not { } simulation)
        {
            return;
        }

        // The opening time, while the hospital is still shut, lives in this panel rather than the busier status bar.
        string date = DateText(simulation.Date) + OpeningText(simulation);
        string speed = GameSpeeds.Name(_session.Speed);
        // Wide enough for the longer of the date and speed lines, plus 16 for margins.
        int width = Math.Max(_text.Measure(date).Width, _text.Measure(speed).Width) + 16;
        // Matches the status bar's height when it is shown; otherwise two lines plus 10.
        int height = ShowsStatusBar ? StatusHeight : 2 * _text.LineHeight + 10;
        Rectangle panel = new Rectangle(viewport.Width - width, 0, width, height);

        batch.Draw(_pixel, panel, DatePanelColor);
        _text.Draw(batch, date, new Vector2(panel.X + 8, 4));
        _text.Draw(batch, speed, new Vector2(panel.X + 8, 4 + _text.LineHeight + 2));
    }

    /// <summary>
    /// How long the hospital is still shut for, while it still waits out its opening time
    /// (Shift+O opens it right away).
    /// </summary>
    private string OpeningText(Simulation simulation)
    {
        // Only a hospital that is not open and whose opening watch is not held gets the countdown.
        if (_session is null || _session.Player >= simulation.Hospitals.Count ||
            simulation.Hospitals[_session.Player] is not { IsOpen: false, IsOpeningWatchHeld: false } hospital)
        {
            return string.Empty;
        }

        // Rounds up in steps of 50, so 120 gives 3, 100 gives 2 and 0 gives 0.
        int daysUntilOpen = (hospital.HoursUntilOpen + 50 - 1) / 50;
        return UiText.Format("brilerel.status.status_opens_in",
            ", opens in %1% days (Shift+O: now)", daysUntilOpen);
    }

    /// <summary>The pick-a-level list under the status line (F3), the same way the room list is picked from.</summary>
    private void DrawLevelList(SpriteBatch batch)
    {
        // Rows are cleared on every draw, so a closed list leaves no clickable rows behind.
        _levelListRows.Clear();
        if (!_levelList || _levels.Count == 0)
        {
            return;
        }

        string heading = UiText.Get(
            "brilerel.status.choose_level",
            "Choose a level (click one; F3 or Esc closes)");
        List<string> labels = _levels.Select(LevelLabel).ToList();
        int rowHeight = _text.LineHeight + 4;
        // Sized to the widest label or heading, plus 40.
        int width = labels.Append(heading).Max(label => _text.Measure(label).Width) + 40;
        // One row more than the levels, for the heading, placed just under the status bar.
        Rectangle panel = new Rectangle(8, StatusHeight + 8, width, (labels.Count + 1) * rowHeight + 12);
        batch.Draw(_pixel, panel, MoneyPanelColor);
        _text.Draw(batch, heading, new Vector2(panel.X + 12, panel.Y + 6));

        // The mouse comes from InputScript for the hover highlight.
        MouseState mouse = InputScript.Mouse();
        for (int i = 0; i < labels.Count; i++)
        {
            // Row i + 1 skips the heading row; each rectangle is stored with its level index.
            Rectangle row = new Rectangle(panel.X + 4, panel.Y + 6 + (i + 1) * rowHeight - 2, panel.Width - 8, rowHeight);
            _levelListRows.Add((row, i));
            if (row.Contains(mouse.X, mouse.Y))
            {
                batch.Draw(_pixel, row, RoomListHover);
            }

            // The current level is marked with "> " and a tint; the others are padded so the names
            // line up.
            bool current = i == _levelIndex;
            _text.Draw(batch, (current ? "> " : "  ") + labels[i], new Vector2(panel.X + 12, row.Y + 2),
                tint: current ? LevelListCurrent : Color.White);
        }
    }

    /// <summary>A level by its Ward No., as the original game names it, and by its own name too.</summary>
    private static string LevelLabel(LevelSource level) =>
        LevelNames.OriginalLevelNumber(level.Name) is { } number
            ? UiText.Format("brilerel.status.ward_level", "Ward No. %1%   (%2%)", number, level.Name)
            : level.Name;

    /// <summary>Builds a room, or says why not in the status line; a level that has not opened one yet says so.</summary>
    private void TryStartRoom(Simulation simulation, RoomDefinition roomType)
    {
        // Without a session nothing happens, since RoomListProblem reads the session's player.
        if (_session is null)
        {
            return;
        }

        // A refusal names the room and the reason, and the build tool is not started.
        string problem = RoomListProblem(simulation, roomType);
        if (problem is not null)
        {
            ShowNotice(UiText.Room(roomType) + ": " + problem);
            _sounds.Play("Wrong2.wav");
            return;
        }

        // Starts the build tool only after every check has passed.
        _buildTool.Start(roomType);
    }

    /// <summary>
    /// Whether hiring or moving this member of staff to the tile would be poor enough to say so: the
    /// lecture theatre's table with too few free chairs, or other advice on where they are placed.
    /// </summary>
    private void AdviseOnPlacement(
        Simulation simulation, StaffProfile profile, TilePosition tile, int movingId)
    {
        // Without a profile no advice is given.
        if (profile is null)
        {
            return;
        }

        // The lecture chair advice takes precedence; when it applies, no other placement advice is
        // given.
        if (AdviserChecks.LacksLectureChair(simulation, profile, tile, movingId))
        {
            _adviser.Say(AdviserChecks.NotEnoughLectureChairs.Text(_texts), Environment.TickCount64);
            return;
        }

        // The random number source is passed in; no result means there is nothing to say.
        if (AdviserChecks.StaffPlacement(
                simulation, profile, tile, movingId, System.Random.Shared.Next) is not var (advice, disease))
        {
            return;
        }

        // Advice tied to a disease uses the overload that fills in that disease.
        _adviser.Say(disease is null ? advice.Text(_texts) : advice.Text(_texts, disease), Environment.TickCount64);
    }

    /// <summary>Why a room on the level's list cannot be built today, or nothing when it can.</summary>
    private string RoomListProblem(Simulation simulation, RoomDefinition room)
    {
        // The first failing check wins: availability on the level, then research, then money.
        int player = _session.Player;
        if (!simulation.Rules.IsRoomAvailable(room))
        {
            return UiText.Get("brilerel.status.not_on_level", "not on this level");
        }

        if (!RoomPurchases.CanBuild(simulation, room, player))
        {
            return UiText.Get("brilerel.status.not_researched", "not researched yet");
        }

        if (!RoomPurchases.CanAfford(simulation, room, player))
        {
            return UiText.Get("brilerel.build_tool.not_enough_money", "not enough money");
        }

        return null;
    }

    private void ToggleRoomList()
    {
        // A fresh window is built on each toggle; its callback checks Simulation again at the
        // moment a room is chosen.
        BuildRoomWindow window = new(definition =>
        {
            if (Simulation is { } simulation)
            {
                TryStartRoom(simulation, definition);
            }
        });
        // A fullscreen window goes through the window manager; otherwise the inline room list flag
        // is flipped.
        if (window.IsFullscreen(this))
        {
            _windows.Toggle(window);
        }
        else
        {
            _roomList = !_roomList;
        }
    }
}
