namespace BrileRel.Sim.Commands;

using BrileRel.Sim.Disasters;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Serialization;

/// <summary>
/// A command that moves a patient to a specific position in their current queue.
/// </summary>
/// <param name="PatientId">The id of the patient.</param>
/// <param name="Position">The position in the queue (clamped to its bounds).</param>
public sealed record MoveInQueueCommand(int PatientId, int Position) : Command
{
    /// <inheritdoc/>
    public override CommandKind Kind => CommandKind.MoveInQueue;

    /// <inheritdoc/>
    public override void Execute(Simulation simulation, int player)
    {
        // A command for another player's patient, a despawning patient or a patient outside any
        // queue does nothing.
        if (simulation.FindEntity(this.PatientId) is Humanoid patient
            && patient.Behaviour is PatientBehaviour behaviour
            && !patient.IsDespawning
            && patient.HospitalPlayer == player
            && behaviour.CurrentQueue(simulation) is { } queue)
        {
            // The patient's index is looked up when the command runs, so a command issued against
            // an older queue order still moves the right patient.
            queue.Move(simulation, queue.IndexOf(patient.Id), this.Position);
        }
    }

    /// <inheritdoc/>
    protected override void WriteArguments(SimWriter writer)
    {
        // The write order is part of the serialized form, so changing it changes the format.
        writer.WriteInt32(this.PatientId);
        writer.WriteInt32(this.Position);
    }
}

/// <summary>
/// A command that orders a patient to proceed to a specific treatment room.
/// </summary>
/// <param name="PatientId">The id of the patient.</param>
/// <param name="RoomId">The id of the treatment room.</param>
public sealed record SendPatientToRoomCommand(int PatientId, int RoomId) : Command
{
    /// <inheritdoc/>
    public override CommandKind Kind => CommandKind.SendPatientToRoom;

    /// <inheritdoc/>
    public override void Execute(Simulation simulation, int player)
    {
        // Both the patient and the target room must belong to the issuing player.
        if (simulation.FindEntity(this.PatientId) is Humanoid patient
            && patient.Behaviour is PatientBehaviour behaviour
            && !patient.IsDespawning
            && patient.HospitalPlayer == player
            && simulation.FindEntity(this.RoomId) is Room room
            && Rooms.RoomBuilder.IsOwnedBy(simulation.Map, room, player))
        {
            behaviour.SendToRoom(simulation, patient, room);
        }
    }

    /// <inheritdoc/>
    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteInt32(this.PatientId);
        writer.WriteInt32(this.RoomId);
    }
}

/// <summary>
/// A command that assigns a handyman to a map parcel, or back to the hospital.
/// </summary>
/// <param name="HandymanId">The id of the handyman.</param>
/// <param name="Parcel">The map parcel index, or <c>0</c> for none.</param>
public sealed record SetHandymanParcelCommand(int HandymanId, int Parcel) : Command
{
    /// <inheritdoc/>
    public override CommandKind Kind => CommandKind.SetHandymanParcel;

    /// <inheritdoc/>
    public override void Execute(Simulation simulation, int player)
    {
        // Parcel 0 sends the handyman back to the hospital. Any other value must be a parcel index
        // from 1 to ParcelCount - 1 that this player owns. Parcel owners are stored one-based, so
        // this player's parcels report player + 1. Any other value leaves the assignment
        // unchanged.
        if (simulation.FindEntity(this.HandymanId) is Humanoid handyman
            && handyman.Behaviour is HandymanBehaviour behaviour
            && !handyman.IsDespawning
            && handyman.Employer == player
            && (this.Parcel == 0
                || (this.Parcel > 0
                    && this.Parcel < simulation.Map.ParcelCount
                    && simulation.Map.GetParcelOwner(this.Parcel) == player + 1)))
        {
            behaviour.Parcel = this.Parcel;
        }
    }

    /// <inheritdoc/>
    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteInt32(this.HandymanId);
        writer.WriteInt32(this.Parcel);
    }
}

/// <summary>
/// A command that raises a handyman's priority for a maintenance task.
/// </summary>
/// <param name="HandymanId">The id of the handyman.</param>
/// <param name="Task">The maintenance task.</param>
public sealed record IncreaseHandymanPriorityCommand(int HandymanId, HandymanTaskType Task) : Command
{
    /// <inheritdoc/>
    public override CommandKind Kind => CommandKind.IncreaseHandymanPriority;

