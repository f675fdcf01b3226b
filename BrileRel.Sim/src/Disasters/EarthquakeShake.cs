namespace BrileRel.Sim.Disasters
{
    /// <summary>How strong an earthquake's shaking is.</summary>
    public enum EarthquakeShake : byte
    {
        /// <summary>
        /// None is zero, so a default value means no shaking.
        /// </summary>
        None,
        Warning,
        Small,
        Large
    }
}
