/*
 * Calls CorridorObjects.PutBack for the player only when the index names an existing hospital; the
 * command has no serialized arguments.
 */
using System;
using System.Runtime.CompilerServices;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

public sealed record PutBackCarriedObjectCommand : Command
{
    public override CommandKind Kind => CommandKind.PutBackCarriedObject;

    public override void Execute(Simulation simulation, int player)
    {
        if (player >= 0 && player < simulation.Hospitals.Count)
        {
            CorridorObjects.PutBack(simulation, player);
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
    }
}
