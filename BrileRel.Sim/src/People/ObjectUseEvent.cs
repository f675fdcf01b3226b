namespace BrileRel.Sim.People
{
    /// <summary>The point in a piece of equipment's animation to key the next stage off.</summary>
    public enum ObjectUseEvent
    {
        /// <summary>Nothing new happened this step.</summary>
        None,

        /// <summary>The animation is going round again rather than ending.</summary>
        Loop,

        /// <summary>The animation has finished.</summary>
        Done
    }
}
