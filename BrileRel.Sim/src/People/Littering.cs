using System.Linq;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Pathfinding;

namespace BrileRel.Sim.People;

/// <summary>Humanoids dropping litter on a hospital's floor.</summary>
internal static class Littering
{
    private const int BinDistance = 8;
    private const string BinType = "bin";

    /// <summary>
    /// Drops a random piece of litter where the humanoid stands, if the floor there is free and inside its
    /// hospital; a bin close by makes that rare. Returns whether anything was dropped.
    /// </summary>
    internal static bool Drop(Simulation simulation, Humanoid humanoid)
    {
        LevelMap map = simulation.Map;
        TilePosition tile = humanoid.Tile;
        // An off-map tile or a negative player means nothing is dropped.
        if (!map.Contains(tile.X, tile.Y) || humanoid.HospitalPlayer < 0)
        {
            return false;
        }

        MapTile mapTile = map[tile.X, tile.Y];
        // With a bin near, a drop happens only when Next(100) is below 5, which is 5 times in 100.
        if (mapTile.RoomId != 0
            || AnyObjectAt(simulation, tile)
            || !mapTile.Has(TileFlags.Buildable)
            || !Epidemics.IsInHospital(simulation, humanoid.HospitalPlayer, tile)
            || (IsBinNear(simulation, tile) && simulation.Random.Next(100) >= 5))
        {
            return false;
        }

        // One of the four litter values 1 to 4 is chosen uniformly.
        var litterType = (LitterType)(byte)simulation.Random.NextInclusive(1, 4);
        // The last argument is a coin flip, true half of the time.
        Litter.Drop(simulation, humanoid.HospitalPlayer, litterType, tile, simulation.Random.NextInclusive(0, 1) == 1);
        // The litter is dropped even when the player has no hospital entry. Only the Littered flag
        // needs a valid index.
        if (humanoid.HospitalPlayer < simulation.Hospitals.Count)
        {
            simulation.Hospitals[humanoid.HospitalPlayer].Littered = true;
        }

        return true;
    }

    /// <summary>Whether a visible rathole, an object, a door or uncollected litter is on the tile.</summary>
    private static bool AnyObjectAt(Simulation simulation, TilePosition tile)
    {
        // Ratholes of every hospital block the tile, not only those of the humanoid's own
        // hospital.
        foreach (Hospital hospital in simulation.Hospitals)
        {
            if (hospital.Ratholes.Any(hole => hole.IsVisible && hole.Tile == tile))
            {
                return true;
            }
        }

        foreach (Entity entity in simulation.Entities)
        {
            // Litter that has been removed no longer blocks the tile.
            bool occupies = entity switch
            {
                RoomObject roomObject => roomObject.Tile == tile,
                RoomDoor roomDoor => roomDoor.Tile == tile,
                EntranceDoor entranceDoor => entranceDoor.Tile == tile,
                Litter litter => !litter.IsRemoved && litter.Tile == tile,
                _ => false,
            };
            if (occupies)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether a bin can be reached within a few tiles of <paramref name="start"/>.</summary>
    private static bool IsBinNear(Simulation simulation, TilePosition start)
    {
        var bins = new HashSet<TilePosition>();
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is RoomObject bin && bin.ObjectType == BinType)
            {
                bins.Add(bin.Tile);
            }
        }

        // With no bins on the map, the search is skipped. Bins inside rooms count as well.
        return bins.Count > 0 && ObjectVisitor.Visit(simulation.Map, start, BinDistance, bins.Contains);
    }
}
