/*
 * Moves a corridor object, looked up by entity id, to a new tile and facing, but only when
 * CorridorObjects.CanPickUp allows it for that player.
 */
using System.Runtime.CompilerServices;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

public sealed record MoveCorridorObjectCommand(int ObjectId, TilePosition Tile, Direction Orientation) : Command
{
    public override CommandKind Kind => CommandKind.MoveCorridorObject;

    public override void Execute(Simulation simulation, int player)
    {
        if (CorridorObjects.CanPickUp(simulation, ObjectId, player))
        {
            CorridorObjects.Move(simulation, (RoomObject)simulation.FindEntity(ObjectId), Tile, Orientation, player);
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
        // The id, then the tile, then the facing as one byte; any reader must take them in this
        // order.
        writer.WriteInt32(ObjectId);
        writer.WriteTile(Tile);
        writer.WriteByte((byte)Orientation);
    }
}
