/*
 * Turns a fixed-size save image into typed views. Parse checks the exact length, decodes every map
 * tile up front, and wraps non-empty entity slots, rooms with a nonzero first byte, and all four
 * hospital blocks as slices over the same byte array. Every other property decodes little-endian
 * values straight from Data at fixed offsets on each access, so only tiles are copied out. Because
 * Data and the record slices wrap the array passed to Parse without copying it, later writes to
 * that array show through them. Locate and DescribeOffset run the other way, from a raw offset
 * back to an area, a record and a field name, for diagnostics.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace BrileRel.Formats;

/// <summary>One disease record from <c>maind.dat</c>.</summary>
public sealed record OriginalSaveDisease(
    int Index,
    ReadOnlyMemory<byte> Raw)
{
    /// <summary>
    /// Each getter decodes from Raw on every access. TurnedAway reads bytes 36 and 37, so a Raw
    /// shorter than 38 bytes makes that getter and any other getter whose slice runs past the end
    /// throw.
    /// </summary>
    public int Reputation => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span);
    public int ReputationPoints => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span[4..]);
    public int ReputationVisits => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span[8..]);
    public int Charge => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span[12..]);
    public int ChargePercent => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span[16..]);
    public int MoneyEarned => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span[20..]);
    /// <summary>
    /// This is an unsigned 16-bit value widened to int, so it ranges from 0 to 65535.
    /// </summary>
    public int DrugCost => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[24..]);
    public byte DrugEffectiveness => Raw.Span[27];
    public bool CanTreatNow => Raw.Span[28] != 0;
    public bool Discovered => Raw.Span[29] != 0;
    public int Recoveries => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[30..]);
    public int Fatalities => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[32..]);
    public int TurnedAway => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[36..]);
}

/// <summary>Fixed-layout save addressed through <c>main.dat</c>.</summary>
public sealed class OriginalSaveGame
{
    public const int Length = 420_314;
    /// <summary>
    /// There are 128 × 128 = 16,384 tiles of 8 bytes each, or 131,072 bytes. Starting at TileOffset
    /// 13, they end at 131,085, which is exactly EntityOffset.
    /// </summary>
    public const int MapSize = 128, EntityCount = 1500, EntityLength = 175;
    public const int TileOffset = 13, EntityOffset = 131_085, RoomOffset = 393_620, RoomLength = 35, RoomCount = 100;
    public const int PlotOffset = 419_356, MaxPlots = 32;
    // Pas0 <c>SaveHeader</c>: three 12 x 3 victory curves, then 50 statement lines.
    public const int ChartOffset = 397_447, StatementOffset = 398_623, StatementCount = 50;
    // Pas0 <c>ObjectList</c>: 64 type lists for each fixed player block.
    public const int ObjectListOffset = 399_032, ObjectTypes = 64, HospitalListLength = 234;
    public const int HospitalObjectTypes = 62, HospitalRoomTypes = 31;
    /// <summary>
    /// Each 234-byte player block holds 62 object words in bytes 0–123 and then 31 room words from
    /// byte 156 to 217.
    /// </summary>
    public const int HospitalRoomListOffset = 156;
    public const int TickOffset = 419_568, DateOffset = 399_030, YearOffset = 399_023;
    public const int AwardCounterOffset = 420_264;
    public const int PlantCountOffset = 420_293, PlantCareOffset = 420_304;
    public const int NextEmergencyOffset = 419_861;
    public const int NextEarthquakeOffset = 419_871;
    public const int EarthquakeStepOffset = 419_811;
    public const int EarthquakePhaseOffset = 419_815;
    // CreateEmergency/CreateEarthquake scan until the first false flag.
    public const int UsedEmergencyOffset = 419_923, UsedEmergencyCount = 20;
    public const int UsedEarthquakeOffset = 419_907, UsedEarthquakeCount = 16;
    /// <summary>
    /// The four blocks span 4 × 4,697 = 18,788 bytes, from 399,968 up to 418,756, which is below
    /// PlotOffset.
    /// </summary>
    public const int HospitalOffset = 399_968, HospitalLength = 4_697;
    public const int MaxPlayers = 4;
    private const int TileLength = 8;
    /// <summary>
    /// The tiles are stored row-major, so tile (x, y) sits at index y * MapSize + x.
    /// </summary>
    private readonly OriginalSaveTile[] _tiles;

    private OriginalSaveGame(
        byte[] data,
        OriginalSaveTile[] tiles,
        IReadOnlyList<OriginalSaveEntity> entities,
        IReadOnlyList<OriginalSaveRoom> rooms,
        IReadOnlyList<OriginalSaveHospital> hospitals)
    {
        Data = data;
        _tiles = tiles;
        Entities = entities;
        Rooms = rooms;
        Hospitals = hospitals;
    }

    public ReadOnlyMemory<byte> Data { get; }
    public int Tick => BinaryPrimitives.ReadInt32LittleEndian(Data.Span[TickOffset..]);
    public int Level => Data.Span[2];
    /// <summary>
    /// Bytes 3 to 12 hold a 10-byte CP437 text that ends at its first zero byte.
    /// </summary>
    public string Difficulty => ReadString(Data.Span[3..13]);
    public int Day => Data.Span[DateOffset];
    public int Month => Data.Span[DateOffset + 1];
    public int Year => Data.Span[YearOffset];
    /// <summary>
    /// The count is an int32 at +2..+5, and the level is the single byte right after it at +6.
    /// </summary>
    public (int VipLevel, int Count) VipsThisYear =>
        (Data.Span[AwardCounterOffset + 6], BinaryPrimitives.ReadInt32LittleEndian(Data.Span[(AwardCounterOffset + 2)..]));
    public (int RatLevel, int Count) RatsThisYear =>
        (BinaryPrimitives.ReadInt32LittleEndian(Data.Span[(AwardCounterOffset + 21)..]),
         BinaryPrimitives.ReadInt32LittleEndian(Data.Span[(AwardCounterOffset + 25)..]));

    public int PlantCount => BinaryPrimitives.ReadUInt16LittleEndian(Data.Span[PlantCountOffset..]);
    public int PlantCare => BinaryPrimitives.ReadInt32LittleEndian(Data.Span[PlantCareOffset..]);
    public int ResearchEarnedThisYear => BinaryPrimitives.ReadInt32LittleEndian(Data.Span[(AwardCounterOffset + 13)..]);
    public int ResearchDistributedThisYear => BinaryPrimitives.ReadInt32LittleEndian(Data.Span[(AwardCounterOffset + 17)..]);

    /// <summary>
    /// Ten bytes are unpacked here: int32 days, uint16 minutes, then four single bytes. Paid is
    /// true for any nonzero byte.
    /// </summary>
    public (int Days, int Minutes, bool Paid, int State, int Special, int Spec) NextEmergency =>
        (BinaryPrimitives.ReadInt32LittleEndian(Data.Span[NextEmergencyOffset..]),
         BinaryPrimitives.ReadUInt16LittleEndian(Data.Span[(NextEmergencyOffset + 4)..]),
         Data.Span[NextEmergencyOffset + 6] != 0,
         Data.Span[NextEmergencyOffset + 7],
         Data.Span[NextEmergencyOffset + 8],
         Data.Span[NextEmergencyOffset + 9]);

    /// <summary>
    /// Unlike NextEmergency, minutes here is a single byte at +4, and the paid flag is at +5.
    /// </summary>
    public (int Days, int Minutes, bool Paid) NextEarthquake =>
        (BinaryPrimitives.ReadInt32LittleEndian(Data.Span[NextEarthquakeOffset..]),
         Data.Span[NextEarthquakeOffset + 4],
         Data.Span[NextEarthquakeOffset + 5] != 0);

    public (int Phase, int Step) EarthquakeUnderWay =>
        (Data.Span[EarthquakePhaseOffset], BinaryPrimitives.ReadInt32LittleEndian(Data.Span[EarthquakeStepOffset..]));

    public int EmergenciesUsed => CountFlags(UsedEmergencyOffset, UsedEmergencyCount);
    public int EarthquakesUsed => CountFlags(UsedEarthquakeOffset, UsedEarthquakeCount);
    /// <summary>
    /// This counts leading nonzero bytes and stops at count. For example, the flags 1,1,0,1 give 2,
    /// and a run with no zero gives count.
    /// </summary>
    private int CountFlags(int offset, int count)
    {
        int used = 0;
        while (used < count && Data.Span[offset + used] != 0) used++;
        return used;
    }

    /// <summary>Owner (0-3) of parcel <paramref name="parcel"/>, or 0xFF if unowned.</summary>
    public byte PlotOwner(int parcel)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(parcel);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(parcel, MaxPlots);
        // The raw byte is returned unchanged, with no mapping to a player number.
        return Data.Span[PlotOffset + parcel];
    }

    /// <summary>First entity slot of <paramref name="type"/>; 0 means none.</summary>
    public int FirstObjectOfType(int type)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(type);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(type, ObjectTypes);
        // This reads one uint16 head per type. Type 5, for example, reads bytes 399,042 and
        // 399,043.
        return BinaryPrimitives.ReadUInt16LittleEndian(Data.Span[(ObjectListOffset + 2 * type)..]);
    }

    public int HospitalObjects(int player, int type)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(type, HospitalObjectTypes);
        // A negative type yields a negative offset, which ReadHospitalList rejects.
        return ReadHospitalList(player, 2 * type);
    }

    public int HospitalRooms(int player, int type)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(type, HospitalRoomTypes);
        return ReadHospitalList(player, HospitalRoomListOffset + 2 * type);
    }

    /// <summary>
    /// The address is ObjectListOffset + player * 234 + offset. For example, player 1 and room type
    /// 3 give 399,032 + 234 + 156 + 6 = 399,428. Player 0's block begins at ObjectListOffset
    /// itself, the same base FirstObjectOfType reads.
    /// </summary>
    private int ReadHospitalList(int player, int offset)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(player);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(player, OriginalSaveGame.MaxPlayers);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        return BinaryPrimitives.ReadUInt16LittleEndian(
            Data.Span[(ObjectListOffset + player * HospitalListLength + offset)..]);
    }

    public IReadOnlyList<int> Chart(OriginalSaveChart series)
    {
        // Each series takes 3 × 12 int32 values, or 144 bytes, and only the first 12 are returned.
        // Series 2, for example, starts at 397,447 + 288 = 397,735.
        int offset = ChartOffset + (int)series * 3 * 12 * sizeof(int);
        int[] values = new int[12];
        for (int i = 0; i < values.Length; i++)
            values[i] = BinaryPrimitives.ReadInt32LittleEndian(Data.Span[(offset + i * sizeof(int))..]);
        return values;
    }

    public IReadOnlyList<OriginalSaveStatementLine> Statement
    {
        get
        {
            // This builds a new list on every access. All-zero 8-byte slots are skipped, so a list
            // position does not identify its slot.
            List<OriginalSaveStatementLine> lines = [];
            ReadOnlySpan<byte> span = Data.Span;
            for (int i = 0; i < StatementCount; i++)
            {
                ReadOnlySpan<byte> line = span.Slice(StatementOffset + i * 8, 8);
                if (line.ContainsAnyExcept((byte)0))
                    lines.Add(new(
                        BinaryPrimitives.ReadInt32LittleEndian(line),
                        line[4], line[5], line[6], line[7]));
            }
            return lines;
        }
    }

    public OriginalSaveTile this[int x, int y] => _tiles[y * MapSize + x];
    public IReadOnlyList<OriginalSaveEntity> Entities { get; }
    public IReadOnlyList<OriginalSaveHospital> Hospitals { get; }
    public IReadOnlyList<OriginalSaveRoom> Rooms { get; }

    public static OriginalSaveGame Parse(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Checking the exact length first keeps every later fixed-offset slice in range.
        if (data.Length != Length)
            throw new InvalidDataException($"Save has {data.Length} bytes; {Length} expected.");

        OriginalSaveTile[] tiles = new OriginalSaveTile[MapSize * MapSize];
        for (int i = 0; i < tiles.Length; i++)
        {
            // Each tile is a uint16 followed by six single bytes.
            Span<byte> span = data.AsSpan(TileOffset + i * TileLength, TileLength);
            tiles[i] = new OriginalSaveTile(
                BinaryPrimitives.ReadUInt16LittleEndian(span), span[2], span[3], span[4], span[5], span[6], span[7]);
        }

        List<OriginalSaveEntity> entities = [];
        for (int i = 0; i < EntityCount; i++)
        {
            Memory<byte> raw = data.AsMemory(EntityOffset + i * EntityLength, EntityLength);
            // Only all-zero slots are dropped. The slot number i is kept as Index, so gaps stay
            // identifiable.
            if (raw.Span.ContainsAnyExcept((byte)0)) entities.Add(new(i, raw));
        }

        List<OriginalSaveRoom> rooms = [];
        for (int i = 0; i < RoomCount; i++)
        {
            Memory<byte> raw = data.AsMemory(RoomOffset + i * RoomLength, RoomLength);
            // A room counts as present only when its first byte is nonzero, whatever its other 34
            // bytes hold.
            if (raw.Span[0] != 0) rooms.Add(new(i, raw));
        }

        OriginalSaveHospital[] hospitals = new OriginalSaveHospital[MaxPlayers];
        for (int player = 0; player < MaxPlayers; player++)
            hospitals[player] = ParseHospital(data.AsMemory(HospitalOffset + player * HospitalLength, HospitalLength));

        return new OriginalSaveGame(data, tiles, entities, rooms, hospitals);
    }

    /// <summary>Names a raw <c>mindex</c>/<c>main.dat</c> byte in save ownership terms.</summary>
    public static (OriginalSaveArea Area, int Offset) Locate(int offset) => Locate(offset, out _);

    /// <summary>
    /// The areas are tried in the order tiles, entities, rooms, hospitals, and the first match
    /// wins. An offset outside all four returns File with the offset unchanged and index 0. For
    /// example, 131,445 is 360 bytes past EntityOffset, which gives Entity, record 2, local offset
    /// 10.
    /// </summary>
    public static (OriginalSaveArea Area, int Offset) Locate(int offset, out int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(offset, Length);

        if (Find(OriginalSaveArea.Tile, TileOffset, TileLength, MapSize * MapSize, out index) is { } tile)
            return tile;
        if (Find(OriginalSaveArea.Entity, EntityOffset, EntityLength, EntityCount, out index) is { } entity)
            return entity;
        if (Find(OriginalSaveArea.Room, RoomOffset, RoomLength, RoomCount, out index) is { } room)
            return room;
        if (Find(OriginalSaveArea.Hospital, HospitalOffset, HospitalLength, MaxPlayers, out index) is { } hospital)
            return hospital;

        index = 0;
        return (OriginalSaveArea.File, offset);

        (OriginalSaveArea Area, int Offset)? Find(
            OriginalSaveArea area, int start, int length, int count, out int record)
        {
            // The record is assigned before the range test. For an offset outside the area it can
            // be meaningless or negative, and it is then replaced by the next Find or reset to 0
            // at the fallback.
            record = (offset - start) / length;
            return offset >= start && offset < start + length * count
                ? (area, (offset - start) % length) : null;
        }
    }

    /// <summary>Human-readable location for a whole-save rebuild diagnostic.</summary>
    public static string DescribeOffset(int offset)
    {
        (OriginalSaveArea area, int local) = Locate(offset, out int index);
        // A tile index splits into x = index % 128 and y = index / 128. Offsets below 13 are
        // labelled as header bytes, and any other unmatched offset is shown as five hex digits.
        string location = area switch
        {
            OriginalSaveArea.Tile => $"tile ({index % MapSize},{index / MapSize}) byte {local}",
            OriginalSaveArea.Entity => $"entity {index} +{local}",
            OriginalSaveArea.Room => $"room {index} +{local}",
            OriginalSaveArea.Hospital => $"hospital {index} +{local}",
            _ => offset < TileOffset ? $"header +{offset}" : $"0x{offset:X5}",
        };
        // The field name is appended only when OriginalSaveFields.Find returns a match for this
        // area and local offset.
        OriginalSaveField? named = OriginalSaveFields.Find(area, local);
        return named is null ? location : $"{location} {named.Name}";
    }

    private static OriginalSaveHospital ParseHospital(ReadOnlyMemory<byte> block)
    {
        // These helpers read relative to the hospital block, not the file.
        int I32(int offset) => BinaryPrimitives.ReadInt32LittleEndian(block.Span[offset..]);

        ushort U16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(block.Span[offset..]);

        ReadOnlySpan<byte> bytes = block.Span;
        // The name comes from bytes 0–41, and byte 42 and the scalar fields are read at fixed
        // block offsets. The whole block is also passed on, so other fields stay reachable through
        // it.
        return new(
            ReadString(bytes[0..42]), bytes[42],
            I32(53), I32(61),
            I32(443), U16(489), U16(491), U16(493),
            U16(497), U16(3228), U16(3230), U16(3232), U16(3234), U16(3236),
            block);
    }

    private static string ReadString(ReadOnlySpan<byte> bytes)
    {
        // The text ends at the first zero byte, or uses the whole span when there is none. Each
        // byte is mapped to one character through Cp437.ToUnicode.
        int n = bytes.IndexOf((byte)0);
        ReadOnlySpan<byte> used = n < 0 ? bytes : bytes[..n];
        StringBuilder sb = new(used.Length);
        foreach (byte b in used) sb.Append(Cp437.ToUnicode(b));
        return sb.ToString();
    }
}
