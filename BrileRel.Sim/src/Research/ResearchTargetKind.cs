namespace BrileRel.Sim.Research;

/// <summary>
/// What a research area is working on; saved as a byte, and any byte below <see cref="Object"/>
/// reads as no target.
/// </summary>
public enum ResearchTargetKind : byte
{
    None,
    Object,
    Drug,
}
