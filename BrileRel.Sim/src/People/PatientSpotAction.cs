namespace BrileRel.Sim.People;

/// <summary>
/// What a patient is doing on the spot, outside any room; <see cref="None"/> when nothing.
/// Saved as a byte, 0 to 10.
/// </summary>
public enum PatientSpotAction : byte
{
    None,
    Yawn,
    TapFoot,
    CheckWatch,
    Knock,
    ShakingFist,
    Vomit,
    Pee,
    /// <summary>Falling over in an earthquake; followed by <see cref="OnGround"/> and <see cref="GettingUp"/>.</summary>
    Falling,
    OnGround,
    GettingUp,
}
