namespace BrileRel.Content.Levels;

using BrileRel.Formats;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;

/// <summary>
/// Edits a level map: per-tile floor and wall sprites, tile flags, parcels, player marks and placed
/// objects, and packs the result back into a map file.
/// </summary>
public sealed class MapEditor
{
    // The width and height of a map file's map, and its most players.
    private const int MapSize = 128;
    private const int MaxPlayers = 4;

    // A pond floor whose variant may be kept in the north wall slot.
    private const ushort PondBase = 69;

    // The two halves of an entrance door.
    public const byte EntranceLeftDoor = 58;
    public const byte EntranceRightDoor = 59;

    private readonly Dictionary<TilePosition, MapObjectPlacement> _objects = new();

    public MapEditor(LevelMap map, IEnumerable<MapObjectPlacement>? objects = null)
    {
        if (map.Width != MapSize || map.Height != MapSize || map.PlayerCount > MaxPlayers)
        {
            throw new ArgumentException(
                $"A map file's map is {MapSize} by {MapSize} tiles for up to {MaxPlayers} players.",
                nameof(map));
        }

        Map = map;
        // When two placements share a tile, the later one wins.
        foreach (MapObjectPlacement placement in objects ?? Array.Empty<MapObjectPlacement>())
        {
            _objects[placement.Tile] = placement;
        }
    }

    /// <summary>The grounds being edited; live, so painting and camera marks edit it directly.</summary>
    public LevelMap Map { get; }

    /// <summary>The objects placed on tiles, one per tile.</summary>
    public IReadOnlyCollection<MapObjectPlacement> Objects => _objects.Values;

