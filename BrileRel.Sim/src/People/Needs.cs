/*
 * Advances a patient's thirst and toilet need once per simulated day and reacts when either passes
 * its limit. OnEndDay raises both values by random amounts and clamps them to 0..1. It then may
 * call HandleToiletNeed and HandleExcessThirst, and the thirst handler searches for nearby drinks
 * machines through FindMachineNear. The state lives in PatientBehaviour fields such as Thirst,
 * ToiletNeed, DrinkTimeout and GoingToToilet, which these handlers both read and write.
 */
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Pathfinding;

namespace BrileRel.Sim.People;

internal static class Needs
{
    internal const decimal ExcessThirst = 0.7m;
    internal const decimal ToiletNeedLimit = 0.75m;
    private const int MachineDistance = 8;
    private const string DrinksMachineType = "drinks_machine";
    private const int RandomSteps = 1_000_000;

    /// <summary>
    /// Divides by RandomSteps to give a fraction in millionth steps; for example, a draw of 250000
    /// gives 0.25.
    /// </summary>
    internal static decimal Random(SimRandom random) =>
        (decimal)random.Next(RandomSteps) / RandomSteps;

    internal static void OnEndDay(Simulation simulation, Humanoid humanoid, PatientBehaviour patient)
    {
        // Patients with a nonzero EmergencyIndex get no change in needs at all.
        if (patient.EmergencyIndex != 0)
        {
            return;
        }

        // Thirst rises by 0.02 per unit of Warmth plus 0.004 to 0.008; for example, Warmth 0.5 and
        // a random 0.5 add 0.01 + 0.002 + 0.004 = 0.016.
        patient.Thirst = Clamp(patient.Thirst + humanoid.Warmth * 0.02m + 0.004m * Random(simulation.Random) + 0.004m);
        bool moreLooUse = patient.Disease?.MoreLooUse == true;

        // A disease flagged MoreLooUse adds 0.008 to 0.026 a day instead of 0.002 to 0.008.
        patient.ToiletNeed = Clamp(patient.ToiletNeed + (moreLooUse
            ? 0.018m * Random(simulation.Random) + 0.008m
            : 0.006m * Random(simulation.Random) + 0.002m));

        if (patient.ToiletNeed > ToiletNeedLimit)
        {
            var peeAnimation = simulation.Content.FindPatientAnimations(humanoid.Type)?.Pee;
            // Only patients who have a pee animation, stand on a tile outside any room and are not
            // between ArrivalWalk and TreatmentReturn are handled.
            if (peeAnimation is not null && simulation.Map[humanoid.Tile.X, humanoid.Tile.Y].RoomId == 0 && patient.Phase is not (>= PatientPhase.ArrivalWalk and <= PatientPhase.TreatmentReturn))
            {
                HandleToiletNeed(simulation, humanoid, patient);
            }
        }

        if (patient.Thirst > ExcessThirst)
        {
            HandleExcessThirst(simulation, humanoid, patient);
        }
    }

    private static void HandleToiletNeed(Simulation simulation, Humanoid humanoid, PatientBehaviour patient)
    {
        // Draws of 1 to 4 out of 10 make the patient pee on the spot, which lowers the need by 0.5
        // to 0.65.
        if (simulation.Random.NextInclusive(1, 10) < 5)
        {
            patient.Pee(simulation, humanoid);
            patient.ToiletNeed = Clamp(patient.ToiletNeed - (0.5m + Random(simulation.Random) * 0.15m));
            patient.GoingToToilet = ToiletVisit.No;
        }
        else if (patient.GoingToToilet == ToiletVisit.No && patient.Phase != PatientPhase.Waiting)
        {
            patient.IsNeedingToilet = true;
            if (!RoomVisits.HasRoom(simulation, humanoid.HospitalPlayer, "toilets"))
            {
                patient.GoingToToilet = ToiletVisit.NoToilets;
            }
            else
            {
                patient.GoToToilets(simulation, humanoid);
            }
        }
    }

    private static void HandleExcessThirst(Simulation simulation, Humanoid humanoid, PatientBehaviour patient)
    {
        Feelings.ChangeHappiness(simulation, humanoid, -0.002m);
        patient.IsThirsty = true;

        // A patient who already has a machine assigned does nothing more. DrinkTimeout delays the
        // next search by that many days.
        if (patient.DrinksMachineId != 0)
        {
            return;
        }

        if (patient.DrinkTimeout > 0)
        {
            patient.DrinkTimeout--;
            return;
        }

        if (patient.Phase is >= PatientPhase.ArrivalWalk and <= PatientPhase.TreatmentReturn || patient.Phase == PatientPhase.GoingHome || simulation.Map[humanoid.Tile.X, humanoid.Tile.Y].RoomId != 0)
        {
            return;
        }

        RoomObject? machine = FindMachineNear(simulation, humanoid);
        // If no machine is in range, or 2 times in 10, the search is put off for 2 to 4 days.
        if (machine is null || simulation.Random.NextInclusive(1, 10) < 3)
        {
            patient.DrinkTimeout = simulation.Random.NextInclusive(2, 4);
        }
        else
        {
            patient.GoForDrink(simulation, humanoid, machine);
        }
    }

    private static RoomObject? FindMachineNear(Simulation simulation, Humanoid humanoid)
    {
        // Indexes machines by tile, keeping the first one on each tile, so each visited tile is
        // checked in constant time.
        var machinesByTile = new Dictionary<TilePosition, RoomObject>();
        foreach (var entity in simulation.Entities)
        {
            if (entity is RoomObject roomObject && roomObject.ObjectType == DrinksMachineType)
            {
                machinesByTile.TryAdd(roomObject.Tile, roomObject);
            }
        }

        RoomObject? found = null;
        if (machinesByTile.Count > 0)
        {
            // Each lookup overwrites found, even with null on a miss, so the result depends on the
            // tile where the visit ends.
            ObjectVisitor.Visit(simulation.Map, humanoid.Tile, MachineDistance, tile => machinesByTile.TryGetValue(tile, out found));
        }

        return found;
    }

    /// <summary>
    /// Keeps thirst and toilet need between 0 and 1.
    /// </summary>
    private static decimal Clamp(decimal value) => Math.Clamp(value, 0m, 1m);
}
