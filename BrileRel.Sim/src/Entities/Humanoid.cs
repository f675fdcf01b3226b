/*
 * Moves one simulated character tile by tile and saves and restores its full state. WalkTo asks
 * the pathfinder for a route, and FollowPath stores it in _path without its starting tile. Each
 * Update then finishes a door crossing or a step, starts the next one from _path, reroutes around
 * blocked or avoided tiles, and waits while a door is busy. When nothing is left to walk, Update
 * walks to the tile LeaveArea remembered in _resumeTo or hands control to Behaviour. Factory
 * methods build patients, VIPs, inspectors and staff with their appearance layers, and WriteState
 * and ReadState keep one shared field order.
 */
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.Entities;

/// A patient, member of staff, VIP or inspector. Walking goes one tile step at a time
/// along a found path; doors are crossed with their own animations.
public sealed class Humanoid : Entity
{
    /// <summary>
    /// Starts at StartWarmth except for humanoids made by CreatePatient, which set
    /// PatientStartWarmth; ReadState throws on saved values outside 0 to 1.
    /// </summary>
    public decimal Warmth { get; internal set; } = StartWarmth;
    public decimal Happiness { get; internal set; } = 1;
    /// The hospital (player index) that poached this member of staff away, or -1.
    public int PoachedBy { get; internal set; } = -1;
    public int QuittingIn { get; internal set; } = -1;

    /// <summary>
    /// A normal step needs 8 Update calls to reach the neighbouring tile. StepTicks lowers this to
    /// 4 for a fast step, and a slow walker only counts every other call, so a slow normal step
    /// spans about 16 calls.
    /// </summary>
    public const int TicksPerStep = 8;
    /// <summary>
    /// Constructor input beyond this many layer bytes is ignored; the staff factory fills only
    /// index StaffLayer from the profile.
    /// </summary>
    public const int LayerCount = 6;
    public const int StaffLayer = 5;

    /// the hospital (player index) employing this member of staff; -1 for none
    public int Employer { get; internal set; } = -1;

    /// the hospital (player index) this humanoid belongs to; -1 for none
    public int HospitalPlayer { get; internal set; } = -1;

    public bool IsTiredMoodShown { get; internal set; }
    public bool IsCrazy { get; internal set; }
    public bool IsLeavingForPoacher { get; internal set; }
    public bool IsFired { get; internal set; }

    /// a slow walker only advances every other tick; a fast one steps in half the ticks
    public bool IsSlow { get; internal set; }
    public bool IsFast { get; internal set; }
    /// <summary>
    /// Reads _fastStep, which is copied from IsFast when a step starts, so changing IsFast mid-step
    /// only affects the next step.
    /// </summary>
    public int StepTicks => _fastStep ? 4 : TicksPerStep;

    public HumanoidType Type { get; internal set; }
    public StaffProfile? Profile { get; private init; }

    public HumanoidBehaviour? Behaviour { get; internal set; }

    public AnimationRef? ActionAnimation { get; private set; }
    public bool ActionAnimationFlip { get; private set; }
    public long ActionAnimationStart { get; private set; }
    public int ActionAnimationSpeed { get; private set; } = 1;
    /// FrameTicks at the moment the current action animation started
    public int ActionAnimationFrameTicks { get; private set; } = 1;
    /// ticks each animation frame of this humanoid lasts (1 or 2); saved since version 114
    public int FrameTicks { get; internal set; } = 1;
    /// <summary>
    /// Length of an animation in ticks at this humanoid's frame rate; for example, a 10-frame
    /// animation with FrameTicks 2 lasts 20 ticks, which CrossDoor uses as the crossing time.
    /// </summary>
    internal int AnimationTicks(AnimationRef animation) => animation.Length * FrameTicks;
    public int HiddenObjectId { get; private set; }   // door the animation hides, 0 none
    public bool IsHidden { get; internal set; }
    /// <summary>
    /// While set, Update returns at once, so neither movement, staff handling nor Behaviour runs.
    /// </summary>
    public bool IsDespawning { get; internal set; }

    /// <summary>
    /// Set by SetMorph and cleared by both SetActionAnimation and ClearActionAnimation, so a morph
    /// must be set after the action animation it belongs to.
    /// </summary>
    public AnimationRef? MorphAnimation { get; private set; }
    public bool MorphFlip { get; private set; }
    public int MorphRounds { get; private set; }

    /// <summary>
    /// Set by RawStepTo and cleared by FollowPath; while set and the next tile is adjacent, Update
    /// steps without checking travel flags, avoided tiles or doors.
    /// </summary>
    bool RawWalk { get; set; }

    /// <summary>
    /// Ticks left in the current door crossing; any value above 0 makes IsCrossingDoor true and
    /// makes Update do nothing but count down.
    /// </summary>
    int _doorTicks;
    /// <summary>
    /// Flips on each Update of a slow walker's step; the step only advances on calls where it ends
    /// up false.
    /// </summary>
    bool _skipStepTick;
    /// <summary>
    /// Tile the humanoid lands on when _doorTicks reaches 0.
    /// </summary>
    TilePosition _doorExit;
    /// <summary>
    /// Walk goal remembered by LeaveArea; Update walks there once _path runs out, and FollowPath,
    /// RawStepTo and PlaceAt drop it.
    /// </summary>
    TilePosition? _resumeTo;
    bool _fastStep;
    readonly byte[] _layers = new byte[LayerCount];
    /// <summary>
    /// Tiles still to walk, excluding the one stood on; the last entry is the goal that reroutes
    /// aim for.
    /// </summary>
    readonly List<TilePosition> _path = [];

