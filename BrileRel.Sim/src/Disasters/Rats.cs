using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Rooms;

namespace BrileRel.Sim.Disasters;

/// <summary>
/// Rat logic; the rats themselves are <see cref="Rat"/> on its own tile. Litter on
/// a player's own land may open a rathole in a wall of that land; a rathole can
/// only lie outside a room, inside the hospital, and not in a tall or window wall.
/// </summary>
public static class Rats
{
    public const int MaxRatholes = 40;

    private const int RatholeCloseChance = 10;

    private const int RatholeCloseOdds = 4000;

    private const int RatChancePercent = 10;

    internal static void OnEndDay(Simulation simulation, Hospital hospital)
    {
        var random = simulation.Random;
        int litter = LitteredTiles(simulation, hospital.Player);

        if (litter > 0 && hospital.LastLitterTile is { } tile)
        {
            // The chance in percent equals the number of littered tiles. For example, 5 tiles give
            // 5%, and 100 or more always pass.
            if (hospital.Ratholes.Count < MaxRatholes
                && random.Next(100) < litter)
            {
                var direction = (Direction)(byte)random.Next(4);
                if (FindRatholeWall(simulation, hospital.Player, tile, direction) is { } rathole)
                    hospital.AddRathole(rathole);
            }
        }
        if (hospital.Ratholes.Count > 0
            && random.Next(RatholeCloseOdds) < RatholeCloseChance)
        {
            var hole = hospital.Ratholes[random.Next(hospital.Ratholes.Count)];
            // Every rathole equal to the chosen one is removed, including any duplicates.
            hospital.RemoveRatholes(other => other == hole);
        }
        // A rat can only appear while there are at least two ratholes, with a 10% chance each day.
        if (hospital.Ratholes.Count >= 2 && random.Next(100) < RatChancePercent)
        {
            var hole = hospital.Ratholes[random.Next(hospital.Ratholes.Count)];
            Rat.Spawn(simulation, hospital.Player, hole, hospital.Ratholes);
        }
    }

    /// <summary>
    /// How many tiles of the player's own land have cleanable litter on them.
    /// </summary>
    public static int LitteredTiles(Simulation simulation, int player)
    {
        var map = simulation.Map;
        // A set is used so that several pieces of litter on one tile count once.
        var tiles = new HashSet<TilePosition>();
        foreach (var entity in simulation.Entities)
        {
            if (entity is Litter { IsRemoved: false, IsCleanable: true } litter
                && IsOwnLand(map, player, litter.Tile))
            {
                tiles.Add(litter.Tile);
            }
        }
        return tiles.Count;
    }

    /// <summary>
    /// Remembers a tile as the last one being littered; the day's disaster may
    /// then put a rathole by it.
    /// </summary>
    internal static void OnLittered(
        Simulation simulation, TilePosition tile, bool wasClean)
    {
        var map = simulation.Map;
        // Only a tile going from clean to littered is recorded. Off-map tiles are ignored.
        if (!wasClean || !map.Contains(tile.X, tile.Y))
            return;
        ushort parcel = map[tile.X, tile.Y].Parcel;
        // Parcel owners are stored one above the hospital index, with 0 for no owner. Subtracting
        // 1 gives the index into Hospitals, or -1 for unowned land.
        int owner = parcel > 0 && parcel < map.ParcelCount
            ? map.GetParcelOwner(parcel) - 1
            : -1;
        if (owner >= 0 && owner < simulation.Hospitals.Count)
            simulation.Hospitals[owner].LastLitterTile = tile;
    }

    /// <summary>Kill a rat, and leave a dead rat in its place.</summary>
    internal static void Shoot(Simulation simulation, int player, Rat? rat)
    {
        // This is the hospital owner's RatShotsThisYear
        if (player < 0 || player >= simulation.Hospitals.Count)
            return;
        var hospital = simulation.Hospitals[player];
        // A shot is counted even when there is no living rat of this player to hit. Kills count
        // only for the player's own living rat.
        hospital.RatShotsThisYear++;

        if (rat is not { IsGone: false } living || living.Player != player)
            return;
        hospital.RatsKilledThisYear++;
        living.Shoot();
        // A running rat with Timer at most 2 leaves its carcass on its To tile; otherwise the
        // carcass goes on its From tile.
        var carcassTile = living.Phase == RatPhase.Running && living.Timer * 2 <= 4
            ? living.To
            : living.From;
        if (!IsOwnLand(simulation.Map, player, carcassTile))
            return;
        // The tile's cleanliness is read before the carcass is added. Otherwise the new dead rat
        // would count as litter, and OnLittered would not record the tile.
        bool wasClean = !Entities.Litter.At(simulation, carcassTile)
            .Any(litter => litter.IsCleanable);
        simulation.AddEntity(id => new Litter(
            id,
            player,
            LitterType.DeadRat,
            carcassTile,
            false));
        OnLittered(simulation, carcassTile, wasClean);
    }

