namespace BrileRel.Sim.People
{
    /// <summary>The mood a patient shows as he goes home.</summary>
    public enum PatientHomeMood : byte
    {
        /// <summary>
        /// None is zero, the default, meaning no mood shown.
        /// </summary>
        None,

        /// <summary>The patient leaves content.</summary>
        Exit,

        /// <summary>The patient leaves sad about money.</summary>
        SadMoney
    }
}
