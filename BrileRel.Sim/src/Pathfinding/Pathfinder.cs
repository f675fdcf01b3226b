using BrileRel.Sim.Maps;

namespace BrileRel.Sim.Pathfinding;

/// <summary>
/// Grid search over a map's tile flags: paths with A*, and a nearest-first
/// search for idle tiles.
///
/// The per-tile arrays are kept between searches; each search resets only
/// the tiles the previous one touched.
/// </summary>
public sealed class Pathfinder
{
    /// <summary>
    /// This ends BuildPath's walk at the start. A tile not yet reached has its previous pointing at
    /// itself instead.
    /// </summary>
    private const int NoPrevious = -1;

    private int[] _previous = [];
    private int[] _cost = [];
    private int[] _distance = [];
    private int[] _guess = [];
    private int[] _openIndex = [];
    private bool[] _visited = [];
    /// <summary>
    /// These are the tiles a search touched, so the next search resets only them.
    /// </summary>
    private int[] _dirty = [];
    private readonly List<int> _openHeap = [];

    private int _width;
    private int _height;
    private int _dirtyCount;
    private int _destinationX;
    private int _destinationY;

    /// <summary>
    /// Fills <paramref name="path"/> with tile coordinates from start to end
    /// inclusive, cheaper tiles preferred. Returns false and leaves the path
    /// empty when either end is outside the map, the destination is not
    /// passable, or no route exists.
    /// </summary>
    public bool TryFindPath(LevelMap map, TilePosition start, TilePosition end, List<TilePosition> path)
    {
        path.Clear();
        if (!map.Contains(start.X, start.Y)
            || !map.Contains(end.X, end.Y)
            || !map[end.X, end.Y].Has(TileFlags.Passable))
            return false;

        // Set before Init, which guesses the start's distance from these.
        _destinationX = end.X;
        _destinationY = end.Y;

        int current = Init(map, start);
        int goal = Index(end.X, end.Y);
        while (true)
        {
            // The goal is tested when it is popped, not when first reached, so a cheaper route
            // found later still wins.
            if (current == goal)
            {
                BuildPath(goal, path);
                return true;
            }

            SearchNeighbours(map, current);
            if (_openHeap.Count == 0)
                return false;
            current = PopFromOpenHeap();
        }
    }

    /// <summary>
    /// The number of steps on the cheapest route between the two tiles, or
    /// null when there is none.
    /// </summary>
    public int? FindDistance(LevelMap map, TilePosition start, TilePosition end)
    {
        var path = new List<TilePosition>();
        // This counts steps, not cost: each AvoidTile tile counts as one step. The path holds both
        // ends, so a start equal to the end gives 0.
        return TryFindPath(map, start, end, path) ? path.Count - 1 : null;
    }

