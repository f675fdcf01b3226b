namespace BrileRel.Sim.People;

/// <summary>
/// Where a resting staff member goes back to afterwards; saved as a byte, 0 to 3.
/// </summary>
public enum RestReturn : byte
{
    None,
    Training,
    Research,
    Ward,
}
