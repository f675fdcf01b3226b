namespace BrileRel.Sim.Disasters;

/// <summary>
/// The random emergencies a level allows: on average one every <see cref="Mean"/> days, give or
/// take <see cref="Variance"/>.
/// </summary>
public sealed record RandomEmergencies(int Mean, int Variance);
