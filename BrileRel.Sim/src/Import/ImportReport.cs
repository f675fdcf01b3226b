using System.Collections.Generic;

namespace BrileRel.Sim.Import;

/// <summary>Problems reported while importing.</summary>
public sealed record ImportReport(IReadOnlyList<string> Problems);
