/*
 * Has the player's hospital decline a salary offer. An out-of-range player index does nothing, and
 * the command writes no arguments.
 */
using System;
using System.Runtime.CompilerServices;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

public sealed record DeclineSalaryOfferCommand : Command
{
    public override CommandKind Kind => CommandKind.DeclineSalaryOffer;

    public override void Execute(Simulation simulation, int player)
    {
        if (player >= 0 && player < simulation.Hospitals.Count)
        {
            simulation.Hospitals[player].DeclineSalaryOffer();
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
    }
}
