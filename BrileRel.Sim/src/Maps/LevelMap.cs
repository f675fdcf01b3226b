/*
 * Holds a grid of tiles stored row by row (index y * Width + x), an owner for each parcel, a
 * camera and heliport tile for each player, and an optional snapshot of the tiles. Changing a
 * parcel's owner repaints that parcel, either from the snapshot or as grass. It then adds or
 * clears divider walls on hospital boundaries and rebuilds travel flags and shadows, both of which
 * depend on the walls just written. KeepOriginalTiles must run before SetParcelOwner for any tile
 * to change. Write and Read stream the same fields in the same order, so the two must change
 * together.
 */
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Maps;

public sealed class LevelMap
{
    public const int MaxPlayers = 4;
    /// <summary>
    /// Owner for each parcel, indexed by a tile's Parcel value. Owner 0 is painted as grass, and
    /// PlantCare treats owner n as player n - 1. Starts with one entry, so parcel 0 always exists.
    /// </summary>
    private int[] _parcelOwners = new int[1];

    /// <summary>
    /// Sprites in this inclusive range count as walls for shadow casting. Any other non-zero sprite
    /// still blocks travel.
    /// </summary>
    private const int FirstWallSprite = 82;
    private const int LastWallSprite = 164;
    private const ushort GrassDecoration = 192;
    /// <summary>
    /// Base sprite for hospital divider walls. AddRemoveDividerWall adds 1 for a west wall and 2
    /// when the current tile's owner is not 0, giving values from 142 to 145.
    /// </summary>
    private const ushort DividerWall = 142;

    private readonly MapTile[] _tiles;
    private readonly TilePosition[] _cameraTiles;
    private readonly TilePosition[] _heliportTiles;
    /// <summary>
    /// Set by KeepOriginalTiles or by Read. While it is null, SetParcelOwner only records the
    /// owner.
    /// </summary>
    private MapTile[]? _originalTiles;

    public LevelMap(int width, int height, int playerCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(playerCount);

        Width = width;
        Height = height;
        PlayerCount = playerCount;
        _tiles = new MapTile[width * height];
        // Sized to at least MaxPlayers, so SetPlayerCount can raise the count later without
        // reallocating.
        _cameraTiles = new TilePosition[Math.Max(playerCount, MaxPlayers)];
        _heliportTiles = new TilePosition[Math.Max(playerCount, MaxPlayers)];
    }

    public int Width { get; }
    public int Height { get; }
    public int PlayerCount { get; private set; }