    public Humanoid(int id, TilePosition tile, HumanoidType type = HumanoidType.StandardMalePatient,
        ReadOnlySpan<byte> layers = default) : base(id)
    {
        Tile = tile;
        Type = type;
        Facing = Direction.South;
        // Missing layer bytes stay zero, so the VIP and inspector factories, which pass an empty
        // span, get no layer values set.
        layers[..Math.Min(layers.Length, LayerCount)].CopyTo(_layers);
    }

    public override EntityKind Kind => EntityKind.Humanoid;
    public TilePosition Tile { get; private set; }
    public Direction Facing { get; private set; }
    public bool IsStepping { get; private set; }
    public int StepProgress { get; private set; }
    /// <summary>
    /// Where the current movement ends: the door exit while crossing, the facing neighbour while
    /// stepping, otherwise the current tile.
    /// </summary>
    public TilePosition StepTarget => IsCrossingDoor ? _doorExit : IsStepping ? Neighbour(Tile, Facing) : Tile;

    public decimal Fatigue { get; internal set; }
    public bool WaitingForStaffRoom { get; internal set; }
    public long HiredAt { get; internal set; }
    public int RaiseRequestCount { get; internal set; }
    public int RaiseRequest { get; internal set; }
    public RaiseReason RaiseReason { get; internal set; }
    public bool HasRaiseRequest => RaiseReason != RaiseReason.None;
    public int Discontent { get; internal set; }

    public bool IsMoving => IsStepping || IsCrossingDoor || _path.Count > 0;
    public bool IsCrossingDoor => _doorTicks > 0;
    public IReadOnlyList<byte> Layers => _layers;
    public IReadOnlyList<TilePosition> RemainingPath => _path;
    /// <summary>
    /// The final path tile, else the end of a step or crossing still in progress, else null when
    /// standing still.
    /// </summary>
    public TilePosition? Destination => _path.Count > 0 ? _path[^1] : IsStepping || IsCrossingDoor ? StepTarget : null;

    /// <summary>
    /// Searches from StepTarget, so a route asked for mid-step or mid-door begins where that
    /// movement ends. The old path is replaced even when no route is found, which leaves _path
    /// empty.
    /// </summary>
    public bool WalkTo(Simulation simulation, TilePosition target)
    {
        List<TilePosition> path = [];
        bool found = simulation.Pathfinder.TryFindPath(simulation.Map, StepTarget, target, path);
        return FollowPath(path, found);
    }

    /// Takes the found path, without its first tile where the walk starts, as the rest of
    /// this humanoid's walk; false when no path was found.
    internal bool FollowPath(IReadOnlyList<TilePosition> path, bool found = true)
    {
        _path.Clear();
        _resumeTo = null;
        RawWalk = false;
        // A door crossing keeps playing its animation until _doorTicks runs out; outside a
        // crossing, any action animation ends as soon as a new walk starts.
        if (!IsCrossingDoor)
        {
            ClearActionAnimation();
        }

        if (found)
        {
            // Index 0 is skipped because it is the search start (StepTarget), which the humanoid
            // already stands on or is about to reach.
            for (int i = 1; i < path.Count; i++)
            {
                _path.Add(path[i]);
            }
        }

        return found;
    }

    /// Step to one neighbouring tile without pathfinding.
    internal void RawStepTo(TilePosition next)
    {
        // Replaces any path with this single tile and turns on RawWalk, so Update takes the step
        // without travel or door checks.
        _path.Clear();
        _resumeTo = null;
        _path.Add(next);
        RawWalk = true;
        ClearActionAnimation();
    }

    internal void StopWalking()
    {
        // Only the remaining tiles are dropped: a step or door crossing in progress still
        // finishes, and a kept _resumeTo is walked to afterwards.
        _path.Clear();
    }

    internal void Face(Direction direction)
    {
        Facing = direction;
    }

    internal void FaceTowards(TilePosition tile)
    {
        // The vertical difference wins, so a tile one north and one east makes the humanoid face
        // north; its own tile leaves Facing unchanged.
        if (tile.Y < Tile.Y)
        {
            Facing = Direction.North;
        }
        else if (tile.Y > Tile.Y)
        {
            Facing = Direction.South;
        }
        else if (tile.X > Tile.X)
        {
            Facing = Direction.East;
        }
        else if (tile.X < Tile.X)
        {
            Facing = Direction.West;
        }
    }

    /// the tile this humanoid stands on once its current step or door crossing ends
    internal TilePosition CountedTile =>
        IsCrossingDoor ? _doorExit : IsStepping ? Neighbour(Tile, Facing) : Tile;

    /// <summary>
    /// Moves the humanoid instantly. The path, the resume target, a step in progress and a door
    /// crossing with its animation are all dropped; an action animation outside a crossing is kept.
    /// </summary>
    internal void PlaceAt(TilePosition tile)
    {
        _path.Clear();
        _resumeTo = null;
        if (IsCrossingDoor)
        {
            _doorTicks = 0;
            ClearActionAnimation();
        }

        IsStepping = false;
        StepProgress = 0;
        Tile = tile;
    }

