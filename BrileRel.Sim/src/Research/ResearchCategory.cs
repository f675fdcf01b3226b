namespace BrileRel.Sim.Research;

/// <summary>
/// The five research areas, in the order the research budget is shared out. Saved as a byte, 0 to 4.
/// </summary>
public enum ResearchCategory : byte
{
    /// <summary>Cure equipment.</summary>
    Cure,
    /// <summary>Diagnosis equipment.</summary>
    Diagnosis,
    Drugs,
    Improvements,
    Specialisation,
}
