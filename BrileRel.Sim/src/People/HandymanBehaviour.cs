using BrileRel.Sim.Definitions;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.People;

/// <summary>
/// The handyman's job. A handyman supplies his own work: he finds litter to sweep, plants in
/// need of watering and machines in need of repair on his employer's ground, walks to them and
/// takes care of them.
///
/// Each of those kinds of work has a priority (<see cref="Priority"/>) out of 1,000, which
/// decides which kind is tried first (<see cref="SearchForTask"/>). Each starts on a third;
/// <see cref="IncreasePriority"/> raises one at the others' expense and
/// <see cref="ImportShares"/> sets all three from percentage shares.
/// </summary>
public sealed class HandymanBehaviour : HumanoidBehaviour
{
    /// <summary>
    /// The priority each kind starts on: a third of <see cref="FullPriority"/>.
    /// </summary>
    private const int DefaultPriority = 333;

    /// <summary>
    /// How far <see cref="IncreasePriority"/> raises a kind's priority at a time.
    /// </summary>
    private const int PriorityStep = 100;

    /// <summary>
    /// The most of a raise the other kinds are spared in <see cref="IncreasePriority"/>.
    /// </summary>
    private const int SmallestDecrease = 50;

    /// <summary>
    /// Where a kind's priority stops; <see cref="IncreasePriority"/> never takes a kind past this,
    /// and a kind standing at it is the only one <see cref="SearchForTask"/> looks for.
    /// </summary>
    private const int FullPriority = 1000;

    /// <summary>
    /// A task this close, in path steps, is taken by <see cref="FindTask"/> at once without
    /// looking any further.
    /// </summary>
    private const int ThresholdForStopping = 3;

    /// <summary>
    /// Ticks left in the current animation before he moves on to the next step.
    /// </summary>
    private int _timer;

    /// <summary>
    /// Where the current sweeping, watering or repairing sequence is.
    /// </summary>
    private int _stage;

    /// <summary>
    /// How many more times the in-use repair animation plays before the finish.
    /// </summary>
    private int _rounds;


    public override BehaviourKind Kind => BehaviourKind.Handyman;

    /// <summary>
    /// The parcel this handyman is restricted to, or 0 when he works anywhere.
    /// </summary>
    public int Parcel { get; internal set; }


    /// <summary>
    /// What a kind of work's priority is worth right now, out of 1,000.
    /// </summary>
    /// <param name="type">Which kind of work's priority to ask about.</param>
    public int Priority(HandymanTaskType type) => type switch
    {
        HandymanTaskType.Cleaning => CleaningPriority,
        HandymanTaskType.Watering => WateringPriority,
        _ => RepairingPriority,
    };

    /// <summary>
    /// The cleaning priority (0 to 1,000). Starts out at <see cref="DefaultPriority"/>.
    /// </summary>
    public int CleaningPriority { get; private set; } = DefaultPriority;

    /// <summary>The watering priority.</summary>
    public int WateringPriority { get; private set; } = DefaultPriority;

    /// <summary>The repairing priority.</summary>
    public int RepairingPriority { get; private set; } = DefaultPriority;

    /// <summary>
    /// Points more of his time at one kind of work: that kind's priority goes up a
    /// <see cref="PriorityStep"/> (to no more than <see cref="FullPriority"/>), and the other
    /// kinds each lose that step less the smaller of <see cref="SmallestDecrease"/> and their
    /// lowest priority, never going below zero. A kind that reaches <see cref="FullPriority"/>
    /// takes everything the others have.
    /// </summary>
    internal void IncreasePriority(HandymanTaskType increased)
    {
        // Worked example from equal thirds, raising cleaning: cleaning goes from 333 to 433,
        // smallest is min(50, 333, 333) = 50, so watering and repairing each lose 100 - 50 = 50
        // and end on 283, keeping the total at 999.
        var decrease = PriorityStep;
        var smallest = SmallestDecrease;
        foreach (var kind in Enum.GetValues<HandymanTaskType>())
        {
            if (kind == increased)
            {
                SetPriority(kind, Math.Min(FullPriority, Priority(kind) + decrease));
                // Reaching the cap makes the others' loss 2,000 less their smallest, which takes
                // them to zero: from 950/25/25, cleaning becomes 1,000 and the others each lose
                // 1,975.
                if (Priority(kind) == FullPriority)
                    decrease = 2 * FullPriority;
            }
            else
            {
                // The smallest is taken from the other kinds before any of them changes, so a kind
                // already at zero makes the others lose the full step.
                smallest = Math.Min(smallest, Priority(kind));
            }
        }
        var givenUp = decrease - smallest;
        foreach (var kind in Enum.GetValues<HandymanTaskType>())
        {
            if (kind != increased)
                SetPriority(kind, Math.Max(0, Priority(kind) - givenUp));
        }
    }

