namespace BrileRel.Sim.Economy
{
    /// <summary>
    /// The six hospital policies that can be set.
    /// </summary>
    public enum PolicyKind : byte
    {
        /// <summary>
        /// Numbered one to six, so zero names no policy.
        /// </summary>
        SendHome = 1,
        GuessCure,
        StopProcedure,
        GoToStaffRoom,
        StaffAllowedToMove,
        GrantWageIncrease
    }
}
