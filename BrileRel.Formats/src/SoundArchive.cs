using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace BrileRel.Formats;

/// <summary>
/// One named sound, located by its absolute position and length in a <c>.snd</c> sound archive.
/// </summary>
public sealed record SoundEntry(string Name, int Position, int Length);

/// <summary>
/// The game stores its sound effects in <c>.snd</c> containers: the last four bytes point at a
/// header, which locates a table of 32-byte entries, each a NUL-padded 18-byte name, a 32-bit
/// absolute position at offset 18 and a 32-bit length at offset 26. Table entries are
/// bounds-checked against the file, which also guarantees that parsing always terminates.
/// </summary>
public sealed class SoundArchive
{
    private const int HeaderSize = 234;
    private const int TablePositionOffset = 50;
    private const int TableLengthOffset = 58;

    private const int EntrySize = 32;
    private const int NameLength = 18;
    private const int EntryPositionOffset = NameLength;        // 18
    private const int EntryLengthOffset = NameLength + 8;      // 26

    private readonly byte[] _data;
    private readonly Dictionary<string, SoundEntry> _byName;

    private SoundArchive(byte[] data, IReadOnlyList<SoundEntry> sounds)
    {
        _data = data;
        Sounds = sounds;
        _byName = new Dictionary<string, SoundEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var sound in sounds)
            _byName.TryAdd(sound.Name, sound);
    }

    /// <summary>The nameless first entry of the table is dropped; the rest keep their order.</summary>
    public IReadOnlyList<SoundEntry> Sounds { get; }

    /// <exception cref="InvalidDataException">The file is smaller than its own header implies.</exception>
    public static SoundArchive Parse(byte[] data)
    {
        if (data.Length < HeaderSize + 4)
            throw new InvalidDataException("A sound archive must be at least 238 bytes long.");

        // The archive's last four bytes hold the position of its header.
        var headerOffset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(data.Length - 4));
        if (headerOffset >= data.Length - HeaderSize)
            throw new InvalidDataException($"The sound archive's header position {headerOffset} is outside the file.");

        long table = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)headerOffset + TablePositionOffset));
        long entries = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)headerOffset + TableLengthOffset)) / EntrySize;

        var sounds = new List<SoundEntry>();
        for (long i = 0; i < entries; i++)
        {
            var at = table + i * EntrySize;
            if (at + EntrySize > data.Length)
                throw new InvalidDataException($"The sound archive's table entry {i} is outside the file.");
            if (i == 0)
                continue; // The first entry is the table's own, and nameless.

            var entry = data.AsSpan((int)at, EntrySize);
            var name = entry[..NameLength];
            var nul = name.IndexOf((byte)0);
            sounds.Add(new SoundEntry(
                Encoding.Latin1.GetString(nul < 0 ? name : name[..nul]),
                (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(entry[EntryPositionOffset..]), int.MaxValue),
                (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(entry[EntryLengthOffset..]), int.MaxValue)));
        }
        return new SoundArchive(data, sounds);
    }

    /// <summary>Finds a sound by its exact name, without regard for case; no wildcards.</summary>
    public SoundEntry? Find(string name) => _byName.GetValueOrDefault(name);

    /// <summary>The upper-cased names matching a pattern in which <c>*</c> stands for any run of characters, without regard for case.</summary>
    public IReadOnlyList<string> Matching(string pattern)
    {
        var expression = new Regex($"^{string.Join(".*", pattern.Split('*').Select(Regex.Escape))}$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return [.. Sounds.Select(sound => sound.Name.ToUpperInvariant()).Where(name => expression.IsMatch(name))];
    }

    public ReadOnlyMemory<byte> Read(SoundEntry sound) =>
        sound.Position + (long)sound.Length > _data.Length
            ? throw new InvalidDataException($"The sound {sound.Name} lies outside the archive.")
            : _data.AsMemory(sound.Position, sound.Length);

    /// <summary>
    /// The duration of a PCM wave sound in an archive, in milliseconds, or zero if it cannot be
    /// determined.
    /// </summary>
    public int Duration(SoundEntry sound)
    {
        byte[] wave;
        try { wave = Read(sound).ToArray(); }
        catch (InvalidDataException) { return 0; }
        var format = WaveFormat.Find(wave);
        if (format is not { AudioFormat: 1, Channels: > 0, SampleRate: > 0, BitsPerSample: > 0, DataLength: > 0 })
            return 0;
        var duration = format.DataLength * 8000UL / ((ulong)format.BitsPerSample * (ulong)format.Channels * format.SampleRate);
        return (int)Math.Min(duration, int.MaxValue);
    }
}

/// <summary>The fields of a wave sound's format chunk that matter for duration and rendering.</summary>
public sealed record WaveFormat(int AudioFormat, int Channels, uint SampleRate, int BitsPerSample, int DataPosition, uint DataLength)
{
    /// <summary>Finds the first data chunk, walking the RIFF chunks that precede it.</summary>
    public static WaveFormat? Find(ReadOnlySpan<byte> wave)
    {
        int format = 0, channels = 0, bits = 0;
        uint rate = 0;
        var at = 0L;
        while (at + 8 <= wave.Length)
        {
            var id = wave.Slice((int)at, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(wave.Slice((int)at + 4));
            at += 8;
            if ((id.SequenceEqual("RIFF"u8) || id.SequenceEqual("LIST"u8)) && size >= 4)
            {
                at += 4; // Their payload is a form type and further chunks.
                continue;
            }
            var payload = size;
            if (id.SequenceEqual("fmt "u8) && size >= 16)
            {
                if (at + 16 > wave.Length)
                    return null;
                var fmt = wave.Slice((int)at, 16);
                format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
                rate = BinaryPrimitives.ReadUInt32LittleEndian(fmt[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..]);
                at += 16;
                payload -= 16;
            }
            if (id.SequenceEqual("data"u8))
                return new WaveFormat(format, channels, rate, bits, (int)at, size);
            at += payload + (size & 1); // Chunks are padded to an even byte boundary.
        }
        return null;
    }
}
