/*
 * Runs a doctor's per-tick behaviour as a phase machine. IRoomStaff.GoToRoom sends him to a room,
 * and each Update dispatches on Phase to the research, training, operating theatre, psych or
 * desk-and-cabinet routines, which move him between objects through ObjectUse and Meandering.
 * Other code feeds events in through StartSession, StartWashing, StartOperating, OnOperated,
 * OnPatientUndressed, OnExamined and StartShield, each acting only in a matching phase or room. A
 * separate change-back state, checked before anything else in Update, walks a surgeon to the
 * theatre's screen and plays an animation before normal behaviour resumes. WriteState and
 * ReadState persist all of it in one fixed order.
 */
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.People;

public sealed class DoctorBehaviour : HumanoidBehaviour, IRoomStaff
{
    /// <summary>
    /// Object type strings matched with ordinal comparison against RoomObject.ObjectType when
    /// looking up furniture in the doctor's room.
    /// </summary>
    private const string CabinetType = "cabinet", DeskType = "desk", Bookcase = "bookcase",
        ComfortableChair = "comfortable_chair", SurgeonScreen = "surgeon_screen",
        OperatingSink = "op_sink1", OperatingTable = "operating_table";
    /// <summary>
    /// Counters shared across cycles: _researchRounds counts desk loop events, _researchMeanders
    /// counts meander callbacks in both research and psych, _psychDuration counts session loops,
    /// and _sequenceTimer counts ticks left in the current queued animation.
    /// </summary>
    private int _previousResearchObject, _researchRounds, _researchMeanders,
        _psychDuration, _sequenceTimer, _sequenceObject;
    /// <summary>
    /// Object and draw tiles passed with _sequenceObject to SetActionAnimation for every entry
    /// PlayNext takes from _sequence.
    /// </summary>
    private TilePosition _sequenceTile, _sequenceDrawTile;
    /// <summary>
    /// Id of the training aid the lecturer will walk to once the interrupted projector use reports
    /// Done; 0 means none is chosen.
    /// </summary>
    private int _nextAidId;
    /// <summary>
    /// False until the first projector loop, so that loop switches the projector on instead of
    /// giving a lesson.
    /// </summary>
    private bool _projectorOn;
    /// <summary>
    /// Change-back state that, while not None, takes over Update entirely until FinishChangingBack
    /// runs.
    /// </summary>
    private ChangeBack _changeBack;
    private int _changeTimer, _changeScreen;
    /// <summary>
    /// Tile to walk to after changing back; null means stay where the change ended.
    /// </summary>
    private TilePosition? _changeResume;
    /// <summary>
    /// Set by ChangeBackBeforeRest so FinishChangingBack sends him to the staff room.
    /// </summary>
    private bool _restAfterChange;
    /// <summary>
    /// Queue of animations played front first by PlayNext; emptying it ends the changing or
    /// operating phase.
    /// </summary>
    private readonly System.Collections.Generic.List<Definitions.AnimationRef> _sequence = [];

    public override BehaviourKind Kind => BehaviourKind.Doctor;

    /// <summary>
    /// Current step of the state machine; Update's switch and every event method branch on it.
    /// </summary>
    public DoctorPhase Phase { get; private set; }

    /// <summary>
    /// Id of the room he is assigned to; 0 means none, and Update resets to Idle whenever this id
    /// no longer resolves to a Room.
    /// </summary>
    public int RoomId { get; private set; }

    /// <summary>
    /// Remaining desk loop events before DeskLoop either extends the stay or interrupts the desk
    /// use.
    /// </summary>
    public int DeskUseTime { get; private set; }
    public ObjectUse? Use { get; private set; }
    public int ResearchObjectId { get; private set; }
    public int TrainingObjectId { get; private set; }

    /// <summary>
    /// Uses init so ReadState can replace it in its object initializer with the deserialized
    /// meander state.
    /// </summary>
    private Meandering Meander { get; init; } = new();

    /// <summary>
    /// Lets other code see that a surgeon is on his way to, or at, the screen changing back.
    /// </summary>
    internal bool IsChangingBack => _changeBack != ChangeBack.None;

    void IRoomStaff.GoToRoom(Simulation simulation, Humanoid humanoid, Room room, TilePosition inside)
    {
        // Clears any meander in progress so the new room starts fresh.
        Meander.Reset();
        RoomId = room.Id;
        Phase = DoctorPhase.WalkingToRoom;
        // A surgeon not already changing back must first return to the screen; if
        // StartChangingBack succeeds, the room tile is stored as the resume point and the walk
        // happens after the change. When it fails, it has already reset his type to Doctor and he
        // walks normally.
        if (humanoid.Type == HumanoidType.Surgeon && _changeBack == ChangeBack.None
            && StartChangingBack(simulation, humanoid, inside))
            return;
        // Already changing back: remember the room tile so FinishChangingBack walks there
        // afterwards instead of walking now.
        if (_changeBack != ChangeBack.None)
            _changeResume = inside;
        else
            humanoid.WalkTo(simulation, inside);
    }

