using System.Text;

namespace GameFolder;

/// <summary>The sound archive, the movies and the music, each short and plain.</summary>
internal static class Media
{
    /// <summary>The effects and announcements the program plays by name; numbered fillers follow up to 160.</summary>
    private static readonly string[] SoundNames =
    [
        "AddItemJ.wav", "DelItemJ.wav", "DICE122M.WAV", "DICEYFIN.WAV", "DOOR.WAV", "HLIGHTP2.wav", "HLight5.wav",
        "NewFax.wav", "No4.wav", "Research.wav", "SNAPSHOT.WAV", "Wrong2.wav", "YesX.wav", "around.wav", "auction.wav",
        "bonusal2.wav", "boo.wav", "buildclk.wav", "camclick.wav", "cashreg.wav", "cheer.wav", "de_build.wav",
        "deadrat2.wav", "eledoor2.wav", "fanfare.wav", "fax_in.wav", "fax_no.wav", "fax_yes.wav", "machwarn.wav",
        "pagetur2.wav", "pickup.wav", "plac_st2.wav", "place_r.wav", "quake.wav", "quake2.wav", "sack.wav",
        "selectx.wav", "shotgun.wav", "swoosh.wav", "vaccin.wav", "vip008.wav",
        .. Numbered("EPID", 1, 8), .. Numbered("cheat", 1, 3), .. Numbered("ispot", 1, 25), .. Numbered("quake", 1, 4),
        .. Numbered("vip", 1, 5), .. Numbered("sack", 1, 8), .. Numbered("sorry", 2, 4), .. Numbered("reqd", 1, 24),
        .. Numbered("maint", 4, 16), .. Numbered("rand", 1, 10), .. Numbered("LAVA", 1, 3),
        .. Enumerable.Range(0, 10).Select(digit => $"Fax_{digit}.wav"),
    ];

    private static IEnumerable<string> Numbered(string stem, int first, int last) =>
        Enumerable.Range(first, last - first + 1).Select(number => $"{stem}{number:000}.wav");

    /// <summary>A mono 8-bit 11025 Hz wave of a soft tone, an eighth of a second.</summary>
    private static byte[] Tone(int number)
    {
        const int Rate = 11025, Samples = Rate / 8;
        var wave = new MemoryStream();
        var writer = new BinaryWriter(wave);
        writer.Write("RIFF"u8);
        writer.Write(36 + Samples);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(Rate);
        writer.Write(Rate);
        writer.Write((short)1);
        writer.Write((short)8);
        writer.Write("data"u8);
        writer.Write(Samples);
        double frequency = 300 + 15 * (number % 40);
        for (int i = 0; i < Samples; i++)
            writer.Write((byte)(128 + 20 * (1 - (double)i / Samples) * Math.Sin(2 * Math.PI * frequency * i / Rate)));
        return wave.ToArray();
    }

    /// <summary>
    /// <c>SOUND-0.DAT</c>: the waves, then the table (a nameless first entry, then 32 bytes a sound: an
    /// 18-byte name, its position at 18 and its length at 26), then a 234-byte header holding the table's
    /// position at 50 and length at 58, and last the header's position.
    /// </summary>
    public static byte[] SoundArchive()
    {
        var names = SoundNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        for (int filler = 1; names.Count < 160; filler++)
            names.Add($"SOUND{filler:000}.WAV");
        var file = new MemoryStream();
        var writer = new BinaryWriter(file);
        var places = new List<(int Position, int Length)>();
        for (int i = 0; i < names.Count; i++)
        {
            byte[] wave = Tone(i);
            places.Add(((int)file.Position, wave.Length));
            writer.Write(wave);
        }
        int table = (int)file.Position;
        writer.Write(new byte[32]);
        for (int i = 0; i < names.Count; i++)
        {
            var entry = new byte[32];
            Encoding.ASCII.GetBytes(names[i]).CopyTo(entry, 0);
            BitConverter.TryWriteBytes(entry.AsSpan(18), places[i].Position);
            BitConverter.TryWriteBytes(entry.AsSpan(26), places[i].Length);
            writer.Write(entry);
        }
        int header = (int)file.Position;
        var headerBytes = new byte[234];
        BitConverter.TryWriteBytes(headerBytes.AsSpan(50), table);
        BitConverter.TryWriteBytes(headerBytes.AsSpan(58), (names.Count + 1) * 32);
        writer.Write(headerBytes);
        writer.Write(header);
        return file.ToArray();
    }

    /// <summary>
    /// A Smacker 2 movie of 320 x 200, ten frames of 100 ms, no sound. Its four code trees are absent (four
    /// zero bits), so every block is drawn in colour 0; each frame sets colour 0 anew through its palette
    /// chunk, from dark to the movie's own <paramref name="hue"/>.
    /// </summary>
    public static byte[] Movie(int hue)
    {
        const int Frames = 10;
        var frames = new List<byte[]>();
        for (int frame = 0; frame < Frames; frame++)
        {
            int level = 8 + frame * 5;
            // The chunk's first byte is its length in fours; the colour is three 6-bit values, then two
            // skips (128 and 127 entries) leave the rest of the palette alone.
            frames.Add([2, (byte)(hue == 0 ? level : 6), (byte)(hue == 1 ? level : 6), (byte)(hue == 2 ? level : 6), 0xFF, 0xFE, 0, 0]);
        }
        var file = new MemoryStream();
        var writer = new BinaryWriter(file);
        writer.Write("SMK2"u8);
        writer.Write(320);
        writer.Write(200);
        writer.Write(Frames);
        writer.Write(100);
        writer.Write(0);
        writer.Write(new byte[28]);
        writer.Write(1);
        writer.Write(new byte[16]);
        writer.Write(new byte[28]);
        writer.Write(0);
        foreach (byte[] frame in frames)
            writer.Write(frame.Length);
        foreach (byte[] _ in frames)
            writer.Write((byte)1);
        writer.Write((byte)0);
        foreach (byte[] frame in frames)
            writer.Write(frame);
        return file.ToArray();
    }

    /// <summary>
    /// A short XMI piece: <c>FORM XDIR</c> with its <c>INFO</c> (one piece), then <c>CAT XMID</c> holding one
    /// <c>FORM XMID</c> whose <c>EVNT</c> plays a piano scale up and down, a quarter second a note.
    /// </summary>
    public static byte[] Music()
    {
        var events = new List<byte> { 0xC0, 0 };
        int[] notes = [60, 62, 64, 65, 67, 69, 71, 72, 71, 69, 67, 65, 64, 62, 60];
        foreach (int note in notes)
            events.AddRange([0x90, (byte)note, 80, 28, 30]);
        events.AddRange([0xFF, 0x2F, 0]);

        static byte[] Chunk(string id, byte[] body)
        {
            var chunk = new List<byte>(Encoding.ASCII.GetBytes(id));
            chunk.AddRange(BitConverter.GetBytes(body.Length).Reverse());
            chunk.AddRange(body);
            if (body.Length % 2 == 1)
                chunk.Add(0);
            return [.. chunk];
        }

        byte[] piece = Chunk("FORM", [.. "XMID"u8, .. Chunk("EVNT", [.. events])]);
        return [.. Chunk("FORM", [.. "XDIR"u8, .. Chunk("INFO", [1, 0])]), .. Chunk("CAT ", [.. "XMID"u8, .. piece])];
    }
}
