using BrileRel.Sim.Definitions;

namespace BrileRel.Sim.Disasters;

/// <summary>
/// A report on an epidemic: the <see cref="DiseaseId"/> is the disease's internal ID, together with
/// the outcome, an amount and the time the report expires.
/// </summary>
public readonly record struct EpidemicReport(
    string DiseaseId,
    EpidemicOutcome Outcome,
    int Amount,
    long Expires);
