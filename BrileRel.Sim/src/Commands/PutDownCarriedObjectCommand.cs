/*
 * Puts the player's carried object down at a tile and facing through CorridorObjects.PutDown, but
 * only for a player index within the hospital list.
 */
using System;
using System.Runtime.CompilerServices;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

public sealed record PutDownCarriedObjectCommand(TilePosition Tile, Direction Orientation) : Command
{
    public override CommandKind Kind => CommandKind.PutDownCarriedObject;

    public override void Execute(Simulation simulation, int player)
    {
        if (player >= 0 && player < simulation.Hospitals.Count)
        {
            CorridorObjects.PutDown(simulation, player, Tile, Orientation);
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
        // The tile is written before the facing byte, which any reader must follow.
        writer.WriteTile(Tile);
        writer.WriteByte((byte)Orientation);
    }
}
