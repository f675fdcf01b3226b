namespace BrileRel.Sim.People
{
    /// <summary>What is decided for a patient.</summary>
    public enum PatientAnswer : byte
    {
        /// <summary>
        /// Numbered one to four, so zero names no decision.
        /// </summary>
        SendHome = 1,
        Wait,
        GuessCure,
        Research
    }
}
