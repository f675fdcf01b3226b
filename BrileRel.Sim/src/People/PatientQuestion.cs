namespace BrileRel.Sim.People
{
    /// <summary>What a patient is asking about the hospital.</summary>
    public enum PatientQuestion : byte
    {
        /// <summary>
        /// None is zero, meaning no question asked.
        /// </summary>
        None,

        /// <summary>There is no diagnosis room to go to.</summary>
        NoDiagnosisRoom,

        /// <summary>There is no treatment room to go to.</summary>
        NoTreatmentRoom
    }
}
