namespace BrileRel.Sim.Entities
{
    /// <summary>Which edge of a tile something stands on.</summary>
    public enum EdgeOrientation : byte
    {
        /// <summary>
        /// Only north and west edges are named, matching the north and west door, tall and blocked
        /// tile flags.
        /// </summary>
        North,
        West
    }
}
