namespace BrileRel.Sim.People;

/// <summary>
/// Which kind of room a patient is looking for next.
/// </summary>
public enum RoomSeek : byte
{
    Gp,
    Diagnosis,
    Treatment,
    Research,
}
