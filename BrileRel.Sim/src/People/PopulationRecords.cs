namespace BrileRel.Sim.People;

/// <summary><c>&lt;population&gt;</c> 規則。</summary>
public readonly record struct PopulationChange(int Month, int Change);

/// <summary><c>&lt;referToOtherDepartment&gt;</c> で受け付ける経歴記録。</summary>
public readonly record struct TreatmentHistoryEntry(TreatmentHistoryKind Kind, string Id);
