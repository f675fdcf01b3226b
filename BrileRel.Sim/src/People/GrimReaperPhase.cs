namespace BrileRel.Sim.People
{
    /// <summary>
    /// What the grim reaper is doing.
    /// </summary>
    public enum GrimReaperPhase : byte
    {
        /// <summary>
        /// Spawning is zero, the default.
        /// </summary>
        Spawning,
        Standing,
        Walking,
        Waiting,
        Swiping,
        Leaving,
        Closing
    }
}