    /// <summary>
    /// The nth idle tile the search settles on from <paramref name="start"/>;
    /// n = 0 takes the first. An idle tile is passable hospital ground not
    /// marked DoNotIdle or AvoidTile and, when <paramref name="parcel"/> is an
    /// owned parcel, lies on that parcel. When fewer than n + 1 such tiles are
    /// found the last one found is taken; returns false when there is none.
    /// </summary>
    public bool TryFindIdleTile(LevelMap map, TilePosition start, int n, out TilePosition tile, int parcel = 0)
    {
        tile = default;
        if (!map.Contains(start.X, start.Y))
            return false;

        // A parcel that is 0, out of range or unowned means any parcel will do.
        if (parcel <= 0 || parcel >= map.ParcelCount || map.GetParcelOwner(parcel) == 0)
            parcel = 0;

        _destinationX = start.X;
        _destinationY = start.Y;

        int current = Init(map, start);
        // The idle search orders by cost alone: guesses stay 0 apart from the promoted best.
        _guess[current] = 0;

        int? found = null;
        while (true)
        {
            _visited[current] = true;
            int x = current % _width;
            int y = current / _width;
            MapTile mapTile = map[x, y];
            if (!mapTile.Has(TileFlags.DoNotIdle)
                && !mapTile.Has(TileFlags.AvoidTile)
                && mapTile.Has(TileFlags.Passable | TileFlags.Hospital)
                && (parcel == 0 || mapTile.Parcel == parcel))
            {
                // n counts down per matching tile, so n = 2 returns the third match.
                if (n == 0)
                {
                    tile = new TilePosition(x, y);
                    return true;
                }

                found = current;
                n--;
            }

            int best = SearchIdleNeighbours(map, current, start);
            if (_openHeap.Count == 0)
                break;
            if (best >= 0)
            {
                // The negative guess lifts the neighbour nearest the start toward the top. The
                // value only falls, so promoting upward is enough.
                _guess[best] = -_distance[best];
                OpenHeapPromote(best);
            }

            current = PopFromOpenHeap();
        }

        if (found is int index)
        {
            tile = new TilePosition(index % _width, index / _width);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Records the four neighbours of an idling search, and returns the
    /// reached one closest to where the search began, or -1. Neighbours
    /// behind a door are not recorded.
    /// </summary>
    private int SearchIdleNeighbours(LevelMap map, int node, TilePosition start)
    {
        int x = node % _width;
        int y = node / _width;
        MapTile tile = map[x, y];
        int best = -1;
        int bestDistance = 0;

        void Try(int neighbour, bool door)
        {
            if (_visited[neighbour])
                return;
            if (!door)
                RecordIdleNeighbour(map, node, neighbour);
            // A neighbour still pointing at itself was not recorded, because it lies behind a door
            // or is impassable, so it cannot be chosen.
            if (_previous[neighbour] == neighbour)
                return;
            int dx = neighbour % _width - start.X;
            int dy = neighbour / _width - start.Y;
            // Squared distance keeps this in integers; the order matches true distance.
            int distance = dx * dx + dy * dy;
            if (best < 0 || distance < bestDistance)
            {
                best = neighbour;
                bestDistance = distance;
            }
        }

        if (tile.Has(TileFlags.CanTravelWest))
            Try(node - 1, tile.Has(TileFlags.DoorWest));
        if (tile.Has(TileFlags.CanTravelEast))
            Try(node + 1, map[x + 1, y].Has(TileFlags.DoorWest));
        if (tile.Has(TileFlags.CanTravelNorth))
            Try(node - _width, tile.Has(TileFlags.DoorNorth));
        if (tile.Has(TileFlags.CanTravelSouth))
            Try(node + _width, map[x, y + 1].Has(TileFlags.DoorNorth));

        return best;
    }

    /// <summary>
    /// The idle search's version of RecordNeighbourIfPassable, with no guess
    /// towards a destination.
    /// </summary>
    private void RecordIdleNeighbour(LevelMap map, int node, int neighbour)
    {
        MapTile tile = map[neighbour % _width, neighbour / _width];
        if (!tile.Has(TileFlags.Passable))
            return;

        int neighbourCost = NeighbourCost(tile);
        // A previous pointing at itself means the tile is reached for the first time.
        if (_previous[neighbour] == neighbour)
        {
            _previous[neighbour] = node;
            _cost[neighbour] = _cost[node] + neighbourCost;
            _distance[neighbour] = _distance[node] + 1;
            _guess[neighbour] = 0;
            _dirty[_dirtyCount++] = neighbour;
            PushToOpenHeap(neighbour);
        }
        else if (_cost[node] + neighbourCost < _cost[neighbour])
        {
            _previous[neighbour] = node;
            _cost[neighbour] = _cost[node] + neighbourCost;
            _distance[neighbour] = _distance[node] + 1;
            OpenHeapPromote(neighbour);
        }
    }

    private int Index(int x, int y) => y * _width + x;

    /// <summary>
    /// Sizes the per-tile arrays for a map once and simply restores those the
    /// previous search reached after each query.
    /// </summary>
    private int Init(LevelMap map, TilePosition start)
    {
        AllocateNodes(map.Width, map.Height);

        int index = Index(start.X, start.Y);
        _previous[index] = NoPrevious;
        _cost[index] = 0;
        _distance[index] = 0;
        _guess[index] = GuessDistance(index);
        // The start is marked visited so that no neighbour records a route back into it.
        _visited[index] = true;
        // The start goes in the dirty list so its previous is restored next time.
        _dirty[0] = index;
        _dirtyCount = 1;

        _openHeap.Clear();
        return index;
    }

    private void AllocateNodes(int width, int height)
    {
        // A new size reallocates and points every previous at itself. The same size restores only
        // the dirty tiles. Cost, distance and guess are not reset, because first reach overwrites
        // them.
        if (width != _width || height != _height)
        {
            _width = width;
            _height = height;
            int size = width * height;
            _previous = new int[size];
            _cost = new int[size];
            _distance = new int[size];
            _guess = new int[size];
            _openIndex = new int[size];
            _visited = new bool[size];
            _dirty = new int[size];
            for (int i = 0; i < size; i++)
                _previous[i] = i;
        }
        else
        {
            for (int i = 0; i < _dirtyCount; i++)
            {
                _previous[_dirty[i]] = _dirty[i];
                _visited[_dirty[i]] = false;
            }
        }

        _dirtyCount = 0;
    }

    private void SearchNeighbours(LevelMap map, int node)
    {
        int x = node % _width;
        int y = node / _width;
        MapTile tile = map[x, y];
        if (tile.Has(TileFlags.CanTravelWest))
            RecordNeighbourIfPassable(map, node, node - 1);
        if (tile.Has(TileFlags.CanTravelEast))
            RecordNeighbourIfPassable(map, node, node + 1);
        if (tile.Has(TileFlags.CanTravelNorth))
            RecordNeighbourIfPassable(map, node, node - _width);
        if (tile.Has(TileFlags.CanTravelSouth))
            RecordNeighbourIfPassable(map, node, node + _width);
    }

    private void RecordNeighbourIfPassable(LevelMap map, int node, int neighbour)
    {
        MapTile tile = map[neighbour % _width, neighbour / _width];
        if (_visited[neighbour] || !tile.Has(TileFlags.Passable))
            return;

        int neighbourCost = NeighbourCost(tile);

        // Every field is written on first reach, so stale values from earlier searches are never
        // read.
        if (_previous[neighbour] == neighbour)
        {
            _previous[neighbour] = node;
            _cost[neighbour] = _cost[node] + neighbourCost;
            _distance[neighbour] = _distance[node] + 1;
            _guess[neighbour] = GuessDistance(neighbour);
            _dirty[_dirtyCount++] = neighbour;
            PushToOpenHeap(neighbour);
        }
        else if (_cost[node] + neighbourCost < _cost[neighbour])
        {
            _previous[neighbour] = node;
            _cost[neighbour] = _cost[node] + neighbourCost;
            _distance[neighbour] = _distance[node] + 1;
            OpenHeapPromote(neighbour);
        }
    }

    /// <summary>
    /// What entering a tile costs: one for a plain tile and 128 for one
    /// marked AvoidTile.
    /// </summary>
    private static int NeighbourCost(MapTile tile) => tile.Has(TileFlags.AvoidTile) ? 128 : 1;

    /// <summary>
    /// Manhattan distance never exceeds the real cost, since every step costs at least 1.
    /// </summary>
    private int GuessDistance(int node) => Math.Abs(node % _width - _destinationX)
                                              + Math.Abs(node / _width - _destinationY);

    private int Value(int node) => _cost[node] + _guess[node];

    private void BuildPath(int target, List<TilePosition> path)
    {
        int current = target;
        while (current != NoPrevious)
        {
            path.Add(new TilePosition(current % _width, current / _width));
            current = _previous[current];
        }

        path.Reverse();
    }

    private void PushToOpenHeap(int node)
    {
        _openIndex[node] = _openHeap.Count;
        _openHeap.Add(node);
        OpenHeapPromote(node);
    }

    private void OpenHeapPromote(int node)
    {
        int index = _openIndex[node];
        while (index > 0)
        {
            // The children of slot i are 2i+1 and 2i+2.
            int parent = (index - 1) / 2;
            int other = _openHeap[parent];
            // Equal values stop the climb, so the entry already higher stays there.
            if (Value(other) <= Value(node))
                break;

            _openIndex[other] = index;
            _openHeap[index] = other;
            _openHeap[parent] = node;
            index = parent;
        }

        _openIndex[node] = index;
    }

    /// <summary>
    /// Pops the cheapest open node and restores the binary min-heap by moving
    /// its last entry to the top and sifting it down, ties to the left.
    /// </summary>
    private int PopFromOpenHeap()
    {
        // Callers pop only from a heap that is not empty.
        int popped = _openHeap[0];
        int last = _openHeap[^1];
        _openHeap.RemoveAt(_openHeap.Count - 1);
        if (_openHeap.Count == 0)
            return popped;

        _openHeap[0] = last;
        int index = 0;
        int hole = 0;
        int child = 1;
        // The last entry sifts down from the root, and each round the smaller child moves up into
        // its place.
        int lastValue = Value(last);
        while (child < _openHeap.Count)
        {
            hole = index;
            int rightChild = (index + 1) * 2;
            int bestValue = lastValue;
            int moved = NoPrevious;
            int candidate = _openHeap[child];
            if (Value(candidate) < bestValue)
            {
                hole = child;
                bestValue = Value(candidate);
                moved = candidate;
            }

            if (rightChild < _openHeap.Count)
            {
                candidate = _openHeap[rightChild];
                if (Value(candidate) < bestValue)
                {
                    hole = rightChild;
                    moved = candidate;
                }
            }

            if (hole == index)
                break;

            _openIndex[moved] = index;
            _openHeap[index] = moved;
            _openHeap[hole] = last;
            index = hole;
            child = index * 2 + 1;
        }

        _openIndex[last] = hole;
        return popped;
    }
}
