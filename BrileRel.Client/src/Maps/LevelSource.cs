using BrileRel.Content.Levels;

namespace BrileRel.Client.Maps;

/// <summary>A named way to load a level map.</summary>
internal sealed record LevelSource(string Name, Func<LoadedLevelMap?> Load);
