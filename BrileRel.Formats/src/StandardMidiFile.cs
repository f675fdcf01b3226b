/*
 * Converts a standard MIDI file into one time-ordered list of raw MIDI messages, each stamped with
 * a time in microseconds. Messages checks the header and passes each track chunk to ReadTrack.
 * ReadTrack decodes delta times through ReadVariable and appends every event to one shared list,
 * tagged with its tick, track and in-track ordinal. The merged list is then sorted and walked
 * once, turning ticks into microseconds with whichever tempo is in force. Tempo events change that
 * tempo but are never returned, and only tick-based timing is accepted.
 */
using System.Buffers.Binary;

namespace BrileRel.Formats;

public static class StandardMidiFile
{
    /// <summary>
    /// Microseconds per quarter note used until the first tempo event, which is 120 beats per
    /// minute.
    /// </summary>
    private const uint DefaultTempo = 500_000;

    public static IReadOnlyList<TimedMidiMessage> Messages(ReadOnlySpan<byte> data)
    {
        // The header length field must be at least 6 so that the track count and division at bytes
        // 10 to 13 exist.
        if (data.Length < 14 || !data[..4].SequenceEqual("MThd"u8)
            || BinaryPrimitives.ReadUInt32BigEndian(data[4..]) < 6)
            throw new InvalidDataException("Not a standard MIDI file.");
        int headerLength = (int)BinaryPrimitives.ReadUInt32BigEndian(data[4..]);
        var tracks = BinaryPrimitives.ReadUInt16BigEndian(data[10..]);
        var division = BinaryPrimitives.ReadUInt16BigEndian(data[12..]);
        // A set high bit means SMPTE timing. Zero is also refused because division is the divisor
        // when ticks are converted.
        if ((division & 0x8000) != 0 || division == 0)
            throw new InvalidDataException("SMPTE timed MIDI files are not supported.");

        var events = new List<(long Ticks, int Track, int Ordinal, byte[] Message, uint? Tempo)>();
        // Reading starts after the header's declared length, so any header bytes beyond the
        // standard six are skipped.
        int position = 8 + headerLength;
        // Declared tracks are read only while a full 8-byte chunk header remains; a file that ends
        // earlier yields just the tracks read so far.
        for (int track = 0; track < tracks && position + 8 <= data.Length; track++)
        {
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(position + 4)..]);
            if (!data[position..(position + 4)].SequenceEqual("MTrk"u8)
                || position + 8 + length > data.Length)
            {
                throw new InvalidDataException("MIDI track cut short.");
            }
            ReadTrack(data.Slice(position + 8, length), track, events);
            position += 8 + length;
        }

        // Sorting by tick, then track, then ordinal merges all tracks while keeping each track's
        // own event order at equal ticks.
        var ordered = events
            .OrderBy(item => item.Ticks)
            .ThenBy(item => item.Track)
            .ThenBy(item => item.Ordinal)
            .ToList();
        var output = new List<TimedMidiMessage>(ordered.Count);
        long previous = 0, microseconds = 0;
        uint tempo = DefaultTempo;
        foreach (var (ticks, _, _, message, eventTempo) in ordered)
        {
            // The gap since the previous event is timed with the tempo from before this event, so
            // a tempo change affects only later gaps. For example, 960 ticks at division 480 and
            // tempo 500000 add 960 * 500000 / 480 = 1,000,000 microseconds.
            microseconds += (ticks - previous) * tempo / division;
            previous = ticks;
            if (eventTempo != null)
                tempo = eventTempo.Value;
            else
                output.Add(new(microseconds, message));
        }
        return output;
    }

    /// <summary>
    /// Reads one track chunk's events into the shared list, keeping the running status across
    /// channel messages.
    /// </summary>
    private static void ReadTrack(ReadOnlySpan<byte> track,
        int number,
        List<(long Ticks, int Track, int Ordinal, byte[] Message, uint? Tempo)> events)
    {
        int at = 0;
        long ticks = 0;
        byte status = 0;
        int ordinal = 0;
        while (at < track.Length)
        {
            ticks += ReadVariable(track, ref at);
            if (at >= track.Length)
                break;
            byte value = track[at];
            // A byte with the high bit set is a new status; otherwise it is a data byte that
            // reuses the previous status (running status).
            if (value >= 0x80)
            {
                status = value;
                at++;
            }
            else if (status < 0x80)
            {
                throw new InvalidDataException("MIDI data without a status byte.");
            }
            if (status == 0xff)
            {
                if (at >= track.Length)
                    break;
                byte type = track[at++];
                int length = (int)ReadVariable(track, ref at);
                if (at + length > track.Length)
                    throw new InvalidDataException("MIDI meta event cut short.");
                // Set-tempo meta events carry a 24-bit big-endian value in microseconds per
                // quarter note. They are stored with an empty message and the tempo, and all other
                // meta events are dropped.
                if (type == 0x51 && length == 3)
                    events.Add((ticks, number, ordinal++, [],
                        ((uint)track[at] << 16) | ((uint)track[at + 1] << 8) | track[at + 2]));
                at += length;
                // With the status cleared, a data byte straight after a meta or system exclusive
                // event has no status and throws.
                status = 0;
                // The end-of-track meta event stops reading even if bytes remain in the chunk.
                if (type == 0x2f)
                    return;
                continue;
            }
            if (status is 0xf0 or 0xf7)
            {
                int length = (int)ReadVariable(track, ref at);
                if (at + length > track.Length)
                    throw new InvalidDataException("MIDI system exclusive event cut short.");
                // The F0 length excludes the status byte, so that byte is put back in front; an F7
                // event's bytes are passed on as they stand.
                byte[] message = status == 0xf0
                    ? (byte[])[0xf0, .. track.Slice(at, length)]
                    : track.Slice(at, length).ToArray();
                events.Add((ticks, number, ordinal++, message, null));
                at += length;
                status = 0;
                continue;
            }
            // Program change and channel pressure take one data byte; other statuses take two.
            int parameters = (status & 0xf0) is 0xc0 or 0xd0 ? 1 : 2;
            if (at + parameters > track.Length)
                throw new InvalidDataException("MIDI event cut short.");
            byte[] body = parameters == 1 ? [status, track[at]] : [status, track[at], track[at + 1]];
            events.Add((ticks, number, ordinal++, body, null));
            at += parameters;
        }
    }

    /// <summary>
    /// Reads a variable-length quantity of at most four bytes, seven bits each, where a set high
    /// bit means more follows; 0x81 0x00 gives 128. At the end of the data it stops early and
    /// returns the bits gathered so far.
    /// </summary>
    private static long ReadVariable(ReadOnlySpan<byte> data, ref int at)
    {
        long value = 0;
        for (int i = 0; i < 4 && at < data.Length; i++)
        {
            byte b = data[at++];
            value = (value << 7) | (uint)(b & 0x7f);
            if ((b & 0x80) == 0)
                break;
        }
        return value;
    }
}
