namespace BrileRel.Sim.Economy
{
    /// <summary>The reasons a hospital's reputation changes.</summary>
    public enum ReputationChange : byte
    {
        /// <summary>
        /// One to three are defined. No member is zero, so a default value names no reason.
        /// </summary>
        DidNotLike = 1,
        Kicked = 2,
        OverPriced = 3
    }
}
