namespace BrileRel.Sim.Economy;

/// <summary>A disease report and when it expires.</summary>
public readonly record struct DiseaseReport(string DiseaseId, long Expires);
