/*
 * Handles one frame of in-game keyboard and mouse input for the map view. It advances the session,
 * then turns keys and clicks into commands submitted to the session, plus windows, notices and
 * sounds. Handlers run in a fixed order, and several of them end the frame early: map editor mode,
 * quick save, the room list, hiring, carrying, staff or object pick-up, the active build or
 * furnish tool, room-edit picking and vaccination mode. Later handlers therefore see only input
 * that no earlier handler consumed. Fields such as _previousMouse, _rightPressedAt, _hoveredTile,
 * _pickedUpStaff and _selected carry state between frames and let clicks be read as edges rather
 * than held buttons.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Input;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Maps;

internal sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
    /// <summary>
    /// The pressed delegate is the caller's per-frame key test and is used for single-press
    /// actions, while keys.IsKeyDown is used for held modifiers. Because of the early returns, the
    /// order of the blocks below decides which action wins when one input could match several of
    /// them.
    /// </summary>
    private void UpdateSimulation(
        GameTime gameTime,
        MouseState mouse,
        KeyboardState keys,
        Func<Keys, bool> pressed)
    {
        // The session is advanced before anything else. If there is no session or simulation after
        // that, no input is handled this frame.
        AdvanceSession(gameTime);
        if (_session is null || Simulation is null)
        {
            return;
        }

        if (_editorTool is not null)
        {
            // Map editor mode takes the whole frame, so speed, hotkeys and tools are all skipped
            // while an editor tool is set.
            UpdateMapEditor(_editorTool, mouse);
            return;
        }

        UpdateSpeed(keys, pressed);
        UpdateReplaySeek(keys, pressed);
        // Only plain R toggles wandering; with either shift key held the flag is left alone.
        if (pressed(Keys.R) && !keys.IsKeyDown(Keys.LeftShift) && !keys.IsKeyDown(Keys.RightShift))
        {
            _wander = !_wander;
        }

        // Shift+O opens the hospital only when the player index is within the hospital list and
        // that hospital is still closed, so a repeat press sends nothing.
        if (pressed(Keys.O) && (keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift))
            && _session.Player < Simulation.Hospitals.Count
            && !Simulation.Hospitals[_session.Player].IsOpen)
        {
            _session.Submit(new OpenHospitalCommand());
        }

        // Whether a room was being placed when this frame began.
        bool placing = _buildTool.IsActive;
        bool control = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);
        bool shift = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
        bool alt = keys.IsKeyDown(Keys.LeftAlt) || keys.IsKeyDown(Keys.RightAlt);

        // Quick save keys; a handled key ends this frame.
        if (UpdateQuickSave(keys, pressed))
        {
            return;
        }

        // L borrows and shift+L repays, and both commands receive whether control is held. Any alt
        // key suppresses both.
        if (pressed(Keys.L) && !alt)
        {
            _session.Submit(shift ? new RepayCommand(control) : new BorrowCommand(control));
        }

        if (pressed(Keys.E))
        {
            Emergency? outbreak = Simulation.Hospitals[_session.Player].Emergencies.Current;
            if (outbreak is not null && !outbreak.IsAccepted)
            {
                // The flag is true for plain E and false for shift+E, and it is only sent while an
                // emergency is current and not yet accepted.
                _session.Submit(new AnswerEmergencyCommand(!shift));
            }
        }

        if (pressed(Keys.I) && Simulation.Hospitals[_session.Player].Epidemics.IsFaxPending)
        {
            _session.Submit(new AnswerEpidemicCommand(!shift));
        }

        if (pressed(Keys.K))
        {
            Humanoid? question = FirstQuestion(Simulation, _session.Player);
            if (question is not null)
            {
                // Control is tested before shift, so ctrl+shift+K gives GuessCure; with neither
                // modifier held the answer is Wait.
                _session.Submit(new AnswerPatientCommand(
                    question.Id,
                    control ? PatientAnswer.GuessCure : shift ? PatientAnswer.SendHome : PatientAnswer.Wait));
            }
        }

        if (HotkeyInput.Pressed(_hotkeys["ingame_toggleTransparent"], keys, pressed))
        {
            _wallsTransparentToggled = !_wallsTransparentToggled;
        }

        // Walls are drawn transparent while the toggle is on or while the set-transparent hotkey
        // is held, so holding the hotkey never clears the toggle.
        _renderer.TransparentWalls = _wallsTransparentToggled
                                     || HotkeyInput.Held(_hotkeys["ingame_setTransparent"], keys);

        if (pressed(Keys.M))
        {
            // With nobody carried, M works at the hovered tile; while someone is carried it works
            // at _staffTile instead.
            Point? spot = _pickedUpStaff is null ? _hoveredTile : _staffTile;
            if (spot is { } hand)
            {
                TilePosition where = new(hand.X, hand.Y);
                if (_pickedUpStaff is int staff)
                {
                    // Putting down through M is passed to the placing logic as a right click, with
                    // the current pause state.
                    PutDownCarried(Simulation, staff, where, StaffPlacing.Click(
                        candidateGone: false, left: false, right: true,
                        paused: _session.IsPaused));
                }
                else
                {
                    // Pick up the closest of your own staff within one tile of the cursor.
                    _pickedUpStaff = Simulation.Entities.OfType<Humanoid>()
                        .Where(human => human.Profile is not null && human.Employer == _session.Player
                            && !human.IsDespawning && !human.IsFired)
                        .Where(human => Math.Abs(human.Tile.X - where.X) <= 1
                            && Math.Abs(human.Tile.Y - where.Y) <= 1)
                        .OrderBy(human => Math.Abs(human.Tile.X - where.X)
                            + Math.Abs(human.Tile.Y - where.Y))
                        .Select(human => (int?)human.Id)
                        .FirstOrDefault();
                    // The query yields null when nobody matches. It keeps staff within the 3x3
                    // square around the cursor and takes the one with the smallest Manhattan
                    // distance: with the cursor at (5,5), staff at (5,4) (distance 1) win over
                    // staff at (6,6) (distance 2). Ties keep entity order.
                    if (_pickedUpStaff is not null)
                    {
                        _sounds.Play("pickup.wav");
                        ShowNotice(UiText.Get("brilerel.status.picked_up",
                            "Picked up: click to put them down, right click lets them go"));
                    }
                }
            }
        }

        // The same 3x3 search and nearest-first ordering is used here, but over this hospital's
        // patients.
        if (pressed(Keys.Q) && _hoveredTile is { } patientSpot)
        {
            // The closest patient to the cursor: shift guesses their cure, otherwise they are sent home.
            Humanoid? patient = Simulation.Entities.OfType<Humanoid>()
                .Where(human => human.Behaviour is PatientBehaviour && human.HospitalPlayer == _session.Player
                    && !human.IsDespawning)
                .Where(human => Math.Abs(human.Tile.X - patientSpot.X) <= 1
                    && Math.Abs(human.Tile.Y - patientSpot.Y) <= 1)
                .OrderBy(human => Math.Abs(human.Tile.X - patientSpot.X)
                    + Math.Abs(human.Tile.Y - patientSpot.Y))
                .FirstOrDefault();
            if (patient is not null)
            {
                _session.Submit(shift
                    ? new GuessPatientCureCommand(patient.Id)
                    : new SendPatientHomeCommand(patient.Id));
                if (!shift)
                {
                    // The sound is only played for sending home, and it is placed at the patient's
                    // screen position.
                    _sounds.PlayAt("sack.wav", ScreenOf(patient.Tile), ViewSize);
                }
            }
        }

        if (pressed(Keys.V) && Simulation.Hospitals[_session.Player].Vips.IsInvitationPending)
        {
            _session.Submit(new AnswerVipCommand(!shift));
        }

        UpdateWindowKeys(keys, pressed);

        // The radiators' heat (T up, shift T down), a step at a time between one and ten.
        if (pressed(Keys.T))
        {
            Hospital hospital = Simulation.Hospitals[_session.Player];
            if (hospital.IsHeatingBroken)
            {
                ShowNotice(UiText.Get("brilerel.status.boiler_broken",
                    "The boiler is broken: the heating cannot be set until it is repaired"));
            }
            else
            {
                // Each press moves the level by one step within 1 to 10. At 4, T gives 5 and the
                // notice shows 50; at 10, T stays at 10; at 1, shift+T stays at 1.
                int level = Math.Clamp(hospital.RadiatorHeat + (shift ? -1 : 1), 1, 10);
                _session.Submit(new SetRadiatorHeatCommand(level));
                ShowNotice(UiText.Format("brilerel.status.heating", "Heating: %1% %", level * 10));
            }
        }

        if (pressed(Keys.N) && _hoveredTile is { } rentedTile)
        {
            ushort parcel = Simulation.Map[rentedTile.X, rentedTile.Y].Parcel;
            // The price is read before the checks so the cannot-afford notice can show it.
            long price = Simulation.ParcelPrice(parcel);
            if (!Simulation.IsParcelPurchasable(parcel, _session.Player))
            {
                ShowNotice(UiText.Format(
                    "brilerel.status.parcel_not_for_sale", "Parcel %1% is not for sale", parcel));
                _sounds.Play("Wrong2.wav");
            }
            else if (!Simulation.CanAffordParcel(parcel, _session.Player))
            {
                ShowNotice(UiText.Format(
                    "brilerel.town_map.cannot_afford",
                    "Not enough money for parcel %1%: it costs %2%",
                    parcel,
                    MoneyText.Format(price)));
                _sounds.Play("Wrong2.wav");
            }
            else
            {
                _session.Submit(new PurchaseParcelCommand(parcel));
                _sounds.Play("cashreg.wav");
            }
        }

        // While the list is open, a fresh left press is handled here and ends the frame either
        // way, so it never reaches the tools below.
        if (_roomList)
        {
            // Clicking a name closes the list and starts that build; a click elsewhere just closes it.
            if (mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released)
            {
                (Rectangle Bounds, RoomDefinition Room) row = _roomListRows.FirstOrDefault(
                    row => row.Bounds.Contains(mouse.X, mouse.Y));
                _roomList = false;
                if (row.Room is not null)
                {
                    TryStartRoom(Simulation, row.Room);
                }

                return;
            }

            if (HotkeyInput.Pressed(_hotkeys["ingame_panel_buildRoom"], keys, pressed))
            {
                _roomList = false;
                return;
            }
        }
        else if (HotkeyInput.Pressed(_hotkeys["ingame_panel_buildRoom"], keys, pressed)
                 && !_buildTool.IsActive && !_furnishTool.IsActive)
        {
            ToggleRoomList();
            return;
        }

        // _buildBack is a one-shot request, cleared every frame. It only reaches a tool as Back
        // when a tool is active below; otherwise it is dropped.
        bool backRequested = _buildBack;
        _buildBack = false;

        // Remember where a right click began, so a drag counts as a drag and not as one click.
        if (mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released)
        {
            _rightPressedAt = new Point(mouse.X, mouse.Y);
        }

        // F starts furnishing with the reception desk when the content defines one. Tab cycles the
        // furnish tool's object, backwards with shift.
        if (pressed(Keys.F) && !_buildTool.IsActive && !_furnishTool.IsActive
            && Simulation.Content.FindObject("reception_desk") is { } deskDefinition)
        {
            _furnishTool.Start(deskDefinition);
        }
        else if (pressed(Keys.Tab) && _furnishTool.IsActive)
        {
            _furnishTool.Cycle(Simulation.Content, shift);
        }

        // Hiring and carrying each report whether they used this frame's input; if so, nothing
        // after them runs.
        if (UpdateHiring(Simulation, mouse))
        {
            return;
        }

        if (UpdateCarrying(Simulation, mouse))
        {
            return;
        }

        // Keep the room edit window open while the build tool has an edit panel.
        if (_buildTool.HasEditPanel
            && !_windows.Windows.Any(window => window is RoomEditWindow))
        {
            _windows.Open(new RoomEditWindow(
                _buildTool, button => _buildButton = button));
        }

        // A right click that did not travel far; a right drag is not a click.
        bool rightClick = !_buildTool.IsActive && !_furnishTool.IsActive
            && mouse.RightButton == ButtonState.Released && _previousMouse.RightButton == ButtonState.Pressed
            && Math.Abs(mouse.X - _rightPressedAt.X) + Math.Abs(mouse.Y - _rightPressedAt.Y) < 6;

        // Right-click on a staff member to pick them up and carry them.
        if (rightClick && !_vaccinationMode && !_pickingRoomToEdit && _hoveredTile is { } staffSpot
            && HumanoidUnderCursor(Simulation, new TilePosition(staffSpot.X, staffSpot.Y)) is { Profile: not null } humanRightClicked
            && humanRightClicked.Employer == _session.Player
            && !humanRightClicked.IsFired
            && !humanRightClicked.IsDespawning)
        {
            ((IWindowHost)this).PickUpStaff(humanRightClicked.Id);
            return;
        }

        // Picking up a movable object submits the pick-up and starts the furnish tool's move in
        // the same frame.
        if (rightClick && _hoveredTile is { } cartSpot
            && GrabbableObjectAt(Simulation, new TilePosition(cartSpot.X, cartSpot.Y)) is { } toCarry
            && Simulation.Content.FindObject(toCarry.ObjectType) is { } cartDefinition)
        {
            // Over a movable object: pick it up and carry it.
            _session.Submit(new PickUpCorridorObjectCommand(toCarry.Id));
            _furnishTool.StartMove(cartDefinition, toCarry);
            return;
        }

        // When the hospital is already holding an object, the furnish tool starts carrying it.
        // That makes the tool active, so the tool branch below runs in this same frame.
        if (!_buildTool.IsActive && !_furnishTool.IsActive
            && _session.Player < Simulation.Hospitals.Count
            && Simulation.Hospitals[_session.Player].Carried is { } held
            && Simulation.Content.FindObject(held.ObjectType) is { } heldDefinition)
        {
            // An object already held: the cursor carries it.
            _furnishTool.StartCarrying(heldDefinition, held.Orientation);
        }

        // The build tool takes precedence when both tools are active. Left press and release are
        // edges against _previousMouse.
        if (_buildTool.IsActive || _furnishTool.IsActive)
        {
            bool mouseDown = mouse.LeftButton == ButtonState.Pressed;
            bool mouseWasDown = _previousMouse.LeftButton == ButtonState.Pressed;
            // A right click that did not travel far is a click, not a drag.
            bool rightClicked = mouse.RightButton == ButtonState.Released
                                && _previousMouse.RightButton == ButtonState.Pressed
                                && Math.Abs(mouse.X - _rightPressedAt.X)
                                + Math.Abs(mouse.Y - _rightPressedAt.Y) < 6;
            BrileRel.Sim.Maps.TilePosition? buildTile = _hoveredTile is { } hovered
                ? new TilePosition(hovered.X, hovered.Y)
                : null;
            // Because || short-circuits, TakeButton is not called for a button whose key was
            // pressed in the same frame. Rotate only applies while placing an object, and Sell
            // only while furnishing alone.
            BuildInput input = new(
                buildTile,
                _hoveredFraction.X,
                _hoveredFraction.Y,
                LeftDown: mouseDown,
                LeftPressed: mouseDown && !mouseWasDown,
                LeftReleased: !mouseDown && mouseWasDown,
                RightClicked: rightClicked,
                Confirm: pressed(Keys.Enter)
                       || TakeButton(BuildButton.Confirm),
                Back: backRequested
                      || TakeButton(BuildButton.Back),
                PickUp: pressed(Keys.P)
                        || TakeButton(BuildButton.PickUp),
                Rotate: IsPlacingObject
                              && HotkeyInput.Pressed(_hotkeys["ingame_rotateobject"], keys, pressed),
                Sell: _furnishTool.IsActive && !_buildTool.IsActive
                            && HotkeyInput.Pressed(_hotkeys["ingame_sellPickedUpItem"], keys, pressed));
            BrileRel.Sim.Commands.Command? buildCommand = _buildTool.IsActive
                ? _buildTool.Update(Simulation, _session.Player, input)
                : _furnishTool.Update(Simulation, _session.Player, input);
            if (buildCommand is not null)
            {
                _session.Submit(buildCommand);
            }

            // B, H or G pressed during a placement that was already running at frame start are not
            // acted on; they set a reminder lasting 4000 ms on the TickCount64 millisecond clock.
            if (placing && (pressed(Keys.B) || pressed(Keys.H) || pressed(Keys.G)))
            {
                _buildReminderUntil = Environment.TickCount64 + 4000;
            }

            // Returning here means spawning, hiring, selection and clicking below never run while
            // a tool is active.
            return;
        }

        // Spawn a patient on the tile under the cursor.
        if (pressed(Keys.H) && !keys.IsKeyDown(Keys.LeftControl) && !keys.IsKeyDown(Keys.RightControl)
            && _hoveredTile is { } spawnSpot)
        {
            _session.Submit(new SpawnHumanoidCommand(new TilePosition(spawnSpot.X, spawnSpot.Y)));
        }

        // Ctrl+C copies your active room under the cursor into the build tool.
        bool controlHeld = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);

        if (controlHeld && pressed(Keys.C) && !_buildTool.IsActive && !_furnishTool.IsActive)
        {
            // Only an active room owned by this player can be copied. Open windows are closed
            // before the build tool starts the copy.
            if (_hoveredTile is { } seedSpot
                && Simulation.FindEntity(Simulation.Map[seedSpot.X, seedSpot.Y].RoomId) is Room roomUnderCursor
                && roomUnderCursor.IsActive
                && BrileRel.Sim.Rooms.RoomBuilder.IsOwnedBy(Simulation.Map, roomUnderCursor, _session.Player))
            {
                _windows.CloseAll();
                _buildTool.StartCopy(Simulation, roomUnderCursor);
            }
        }

        // Hire a staff member of one of the four classes on the tile under the cursor.
        foreach ((Keys key, StaffClass cls) in new[]
        {
            (Keys.D1, StaffClass.Handyman), (Keys.D2, StaffClass.Doctor),
            (Keys.D3, StaffClass.Nurse), (Keys.D4, StaffClass.Receptionist),
        })
        {
            // Ctrl+1 to Ctrl+4 hire at the hovered tile. StaffHiring.Check runs first, and any
            // problem is shown in a notice with the class and the reason instead of a command
            // being sent.
            if (controlHeld && pressed(key) && _hoveredTile is { } hireSpot)
            {
                TilePosition where = new(hireSpot.X, hireSpot.Y);
                StaffHireProblem why = StaffHiring.Check(Simulation, cls,
                    0, where, _session.Player);
                if (why == StaffHireProblem.None)
                {
                    _session.Submit(new HireStaffCommand(cls, 0, where));
                    // The hiring sound.
                    _sounds.Play("plac_st2.wav");
                }
                else
                {
                    ShowNotice(UiText.Format("brilerel.status.cannot_hire",
                        "Cannot hire a %1%: %2%", cls, why));
                }
            }
        }

        // Spawn a handful of patients on random hospital tiles.
        if (pressed(Keys.G) && _hospitalTiles.Count > 0)
        {
            // The ten tiles are drawn independently, so the same tile can be chosen more than
            // once.
            for (int i = 0; i < 10; i++)
            {
                _session.Submit(new SpawnHumanoidCommand(_hospitalTiles[_random.Next(_hospitalTiles.Count)]));
            }
        }

        // A left click is a press this frame after a release in the previous frame, so holding the
        // button does not repeat it.
        bool leftClicked = mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released;

        // Room-edit picking takes the click and ends the frame.
        if (_pickingRoomToEdit)
        {
            PickRoomToEdit(Simulation, leftClicked, mouse);
            return;
        }

        // Leave vaccination mode once the cover-up is no longer running.
        if (_vaccinationMode && CoverUpRunning() is null)
        {
            _vaccinationMode = false;
        }

        if (_vaccinationMode)
        {
            if (leftClicked && _hoveredTile is { } vaccineSpot
                && HumanoidUnderCursor(Simulation, new TilePosition(vaccineSpot.X, vaccineSpot.Y)) is { } target
                && IsVaccinationTarget(target))
            {
                _session.Submit(new VaccinateCommand(target.Id));
                _sounds.Play("vaccin.wav");
            }

            // A fresh right press leaves vaccination mode; vaccination mode always ends the frame.
            if (mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released)
            {
                _vaccinationMode = false;
            }

            return;
        }

        // Shoot a rat near the cursor.
        if (leftClicked && _hoveredTile is { } ratSpot && RatNear(Simulation, _session.Player,
            ratSpot) is { } rat)
        {
            _session.Submit(new ShootRatCommand(rat.Id));

            _sounds.Play("shotgun.wav");
            _sounds.Play("deadrat2.wav");
            return;
        }

        // A click is resolved in order: a humanoid, then this player's machine, then a desk or
        // queue room, and last a walk order for the selected humanoid.
        if (leftClicked && _hoveredTile is { } clickedTile)
        {
            TilePosition spot = new(clickedTile.X, clickedTile.Y);
            Humanoid? human = HumanoidUnderCursor(Simulation, spot);
            RoomObject? desk = DeskUnderCursor(Simulation, spot);
            if (human is not null)
            {
                // Any humanoid clicked becomes the selection, even when none of the branches below
                // opens a window for it.
                _selected = human.Id;
                if (human.Profile is not null && human.Employer == _session.Player && !human.IsFired)
                {
                    _windows.Open(new StaffWindow(human.Id));
                }
                else if (human.Profile is not null && human.Employer >= 0 && human.Employer != _session.Player
                    && !human.IsFired && _session.Player < Simulation.Hospitals.Count)
                {
                    // Another hospital's staff member: ask them to come and work here.
                    _session.Submit(new PoachStaffCommand(human.Id));
                    ShowNotice(UiText.Format("brilerel.poach.asked",
                        "You ask %1% whether they would rather work for you",
                        StaffLabels.Name(this, human)));
                }
                else if (human.Behaviour is PatientBehaviour && human.HospitalPlayer == _session.Player)
                {
                    if (IsVaccinationTarget(human))
                    {
                        _session.Submit(new VaccinateCommand(human.Id));
                        _sounds.Play("vaccin.wav");
                    }
                    else
                    {
                        _windows.Open(new PatientWindow(human.Id));
                    }
                }
            }
            else if (MachineUnderCursor(Simulation, spot) is { } machine
                     && Simulation.FindEntity(machine.RoomId) is Room machineRoom
                     && BrileRel.Sim.Rooms.RoomBuilder.IsOwnedBy(Simulation.Map, machineRoom, _session.Player))
            {
                // Your own machine opens the machine window.
                _selected = null;
                _windows.Open(new MachineWindow(machine.Id));
            }
            else if ((desk is not null
                         ? desk.Id
                         : QueueRoomOf(DoorRoomUnderCursor(Simulation)) ?? QueueRoomAt(Simulation, spot)?.Id)
                     is { } queueRoomId)
            {
                // A reception desk or a queue room opens its waiting-list window.
                _selected = null;
                _windows.Open(new QueueWindow(queueRoomId));
            }
            else if (_selected is { } walker)
            {
                // An empty click sends the remembered selection walking there; _selected stays set
                // across frames until a machine or queue click clears it.
                _session.Submit(new WalkToCommand(walker, spot));
            }
        }
    }
}
