namespace BrileRel.Sim.Entities
{
    /// <summary>
    /// The ten kinds of litter, numbered from one.
    /// </summary>
    public enum LitterType : byte
    {
        /// <summary>
        /// Numbered one to ten, so zero names no litter.
        /// </summary>
        SodaCan = 1,
        Banana = 2,
        Paper = 3,
        Bottle = 4,
        Pee = 5,
        DeadRat = 6,
        Puke = 7,
        SootFloor = 8,
        SootWall = 9,
        SootWindow = 10,
    }
}
