namespace BrileRel.Formats;

/// <summary>
/// A named range of bytes in one area of an original save. <paramref name="Known"/> is false where the
/// meaning is a guess.
/// </summary>
public sealed record OriginalSaveField(OriginalSaveArea Area, int Offset, int Length, string Name, bool Known = true);
