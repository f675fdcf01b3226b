/*
 * Defines the player-issued game commands, each a record that carries its own arguments, reports
 * its CommandKind, applies itself to a Simulation for a given player index and writes its
 * arguments through a SimWriter. The report, emergency, epidemic and vaccination commands work on
 * hospital state or hand off to the Emergencies and Epidemics helpers. The patient commands look
 * the patient up by entity id and act only if it is a live patient of the issuing player. Invalid
 * or stale input is dropped silently rather than throwing.
 */
using System;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

/// <summary>
/// The player closes a VIP, emergency, disease or epidemic report from their fax tray.
/// </summary>
public sealed record CloseReportCommand(FaxReport Report) : Command
{
    public override CommandKind Kind => CommandKind.CloseReport;

    public override void Execute(Simulation simulation, int player)
    {
        // Player indexes the Hospitals list directly, so an out-of-range value would throw; it is
        // ignored instead.
        if (player < 0 || player >= simulation.Hospitals.Count)
            return;
        Hospital hospital = simulation.Hospitals[player];
        switch (Report)
        {
            case FaxReport.Vip:
                hospital.Vips.Report = null;
                break;
            case FaxReport.Emergency:
                hospital.Emergencies.Report = null;
                break;
            case FaxReport.Disease:
                // Disease reports are held as a list rather than a single slot, so closing one
                // removes the entry at the front; an empty list makes this a no-op.
                if (hospital.DiseaseReports.Count > 0)
                    hospital.DiseaseReports.RemoveAt(0);
                break;
            case FaxReport.Epidemic:
                hospital.Epidemics.Report = null;
                break;
        }
    }

    /// <summary>
    /// The report kind is written as one byte, so FaxReport values must stay within 0 to 255 to
    /// survive serialisation.
    /// </summary>
    protected override void WriteArguments(SimWriter writer) => writer.WriteByte((byte)Report);
}

/// <summary>The player accepts or refuses an emergency.</summary>
public sealed record AnswerEmergencyCommand(bool Accept) : Command
{
    public override CommandKind Kind => CommandKind.AnswerEmergency;

    public override void Execute(Simulation simulation, int player) =>
        Emergencies.Answer(simulation, player, Accept);

    protected override void WriteArguments(SimWriter writer) => writer.WriteBool(Accept);
}

/// <summary>The player chooses to inform about or cover up an epidemic.</summary>
public sealed record AnswerEpidemicCommand(bool CoverUp) : Command
{
    public override CommandKind Kind => CommandKind.AnswerEpidemic;

    public override void Execute(Simulation simulation, int player) =>
        Epidemics.Answer(simulation, player, CoverUp);

    protected override void WriteArguments(SimWriter writer) => writer.WriteBool(CoverUp);
}

/// <summary>The player marks an individual patient for vaccination.</summary>
public sealed record VaccinateCommand(int PatientId) : Command
{
    public override CommandKind Kind => CommandKind.Vaccinate;

    /// <summary>
    /// Only the player and patient id are passed on; any lookup or ownership checks for this path
    /// happen inside Epidemics.MarkForVaccination.
    /// </summary>
    public override void Execute(Simulation simulation, int player) =>
        Epidemics.MarkForVaccination(simulation, player, PatientId);

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(PatientId);
}

/// <summary>The player answers a patient's request.</summary>
public sealed record AnswerPatientCommand(int PatientId, PatientAnswer Answer) : Command
{
    public override CommandKind Kind => CommandKind.AnswerPatient;

    public override void Execute(Simulation simulation, int player)
    {
        // Each patient command runs the same filter: the id must resolve to a Humanoid with a
        // PatientBehaviour that is not despawning and belongs to the issuing player's hospital. If
        // any check fails, the command does nothing, which covers patients that left between
        // issuing and executing.
        if (simulation.FindEntity(PatientId) is not Humanoid humanoid)
            return;
        if (humanoid.Behaviour is not PatientBehaviour behaviour || humanoid.IsDespawning)
            return;
        if (humanoid.HospitalPlayer != player)
            return;
        behaviour.Answer(simulation, humanoid, Answer);
    }

    protected override void WriteArguments(SimWriter writer)
    {
        // Arguments are written in declaration order, patient id then answer byte, so a reader
        // must consume them in the same order.
        writer.WriteInt32(PatientId);
        writer.WriteByte((byte)Answer);
    }
}

/// <summary>The player sends a patient home.</summary>
public sealed record SendPatientHomeCommand(int PatientId) : Command
{
    public override CommandKind Kind => CommandKind.SendPatientHome;

    public override void Execute(Simulation simulation, int player)
    {
        if (simulation.FindEntity(PatientId) is not Humanoid humanoid)
            return;
        if (humanoid.Behaviour is not PatientBehaviour behaviour || humanoid.IsDespawning)
            return;
        if (humanoid.HospitalPlayer != player)
            return;
        behaviour.SendHome(simulation, humanoid);
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(PatientId);
}

/// <summary>'Go to Reception'.</summary>
public sealed record SendPatientToReceptionCommand(int PatientId) : Command
{
    public override CommandKind Kind => CommandKind.SendPatientToReception;

    public override void Execute(Simulation simulation, int player)
    {
        if (simulation.FindEntity(PatientId) is not Humanoid humanoid)
            return;
        if (humanoid.Behaviour is not PatientBehaviour behaviour || humanoid.IsDespawning)
            return;
        if (humanoid.HospitalPlayer != player)
            return;
        behaviour.SendToReception(simulation, humanoid);
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(PatientId);
}

/// <summary>'Guess Cure'.</summary>
public sealed record GuessPatientCureCommand(int PatientId) : Command
{
    public override CommandKind Kind => CommandKind.GuessPatientCure;

    public override void Execute(Simulation simulation, int player)
    {
        if (simulation.FindEntity(PatientId) is not Humanoid humanoid)
            return;
        if (humanoid.Behaviour is not PatientBehaviour behaviour || humanoid.IsDespawning)
            return;
        if (humanoid.HospitalPlayer != player)
            return;
        behaviour.GuessCure(simulation, humanoid);
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(PatientId);
}

/// <summary>The player changes the maximum size of a room's or desk's queue.</summary>
public sealed record ChangeQueueSizeCommand(int OwnerId, int Amount) : Command
{
    public override CommandKind Kind => CommandKind.ChangeQueueSize;

    public override void Execute(Simulation simulation, int player)
    {
        // A room id matches when RoomBuilder confirms the player owns the room, giving its door
        // queue. A room object with a desk matches when the parcel under its tile is owned by
        // player + 1, giving the desk's queue. Parcel owners are therefore numbered from 1, so
        // player 0 matches owner 1. Any other entity, or one owned by someone else, yields null.
        HumanoidQueue? queue = simulation.FindEntity(OwnerId) switch
        {
            Room room when RoomBuilder.IsOwnedBy(simulation.Map, room, player) => room.DoorQueue,
            RoomObject { Desk: { } desk } prop when simulation.Map.GetParcelOwner(simulation.Map[prop.Tile.X, prop.Tile.Y].Parcel) == player + 1
                => desk.Queue,
            _ => null
        };
        // Amount is passed through unchanged, and a null queue makes the call a no-op.
        queue?.ChangeMaxSize(Amount);
    }

    protected override void WriteArguments(SimWriter writer)
    {
        // Owner id is written before amount, and the reading side has to follow the same order.
        writer.WriteInt32(OwnerId);
        writer.WriteInt32(Amount);
    }
}