    internal override void Update(Simulation simulation, Humanoid humanoid)
    {
        // Changing back overrides every phase, so no room logic runs until FinishChangingBack
        // clears the state.
        if (_changeBack != ChangeBack.None)
        {
            ChangeBackStep(simulation, humanoid);
            return;
        }

        // A surgeon whose phase is ordered at or below WalkingToRoom, or whose room is missing or
        // not an operating theatre, starts changing back and resumes toward his current
        // destination.
        if (humanoid.Type == HumanoidType.Surgeon && (Phase <= DoctorPhase.WalkingToRoom
            || simulation.FindEntity(RoomId) is not Room theatre
                || theatre.RoomType != "operating_theatre")
            && StartChangingBack(simulation, humanoid, humanoid.Destination))
            return;
        if (Phase == DoctorPhase.Idle)
        {
            // Idle staff are first offered a place by SettleIdleStaff; only when that returns
            // false does he wander.
            if (!RoomVisits.SettleIdleStaff(simulation, humanoid))
                Meander.Update(simulation, humanoid, 0, null);
            return;
        }

        // The assigned room has been removed: drop everything and fall back to Idle so the next
        // tick takes the idle path.
        if (simulation.FindEntity(RoomId) is not Room room)
        {
            Phase = DoctorPhase.Idle;
            RoomId = 0;
            Use = null;
            Meander.Reset();
            return;
        }

        switch (Phase)
        {
            case DoctorPhase.WalkingToRoom:
                // The walk ended outside the room, so the room's staff slot, if it is his, is freed
                // for someone else.
                if (!room.Area.Contains(humanoid.Tile))
                {
                    if (room.StaffId == humanoid.Id)
                        room.StaffId = 0;
                    RoomId = 0;
                    Phase = DoctorPhase.Idle;
                    return;
                }
                // Marks the room staffed, then lets nearby patients be drawn in before choosing
                // the room-specific routine.
                room.StaffPresent = true;
                RoomVisits.TryToFindNearbyPatients(simulation, room);
                if (string.Equals(room.RoomType, "research", StringComparison.Ordinal))
                    StartResearchCycle(simulation, humanoid, room);
                else if (string.Equals(room.RoomType, "training", StringComparison.Ordinal))
                    StartTraining(simulation, humanoid, room);
                else if (string.Equals(room.RoomType, "operating_theatre", StringComparison.Ordinal))
                    StartChangingIntoScrubs(simulation, humanoid, room);
                else if (string.Equals(room.RoomType, "psych", StringComparison.Ordinal))
                {
                    StartPsychCycle(simulation, humanoid, room);
                    // A patient may already be waiting in the psych room, so the session starts at
                    // once instead of waiting for StartSession from elsewhere.
                    if (simulation.FindEntity(room.PatientId) is Humanoid patient && patient.Behaviour is PatientBehaviour)
                        StartSession(simulation, humanoid, room);
                }
                else if (RoomVisits.HasExaminingObject(room.RoomType))
                    Wait();
                else
                    StartCycle(simulation, humanoid, room);
                break;
            // The next Update in this phase switches to AtTrolley without checking where he
            // stands.
            case DoctorPhase.WalkingToTrolley:
                Phase = DoctorPhase.AtTrolley;
                break;
            case DoctorPhase.AtTrolley:
                // Once the patient no longer walks to, undresses at, stands at or lies on the
                // trolley, the doctor returns to waiting.
                if (!IsPatientComingToTrolley(simulation, room))
                    Wait();
                break;
            case DoctorPhase.Waiting:
                // Waiting rejoins the trolley as soon as a patient heads there; otherwise he
                // meanders.
                if (IsPatientComingToTrolley(simulation, room))
                    WalkToTrolley(simulation, humanoid, room);
                else
                    Meander.Update(simulation, humanoid, 0, null);
                break;
            case DoctorPhase.UsingShield:
                // A missing use counts as Done, so a cleared Use never leaves him stuck in the
                // shield phase.
                if ((Use?.Update(simulation, humanoid) ?? ObjectUseEvent.Done) == ObjectUseEvent.Done)
                    Wait();
                break;
            case DoctorPhase.WalkingToResearchObject:
            case DoctorPhase.UsingResearchObject:
            case DoctorPhase.ResearchMeandering:
                ResearchStep(simulation, humanoid, room);
                break;
            case DoctorPhase.WalkingToLectureChair:
            case DoctorPhase.Studying:
            case DoctorPhase.WalkingToProjector:
            case DoctorPhase.Lecturing:
            case DoctorPhase.WalkingToTrainingAid:
            case DoctorPhase.UsingTrainingAid:
                TrainingStep(simulation, humanoid, room);
                break;
            case DoctorPhase.OtWalkingToScreen:
            case DoctorPhase.OtChanging:
            case DoctorPhase.OtReady:
            case DoctorPhase.OtWalkingToSink:
            case DoctorPhase.OtWashing:
            case DoctorPhase.OtWalkingToTable:
            case DoctorPhase.OtOperating:
                OperatingTheatreStep(simulation, humanoid, room);
                break;
            case DoctorPhase.WalkingToBookcase:
            case DoctorPhase.UsingBookcase:
            case DoctorPhase.PsychMeandering:
            case DoctorPhase.WalkingToChair:
            case DoctorPhase.UsingChair:
                PsychStep(simulation, humanoid, room);
                break;
            case DoctorPhase.WalkingToCabinet:
            {
                // The cabinet is looked up again because it may have been removed during the walk;
                // without it he goes straight to the desk.
                var cabinet = RoomVisits.FindObject(simulation, room.Id, CabinetType);
                if (cabinet != null)
                {
                    Phase = DoctorPhase.UsingCabinet;
                    Use = ObjectUse.Start(simulation, humanoid, cabinet, true);
                }
                else
                    WalkToDesk(simulation, humanoid, room);
                break;
            }
            case DoctorPhase.UsingCabinet:
                if ((Use?.Update(simulation, humanoid) ?? ObjectUseEvent.Done) == ObjectUseEvent.Done)
                    WalkToDesk(simulation, humanoid, room);
                break;
            case DoctorPhase.WalkingToDesk:
            {
                var desk = RoomVisits.FindObject(simulation, room.Id, DeskType);
                // Desk time needs the staff profile; without it, or without a desk, the
                // cabinet-desk cycle restarts.
                if (desk != null && humanoid.Profile is { } profile)
                {
                    // Lower skill lengthens desk use, with the upper bound rounded up. For Skill
                    // 400, skillFactor is 600, giving a range of 3 + 3 = 6 to 8 + ceil(6000 /
                    // 1000) = 14 loop events; Skill 1000 gives 3 to 8.
                    var skillFactor = 1000 - profile.Skill;
                    DeskUseTime = simulation.Random.NextInclusive(
                        3 + 5 * skillFactor / 1000,
                        8 + (10 * skillFactor + 1000 - 1) / 1000);
                    Phase = DoctorPhase.UsingDesk;
                    Use = ObjectUse.Start(simulation, humanoid, desk, true);
                }
                else
                    StartCycle(simulation, humanoid, room);
                break;
            }
            case DoctorPhase.UsingDesk:
                // Each Loop event counts down desk time in DeskLoop; Done starts another
                // cabinet-desk round.
                switch (Use?.Update(simulation, humanoid) ?? ObjectUseEvent.Done)
                {
                    case ObjectUseEvent.Loop:
                        DeskLoop(simulation, humanoid, room);
                        break;
                    case ObjectUseEvent.Done:
                        StartCycle(simulation, humanoid, room);
                        break;
                }
                break;
        }
    }

