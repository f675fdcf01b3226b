/*
 * Decodes a room record's fields from fixed offsets in its raw bytes on each access, with tile
 * positions packed into 16-bit values that ReadTile splits into column and row.
 */
using System.Buffers.Binary;

namespace BrileRel.Formats;

public sealed record OriginalSaveRoom(int Index, ReadOnlyMemory<byte> Raw) {
    public byte Type => Raw.Span[0];
    public int Width => Raw.Span[1];
    public int Height => Raw.Span[2];
    public (int X, int Y) Origin => ReadTile(8);
    public (int X, int Y) Door => ReadTile(6);
    public (int X, int Y) Outside => ReadTile(4);

    public IReadOnlyList<int> Staff {
        get {
            var staff = new List<int>();
            // Reads the 16-bit slots at offsets 16 and 18 in that order and drops zeros, so the
            // list has zero to two entries.
            staff.AddRange(new[] { 16, 18 }.Select(o =>
                (int)BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[o..]))
                .Where(s => s != 0));
            return staff.AsReadOnly();
        }
    }

    public int VisitorCount => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[20..]);
    public int MaxQueueSize => Raw.Span[30];
    public int QueueSize => Raw.Span[31];
    public int Expected => Raw.Span[32];

    private (int X, int Y) ReadTile(int offset) {
        int packed = BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[offset..]);
        // Splits on a row width of 128: a packed value of 1000 gives X 104 and Y 7.
        return (packed % 128, packed / 128);
    }
}
