namespace BrileRel.Sim.Economy
{
    /// <summary>
    /// The three difficulty levels, easiest first.
    /// </summary>
    public enum Difficulty : byte
    {
        /// <summary>
        /// Zero is left for no difficulty. Medium is two and Hard three, so a higher number is
        /// harder.
        /// </summary>
        Easy = 1,
        Medium,
        Hard
    }
}