    private void DeskLoop(Simulation simulation, Humanoid humanoid, Room room)
    {
        // Profile is known to be present because the desk use only starts when it exists.
        var profile = humanoid.Profile!;
        // When the count runs out, a consultant carries on for 7 to 14 more loops unless a roll
        // falls under his fatigue; with Fatigue 0.25 he carries on for rolls of 250000 and above,
        // about three times in four. Everyone else stops the desk use.
        if (--DeskUseTime == 0)
        {
            if (profile.IsConsultant
                && simulation.Random.Next(1_000_000) >= humanoid.Fatigue * 1_000_000m)
                DeskUseTime = simulation.Random.NextInclusive(7, 14);
            else
                Use!.Interrupt();
            // The patient outcome is decided at the same count-out, but only while the room's
            // patient is being seen.
            if (simulation.FindEntity(room.PatientId) is Humanoid patientHumanoid
                && patientHumanoid.Behaviour is PatientBehaviour patient && patient.IsBeingSeen)
            {
                // Chance out of 10000 is 7000 plus three times skill, so Skill 400 gives 8200,
                // 82%. A failed roll spends one of room.MaxTimes; once MaxTimes is 0 or below the
                // patient is always dealt with.
                if (simulation.Random.Next(10_000) < 7_000 + 3 * profile.Skill || room.MaxTimes <= 0)
                    RoomVisits.DealtWithPatient(simulation, room);
                else
                    room.MaxTimes--;
            }
        }
    }