    /// <summary>
    /// Sets the three priorities from percentage shares. A split with a negative share, or whose
    /// shares don't add up to between 1 and 100, is ignored and the priorities stay as they are.
    /// </summary>
    /// <param name="cleaning">The cleaning share's percentage.</param>
    /// <param name="watering">The watering share's percentage.</param>
    /// <param name="repairing">The repairing share's percentage.</param>
    internal void ImportShares(int cleaning, int watering, int repairing)
    {
        // Shares map straight onto priorities, rounding down: 25/25/50 gives 250/250/500, and
        // 33/33/33 gives 330/330/330.
        if (cleaning < 0 || watering < 0 || repairing < 0 || cleaning + watering + repairing is < 1 or > 100)
            return;
        // Shares adding up to less than 100 leave the priorities short of 1,000; the rolls in
        // SearchForTask that land past cleaning and watering then fall to repairing.
        CleaningPriority = cleaning * FullPriority / 100;
        WateringPriority = watering * FullPriority / 100;
        RepairingPriority = repairing * FullPriority / 100;
    }

    /// <summary>
    /// Writes one kind's priority - kept as a switch rather than three hand-written sets so
    /// <see cref="HandymanTaskType"/> stays the only thing naming the kinds of his work.
    /// </summary>
    private void SetPriority(HandymanTaskType type, int value)
    {
        switch (type)
        {
            case HandymanTaskType.Cleaning: CleaningPriority = value; break;
            case HandymanTaskType.Watering: WateringPriority = value; break;
            default: RepairingPriority = value; break;
        }
    }

    public HandymanPhase Phase { get; private set; } = HandymanPhase.Meandering;

    /// <summary>
    /// The id of whatever work he's gone to or doing: a litter (sweeping), a plant (watering),
    /// or a machine (repairing) - whichever <see cref="Phase"/> names; 0 while meandering.
    /// </summary>
    public int TargetId { get; private set; }

    /// <summary>
    /// Called once a tick; each phase either counts down its animation or re-checks its target and
    /// moves on.
    /// </summary>
    internal override void Update(Simulation simulation, Humanoid humanoid)
    {
        switch (Phase)
        {
            case HandymanPhase.Meandering:
                // he only looks for work outdoors, at the start of a meandering round
                var indoors = RoomAt(simulation, humanoid.Tile) != 0;
                // A task found here takes the place of this tick's meander step.
                if (!indoors && Meander.AtRoundStart && SearchForTask(simulation, humanoid)) return;
                // Indoors he meanders with no parcel restriction (0); outdoors he keeps to his own
                // parcel.
                Meander.Update(simulation, humanoid, indoors ? 0 : Parcel);
                return;
            case HandymanPhase.WalkingToLitter:
                // He has to stand on the litter's own tile to sweep it.
                if (simulation.FindEntity(TargetId) is not Litter litter || litter.IsRemoved
                    || humanoid.Tile != litter.Tile)
                {
                    // the litter has gone while he walked there, or he didn't arrive on it
                    AnswerCall(simulation, humanoid);
                    return;
                }
                Phase = HandymanPhase.Sweeping;
                _stage = 0;
                // SweepStep starts at stage 1 once this broom-out animation's ticks have run out.
                _timer = humanoid.AnimationTicks(TakeBroomOut);
                humanoid.SetActionAnimation(simulation, TakeBroomOut, false, humanoid.Tile, humanoid.Tile);
                return;
            case HandymanPhase.Sweeping:
                // Pre-decrement: a timer set to N moves on during the Nth update after it was set.
                if (--_timer > 0) return;
                SweepStep(simulation, humanoid);
                return;
            case HandymanPhase.WalkingToPlant:
                // Beside means orthogonally next to the plant (IsNextTo); a diagonal neighbour
                // doesn't count.
                if (simulation.FindEntity(TargetId) is not RoomObject plant || plant.Plant == null
                    || !IsNextTo(humanoid.Tile, plant.Tile))
                {
                    // the plant has gone, or he didn't end up beside it
                    AnswerCall(simulation, humanoid);
                    return;
                }
                StartWatering(simulation, humanoid, plant);
                return;
            case HandymanPhase.Watering:
                if (--_timer > 0) return;
                WaterStep(simulation, humanoid);
                return;
            case HandymanPhase.LeavingRoom:
                Phase = HandymanPhase.Meandering;
                Meander.Reset();
                return;
            case HandymanPhase.WalkingToMachine:
            case HandymanPhase.WaitingToRepair:
            case HandymanPhase.GoingToRepair:
                // Re-checked every tick: the machine could be destroyed, its room crashed, or
                // its repair tile lost while he's still walking or waiting, each of which drops
                // him back to looking for work.
                if (simulation.FindEntity(TargetId) is not RoomObject repaired || repaired.Machine == null
                    || repaired.IsDestroyed
                    || simulation.FindEntity(repaired.RoomId) is not Room reachRoom
                    || reachRoom.IsCrashed || RepairTile(simulation, repaired) is not { } reachTarget)
                {
                    AnswerCall(simulation, humanoid);
                    return;
                }
                // Once GoingToRepair, ReadyForRepair isn't asked again: a leaving patient lets him
                // walk in, but on the tile he starts only when the room has no patient at all and
                // the machine is free; otherwise he stays on the tile in GoingToRepair.
                if (Phase == HandymanPhase.GoingToRepair
                    || ReadyForRepair(simulation, reachRoom, repaired, humanoid))
                {
                    if (humanoid.Tile == reachTarget)
                    {
                        if (reachRoom.PatientId == 0 && !RoomVisits.IsObjectBusy(simulation,
                            repaired, humanoid))
                            StartRepair(simulation, humanoid);
                        else
                            Phase = HandymanPhase.GoingToRepair;
                        return;
                    }
                    // The walk is issued again every tick he isn't on the tile yet; a walk that
                    // can't be made drops the task.
                    if (!humanoid.WalkTo(simulation, reachTarget))
                    {
                        AnswerCall(simulation, humanoid);
                        return;
                    }
                    Phase = HandymanPhase.GoingToRepair;
                    return;
                }
                // Meander is reset only on entering WaitingToRepair, so later waiting ticks carry
                // on the same meander.
                if (Phase == HandymanPhase.WalkingToMachine)
                {
                    Phase = HandymanPhase.WaitingToRepair;
                    Meander.Reset();
                }
                // While waiting he may meander anywhere (0), not just his parcel.
                Meander.Update(simulation, humanoid, 0);
                return;
            case HandymanPhase.Repairing:
                if (--_timer > 0) return;
                RepairStep(simulation, humanoid);
                return;
        }
    }

