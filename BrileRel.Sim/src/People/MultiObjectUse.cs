/*
 * Runs one two-humanoid use of a room object as a series of animation phases: the begin phases,
 * one middle in-use phase, then the finish phases. Start picks an animation variant, copies
 * appearance layers and enters phase zero. Update is ticked each round: it counts down Timer, and
 * when Timer reaches zero it repeats the middle phase or advances to the next phase. End or Abort
 * restores the saved layers, visibility and positions. Each step looks up the machine and partner
 * again through Resolve by their stored ids, and Read and WriteOptional carry the same state
 * through saves.
 */
namespace BrileRel.Sim.People;

using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Serialization;

/// <summary>
/// Drives an object that two humanoids use together, including the cardiogram loop.
/// </summary>
public sealed partial class MultiObjectUse
{
    public int ObjectId { get; }
    public int UseWithId { get; }
    /// <summary>
    /// Index into the resolved Phases sequence; the value Begin.Count is the middle in-use phase.
    /// </summary>
    public int Phase { get; private set; }
    /// <summary>
    /// Rounds left in the current phase; Update advances only once this reaches zero.
    /// </summary>
    public int Timer { get; private set; }
    /// <summary>
    /// Extra repeats of the middle phase still owed; each repeat takes one off, and it never drops
    /// below zero.
    /// </summary>
    public int InUseRounds { get; private set; }
    /// <summary>
    /// While set, the middle phase keeps repeating even after InUseRounds is zero, and the finish
    /// phases do not start.
    /// </summary>
    internal bool HoldInUse { get; set; }
    public int Variant { get; private set; }
    public bool IsCardiogram { get; private init; }
    /// <summary>
    /// A negative value means layer 3 was not overridden, so End and Abort leave it alone.
    /// </summary>
    private int UseLayer3 { get; init; } = -1;
    /// <summary>
    /// Inclusive range measured in CorsixPhase numbering, not in raw phase indices.
    /// </summary>
    private (int Start, int End)? InvisiblePhases { get; init; }
    private byte OldLayer3 { get; set; }
    private byte OldLayer3UseWith { get; set; }

    // A cardiogram spell lasts six rounds and its spell index runs -2..2;
    // the speed is 3 - abs(spell).
    private int CardioTimer { get; set; } = 6;
    private int CardioSpell { get; set; } = -2;
    private int CardioSpeed { get; set; } = 1;
    private const int PatientLayers = 5;
    private const int Layer3 = 3;
    private const int CardioSpellRounds = 6;

    private MultiObjectUse(int objectId, int useWithId)
    {
        ObjectId = objectId;
        UseWithId = useWithId;
    }

    internal static MultiObjectUse? Start(
        Simulation simulation,
        Humanoid humanoid,
        RoomObject placed,
        Humanoid useWith,
        int layer3 = -1,
        int inUseRounds = 0,
        (int Start, int End)? invisiblePhases = null,
        bool cardiogram = false)
    {
        ObjectDefinition? definition = simulation.Content.FindObject(placed.ObjectType);
        // A null definition or a failed MultiUse match both fall through to the null return, so
        // the caller gets no use object.
        if (definition?.MultiUse(placed.Orientation, humanoid.Type, useWith.Type)
            is not (var variants, _))
        {
            return null;
        }

        var use = new MultiObjectUse(placed.Id, useWith.Id)
        {
            UseLayer3 = layer3,
            InUseRounds = inUseRounds,
            InvisiblePhases = invisiblePhases,
            IsCardiogram = cardiogram,
            Variant = variants!.Count > 1 ? simulation.Random.Next(variants.Count) : 0,
        };

        if (humanoid.Profile is not null)
        {
            // Copies the partner's first five layers, 0 to 4, onto a humanoid that has a profile;
            // otherwise only layer 5 is copied, and only when the partner has a profile.
            for (int layer = 0; layer < PatientLayers; layer++)
            {
                humanoid.SetLayer(layer, useWith.Layers[layer]);
            }
        }
        else if (useWith.Profile is not null)
        {
            humanoid.SetLayer(PatientLayers, useWith.Layers[PatientLayers]);
        }

        if (layer3 >= 0)
        {
            // The old values are saved before overwriting so that End and Abort can put both
            // humanoids back.
            use.OldLayer3 = humanoid.Layers[Layer3];
            use.OldLayer3UseWith = useWith.Layers[Layer3];
            humanoid.SetLayer(Layer3, (byte)layer3);
            useWith.SetLayer(Layer3, (byte)layer3);
        }

        use.EnterPhase(simulation, humanoid, 0);
        return use;
    }

