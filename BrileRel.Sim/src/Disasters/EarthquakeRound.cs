namespace BrileRel.Sim.Disasters
{
    /// <summary>Which round of an earthquake is under way; <see cref="None" /> when there is none.</summary>
    public enum EarthquakeRound : byte
    {
        /// <summary>
        /// None is zero, so a default value means no earthquake.
        /// </summary>
        None,
        Shaking,
        Last
    }
}