    /// <summary>
    /// Records the start tick and a snapshot of FrameTicks, so a later change to FrameTicks does
    /// not alter a running animation's timing; any morph is cleared.
    /// </summary>
    internal void SetActionAnimation(Simulation simulation, AnimationRef animation, bool flip, TilePosition tile, TilePosition drawTile, int hiddenObject = 0, int speed = 1)
    {
        ActionAnimation = animation;
        ActionAnimationFlip = flip;
        ActionAnimationStart = simulation.Tick;
        ActionAnimationSpeed = speed;
        ActionAnimationFrameTicks = FrameTicks;
        ActionAnimationTile = tile;
        ActionDrawTile = drawTile;
        HiddenObjectId = hiddenObject;
        MorphAnimation = null;
    }
    public TilePosition ActionAnimationTile { get; private set; }
    public TilePosition ActionDrawTile { get; private set; }

    internal void SetMorph(AnimationRef into, bool flip, int rounds)
    {
        MorphAnimation = into;
        MorphFlip = flip;
        MorphRounds = rounds;
    }

    internal void SetLayer(int layer, byte value)
    {
        // The layer index must be below LayerCount or the array access throws.
        _layers[layer] = value;
    }

    internal void ClearActionAnimation()
    {
        ActionAnimation = null;
        HiddenObjectId = 0;
        MorphAnimation = null;
    }

    /// <summary>
    /// Works in order: staff upkeep, door countdown, step progress, then the next move or
    /// Behaviour. A finished crossing or step falls through, so the next step or Behaviour can
    /// start in the same call.
    /// </summary>
    public override void Update(Simulation simulation)
    {
        if (IsDespawning)
        {
            return;
        }

        // Staff upkeep runs before movement, so it also happens while the humanoid is stepping or
        // crossing a door.
        if (Profile != null && Employer >= 0 && !IsDespawning)
        {
            if (!IsFired)
            {
                StaffEmployment.Tick(simulation, this);
            }
            else if (Behaviour is not LeavingBehaviour)
            {
                StaffEmployment.LeaveWhenFree(simulation, this);
            }
        }

        if (IsCrossingDoor)
        {
            // With _doorTicks set to 20, the crossing ends on the 20th call, which places the
            // humanoid on the exit; IsStepping is already false, so the path check follows
            // directly.
            _doorTicks--;
            if (_doorTicks > 0)
            {
                return;
            }

            Tile = _doorExit;
            ClearActionAnimation();
        }

        if (IsStepping)
        {
            if (IsSlow)
            {
                // The flag flips before the test, so a slow walker alternates between skipped
                // calls and counted calls.
                _skipStepTick = !_skipStepTick;
                if (_skipStepTick)
                {
                    return;
                }
            }

            StepProgress++;
            if (StepProgress < StepTicks)
            {
                return;
            }

            // Tile changes only when the step completes; until then StepTarget and CountedTile
            // report the neighbour.
            Tile = Neighbour(Tile, Facing);
            IsStepping = false;
            StepProgress = 0;
        }

        if (_path.Count == 0)
        {
            // A resume target is used once. If it is the current tile or no route to it exists,
            // Behaviour runs in this same call instead.
            if (_resumeTo is { } held)
            {
                _resumeTo = null;
                if (held != Tile && WalkTo(simulation, held) && _path.Count > 0)
                {
                    return;
                }
            }

            Behaviour?.Update(simulation, this);
            return;
        }

        TilePosition next = _path[0];
        // A raw step needs only an adjacent next tile; a non-adjacent one falls through to the
        // reroute below.
        if (RawWalk && DirectionTo(Tile, next) is { } rawDirection)
        {
            _path.RemoveAt(0);
            Facing = rawDirection;
            // The target tile is counted as occupied before the old tile is released, and both
            // changes happen when the step starts rather than when it ends.
            simulation.NotifyOccupantChange(next, 1);
            simulation.NotifyOccupantChange(Tile, -1);
            IsStepping = true;
            _fastStep = IsFast;
            StepProgress = 0;
            return;
        }

        // a blocked step reroutes to the walk's goal
        if (DirectionTo(Tile, next) is not { } testDirection || !CanTravel(simulation.Map, Tile, testDirection))
        {
            // Here StepTarget equals Tile, because no step or crossing is in progress. If no new
            // route exists, the walk is dropped and Behaviour takes over on the next call.
            TilePosition goal = _path[^1];
            if (!WalkTo(simulation, goal) || _path.Count == 0)
            {
                _path.Clear();
                return;
            }
            next = _path[0];
        }
        // so does stepping from a normal tile onto one to avoid
        else if (!RawWalk && !simulation.Map[Tile.X, Tile.Y].Has(TileFlags.AvoidTile)
            && simulation.Map[next.X, next.Y].Has(TileFlags.AvoidTile))
        {
            // Entering an avoided tile from a normal one triggers a fresh search toward the same
            // goal; the new first step is only checked for passability, not avoidance.
            TilePosition goal = _path[^1];
            if (!WalkTo(simulation, goal) || _path.Count == 0)
            {
                _path.Clear();
                return;
            }
            next = _path[0];
            if (DirectionTo(Tile, next) is not { } reroutedDirection || !CanTravel(simulation.Map, Tile, reroutedDirection))
            {
                // If even the rerouted first step cannot be travelled, this call does nothing, and
                // the next call tries again with the new path.
                return;
            }
        }

        Direction direction = DirectionTo(Tile, next)!.Value;

        // wait, facing the door, while someone else uses it
        RoomDoor? door = RoomDoorBetween(simulation, Tile, direction);
        DoorAnimations? doorAnimations = door is null ? null : simulation.Content.FindDoorAnimations(Type);
        if (door is not null && doorAnimations is not null && IsDoorInUse(simulation, door))
        {
            // The tile stays in _path, so the humanoid keeps facing the door and retries on every
            // call until the door is free.
            Facing = direction;
            return;
        }

        // The path tile is consumed only once movement actually begins, after the door wait check.
        _path.RemoveAt(0);
        Facing = direction;
        simulation.NotifyOccupantChange(next, 1);
        simulation.NotifyOccupantChange(Tile, -1);
        if (door is not null && doorAnimations is not null)
        {
            CrossDoor(simulation, door, doorAnimations, direction, next);
            return;
        }

        IsStepping = true;
        _fastStep = IsFast;
        StepProgress = 0;
    }

