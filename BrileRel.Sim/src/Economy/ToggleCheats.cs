namespace BrileRel.Sim.Economy
{
    /// <summary>
    /// The six cheats that are switched on and off, one bit each.
    /// </summary>
    [System.Flags]
    public enum ToggleCheats : byte
    {
        /// <summary>
        /// Zero means every toggled cheat is off.
        /// </summary>
        None = 0,
        SpawnRate = 1,
        NoRest = 2,
        QueueJump = 4,
        SuperDoctor = 8,
        InvulnerableMachines = 16,
        SalaryRaiseFlipped = 32,
        /// <summary>
        /// All is 63, the six low bits, so the top two bits of the byte are never set.
        /// </summary>
        All = SpawnRate | NoRest | QueueJump | SuperDoctor | InvulnerableMachines | SalaryRaiseFlipped
    }
}
