namespace BrileRel.Sim.People
{
    /// <summary>What the inspector is doing.</summary>
    public enum InspectorPhase : byte
    {
        /// <summary>
        /// SeekReception is zero. The first three share names and numbers with the patient's first
        /// three phases.
        /// </summary>
        SeekReception,
        WalkingToReception,
        InReceptionQueue,
        GoingHome
    }
}
