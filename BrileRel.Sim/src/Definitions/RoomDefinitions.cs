namespace BrileRel.Sim.Definitions;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Animation numbers used by <see cref="RoomDefinition.SwingDoors"/> rooms.</summary>
public sealed record SwingDoorAnimations(
    AnimationRef SlaveIn,
    AnimationRef SlaveOut,
    AnimationRef MasterIn,
    AnimationRef MasterOut
);

/// <summary>
/// A room's wall sprites.
/// </summary>
public sealed record WallSet(
    ushort InsideNorth,
    ushort InsideWest,
    ushort OutsideNorth,
    ushort OutsideWest,
    ushort WindowNorth = 0,
    ushort WindowWest = 0
)
{
    /// <summary>Swing door wall sprites. <see cref="SwingWalls"/> holds them.</summary>
    public SwingWalls? Swing { get; init; }

    /// <summary>
    /// Both window sprites must be non-zero, and 0 is the default when a sprite is not given. A set
    /// with only one of them, such as WindowNorth = 5 and WindowWest = 0, reports false, the same
    /// as a set with no window sprites at all.
    /// </summary>
    public bool HasWindows => WindowNorth is not 0 && WindowWest is not 0;
}

/// <summary>Wall sprites for <see cref="RoomDefinition.SwingDoors"/> rooms: one panel per side.</summary>
public sealed record SwingWalls(
    ushort InsideNorthLeft,
    ushort InsideWestLeft,
    ushort InsideNorthRight,
    ushort InsideWestRight,
    ushort OutsideNorthLeft,
    ushort OutsideWestLeft,
    ushort OutsideNorthRight,
    ushort OutsideWestRight
);

/// <summary>One room definition record.</summary>
/// <param name="NeededObjects">Object id > quantity, or <see langword="null"/> if the field is absent.</param>
/// <param name="AdditionalObjects">Object ids the room may take on extra, or
/// <see langword="null"/> if absent.</param>
/// <param name="LevelConfigId">Index of the level configuration record used by this room.</param>
/// <param name="SwingDoors">Whether the room uses animated swing doors instead of plain doors.</param>
public sealed record RoomDefinition(
    string Id,
    string Name,
    int MinimumSize,
    ushort FloorSprite,
    WallSet Walls,
    IReadOnlyDictionary<string, int>? NeededObjects = null,
    IReadOnlyList<string>? AdditionalObjects = null,
    int LevelConfigId = 0,
    bool SwingDoors = false
)
{
    /// <summary>Is <paramref name="objectId"/> among whatever the room may take
    /// (<see cref="NeededObjects"/> or <see cref="AdditionalObjects"/>)?</summary>
    public bool Allows(string objectId) =>
        (NeededObjects?.ContainsKey(objectId) ?? false)
        || (AdditionalObjects?.Contains(objectId, StringComparer.Ordinal) ?? false);
}