    internal ObjectUseEvent Update(Simulation simulation, Humanoid humanoid)
    {
        Timer--;
        if (Timer > 0)
        {
            return ObjectUseEvent.None;
        }

        // If the machine or partner has gone, or the definition no longer matches, the use ends at
        // once.
        if (Resolve(simulation, humanoid) is not (var machine, var orientation, var animations, _, var secondaryUse))
        {
            return End(simulation, humanoid);
        }

        // On the in-use path the machine is left at the end of phase zero, so
        // the finish phase only gets a chance once the round count has run out;
        // until then the machine loops its own phase zero.
        if (Phase == animations.Begin.Count && (InUseRounds > 0 || HoldInUse))
        {
            InUseRounds = Math.Max(InUseRounds - 1, 0);
            EnterPhase(simulation, humanoid, Phase);
            return ObjectUseEvent.Loop;
        }

        // Runs only after InUseRounds and HoldInUse have released the middle phase. The spell
        // index starts at -2 and each rollover, every six rounds, adds one, so the speed goes 1,
        // 2, 3, 2, 1; when the index reaches 3 the loop stops. That gives five spells of six
        // rounds, 30 loop rounds in all.
        if (Phase == animations.Begin.Count && IsCardiogram && CardioSpell < 3)
        {
            bool holdInUse = CardiogramLoop();
            // While a spell is still counting, the partner plays the first begin phase's secondary
            // animation; on rollover the phase's own secondary plays.
            EnterPhase(simulation, humanoid, Phase, holdInUse ? animations.Begin.FirstOrDefault().Secondary : null);
            return ObjectUseEvent.Loop;
        }

        int next = Phase + 1;
        // Runs on the step into the middle phase. The partner is moved to the first offset that is
        // set, relative to the machine tile.
        if (next == animations.Begin.Count)
        {
            (int dx, int dy) = orientation.FinishSecondaryUsePosition
                ?? orientation.SecondaryUsePosition
                ?? orientation.Use;
            secondaryUse!.PlaceAt(new TilePosition(machine!.Tile.X + dx, machine.Tile.Y + dy));
            if (orientation.FinishSecondaryFacing is { } facing)
            {
                secondaryUse.Face(facing);
            }
        }

        // With two begin phases and one finish phase, the phases are 0 to 3; after phase 3, next
        // is 4, which is at least 2 + 1 + 1, so the use ends.
        if (next >= animations.Begin.Count + 1 + animations.Finish.Count)
        {
            return End(simulation, humanoid);
        }

        EnterPhase(simulation, humanoid, next);
        return ObjectUseEvent.None;
    }

    private ObjectUseEvent End(Simulation simulation, Humanoid humanoid)
    {
        // The partner may already be gone, so every use of it below is null-guarded.
        Humanoid? useWith = simulation.FindEntity(UseWithId) as Humanoid;
        if (UseLayer3 >= 0)
        {
            humanoid.SetLayer(Layer3, OldLayer3);
            useWith?.SetLayer(Layer3, OldLayer3UseWith);
        }

        if (useWith is not null)
        {
            useWith.IsHidden = false;
            useWith.ClearActionAnimation();
        }

        humanoid.ClearActionAnimation();
        if (simulation.FindEntity(ObjectId) is RoomObject roomObject
            && simulation.Content.FindObject(roomObject.ObjectType)?.Orientations.GetValueOrDefault(roomObject.Orientation)
                is { } orientation)
        {
            (int dx, int dy) = orientation.FinishUsePosition ?? orientation.Use;
            humanoid.PlaceAt(new TilePosition(roomObject.Tile.X + dx, roomObject.Tile.Y + dy));
        }

        // When the object is a machine it is credited with the use. If that despawns the humanoid,
        // None is returned instead of Done.
        if (simulation.FindEntity(ObjectId) is RoomObject machineObject
            && machineObject.Machine is not null)
        {
            Machines.Used(simulation, machineObject, humanoid);
            if (humanoid.IsDespawning)
            {
                return ObjectUseEvent.None;
            }
        }

        return ObjectUseEvent.Done;
    }

