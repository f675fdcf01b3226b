using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Staff;

/// <summary>
/// Staff tiredness: how rest-starved a member of staff has become. Thresholds are in
/// thousandths of full fatigue.
/// </summary>
public sealed record TirednessRules(
    int Tired,
    int VeryTired,
    int CrackUpTired,
    int NotTired = TirednessRules.UnsetNotTired)
{
    /// <summary>
    /// The "not tired" threshold used when none is given: 40%.
    /// </summary>
    public const int UnsetNotTired = 400;

    /// <summary>
    /// "Tired" at 60%, "very tired" at 70%, "crack up" at 80%; below 30% staff are not tired.
    /// </summary>
    public static readonly TirednessRules Default = new(
        Tired: 600,
        VeryTired: 700,
        CrackUpTired: 800,
        NotTired: 300);

    /// <summary>
    /// Offline no-rest rules: higher thresholds, "not tired" below 40%, and heavier work.
    /// </summary>
    public static readonly TirednessRules Unset = new(
        Tired: 800,
        VeryTired: 1200,
        CrackUpTired: 3000,
        NotTired: UnsetNotTired) { Rest = RestRules.Unset };

    /// <summary>Fatigue gained while working and recovered while resting.</summary>
    public RestRules Rest { get; init; } = RestRules.Default;

    /// <summary>
    /// Field order here is the save format; Read must consume fields in the same order, with
    /// NotTired and the rest rules last.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(Tired);
        writer.WriteInt32(VeryTired);
        writer.WriteInt32(CrackUpTired);
        writer.WriteInt32(NotTired);
        Rest.Write(writer);
    }

    /// <summary>
    /// Saves older than version 107 lack NotTired and get the default's 300, not UnsetNotTired.
    /// Saves older than 114 lack rest rules. Version 0 is treated as current and reads everything.
    /// </summary>
    internal static TirednessRules Read(SimReader reader)
    {
        int tired = reader.ReadInt32();
        int veryTired = reader.ReadInt32();
        int crackUpTired = reader.ReadInt32();

        // Constructor arguments are evaluated before the initializer, so NotTired is read before
        // the rest rules, matching Write.
        return new TirednessRules(
            tired,
            veryTired,
            crackUpTired,
            reader.Version is >= 107 or 0 ? reader.ReadInt32() : Default.NotTired)
        {
            Rest = reader.Version is >= 114 or 0 ? RestRules.Read(reader) : RestRules.Default,
        };
    }
}

/// <summary>Fatigue gained while working and recovered while resting.</summary>
public sealed record RestRules(
    int WorkLight,
    int RestStanding,
    int RestSofa,
    int RestGame,
    int RestSnooker,
    int RecoveryFactor,
    int RecoveryMinimum)
{
    /// <summary>Standard rules, also used for saved data that predates stored rest rules.</summary>
    public static readonly RestRules Default = new(1, 3, 8, 60, 40, 450, 3);

    /// <summary>
    /// No-rest cheat rules: work costs twice as much while all other data remains unchanged.
    /// </summary>
    public static readonly RestRules Unset = Default with { WorkLight = 2 };

    /// <summary>
    /// Recover more slowly once someone has become very tired, but never by less than
    /// <see cref="RecoveryMinimum"/>.
    /// </summary>
    public int Recovery(int value, int fatigue) =>
        fatigue <= RecoveryFactor ? value : Math.Max(RecoveryMinimum,
            value * RecoveryFactor / fatigue);

    /// <summary>
    /// Same order as Read below.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(WorkLight);
        writer.WriteInt32(RestStanding);
        writer.WriteInt32(RestSofa);
        writer.WriteInt32(RestGame);
        writer.WriteInt32(RestSnooker);
        writer.WriteInt32(RecoveryFactor);
        writer.WriteInt32(RecoveryMinimum);
    }

    /// <summary>
    /// Arguments are evaluated left to right, so the fields come back in the order Write stored
    /// them.
    /// </summary>
    internal static RestRules Read(SimReader reader) => new(
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32());
}

internal static class Tiredness
{
    internal const string StaffRoomType = "staff_room";

    /// <summary>
    /// Scale of the tiredness thresholds, and the one-in-this chance per round of cracking up.
    /// </summary>
    internal const int CrackUpChance = 1000;

    /// <summary>
    /// Must match Training.RoomType.
    /// </summary>
    private const string TrainingRoomType = "training";

    /// <summary>Frames spent on one resting step.</summary>
    internal const int RestFrames = 8;

