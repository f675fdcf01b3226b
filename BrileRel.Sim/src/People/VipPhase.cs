namespace BrileRel.Sim.People;

/// <summary>
/// Where a VIP is in a visit; saved as a byte, and <see cref="Waiting"/> is the highest value read.
/// </summary>
public enum VipPhase : byte
{
    SeekReception,
    WalkingToReception,
    InReceptionQueue,
    WalkingToRoom,
    LookingAtRoom,
    GoingHome,
    Waiting,
}
