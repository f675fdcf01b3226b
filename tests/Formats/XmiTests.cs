using BrileRel.Formats;

namespace BrileRel.Tests.Formats;

public sealed class XmiTests
{
    private static byte[] Chunk(string id, params byte[][] parts)
    {
        byte[] body = [.. parts.SelectMany(part => part)];
        return [.. System.Text.Encoding.ASCII.GetBytes(id), (byte)(body.Length >> 24), (byte)(body.Length >> 16),
            (byte)(body.Length >> 8), (byte)body.Length, .. body, .. body.Length % 2 == 1 ? new byte[] { 0 } : []];
    }

    [Fact]
    public void GivesEventsInTimeOrderWithTheNoteOffs()
    {
        // A note of 30 ticks at 0, a program change at 10 and a note at 40, then the end of the track.
        byte[] events = [0x90, 60, 100, 30, 10, 0xC0, 5, 30, 0x91, 62, 90, 0x81, 0x00, 0xFF, 0x2F, 0];
        byte[] xmi = [.. Chunk("FORM", "XDIR"u8.ToArray(), Chunk("INFO", [1, 0])),
            .. Chunk("CAT ", "XMID"u8.ToArray(), Chunk("FORM", "XMID"u8.ToArray(), Chunk("EVNT", events)))];

        IReadOnlyList<XmiEvent> result = Xmi.Events(xmi);

        Assert.Equal(
            [(0L, (byte)0x90, (byte)60), (10, 0xC0, 5), (30, 0x80, 60), (40, 0x91, 62), (168, 0x81, 62), (168, 0xFF, 0x2F)],
            result.Select(e => (e.Time, e.Type, e.Data)));
        Assert.Equal([100], result[0].Buffer);
        Assert.Equal(1_000_000, Xmi.ToMicroseconds(120));
    }
}
