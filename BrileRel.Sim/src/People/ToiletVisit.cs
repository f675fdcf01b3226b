namespace BrileRel.Sim.People;

/// <summary>
/// Whether a patient is on the way to the toilet. Saved as a byte, 0 to 2.
/// </summary>
public enum ToiletVisit : byte
{
    No,
    Yes,
    /// <summary>Needed one, but the hospital has no toilets.</summary>
    NoToilets,
}