    public void SetPlayerCount(int count)
    {
        // Because the arrays hold at least MaxPlayers entries, the upper bound always works out to
        // MaxPlayers. A map read with more players can only be set to four or fewer.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            count,
            Math.Min(MaxPlayers, _cameraTiles.Length));
        PlayerCount = count;
    }

    public int ParcelCount
    {
        get => _parcelOwners.Length;
        set
        {
            // Resizing keeps the owners of the parcels that remain. Shrinking from 5 to 3 drops
            // parcels 3 and 4, and growing gives new parcels owner 0.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            int[] owners = new int[value];
            Array.Copy(_parcelOwners, owners, Math.Min(value, _parcelOwners.Length));
            _parcelOwners = owners;
        }
    }

    /// <summary>
    /// A parcel at or beyond ParcelCount throws IndexOutOfRangeException from the array.
    /// </summary>
    public int GetParcelOwner(int parcel) => _parcelOwners[parcel];

    public bool HasOriginalTiles => _originalTiles is not null;

    /// <summary>
    /// Copies every field of the current tiles as the reference used later to restore owned
    /// parcels.
    /// </summary>
    public void KeepOriginalTiles() => _originalTiles = (MapTile[])_tiles.Clone();

    /// <summary>The tile as the snapshot kept by KeepOriginalTiles holds it.</summary>
    public MapTile OriginalTile(int x, int y) => _originalTiles![(y * Width) + x];

    /// <summary>
    /// Records the owner, which must be in 0..PlayerCount. Each tile of the parcel is then restored
    /// from the snapshot (owner above 0) or painted as grass (owner 0), and the west and north
    /// edges of every map tile are checked for divider walls. Returns the positions whose divider
    /// wall was removed; a tile appears twice when both of its edges were cleared.
    /// </summary>
    public IReadOnlyList<TilePosition> SetParcelOwner(int parcel, int owner)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(owner);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(owner, PlayerCount);

        _parcelOwners[parcel] = owner;
        MapTile[]? originals = _originalTiles;
        // Parcel 0, or a missing snapshot, only updates the owner table; tiles, travel flags and
        // shadows stay as they are.
        if (originals is null || parcel <= 0)
            return [];

        List<TilePosition> dividers = [];
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                int index = (y * Width) + x;
                ref MapTile current = ref _tiles[index];
                if (current.Parcel == parcel)
                {
                    MapTile original = originals[index];
                    // Restoring copies only floor, walls and flags; the live tile keeps its
                    // Parcel, RoomId and ObjectId.
                    if (owner != 0)
                    {
                        current.Floor = original.Floor;
                        current.NorthWall = original.NorthWall;
                        current.WestWall = original.WestWall;
                        current.Flags = original.Flags;
                    }
                    else
                    {
                        // Unowned land gets a grass pattern keyed only by
                        // tile coordinates.
                        current.Floor = (ushort)(((x & 1) << 1) + 1);
                        // Floor is 1 on even columns and 3 on odd ones. A decoration appears only
                        // where x and y are both multiples of 8: (8, 16) gives 192 + (24 % 9) =
                        // 198, and (0, 0) gives 192.
                        current.NorthWall = ((x | y) & 7) == 0
                            ? (ushort)(GrassDecoration + ((x ^ y) % 9))
                            : (ushort)0;
                        current.WestWall = 0;
                        current.Flags = TileFlags.None;
                    }
                }

                // Every edge on the map is checked, not only those of the repainted parcel,
                // because a divider depends on the owners on both sides. The west edge uses delta
                // 1 and the north edge uses delta Width.
                if (AddRemoveDividerWall(originals, index, x, 1, north: false, parcel))
                    dividers.Add(new TilePosition(x, y));
                if (AddRemoveDividerWall(originals, index, y, Width, north: true, parcel))
                    dividers.Add(new TilePosition(x, y));
            }

        // Runs after the walls are final. Travel follows every non-zero wall and shadows follow
        // wall sprites, so running these earlier would miss the new dividers.
        UpdatePathfinding();
        UpdateShadows();
        return dividers;
    }

    public int ParcelTileCount(int parcel)
    {
        int count = 0;
        foreach (MapTile tile in _tiles)
            if (tile.Parcel == parcel)
                count++;
        return count;
    }

    /// <summary>
    /// Casting to uint turns negative coordinates into huge values, so one comparison per axis
    /// rejects both ends.
    /// </summary>
    public bool Contains(int x, int y) =>
        (uint)x < Width && (uint)y < Height;

    /// <summary>
    /// Returns a reference into the tile array, so callers change the tile in place. Coordinates
    /// off the map throw rather than wrapping into another row.
    /// </summary>
    public ref MapTile this[int x, int y] =>
        ref _tiles[Contains(x, y)
            ? (y * Width) + x
            : throw new ArgumentOutOfRangeException(nameof(x), $"Tile ({x}, {y}) is outside the {Width}x{Height} map.")];

    public TilePosition GetCameraTile(int player) =>
        _cameraTiles[CheckPlayer(player)];

    public void SetCameraTile(int player, TilePosition tile) =>
        _cameraTiles[CheckPlayer(player)] = tile;

    public TilePosition GetHeliportTile(int player) =>
        _heliportTiles[CheckPlayer(player)];

    public void SetHeliportTile(int player, TilePosition tile) =>
        _heliportTiles[CheckPlayer(player)] = tile;

    /// <summary>
    /// Valid players are 0..PlayerCount - 1, even when the arrays hold more slots.
    /// </summary>
    private int CheckPlayer(int player)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(player);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(player, PlayerCount);
        return player;
    }

    /// <summary>
    /// Recomputes the original N/NW/W cast and self shadows after restoring tile data.
    /// </summary>
    public void UpdateShadows()
    {
        // Clears all three shadow flags first, because the loop below only ever sets them.
        for (int i = 0; i < _tiles.Length; i++)
            _tiles[i].Set(TileFlags.ShadowFull | TileFlags.ShadowHalf | TileFlags.ShadowWall, false);

        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                ref MapTile current = ref this[x, y];
                // Only tiles with a west wall cast shadow. A TallWest flag counts even when the
                // sprite is outside the wall range.
                if (!IsWall(current.WestWall, current.Has(TileFlags.TallWest)))
                    continue;

                current.Set(TileFlags.ShadowHalf, true);
                if (IsWall(current.NorthWall, current.Has(TileFlags.TallNorth)))
                {
                    current.Set(TileFlags.ShadowWall, true);
                    continue;
                }

                // Tiles in the top row have no northern neighbour to shade.
                if (y == 0)
                    continue;

                ref MapTile north = ref this[x, y - 1];
                north.Set(TileFlags.ShadowFull, true);
                // Also shades the north-west tile, unless the northern tile has a west wall of its
                // own or the tile is in the first column.
                if (x != 0 && !IsWall(north.WestWall, current.Has(TileFlags.TallWest)))
                    this[x - 1, y - 1].Set(TileFlags.ShadowFull, true);
            }
    }

    /// <summary>
    /// Rebuilds the four travel flags in two passes. The first allows every direction except off
    /// the map edges; the second removes crossings through walls, on both sides of each wall.
    /// </summary>
    public void UpdatePathfinding()
    {
        // Nobody travels off the map edges.
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                ref MapTile tile = ref this[x, y];
                TileFlags allowed = TileFlags.CanTravelAll;
                if (x == 0)
                    allowed &= ~TileFlags.CanTravelWest;
                else if (x == Width - 1)
                    allowed &= ~TileFlags.CanTravelEast;

                if (y == 0)
                    allowed &= ~TileFlags.CanTravelNorth;
                else if (y == Height - 1)
                    allowed &= ~TileFlags.CanTravelSouth;

                // Replaces only the travel bits and keeps every other flag.
                tile.Flags = (tile.Flags & ~TileFlags.CanTravelAll) | allowed;
            }
        }

        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                ref MapTile tile = ref this[x, y];
                // Any non-zero wall sprite or an explicit blocked flag stops travel, and the
                // neighbour across the edge loses the opposite direction. For example, a north
                // wall at (3, 5) clears south on (3, 4).
                if (tile.NorthWall != 0 || tile.Has(TileFlags.BlockedNorth))
                {
                    tile.Set(TileFlags.CanTravelNorth, false);
                    if (y != 0)
                        this[x, y - 1].Set(TileFlags.CanTravelSouth, false);
                }

                if (tile.WestWall != 0 || tile.Has(TileFlags.BlockedWest))
                {
                    tile.Set(TileFlags.CanTravelWest, false);
                    if (x != 0)
                        this[x - 1, y].Set(TileFlags.CanTravelEast, false);
                }
            }
        }
    }

    /// <summary>
    /// Field order: dimensions, player and parcel counts, owners, camera and heliport tiles per
    /// player, full tiles, then a presence flag and the snapshot tiles, which store only floor,
    /// walls and flags.
    /// </summary>
    public void Write(SimWriter writer)
    {
        writer.WriteInt32(Width);
        writer.WriteInt32(Height);
        writer.WriteInt32(PlayerCount);
        writer.WriteInt32(ParcelCount);
        foreach (int owner in _parcelOwners)
            writer.WriteInt32(owner);
        for (int player = 0; player < PlayerCount; player++)
        {
            writer.WriteTile(_cameraTiles[player]);
            writer.WriteTile(_heliportTiles[player]);
        }
        foreach (MapTile tile in _tiles)
        {
            writer.WriteUInt16(tile.Floor);
            writer.WriteUInt16(tile.NorthWall);
            writer.WriteUInt16(tile.WestWall);
            writer.WriteUInt32((uint)tile.Flags);
            writer.WriteUInt16(tile.Parcel);
            writer.WriteInt32(tile.RoomId);
            writer.WriteInt32(tile.ObjectId);
        }

        writer.WriteBool(_originalTiles is not null);
        foreach (MapTile tile in _originalTiles ?? [])
        {
            writer.WriteUInt16(tile.Floor);
            writer.WriteUInt16(tile.NorthWall);
            writer.WriteUInt16(tile.WestWall);
            writer.WriteUInt32((uint)tile.Flags);
        }
    }

    /// <summary>
    /// Reads the layout that Write produces, in the same order.
    /// </summary>
    public static LevelMap Read(SimReader reader)
    {
        int width = reader.ReadCount(1024);
        int height = reader.ReadCount(1024);
        int players = reader.ReadCount(16);
        // Zero sizes are reported as bad data instead of reaching the constructor's argument
        // checks.
        if (width == 0 || height == 0 || players == 0)
            throw new InvalidDataException($"Invalid map dimensions {width}x{height} for {players} players.");

        LevelMap result = new(width, height, players) { ParcelCount = reader.ReadCount(65536) };
        for (int i = 0; i < result.ParcelCount; i++)
            result._parcelOwners[i] = reader.ReadCount(players);
        for (int player = 0; player < players; player++)
        {
            result._cameraTiles[player] = reader.ReadTile();
            result._heliportTiles[player] = reader.ReadTile();
        }
        for (int i = 0; i < result._tiles.Length; i++)
        {
            result._tiles[i] = new()
            {
                Floor = reader.ReadUInt16(),
                NorthWall = reader.ReadUInt16(),
                WestWall = reader.ReadUInt16(),
                Flags = (TileFlags)reader.ReadUInt32(),
                Parcel = reader.ReadUInt16(),
                RoomId = reader.ReadInt32(),
                ObjectId = reader.ReadInt32(),
            };
        }

        // Snapshot tiles take Parcel from the live tile because Write does not store it; their
        // room and object ids stay 0.
        if (reader.ReadBool())
        {
            result._originalTiles = new MapTile[result._tiles.Length];
            for (int i = 0; i < result._tiles.Length; i++)
            {
                result._originalTiles[i] = new()
                {
                    Floor = reader.ReadUInt16(),
                    NorthWall = reader.ReadUInt16(),
                    WestWall = reader.ReadUInt16(),
                    Flags = (TileFlags)reader.ReadUInt32(),
                    Parcel = result._tiles[i].Parcel,
                };
            }
        }

        return result;
    }

    /// <summary>
    /// Handles the edge between the tile at index and the tile delta before it (west or north), but
    /// only when the snapshot marks both as hospital and they lie in different parcels. Different
    /// owners get a divider wall and false is returned. Equal owners have the wall cleared,
    /// returning true, only when one side belongs to the changed parcel.
    /// </summary>
    private bool AddRemoveDividerWall(
        MapTile[] originals,
        int index,
        int coordinate,
        int delta,
        bool north,
        int parcel)
    {
        // A coordinate of 0 means the first column or row, with no neighbour. This is checked
        // before index - delta is used.
        if (coordinate <= 0
            || !originals[index].Has(TileFlags.Hospital)
            || !originals[index - delta].Has(TileFlags.Hospital))
            return false;

        ref MapTile current = ref _tiles[index];
        MapTile neighbour = _tiles[index - delta];
        if (current.Parcel == neighbour.Parcel)
            return false;

        int currentOwner = GetParcelOwner(current.Parcel);
        int neighbourOwner = GetParcelOwner(neighbour.Parcel);
        if (currentOwner != neighbourOwner)
        {
            // A north edge whose current owner is 2 gives 142 + 0 + 2 = 144; a west edge where the
            // current owner is 0 gives 143.
            ushort wall = (ushort)(DividerWall + (north ? 0 : 1)
                + (currentOwner != 0 ? 2 : 0));
            if (north)
                current.NorthWall = wall;
            else
                current.WestWall = wall;
            return false;
        }

        // A same-owner edge between two parcels that were not just changed keeps whatever wall it
        // has.
        if (current.Parcel != parcel && neighbour.Parcel != parcel)
            return false;

        if (north)
            current.NorthWall = 0;
        else
            current.WestWall = 0;
        return true;
    }

    /// <summary>
    /// A tall flag makes any sprite, including 0, count as a wall.
    /// </summary>
    private static bool IsWall(ushort wallSprite, bool tall) =>
        tall || (wallSprite >= FirstWallSprite && wallSprite <= LastWallSprite);
}
