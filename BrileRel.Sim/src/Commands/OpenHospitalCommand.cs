/*
 * Opens the player's hospital when the index names an existing hospital; any other index is
 * ignored, and no arguments are serialized.
 */
using System;
using System.Runtime.CompilerServices;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

public sealed record OpenHospitalCommand : Command
{
    public override CommandKind Kind => CommandKind.OpenHospital;

    public override void Execute(Simulation simulation, int player)
    {
        if (player >= 0 && player < simulation.Hospitals.Count)
        {
            simulation.Hospitals[player].Open();
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
    }
}