    /// <summary>
    /// Walks from the start tile in the given direction over the player's own land to the first
    /// wall; a rathole opens there unless the wall is tall or a window, or the tile is in a room
    /// or outside the hospital.
    /// </summary>
    internal static Rathole? FindRatholeWall(
        Simulation simulation,
        int player,
        TilePosition start,
        Direction direction)
    {
        var map = simulation.Map;
        var tile = start;
        while (map.Contains(tile.X, tile.Y) && IsOwnLand(map, player, tile))
        {
            var data = map[tile.X, tile.Y];
            var next = direction switch
            {
                Direction.North => new TilePosition(tile.X, tile.Y - 1),
                Direction.East => new TilePosition(tile.X + 1, tile.Y),
                Direction.South => new TilePosition(tile.X, tile.Y + 1),
                _ => new TilePosition(tile.X - 1, tile.Y),   // West
            };
            bool destinationOnMap = map.Contains(next.X, next.Y);
            // East and south walls are stored on the neighbouring tile as its west or north wall,
            // so they need that tile to be on the map.
            var (wall, tall) = direction switch
            {
                Direction.North => (data.NorthWall, data.Has(TileFlags.TallNorth)),
                Direction.West => (data.WestWall, data.Has(TileFlags.TallWest)),
                Direction.East when destinationOnMap =>
                    (map[next.X, next.Y].WestWall, map[next.X, next.Y].Has(TileFlags.TallWest)),
                Direction.South when destinationOnMap =>
                    (map[next.X, next.Y].NorthWall, map[next.X, next.Y].Has(TileFlags.TallNorth)),
                // Off the map edge: there is no wall.
                _ => ((ushort)0, false),
            };
            if (wall != 0)
            {
                // The walk stops at the first wall it meets. A tall, window, room or outside wall
                // ends the search with no rathole rather than letting the walk go on.
                bool blocked = tall
                    || simulation.Content.IsWindowWall(wall)
                    || data.RoomId != 0
                    || !data.Has(TileFlags.Hospital);
                return blocked
                    ? null
                    : new Rathole(tile, direction, data.Parcel);
            }
            tile = next;
        }
        return null;
    }

    private static bool IsOwnLand(LevelMap map, int player, TilePosition tile)
    {
        if (!map.Contains(tile.X, tile.Y))
            return false;
        ushort parcel = map[tile.X, tile.Y].Parcel;
        // Same one-based owner rule as in OnLittered: player 0 owns parcels whose owner value is
        // 1.
        return parcel > 0
            && parcel < map.ParcelCount
            && map.GetParcelOwner(parcel) == player + 1;
    }

    /// <summary>
    /// Debug command: spawns one rat from a rathole in view, first adding ratholes
    /// in view, nearest to its centre, until there are two.
    /// </summary>
    internal static void MakeDebugRat(
        Simulation simulation,
        Hospital hospital,
        int left,
        int top,
        int right,
        int bottom)
    {
        var visible = hospital.Ratholes.Where(hole => IsInView(hole, left, top, right, bottom)).ToList();
        Rathole? origin = null;
        foreach (var hole in FindRatholeTiles(
            simulation,
            hospital,
            Math.Max(0, 2 - visible.Count),
            left,
            top,
            right,
            bottom))
        {
            hospital.AddRathole(hole);
            visible.Add(hole);
            // The first added rathole is the nearest to the view centre and becomes the spawn
            // point.
            origin ??= hole;
        }
        if (visible.Count == 0)
            return;
        // The -1 turns the drawn number into a list index.
        var spawnHole = origin ?? visible[simulation.Random.NextInclusive(1, visible.Count) - 1];
        Rat.Spawn(simulation, hospital.Player, spawnHole, hospital.Ratholes);
    }

    private static bool IsInView(
        Rathole hole,
        int left,
        int top,
        int right,
        int bottom)
    {
        // Only north and west walls count as in view, so east and south ratholes never do.
        if (hole.Wall is not (Direction.North or Direction.West))
            return false;
        var (x,  y) = ScreenPosition(hole.Tile);
        return x >= left && x <= right && y >= top && y <= bottom;
    }