    /// <summary>
    /// Unlike End, this also unhides the humanoid, places it at the plain Use offset rather than
    /// FinishUsePosition, and does not credit the machine.
    /// </summary>
    internal void Abort(Simulation simulation, Humanoid humanoid)
    {
        Humanoid? useWith = simulation.FindEntity(UseWithId) as Humanoid;
        if (UseLayer3 >= 0)
        {
            humanoid.SetLayer(Layer3, OldLayer3);
            useWith?.SetLayer(Layer3, OldLayer3UseWith);
        }

        if (useWith is not null)
        {
            useWith.IsHidden = false;
            useWith.ClearActionAnimation();
        }

        humanoid.IsHidden = false;
        humanoid.ClearActionAnimation();
        if (simulation.FindEntity(ObjectId) is RoomObject roomObject
            && simulation.Content.FindObject(roomObject.ObjectType)?.Orientations.GetValueOrDefault(roomObject.Orientation)
                is { } orientation)
        {
            humanoid.PlaceAt(new TilePosition(roomObject.Tile.X + orientation.Use.dx, roomObject.Tile.Y + orientation.Use.dy));
        }
    }

    /// <summary>
    /// Cardiogram loop: count the six-round spell and, on rollover, step the
    /// spell index; the spell index then sets the animation speed. Returns
    /// <c>true</c> while the six-round count is still running, <c>false</c>
    /// when it rolls over.
    /// </summary>
    private bool CardiogramLoop()
    {
        CardioTimer--;
        if (CardioTimer != 0)
        {
            return true;
        }

        // When this reaches 3 the speed keeps its last value; Update then leaves the middle phase.
        CardioSpell++;
        if (CardioSpell < 3)
        {
            CardioSpeed = 3 - Math.Abs(CardioSpell);
        }

        // The six-round count restarts on every rollover, including the final one.
        CardioTimer = CardioSpellRounds;
        return false;
    }

    private void EnterPhase(
        Simulation simulation,
        Humanoid humanoid,
        int phase,
        AnimationRef? secondaryOverride = null)
    {
        Phase = phase;
        if (Resolve(simulation, humanoid) is not var (machine, orientation, animations, flip, useWith))
        {
            // One round lets the next Update call run at once; there Resolve fails again and the
            // use ends.
            Timer = 1;
            return;
        }

        MultiUsePhase sequence = animations.Phases.ElementAt(phase);
        TilePosition primaryPosition;
        TilePosition attachPosition;
        // In this case the humanoid stands on the use tile and the animation is attached there.
        // Otherwise it is drawn from the machine tile with a separate render-attach offset.
        if (orientation.AnimateFromUsePosition)
        {
            primaryPosition = new TilePosition(
                machine.Tile.X + orientation.Use.dx,
                machine.Tile.Y + orientation.Use.dy);
            attachPosition = primaryPosition;
        }
        else
        {
            primaryPosition = machine.Tile;
            attachPosition = new TilePosition(
                machine.Tile.X + orientation.RenderAttach.dx,
                machine.Tile.Y + orientation.RenderAttach.dy);
        }

        bool cardioPhase = phase == animations.Begin.Count;
        humanoid.SetActionAnimation(simulation, sequence.Primary, flip, primaryPosition, attachPosition, machine.Id,
            IsCardiogram && cardioPhase ? CardioSpeed : 1);
        if (secondaryOverride is { } secondary)
        {
            // An override also drops any morph so that the replaced secondary is not morphed.
            sequence = sequence with { Secondary = secondary, SecondaryMorph = null };
        }

        if (sequence.Secondary is { } secondaryAnimation)
        {
            useWith.SetActionAnimation(simulation, secondaryAnimation, flip, useWith.Tile, useWith.Tile);
            useWith.IsHidden = false;
            if (sequence.SecondaryMorph is { } morph)
            {
                useWith.SetMorph(morph, flip, 1);
            }
        }
        else if (InvisiblePhases is { } range
            && (CorsixPhase(animations, phase) < range.Start || CorsixPhase(animations, phase) > range.End))
        {
            useWith.ClearActionAnimation();
            useWith.IsHidden = false;
        }
        else
        {
            useWith.IsHidden = true;
        }

        // The phase lasts for whichever is longer: the primary animation or the sequence length in
        // the partner's frame ticks.
        Timer = Math.Max(
            humanoid.AnimationTicks(sequence.Primary),
            sequence.Length * useWith.FrameTicks);
    }

