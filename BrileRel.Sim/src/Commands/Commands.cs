/*
 * Concrete commands for spawning humanoids, spawning debug patients, walking, meandering and
 * marking room blueprints. Each record supplies its Kind, an Execute that checks its inputs
 * against the simulation and returns with no effect if they fail, and a WriteArguments whose field
 * order matches the Read arm in Command.
 */
using BrileRel.Sim.Economy;
using System;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Research;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.Commands;

/// <summary>Places a plain humanoid (a stand-in until patients and staff exist).</summary>
public sealed record SpawnHumanoidCommand(TilePosition Tile) : Command
{
    public override CommandKind Kind => CommandKind.SpawnHumanoid;

    public override void Execute(Simulation simulation, int player)
    {
        // Contains is checked first so that, through short-circuit evaluation, the map indexer is
        // never used with coordinates outside the map.
        if (!simulation.Map.Contains(Tile.X, Tile.Y) || !simulation.Map[Tile.X, Tile.Y].Has(TileFlags.Passable))
            return;
        // AddEntity hands the factory the id to use, so the new humanoid is built with that id.
        simulation.AddEntity(
            (id) => Humanoid.CreateRandomPatient(id, Tile, simulation.Random)
        );
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteTile(Tile);
}

/// <summary>Debug aid: spawns one patient with a chosen disease for a player and marks the patient as diagnosed.</summary>
public sealed record MakeDebugPatientCommand(string DiseaseId, TilePosition Tile) : Command
{
    public override CommandKind Kind => CommandKind.MakeDebugPatient;

    public override void Execute(Simulation simulation, int player)
    {
        // The player must be a valid index into Hospitals, because the new patient is created for
        // that player. The tile must also be on the map and passable.
        if (player < 0 || player >= simulation.Hospitals.Count || !simulation.Map.Contains(Tile.X, Tile.Y) || !simulation.Map[Tile.X, Tile.Y].Has(TileFlags.Passable))
            return;
        // The id must match exactly, using ordinal comparison, one of the diseases that
        // AvailableDiseases returns. A disease that is unknown or not currently available spawns
        // nothing.
        var disease = System.Linq.Enumerable.FirstOrDefault(simulation.Rules.Diseases.AvailableDiseases(), (d) => string.Equals(d.Id, DiseaseId, StringComparison.Ordinal));
        if (disease == null)
            return;
        var humanoid = simulation.AddEntity(
            (id) => Humanoid.CreatePatient(id, Tile, simulation.Random, disease.Look, player)
        );
        // The disease, insurance company and money are all set on the behaviour before it is
        // attached to the humanoid.
        var patient = new PatientBehaviour { Health = simulation.Random.Triangular(200, 1000) };
        patient.SetDisease(disease, PatientCare.ChooseInsuranceCompany(simulation), simulation.Rules.Needs);
        patient.Wallet = PatientCare.NewPatientMoney(simulation);
        humanoid.Behaviour = patient;
        // SetDiagnosed runs last, after the behaviour is attached, and receives the humanoid, the
        // behaviour and the disease.
        PatientCare.SetDiagnosed(simulation, humanoid, patient, disease);
    }

    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteString(DiseaseId);
        writer.WriteTile(Tile);
    }
}

/// <summary>Walks one humanoid to a tile.</summary>
public sealed record WalkToCommand(int HumanoidId, TilePosition Target) : Command
{
    public override CommandKind Kind => CommandKind.WalkTo;

    public override void Execute(Simulation simulation, int player)
    {
        // Nothing happens if the id is not found or belongs to an entity that is not a Humanoid.
        if (simulation.FindEntity(HumanoidId) is Humanoid walker)
            walker.WalkTo(simulation, Target);
    }

    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteInt32(HumanoidId);
        writer.WriteTile(Target);
    }
}

/// <summary>
/// Makes one humanoid pick an idle tile near its current step target and walk there.
/// </summary>
public sealed record MeanderCommand(int HumanoidId) : Command
{
    public override CommandKind Kind => CommandKind.Meander;

    public override void Execute(Simulation simulation, int player)
    {
        if (simulation.FindEntity(HumanoidId) is not Humanoid wanderer)
            return;
        // The search starts from the humanoid's step target, not from a tile it has already left.
        TilePosition anchor = wanderer.StepTarget;
        // The search range passed in is a random number from 1 to 24. If no idle tile is found, or
        // the tile found is the anchor itself, the humanoid stays put.
        if (simulation.Pathfinder.TryFindIdleTile(simulation.Map, anchor, simulation.Random.NextInclusive(1, 24), out var idle)
            && idle != anchor)
        {
            wanderer.WalkTo(simulation, idle);
        }
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(HumanoidId);
}

/// <summary>Draws a blueprint outline for later construction.</summary>
public sealed record MarkBlueprintCommand(string RoomType, TileRect Area) : Command
{
    public override CommandKind Kind => CommandKind.MarkBlueprint;

    public override void Execute(Simulation simulation, int player)
    {
        var current = ConstructionSite.Of(simulation, player);
        // A site that is waiting blocks any new outline. If there is no site, the `== true`
        // comparison is false and marking goes ahead.
        if (current?.IsWaiting == true)
            return;
        // Any result other than RoomPlanProblem.None leaves the map untouched.
        if (RoomBuilder.CheckArea(simulation.Map, simulation.Content.FindRoom(RoomType), Area, player) != RoomPlanProblem.None)
            return;
        ConstructionSite.Mark(simulation, player, Area);
    }

    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteString(RoomType);
        // The four Int32 values are written as X, Y, Width, Height. Command.Read reads four Int32
        // values in that same order into the TileRect constructor.
        writer.WriteInt32(Area.X);
        writer.WriteInt32(Area.Y);
        writer.WriteInt32(Area.Width);
        writer.WriteInt32(Area.Height);
    }
}
