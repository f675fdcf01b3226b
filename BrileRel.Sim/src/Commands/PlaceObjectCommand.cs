/*
 * Places an object of a named type on a tile. It charges for the object only when it counts as an
 * extra in the room under that tile, and it then tells the rebuild logic about the extra.
 */
using System.Runtime.CompilerServices;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

public sealed record PlaceObjectCommand(string ObjectType, TilePosition Tile, Direction Orientation) : Command
{
    public override CommandKind Kind => CommandKind.PlaceObject;

    public override void Execute(Simulation simulation, int player)
    {
        if (ObjectPlacer.Check(simulation, ObjectType, Tile, Orientation, player) != ObjectPlacementProblem.None)
        {
            return;
        }

        bool extra = RoomPurchases.IsExtra(simulation, simulation.Map[Tile.X, Tile.Y].RoomId, ObjectType);
        // An extra must be affordable. For a valid player index it must also be allowed by that
        // hospital's research; an out-of-range index skips the research check but not the cost
        // check.
        if (extra && (!RoomPurchases.CanAffordObject(simulation, ObjectType, player)
                      || (player >= 0 && player < simulation.Hospitals.Count && !simulation.Hospitals[player].Research.CanBuy(simulation.Rules, ObjectType))))
        {
            return;
        }

        // The room id is captured before Place runs, and payment and the rebuild hook come only
        // after placement, so a rejected placement never charges.
        int roomId = simulation.Map[Tile.X, Tile.Y].RoomId;
        ObjectPlacer.Place(simulation, simulation.Content.FindObject(ObjectType), Tile, Orientation);
        if (extra)
        {
            RoomPurchases.BuyObject(simulation, ObjectType, player);
            RoomRebuild.OnExtraPlaced(simulation, roomId, ObjectType, player);
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteString(ObjectType);
        writer.WriteTile(Tile);
        writer.WriteByte((byte)Orientation);
    }
}
