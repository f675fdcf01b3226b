namespace BrileRel.Sim.People
{
    /// <summary>Where a humanoid is within the walk in, use and walk out of one object.</summary>
    public enum ObjectUsePhase : byte
    {
        /// <summary>
        /// WalkIn is zero, the default.
        /// </summary>
        WalkIn,

        /// <summary>The stages at the start of using the object.</summary>
        Begin,
        /// <summary>
        /// Name suffixes count stages, not values: Begin2 is two, but Finish2 is eight.
        /// </summary>
        Begin2,
        Begin3,
        Begin4,
        Begin5,

        /// <summary>The object is in use.</summary>
        InUse,

        /// <summary>The stages at the end of using the object.</summary>
        Finish,
        Finish2,
        Finish3,
        Finish4,
        Finish5,
        WalkOut,
        /// <summary>
        /// Done is thirteen, the last phase.
        /// </summary>
        Done
    }
}
