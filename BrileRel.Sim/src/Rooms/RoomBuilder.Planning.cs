using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;

namespace BrileRel.Sim.Rooms;

// RoomBuilder.IsOwnedBy, .MissingObjects, .CanConfirm: the needs of a built
// room the way the player is shown them.
public static partial class RoomBuilder
{
    // RoomBuilder.IsOwnedBy: whether PLAYER owns the parcel under ROOM's
    // first tile.
    public static bool IsOwnedBy(LevelMap map, Room room, int player) =>
        map.GetParcelOwner(map[room.Area.X, room.Area.Y].Parcel) == player + 1;

    // RoomBuilder.MissingObjects: needs still short of what has been
    // placed in ROOM, ordered by type, for the player to be shown.
    public static IReadOnlyList<(string Type, int Count)> MissingObjects(Simulation simulation, Room room)
    {
        // An unknown room type, or one with no needs, gives an empty list.
        IReadOnlyDictionary<string, int>? needed = simulation.Content.FindRoom(room.RoomType)?.NeededObjects;
        if (needed is null)
            return Array.Empty<(string Type, int Count)>();
        var placed = simulation.Entities.OfType<RoomObject>().Where(o => o.RoomId == room.Id).ToList();
        // The ordinal sort keeps the order independent of culture. Each type is counted on its
        // own: 2 needed with 1 placed shows 1, and surplus objects of one type never make up for
        // another.
        return needed.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => (pair.Key, pair.Value - placed.Count(o => o.ObjectType == pair.Key)))
            .Where(missing => missing.Item2 > 0).ToList();
    }

    // RoomBuilder.CanConfirm: whether PLAYER can already call ROOM done.
    public static bool CanConfirm(Simulation simulation, Room room, int player) =>
        !room.IsActive && !room.IsClosing && !room.IsCrashed
        && IsOwnedBy(simulation.Map, room, player)
        && MissingObjects(simulation, room).Count == 0;
}
