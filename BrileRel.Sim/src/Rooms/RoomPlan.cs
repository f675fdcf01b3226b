/*
 * Describes a room by type, area, door and optional windows, with value equality that compares
 * window lists element by element and treats null windows as an empty list.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrileRel.Sim.Rooms;

public sealed record RoomPlan(
    string RoomType,
    TileRect Area,
    DoorPlacement Door,
    IReadOnlyList<DoorPlacement>? Windows = null)
{
    public IReadOnlyList<DoorPlacement> WindowList => Windows ?? [];

    public const int MaxWindows = 256;

    /// <summary>
    /// Comparing windows by sequence lets two plans with distinct but equal window lists count as
    /// equal.
    /// </summary>
    public bool Equals(RoomPlan? other) =>
        other is not null
        && RoomType == other.RoomType
        && Area == other.Area
        && Door == other.Door
        && WindowList.SequenceEqual(other.WindowList);

    public override int GetHashCode() => Area.X * 31 + Area.Y * 17 + WindowList.Count;
};
