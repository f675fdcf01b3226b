/*
 * Unmarks the player's construction site; the null-conditional call makes this do nothing when the
 * player has no site.
 */
using System.Runtime.CompilerServices;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

public sealed record UnmarkBlueprintCommand : Command
{
    public override CommandKind Kind => CommandKind.UnmarkBlueprint;

    public override void Execute(Simulation simulation, int player)
    {
        ConstructionSite.Of(simulation, player)?.Unmark(simulation);
    }

    protected override void WriteArguments(SimWriter writer)
    {
    }
}
