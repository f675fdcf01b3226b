namespace BrileRel.Sim.Economy
{
    /// <summary>Which of the four kinds of move a competitor made.</summary>
    public enum CompetitorActionKind : byte
    {
        /// <summary>
        /// Hire is zero, the default, and the four kinds run zero to three in this order.
        /// </summary>
        Hire,
        Build,
        Buy,
        Loan
    }
}