    /// <inheritdoc/>
    public override void Execute(Simulation simulation, int player)
    {
        if (simulation.FindEntity(this.HandymanId) is Humanoid handyman
            && handyman.Behaviour is HandymanBehaviour behaviour
            && !handyman.IsDespawning
            && handyman.Employer == player
            && Enum.IsDefined(this.Task))
        {
            behaviour.IncreasePriority(this.Task);
            // The priority change is flagged on the employer's hospital. The Employer check above
            // makes this the same player's entry.
            simulation.Hospitals[player].HandymanPrioritiesChanged = true;
        }
    }

    /// <inheritdoc/>
    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteInt32(this.HandymanId);
        // The task is written as one byte. Enum values above 255 would be cut down by this cast
        // and would no longer round-trip.
        writer.WriteByte((byte)this.Task);
    }
}

/// <summary>
/// A command that holds or releases the opening watch.
/// </summary>
/// <param name="Hold">Whether to hold the hospital ready to open.</param>
public sealed record HoldOpeningWatchCommand(bool Hold) : Command
{
    /// <inheritdoc/>
    public override CommandKind Kind => CommandKind.HoldOpeningWatch;

    /// <inheritdoc/>
    public override void Execute(Simulation simulation, int player)
    {
        // A player index outside the hospital list is ignored rather than throwing.
        if (player >= 0 && player < simulation.Hospitals.Count)
        {
            simulation.Hospitals[player].HoldOpeningWatch(this.Hold);
        }
    }

    /// <inheritdoc/>
    protected override void WriteArguments(SimWriter writer) => writer.WriteBool(this.Hold);
}

/// <summary>
/// A command that calls a handyman to a player's broken machine.
/// </summary>
/// <param name="MachineId">The id of the machine.</param>
public sealed record CallHandymanCommand(int MachineId) : Command
{
    /// <inheritdoc/>
    public override CommandKind Kind => CommandKind.CallHandyman;

    /// <inheritdoc/>
    public override void Execute(Simulation simulation, int player)
    {
        if (OwnMachine(simulation, this.MachineId, player) is { } machine)
        {
            Objects.Machines.CallHandyman(machine);
        }
    }

    /// <inheritdoc/>
    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(this.MachineId);

    /// <summary>
    /// This returns the machine only when it still works as a machine, isn't destroyed, sits in an
    /// existing room that hasn't crashed, and that room belongs to the player. Otherwise it returns
    /// null. The call and replace commands share it, so both apply the same rule.
    /// </summary>
    internal static RoomObject? OwnMachine(Simulation simulation, int machineId, int player)
    {
        return simulation.FindEntity(machineId) is RoomObject machine
            && machine.Machine is not null
            && !machine.IsDestroyed
            && simulation.FindEntity(machine.RoomId) is Room room
            && !room.IsCrashed
            && RoomVisits.Owner(simulation, room) == player
            ? machine
            : null;
    }
}

/// <summary>
/// A command that commissions a broken machine's replacement.
/// </summary>
/// <param name="MachineId">The id of the machine.</param>
public sealed record ReplaceMachineCommand(int MachineId) : Command
{
    /// <inheritdoc/>
    public override CommandKind Kind => CommandKind.ReplaceMachine;

    /// <inheritdoc/>
    public override void Execute(Simulation simulation, int player)
    {
        if (CallHandymanCommand.OwnMachine(simulation, this.MachineId, player) is { } machine
            && player >= 0 && player < simulation.Hospitals.Count)
        {
            Objects.Machines.Replace(simulation, simulation.Hospitals[player], machine);
        }
    }

    /// <inheritdoc/>
    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(this.MachineId);
}

/// <summary>
/// A command that shoots a plague rat by hand.
/// </summary>
/// <param name="RatId">The id of the rat.</param>
public sealed record ShootRatCommand(int RatId) : Command
{
    /// <inheritdoc/>
    public override CommandKind Kind => CommandKind.ShootRat;

    /// <inheritdoc/>
    public override void Execute(Simulation simulation, int player) =>
        Rats.Shoot(simulation, player, simulation.FindEntity(this.RatId) as Rat);

    /// <inheritdoc/>
    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(this.RatId);
}