    void CrossDoor(Simulation simulation, RoomDoor door, DoorAnimations animations, Direction direction, TilePosition exit)
    {
        // North and west moves count as leaving, south and east as entering; south and west moves
        // draw the animation mirrored.
        bool leaving = direction == Direction.North || direction == Direction.West;
        AnimationRef animation = leaving ? animations.Leaving : animations.Entering;

        // a swing door uses its own animations when there are any and swings its panel
        if (door.IsSwing && (leaving
            ? animations.LeavingSwing
            : animations.EnteringSwing) is { } swing)
        {
            // The humanoid stands on the door's tile for the whole crossing. For a north or west
            // move that is its own tile; for south or east it is the neighbour, as RoomDoorBetween
            // finds it.
            Tile = door.Tile;
            IsStepping = false;
            StepProgress = 0;
            _doorExit = exit;
            _doorTicks = AnimationTicks(swing);
            SetActionAnimation(simulation, swing, direction is Direction.South or Direction.West, door.Tile, door.Tile, 0);
            door.StartSwing(simulation.Tick, leaving, _doorTicks, FrameTicks);
            return;
        }

        Tile = door.Tile;
        IsStepping = false;
        StepProgress = 0;
        _doorExit = exit;
        _doorTicks = AnimationTicks(animation);
        // Passing door.Id as the hidden object is what IsDoorBusy checks to see that this door is
        // being crossed.
        SetActionAnimation(simulation, animation, direction is Direction.South or Direction.West, door.Tile, door.Tile, door.Id);
    }

    /// true when this humanoid stands inside the area; on its border only while moving
    /// towards a tile strictly inside it
    public bool IsObscuringArea(int x1, int x2, int y1, int y2)
    {
        // For an area with x and y from 2 to 6, a humanoid standing at (2,4) returns false.
        // Walking toward (3,4) it returns true, and walking toward (2,5) it returns false.
        int x = Tile.X;
        int y = Tile.Y;
        if (x < x1 || x > x2 || y < y1 || y > y2)
        {
            return false;
        }

        if (x == x1 || x == x2 || y == y1 || y == y2)
        {
            if (!IsMoving)
            {
                return false;
            }

            TilePosition target = StepTarget;
            if (target.X <= x1 || target.X >= x2 || target.Y <= y1 || target.Y >= y2)
            {
                return false;
            }
        }

        return true;
    }

    /// Lets a queue holding this humanoid rearrange itself; otherwise steps aside to a free
    /// tile nearby and resumes the walk afterwards.
    internal void LeaveArea(Simulation simulation)
    {
        // If the humanoid is in a desk queue or a room's door queue, the first one found
        // rearranges itself and nothing else happens.
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is RoomObject { Desk: { } desk } && desk.Queue.Contains(Id))
            {
                desk.Queue.Arrange(simulation);
                return;
            }

