/*
 * Sells a corridor object by entity id, guarded by the same CanPickUp check used for moving and
 * picking up. An object that cannot be picked up is never sold.
 */
using System.Runtime.CompilerServices;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

public sealed record SellCorridorObjectCommand(int ObjectId) : Command
{
    public override CommandKind Kind => CommandKind.SellCorridorObject;

    public override void Execute(Simulation simulation, int player)
    {
        if (CorridorObjects.CanPickUp(simulation, ObjectId, player))
        {
            CorridorObjects.Sell(simulation, (RoomObject)simulation.FindEntity(ObjectId), player);
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteInt32(ObjectId);
    }
}
