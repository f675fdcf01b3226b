/*
 * Two hand-related commands: picking up a floor object runs only if ObjectPlacer allows it, and an
 * object the room counts as extra is then sold; selling sells whatever the player carries. Each
 * writes only its own arguments.
 */
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

/// <summary>Picks the clicked object up from the floor into the hand.</summary>
public sealed record PickUpObjectCommand(int ObjectId) : Command
{
    public override CommandKind Kind => CommandKind.PickUpObject;

    public override void Execute(Simulation simulation, int player)
    {
        if (!ObjectPlacer.CanPickUp(simulation, ObjectId, player))
            return;
        // Reached only after CanPickUp accepted the id; the cast assumes the entity is a
        // RoomObject.
        var roomObject = (RoomObject)simulation.FindEntity(ObjectId)!;
        ObjectPlacer.PickUp(simulation, roomObject);

        if (RoomPurchases.IsExtra(simulation, roomObject.RoomId, roomObject.ObjectType))
            RoomPurchases.SellObject(simulation, roomObject.ObjectType, player);
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(ObjectId);
}

/// <summary>Sells the object being carried.</summary>
public sealed record SellCarriedObjectCommand : Command
{
    public override CommandKind Kind => CommandKind.SellCarriedObject;

    public override void Execute(Simulation simulation, int player)
    {
        // Player indices outside the hospital list are ignored.
        if (player >= 0 && player < simulation.Hospitals.Count)
            CorridorObjects.SellCarried(simulation, player);
    }

    /// <summary>
    /// No arguments to write.
    /// </summary>
    protected override void WriteArguments(SimWriter writer) { }
}
