namespace BrileRel.Sim.People;

/// <summary>
/// Where a staff member is in a rest in the staff room; saved as a byte.
/// </summary>
public enum RestingPhase : byte
{
    WalkingToRoom,
    WalkingToObject,
    UsingObject,
    Meandering,
    Leaving,
}