            if (entity is Room { DoorQueue: { } doorQueue } && doorQueue.Contains(Id))
            {
                doorQueue.Arrange(simulation);
                return;
            }
        }

        // The goal to come back to is kept only when there is a Behaviour and the humanoid was on
        // the move.
        TilePosition? destination = Behaviour is not null && IsMoving ? Destination : null;
        TilePosition previous = StepTarget;
        // Looks for an idle tile around StepTarget using a random draw from 1 to 24; finding the
        // same tile means no sidestep.
        if (simulation.Pathfinder.TryFindIdleTile(simulation.Map, previous,
                simulation.Random.NextInclusive(1, 24), out TilePosition nextTile, 0)
            && nextTile != previous)
        {
            WalkTo(simulation, nextTile);
            // Set after WalkTo, because FollowPath inside it clears _resumeTo.
            _resumeTo = destination;
        }
    }

    /// <summary>
    /// North and west edges belong to the start tile itself, while south and east edges are the
    /// north and west edges of the neighbour; stepping south from (3,4) checks the north edge of
    /// (3,5).
    /// </summary>
    static RoomDoor? RoomDoorBetween(Simulation simulation, TilePosition start, Direction direction)
    {
        LevelMap map = simulation.Map;
        (TilePosition location, EdgeOrientation orientation) = direction switch
        {
            Direction.North => (start, EdgeOrientation.North),
            Direction.West => (start, EdgeOrientation.West),
            Direction.South => (start with { Y = start.Y + 1 }, EdgeOrientation.North),
            _ => (start with { X = start.X + 1 }, EdgeOrientation.West)
        };

        TileFlags wall = orientation == EdgeOrientation.North ? TileFlags.DoorNorth : TileFlags.DoorWest;
        // The door flag on the map is checked first, so the entity scan only runs where the map
        // has a door edge.
        if (!map.Contains(location.X, location.Y) || !map[location.X, location.Y].Has(wall))
        {
            return null;
        }

        foreach (Entity entity in simulation.Entities)
        {
            if (entity is RoomDoor door && door.Tile == location && door.Edge == orientation)
            {
                return door;
            }
        }

        return null;
    }

    bool IsDoorInUse(Simulation simulation, RoomDoor door)
    {
        return IsDoorBusy(simulation, door, Id);
    }

    /// true while a swing door is moving or another humanoid crosses or knocks on the door
    internal static bool IsDoorBusy(Simulation simulation, RoomDoor door, int exceptId)
    {
        // A swing door still moving counts as busy, whoever is moving it.
        if (door.IsSwingBusy(simulation.Tick, simulation.Content.SwingDoor))
        {
            return true;
        }

        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not Humanoid other || other.Id == exceptId)
            {
                continue;
            }

            // Other humanoids block the door while crossing it or while their PatientBehaviour
            // reports knocking on it; the caller's own id is skipped.
            if ((other.IsCrossingDoor && other.HiddenObjectId == door.Id)
                || other.Behaviour is PatientBehaviour { } patient && patient.KnockingOn(simulation) == door.Id)
            {
                return true;
            }
        }

        return false;
    }

    static decimal ReadAttribute(SimReader reader)
    {
        // Warmth, Happiness and Fatigue are all read through this, so a save with any of them
        // outside 0 to 1 throws InvalidDataException.
        decimal value = reader.ReadDecimal();
        if (value < 0 || value > 1)
        {
            throw new InvalidDataException($"Attribute {value} is not between 0 and 1.");
        }

        return value;
    }

    /// discontent is only kept from save version 109 on
    static int ReadDiscontent(SimReader reader)
    {
        int discontent = reader.ReadInt32();
        // The value is always read so later fields stay aligned. Version 0 is read like the newest
        // layout, as in every version check here.
        return reader.Version is >= 109 or 0 ? discontent : 0;
    }

    /// The field order must match ReadState exactly, in the newest layout.
    protected override void WriteState(SimWriter writer)
    {
        // Conditional blocks such as the resume tile, the profile and the action animation are
        // preceded by a bool that ReadState tests before reading them.
        writer.WriteTile(Tile);
        writer.WriteByte((byte)Type);
        foreach (byte layer in _layers)
        {
            writer.WriteByte(layer);
        }

        writer.WriteInt32(Employer);
        writer.WriteInt32(HospitalPlayer);
        writer.WriteBool(Profile is not null);
        Profile?.Write(writer);
        writer.WriteByte((byte)Facing);
        writer.WriteBool(IsStepping);
        writer.WriteInt32(StepProgress);
        writer.WriteBool(RawWalk);
        writer.WriteBool(IsDespawning);
        writer.WriteBool(IsHidden);
        writer.WriteInt32(_doorTicks);
        writer.WriteTile(_doorExit);
        writer.WriteBool(_resumeTo is not null);
        if (_resumeTo is { } resumeTo)
        {
            writer.WriteTile(resumeTo);
        }

        writer.WriteDecimal(Warmth);
        writer.WriteDecimal(Happiness);
        writer.WriteDecimal(Fatigue);
        writer.WriteBool(WaitingForStaffRoom);
        writer.WriteBool(IsTiredMoodShown);
        writer.WriteBool(IsFired);
        writer.WriteInt32(Discontent);
        writer.WriteInt32(RaiseRequest);
        writer.WriteInt32(QuittingIn);
        writer.WriteBool(IsSlow);
        writer.WriteBool(_skipStepTick);
        writer.WriteBool(IsFast);
        writer.WriteBool(_fastStep);
        writer.WriteBool(IsCrazy);
        writer.WriteInt32(PoachedBy);
        writer.WriteBool(IsLeavingForPoacher);
        writer.WriteInt64(HiredAt);
        writer.WriteInt32(RaiseRequestCount);
        writer.WriteByte((byte)RaiseReason);
        writer.WriteInt32(FrameTicks);
        writer.WriteInt32(_path.Count);
        foreach (TilePosition step in _path)
        {
            writer.WriteTile(step);
        }

        // The morph is kept only beside an action animation, as ReadState reads it.
        writer.WriteBool(ActionAnimation is not null);
        if (ActionAnimation is { } action)
        {
            writer.WriteInt32(action.Id);
            writer.WriteInt32(action.Length);
            writer.WriteBool(ActionAnimationFlip);
            writer.WriteInt64(ActionAnimationStart);
            writer.WriteTile(ActionAnimationTile);
            writer.WriteTile(ActionDrawTile);
            writer.WriteInt32(HiddenObjectId);
            writer.WriteBool(MorphAnimation is not null);
            if (MorphAnimation is { } morph)
            {
                writer.WriteInt32(morph.Id);
                writer.WriteInt32(morph.Length);
                writer.WriteBool(MorphFlip);
                writer.WriteInt32(MorphRounds);
            }

            writer.WriteInt32(ActionAnimationSpeed);
            writer.WriteInt32(ActionAnimationFrameTicks);
        }

        HumanoidBehaviour.Write(writer, Behaviour);
    }

    /// <summary>
    /// The constructor arguments are read first and the object initializer then reads its members
    /// in textual order, which matches WriteState.
    /// </summary>
    internal static Humanoid ReadState(int id, SimReader reader)
    {
        TilePosition tile = reader.ReadTile();
        HumanoidType type = (HumanoidType)reader.ReadByte();
        Span<byte> layers = stackalloc byte[LayerCount];
        for (int layer = 0; layer < LayerCount; layer++)
        {
            layers[layer] = reader.ReadByte();
        }

        int employer = reader.ReadInt32();
        int hospital = reader.ReadInt32();
        StaffProfile? profile = reader.ReadBool() ? StaffProfile.Read(reader) : null;
        Humanoid humanoid = new(id, tile, type, layers)
        {
            Employer = employer,
            HospitalPlayer = hospital,
            Profile = profile,
            Facing = (Direction)reader.ReadByte(),
            IsStepping = reader.ReadBool(),
            StepProgress = reader.ReadInt32(),
            RawWalk = reader.ReadBool(),
            IsDespawning = reader.ReadBool(),
            IsHidden = reader.ReadBool(),
            _doorTicks = reader.ReadInt32(),
            _doorExit = reader.ReadTile(),
        };
        humanoid._resumeTo = reader.ReadBool() ? reader.ReadTile() : null;
        humanoid.Warmth = ReadAttribute(reader);
        humanoid.Happiness = ReadAttribute(reader);
        humanoid.Fatigue = ReadAttribute(reader);
        humanoid.WaitingForStaffRoom = reader.ReadBool();
        // The && short-circuits, so for saves older than version 74 no byte is consumed and the
        // flag is false.
        humanoid.IsTiredMoodShown = reader.Version is >= 74 or 0 && reader.ReadBool();
        humanoid.IsFired = reader.ReadBool();
        humanoid.Discontent = ReadDiscontent(reader);
        humanoid.RaiseRequest = reader.ReadInt32();
        humanoid.QuittingIn = reader.ReadInt32();
        humanoid.IsSlow = reader.ReadBool();
        humanoid._skipStepTick = reader.ReadBool();
        humanoid.IsFast = reader.ReadBool();
        humanoid._fastStep = reader.ReadBool();
        humanoid.IsCrazy = reader.Version is >= 91 or 0 && reader.ReadBool();
        // PoachedBy falls back to -1 and IsLeavingForPoacher to false for saves older than version
        // 97.
        humanoid.PoachedBy = reader.Version is >= 97 or 0 ? reader.ReadInt32() : -1;
        humanoid.IsLeavingForPoacher = reader.Version is >= 97 or 0 && reader.ReadBool();
        if (reader.Version is >= 109 or 0)
        {
            humanoid.HiredAt = reader.ReadInt64();
            humanoid.RaiseRequestCount = reader.ReadInt32();
            humanoid.RaiseReason = (RaiseReason)reader.ReadByte();
        }
        if (reader.Version is >= 114 or 0)
        {
            // Out-of-range values are clamped, so a saved 0 becomes 1 and a saved 5 becomes 2.
            humanoid.FrameTicks = Math.Clamp(reader.ReadInt32(), 1, 2);
        }
        else if (humanoid.RaiseRequest > 0)
        {
            // older saves kept no reason beside the request; derive it from the poaching
            humanoid.RaiseReason = humanoid.PoachedBy >= 0 ? RaiseReason.Poached : RaiseReason.Underpaid;
        }

        // Path tiles follow their count in the order WriteState wrote them.
        int pathCount = reader.ReadCount(1 << 20);
        for (int index = 0; index < pathCount; index++)
        {
            humanoid._path.Add(reader.ReadTile());
        }

        if (reader.ReadBool())
        {
            humanoid.ActionAnimation = new AnimationRef(reader.ReadInt32(), reader.ReadInt32());
            humanoid.ActionAnimationFlip = reader.ReadBool();
            humanoid.ActionAnimationStart = reader.ReadInt64();
            humanoid.ActionAnimationTile = reader.ReadTile();
            humanoid.ActionDrawTile = reader.ReadTile();
            humanoid.HiddenObjectId = reader.ReadInt32();
            // Morph data exists only from version 72 on and only inside an action animation block,
            // matching how WriteState nests it.
            if ((reader.Version >= 72 || reader.Version == 0) && reader.ReadBool())
            {
                humanoid.MorphAnimation = new AnimationRef(reader.ReadInt32(), reader.ReadInt32());
                humanoid.MorphFlip = reader.ReadBool();
                humanoid.MorphRounds = reader.ReadInt32();
            }
            humanoid.ActionAnimationSpeed = reader.Version is >= 101 or 0 ? reader.ReadInt32() : 1;
            humanoid.ActionAnimationFrameTicks = reader.Version is >= 114 or 0 ? reader.ReadInt32() : 1;
        }

        // Read last because WriteState writes the behaviour last.
        humanoid.Behaviour = HumanoidBehaviour.Read(reader);
        return humanoid;
    }

    public const decimal StartWarmth = 0.29m;
    public const decimal PatientStartWarmth = 0.5m;

    /// <summary>
    /// Uses the standard patient look.
    /// </summary>
    public static Humanoid CreateRandomPatient(int id, TilePosition tile, SimRandom random, int hospitalPlayer = -1)
    {
        return CreatePatient(id, tile, random, PatientLook.Standard, hospitalPlayer);
    }

    /// <summary>
    /// Each look picks a type and random layer values; every value set here is even, since draws
    /// are doubled, and layers left unset stay zero. Any look without its own branch falls through
    /// to the standard male or female choice at the end.
    /// </summary>
    public static Humanoid CreatePatient(int id, TilePosition tile, SimRandom random,
        PatientLook look, int hospitalPlayer = -1)
    {
        Span<byte> layers = stackalloc byte[LayerCount];
        HumanoidType type;
        if (look == PatientLook.SlackTongue)
        {
            if (random.NextInclusive(0, 1) == 1)
            {
                layers[0] = (byte)(random.NextInclusive(5, 8) * 2);
                type = HumanoidType.SlackFemalePatient;
            }
            else
            {
                layers[0] = (byte)(random.NextInclusive(1, 5) * 2);
                type = HumanoidType.SlackMalePatient;
            }

            layers[1] = (byte)(random.NextInclusive(0, 3) * 2);
            return new Humanoid(id, tile, type, layers)
                { HospitalPlayer = hospitalPlayer, Warmth = PatientStartWarmth };
        }

        if (look == PatientLook.FracturedBones)
        {
            layers[0] = (byte)(random.NextInclusive(1, 5) * 2);
            int head = random.NextInclusive(0, 2);
            layers[2] = (byte)(head * 2);
            int arms = random.NextInclusive(0, 5);
            // A draw of 3 becomes 4, so arms is 0, 1, 2, 4 or 5; legs are treated the same way.
            arms = arms == 3 ? 4 : arms;
            layers[3] = (byte)(arms * 2);
            int legs = random.NextInclusive(0, 5);
            legs = legs == 3 ? 4 : legs;
            // When head and arms are both 0, legs are forced to 1, so layer 4 becomes 2 whatever
            // legs drew.
            layers[4] = (byte)((head == 0 && arms == 0 ? 1 : legs) * 2);
            layers[1] = (byte)(random.NextInclusive(0, 3) * 2);
            return new Humanoid(id, tile, HumanoidType.AlternateMalePatient, layers)
                { HospitalPlayer = hospitalPlayer, Warmth = PatientStartWarmth };
        }

        if (look == PatientLook.Elvis)
        {
            layers[0] = (byte)(random.NextInclusive(1, 3) * 2);
            return new Humanoid(id, tile, HumanoidType.ElvisPatient, layers)
                { HospitalPlayer = hospitalPlayer, Warmth = PatientStartWarmth };
        }

        if (look == PatientLook.Invisible)
        {
            layers[0] = 2;
            layers[2] = 4;
            return new Humanoid(id, tile, HumanoidType.InvisiblePatient, layers)
                { HospitalPlayer = hospitalPlayer, Warmth = PatientStartWarmth };
        }

        if (look == PatientLook.Transparent)
        {
            if (random.NextInclusive(0, 1) == 0)
            {
                type = HumanoidType.TransparentMalePatient;
                layers[0] = (byte)(random.NextInclusive(1, 5) * 2);
                layers[2] = (byte)(random.NextInclusive(0, 2) * 2);
            }
            else
            {
                type = HumanoidType.TransparentFemalePatient;
                layers[0] = (byte)(random.NextInclusive(1, 4) * 2);
            }

            layers[1] = (byte)(random.NextInclusive(0, 3) * 2);
            return new Humanoid(id, tile, type, layers)
                { HospitalPlayer = hospitalPlayer, Warmth = PatientStartWarmth };
        }

        if (look == PatientLook.Hairyitis)
        {
            layers[0] = (byte)(random.NextInclusive(1, 5) * 2);
            layers[1] = (byte)(random.NextInclusive(0, 3) * 2);
            layers[2] = (byte)(random.NextInclusive(0, 1) * 2);
            return new Humanoid(id, tile, HumanoidType.ChewbaccaPatient, layers)
                { HospitalPlayer = hospitalPlayer, Warmth = PatientStartWarmth };
        }

        if (look == PatientLook.Baldness)
        {
            layers[0] = 12;
            layers[1] = (byte)(random.NextInclusive(0, 3) * 2);
            return new Humanoid(id, tile, HumanoidType.SlackMalePatient, layers)
                { HospitalPlayer = hospitalPlayer, Warmth = PatientStartWarmth };
        }

        if (look == PatientLook.Pregnant)
        {
            layers[0] = (byte)(random.NextInclusive(1, 4) * 2);
            layers[1] = (byte)(random.NextInclusive(0, 3) * 2);
            return new Humanoid(id, tile, HumanoidType.StandardFemalePatient, layers)
                { HospitalPlayer = hospitalPlayer, Warmth = PatientStartWarmth };
        }

        if (look == PatientLook.Alien)
        {
            if (random.NextInclusive(0, 1) == 0)
            {
                type = HumanoidType.AlienMalePatient;
                layers[0] = (byte)(random.NextInclusive(1, 5) * 2);
                layers[2] = (byte)(random.NextInclusive(0, 1) * 2);
            }
            else
            {
                type = HumanoidType.AlienFemalePatient;
                layers[0] = (byte)(random.NextInclusive(2, 4) * 2);
            }

            layers[1] = (byte)(random.NextInclusive(0, 3) * 2);
            return new Humanoid(id, tile, type, layers)
                { HospitalPlayer = hospitalPlayer, Warmth = PatientStartWarmth };
        }

        if (look == PatientLook.BloatyHead)
        {
            layers[0] = (byte)(random.NextInclusive(6, 8) * 2);
            layers[1] = (byte)(random.NextInclusive(0, 3) * 2);
            layers[2] = (byte)(random.NextInclusive(0, 1) * 2);
            return new Humanoid(id, tile, HumanoidType.StandardMalePatient, layers)
                { HospitalPlayer = hospitalPlayer, Warmth = PatientStartWarmth };
        }

        // The standard look uses Next(2) for the male or female choice; male patients also get
        // layer 2.
        if (random.Next(2) == 0)
        {
            type = HumanoidType.StandardMalePatient;
            layers[0] = (byte)(random.NextInclusive(1, 5) * 2);
            layers[2] = (byte)(random.NextInclusive(0, 2) * 2);
        }
        else
        {
            type = HumanoidType.StandardFemalePatient;
            layers[0] = (byte)(random.NextInclusive(1, 4) * 2);
        }

        layers[1] = (byte)(random.NextInclusive(0, 3) * 2);
        return new Humanoid(id, tile, type, layers)
            { HospitalPlayer = hospitalPlayer, Warmth = PatientStartWarmth };
    }

    /// <summary>
    /// VIPs walk slowly, advancing only every other tick.
    /// </summary>
    public static Humanoid CreateVip(int id, TilePosition tile, int hospitalPlayer)
    {
        return new Humanoid(id, tile, HumanoidType.Vip, [])
        {
            HospitalPlayer = hospitalPlayer,
            IsSlow = true,
        };
    }

    public static Humanoid CreateInspector(int id, TilePosition tile, int hospitalPlayer)
    {
        return new Humanoid(id, tile, HumanoidType.Inspector, [])
        {
            HospitalPlayer = hospitalPlayer,
        };
    }

    /// <summary>
    /// HospitalPlayer is set to the employer. Any staff class other than nurse, doctor or handyman
    /// becomes a receptionist.
    /// </summary>
    public static Humanoid CreateStaff(int id, TilePosition tile, StaffProfile profile, int employer)
    {
        Span<byte> layers = stackalloc byte[LayerCount];
        layers[StaffLayer] = profile.Layer5;
        HumanoidType type = profile.Class switch
        {
            StaffClass.Nurse => HumanoidType.Nurse,
            StaffClass.Doctor => HumanoidType.Doctor,
            StaffClass.Handyman => HumanoidType.Handyman,
            _ => HumanoidType.Receptionist,
        };
        return new Humanoid(id, tile, type, layers) { Profile = profile, Employer = employer, HospitalPlayer = employer };
    }

    /// <summary>
    /// Any direction other than north, east or south is treated as west; the result is not checked
    /// against the map.
    /// </summary>
    internal static TilePosition Neighbour(TilePosition tile, Direction direction) =>
        direction switch
        {
            Direction.North => tile with { Y = tile.Y - 1 },
            Direction.East => tile with { X = tile.X + 1 },
            Direction.South => tile with { Y = tile.Y + 1 },
            _ => tile with { X = tile.X - 1 },
        };

    /// <summary>
    /// Returns null for the same tile, a diagonal tile or any tile more than one step away.
    /// </summary>
    internal static Direction? DirectionTo(TilePosition from, TilePosition to)
    {
        int dx = to.X - from.X;
        int dy = to.Y - from.Y;
        return (dx, dy) switch
        {
            (0, -1) => Direction.North,
            (1, 0) => Direction.East,
            (0, 1) => Direction.South,
            (-1, 0) => Direction.West,
            _ => null,
        };
    }

    /// <summary>
    /// Needs the travel flag on the source tile plus a neighbour that lies inside the map and is
    /// passable.
    /// </summary>
    static bool CanTravel(LevelMap map, TilePosition from, Direction direction)
    {
        TileFlags flag = direction switch
        {
            Direction.North => TileFlags.CanTravelNorth,
            Direction.East => TileFlags.CanTravelEast,
            Direction.South => TileFlags.CanTravelSouth,
            _ => TileFlags.CanTravelWest,
        };
        TilePosition next = Neighbour(from, direction);
        return map[from.X, from.Y].Has(flag)
            && map.Contains(next.X, next.Y)
            && map[next.X, next.Y].Has(TileFlags.Passable);
    }
}
