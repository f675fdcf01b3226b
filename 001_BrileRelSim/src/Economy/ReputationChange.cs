namespace BrileRel.Sim.Economy
{
    /// <summary>The reasons a hospital's reputation changes.</summary>
    public enum ReputationChange : byte
    {
        /// <summary>
        /// Only two and three are defined. No member is zero, so a default value names no reason.
        /// </summary>
        Kicked = 2,
        OverPriced = 3
    }
}
