namespace BrileRel.Sim.Staff;

/// <summary>
/// A doctor's specialisms; each value indexes the profile's training counters.
/// </summary>
public enum Specialism : byte
{
    Surgeon,
    Psychiatrist,
    Researcher,
}
