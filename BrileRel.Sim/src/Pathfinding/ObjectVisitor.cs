using BrileRel.Sim.Maps;

namespace BrileRel.Sim.Pathfinding;

/// <summary>
/// Breadth-first flood fill over passable tiles. Starting at a tile it hands
/// every tile next to a reached one to a callback, tiles beyond a door
/// included; the fill itself does not pass through doors and goes no further
/// than <c>maxDistance</c> steps.
/// </summary>
internal static class ObjectVisitor
{
    /// <summary>
    /// Each direction's travel flag is read from the tile being left.
    /// </summary>
    private static readonly (int Dx, int Dy, TileFlags Travel)[] Neighbours =
    [
        (-1, 0, TileFlags.CanTravelWest),
        (1, 0, TileFlags.CanTravelEast),
        (0, -1, TileFlags.CanTravelNorth),
        (0, 1, TileFlags.CanTravelSouth),
    ];

    /// <summary>
    /// Hands each neighbour of every tile reached within
    /// <paramref name="maxDistance"/> steps of <paramref name="start"/> to
    /// <paramref name="visit"/>, in breadth-first order. The callback returns
    /// <c>true</c> to stop, and the visitor then returns <c>true</c>; it
    /// returns <c>false</c> once the fill is done.
    /// </summary>
    internal static bool Visit(LevelMap map, TilePosition start, int maxDistance,
        Func<TilePosition, bool> visit)
    {
        var distance = new Dictionary<TilePosition, int> { [start] = 0 };
        var frontier = new Queue<TilePosition>();
        frontier.Enqueue(start);

        while (frontier.Count > 0)
        {
            TilePosition current = frontier.Dequeue();
            int steps = distance[current];
            TileFlags flags = map[current.X, current.Y].Flags;

            foreach ((int dx, int dy, TileFlags travel) in Neighbours)
            {
                if ((flags & travel) == 0)
                    continue;

                var neighbour = new TilePosition(current.X + dx, current.Y + dy);
                // The callback sees a neighbour before the door and passability checks, so it can
                // be handed the same tile more than once.
                if (visit(neighbour))
                    return true;

                TileFlags otherFlags = map[neighbour.X, neighbour.Y].Flags;
                // Doors sit on a tile's north or west edge. Moving north or west tests this tile,
                // and moving east or south tests the neighbour.
                bool blocked = travel switch
                {
                    TileFlags.CanTravelNorth => (flags & TileFlags.DoorNorth) != 0,
                    TileFlags.CanTravelEast => (otherFlags & TileFlags.DoorWest) != 0,
                    TileFlags.CanTravelSouth => (otherFlags & TileFlags.DoorNorth) != 0,
                    _ => (flags & TileFlags.DoorWest) != 0,
                };

                // Tiles at maxDistance are handed out but not expanded; with maxDistance 0 only
                // the start's neighbours are visited.
                if (steps < maxDistance
                    && !blocked
                    && (otherFlags & TileFlags.Passable) != 0
                    && distance.TryAdd(neighbour, steps + 1))
                    frontier.Enqueue(neighbour);
            }
        }

        return false;
    }
}
