namespace BrileRel.Formats;

/// <summary>A transaction line of a save's statement.</summary>
public readonly record struct OriginalSaveStatementLine(int Amount, byte Kind, byte Day, byte Month,
    byte Detail);
