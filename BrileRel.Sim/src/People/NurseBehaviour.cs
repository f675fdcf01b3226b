/*
 * Runs a nurse each tick through a phase state machine, and steps a person through the use of a
 * placed object. NurseBehaviour.Update branches on Phase: idle meandering, a vaccination flow
 * started by StartVaccination, and room work that starts when GoToRoom sends her to a room. In
 * that room she either repeats a ward cycle of meanders and desk visits, or waits, walks to the
 * patient's object and treats through a MultiObjectUse, with the room callbacks moving her between
 * the waiting, walking and station phases. ObjectUse counts down a timer through the object's
 * animation phases, loops the in-use phase while it is prolonged, and puts the person back on a
 * stored tile when done. Both classes write their fields in a fixed order that the read methods
 * mirror, with version checks for older saves.
 */
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.People;

/// <summary>
/// The nurse: waits in her station, walks to a room that wants her, meanders there,
/// then tends to the waiting patients one at a time. She also vaccinates patients.
/// </summary>
public sealed class NurseBehaviour : HumanoidBehaviour, IRoomStaff
{
    public override BehaviourKind Kind => BehaviourKind.Nurse;
    public NursePhase Phase { get; private set; }
    /// <summary>
    /// Id of the assigned room, where 0 means none; IsFree needs both this to be 0 and Phase to be
    /// Idle.
    /// </summary>
    public int RoomId { get; private set; }
    /// <summary>
    /// Active treatment; it is set only by TryTreat and cleared when treatment finishes, when the
    /// room disappears or by AbortTreatment.
    /// </summary>
    public MultiObjectUse? Use { get; private set; }
    public int VaccinatePatientId { get; private set; }
    /// <summary>
    /// Ticks left in the Vaccinating phase; Vaccinate sets it to 5 on arrival.
    /// </summary>
    private int VaccinateTimer { get; set; }
    /// <summary>
    /// Init-only so ReadState can put in the meandering state it loaded.
    /// </summary>
    private Meandering Meander { get; init; } = new();
    public int WardDeskId { get; private set; }
    private ObjectUse? DeskUse { get; set; }
    /// <summary>
    /// The order of the checks matters: idle comes first, and vaccination is handled before the
    /// room lookup, so a vaccination goes on whatever RoomId holds.
    /// </summary>
    internal override void Update(Simulation simulation, Humanoid humanoid)
    {
        if (Phase == NursePhase.Idle)
        {
            if (!RoomVisits.SettleIdleStaff(simulation, humanoid))
            {
                // When SettleIdleStaff returns false the nurse meanders where she is.
                Meander.Update(simulation, humanoid, 0, null);
            }
            return;
        }
        if (Phase is NursePhase.WalkingToVaccinate or NursePhase.Vaccinating)
        {
            Vaccinate(simulation, humanoid);
            return;
        }
        // If the room entity is gone or is not a Room, she drops to idle and forgets the treatment
        // without calling Abort on it.
        if (simulation.FindEntity(RoomId) is not Room room)
        {
            Phase = NursePhase.Idle;
            RoomId = 0;
            Use = null;
            return;
        }
        switch (Phase)
        {
            case NursePhase.WalkingToRoom:
                // If her walk ended outside the room's area, she releases the room by clearing its
                // StaffId and goes idle.
                if (!room.Area.Contains(humanoid.Tile)) { room.StaffId = 0; RoomId = 0; Phase = NursePhase.Idle; return; }
                room.StaffPresent = true;
                RoomVisits.TryToFindNearbyPatients(simulation, room);
                // Ward rooms skip patient treatment and start the desk-checking cycle instead.
                if (string.Equals(room.RoomType, "ward", StringComparison.Ordinal))
                {
                    StartWardCycle(simulation);
                    return;
                }
                Wait();
                return;
            case NursePhase.WardMeandering:
            case NursePhase.WalkingToWardDesk:
            case NursePhase.UsingWardDesk:
                WardStep(simulation, humanoid, room);
                return;
            // These two walking phases move straight on; whether she actually reached the object
            // is checked again by the tile test in TryTreat.
            case NursePhase.WalkingToObject:
                Phase = NursePhase.Waiting;
                return;
            case NursePhase.WalkingToStation:
                Phase = NursePhase.AtStation;
                return;
            case NursePhase.AtStation:
                // While a patient is still at the station she stays put; OnExamined or an empty
                // room sends her back to waiting.
                if (room.PatientId == 0) Wait();
                return;
            case NursePhase.Waiting:
                // In a fracture clinic she only meanders, even when a patient is present, so
                // TryTreat is never reached there.
                if (room.PatientId == 0 || string.Equals(room.RoomType, "fracture_clinic", StringComparison.Ordinal))
                {
                    Meander.Update(simulation, humanoid, 0, null);
                }
                else
                {
                    TryTreat(simulation, humanoid, room);
                }
                return;
            case NursePhase.Treating:
                // A null Use counts as finished, so after AbortTreatment the next update runs the
                // normal completion path.
                if (Use is null || Use.Update(simulation, humanoid) == ObjectUseEvent.Done)
                {
                    Use = null; Wait();
                    // The patient is looked up from room.PatientId before DealtWithPatient is
                    // called on the room.
                    if (simulation.FindEntity(room.PatientId) is Humanoid patient)
                    {
                        BecomeStandard(simulation, patient);
                    }
                    RoomVisits.DealtWithPatient(simulation, room);
                }
                return;
        }
    }
    /// <summary>Transparent and invisible patients become standard patients once treated;
    /// invisible ones get random clothing layers.</summary>
    private static void BecomeStandard(Simulation simulation, Humanoid patient)
    {
        // Patient types not listed here keep their type and layers.
        switch (patient.Type)
        {
            case HumanoidType.InvisiblePatient:
                patient.Type = HumanoidType.StandardMalePatient;
                // Layer values are even numbers: trousers 2 to 10 (for example a roll of 3 gives
                // 6), tops 0 to 6, and shoes are fixed at 4.
                patient.SetLayer(HumanoidLayers.Trousers, (byte)(simulation.Random.NextInclusive(1, 5) * 2));
                patient.SetLayer(HumanoidLayers.Top, (byte)(simulation.Random.NextInclusive(0, 3) * 2));
                patient.SetLayer(HumanoidLayers.Shoes, 4);
                break;
            case HumanoidType.TransparentMalePatient: patient.Type = HumanoidType.StandardMalePatient; break;
            case HumanoidType.TransparentFemalePatient: patient.Type = HumanoidType.StandardFemalePatient; break;
        }
    }
    private void TryTreat(Simulation simulation, Humanoid humanoid, Room room)
    {
        // With no patient object in the room she simply stays Waiting and tries again on the next
        // update.
        RoomObject? examine = RoomVisits.PatientObject(simulation, room);
        if (examine is null) return;
        // If she is not on the object's use tile she walks there first; the next update returns
        // her to Waiting and this check runs again.
        if (humanoid.Tile != RoomVisits.UseTile(simulation, examine)) { WalkToObject(simulation, humanoid, room); return; }
        // Treatment waits until the room's patient has a PatientBehaviour that reports
        // IsReadyForStaff and has stopped moving.
        if (simulation.FindEntity(room.PatientId) is not Humanoid { Behaviour: PatientBehaviour { IsReadyForStaff: true } } patient || patient.IsMoving) return;
        // The animation profile for female patients is 0 or 4; for all others it is 0, 2 or 4.
        int profile = patient.Type is HumanoidType.StandardFemalePatient or HumanoidType.TransparentFemalePatient
            ? simulation.Random.NextInclusive(0, 1) * 4
            : simulation.Random.NextInclusive(0, 2) * 2;
        Use = MultiObjectUse.Start(simulation, humanoid, examine, patient, profile);
        // If the shared use cannot start, the patient is still counted as dealt with and the nurse
        // stays Waiting.
        if (Use is null) { RoomVisits.DealtWithPatient(simulation, room); return; }
        Phase = NursePhase.Treating;
    }
    internal void OnPatientEntered(Simulation simulation, Humanoid humanoid, Room room)
    {
        // This callback only acts for a nurse who is waiting in this same room.
        if (Phase == NursePhase.Waiting && RoomId == room.Id) WalkToObject(simulation, humanoid, room);
    }
    /// <summary>
    /// Resets the desk state and picks 4 to 10 meander steps before the first desk search.
    /// </summary>
    private void StartWardCycle(Simulation simulation)
    {
        DeskUse = null;
        WardDeskId = 0;
        Phase = NursePhase.WardMeandering;
        Meander.Reset();
        _wardMeanders = simulation.Random.NextInclusive(4, 10);
        _wardSecondMeander = false;
    }
    private void WardStep(Simulation simulation, Humanoid humanoid, Room room)
    {
        switch (Phase)
        {
            case NursePhase.WardMeandering:
                Meander.Update(simulation, humanoid, 0, () =>
                {
                    // Each callback use takes one off the counter; with a count of 4, the first
                    // three calls return false and the fourth goes on to the desk search.
                    if (--_wardMeanders > 0) return false;
                    // After the shorter second meander run ends, the whole cycle starts again
                    // instead of searching for a desk a second time.
                    if (_wardSecondMeander) { StartWardCycle(simulation); return true; }
                    RoomObject? desk = RoomVisits.FindFreeWardDesk(simulation, room, humanoid);
                    if (desk is not null)
                    {
                        WardDeskId = desk.Id;
                        // The number of in-use loops she will spend at the desk, 7 to 14.
                        _wardDeskRounds = simulation.Random.NextInclusive(7, 14);
                        Phase = NursePhase.WalkingToWardDesk;
                        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, desk));
                    }
                    else
                    {
                        // No free desk: she meanders 2 to 4 more steps, then the cycle restarts.
                        _wardSecondMeander = true;
                        _wardMeanders = simulation.Random.NextInclusive(2, 4);
                    }
                    return true;
                });
                return;
            case NursePhase.WalkingToWardDesk:
                // If the desk is gone or she did not end up on its use tile, the cycle restarts.
                if (simulation.FindEntity(WardDeskId) is RoomObject wardDesk && humanoid.Tile == RoomVisits.UseTile(simulation, wardDesk))
                {
                    Phase = NursePhase.UsingWardDesk;
                    DeskUse = ObjectUse.Start(simulation, humanoid, wardDesk);
                }
                else StartWardCycle(simulation);
                return;
            case NursePhase.UsingWardDesk:
                // A missing DeskUse is treated as Done, which restarts the cycle.
                switch (DeskUse?.Update(simulation, humanoid) ?? ObjectUseEvent.Done)
                {
                    case ObjectUseEvent.Loop:
                        // Each looped round uses up one desk round; at zero, Interrupt makes the
                        // current round end so the finish phases run and the use then reports
                        // Done.
                        if (--_wardDeskRounds <= 0) DeskUse!.Interrupt();
                        return;
                    case ObjectUseEvent.Done:
                        StartWardCycle(simulation);
                        return;
                }
                return;
        }
    }
    /// <summary>
    /// Weighted score: 0.7 times skill divided by 1000, plus 0.2 times the absence of fatigue, plus
    /// 0.1 times happiness. For example, skill 500, fatigue 0.5 and happiness 0.8 give 0.35 + 0.1 +
    /// 0.08 = 0.53; a missing profile counts as skill 0.
    /// </summary>
    internal static decimal ServiceQuality(Humanoid humanoid) =>
        0.7m * (humanoid.Profile?.Skill ?? 0) / 1000 +
        0.2m * (1 - humanoid.Fatigue) +
        0.1m * humanoid.Happiness;
    internal void OnPatientAtMachine(Simulation simulation, Humanoid humanoid, Room room)
    {
        // Once the patient is at the machine, a waiting nurse in this room walks to the examining
        // object's secondary use tile, and the next update makes that AtStation.
        if (Phase == NursePhase.Waiting && RoomId == room.Id &&
            RoomVisits.ExaminingObject(simulation, room) is { } examining)
        {
            Phase = NursePhase.WalkingToStation;
            humanoid.WalkTo(simulation, RoomVisits.SecondaryUseTile(simulation, examining));
        }
    }
    public bool IsAtStation => Phase == NursePhase.AtStation;
    /// <summary>
    /// Sends a nurse back to waiting once the examination ends, but only if she is at the station
    /// of this room.
    /// </summary>
    internal void OnExamined(Room room) { if (Phase == NursePhase.AtStation && RoomId == room.Id) Wait(); }
    /// <summary>
    /// Resetting the meander makes the next meandering start fresh.
    /// </summary>
    private void Wait() { Phase = NursePhase.Waiting; Meander.Reset(); }
    private void WalkToObject(Simulation simulation, Humanoid humanoid, Room room)
    {
        Phase = NursePhase.WalkingToObject;
        // If the room has no patient object she is not given a walk, and the next update just
        // returns her to Waiting.
        if (RoomVisits.PatientObject(simulation, room) is { } examine) humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, examine));
    }
    /// <summary>Walks to the given tile to vaccinate the named patient.</summary>
    internal void StartVaccination(Simulation simulation, Humanoid humanoid, Humanoid patient, Maps.TilePosition tile)
    {
        // RoomId is left as it is; EndVaccination later sets the phase to Idle.
        Meander.Reset();
        VaccinatePatientId = patient.Id;
        Phase = NursePhase.WalkingToVaccinate;
        humanoid.WalkTo(simulation, tile);
    }
    private void Vaccinate(Simulation simulation, Humanoid humanoid)
    {
        // She does nothing until her walk to the given tile ends.
        if (humanoid.IsMoving) return;
        // The vaccination ends without touching any patient claim if the target is gone, has no
        // patient behaviour or is already vaccinated.
        if (simulation.FindEntity(VaccinatePatientId) is not Humanoid
                { Behaviour: PatientBehaviour patient } target || patient.IsVaccinated)
        {
            EndVaccination(humanoid, null);
            return;
        }
        // Nurse and patient must be next to each other outdoors; if they are not, she gives up and
        // releases her claim on the patient.
        if (!Epidemics.AreNextToEachOtherOutside(simulation, humanoid, target))
        {
            EndVaccination(humanoid, patient);
            return;
        }
        // On the arrival tick she faces the patient and starts a 5-tick timer; the decrement then
        // runs 4, 3, 2, 1, 0, so the vaccination lands on the fifth update after arrival.
        if (Phase == NursePhase.WalkingToVaccinate)
        {
            Phase = NursePhase.Vaccinating;
            VaccinateTimer = 5;
            humanoid.FaceTowards(target.Tile);
            return;
        }
        if (--VaccinateTimer > 0) return;
        // The vaccination is credited only when the patient's HospitalPlayer is a valid index into
        // simulation.Hospitals; otherwise she just ends the vaccination.
        if (target.HospitalPlayer >= 0 && target.HospitalPlayer < simulation.Hospitals.Count)
        {
            Epidemics.Vaccinated(simulation, simulation.Hospitals[target.HospitalPlayer], patient);
        }
        EndVaccination(humanoid, patient);
    }
    private void EndVaccination(Humanoid humanoid, PatientBehaviour? patient)
    {
        // The patient's VaccinatingNurseId is cleared only if it still names this nurse, so a
        // claim held by another nurse is left alone.
        if (patient?.VaccinatingNurseId == humanoid.Id) patient.VaccinatingNurseId = 0;
        VaccinatePatientId = 0;
        VaccinateTimer = 0;
        Phase = NursePhase.Idle;
        Meander.Reset();
    }
    protected override void WriteState(SimWriter writer)
    {
        // The field order here must match ReadState exactly.
        writer.WriteByte((byte)Phase);
        writer.WriteInt32(RoomId);
        MultiObjectUse.WriteOptional(writer, Use);
        writer.WriteInt32(VaccinatePatientId);
        writer.WriteInt32(VaccinateTimer);
        Meander.Write(writer);
        writer.WriteInt32(WardDeskId);
        ObjectUse.WriteOptional(writer, DeskUse);
        writer.WriteInt32(_wardMeanders);
        writer.WriteInt32(_wardDeskRounds);
        writer.WriteBool(_wardSecondMeander);
    }
    /// <summary>
    /// Version 0 is treated like a current save; saves older than 61 lack the ward fields, which
    /// then keep their defaults, and the last line's &amp;&amp; skips ReadBool for those saves.
    /// </summary>
    internal static NurseBehaviour ReadState(SimReader reader) => new()
    {
        Phase = (NursePhase)reader.ReadByte(),
        RoomId = reader.ReadInt32(),
        Use = MultiObjectUse.ReadOptional(reader),
        VaccinatePatientId = reader.ReadInt32(),
        VaccinateTimer = reader.ReadInt32(),
        Meander = Meandering.Read(reader),
        // 61 added ward-checking staff behaviour.
        WardDeskId = reader.Version is >= 61 or 0 ? reader.ReadInt32() : 0,
        DeskUse = reader.Version is >= 61 or 0 ? ObjectUse.ReadOptional(reader) : null,
        _wardMeanders = reader.Version is >= 61 or 0 ? reader.ReadInt32() : 0,
        _wardDeskRounds = reader.Version is >= 61 or 0 ? reader.ReadInt32() : 0,
        _wardSecondMeander = reader.Version is >= 61 or 0 && reader.ReadBool(),
    };
    internal bool IsFree => Phase == NursePhase.Idle && RoomId == 0;
    // RoomVisits stays room-lifecycle logic; staff-specific walk-to-room/abort
    // behaviour lives here behind an interface so non-staff inhabitants are just
    // `not IRoomStaff` (no enum dispatch).
    void IRoomStaff.GoToRoom(Simulation simulation, Humanoid humanoid, Room room, Maps.TilePosition inside)
    {
        // The WalkingToRoom case in Update does the arrival check once the walk to the inside tile
        // completes.
        Meander.Reset();
        RoomId = room.Id;
        Phase = NursePhase.WalkingToRoom;
        humanoid.WalkTo(simulation, inside);
    }
    internal void AbortTreatment(Simulation simulation, Humanoid humanoid)
    {
        // Outside the Treating phase this does nothing; inside it, the phase stays Treating, so
        // the next Update finishes the patient as if the treatment had completed.
        if (Phase == NursePhase.Treating)
        {
            Use?.Abort(simulation, humanoid);
            Use = null;
        }
    }
    /// <summary>
    /// Meander steps left in the current ward run.
    /// </summary>
    private int _wardMeanders;
    /// <summary>
    /// Desk loops left before the desk use is interrupted.
    /// </summary>
    private int _wardDeskRounds;
    /// <summary>
    /// True during the fallback meander that follows a failed desk search.
    /// </summary>
    private bool _wardSecondMeander;
}