    /// <summary>
    /// Whether he may go ahead with the repair: no patient in the room other than one who is
    /// leaving it, and nobody else busy with the machine.
    /// </summary>
    private static bool ReadyForRepair(Simulation simulation, Room room, RoomObject machine, Humanoid humanoid)
    {
        if (room.PatientId != 0)
        {
            // A patient blocks the repair unless he's a humanoid with PatientBehaviour in
            // LeavingRoom; a patient id that finds no such entity blocks it too.
            if (simulation.FindEntity(room.PatientId) is not Humanoid { Behaviour: PatientBehaviour { Phase: PatientPhase.LeavingRoom } })
                return false;
        }
        return !RoomVisits.IsObjectBusy(simulation, machine, humanoid);
    }

    /// <summary>
    /// The floor tile a handyman stands on to repair a machine: its usage tile when the
    /// definition lists no handyman positions for its orientation, the only one when it lists
    /// one, otherwise the first on the map inside the machine's room with a path to the usage
    /// tile; null when none qualifies or the definition is missing.
    /// </summary>
    internal static TilePosition? RepairTile(Simulation simulation, RoomObject machine)
    {
        var definition = simulation.Content.FindObject(machine.ObjectType);
        if (definition == null || !definition.Orientations.TryGetValue(machine.Orientation, out var placement)) return null;
        var fallback = new TilePosition(machine.Tile.X + placement.Use.Item1, machine.Tile.Y + placement.Use.Item2);
        var handymanPositions = definition.Machine?.HandymanPositions?.GetValueOrDefault(machine.Orientation);
        if (handymanPositions is not { Count: > 0 }) return fallback;
        // A single listed position is used without the map, room and path checks that several
        // positions get.
        if (handymanPositions.Count == 1)
            return new TilePosition(machine.Tile.X + handymanPositions[0].Item1, machine.Tile.Y + handymanPositions[0].Item2);
        foreach (var (x, y) in handymanPositions)
        {
            var candidate = new TilePosition(machine.Tile.X + x, machine.Tile.Y + y);
            if (simulation.Map.Contains(candidate.X, candidate.Y) && RoomAt(simulation, candidate) == machine.RoomId
                && simulation.Pathfinder.FindDistance(simulation.Map, candidate, fallback) != null)
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// Starts the repair: the machine's repair series are played in turn, skipping any that
    /// has no animation, and the machine is repaired once the last has finished.
    /// </summary>
    private void StartRepair(Simulation simulation, Humanoid humanoid)
    {
        // _stage starts at -1 so the first RepairStep advances it to 0, the Begin animation.
        Phase = HandymanPhase.Repairing;
        _stage = -1;
        _rounds = 0;
        RepairStep(simulation, humanoid);
    }

    private void RepairStep(Simulation simulation, Humanoid humanoid)
    {
        // Checked again before every animation, since the machine, its definition or its
        // orientation's placement may have gone by the time one ends.
        if (simulation.FindEntity(TargetId) is not RoomObject { Machine: not null } machine || machine.IsDestroyed
            || simulation.Content.FindObject(machine.ObjectType) is not { } definition
            || definition.Machine is not { } machineDefinition
            || !definition.Orientations.TryGetValue(machine.Orientation, out var placement))
        {
            humanoid.ClearActionAnimation();
            AnswerCall(simulation, humanoid);
            return;
        }
        var series = machineDefinition.Repair;
        AnimationRef? animation = null;
        // Stages 0 to 4 are Begin, Begin2, InUse, Finish and Finish2; a null animation falls
        // through to the next stage within the same call, and reaching stage 4 with nothing to
        // play finishes the repair.
        while (animation == null && _stage < 4)
        {
            // Repeats of InUse keep _stage at 2 and use up _rounds before Finish.
            if (_stage == 2 && _rounds > 0)
            {
                _rounds--;
                animation = PickInUse(simulation, series);
                break;
            }
            _stage++;
            switch (_stage)
            {
                case 0: animation = series.Begin; break;
                case 1: animation = series.Begin2; break;
                case 2:
                    // the "in use" animation is played at least once, and repeated until it
                    // has run about 20 animation ticks
                    if (series.InUse.Count > 0)
                    {
                        animation = PickInUse(simulation, series);
                        var span = ((AnimationRef)animation).Length;
                        // _rounds counts plays after the first, rounding 20 ticks up to whole
                        // plays: a 6-tick animation gives (20 + 5) / 6 - 1 = 3 repeats, so four
                        // plays and 24 ticks; one of 20 ticks or more, or of length 0, gives none.
                        _rounds = span > 0 ? (20 + span - 1) / span - 1 : 0;
                    }
                    break;
                case 3: animation = series.Finish; break;
                case 4: animation = series.Finish2; break;
            }
        }
        if (animation is { } first)
        {
            var offset = machineDefinition.HandymanOffsets?.GetValueOrDefault(machine.Orientation) ?? default;
            TilePosition visualTile, attachmentTile;
            // The offset is added to his own tile when the placement animates from the use
            // position; otherwise it's added to the machine's tile, with the render attachment on
            // top for the attachment tile.
            if (placement.AnimateFromUsePosition)
            {
                visualTile = new TilePosition(humanoid.Tile.X + offset.Item1, humanoid.Tile.Y + offset.Item2);
                attachmentTile = visualTile;
            }
            else
            {
                visualTile = new TilePosition(machine.Tile.X + offset.Item1, machine.Tile.Y + offset.Item2);
                attachmentTile = new TilePosition(machine.Tile.X + placement.RenderAttach.Item1 + offset.Item1,
                    machine.Tile.Y + placement.RenderAttach.Item2 + offset.Item2);
            }
            var vertical = machine.Orientation is Direction.East or Direction.West;
            // a machine that isn't visible while used is hidden behind the animation
            var machineId = definition.VisibleWhileUsed ? 0 : machine.Id;
            humanoid.SetActionAnimation(simulation, first, vertical, visualTile, attachmentTile, machineId);
            _timer = humanoid.AnimationTicks(first);
            return;
        }
        // Finished: the machine is repaired once the last animation has played.
        humanoid.ClearActionAnimation();
        Objects.Machines.Repaired(simulation, machine);
        TargetId = 0;
        AnswerCall(simulation, humanoid);
    }

    /// <summary>
    /// With only one in-use animation no random number is drawn, so the simulation's random
    /// sequence isn't advanced.
    /// </summary>
    private static AnimationRef PickInUse(Simulation simulation, UseAnimations repair)
        => repair.InUse.Count == 1 ? repair.InUse[0] : repair.InUse[simulation.Random.Next(repair.InUse.Count)];

    // the sweep: take the broom out (once, when the walk ends), then sweep twice, removing the
    // litter after the first, and look for more work after the second.
    private void SweepStep(Simulation simulation, Humanoid humanoid)
    {
        _stage++;
        switch (_stage)
        {
            case 1:
                humanoid.SetActionAnimation(simulation, Sweep, false, humanoid.Tile, humanoid.Tile);
                // Each sweeping stage lasts two plays of Sweep, so the litter goes halfway through
                // the sweeping.
                _timer = humanoid.AnimationTicks(Sweep) * 2;
                break;
            case 2:
                if (simulation.FindEntity(TargetId) is Litter litter) litter.Remove();
                // With TargetId cleared, the last stage is no longer tied to this litter.
                TargetId = 0;
                _timer = humanoid.AnimationTicks(Sweep) * 2;
                break;
            default:
                humanoid.ClearActionAnimation();
                AnswerCall(simulation, humanoid);
                break;
        }
    }

    // watering: a beginning animation, then the watering itself.
    private void StartWatering(Simulation simulation, Humanoid humanoid, RoomObject plant)
    {
        // The plant is credited and restored before either animation plays; WaterStep never
        // touches the plant again.
        PlantCare.OnWatered(simulation, plant);
        plant.Plant!.Restore();
        Phase = HandymanPhase.Watering;
        _stage = 0;
        // he turns to face the plant first
        humanoid.FaceTowards(plant.Tile);
        // The facing set by FaceTowards decides which animation plays and whether it's mirrored.
        var (animation, across) = WaterAnimation(humanoid.Facing, begin: true);
        _timer = humanoid.AnimationTicks(animation);
        var dustTile = humanoid.Tile;
        humanoid.SetActionAnimation(simulation, animation, across, dustTile, dustTile);
    }

    private void WaterStep(Simulation simulation, Humanoid humanoid)
    {
        _stage++;
        if (_stage == 1)
        {
            var (animation, across) = WaterAnimation(humanoid.Facing, begin: false);
            _timer = humanoid.AnimationTicks(animation);
            var dustTile = humanoid.Tile;
            humanoid.SetActionAnimation(simulation, animation, across, dustTile, dustTile);
            return;
        }
        humanoid.ClearActionAnimation();
        TargetId = 0;
        AnswerCall(simulation, humanoid);
    }

    private static (AnimationRef Animation, bool Across) WaterAnimation(Direction facing, bool begin) => facing switch
    {
        // West and the rest mirror the North and East animations.
        Direction.North => (begin ? WaterBeginNorth : WaterNorth, false),
        Direction.West => (begin ? WaterBeginNorth : WaterNorth, true),
        Direction.East => (begin ? WaterBeginEast : WaterEast, false),
        _ => (begin ? WaterBeginEast : WaterEast, true),
    };

    // ---- the search ---------------------------------------------

    /// <summary>
    /// Done with (or kept from) his work: goes back to meandering and searches for a new task
    /// (<see cref="SearchForTask"/>); if none is found and he's inside a room, walks out of it.
    /// </summary>
    private void AnswerCall(Simulation simulation, Humanoid humanoid)
    {
        TargetId = 0;
        Phase = HandymanPhase.Meandering;
        Meander.Reset();
        // Searching before leaving lets a handyman go straight from one room's work to the next
        // task.
        if (SearchForTask(simulation, humanoid)) return;
        if (simulation.FindEntity(RoomAt(simulation, humanoid.Tile)) is not Room room) return;
        // With no door, or no walk to the outside tile, he stays meandering where he is.
        if (simulation.FindEntity(room.DoorId) is RoomDoor door
            && humanoid.WalkTo(simulation, RoomVisits.OutsideTile(room, door)))
            Phase = HandymanPhase.LeavingRoom;
    }

    /// <summary>
    /// Another handyman has taken his task over: stops walking and looks for something else.
    /// </summary>
    private void Release(Simulation simulation, Humanoid humanoid)
    {
        // He's stopped first because the taken-over handyman is always mid-walk (AssignedHandyman
        // only finds walking phases).
        humanoid.StopWalking();
        AnswerCall(simulation, humanoid);
    }

    /// <summary>
    /// Looks for work and sets off to it. One roll out of 1,000 against the priorities picks the
    /// kind tried first; a kind at <see cref="FullPriority"/> is the only one tried. Otherwise a
    /// second roll, weighted by the other two priorities, picks which of them is tried next, and
    /// the last is tried only when its priority is above zero.
    /// </summary>
    private bool SearchForTask(Simulation simulation, Humanoid humanoid)
    {
        var roll = simulation.Random.Next(FullPriority);
        HandymanTaskType first, second, third;
        // The roll runs 0 to 999: below cleaning picks cleaning, below cleaning plus watering
        // picks watering, and the rest, including any part of 1,000 the priorities don't cover,
        // picks repairing.
        if (roll < CleaningPriority)
        {
            first = HandymanTaskType.Cleaning;
            second = HandymanTaskType.Watering;
            third = HandymanTaskType.Repairing;
        }
        else if (roll < CleaningPriority + WateringPriority)
        {
            first = HandymanTaskType.Watering;
            second = HandymanTaskType.Cleaning;
            third = HandymanTaskType.Repairing;
        }
        else
        {
            first = HandymanTaskType.Repairing;
            second = HandymanTaskType.Watering;
            third = HandymanTaskType.Cleaning;
        }
        if (FindTask(simulation, humanoid, first) is { } task) return Assign(simulation, humanoid, task);
        // already full-time on that kind: nothing else is looked for
        if (Priority(first) >= FullPriority) return false;
        var tiebreak = Priority(second) + Priority(third);
        // Orders the other two: a draw from 0 to a tenth of their sum that beats a tenth of the
        // second's priority swaps them. From 333 and 333 the draw is over 0 to 66 and swaps above
        // 33.
        if (simulation.Random.NextInclusive(0, tiebreak / 10) > Priority(second) / 10) (second, third) = (third, second);
        if (FindTask(simulation, humanoid, second) is { } other) return Assign(simulation, humanoid, other);
        if (Priority(third) > 0 && FindTask(simulation, humanoid, third) is { } last) return Assign(simulation, humanoid, last);
        return false;
    }

    /// <summary>
    /// The most urgent, then nearest, reachable piece of one kind of work in his parcel, or none.
    /// A task within <see cref="ThresholdForStopping"/> steps is taken at once, and one another
    /// handyman is already walking to is only taken over when he'd get there clearly sooner.
    /// </summary>
    private static HandymanTask? FindTask(Simulation simulation, Humanoid humanoid, HandymanTaskType type)
    {
        // a consultant's distance counts for half, a junior's for double
        var prizeRatio = humanoid.Profile is { IsConsultant: true } ? 0.5m : humanoid.Profile is { IsJunior: true } ? 2m : 1m;
        HandymanTask? chosen = null;
        decimal chosenDistance = 0;
        var chosenPriority = 0;
        foreach (var task in Tasks(simulation, humanoid, type))
        {
            // A task less urgent than the one in hand is dropped before any path is searched for.
            if (chosen != null && task.Priority < chosenPriority) continue;
            var pathfinder = simulation.Pathfinder;
            var map = simulation.Map;
            var parcel = map[task.Tile.X, task.Tile.Y].Parcel;
            // a handyman restricted to one parcel only works there
            if (((HandymanBehaviour)humanoid.Behaviour!).Parcel is not 0 and var broomParcel && broomParcel != parcel)
                continue;
            var steps = pathfinder.FindDistance(map, humanoid.StepTarget, task.Tile);
            if (steps == null) continue;
            var distance = (decimal)steps.Value;
            if (AssignedHandyman(simulation, task.Target.Id, humanoid) is { } other)
            {
                // another handyman's already on it: take it over only if he'd take longer to
                // get there than this one
                if (pathfinder.FindDistance(map, other.StepTarget, task.Tile) is { } otherDistance)
                {
                    var weigh = (decimal)otherDistance;
                    var otherProfile = other.Profile;
                    if (otherProfile is { IsConsultant: true }) weigh /= 2;
                    else if (otherProfile is { IsJunior: true }) weigh *= 2;
                    // Worked example, both ordinary: 10 steps away, he takes the task over only
                    // when the other is at least 15 away; a consultant 10 away needs the other at
                    // least 10 away. When the other has no path to it, the task stays open to this
                    // one.
                    if (distance * prizeRatio + 5 > weigh) continue;
                }
            }
            // A task replaces the one in hand when it's more urgent or nearer; the check above
            // already ensures it's at least as urgent.
            if (chosen == null || chosenPriority < task.Priority || distance < chosenDistance)
            {
                // The first candidate is taken at once within 3 steps, later ones only under 3;
                // either way the rest go unseen, even more urgent ones.
                if (chosen == null ? distance <= ThresholdForStopping : distance < ThresholdForStopping) return task;
                chosen = task;
                chosenDistance = distance;
                chosenPriority = task.Priority;
            }
        }
        return chosen;
    }

    /// <summary>
    /// Every piece of one kind of work open to this handyman, unordered - <see cref="FindTask"/>
    /// weighs them.
    /// </summary>
    private static IEnumerable<HandymanTask> Tasks(Simulation simulation, Humanoid humanoid, HandymanTaskType type)
    {
        foreach (var entity in simulation.Entities)
        {
            switch (type)
            {
                // Litter is always priority 1, so among litter only distance decides.
                case HandymanTaskType.Cleaning:
                    if (entity is Litter { IsRemoved: false } litter && litter.IsCleanable
                        && litter.Player == humanoid.Employer && !IsBeingSwept(simulation, litter.Id))
                        yield return new HandymanTask(type, litter, litter.Tile, 1);
                    break;
                case HandymanTaskType.Watering:
                    if (entity is RoomObject plant && plant.Plant != null
                        && plant.Plant.NeedsWatering
                        && Owner(simulation, plant.Tile) == humanoid.Employer
                        && BestUsageTile(simulation, humanoid, plant) is { } spot)
                        yield return new HandymanTask(type, plant, spot, plant.Plant.WateringPriority);
                    break;
                // A called repair on a machine at 40% wear counts as 100; an uncalled one at 40%
                // counts as 40.
                case HandymanTaskType.Repairing:
                    if (entity is RoomObject { Machine: { } machineState } machine && !machine.IsDestroyed
                        && (machineState.NeedsRepair || machineState.IsRepairCalled)
                        && Owner(simulation, machine.Tile) == humanoid.Employer
                        && simulation.FindEntity(machine.RoomId) is Room { IsActive: true, IsCrashed: false } taskRoom
                        && !IsBeingRepaired(simulation, machine.Id)
                        && RepairTile(simulation, machine) is { } repairTile)
                        // a called repair is worth at least a priority step
                        yield return new HandymanTask(type, machine, repairTile,
                            machineState.IsRepairCalled ? Math.Max(PriorityStep, machineState.WearPercent) : machineState.WearPercent);
                    break;
            }
        }
    }

    /// <summary>
    /// Walks to one task and records what kind of work he's going for. Gives up (false) when
    /// the task turns out to be unreachable.
    /// </summary>
    private bool Assign(Simulation simulation, Humanoid humanoid, HandymanTask task)
    {
        // taking someone else's work over: he's sent off to look for something else
        if (AssignedHandyman(simulation, task.Target.Id, humanoid) is { Behaviour: HandymanBehaviour other } assignedTo)
            other.Release(simulation, assignedTo);
        if (!humanoid.WalkTo(simulation, task.Tile)) return false;
        // TargetId and Phase are set only once the walk has started, so a failed Assign leaves
        // them as they were.
        TargetId = task.Target.Id;
        Phase = task.Type switch
        {
            HandymanTaskType.Cleaning => HandymanPhase.WalkingToLitter,
            HandymanTaskType.Watering => HandymanPhase.WalkingToPlant,
            _ => HandymanPhase.WalkingToMachine,
        };
        Meander.Reset();
        return true;
    }

    /// <summary>
    /// Another handyman, not fired, who is already walking to one task, if any.
    /// </summary>
    private static Humanoid? AssignedHandyman(Simulation simulation, int targetId, Humanoid self)
    {
        // Only walking phases count here; a handyman already sweeping or repairing is kept out in
        // Tasks instead, by IsBeingSwept and IsBeingRepaired.
        return simulation.Entities.OfType<Humanoid>().FirstOrDefault(humanoid => humanoid.Id != self.Id
            && humanoid.Behaviour is HandymanBehaviour { Phase: HandymanPhase.WalkingToLitter or HandymanPhase.WalkingToPlant or HandymanPhase.WalkingToMachine } other
            && !humanoid.IsFired
            && other.TargetId == targetId);
    }

    /// <summary>
    /// Whether a handyman is already at work on one machine.
    /// </summary>
    internal static bool IsBeingRepaired(Simulation simulation, int machineId) => simulation.Entities.Any(entity =>
        entity is Humanoid { Behaviour: HandymanBehaviour { Phase: HandymanPhase.GoingToRepair or HandymanPhase.Repairing or HandymanPhase.LeavingRoom } other }
        && other.TargetId == machineId);

    /// <summary>
    /// Whether <paramref name="room"/> has a machine with a repair called for, or one a handyman
    /// is repairing.
    /// </summary>
    internal static bool IsRepairingIn(Simulation simulation, Room room) => simulation.Entities.Any(entity =>
        entity is RoomObject { Machine.IsRepairCalled: true, IsDestroyed: false } machine && machine.RoomId == room.Id)
        || simulation.Entities.Any(entity =>
        entity is Humanoid { Behaviour: HandymanBehaviour { Phase: HandymanPhase.Repairing or HandymanPhase.LeavingRoom } handyman }
        && simulation.FindEntity(handyman.TargetId) is RoomObject machine && machine.RoomId == room.Id);

    /// <summary>
    /// Whether a handyman is already sweeping one particular litter.
    /// </summary>
    private static bool IsBeingSwept(Simulation simulation, int litterId) => simulation.Entities.Any(entity =>
        entity is Humanoid { Behaviour: HandymanBehaviour { Phase: HandymanPhase.Sweeping } other }
        && other.TargetId == litterId);

    /// <summary>
    /// Where the handyman stands to water one plant: the nearest reachable of the plant's four
    /// orthogonal neighbours that's on the map, in the plant's room and in his employer's hospital.
    /// </summary>
    private static TilePosition? BestUsageTile(Simulation simulation, Humanoid humanoid, RoomObject plant)
    {
        var map = simulation.Map;
        var room = RoomAt(simulation, plant.Tile);
        TilePosition? best = null;
        var bestDistance = 0;
        // Ties go to the earlier direction in this list, since only a strictly shorter distance
        // replaces the best.
        foreach (var (dx, dy) in new (int, int)[] { (0, 1), (0, -1), (-1, 0), (1, 0) })
        {
            var spot = new TilePosition(plant.Tile.X + dx, plant.Tile.Y + dy);
            if (!map.Contains(spot.X, spot.Y) || RoomAt(simulation, spot) != room
                || !Epidemics.IsInHospital(simulation, humanoid.Employer, spot))
                continue;
            if (simulation.Pathfinder.FindDistance(map, humanoid.StepTarget, spot) is not { } distance) continue;
            if (best == null || distance < bestDistance) { best = spot; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>
    /// Orthogonal neighbours only; diagonal tiles are 2 apart.
    /// </summary>
    private static bool IsNextTo(TilePosition a, TilePosition b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) == 1;

    /// <summary>
    /// Off the map counts as room 0, the same as outdoors.
    /// </summary>
    private static int RoomAt(Simulation simulation, TilePosition tile) => simulation.Map.Contains(tile.X, tile.Y)
        ? simulation.Map[tile.X, tile.Y].RoomId : 0;

    /// <summary>The player owning a tile's parcel; -1 off the map.</summary>
    private static int Owner(Simulation simulation, TilePosition tile) => simulation.Map.Contains(tile.X, tile.Y)
        ? simulation.Map.GetParcelOwner(simulation.Map[tile.X, tile.Y].Parcel) - 1 : -1;

    /// <summary>
    /// Field order must match ReadState exactly; Phase takes one byte.
    /// </summary>
    protected override void WriteState(SimWriter writer)
    {
        writer.WriteInt32(Parcel);
        Meander.Write(writer);
        writer.WriteByte((byte)Phase);
        writer.WriteInt32(TargetId);
        writer.WriteInt32(_timer);
        writer.WriteInt32(_stage);
        writer.WriteInt32(_rounds);
        writer.WriteInt32(CleaningPriority);
        writer.WriteInt32(WateringPriority);
        writer.WriteInt32(RepairingPriority);
    }

    /// <summary>
    /// Version 0 reads every field like the newest saves; older versions skip the fields they never
    /// had and take the defaults shown.
    /// </summary>
    internal static HandymanBehaviour ReadState(SimReader reader) => new()
    {
        Parcel = reader.ReadInt32(),
        Meander = Meandering.Read(reader),
        Phase = reader.Version >= 58 || reader.Version == 0 ? (HandymanPhase)reader.ReadByte() : HandymanPhase.Meandering,
        TargetId = reader.Version >= 58 || reader.Version == 0 ? reader.ReadInt32() : 0,
        _timer = reader.Version >= 58 || reader.Version == 0 ? reader.ReadInt32() : 0,
        _stage = reader.Version >= 58 || reader.Version == 0 ? reader.ReadInt32() : 0,
        _rounds = reader.Version >= 68 || reader.Version == 0 ? reader.ReadInt32() : 0,
        // before these were recorded, a loaded handyman went back to equal thirds
        CleaningPriority = reader.Version >= 78 || reader.Version == 0 ? reader.ReadInt32() : DefaultPriority,
        WateringPriority = reader.Version >= 78 || reader.Version == 0 ? reader.ReadInt32() : DefaultPriority,
        RepairingPriority = reader.Version >= 78 || reader.Version == 0 ? reader.ReadInt32() : DefaultPriority,
    };

    private Meandering Meander { get; init; } = new();

    private static readonly AnimationRef TakeBroomOut = new(1874, 20);
    private static readonly AnimationRef Sweep = new(1878, 4);

    private static readonly AnimationRef WaterBeginNorth = new(1972, 25);
    private static readonly AnimationRef WaterBeginEast = new(1974, 45);
    private static readonly AnimationRef WaterNorth = new(1980, 15);
    private static readonly AnimationRef WaterEast = new(1982, 16);

    /// <summary>One piece of work: its kind, what it's on, where he stands for it and how urgent it is.</summary>
    private readonly record struct HandymanTask(HandymanTaskType Type, Entity Target, TilePosition Tile, int Priority);
}