    /// <summary>
    /// Run for every member of staff every round: builds fatigue from work and applies its
    /// effects on mood, sanity and speed.
    /// </summary>
    internal static void Modify(Simulation simulation, Humanoid humanoid)
    {
        TirednessRules rules = simulation.Rules.Tiredness;

        // Working outside the staff room adds fatigue, unless the no-rest cheat is on.
        Room? room = RoomOf(simulation, humanoid);
        bool inStaffRoom = room is { RoomType: StaffRoomType };

        // Idle staff and staff in a staff room gain nothing here, and nothing in this method
        // lowers fatigue.
        if (!inStaffRoom && !IsIdle(humanoid) && !HasNoRestCheat(simulation, humanoid))
        {
            // Decimal division keeps the fraction. WorkLight 1 adds 0.001 a round, so fresh staff
            // need 600 working rounds to reach the default "tired" of 600. Capped at 1.
            humanoid.Fatigue = Math.Min(
                humanoid.Fatigue + (decimal)rules.Rest.WorkLight / CrackUpChance,
                1m);
        }

        // Back to thousandths: fatigue 0.75 gives 750.
        decimal tired = humanoid.Fatigue * CrackUpChance;

        // Strictly above the threshold. Fatigue is capped at 1, which is 1000 here, so Unset's
        // CrackUpTired of 3000 is never exceeded.
        if (tired > rules.CrackUpTired)
        {
            Feelings.ChangeHappiness(simulation, humanoid, -0.01m);

            // One chance in 1000 per round while over the threshold.
            if (simulation.Random.Next(CrackUpChance) == 0)
            {
                CrackUp(humanoid);
            }
        }
        else if (tired < rules.NotTired)
        {
            Feelings.ChangeHappiness(simulation, humanoid, 0.01m);
        }

        // IsVeryTired is inclusive, so fatigue exactly at the threshold keeps the tired mood and
        // the crack-up.
        if (inStaffRoom && !IsVeryTired(simulation, humanoid.Fatigue))
        {
            // Rested enough: drop the tired mood and come round from a crack-up.
            humanoid.IsTiredMoodShown = false;
            ComeRound(humanoid);
        }

        // Speed is only recomputed between steps.
        if (!humanoid.IsStepping)
        {
            UpdateSpeed(simulation, humanoid);
        }
    }

    /// <summary>Length of one resting step: the rest frames at the person's frame speed.</summary>
    internal static int RestPeriod(Humanoid humanoid) => RestFrames * humanoid.FrameTicks;

    /// <summary>Behaviours that rest between jobs.</summary>
    internal static bool IsIdle(Humanoid humanoid) => humanoid.Behaviour switch
    {
        DoctorBehaviour { Phase: DoctorPhase.Idle } => true,
        NurseBehaviour { Phase: NursePhase.Idle, VaccinatePatientId: 0 } => true,
        HandymanBehaviour { Phase: HandymanPhase.Meandering } => true,
        _ => false,
    };

    /// <summary>
    /// A doctor crosses the line into insanity, still able to work. Other staff do not
    /// crack up.
    /// </summary>
    private static void CrackUp(Humanoid humanoid)
    {
        if (humanoid.IsCrazy)
        {
            return;
        }

        StaffProfile? profile = humanoid.Profile;

        if (profile is null || profile.Class != StaffClass.Doctor)
        {
            return;
        }

        // The crazy look is the profile's layer-5 value plus 4. ComeRound subtracts 4 from the
        // current layer, so the two must stay paired.
        humanoid.SetLayer(5, (byte)(profile.Layer5 + 4));
        humanoid.IsCrazy = true;
    }

    /// <summary>Undoes a crack-up.</summary>
    private static void ComeRound(Humanoid humanoid)
    {
        // The >= 5 check keeps the result at 1 or more. Below 4, the byte cast would wrap.
        if (humanoid.IsCrazy && humanoid.Layers[5] >= 5)
        {
            humanoid.SetLayer(5, (byte)(humanoid.Layers[5] - 4));
            humanoid.IsCrazy = false;
        }
    }

