namespace BrileRel.Sim.People;

/// <summary>
/// What a receptionist is doing; saved as a byte.
/// </summary>
public enum ReceptionistPhase : byte
{
    Idle,
    WalkingToDesk,
    SteppingIn,
    Staffing,
}