    private static int CorsixPhase(MultiUseAnimations animations, int phase)
        => phase >= animations.Begin.Count ? phase - animations.Begin.Count : phase - 5;

    private (RoomObject Machine, ObjectOrientation Orientation, MultiUseAnimations Animations, bool Flip, Humanoid UseWith)? Resolve(
        Simulation simulation,
        Humanoid humanoid)
    {
        if (simulation.FindEntity(ObjectId) is not RoomObject machine
            || simulation.FindEntity(UseWithId) is not Humanoid useWith
            || simulation.Content.FindObject(machine.ObjectType) is not { } definition
            || definition.Orientations.GetValueOrDefault(machine.Orientation) is not { } orientation
            || definition.MultiUse(machine.Orientation, humanoid.Type, useWith.Type)
                is not { Animations: var variants, FlippedFromOpposite: var flip })
        {
            return null;
        }

        // The stored variant is clamped so that a definition with fewer variants than when the use
        // started still resolves.
        return (machine, orientation, variants[Math.Min(Variant, variants.Count - 1)], flip, useWith);
    }

    internal static MultiObjectUse Read(SimReader reader)
    {
        int objectId = reader.ReadInt32();
        int useWithId = reader.ReadInt32();
        int phase = reader.ReadInt32();
        int timer = reader.ReadInt32();
        int variant = reader.ReadInt32();
        int layer3 = reader.ReadInt32();
        byte oldLayer3 = reader.ReadByte();
        byte oldLayer3UseWith = reader.ReadByte();
        // Older streams lack this field and read it as zero; a version of zero reads every field.
        int inUseRounds = reader.Version >= 63 || reader.Version == 0 ? reader.ReadInt32() : 0;
        (int Start, int End)? invisible = reader.Version >= 69 || reader.Version == 0 ? reader.ReadBool() ? (reader.ReadInt32(), reader.ReadInt32()) : null : null;
        // The initializer reads the four cardiogram fields in order, so the stream order must stay
        // IsCardiogram, timer, spell, speed. Older streams keep the defaults: not a cardiogram,
        // timer 6, spell -2, speed 1. HoldInUse is not stored and reads back as false.
        return reader.Version >= 101 || reader.Version == 0
            ? new MultiObjectUse(objectId, useWithId)
            {
                IsCardiogram = reader.ReadBool(),
                CardioTimer = reader.ReadInt32(),
                CardioSpell = reader.ReadInt32(),
                CardioSpeed = reader.ReadInt32(),
                Phase = phase,
                Timer = timer,
                Variant = variant,
                UseLayer3 = layer3,
                OldLayer3 = oldLayer3,
                OldLayer3UseWith = oldLayer3UseWith,
                InUseRounds = inUseRounds,
                InvisiblePhases = invisible,
            }
            : new MultiObjectUse(objectId, useWithId)
            {
                Phase = phase,
                Timer = timer,
                Variant = variant,
                UseLayer3 = layer3,
                OldLayer3 = oldLayer3,
                OldLayer3UseWith = oldLayer3UseWith,
                InUseRounds = inUseRounds,
                InvisiblePhases = invisible,
            };
    }

    internal static void WriteOptional(SimWriter writer, MultiObjectUse? use)
    {
        // A presence flag comes first, so ReadOptional knows whether a record follows.
        writer.WriteBool(use is not null);
        use?.Write(writer);
    }

    internal static MultiObjectUse? ReadOptional(SimReader reader)
        => reader.ReadBool() ? Read(reader) : null;
}