    /// <summary>A new one-player map of checkered ground, camera near the middle and heliport at the corner.</summary>
    public static MapEditor Blank()
    {
        LevelMap map = new LevelMap(MapSize, MapSize, 1);
        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                // Columns alternate between floor 2 and 3.
                map[x, y].Floor = (ushort)(2 + x % 2);
            }
        }

        // On a 128-tile map this puts the camera at (63, 63).
        map.SetCameraTile(0, new TilePosition(MapSize / 2 - 1, MapSize / 2 - 1));
        map.SetHeliportTile(0, new TilePosition(0, 0));
        return new MapEditor(map);
    }

    /// <summary>Open a map file for editing, including its walls and placed objects.</summary>
    public static MapEditor Open(MapFile file)
    {
        LoadedLevelMap loaded = LevelMapLoader.Load(file, true);
        return new MapEditor(loaded.Map, loaded.Objects);
    }

    /// <summary>Every tile on the map of the axis-aligned rectangle spanned by two corners.</summary>
    public IEnumerable<TilePosition> Area(TilePosition corner, TilePosition other)
    {
        int minX = Math.Min(corner.X, other.X), maxX = Math.Max(corner.X, other.X);
        int minY = Math.Min(corner.Y, other.Y), maxY = Math.Max(corner.Y, other.Y);
        for (int x = minX; x <= maxX; x++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                // Corners may lie off the map; only on-map tiles are yielded, so two off-map
                // corners can yield nothing.
                if (Map.Contains(x, y))
                {
                    yield return new TilePosition(x, y);
                }
            }
        }
    }

    /// <summary>Lay a floor sprite on tiles. Hospital floor is buildable and inside the hospital; every kind but the first is passable.</summary>
    public void PaintFloor(IEnumerable<TilePosition> tiles, ushort sprite, EditorFloorKind kind)
    {
        foreach (TilePosition position in tiles)
        {
            ref MapTile tile = ref Map[position.X, position.Y];
            tile.Floor = sprite;
            tile.Set(TileFlags.Buildable, kind == EditorFloorKind.Hospital);
            // Only the first kind leaves the tile impassable. Flags other than these three keep
            // their values.
            tile.Set(TileFlags.Passable, kind != default);
            tile.Set(TileFlags.Hospital, kind == EditorFloorKind.Hospital);
        }
    }

    /// <summary>Set the wall drawn at a tile's north (top) corner; index 0 takes it away.</summary>
    public void PaintNorthWall(IEnumerable<TilePosition> tiles, ushort sprite)
    {
        foreach (TilePosition position in tiles)
        {
            Map[position.X, position.Y].NorthWall = sprite;
        }
    }

    /// <summary>Set the wall drawn at a tile's west (left) corner; index 0 takes it away.</summary>
    public void PaintWestWall(IEnumerable<TilePosition> tiles, ushort sprite)
    {
        foreach (TilePosition position in tiles)
        {
            Map[position.X, position.Y].WestWall = sprite;
        }
    }

    /// <summary>Put an object on its tile, replacing anything already there; tiles off the map are ignored.</summary>
    public void PlaceObject(MapObjectPlacement placement)
    {
        if (Map.Contains(placement.Tile.X, placement.Tile.Y))
        {
            _objects[placement.Tile] = placement;
        }
    }

    /// <summary>Put a hospital entrance door on a tile with its other half beside it, removing what stood on both.</summary>
    public void PlaceEntranceDoor(TilePosition tile, bool west)
    {
        // Matches the pairing used when removing: direction 1 pairs along y, direction 0 along x,
        // with the left half one step back.
        TilePosition past = west ? new TilePosition(tile.X, tile.Y - 1) : new TilePosition(tile.X - 1, tile.Y);
        // Clearing both tiles first also drops the partners of any doors already standing there.
        RemoveObjectAt(tile);
        RemoveObjectAt(past);
        byte direction = (byte)(west ? 1 : 0);
        PlaceObject(new MapObjectPlacement(tile, EntranceRightDoor, direction));
        PlaceObject(new MapObjectPlacement(past, EntranceLeftDoor, direction));
    }

    /// <summary>Lift off the walls on tiles and any object standing on them.</summary>
    public void DeleteWalls(IEnumerable<TilePosition> tiles)
    {
        foreach (TilePosition position in tiles)
        {
            ref MapTile tile = ref Map[position.X, position.Y];
            tile.NorthWall = 0;
            tile.WestWall = 0;
            RemoveObjectAt(position);
        }
    }

    // Removing one half of an entrance removes its partner too.
    private void RemoveObjectAt(TilePosition position)
    {
        if (!_objects.Remove(position, out MapObjectPlacement placement))
        {
            return;
        }

        if (OtherHalf(placement) is TilePosition other
            && _objects.TryGetValue(other, out MapObjectPlacement half)
            && IsOtherHalf(placement, half))
        {
            _objects.Remove(other);
        }
    }

    // Where an entrance half's partner stands; null for any other object.
    private static TilePosition? OtherHalf(MapObjectPlacement placed)
    {
        if (placed.ObjectType is not (EntranceLeftDoor or EntranceRightDoor))
        {
            return null;
        }

        // Even directions pair along x, odd ones along y.
        int dx;
        int dy;
        if ((placed.Direction & 1) == 0)
        {
            dx = 1;
            dy = 0;
        }
        else
        {
            dx = 0;
            dy = 1;
        }

        // A right half's partner is one step back and a left half's is one step forward. A right
        // door at (10, 5) with direction 0 pairs with a left door at (9, 5).
        return placed.ObjectType == EntranceRightDoor
            ? new TilePosition(placed.Tile.X - dx, placed.Tile.Y - dy)
            : new TilePosition(placed.Tile.X + dx, placed.Tile.Y + dy);
    }

    // Whether half is the partner of placed.
    private static bool IsOtherHalf(MapObjectPlacement placed, MapObjectPlacement half) =>
        half.ObjectType is EntranceLeftDoor or EntranceRightDoor
        && half.ObjectType != placed.ObjectType
        && half.Direction == placed.Direction
        && OtherHalf(half) == placed.Tile;

    /// <summary>Give tiles to a parcel; the count is at least the highest so far plus one.</summary>
    public void SetParcel(IEnumerable<TilePosition> tiles, int parcel)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(parcel);
        // Parcels are stored as ushort, so the accepted range is 0 to 65535.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(parcel, ushort.MaxValue);

        // The count only grows and is raised before any tile is given, even when no tiles are
        // passed.
        if (parcel >= Map.ParcelCount)
        {
            Map.ParcelCount = parcel + 1;
        }

        foreach (TilePosition position in tiles)
        {
            Map[position.X, position.Y].Parcel = (ushort)parcel;
        }
    }

    /// <summary>Put a player's camera start at a tile.</summary>
    public void SetCamera(int player, TilePosition tile) => Map.SetCameraTile(player, tile);

    /// <summary>Put a player's heliport at a tile.</summary>
    public void SetHeliport(int player, TilePosition tile) => Map.SetHeliportTile(player, tile);

    /// <summary>Cut a rectangle's tiles with objects wholly inside it, shifted so the corner is at origin.</summary>
    public MapClip Copy(TilePosition corner, TilePosition other)
    {
        int minX = Math.Min(corner.X, other.X), minY = Math.Min(corner.Y, other.Y);
        int maxX = Math.Max(corner.X, other.X), maxY = Math.Max(corner.Y, other.Y);
        List<MapClipTile> tiles = new();
        List<MapObjectPlacement> objects = new();
        foreach (TilePosition position in Area(corner, other))
        {
            MapTile tile = Map[position.X, position.Y];
            TilePosition moved = new TilePosition(position.X - minX, position.Y - minY);
            tiles.Add(new MapClipTile(
                moved.X,
                moved.Y,
                tile.Floor,
                tile.NorthWall,
                tile.WestWall,
                tile.Has(TileFlags.Buildable),
                tile.Has(TileFlags.Passable),
                tile.Has(TileFlags.Hospital)));
            // An entrance half is copied only together with its partner inside the cut.
            if (_objects.TryGetValue(position, out MapObjectPlacement placed))
            {
                // A half is dropped when its partner lies outside the rectangle or is not its
                // matched partner there.
                if (OtherHalf(placed) is TilePosition half
                    && (half.X < minX || half.X > maxX || half.Y < minY || half.Y > maxY
                        || !_objects.TryGetValue(half, out MapObjectPlacement found) || !IsOtherHalf(placed, found)))
                {
                    continue;
                }

                objects.Add(placed with { Tile = moved });
            }
        }

        // The size comes from the corners and is not clipped to the map, so a clip can be larger
        // than the tiles it holds.
        return new MapClip(Math.Abs(corner.X - other.X) + 1, Math.Abs(corner.Y - other.Y) + 1, tiles, objects);
    }

    /// <summary>Lay a clip down from its corner, repeated to fill a larger area; whatever falls past the area or the map is cut off.</summary>
    public void Paste(MapClip clip, TilePosition corner, TilePosition other)
    {
        int minX = Math.Min(corner.X, other.X), maxEndX = Math.Min(Math.Max(corner.X, other.X), Map.Width - 1);
        int minY = Math.Min(corner.Y, other.Y), maxEndY = Math.Min(Math.Max(corner.Y, other.Y), Map.Height - 1);

        // Steps by the clip's size, so repeats never overlap. A 3-wide clip over x = 10 to 16
        // lands at 10, 13 and 16, and the last lays only column 16.
        for (int x = minX; x <= maxEndX; x += clip.Width)
        {
            for (int y = minY; y <= maxEndY; y += clip.Height)
            {
                foreach (MapClipTile entry in clip.Tiles)
                {
                    int pointX = x + entry.X, pointY = y + entry.Y;
                    // Offsets are never negative, so only the far edges need checking; Contains
                    // catches an area starting off the map.
                    if (pointX > maxEndX || pointY > maxEndY || !Map.Contains(pointX, pointY))
                    {
                        continue;
                    }

                    ref MapTile tile = ref Map[pointX, pointY];
                    tile.Floor = entry.Floor;
                    tile.NorthWall = entry.NorthWall;
                    tile.WestWall = entry.WestWall;
                    tile.Set(TileFlags.Buildable, entry.Buildable);
                    tile.Set(TileFlags.Passable, entry.Passable);
                    tile.Set(TileFlags.Hospital, entry.Hospital);
                    // Clearing a pasted tile also removes the partner of an entrance half there,
                    // even outside the area.
                    RemoveObjectAt(new TilePosition(pointX, pointY));
                }

                // Objects go down after every tile of this repeat, so clearing the tiles never
                // removes them. Off-map tiles are dropped by PlaceObject.
                foreach (MapObjectPlacement entry in clip.Objects)
                {
                    int pointX = x + entry.Tile.X, pointY = y + entry.Tile.Y;
                    MapObjectPlacement placed = entry with { Tile = new TilePosition(pointX, pointY) };
                    if (pointX > maxEndX || pointY > maxEndY)
                    {
                        continue;
                    }

                    // Skip an entrance half whose partner would land past the area.
                    if (OtherHalf(placed) is TilePosition half && (half.X > maxEndX || half.Y > maxEndY))
                    {
                        continue;
                    }

                    PlaceObject(placed);
                }
            }
        }
    }

    /// <summary>Pack the grounds, flags, objects and player marks back into a map file.</summary>
    public MapFile ToMapFile()
    {
        MapFileTile[] tiles = new MapFileTile[MapSize * MapSize];
        for (int y = 0; y < Map.Height; y++)
        {
            for (int x = 0; x < Map.Width; x++)
            {
                MapTile tile = Map[x, y];
                // A pond floor with its variant kept in the north wall slot is written as that variant.
                ushort floor = tile.Floor;
                ushort northWall = tile.NorthWall;
                // Only the base pond floor with a north wall of 71 to 73 is folded; any other
                // north wall on a pond is written as a wall.
                if (floor == PondBase && northWall is >= PondBase + 2 and <= PondBase + 4)
                {
                    floor = northWall;
                    northWall = 0;
                }

                // The file stores these six flags inverted, as LevelMapLoader reads them
                // (impassable, not buildable, and not buildable on the north, east, south and west
                // sides): start with all six bits set and clear each one the tile has. A passable,
                // buildable tile with none of the others gives 63 ^ 1 ^ 2 = 60.
                int flags = 63;
                flags ^= tile.Has(TileFlags.Passable) ? 1 : 0;
                flags ^= tile.Has(TileFlags.Buildable) ? 2 : 0;
                flags ^= tile.Has(TileFlags.BuildableNorth) ? 4 : 0;
                flags ^= tile.Has(TileFlags.BuildableEast) ? 8 : 0;
                flags ^= tile.Has(TileFlags.BuildableSouth) ? 16 : 0;
                flags ^= tile.Has(TileFlags.BuildableWest) ? 32 : 0;

                bool placed = _objects.TryGetValue(new TilePosition(x, y), out MapObjectPlacement placement);
                // Tiles are laid out row by row, so (x, y) sits at y * 128 + x.
                tiles[y * MapSize + x] = new MapFileTile(
                    placed ? placement.Direction : (byte)0,
                    placed ? placement.ObjectType : (byte)0,
                    MapFile.BlockCode((byte)floor),
                    MapFile.BlockCode((byte)northWall),
                    MapFile.BlockCode((byte)tile.WestWall),
                    (byte)flags,
                    (byte)0,
                    (byte)(tile.Has(TileFlags.Hospital) ? 0 : 16),
                    tile.Parcel);
            }
        }

        var players = Enumerable.Range(0, Map.PlayerCount).ToList();
        return MapFile.Create(
            Map.PlayerCount,
            tiles,
            players.Select(player => (Map.GetCameraTile(player).X, Map.GetCameraTile(player).Y)).ToList(),
            players.Select(player => (Map.GetHeliportTile(player).X, Map.GetHeliportTile(player).Y)).ToList());
    }

    /// <summary>Write the grounds to disk as a map file.</summary>
    public void Save(string path)
    {
        // GetDirectoryName returns null for a root path, which has no directory to create.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory != null)
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllBytes(path, ToMapFile().ToBytes());
    }
}
