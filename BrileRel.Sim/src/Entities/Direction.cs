namespace BrileRel.Sim.Entities
{
    /// <summary>The four screen directions a humanoid faces.</summary>
    public enum Direction : byte
    {
        /// <summary>
        /// The order is clockwise, so adding one and wrapping at four gives the next direction:
        /// West, three, goes to North, zero.
        /// </summary>
        North = 0,
        East = 1,
        South = 2,
        West = 3
    }
}
