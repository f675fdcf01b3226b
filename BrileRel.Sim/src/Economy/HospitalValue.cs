/*
 * Works out a hospital's worth as its owned land tiles at the rules' per-tile cost, plus 1000 for
 * each full 50 reputation, plus a base of 10000. Added to that are the cost of its paid, working
 * rooms and of counted furniture standing on its own land. Refresh stores this for every hospital
 * and then lets each competitor refresh its own value.
 */
namespace BrileRel.Sim.Economy;

using System.Collections.Generic;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;

/// <summary>What a hospital is worth.</summary>
public static class HospitalValue
{
    /// <summary>The object types left out of a hospital's worth.</summary>
    static readonly HashSet<string> NotCounted = new(System.StringComparer.Ordinal)
    {
        "cabinet", "chair", "bench", "drinks_machine", "sink", "plant", "bin", "loo",
        "extinguisher", "radiator", "reception_desk"
    };

    public const int ReputationStep = 50, ValuePerReputationStep = 1000;

    /// <summary>The value every hospital starts from.</summary>
    public const int BaseValue = 10000;

    /// <summary>Refreshes every hospital's value.</summary>
    internal static void Refresh(Simulation simulation)
    {
        foreach (var hospital in simulation.Hospitals) hospital.Value = Of(simulation, hospital);
        foreach (var competitor in simulation.Competitors) competitor.RefreshValue(simulation);
    }

    /// <summary>What <paramref name="hospital"/> is worth: its land and reputation, then its rooms and their furniture.</summary>
    public static long Of(Simulation simulation, Hospital hospital)
    {
        var map = simulation.Map;
        // Parcel owners are stored one above the player index, with 0 meaning unowned, so player 0
        // owns parcels marked 1. Parcel 0 is never counted.
        var player = hospital.Player + 1;
        long land = 0;
        for (var parcel = 1; parcel < map.ParcelCount; parcel++)
            if (map.GetParcelOwner(parcel) == player) land += map.ParcelTileCount(parcel);
        // Reputation counts in whole steps: 275 adds 5 × 1000 = 5000, and -500 subtracts 10000.
        var value = land * simulation.Rules.LandCostPerTile + hospital.Reputation / ReputationStep * ValuePerReputationStep + BaseValue;
        foreach (var entity in simulation.Entities)
        {
            switch (entity)
            {
                case RoomObject { IsDestroyed: false } furniture when Counts(furniture.ObjectType)
                    && map.Contains(furniture.Tile.X, furniture.Tile.Y)
                    && map.GetParcelOwner(map[furniture.Tile.X, furniture.Tile.Y].Parcel) == player
                    && simulation.FindEntity(furniture.RoomId) is not Room { IsCrashed: true }:
                    value += furniture.PurchasePrice ?? hospital.Research.ObjectCost(simulation.Rules, furniture.ObjectType);
                    break;
                case Room { IsPaid: true, IsCrashed: false } room when RoomVisits.Owner(simulation, room) == hospital.Player:
                    value += simulation.Rules.RoomCost(room.RoomType);
                    break;
            }
        }
        // A negative total, such as one caused by low reputation, is reported as 0.
        return Math.Max(0, value);
    }

    /// <summary>The object types the sum counts.</summary>
    public static bool Counts(string objectType) => !NotCounted.Contains(objectType);
}
