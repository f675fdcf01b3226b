namespace BrileRel.Sim.Economy
{
    /// <summary>How a level ended; <see cref="None" /> while it is still going.</summary>
    public enum EndOutcome : byte
    {
        /// <summary>
        /// None is zero, the default while the level is still going.
        /// </summary>
        None,
        Won,
        Lost
    }
}
