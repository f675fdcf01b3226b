/*
 * Cheats.Perform turns one cheat command for one player's hospital into simulation calls: money,
 * prices, disasters, date skips, research and toggle flags. Most cases break out of the switch and
 * then mark the hospital as cheated. The early returns leave that mark unchanged: an out-of-range
 * player, losing the level, a refused earthquake, emergency or epidemic, the salary flip, nothing
 * to reveal, or an unknown kind. Toggle flips one bit of ActiveCheats and then runs a side effect
 * for some flags. SalaryRaiseDisabled reads the salary bit, with its meaning inverted in free
 * build.
 */
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Staff;

using BrileRel.Sim.Objects;
using BrileRel.Sim.Calendar;

using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Economy;

/// <summary>Carries out the game's cheat commands.</summary>
public static class Cheats
{
    private const int PriceStep = 50;

    internal static void Perform(Simulation simulation, int player, CheatKind kind)
    {
        // A player index outside the hospital list is ignored silently, with no cheat recorded.
        if (player < 0 || player >= simulation.Hospitals.Count)
        {
            return;
        }

        Hospital hospital = simulation.Hospitals[player];
        switch (kind)
        {
            case CheatKind.Money:
                // Adds a fixed 10000, booked as a cheat transaction at the current simulation
                // hour.
                hospital.Receive(simulation.Hours, 10000, TransactionKind.Cheat, string.Empty);
                break;
            case CheatKind.CreatePatient:
                simulation.Arrivals.SpawnPatient(simulation, player);
                break;
            case CheatKind.LoseLevel:
                // Losing returns at once, so only the winning branch goes on to set the cheated
                // mark.
                hospital.End(EndOutcome.Lost, null, simulation.Random);
                return;
            case CheatKind.WinLevel:
                hospital.End(EndOutcome.Won, null, simulation.Random);
                break;
            case CheatKind.IncreasePrices:
            case CheatKind.DecreasePrices:
                // One step of the cheat is 50 percent of the cost.
                int step = kind == CheatKind.IncreasePrices ? PriceStep : -PriceStep;
                // Each disease price moves by 50 points and is clamped to the allowed range, e.g.
                // 100 becomes 150, or MaxPrice if that is lower.
                foreach (DiseaseCase disease in hospital.Casebook.Values)
                {
                    disease.PricePercent = Math.Clamp(disease.PricePercent + step, DiseaseCase.MinPrice, DiseaseCase.MaxPrice);
                }

                break;
            case CheatKind.ResetDeathCount:
                hospital.Deaths = 0;
                hospital.DeathsThisYear = 0;
                break;
            case CheatKind.MaxReputation:
                hospital.SetReputation(1000);
                break;
            case CheatKind.Earthquake:
                // When no earthquake can be created, the method returns and the hospital is not
                // marked as cheated.
                if (!simulation.Earthquakes.Create(simulation.Date, simulation.Random))
                {
                    return;
                }

                break;
            case CheatKind.ToggleEarthquakes:
                simulation.Earthquakes.ToggleDisabled();
                break;
            case CheatKind.Vip:
                VipVisits.Invite(simulation, hospital);
                break;
            case CheatKind.Emergency:
                if (!Emergencies.CreateRandom(simulation, hospital))
                {
                    return;
                }

                break;
            case CheatKind.Epidemic:
                if (!Epidemics.SpawnContagiousPatient(simulation, hospital))
                {
                    return;
                }

                break;
            case CheatKind.ToggleEpidemics:
                Epidemics.ToggleDisabled(simulation, hospital);
                break;
            case CheatKind.EndMonth:
                // The target is the first hour of the next month, rolling December into January of
                // the next year, e.g. month 12 of year 3 gives 1 January of year 4.
                GameDate current = simulation.Date;
                simulation.SkipToLastHour(current.Month == 12
                    ? new GameDate(current.Year + 1, 1, 1, 0)
                    : new GameDate(current.Year, current.Month + 1, 1, 0));
                break;
            case CheatKind.EndYear:
                simulation.SkipToLastHour(new GameDate(simulation.Date.Year + 1, 1, 1, 0));
                break;
            case CheatKind.ToggleSpawnRate:
                Toggle(simulation, hospital, ToggleCheats.SpawnRate);
                break;
            case CheatKind.ToggleNoRest:
                Toggle(simulation, hospital, ToggleCheats.NoRest);
                break;
            case CheatKind.ToggleQueueJump:
                Toggle(simulation, hospital, ToggleCheats.QueueJump);
                break;
            case CheatKind.ToggleSuperDoctor:
                Toggle(simulation, hospital, ToggleCheats.SuperDoctor);
                break;
            case CheatKind.AllResearch:
                hospital.Research.DiscoverAll(simulation, hospital);
                break;
            case CheatKind.RepairAllMachines:
                Machines.RepairAll(simulation, player);
                break;
            case CheatKind.ToggleInvulnerableMachines:
                Toggle(simulation, hospital, ToggleCheats.InvulnerableMachines);
                break;
            case CheatKind.ToggleSalaryRaise:
                // The salary bit is flipped here directly rather than through Toggle, and the
                // early return skips the cheated mark.
                hospital.ActiveCheats ^= ToggleCheats.SalaryRaiseFlipped;
                return;
            case CheatKind.ShowInfected:
                if (hospital.Epidemics.Future.Count == 0)
                {
                    // There is nothing to reveal before an epidemic has been planned.
                    return;
                }

                // Each planned epidemic's flag is inverted, so a second use hides the moods again.
                foreach (Epidemic epidemic in hospital.Epidemics.Future)
                {
                    epidemic.CheatAlwaysShowMood = !epidemic.CheatAlwaysShowMood;
                }

                break;
            default:
                return;
        }

        // Reached only by cases that break out of the switch.
        hospital.Cheated = true;
        return;
    }

    /// <summary>Asks whether the salary steps are switched off, the flipped bit inverted in free build.</summary>
    public static bool SalaryRaiseDisabled(Simulation simulation, Hospital hospital)
        => simulation.Rules.FreeBuild != ((hospital.ActiveCheats & ToggleCheats.SalaryRaiseFlipped) != 0);

    private static void Toggle(Simulation simulation, Hospital hospital, ToggleCheats cheat)
    {
        // True when the bit was clear before, meaning this call is switching the cheat on.
        bool enabled = (hospital.ActiveCheats & cheat) == 0;
        hospital.ActiveCheats = enabled ? hospital.ActiveCheats | cheat : hospital.ActiveCheats & ~cheat;
        switch (cheat)
        {
            case ToggleCheats.SpawnRate:
                if (!enabled)
                {
                    // Switching the faster spawn rate off drops any spawn dates already scheduled.
                    simulation.Arrivals.ClearSpawnDates();
                }

                break;
            case ToggleCheats.NoRest:
                if (enabled)
                {
                    // The hospital's staff start out fully rested.
                    foreach (Entity entity in simulation.Entities)
                    {
                        // Only humanoids with a staff profile employed by this hospital's player
                        // are reset.
                        if (entity is Humanoid staffMember && staffMember.Profile is not null && staffMember.Employer == hospital.Player)
                        {
                            staffMember.Fatigue = 0;
                        }
                    }
                }

                break;
            case ToggleCheats.SuperDoctor:
                // Runs whether the cheat was switched on or off, so the staff on offer are rebuilt
                // for the current month in both cases.
                simulation.MakeAvailableStaff(simulation.Date.MonthOfGame);
                break;
        }
    }
}
