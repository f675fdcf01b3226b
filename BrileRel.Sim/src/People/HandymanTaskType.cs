namespace BrileRel.Sim.People
{
    /// <summary>The three kinds of task a handyman takes on.</summary>
    public enum HandymanTaskType : byte
    {
        /// <summary>
        /// Cleaning is zero, the default, and Repairing is two.
        /// </summary>
        Cleaning,
        Watering,

        /// <summary>Fixes a machine.</summary>
        Repairing
    }
}
