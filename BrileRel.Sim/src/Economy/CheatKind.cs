/*
 * Lists the cheats a CheatCommand can ask for; the command writes the chosen member as one byte
 * and passes it to Cheats.Perform.
 */
namespace BrileRel.Sim.Economy
{
    /// <summary>
    /// The cheats that can be asked for, numbered from one.
    /// </summary>
    public enum CheatKind : byte
    {
        /// <summary>
        /// Counting starts at one, so zero names no cheat.
        /// </summary>
        Money = 1,
        CreatePatient,
        LoseLevel,
        WinLevel,
        IncreasePrices,
        DecreasePrices,
        ResetDeathCount,
        MaxReputation,
        Earthquake,
        ToggleEarthquakes,
        Vip,
        Emergency,
        Epidemic,
        ToggleEpidemics,
        EndMonth,
        EndYear,
        ToggleSpawnRate,
        ToggleNoRest,
        ToggleQueueJump,
        ToggleSuperDoctor,
        AllResearch,
        RepairAllMachines,
        ToggleInvulnerableMachines,
        ShowInfected,
        ToggleSalaryRaise,
    }
}
