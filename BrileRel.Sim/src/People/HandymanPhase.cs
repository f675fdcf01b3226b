namespace BrileRel.Sim.People;

/// <summary>
/// What the handyman is up to from one tick to the next: meandering, walking to and working on
/// litter, plants and machines, or leaving a room.
/// </summary>
public enum HandymanPhase
{
    /// <summary>
    /// Saved by value as a byte, so reordering members changes what saves load as.
    /// </summary>
    Meandering,
    WalkingToLitter,
    Sweeping,
    WalkingToPlant,
    Watering,
    WalkingToMachine,
    /// <summary>
    /// At a machine that isn't free to repair yet; he meanders until it is.
    /// </summary>
    WaitingToRepair,
    GoingToRepair,
    Repairing,
    LeavingRoom,
}
