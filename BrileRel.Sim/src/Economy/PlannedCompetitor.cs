using BrileRel.Sim.Staff;

namespace BrileRel.Sim.Economy;

/// <summary>One planned competing hospital, its number and name as the level file plans them.</summary>
/// <param name="Number">The player number the hospital belongs to.</param>
/// <param name="Name">The name the level file gave it.</param>
/// <param name="Personality">The file's personality lines for this hospital, or null when it gives none.</param>
public readonly record struct PlannedCompetitor(int Number, string Name, CompetitorPersonality? Personality = null);
