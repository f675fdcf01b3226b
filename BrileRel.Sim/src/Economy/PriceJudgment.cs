namespace BrileRel.Sim.Economy
{
    /// <summary>Whether a price is judged too low, too high or fair.</summary>
    public enum PriceJudgment : byte
    {
        /// <summary>
        /// Under is zero, the default value, and Fair comes last at two.
        /// </summary>
        Under,
        Over,
        Fair
    }
}