    /// <summary>
    /// The room's staff member gives the lecture; any other doctor takes the nearest free lecture
    /// chair, or leaves when none is free.
    /// </summary>
    private void StartTraining(Simulation simulation, Humanoid humanoid, Room room)
    {
        Use = null;
        Meander.Reset();
        if (room.StaffId == humanoid.Id)
        {
            _projectorOn = false;
            StartLectureCycle(simulation, humanoid, room);
            return;
        }
        var target = FindFreeTrainingObject(simulation, room, humanoid, "lecture_chair");
        if (target != null)
        {
            TrainingObjectId = target.Id;
            Phase = DoctorPhase.WalkingToLectureChair;
            humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, target));
        }
        else
            LeaveTrainingRoom(simulation, humanoid);
    }

    private void LeaveTrainingRoom(Simulation simulation, Humanoid humanoid)
    {
        // Detaches him from the room's employment and clears all training state before offering
        // him an idle spot.
        Staff.StaffEmployment.Detach(simulation, humanoid);
        Phase = DoctorPhase.Idle;
        RoomId = 0;
        TrainingObjectId = 0;
        Use = null;
        RoomVisits.SettleIdleStaff(simulation, humanoid);
    }

    /// <summary>
    /// Restarts the lecture at the projector; with no projector he sits in Lecturing with Use null,
    /// which TrainingStep treats as doing nothing.
    /// </summary>
    private void StartLectureCycle(Simulation simulation, Humanoid humanoid, Room room)
    {
        Use = null;
        TrainingObjectId = 0;
        _nextAidId = 0;
        var projector = RoomVisits.FindObject(simulation, room.Id, "projector");
        if (projector == null)
        {
            Phase = DoctorPhase.Lecturing;
            return;
        }
        TrainingObjectId = projector.Id;
        Phase = DoctorPhase.WalkingToProjector;
        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, projector));
    }

    /// <summary>
    /// Picks the object of the given type in the room whose use tile is nearest by Manhattan
    /// distance, skipping destroyed objects and any another doctor already holds as
    /// TrainingObjectId. Use tiles 3 and 5 steps away give the one at 3; on a tie the first found
    /// is kept.
    /// </summary>
    private static RoomObject? FindFreeTrainingObject(
        Simulation simulation, Room room, Humanoid humanoid, string type)
    {
        RoomObject? result = null;
        var best = 0;
        foreach (var placed in simulation.Entities.OfType<RoomObject>())
        {
            if (placed.RoomId != room.Id || placed.IsDestroyed
                || !string.Equals(placed.ObjectType, type, StringComparison.Ordinal)
                || simulation.Entities.Any(entity => entity is Humanoid user
                    && user.Behaviour is DoctorBehaviour doctor && user.Id != humanoid.Id
                    && doctor.TrainingObjectId == placed.Id))
                continue;
            var tile = RoomVisits.UseTile(simulation, placed);
            var distance = Math.Abs(tile.X - humanoid.Tile.X) + Math.Abs(tile.Y - humanoid.Tile.Y);
            if (result == null || distance < best)
            {
                best = distance;
                result = placed;
            }
        }
        return result;
    }

    private void TrainingStep(Simulation simulation, Humanoid humanoid, Room room)
    {
        // Null when the training object was removed, which sends the walking phases back to a
        // restart or out of the room.
        var target = simulation.FindEntity(TrainingObjectId) as RoomObject;
        switch (Phase)
        {
            case DoctorPhase.WalkingToLectureChair:
                // Arriving anywhere other than the chair's use tile counts as failing to reach it,
                // and he leaves the room.
                if (target == null || humanoid.Tile != RoomVisits.UseTile(simulation, target))
                    LeaveTrainingRoom(simulation, humanoid);
                else
                {
                    Phase = DoctorPhase.Studying;
                    Use = ObjectUse.Start(simulation, humanoid, target, true);
                }
                break;
            case DoctorPhase.Studying:
                // After the chair use ends he stays in Studying and meanders each tick.
                if (Use == null || Use.Update(simulation, humanoid) == ObjectUseEvent.Done)
                {
                    Use = null;
                    Meander.Update(simulation, humanoid, 0, null);
                }
                break;
            case DoctorPhase.WalkingToProjector:
                if (target == null || humanoid.Tile != RoomVisits.UseTile(simulation, target))
                    StartLectureCycle(simulation, humanoid, room);
                else
                {
                    Phase = DoctorPhase.Lecturing;
                    Use = ObjectUse.Start(simulation, humanoid, target, true);
                }
                break;
            case DoctorPhase.Lecturing:
                if (Use == null)
                    break;
                switch (Use.Update(simulation, humanoid))
                {
                    case ObjectUseEvent.Loop:
                        // Loop events only act while no aid is pending; once an aid is chosen the
                        // use is interrupted and the next event should be Done.
                        if (_nextAidId == 0)
                        {
                            if (!_projectorOn)
                                _projectorOn = true;
                            else
                                Staff.Training.Lesson(simulation, room, humanoid,
                                    simulation.Rules.Staff.Training.ProjectorValue);
                            var aid = ChooseTrainingAid(simulation, room, humanoid);
                            if (aid != null)
                            {
                                _nextAidId = aid.Id;
                                Use.Interrupt();
                            }
                        }
                        break;
                    case ObjectUseEvent.Done:
                        Use = null;
                        // The chosen aid is checked again, as it may have been destroyed or moved
                        // out of the room while the projector use wound down.
                        if (simulation.FindEntity(_nextAidId) is RoomObject picked
                            && !picked.IsDestroyed && picked.RoomId == room.Id)
                            GoToTrainingAid(simulation, humanoid, picked);
                        else
                            StartLectureCycle(simulation, humanoid, room);
                        break;
                }
                break;
            case DoctorPhase.WalkingToTrainingAid:
                if (target == null || humanoid.Tile != RoomVisits.UseTile(simulation, target))
                    StartLectureCycle(simulation, humanoid, room);
                else
                {
                    Phase = DoctorPhase.UsingTrainingAid;
                    Use = ObjectUse.Start(simulation, humanoid, target, true);
                }
                break;
            case DoctorPhase.UsingTrainingAid:
                // A lost use or aid returns him to the projector.
                if (Use == null || target == null)
                    StartLectureCycle(simulation, humanoid, room);
                else if (Use.Update(simulation, humanoid) == ObjectUseEvent.Done)
                {
                    // Each finished aid use gives a lesson valued by the aid's object type, then
                    // another aid is chosen; picking the same one restarts its use in place
                    // without walking.
                    Staff.Training.Lesson(simulation, room, humanoid, Staff.Training.Value(
                        simulation.Rules.Staff.Training, target.ObjectType));
                    var next = ChooseTrainingAid(simulation, room, humanoid);
                    if (next == null)
                        StartLectureCycle(simulation, humanoid, room);
                    else if (next.Id == target.Id)
                        Use = ObjectUse.Start(simulation, humanoid, target, true);
                    else
                        GoToTrainingAid(simulation, humanoid, next);
                }
                break;
        }
    }

    private void GoToTrainingAid(Simulation simulation, Humanoid humanoid, RoomObject aid)
    {
        // Clears the pending aid so the next projector loop may choose again, and holds the aid as
        // TrainingObjectId so other doctors skip it.
        Use = null;
        _nextAidId = 0;
        TrainingObjectId = aid.Id;
        Phase = DoctorPhase.WalkingToTrainingAid;
        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, aid));
    }

    /// <summary>
    /// Two independent rolls out of 10, bookcase first, then skeleton; the skeleton roll also
    /// happens when the bookcase roll wins but none is free. With AidChanceInTen at 3, a free
    /// bookcase is chosen 30% of the time and a skeleton 21%.
    /// </summary>
    private RoomObject? ChooseTrainingAid(Simulation simulation, Room room, Humanoid humanoid)
    {
        if (simulation.Random.Next(10) < Staff.Training.AidChanceInTen)
        {
            var book = FindFreeTrainingObject(simulation, room, humanoid, Bookcase);
            if (book != null)
                return book;
        }
        if (simulation.Random.Next(10) < Staff.Training.AidChanceInTen)
        {
            var skeleton = FindFreeTrainingObject(simulation, room, humanoid, "skeleton");
            if (skeleton != null)
                return skeleton;
        }
        return null;
    }

    /// <summary>
    /// Skips the object used last time; desks get 7 to 14 loop rounds, and 2 to 4 meander callbacks
    /// are set whether or not an object was found.
    /// </summary>
    private void StartResearchCycle(Simulation simulation, Humanoid humanoid, Room room)
    {
        Use = null;
        Meander.Reset();
        var target = RoomVisits.FindFreeResearchObject(simulation, room, humanoid, _previousResearchObject);
        if (target != null)
        {
            ResearchObjectId = target.Id;
            Phase = DoctorPhase.WalkingToResearchObject;
            if (string.Equals(target.ObjectType, DeskType, StringComparison.Ordinal))
                _researchRounds = simulation.Random.NextInclusive(7, 14);
            humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, target));
        }
        else
            Phase = DoctorPhase.ResearchMeandering;
        _researchMeanders = simulation.Random.NextInclusive(2, 4);
    }

    private void ResearchStep(Simulation simulation, Humanoid humanoid, Room room)
    {
        // The room's staff member drops research when a patient heads for the trolley; a running
        // use is interrupted first and he leaves only after it reports Done.
        if (room.StaffId == humanoid.Id && IsPatientComingToTrolley(simulation, room))
        {
            if (Use is { IsUsing: true } current)
            {
                current.Interrupt();
                if (current.Update(simulation, humanoid) != ObjectUseEvent.Done)
                    return;
            }
            ResearchObjectId = 0;
            WalkToTrolley(simulation, humanoid, room);
            return;
        }

        switch (Phase)
        {
            case DoctorPhase.WalkingToResearchObject:
                // Arriving off the object's use tile, or finding it gone, abandons it and meanders
                // instead.
                if (simulation.FindEntity(ResearchObjectId) is not RoomObject researchObject
                    || humanoid.Tile != RoomVisits.UseTile(simulation, researchObject))
                {
                    ResearchObjectId = 0;
                    Phase = DoctorPhase.ResearchMeandering;
                }
                else
                {
                    Phase = DoctorPhase.UsingResearchObject;
                    Use = ObjectUse.Start(simulation, humanoid, researchObject, true);
                }
                break;
            case DoctorPhase.UsingResearchObject:
            {
                var target = simulation.FindEntity(ResearchObjectId) as RoomObject;
                switch (Use?.Update(simulation, humanoid) ?? ObjectUseEvent.Done)
                {
                    case ObjectUseEvent.Loop:
                        // Each Loop event spends one round; at zero or below the use is
                        // interrupted so Done follows.
                        if (--_researchRounds <= 0)
                            Use!.Interrupt();
                        break;
                    case ObjectUseEvent.Done:
                        // Points depend on the object type: desks and the computer or analyser
                        // score, anything else gives 0 and adds nothing.
                        var complexity = target?.ObjectType switch
                        {
                            DeskType => Research.ResearchDepartment.DeskPoints,
                            "computer" or "analyser" => Research.ResearchDepartment.MachinePoints,
                            _ => 0
                        };
                        // The Employer bounds check guards the Hospitals index; a negative
                        // employer adds no points.
                        if (complexity > 0 && humanoid.Employer >= 0 && humanoid.Employer < simulation.Hospitals.Count)
                        {
                            var points = Research.ResearchDepartment.ActionPoints(
                                simulation, complexity, humanoid.Profile?.Skill ?? 0, humanoid.Fatigue);
                            simulation.Hospitals[humanoid.Employer].Research.AddPoints(points);
                        }
                        // Remembering the finished object makes the next cycle prefer a different
                        // one.
                        _previousResearchObject = ResearchObjectId;
                        ResearchObjectId = 0;
                        Use = null;
                        Phase = DoctorPhase.ResearchMeandering;
                        Meander.Reset();
                        break;
                }
                break;
            }
            case DoctorPhase.ResearchMeandering:
                // Each meander callback spends one count; with 3, the third call starts a new
                // research cycle and returns true.
                Meander.Update(simulation, humanoid, 0, () =>
                {
                    if (--_researchMeanders > 0)
                        return false;
                    StartResearchCycle(simulation, humanoid, room);
                    return true;
                });
                break;
        }
    }

    /// <summary>
    /// Chooses the bookcase when one exists, setting 2 to 8 meander callbacks; without one he
    /// meanders in place.
    /// </summary>
    private void StartPsychCycle(Simulation simulation, Humanoid humanoid, Room room)
    {
        Use = null;
        _psychDuration = 0;
        Meander.Reset();
        var book = RoomVisits.FindObject(simulation, room.Id, Bookcase);
        if (book != null)
        {
            Phase = DoctorPhase.WalkingToBookcase;
            humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, book));
            _researchMeanders = simulation.Random.NextInclusive(2, 8);
        }
        else
        {
            Phase = DoctorPhase.PsychMeandering;
            _researchMeanders = 0;
        }
    }

    /// <summary>
    /// Ignored unless he is in this room, not already heading to or using the chair, and no session
    /// is running; the session then lasts 16 to 72 counted loops.
    /// </summary>
    internal void StartSession(Simulation simulation, Humanoid humanoid, Room room)
    {
        if (RoomId != room.Id || Phase is DoctorPhase.WalkingToRoom or DoctorPhase.WalkingToChair
            or DoctorPhase.UsingChair || _psychDuration > 0)
            return;
        _psychDuration = simulation.Random.NextInclusive(16, 72);
        WalkToChair(simulation, humanoid, room);
    }

    /// <summary>
    /// With no comfortable chair the session cannot happen, so he drops back to the psych cycle.
    /// </summary>
    private void WalkToChair(Simulation simulation, Humanoid humanoid, Room room)
    {
        Use = null;
        var chair = RoomVisits.FindObject(simulation, room.Id, ComfortableChair);
        if (chair == null)
        {
            StartPsychCycle(simulation, humanoid, room);
            return;
        }
        Phase = DoctorPhase.WalkingToChair;
        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, chair));
    }

    private void PsychStep(Simulation simulation, Humanoid humanoid, Room room)
    {
        switch (Phase)
        {
            case DoctorPhase.WalkingToBookcase:
            {
                var book = RoomVisits.FindObject(simulation, room.Id, Bookcase);
                // On reaching the bookcase he uses it; otherwise a running session sends him back
                // to the chair, and without one he meanders.
                if (book != null && humanoid.Tile == RoomVisits.UseTile(simulation, book))
                {
                    Phase = DoctorPhase.UsingBookcase;
                    Use = ObjectUse.Start(simulation, humanoid, book, false);
                }
                else if (_psychDuration > 0)
                    WalkToChair(simulation, humanoid, room);
                else
                    Phase = DoctorPhase.PsychMeandering;
                break;
            }
            case DoctorPhase.UsingBookcase:
                // After the book, an unfinished session takes him back to the chair.
                if (Use == null || Use.Update(simulation, humanoid) == ObjectUseEvent.Done)
                {
                    Use = null;
                    if (_psychDuration > 0)
                        WalkToChair(simulation, humanoid, room);
                    else
                    {
                        Phase = DoctorPhase.PsychMeandering;
                        Meander.Reset();
                    }
                }
                break;
            case DoctorPhase.PsychMeandering:
                // Same countdown as research, using the shared _researchMeanders counter.
                Meander.Update(simulation, humanoid, 0, () =>
                {
                    if (--_researchMeanders != 0)
                        return false;
                    StartPsychCycle(simulation, humanoid, room);
                    return true;
                });
                break;
            case DoctorPhase.WalkingToChair:
                {
                    var chair = RoomVisits.FindObject(simulation, room.Id, ComfortableChair);
                    // Failing to reach the chair ends the session.
                    if (chair != null && humanoid.Tile == RoomVisits.UseTile(simulation, chair))
                    {
                        Phase = DoctorPhase.UsingChair;
                        Use = ObjectUse.Start(simulation, humanoid, chair, true);
                    }
                    else
                        EndSession(simulation, humanoid, room);
                }
                break;
            case DoctorPhase.UsingChair:
                switch (Use?.Update(simulation, humanoid) ?? ObjectUseEvent.Done)
                {
                    case ObjectUseEvent.Loop:
                        SessionLoop(simulation, humanoid, room);
                        break;
                    case ObjectUseEvent.Done:
                        Use = null;
                        // A chair use that ends with session time left is the interruption from
                        // SessionLoop, so he visits the bookcase before returning.
                        if (_psychDuration > 0)
                        {
                            var book = RoomVisits.FindObject(simulation, room.Id, Bookcase);
                            if (book != null)
                            {
                                Phase = DoctorPhase.WalkingToBookcase;
                                humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, book));
                                break;
                            }
                        }
                        StartPsychCycle(simulation, humanoid, room);
                        break;
                }
                break;
        }
    }

    private void SessionLoop(Simulation simulation, Humanoid humanoid, Room room)
    {
        // The session ends if the patient is gone, is no longer a patient, or is targeting another
        // room.
        if (simulation.FindEntity(room.PatientId) is not Humanoid patientHumanoid
            || patientHumanoid.Behaviour is not PatientBehaviour patient || patient.TargetId != room.Id)
        {
            EndSession(simulation, humanoid, room);
            return;
        }
        // Time only counts while the patient is actually using an object.
        if (patient.Phase == PatientPhase.UsingObject && patient.Use is { IsUsing: true })
        {
            _psychDuration--;
        }
        // At zero the session ends; if StartKingChange returns false the patient is dealt with
        // here.
        if (_psychDuration == 0)
        {
            EndSession(simulation, humanoid, room);
            if (!patient.StartKingChange(simulation, room))
                RoomVisits.DealtWithPatient(simulation, room);
        }
        else if (_psychDuration % 10 == 0 && simulation.Random.NextInclusive(1, 2) == 1
            && RoomVisits.FindObject(simulation, room.Id, Bookcase) != null)
        {
            // On every tenth count, half the time, a bookcase break cuts the remaining time; with
            // durations drawn from 16 to 72, this sets it to 8, for example 40 becomes 8.
            _psychDuration = Math.Max(8, _psychDuration - 72);
            Use!.Interrupt();
        }
    }

    /// <summary>
    /// At the chair the use is interrupted so the UsingChair Done branch restarts the psych cycle;
    /// anywhere else the cycle restarts now.
    /// </summary>
    private void EndSession(Simulation simulation, Humanoid humanoid, Room room)
    {
        _psychDuration = 0;
        if (Phase == DoctorPhase.UsingChair && Use is { IsUsing: true })
            Use.Interrupt();
        else
            StartPsychCycle(simulation, humanoid, room);
    }

    /// <summary>
    /// Without a surgeon screen he skips changing and is ready at once, keeping his current type.
    /// </summary>
    private void StartChangingIntoScrubs(Simulation simulation, Humanoid humanoid, Room room)
    {
        Use = null;
        _sequence.Clear();
        var screen = RoomVisits.FindObject(simulation, room.Id, SurgeonScreen);
        if (screen == null)
        {
            Phase = DoctorPhase.OtReady;
            Meander.Reset();
            return;
        }
        Phase = DoctorPhase.OtWalkingToScreen;
        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, screen));
    }

    /// <summary>
    /// Only acts while he is ready in this room and a sink exists.
    /// </summary>
    internal void StartWashing(Simulation simulation, Humanoid humanoid, Room room)
    {
        if (RoomId != room.Id || Phase != DoctorPhase.OtReady
            || RoomVisits.FindObject(simulation, room.Id, OperatingSink) is not { } sink)
            return;
        Phase = DoctorPhase.OtWalkingToSink;
        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, sink));
    }

    /// <summary>
    /// True once the walk to the table place has been followed by one more Update.
    /// </summary>
    public bool IsAtTable => Phase == DoctorPhase.OtAtTable;
    /// <summary>
    /// Set and cleared by callers through DeferMove and ClearPendingMove; this class only stores
    /// and saves it.
    /// </summary>
    public TilePosition? PendingMove { get; private set; }

    internal void DeferMove(TilePosition tile) => PendingMove = tile;
    internal void ClearPendingMove() => PendingMove = null;

    /// <summary>
    /// Builds the operating animation queue: two fixed entries, 2 to 5 randomly chosen entries,
    /// then two fixed entries, 6 to 9 in all, played at the table's second-person tile.
    /// </summary>
    internal void StartOperating(Simulation simulation, Humanoid humanoid, RoomObject table)
    {
        _sequence.Clear();
        _sequence.Add(new Definitions.AnimationRef(2306, 25));
        _sequence.Add(new Definitions.AnimationRef(2330, 5));
        var challenges = simulation.Random.NextInclusive(2, 5);
        for (var i = 0; i < challenges; i++)
            _sequence.Add(simulation.Random.Next(2) == 0
                ? new Definitions.AnimationRef(4890, 34)
                : new Definitions.AnimationRef(2326, 9));
        _sequence.Add(new Definitions.AnimationRef(2334, 5));
        _sequence.Add(new Definitions.AnimationRef(2342, 12));
        _sequenceTile = _sequenceDrawTile = RoomVisits.OperatingTableSlaveTile(simulation, table);
        _sequenceObject = table.Id;
        Phase = DoctorPhase.OtOperating;
        PlayNext(simulation, humanoid);
    }

    /// <summary>
    /// Cuts an unfinished changing or operating sequence short and makes him ready.
    /// </summary>
    internal void OnOperated()
    {
        if (Phase is DoctorPhase.OtChanging or DoctorPhase.OtOperating)
        {
            Phase = DoctorPhase.OtReady;
            _sequence.Clear();
            Meander.Reset();
        }
    }

    private void OperatingTheatreStep(Simulation simulation, Humanoid humanoid, Room room)
    {
        switch (Phase)
        {
            case DoctorPhase.OtWalkingToScreen:
            {
                // A removed screen skips the change; a busy one makes him wait this tick.
                if (RoomVisits.FindObject(simulation, room.Id, SurgeonScreen) is not { } screen)
                {
                    Phase = DoctorPhase.OtReady;
                    break;
                }
                if (RoomVisits.IsObjectBusy(simulation, screen, humanoid))
                    break;
                // The animation depends on how many surgeons are already in scrubs: with none the
                // first plays, and with one, changing is 1 and the last plays.
                var surgeons = RoomVisits.SurgeonsInScrubs(simulation, room);
                var changing = 2 - surgeons;
                _sequence.Clear();
                _sequence.Add(surgeons == 0
                    ? new Definitions.AnimationRef(2782, 40)
                    : changing > 1
                        ? new Definitions.AnimationRef(2780, 33)
                        : new Definitions.AnimationRef(2784, 40));
                _sequenceObject = screen.Id;
                _sequenceTile = screen.Tile;
                _sequenceDrawTile = RoomVisits.RenderTile(simulation, screen);
                // He becomes a surgeon when the change starts, not when the animation ends.
                humanoid.Type = HumanoidType.Surgeon;
                Phase = DoctorPhase.OtChanging;
                PlayNext(simulation, humanoid);
                break;
            }
            case DoctorPhase.OtChanging:
            case DoctorPhase.OtOperating:
                // Counts down the current animation; the next entry plays at zero, and an empty
                // queue ends the sequence.
                if (--_sequenceTimer <= 0)
                {
                    if (_sequence.Count > 0)
                        PlayNext(simulation, humanoid);
                    else
                    {
                        humanoid.ClearActionAnimation();
                        _sequenceObject = 0;
                        Phase = DoctorPhase.OtReady;
                        Meander.Reset();
                    }
                }
                break;
            case DoctorPhase.OtReady:
                Meander.Update(simulation, humanoid, 0, null);
                break;
            case DoctorPhase.OtWalkingToSink:
                // With the sink gone he goes straight to the table.
                if (RoomVisits.FindObject(simulation, room.Id, OperatingSink) is not { } sink)
                {
                    WalkToTablePlace(simulation, humanoid, room);
                    break;
                }
                if (RoomVisits.IsObjectBusy(simulation, sink, humanoid))
                    break;
                Phase = DoctorPhase.OtWashing;
                Use = ObjectUse.Start(simulation, humanoid, sink, true);
                break;
            case DoctorPhase.OtWashing:
                if (Use == null || Use.Update(simulation, humanoid) == ObjectUseEvent.Done)
                {
                    Use = null;
                    WalkToTablePlace(simulation, humanoid, room);
                }
                break;
            // The next Update here marks him at the table without checking his tile.
            case DoctorPhase.OtWalkingToTable:
                Phase = DoctorPhase.OtAtTable;
                break;
        }
    }

    /// <summary>
    /// Uses the room at his current tile; outside a theatre with a screen there is nothing to
    /// change at, so his type is reset to Doctor and false returned. Otherwise the current walk is
    /// cancelled and he heads for the screen.
    /// </summary>
    private bool StartChangingBack(Simulation simulation, Humanoid humanoid, TilePosition? resume)
    {
        var map = simulation.Map;
        if (simulation.FindEntity(map[humanoid.Tile.X, humanoid.Tile.Y].RoomId) is not Room room
            || room.RoomType != "operating_theatre"
            || RoomVisits.FindObject(simulation, room.Id, SurgeonScreen) is not { } screen)
        {
            humanoid.Type = HumanoidType.Doctor;
            return false;
        }
        _changeResume = resume;
        _changeScreen = screen.Id;
        _changeBack = ChangeBack.Walking;
        humanoid.StopWalking();
        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, screen));
        return true;
    }

    private void ChangeBackStep(Simulation simulation, Humanoid humanoid)
    {
        // A removed screen finishes the change at once.
        if (simulation.FindEntity(_changeScreen) is not RoomObject screen)
        {
            humanoid.ClearActionAnimation();
            FinishChangingBack(simulation, humanoid);
            return;
        }
        // While walking he waits for a free screen, then picks an animation from the surgeons
        // counted in that room, himself included since his type changes only after the count.
        if (_changeBack == ChangeBack.Walking)
        {
            if (RoomVisits.IsObjectBusy(simulation, screen, humanoid))
                return;
            var surgeons = simulation.Entities.Count(entity => entity is Humanoid surgeon
                && surgeon.Type == HumanoidType.Surgeon
                && simulation.Map[surgeon.Tile.X, surgeon.Tile.Y].RoomId == screen.RoomId);
            // With one surgeon counted, step is 1 and the middle animation applies; with two or
            // more, step is 0 and the last applies.
            var step = Math.Max(0, 2 - surgeons);
            var animation = step > 0
                ? surgeons > 1
                    ? new Definitions.AnimationRef(2796, 22)
                    : new Definitions.AnimationRef(2790, 40)
                : new Definitions.AnimationRef(2792, 47);
            humanoid.Type = HumanoidType.Doctor;
            humanoid.SetActionAnimation(simulation, animation, false, screen.Tile,
                RoomVisits.RenderTile(simulation, screen), screen.Id, 1);
            // Ticks until the change is complete, counted down on later calls.
            _changeTimer = humanoid.AnimationTicks(animation);
            _changeBack = ChangeBack.Changing;
            return;
        }
        if (--_changeTimer > 0)
            return;
        humanoid.ClearActionAnimation();
        FinishChangingBack(simulation, humanoid);
    }

    private void FinishChangingBack(Simulation simulation, Humanoid humanoid)
    {
        humanoid.Type = HumanoidType.Doctor;
        _changeBack = ChangeBack.None;
        _changeScreen = 0;
        // Walks on only when a resume tile is set and differs from where he stands.
        if (_changeResume is { } resume && resume != humanoid.Tile)
            humanoid.WalkTo(simulation, resume);
        _changeResume = null;
        if (_restAfterChange)
        {
            _restAfterChange = false;
            Staff.Tiredness.WantStaffRoom(simulation, humanoid);
        }
    }

    /// <summary>
    /// Returns false only when he is not changing and cannot start; the resume tile is cleared so
    /// he goes to rest rather than back to his task.
    /// </summary>
    internal bool ChangeBackBeforeRest(Simulation simulation, Humanoid humanoid)
    {
        if (_changeBack == ChangeBack.None && !StartChangingBack(simulation, humanoid, null))
            return false;
        _changeResume = null;
        _restAfterChange = true;
        return true;
    }

    /// <summary>
    /// The phase is set even without a table, so he still reaches OtAtTable. The room's staff
    /// member takes the table's use tile; others take its second-person tile.
    /// </summary>
    private void WalkToTablePlace(Simulation simulation, Humanoid humanoid, Room room)
    {
        Phase = DoctorPhase.OtWalkingToTable;
        if (RoomVisits.FindObject(simulation, room.Id, OperatingTable) is not { } table)
            return;
        humanoid.WalkTo(simulation, room.StaffId == humanoid.Id
            ? RoomVisits.UseTile(simulation, table)
            : RoomVisits.OperatingTableSlaveTile(simulation, table));
    }

    /// <summary>
    /// Requires a non-empty queue; callers check Count or have just filled it.
    /// </summary>
    private void PlayNext(Simulation simulation, Humanoid humanoid)
    {
        var animation = _sequence[0];
        _sequence.RemoveAt(0);
        humanoid.SetActionAnimation(simulation, animation, false,
            _sequenceTile, _sequenceDrawTile, _sequenceObject, 1);
        _sequenceTimer = humanoid.AnimationTicks(animation);
    }

    /// <summary>
    /// One round of the default routine: cabinet first when present, then the desk.
    /// </summary>
    private void StartCycle(Simulation simulation, Humanoid humanoid, Room room)
    {
        Use = null;
        var cabinet = RoomVisits.FindObject(simulation, room.Id, CabinetType);
        if (cabinet != null)
        {
            Phase = DoctorPhase.WalkingToCabinet;
            humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, cabinet));
        }
        else
            WalkToDesk(simulation, humanoid, room);
    }

    /// <summary>
    /// Brings a waiting doctor to the trolley once his room's patient has undressed.
    /// </summary>
    internal void OnPatientUndressed(Simulation simulation, Humanoid humanoid, Room room)
    {
        if (Phase == DoctorPhase.Waiting && RoomId == room.Id)
            WalkToTrolley(simulation, humanoid, room);
    }

    /// <summary>
    /// In a research room the examination ends with one meander before research resumes; elsewhere
    /// he waits, and a running shield use is interrupted so UsingShield sees Done.
    /// </summary>
    internal void OnExamined(Room room)
    {
        if (Phase == DoctorPhase.AtTrolley && RoomId == room.Id
            && string.Equals(room.RoomType, "research", StringComparison.Ordinal))
        {
            Use = null;
            Phase = DoctorPhase.ResearchMeandering;
            _researchMeanders = 1;
            Meander.Reset();
        }
        else if (Phase == DoctorPhase.AtTrolley && RoomId == room.Id)
            Wait();
        else if (Phase == DoctorPhase.UsingShield && RoomId == room.Id)
            Use?.Interrupt();
    }

    /// <summary>
    /// Starts the room's console only from the trolley, and only if the room type has a console and
    /// one is placed.
    /// </summary>
    internal void StartShield(Simulation simulation, Humanoid humanoid, Room room)
    {
        if (Phase != DoctorPhase.AtTrolley || RoomId != room.Id)
            return;
        if (RoomVisits.DoctorConsole(room.RoomType) is { } consoleType
            && RoomVisits.FindObject(simulation, room.Id, consoleType) is { } console)
        {
            Phase = DoctorPhase.UsingShield;
            Use = ObjectUse.Start(simulation, humanoid, console, true);
        }
    }

    /// <summary>
    /// True while the room's patient is walking to, undressing at, standing at or lying on the
    /// trolley.
    /// </summary>
    private static bool IsPatientComingToTrolley(Simulation simulation, Room room)
    {
        if (simulation.FindEntity(room.PatientId) is Humanoid humanoid
            && humanoid.Behaviour is PatientBehaviour patient)
            return patient.Phase is PatientPhase.WalkingToTrolley or PatientPhase.Undressing
                or PatientPhase.AtTrolley or PatientPhase.OnTrolley;
        return false;
    }

    private void Wait()
    {
        Use = null;
        Phase = DoctorPhase.Waiting;
        Meander.Reset();
    }

    private void WalkToTrolley(Simulation simulation, Humanoid humanoid, Room room)
    {
        Use = null;
        Phase = DoctorPhase.WalkingToTrolley;
        // With no doctor station he keeps the phase but does not move.
        if (RoomVisits.DoctorStation(simulation, room) is { } station)
            humanoid.WalkTo(simulation, station);
    }

    private void WalkToDesk(Simulation simulation, Humanoid humanoid, Room room)
    {
        Use = null;
        Phase = DoctorPhase.WalkingToDesk;
        // With no desk he keeps the WalkingToDesk phase, and the next Update restarts the cycle.
        var desk = RoomVisits.FindObject(simulation, room.Id, DeskType);
        if (desk != null)
            humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, desk));
    }

    /// <summary>
    /// Writes the newest format, field for field in the order ReadState reads it.
    /// </summary>
    protected override void WriteState(SimWriter writer)
    {
        // The order here must match ReadState exactly; the phase and change-back state are stored
        // as single bytes.
        writer.WriteByte((byte)Phase);
        writer.WriteInt32(RoomId);
        writer.WriteInt32(DeskUseTime);
        ObjectUse.WriteOptional(writer, Use);
        Meander.Write(writer);
        writer.WriteInt32(ResearchObjectId);
        writer.WriteInt32(_previousResearchObject);
        writer.WriteInt32(_researchRounds);
        writer.WriteInt32(_researchMeanders);
        writer.WriteInt32(_psychDuration);
        // The queue is saved as a count followed by id and length pairs.
        writer.WriteInt32(_sequence.Count);
        foreach (var animation in _sequence)
        {
            writer.WriteInt32(animation.Id);
            writer.WriteInt32(animation.Length);
        }
        writer.WriteInt32(_sequenceTimer);
        writer.WriteTile(_sequenceTile);
        writer.WriteTile(_sequenceDrawTile);
        writer.WriteInt32(_sequenceObject);
        writer.WriteInt32(TrainingObjectId);
        writer.WriteInt32(_nextAidId);
        writer.WriteBool(_projectorOn);
        writer.WriteByte((byte)_changeBack);
        writer.WriteInt32(_changeTimer);
        writer.WriteInt32(_changeScreen);
        // Nullable tiles are written as a flag followed by the tile only when present.
        writer.WriteBool(_changeResume is not null);
        if (_changeResume is { } resume)
            writer.WriteTile(resume);
        writer.WriteBool(_restAfterChange);
        writer.WriteBool(PendingMove is not null);
        if (PendingMove is { } move)
            writer.WriteTile(move);
    }

    /// <summary>
    /// Version 0 reads everything, like the highest versions; for lower versions, each block below
    /// is read only when reader.Version reaches its threshold, and skipped fields keep their
    /// defaults.
    /// </summary>
    internal static DoctorBehaviour ReadState(SimReader reader)
    {
        var doctor = new DoctorBehaviour
        {
            Phase = (DoctorPhase)reader.ReadByte(),
            RoomId = reader.ReadInt32(),
            DeskUseTime = reader.ReadInt32(),
            Use = ObjectUse.ReadOptional(reader),
            Meander = Meandering.Read(reader),
            ResearchObjectId = reader.ReadInt32(),
            _previousResearchObject = reader.ReadInt32(),
            _researchRounds = reader.ReadInt32(),
            _researchMeanders = reader.ReadInt32(),
            _psychDuration = reader.Version >= 60 || reader.Version == 0 ? reader.ReadInt32() : 0,
        };
        if (reader.Version >= 65 || reader.Version == 0)
        {
            // The count is read with 64 passed as its limit before the id and length pairs are
            // read back.
            var count = reader.ReadCount(64);
            for (var i = 0; i < count; i++)
                doctor._sequence.Add(new Definitions.AnimationRef(reader.ReadInt32(), reader.ReadInt32()));
            doctor._sequenceTimer = reader.ReadInt32();
            doctor._sequenceTile = reader.ReadTile();
            doctor._sequenceDrawTile = reader.ReadTile();
            doctor._sequenceObject = reader.ReadInt32();
        }
        if (reader.Version >= 70 || reader.Version == 0)
        {
            doctor.TrainingObjectId = reader.ReadInt32();
            if (reader.Version >= 111 || reader.Version == 0)
            {
                doctor._nextAidId = reader.ReadInt32();
                doctor._projectorOn = reader.ReadBool();
            }
            else
            {
                // Below version 111 the stored int is read and discarded so later fields stay
                // aligned, and the projector state is inferred from the lecture-related phases.
                reader.ReadInt32();
                doctor._projectorOn = doctor.Phase is DoctorPhase.Studying
                    or DoctorPhase.WalkingToProjector or DoctorPhase.Lecturing;
            }
        }
        if (reader.Version >= 82 || reader.Version == 0)
        {
            var changeBack = reader.ReadByte();
            // Bytes above Changing are rejected, since they match no ChangeBack value.
            if (changeBack > (byte)ChangeBack.Changing)
                throw new InvalidDataException($"Unknown change back {changeBack}.");
            doctor._changeBack = (ChangeBack)changeBack;
            doctor._changeTimer = reader.ReadInt32();
            doctor._changeScreen = reader.ReadInt32();
            doctor._changeResume = reader.ReadBool() ? reader.ReadTile() : null;
        }
        if (reader.Version >= 89 || reader.Version == 0)
            doctor._restAfterChange = reader.ReadBool();

        // The flag is read only for versions that wrote it; when false no tile follows.
        if ((reader.Version >= 99 || reader.Version == 0) && reader.ReadBool())
            doctor.PendingMove = reader.ReadTile();

        return doctor;
    }

    private enum ChangeBack : byte { None, Walking, Changing }
}