    /// <summary>
    /// Picks a walking speed from the cheat, the staff class, skill and tiredness.
    /// </summary>
    internal static void UpdateSpeed(Simulation simulation, Humanoid humanoid)
    {
        // Expects a staff profile; its members are read below without a null check.
        StaffProfile profile = humanoid.Profile;
        StaffRules staff = simulation.Rules.Staff;
        TirednessRules tiredness = simulation.Rules.Tiredness;
        decimal tired = humanoid.Fatigue * CrackUpChance;

        // factor becomes FrameTicks, the ticks per frame. A modifier of 4 marks fast, 8 normal and
        // 16 slow.
        int factor;
        int modifier;

        // The cheat overrides class, skill and tiredness.
        if (HasNoRestCheat(simulation, humanoid))
        {
            factor = 1;
            modifier = 4;
        }
        else if (profile.Class == StaffClass.Receptionist)
        {
            factor = 1;
            modifier = 8;
        }
        else if (profile.Skill <= staff.DoctorThreshold
                 || (profile.Class == StaffClass.Doctor && RoomOf(simulation, humanoid) is { RoomType: TrainingRoomType }))
        {
            // Staff of any class but receptionist at or below the doctor threshold, and doctors in
            // a training room, always walk slowly.
            factor = 2;
            modifier = 16;
        }
        else if (profile.Skill < staff.ConsultantThreshold)
        {
            // At this skill level, tiredness only moves staff from normal to slow.
            if (tired > tiredness.VeryTired)
            {
                factor = 2;
                modifier = 16;
            }
            else
            {
                factor = 1;
                modifier = 8;
            }
        }
        else if (tired > tiredness.CrackUpTired)
        {
            factor = 2;
            modifier = 16;
        }
        else if (tired > tiredness.VeryTired)
        {
            factor = 1;
            modifier = 8;
        }
        else
        {
            factor = 1;
            modifier = 4;
        }

        // FrameTicks also sets RestPeriod: a factor of 2 makes a rest step 16 ticks instead of 8.
        humanoid.FrameTicks = factor;
        humanoid.IsFast = modifier == 4;
        humanoid.IsSlow = modifier == 16;
    }

    /// <summary>
    /// An employer outside the hospital list counts as no cheat; the bounds check guards the index.
    /// </summary>
    private static bool HasNoRestCheat(Simulation simulation, Humanoid humanoid) =>
        humanoid.Employer >= 0 && humanoid.Employer < simulation.Hospitals.Count &&
        simulation.Hospitals[humanoid.Employer].ActiveCheats.HasFlag(ToggleCheats.NoRest);

    /// <summary>Whether the fatigue has reached the "very tired" threshold.</summary>
    internal static bool IsVeryTired(Simulation simulation, decimal fatigue) =>
        fatigue * CrackUpChance >= simulation.Rules.Tiredness.VeryTired;

    /// <summary>
    /// Inclusive: fatigue exactly at CrackUpTired counts.
    /// </summary>
    internal static bool IsCrackUpTired(Simulation simulation, decimal fatigue) =>
        fatigue * CrackUpChance >= simulation.Rules.Tiredness.CrackUpTired;

