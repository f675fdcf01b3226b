namespace BrileRel.Sim.Definitions;

/// <summary>
/// The animations of a kind of door: one for entering and one for leaving,
/// optional swing animations for each, and optional knock animations for the
/// north and east directions.
/// </summary>
public sealed record DoorAnimations(
    AnimationRef Entering,
    AnimationRef Leaving,
    AnimationRef? EnteringSwing = null,
    AnimationRef? LeavingSwing = null,
    AnimationRef? KnockNorth = null,
    AnimationRef? KnockEast = null);
