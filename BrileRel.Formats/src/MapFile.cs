using System.Buffers.Binary;

namespace BrileRel.Formats;

/// <summary>
/// One tile of a level map, in the order its eight bytes stand in the file, then its parcel.
/// <see cref="Flags"/>: 1 impassable, 2 not buildable, 4/8/16/32 per-edge or per-tile marks;
/// <see cref="ExtraFlags"/>: 16 outside the hospital.
/// </summary>
public readonly record struct MapFileTile(
    byte ObjectDirection,
    byte ObjectType,
    byte Floor,
    byte NorthWall,
    byte WestWall,
    byte Flags,
    byte Unknown,
    byte ExtraFlags,
    ushort Parcel);

/// <summary>
/// A level map (<c>LEVELS/LEVEL.Ln</c>, loose <c>.map</c> files), unpacked, 163,874 bytes:
/// <list type="bullet">
/// <item>0: u8 player count (1-4); 1: unused.</item>
/// <item>2: four camera tiles, one per player slot, each u16 LE x then u16 LE y (16 bytes).</item>
/// <item>18: four heliport tiles, laid out the same way (16 bytes).</item>
/// <item>34: 128 x 128 tiles row by row (y * 128 + x), 8 bytes each: object direction, object type,
/// floor, north wall, west wall, flags, unknown, extra flags.</item>
/// <item>131,106: 128 x 128 u16 LE parcel numbers in the same order.</item>
/// </list>
/// Floor and wall bytes are block codes; <see cref="BlockSprite"/> turns them into
/// <c>DATA/VBLK-0</c> sprite numbers and <see cref="BlockCode"/> back.
/// </summary>
public sealed class MapFile
{
    private const int Size = 128;
    private const int MaxPlayers = 4;
    private const int TileSize = 8;
    private const int CameraOffset = 2;
    private const int HeliportOffset = CameraOffset + MaxPlayers * 4;
    private const int TilesOffset = HeliportOffset + MaxPlayers * 4;
    private const int ParcelsOffset = TilesOffset + Size * Size * TileSize;
    private const int FileLength = ParcelsOffset + Size * Size * 2;

    private readonly MapFileTile[] _tiles;

    private MapFile(int players, MapFileTile[] tiles,
        IReadOnlyList<(int X, int Y)> cameras, IReadOnlyList<(int X, int Y)> heliports)
    {
        PlayerCount = players;
        _tiles = tiles;
        CameraTiles = cameras;
        HeliportTiles = heliports;
    }

    public int PlayerCount { get; }

    /// <summary>Where each player's view starts, <see cref="PlayerCount"/> of them.</summary>
    public IReadOnlyList<(int X, int Y)> CameraTiles { get; }

    /// <summary>Where each player's emergencies land, <see cref="PlayerCount"/> of them.</summary>
    public IReadOnlyList<(int X, int Y)> HeliportTiles { get; }

    public MapFileTile this[int x, int y] => _tiles[y * Size + x];

    /// <summary>The sprite of <c>VBLK-0</c> a floor or wall block code stands for: they are the same number.</summary>
    public static int BlockSprite(byte code) => code;

    /// <summary>The block code of a <c>VBLK-0</c> sprite; the inverse of <see cref="BlockSprite"/>.</summary>
    public static byte BlockCode(byte sprite) => sprite;

    /// <exception cref="InvalidDataException">The data is too short or names no 1-4 players.</exception>
    public static MapFile Parse(byte[] data)
    {
        if (data.Length < FileLength)
            throw new InvalidDataException($"A level map must be {FileLength} bytes, not {data.Length}.");
        int players = data[0];
        if (players is < 1 or > MaxPlayers)
            throw new InvalidDataException($"A level map is for 1 to {MaxPlayers} players, not {players}.");

        var tiles = new MapFileTile[Size * Size];
        for (int i = 0; i < tiles.Length; i++)
        {
            ReadOnlySpan<byte> t = data.AsSpan(TilesOffset + i * TileSize, TileSize);
            tiles[i] = new MapFileTile(t[0], t[1], t[2], t[3], t[4], t[5], t[6], t[7],
                BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(ParcelsOffset + i * 2)));
        }
        return new MapFile(players, tiles, Points(data, CameraOffset, players), Points(data, HeliportOffset, players));
    }

    /// <summary>A map of <paramref name="tiles"/> laid out row by row, with a camera and heliport tile per player.</summary>
    public static MapFile Create(int players, MapFileTile[] tiles,
        IReadOnlyList<(int X, int Y)> cameras, IReadOnlyList<(int X, int Y)> heliports)
        => new MapFile(players, [.. tiles], [.. cameras.Take(players)], [.. heliports.Take(players)]);

    /// <summary>The map in the file layout <see cref="Parse"/> reads, not packed.</summary>
    public byte[] ToBytes()
    {
        var data = new byte[FileLength];
        data[0] = (byte)PlayerCount;
        for (int player = 0; player < PlayerCount; player++)
        {
            WritePoint(data, CameraOffset + player * 4, CameraTiles[player]);
            WritePoint(data, HeliportOffset + player * 4, HeliportTiles[player]);
        }
        for (int i = 0; i < _tiles.Length; i++)
        {
            MapFileTile tile = _tiles[i];
            ReadOnlySpan<byte> bytes = [tile.ObjectDirection, tile.ObjectType, tile.Floor, tile.NorthWall,
                tile.WestWall, tile.Flags, tile.Unknown, tile.ExtraFlags];
            bytes.CopyTo(data.AsSpan(TilesOffset + i * TileSize));
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(ParcelsOffset + i * 2), tile.Parcel);
        }
        return data;
    }

    private static (int X, int Y)[] Points(byte[] data, int offset, int players) =>
        [.. Enumerable.Range(0, players).Select(player => (
            (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + player * 4)),
            (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + player * 4 + 2))))];

    private static void WritePoint(byte[] data, int offset, (int X, int Y) point)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset), (ushort)point.X);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset + 2), (ushort)point.Y);
    }
}
