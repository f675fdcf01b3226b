using BrileRel.Sim.Entities;

namespace BrileRel.Sim.Objects;

/// <summary>
/// The live plant-care outcome exposed by an owner's hospital panel.
/// </summary>
public static class PlantCare
{
    /// <summary>Points a pristine plant is worth to the hospital.</summary>
    public const int PlantWorth = 55;

    /// <summary>Points lost for each wilted state.</summary>
    public const int DroopLoss = 11;

    /// <summary>
    /// Fewest judged plants for which care feedback may affect game outcome.
    /// </summary>
    public const int FewestJudged = 3;

    /// <summary>
    /// Gain for correctly watering a pot at the absolute water level.
    /// </summary>
    public static int Worth(int water) => (water - PlantState.LowestWater) / 8;

    /// <summary>
    /// Total change caused by correctly watering a pot at the absolute water level.
    /// </summary>
    public static int WateringGain(int water) => PlantWorth - Worth(water);

    /// <summary>
    /// Number of the owner's currently placed plants.
    /// </summary>
    public static int Plants(Simulation simulation, int player)
    {
        int total = 0;
        // Counts only plants that are not destroyed and stand on tiles owned by the player.
        foreach (Entity entity in simulation.Entities)
            if (entity is RoomObject { Plant: not null, IsDestroyed: false } plant && Owner(simulation, plant) == player)
                total++;
        return total;
    }

    /// <summary>
    /// Fraction of the full plant worth achieved, or <see langword="null"/> when the
    /// hospital has no placed plants.
    /// </summary>
    public static decimal? Share(int score, int plants) =>
        plants <= 0 ? null : score / (PlantWorth * (decimal)plants);

    /// <summary>
    /// The judged total care of the owner's currently placed plants.
    /// </summary>
    public static int Estimate(Simulation simulation, int player)
    {
        int plants = 0, wilted = 0;
        foreach (Entity entity in simulation.Entities)
            if (entity is RoomObject { Plant: { } care, IsDestroyed: false } plant
                && Owner(simulation, plant) == player)
            {
                plants++;
                wilted += care.State;
            }

        // Judges one plant fewer than are placed, less DroopLoss per wilt stage, kept within
        // 0..PlantWorth*plants. With 3 plants and 2 stages in total: 55*2 - 22 = 88.
        return plants == 0
            ? 0
            : Math.Clamp(PlantWorth * (plants - 1) - DroopLoss * wilted, 0, PlantWorth * plants);
    }

    internal static void OnPlaced(Simulation simulation, RoomObject plant)
    {
        Economy.Hospital? hospital = HospitalOf(simulation, plant);
        if (hospital is not null)
        {
            // The cap counts one plant fewer than Plants returns and never drops below zero. With
            // 3 placed plants, care is capped at 110.
            int plants = Plants(simulation, hospital.Player) - 1;
            hospital.PlantCare = Math.Clamp(hospital.PlantCare + PlantWorth, 0, PlantWorth * Math.Max(0, plants));
        }
    }

    /// <summary>
    /// Each visible wilt stage costs DroopLoss. There is no clamp here, so care can go below zero.
    /// </summary>
    internal static void OnDrooped(Simulation simulation, RoomObject plant)
    {
        Economy.Hospital? hospital = HospitalOf(simulation, plant);
        if (hospital is not null)
            hospital.PlantCare -= DroopLoss;
    }

    internal static void OnWatered(Simulation simulation, RoomObject plant)
    {
        PlantState? care = plant.Plant;
        if (care is not null)
        {
            Economy.Hospital? hospital = HospitalOf(simulation, plant);
            if (hospital is not null)
            {
                int plants = Plants(simulation, hospital.Player);
                // The gain is PlantWorth less Worth(water). At water 160 that is 55 - 25 = 30; at
                // full water it is 0.
                hospital.PlantCare = Math.Clamp(
                    hospital.PlantCare + WateringGain(care.Water), 0, PlantWorth * plants);
            }
        }
    }

    internal static void OnRemoved(Simulation simulation, RoomObject plant)
    {
        PlantState? care = plant.Plant;
        if (care is not null)
        {
            Economy.Hospital? hospital = HospitalOf(simulation, plant);
            if (hospital is not null)
                hospital.PlantCare -= Worth(care.Water);
        }
    }

    private static int Owner(Simulation simulation, RoomObject placed)
    {
        var map = simulation.Map;
        // Parcel owners are stored as player + 1, with 0 meaning unowned. Unowned and off-map
        // tiles both give -1.
        return !map.Contains(placed.Tile.X, placed.Tile.Y)
            ? -1
            : map.GetParcelOwner(map[placed.Tile.X, placed.Tile.Y].Parcel) - 1;
    }

    private static Economy.Hospital? HospitalOf(Simulation simulation, RoomObject placed)
    {
        int owner = Owner(simulation, placed);
        // Null when the tile is unowned, off the map, or its owner has no hospital entry.
        return owner < 0 || owner >= simulation.Hospitals.Count ? null : simulation.Hospitals[owner];
    }
}
