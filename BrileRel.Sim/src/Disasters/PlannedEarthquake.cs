namespace BrileRel.Sim.Disasters;

/// <summary>
/// An earthquake the level schedules: it strikes on a random day between the start and the end
/// month of the game, shaking as hard as its severity.
/// </summary>
public readonly record struct PlannedEarthquake(int StartMonth, int EndMonth, int Severity);
