/*
 * Picks up, moves, puts down and sells a player's corridor objects. Picking up stores a
 * CarriedObject on the player's hospital and removes the placed object. PutDown, PutBack and
 * SellCarried later empty that slot, either by placing a new object of the same type or by selling
 * it. Every removal goes through Remove, which frees the tiles, refreshes pathfinding, redirects
 * patients and rearranges queues after a bench. Move first checks the target with the object's own
 * tiles freed, and only then removes it and places it again.
 */
using System;
using System.Collections.Generic;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.People;
using BrileRel.Sim.Rooms;

namespace BrileRel.Sim.Objects;

/// <summary>
/// Player-driven picking up, moving and selling of objects placed outside rooms, such as benches and
/// vending machines.
/// </summary>
public static class CorridorObjects
{
    public static bool CanPickUp(Simulation simulation, int objectId, int player)
    {
        // Refuses a missing or destroyed object, a type whose definition is not marked as a
        // corridor object, and an object in a room that is inactive, closing or crashed. A RoomId
        // of 0 means the object belongs to no room.
        if (simulation.FindEntity(objectId) is not RoomObject placed
            || placed.IsDestroyed
            || simulation.Content.FindObject(placed.ObjectType) is not { CorridorObject: true }
            || (placed.RoomId != 0 && simulation.FindEntity(placed.RoomId) is not Room { IsActive: true, IsClosing: false, IsCrashed: false }))
        {
            return false;
        }

        // Parcel owners are stored one above the player index, so player 0 owns parcels whose
        // owner is 1. The player range check comes before Hospitals is indexed.
        return simulation.Map.Contains(placed.Tile.X, placed.Tile.Y)
            && simulation.Map.GetParcelOwner(simulation.Map[placed.Tile.X, placed.Tile.Y].Parcel) == player + 1
            && player >= 0
            && player < simulation.Hospitals.Count
            && simulation.Hospitals[player].Carried is null;
    }

    /// <summary>
    /// Test placing the placed object somewhere else, with the original occupied tiles free. The tiles, walls and doors
    /// are only inspected and are put back when we are done.
    /// </summary>
    public static ObjectPlacementProblem CheckMove(
        Simulation simulation,
        RoomObject placed,
        TilePosition tile,
        Direction orientation,
        int player)
    {
        LevelMap map = simulation.Map;
        // The saved area is the room plus a one-tile border on each side, or a 9 by 9 square
        // centred on the object when it has no room. Only tiles inside the map are saved.
        TileRect area = simulation.FindEntity(placed.RoomId) is Room room
            ? new TileRect(room.Area.X - 1, room.Area.Y - 1, room.Area.Width + 2, room.Area.Height + 2)
            : new TileRect(placed.Tile.X - 4, placed.Tile.Y - 4, 9, 9);

        List<(int X, int Y, MapTile Tile)> changes = [];
        for (int y = area.Y; y < area.Bottom; y++)
        {
            for (int x = area.X; x < area.Right; x++)
            {
                if (map.Contains(x, y))
                {
                    changes.Add((x, y, map[x, y]));
                }
            }
        }

        // Vacating frees the object's own tiles so it does not block its new spot. The finally
        // block restores the saved tiles even if Check throws.
        ObjectPlacer.Vacate(simulation, placed);

        try
        {
            return ObjectPlacer.Check(simulation, placed.ObjectType, tile, orientation, player);
        }
        finally
        {
            foreach ((int x, int y, MapTile saved) in changes)
            {
                map[x, y] = saved;
            }
        }
    }

    /// <summary>Pick the object up for a move.</summary>
    internal static void PickUp(Simulation simulation, RoomObject placed, int player)
    {
        // The old tile and orientation are kept so PutBack can try that spot again. No plant state
        // is carried.
        simulation.Hospitals[player].Carried = new CarriedObject(
            placed.ObjectType, placed.Tile, placed.Orientation, null);
        Remove(simulation, placed);
    }

    internal static bool PutDown(Simulation simulation, int player, TilePosition tile, Direction orientation)
    {
        CarriedObject? carried = simulation.Hospitals[player].Carried;
        // On a failed check the object stays carried, so the caller can try another spot.
        if (carried is null
            || ObjectPlacer.Check(simulation, carried.ObjectType, tile, orientation, player) != ObjectPlacementProblem.None)
        {
            return false;
        }

        Put(simulation, player, carried, tile, orientation);
        return true;
    }

    /// <summary>The move was cancelled. Put the object back, or sell it off if there is nowhere left to put it.</summary>
    internal static void PutBack(Simulation simulation, int player)
    {
        CarriedObject? carried = simulation.Hospitals[player].Carried;
        if (carried is null)
        {
            return;
        }

        if (ObjectPlacer.Check(simulation, carried.ObjectType, carried.Tile, carried.Orientation, player)
            == ObjectPlacementProblem.None)
        {
            Put(simulation, player, carried, carried.Tile, carried.Orientation);
        }
        else
        {
            SellCarried(simulation, player);
        }
    }

    internal static void SellCarried(Simulation simulation, int player)
    {
        CarriedObject? carried = simulation.Hospitals[player].Carried;
        if (carried is null)
        {
            return;
        }

        // The slot is cleared before the sale, so the object cannot be both carried and sold.
        simulation.Hospitals[player].Carried = null;
        RoomPurchases.SellObject(simulation, carried.ObjectType, player);
    }

    private static void Put(
        Simulation simulation,
        int player,
        CarriedObject carried,
        TilePosition tile,
        Direction orientation)
    {
        simulation.Hospitals[player].Carried = null;
        // The object placed is a new one built from the type's content definition, not the removed
        // entity.
        _ = ObjectPlacer.Place(simulation, simulation.Content.FindObject(carried.ObjectType), tile, orientation);
        simulation.Map.UpdatePathfinding();
    }

    internal static bool Move(
        Simulation simulation,
        RoomObject placed,
        TilePosition tile,
        Direction orientation,
        int player)
    {
        if (CheckMove(simulation, placed, tile, orientation, player) != ObjectPlacementProblem.None)
        {
            return false;
        }

        // Removal happens only after CheckMove passes, so a rejected move leaves the object and
        // the map untouched.
        Remove(simulation, placed);
        _ = ObjectPlacer.Place(simulation, simulation.Content.FindObject(placed.ObjectType), tile, orientation);
        simulation.Map.UpdatePathfinding();
        return true;
    }

    internal static void Sell(Simulation simulation, RoomObject placed, int player)
    {
        Remove(simulation, placed);
        RoomPurchases.SellObject(simulation, placed.ObjectType, player);
    }

    internal static void Remove(Simulation simulation, RoomObject placed)
    {
        simulation.RemoveEntity(placed.Id);
        ObjectPlacer.Vacate(simulation, placed);
        simulation.Map.UpdatePathfinding();

        foreach (Entity entity in simulation.Entities)
        {
            // Patients heading for this object are told to leave it, identified by the removed
            // object's id.
            if (entity is Humanoid { Behaviour: PatientBehaviour patient } && patient.TargetId == placed.Id)
            {
                patient.LeaveRemovedDesk(placed.Id);
            }
        }

        // Only removing a bench rearranges all queues; other object types skip this.
        if (string.Equals(placed.ObjectType, "bench", StringComparison.Ordinal))
        {
            RoomVisits.ArrangeAllQueues(simulation);
        }
    }
}
