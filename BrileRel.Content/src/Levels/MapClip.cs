namespace BrileRel.Content.Levels;

using BrileRel.Sim.Objects;

/// <summary>One tile of a clip, placed relative to the clip's corner.</summary>
public readonly record struct MapClipTile(
    int X,
    int Y,
    ushort Floor,
    ushort NorthWall,
    ushort WestWall,
    bool Buildable,
    bool Passable,
    bool Hospital);

/// <summary>A selected rectangle cut out of a map, shifted so its corner sits at origin.</summary>
public sealed record MapClip(
    int Width,
    int Height,
    IReadOnlyList<MapClipTile> Tiles,
    IReadOnlyList<MapObjectPlacement> Objects);