/// <summary>One placed object being used by a person. Deliberately small, but it
/// preserves the Begin/Begin2/InUse/Finish/Finish2 shape and the physical tile semantics.</summary>
public sealed class ObjectUse
{
    /// <summary>
    /// Private, so instances come only from Start and Read.
    /// </summary>
    private ObjectUse(int objectId, Maps.TilePosition oldTile)
    {
        ObjectId = objectId;
        OldTile = oldTile;
    }
    /// <summary>
    /// The object is looked up by id on each step, so a removed object is handled instead of held.
    /// </summary>
    public int ObjectId { get; }
    public ObjectUsePhase Phase { get; private set; }
    public int Timer { get; private set; }
    public bool StopRequested { get; private set; }
    /// <summary>
    /// Tile the person is put back on by Finish, and the step-out target for walk-in objects.
    /// </summary>
    public Maps.TilePosition OldTile { get; }
    /// <summary>
    /// Begin2 to Begin5, Finish2 to Finish5 and the walk phases do not count as using.
    /// </summary>
    public bool IsUsing => Phase is ObjectUsePhase.Begin or ObjectUsePhase.InUse or ObjectUsePhase.Finish;
    /// <summary>
    /// With prolonged false, StopRequested is set from the start, so the in-use phase plays once
    /// and does not loop.
    /// </summary>
    internal static ObjectUse? Start(Simulation simulation, Humanoid humanoid, RoomObject placed, bool prolonged = true, bool alwaysProlonged = false)
    {
        // OldTile is the object's tile plus the layout's finish offset if there is one, otherwise
        // the person's current tile. For example, an object at (10,4) with offset (0,1) gives
        // (10,5).
        var use = new ObjectUse(placed.Id, Layout(simulation, placed)?.FinishUsePosition is { } finish
            ? new Maps.TilePosition(placed.Tile.X + finish.dx, placed.Tile.Y + finish.dy) : humanoid.Tile)
        { StopRequested = !prolonged, AlwaysProlonged = alwaysProlonged };
        // Walk-in objects first step the person onto the object's tile; Begin is entered on the
        // next Advance.
        if (simulation.Content.FindObject(placed.ObjectType)?.WalkInToUse == true)
        {
            use.Phase = ObjectUsePhase.WalkIn;
            humanoid.RawStepTo(placed.Tile);
        }
        else
        {
            use.EnterPhase(simulation, humanoid, ObjectUsePhase.Begin);
        }
        return use;
    }
    internal void Interrupt()
    {
        StopRequested = true;
        // End the current in-use round on the next update.
        if (Phase == ObjectUsePhase.InUse) Timer = 1;
    }
    internal ObjectUseEvent Update(Simulation simulation, Humanoid humanoid)
    {
        bool wasDone = Phase == ObjectUsePhase.Done;
        ObjectUseEvent raw = Advance(simulation, humanoid);
        // Only the update that moves into Done reports the use to a machine object; if that use
        // despawns the person, None is returned instead of Done.
        if (!wasDone && Phase == ObjectUsePhase.Done
            && simulation.FindEntity(ObjectId) is RoomObject { Machine: not null } done)
        {
            Objects.Machines.Used(simulation, done, humanoid);
            if (humanoid.IsDespawning) return ObjectUseEvent.None;
        }
        return raw;
    }
    private ObjectUseEvent Advance(Simulation simulation, Humanoid humanoid)
    {
        switch (Phase)
        {
            case ObjectUsePhase.WalkIn:
                EnterPhase(simulation, humanoid, ObjectUsePhase.Begin);
                return ObjectUseEvent.None;
            // The step back out was started in EnterPhase, so this update finishes and reports
            // Done.
            case ObjectUsePhase.WalkOut:
                Finish(humanoid);
                return ObjectUseEvent.Done;
            case ObjectUsePhase.Done:
                return ObjectUseEvent.Done;
            default:
                // Timed phases count down; when the timer runs out, InUse repeats and reports Loop
                // while it is prolonged and not stopped, otherwise the next phase is entered.
                if (--Timer > 0) return ObjectUseEvent.None;
                if (Phase == ObjectUsePhase.InUse && IsProlonged(simulation, humanoid) && !StopRequested)
                {
                    EnterPhase(simulation, humanoid, ObjectUsePhase.InUse);
                    return ObjectUseEvent.Loop;
                }
                // Phase + 1 relies on the enum listing the phases in play order up to Done;
                // EnterPhase skips any phase that has no animation.
                EnterPhase(simulation, humanoid, Phase + 1);
                return Phase == ObjectUsePhase.Done ? ObjectUseEvent.Done : ObjectUseEvent.None;
        }
    }
    /// <summary>
    /// Loops forward through phases until one has an animation to play, a walk-out step starts or
    /// Done is reached; with the object gone, no phase plays, so the loop ends in Finish.
    /// </summary>
    private void EnterPhase(Simulation simulation, Humanoid humanoid, ObjectUsePhase phase)
    {
        var placed = simulation.FindEntity(ObjectId) as RoomObject;
        (Definitions.UseAnimations Animations, bool Flip)? usage = placed is null
            ? null : simulation.Content.FindObject(placed.ObjectType)?.Usage(placed.Orientation, humanoid.Type);
        while (true)
        {
            Phase = phase;
            // Only walk-in objects step back out; for other objects WalkOut turns straight into
            // Done.
            if (phase == ObjectUsePhase.WalkOut)
            {
                if (placed is not null && simulation.Content.FindObject(placed.ObjectType)?.WalkInToUse == true)
                {
                    humanoid.RawStepTo(OldTile);
                    return;
                }
                phase = ObjectUsePhase.Done;
            }
            if (phase == ObjectUsePhase.Done) { Finish(humanoid); return; }
            if (placed is not null && usage is var (animations, flip)
                && PickAnimation(simulation, animations, phase) is { } animation)
            {
                // Animations anchor at the object's cell unless the layout animates
                // from the use position, which then serves as both inputs.
                Definitions.ObjectOrientation? layout = Layout(simulation, placed);
                // Both the position and the attach point are OldTile when the layout animates from
                // the use position; otherwise the attach point is the object's tile plus any
                // render offset.
                Maps.TilePosition position = layout?.AnimateFromUsePosition == true ? OldTile : placed.Tile,
                    attach = layout?.AnimateFromUsePosition == true ? OldTile : layout?.RenderAttach is { } render
                        ? new(placed.Tile.X + render.dx, placed.Tile.Y + render.dy) : placed.Tile;
                // Passing 0 leaves the object drawn; passing its id hides it during the animation.
                int hiddenId = simulation.Content.FindObject(placed.ObjectType)?.VisibleWhileUsed == true ? 0 : placed.Id;
                // Finish phases flip again when the animations ask for it, so flip and FlipFinish
                // cancel out when both are set.
                bool flipped = flip ^ (phase == ObjectUsePhase.Finish && animations.FlipFinish);
                if (phase == ObjectUsePhase.InUse && animations.Morph is { } morph)
                {
                    humanoid.SetActionAnimation(simulation, animation, flipped, position, attach,
                        morph.ObjectVisible ? 0 : hiddenId, 1);
                    humanoid.SetMorph(morph.Into, flipped ^ morph.FlipInto, morph.Rounds);
                    // A morphing in-use phase lasts its rounds times the morph target's length;
                    // for example, 3 rounds of an 8-tick animation give 24 ticks.
                    Timer = morph.Rounds * humanoid.AnimationTicks(morph.Into);
                }
                else
                {
                    humanoid.SetActionAnimation(simulation, animation, flipped, position, attach, hiddenId, 1);
                    // The timer equals the animation length, so the phase ends when the animation
                    // ends.
                    Timer = humanoid.AnimationTicks(animation);
                }
                return;
            }
            phase++;
        }
    }
    private void Finish(Humanoid humanoid)
    {
        // Finish clears the action animation and puts the person back on OldTile, wherever the
        // animation left them.
        Phase = ObjectUsePhase.Done;
        humanoid.ClearActionAnimation();
        humanoid.PlaceAt(OldTile);
    }
    /// <summary>
    /// With several in-use animations one is chosen at random on each entry; an empty list yields
    /// null, so InUse is skipped.
    /// </summary>
    private static Definitions.AnimationRef? PickAnimation(Simulation simulation, Definitions.UseAnimations animations, ObjectUsePhase phase) =>
        phase switch
        {
            ObjectUsePhase.Begin => animations.Begin, ObjectUsePhase.Begin2 => animations.Begin2,
            ObjectUsePhase.Begin3 => animations.More?.Begin3, ObjectUsePhase.Begin4 => animations.More?.Begin4,
            ObjectUsePhase.Begin5 => animations.More?.Begin5,
            ObjectUsePhase.InUse when animations.InUse.Count == 1 => animations.InUse[0],
            ObjectUsePhase.InUse when animations.InUse.Count > 1 => animations.InUse[simulation.Random.Next(animations.InUse.Count)],
            ObjectUsePhase.Finish => animations.Finish, ObjectUsePhase.Finish2 => animations.Finish2,
            ObjectUsePhase.Finish3 => animations.More?.Finish3, ObjectUsePhase.Finish4 => animations.More?.Finish4,
            ObjectUsePhase.Finish5 => animations.More?.Finish5,
            _ => null,
        };
    /// <summary>When set, the in-use phase keeps looping whatever the object's animations are.</summary>
    private bool AlwaysProlonged { get; init; }
    private bool IsProlonged(Simulation simulation, Humanoid humanoid)
    {
        // AlwaysProlonged forces the loop even when the object is missing.
        if (AlwaysProlonged) return true;
        if (simulation.FindEntity(ObjectId) is not RoomObject placed) return false;
        (Definitions.UseAnimations Animations, bool Flip)? usage =
            simulation.Content.FindObject(placed.ObjectType)?.Usage(placed.Orientation, humanoid.Type);
        // Looping needs Begin, Finish and at least one in-use animation for this orientation and
        // person type.
        return usage is ({ Begin: not null, Finish: not null, InUse.Count: > 0 }, _);
    }
    private static Definitions.ObjectOrientation? Layout(Simulation simulation, RoomObject placed) =>
        simulation.Content.FindObject(placed.ObjectType)?.Orientations.GetValueOrDefault(placed.Orientation);
    internal void Write(SimWriter writer)
    {
        // The order must match Read; AlwaysProlonged is read back only for version 66 or later, or
        // 0.
        writer.WriteInt32(ObjectId);
        writer.WriteTile(OldTile);
        writer.WriteByte((byte)Phase);
        writer.WriteInt32(Timer);
        writer.WriteBool(StopRequested);
        writer.WriteBool(AlwaysProlonged);
    }
    internal static ObjectUse Read(SimReader reader) => new(reader.ReadInt32(), reader.ReadTile())
    {
        Phase = ReadPhase(reader),
        Timer = reader.ReadInt32(),
        StopRequested = reader.ReadBool(),
        AlwaysProlonged = reader.Version is >= 66 or 0 && reader.ReadBool(),
    };
    private static ObjectUsePhase ReadPhase(SimReader reader)
    {
        byte phase = reader.ReadByte();
        // Saves before version 64 had no Begin3-5 and Finish3-5 phases.
        if (reader.Version is not 0 and < 64) phase = phase switch
        {
            3 => (byte)ObjectUsePhase.InUse,
            4 => (byte)ObjectUsePhase.Finish,
            5 => (byte)ObjectUsePhase.Finish2,
            6 => (byte)ObjectUsePhase.WalkOut,
            7 => (byte)ObjectUsePhase.Done,
            _ => phase,
        };
        // Any value past Done throws rather than giving an undefined phase.
        return phase <= (byte)ObjectUsePhase.Done ? (ObjectUsePhase)phase
            : throw new InvalidDataException($"Unknown use phase {phase}.");
    }
    internal static void WriteOptional(SimWriter writer, ObjectUse? use)
    {
        // A presence flag comes before the body, and ReadOptional reads the same flag first.
        writer.WriteBool(use is not null);
        use?.Write(writer);
    }
    internal static ObjectUse? ReadOptional(SimReader reader) => reader.ReadBool() ? Read(reader) : null;
}
