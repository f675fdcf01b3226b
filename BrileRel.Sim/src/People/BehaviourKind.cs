namespace BrileRel.Sim.People
{
    /// <summary>
    /// Which of the ten character behaviours a humanoid has, or none.
    /// </summary>
    public enum BehaviourKind : byte
    {
        /// <summary>
        /// None is zero. The ten behaviours are one to ten, with GrimReaper last.
        /// </summary>
        None,
        Patient,
        Receptionist,
        Doctor,
        Nurse,
        Leaving,
        Vip,
        Inspector,
        Handyman,
        Resting,
        GrimReaper
    }
}
