/*
 * Picks up a corridor object by entity id once CanPickUp approves it for the player; the id is the
 * only serialized argument.
 */
using System.Runtime.CompilerServices;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

public sealed record PickUpCorridorObjectCommand(int ObjectId) : Command
{
    public override CommandKind Kind => CommandKind.PickUpCorridorObject;

    public override void Execute(Simulation simulation, int player)
    {
        if (CorridorObjects.CanPickUp(simulation, ObjectId, player))
        {
            // The entity is cast straight to RoomObject, and this runs only after CanPickUp has
            // passed for the same id.
            CorridorObjects.PickUp(simulation, (RoomObject)simulation.FindEntity(ObjectId), player);
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteInt32(ObjectId);
    }
}
