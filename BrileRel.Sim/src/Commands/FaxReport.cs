namespace BrileRel.Sim.Commands
{
    /// <summary>The kinds of report that can be put away.</summary>
    public enum FaxReport : byte
    {
        /// <summary>
        /// These numbers start at zero and must stay as they are.
        /// </summary>
        Vip = 0,
        Emergency = 1,
        Disease = 2,
        Epidemic = 3,
    }
}
