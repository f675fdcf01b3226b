namespace BrileRel.Formats;

/// <summary>
/// Film file names, null where the film is missing; Lose and Advance are keyed by number.
/// </summary>
public sealed record MovieFiles(string? Intro, string? Demo, string? WinGame,
    string? WinLevel, IReadOnlyDictionary<int, string> Lose,
    IReadOnlyDictionary<int, string> Advance);

public sealed record MusicTrack(string Path, string Title);
