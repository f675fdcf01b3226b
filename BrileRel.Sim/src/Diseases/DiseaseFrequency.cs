namespace BrileRel.Sim.Diseases;

/// <summary>
/// Whether a disease turns up in a level at all; <see cref="None"/> for one the level leaves out
/// and for the pseudo diseases.
/// </summary>
public enum DiseaseFrequency : byte
{
    None,
    Occurs,
}
