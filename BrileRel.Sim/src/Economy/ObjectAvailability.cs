namespace BrileRel.Sim.Economy;

/// <summary>
/// Whether an object is for sale on the level, and whether it is from the start.
/// </summary>
public readonly record struct ObjectAvailability(bool ForLevel, bool AtStart);
