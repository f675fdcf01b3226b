namespace BrileRel.Sim.People
{
    /// <summary>How a humanoid went about reaching a desk.</summary>
    internal enum DeskApproach : byte
    {
        /// <summary>
        /// NoDesk is zero, the default.
        /// </summary>
        NoDesk,

        NoPath,

        Joined,

        Walking
    }
}
