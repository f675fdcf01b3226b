namespace BrileRel.Sim.Disasters
{
    /// <summary>How an epidemic ended.</summary>
    public enum EpidemicOutcome : byte
    {
        /// <summary>
        /// None is zero, the default, meaning an epidemic that has not ended.
        /// </summary>
        None,

        /// <summary>The epidemic was declared.</summary>
        Declared,

        /// <summary>The epidemic was covered up.</summary>
        CoveredUp,

        /// <summary>The hospital was fined.</summary>
        Fined,

        /// <summary>The hospital was evacuated.</summary>
        Evacuated,

        /// <summary>The hospital was fined and lost reputation.</summary>
        FinedWithReputation,

        /// <summary>The epidemic was suppressed; the highest outcome.</summary>
        Suppressed
    }
}
