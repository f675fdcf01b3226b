namespace BrileRel.Sim.People;

/// <summary>
/// What a line of a patient's treatment history records. Saved as a byte, 0 to 2.
/// </summary>
public enum TreatmentHistoryKind : byte
{
    /// <summary>A room visited; the line's id is the room type.</summary>
    Room,
    /// <summary>The disease found; the line's id is the disease.</summary>
    Diagnosis,
    /// <summary>The patient was cured.</summary>
    Cured,
}
