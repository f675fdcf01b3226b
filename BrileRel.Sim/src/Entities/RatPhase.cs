namespace BrileRel.Sim.Entities
{
    /// <summary>Where a rat is in its run across a corridor.</summary>
    public enum RatPhase : byte
    {
        /// <summary>
        /// Emerging is zero, the default.
        /// </summary>
        Emerging,
        Running,
        Entering
    }
}