    /// <summary>
    /// A new staff room wakes anyone who was told there was nowhere to rest.
    /// </summary>
    internal static void OnRoomActivated(Simulation simulation, Room room)
    {
        if (room.RoomType != StaffRoomType)
        {
            return;
        }

        // Clears the flag for every staff member, whatever their employer, not just staff of the
        // room's owner.
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is Humanoid { Profile: not null } humanoid)
            {
                humanoid.WaitingForStaffRoom = false;
            }
        }
    }

    /// <summary>
    /// The employer's go-to-staff-room policy, or the rules' "tired" threshold for staff
    /// without an employer, converted to 0–1 fatigue.
    /// </summary>
    private static decimal GoToStaffRoom(Simulation simulation, Humanoid humanoid)
    {
        // Staff without a valid employer fall back to the rules' "tired" threshold: 600 by
        // default, which is 0.6.
        if (humanoid.Employer < 0 || humanoid.Employer >= simulation.Hospitals.Count)
        {
            return (decimal)simulation.Rules.Tiredness.Tired / CrackUpChance;
        }

        // The policy is in thousandths too: 650 means fatigue above 0.65.
        return (decimal)simulation.Hospitals[humanoid.Employer].Policies.GoToStaffRoom / CrackUpChance;
    }

    /// <summary>
    /// Shows the tired mood when very tired and sends the person to rest if needed.
    /// </summary>
    internal static void CheckIfNeedRest(Simulation simulation, Humanoid humanoid)
    {
        if (IsVeryTired(simulation, humanoid.Fatigue))
        {
            humanoid.IsTiredMoodShown = true;
        }

        // Called whether or not the mood is shown; WantStaffRoom applies its own threshold.
        WantStaffRoom(simulation, humanoid);
    }

    /// <summary>
    /// Leaves the current job and heads for the nearest active staff room, remembering
    /// where to return afterwards.
    /// </summary>
    internal static void WantStaffRoom(Simulation simulation, Humanoid humanoid)
    {
        // Fatigue must be strictly above the threshold.
        if (humanoid.Fatigue <= GoToStaffRoom(simulation, humanoid))
        {
            return;
        }

        // Waiting staff stay put until OnRoomActivated clears the flag.
        if (RoomOf(simulation, humanoid) is { RoomType: StaffRoomType } ||
            humanoid.WaitingForStaffRoom)
        {
            return;
        }

        if (!HasStaffRoom(simulation, humanoid.Employer))
        {
            // Later calls return at the check above until a staff room activates.
            humanoid.WaitingForStaffRoom = true;
            return;
        }

        // Already resting, or busy with work that may not be left: do nothing.
        if (humanoid.Behaviour is RestingBehaviour || !MayLeaveWork(simulation, humanoid))
        {
            return;
        }

        Room? staffRoom = NearestStaffRoom(simulation, humanoid);

        // HasStaffRoom ignores reachability, so this can still find none. The person then carries
        // on with no waiting flag set, and the next call tries again.
        if (staffRoom is null)
        {
            return;
        }

        // The parcel and return target are read from the current behaviour before it is replaced
        // below.
        int parcel = humanoid.Behaviour is HandymanBehaviour handyman ? handyman.Parcel : 0;
        RestReturn returnTo = humanoid.Behaviour switch
        {
            DoctorBehaviour d when simulation.FindEntity(d.RoomId) is Room work => work.RoomType switch
            {
                "research" => RestReturn.Research,
                TrainingRoomType => RestReturn.Training,
                _ => RestReturn.None,
            },
            NurseBehaviour => RestReturn.Ward,
            _ => RestReturn.None,
        };

        // A doctor already changing back, or a surgeon who must change first, rests later.
        if (humanoid.Behaviour is DoctorBehaviour { IsChangingBack: true } ||
            (humanoid.Type == HumanoidType.Surgeon &&
             humanoid.Behaviour is DoctorBehaviour coatChange &&
             coatChange.ChangeBackBeforeRest(simulation, humanoid)))
        {
            return;
        }

        // Nothing returns between here and the new behaviour, so staff are never detached without
        // being sent to rest.
        StaffEmployment.Detach(simulation, humanoid);

        // A surgeon goes to rest as an ordinary doctor.
        if (humanoid.Type == HumanoidType.Surgeon)
        {
            humanoid.Type = HumanoidType.Doctor;
        }

        humanoid.Behaviour = new RestingBehaviour(staffRoom.Id, parcel, returnTo);
    }

    /// <summary>Whether the current job may be left for a rest.</summary>
    private static bool MayLeaveWork(Simulation simulation, Humanoid humanoid)
    {
        // Behaviours not listed, and nurses who are vaccinating, get -1 and may not leave.
        int roomId = humanoid.Behaviour switch
        {
            DoctorBehaviour d => d.RoomId,
            NurseBehaviour { VaccinatePatientId: 0 } n => n.RoomId,
            HandymanBehaviour { Phase: HandymanPhase.Meandering } => 0,
            _ => -1,
        };

        if (roomId < 0)
        {
            return false;
        }

        // Leaving is allowed when the id is not a room, when the room is a ward, or when no
        // patient is in it.
        return simulation.FindEntity(roomId) is not Room room ||
               room.RoomType is "ward" || room.PatientId == 0;
    }

    /// <summary>The employer's active staff room nearest by path distance.</summary>
    private static Room? NearestStaffRoom(Simulation simulation, Humanoid humanoid)
    {
        Room? best = null;
        // Only read once best is set.
        int bestDistance = 0;

        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not Room room || !room.IsActive ||
                room.RoomType != StaffRoomType ||
                RoomVisits.Owner(simulation, room) != humanoid.Employer)
            {
                continue;
            }

            if (simulation.FindEntity(room.DoorId) is not RoomDoor door)
            {
                continue;
            }

            // Distance is measured from StepTarget, the tile being walked to. Unreachable rooms
            // give null and are skipped.
            if (simulation.Pathfinder.FindDistance(
                    simulation.Map,
                    humanoid.StepTarget,
                    door.InsideTile(room.Area)) is not { } steps)
            {
                continue;
            }

            // Strict comparison: on a tie, the room met first in entity order wins.
            if (best is null || steps < bestDistance)
            {
                best = room;
                bestDistance = steps;
            }
        }

        return best;
    }

    private static Room? RoomOf(Simulation simulation, Humanoid humanoid)
    {
        // A RoomId of 0 marks a tile outside any room.
        int roomId = simulation.Map[humanoid.Tile.X, humanoid.Tile.Y].RoomId;
        return roomId != 0 ? simulation.FindEntity(roomId) as Room : null;
    }

    /// <summary>Whether the player owns an active staff room.</summary>
    private static bool HasStaffRoom(Simulation simulation, int player)
    {
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is Room { IsActive: true, RoomType: StaffRoomType } room &&
                RoomVisits.Owner(simulation, room) == player)
            {
                return true;
            }
        }

        return false;
    }
}
