namespace BrileRel.Sim.Economy
{
    /// <summary>
    /// The steps of a VIP's visit. <see cref="None" /> is no visit at all, <see cref="Over" /> a visit that has ended.
    /// </summary>
    public enum VipState : byte
    {
        /// <summary>
        /// None is zero, the default, meaning no visit.
        /// </summary>
        None,
        Invited,
        Travelling,
        Visiting,
        Over
    }
}