    /// <summary>
    /// For example, tile (3, 1) maps to screen point (64, 64).
    /// </summary>
    private static (int X, int Y) ScreenPosition(TilePosition tile) =>
        (32 * (tile.X - tile.Y), 16 * (tile.X + tile.Y));

    /// <summary>
    /// Up to <paramref name="count"/> new ratholes in view, on free buildable hospital
    /// tiles, nearest to the view centre first. A north wall is preferred, then a west one.
    /// </summary>
    private static List<Rathole> FindRatholeTiles(
        Simulation simulation,
        Hospital hospital,
        int count,
        int left,
        int top,
        int right,
        int bottom)
    {
        var map = simulation.Map;
        var candidates = new List<(Rathole Hole, long Distance)>();
        if (count <= 0)
            return [];
        for (int x = 0; x < map.Width; x++)
        {
            for (int y = 0; y < map.Height; y++)
            {
                var tile = new TilePosition(x, y);
                var data = map[x, y];
                if (!Epidemics.IsInHospital(simulation, hospital.Player, tile)
                    || data.RoomId != 0
                    || !data.Has(TileFlags.Buildable))
                    continue;
                Rathole? hole = null;
                foreach (var wallHole in WallsAround(map, tile))
                {
                    // A north wall wins at once. A west wall is kept only if no north wall
                    // follows. East and south walls would fail IsInView anyway.
                    if (wallHole.Wall == Direction.North)
                    {
                        hole = wallHole;
                        break;
                    }
                    if (wallHole.Wall == Direction.West)
                        hole ??= wallHole;
                }
                if (hole is not { } open
                    || !IsInView(open, left, top, right, bottom)
                    || hospital.Ratholes.Any(other =>
                        other.Tile == open.Tile && other.Wall == open.Wall))
                    continue;
                var (screenX, screenY) = ScreenPosition(tile);
                // Twice the offset from the view centre on each axis.
                long dx = 2L * screenX - left - right;
                long dy = 2L * screenY - top - bottom;
                candidates.Add((open, dx * dx + dy * dy));
            }
        }
        return candidates
            .OrderBy(candidate => candidate.Distance)
            .Take(count)
            .Select(candidate => candidate.Hole)
            .ToList();
    }

    /// <summary>
    /// Removes every hospital's ratholes at the given tile.
    /// </summary>
    internal static void RemoveRatholesAt(Simulation simulation, TilePosition tile)
    {
        foreach (var hospital in simulation.Hospitals)
            hospital.RemoveRatholesAt(tile);
    }

    /// <summary>
    /// Removes ratholes on the tiles bordering a room whose wall leads into the room's area.
    /// </summary>
    internal static void RemoveRatholesAroundRoom(Simulation simulation, Room room)
    {
        var area = room.Area;
        foreach (var hospital in simulation.Hospitals)
        {
            // Area Right and Bottom are exclusive. Each test picks the tile just outside one side
            // of the area whose wall faces into it.
            hospital.RemoveRatholes(hole =>
                (hole.Wall == Direction.South
                 && hole.Tile.Y == area.Y - 1
                 && hole.Tile.X >= area.X && hole.Tile.X < area.Right)
                || (hole.Wall == Direction.North
                    && hole.Tile.Y == area.Bottom
                    && hole.Tile.X >= area.X && hole.Tile.X < area.Right)
                || (hole.Wall == Direction.East
                    && hole.Tile.X == area.X - 1
                    && hole.Tile.Y >= area.Y && hole.Tile.Y < area.Bottom)
                || (hole.Wall == Direction.West
                    && hole.Tile.X == area.Right
                    && hole.Tile.Y >= area.Y && hole.Tile.Y < area.Bottom));
        }
    }

    /// <summary>A rathole at each wall of the tile, in the order west, north, east, south.</summary>
    internal static List<Rathole> WallsAround(LevelMap map, TilePosition tile)
    {
        var walls = new List<Rathole>();
        var data = map[tile.X, tile.Y];
        if (data.WestWall != 0)
            walls.Add(new Rathole(tile, Direction.West, data.Parcel));
        if (data.NorthWall != 0)
            walls.Add(new Rathole(tile, Direction.North, data.Parcel));
        // A tile's east wall is the west wall of the tile to its right.
        if (tile.X + 1 < map.Width && map[tile.X + 1, tile.Y].WestWall != 0)
            walls.Add(new Rathole(tile, Direction.East, data.Parcel));
        if (tile.Y + 1 < map.Height && map[tile.X, tile.Y + 1].NorthWall != 0)
            walls.Add(new Rathole(tile, Direction.South, data.Parcel));
        return walls;
    }
}
