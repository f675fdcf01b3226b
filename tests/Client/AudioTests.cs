using System.Diagnostics;
using System.Runtime.CompilerServices;
using BrileRel.Client.Audio;
using BrileRel.Formats;

namespace BrileRel.Tests.Client;

/// <summary>The client's sound: recorded music decoded, MIDI played in time, and the jukebox.</summary>
public sealed class AudioTests
{
    /// <summary>A file of tests/Client/Data, made once with Debian's flac, oggenc, lame and opusenc.</summary>
    private static string DataFile(string name, [CallerFilePath] string here = "")
        => Path.Combine(Path.GetDirectoryName(here)!, "Data", name);

    private static float[] ReadAll(IPcmSource source)
    {
        var samples = new List<float>();
        var buffer = new float[1000];
        for (int count; (count = source.Read(buffer)) > 0;)
            samples.AddRange(buffer.AsSpan(0, count));
        return [.. samples];
    }

    [Fact]
    public void AFlacFileDecodesToTheSamplesItHolds()
    {
        // held.flac: 3000 stereo frames at 8 kHz of a triangle wave with a little noise, coded in
        // fixed and LPC subframes on mid and side; its samples are made here the same way.
        var held = new float[3000 * 2];
        uint state = 1;
        for (int n = 0; n < 3000; n++)
        {
            state = unchecked(state * 1103515245 + 12345);
            int noise = (int)(state >> 28) - 8;
            int triangle = Math.Abs(n * 50 % 8000 - 4000) - 2000;
            held[2 * n] = (triangle + noise) / 32768f;
            held[2 * n + 1] = ((triangle >> 1) - noise) / 32768f;
        }

        using IPcmSource flac = PcmSources.Open("held.flac", File.OpenRead(DataFile("held.flac")));

        Assert.Equal((8000, 2), (flac.SampleRate, flac.Channels));
        Assert.Equal(held, ReadAll(flac));
    }

    [Theory]
    [InlineData("sine.ogg", 16000, 1, 8000, 0)]
    [InlineData("sine.opus", 48000, 2, 24000, 0)]
    // MP3 keeps the encoder's delay and its last frame's padding.
    [InlineData("sine.mp3", 16000, 1, 8000, 2304)]
    public void ACompressedFileDecodesToTheToneItHolds(string file, int rate, int channels, int frames, int padding)
    {
        // Each holds half a second of a 1 kHz sine at half scale, made at 16 kHz.
        using IPcmSource source = PcmSources.Open(file, File.OpenRead(DataFile(file)));
        float[] samples = ReadAll(source);

        Assert.Equal((rate, channels), (source.SampleRate, source.Channels));
        Assert.InRange(samples.Length / channels, frames, frames + padding);
        // Nearly all of the first channel's energy lies at 1 kHz, in the middle half, past any delay.
        double cosine = 0, sine = 0, energy = 0;
        for (int n = frames / 4; n < frames * 3 / 4; n++)
        {
            double x = samples[n * channels], phase = 2 * Math.PI * 1000 * n / rate;
            cosine += x * Math.Cos(phase);
            sine += x * Math.Sin(phase);
            energy += x * x;
        }
        Assert.InRange((cosine * cosine + sine * sine) * 4 / frames / energy, 0.9, 1.1);
    }

    /// <summary>An XMI of one piece with the given events.</summary>
    private static byte[] Xmi(params byte[] events)
    {
        static byte[] Chunk(string id, params byte[][] parts)
        {
            byte[] body = [.. parts.SelectMany(part => part)];
            return [.. System.Text.Encoding.ASCII.GetBytes(id), (byte)(body.Length >> 24), (byte)(body.Length >> 16),
                (byte)(body.Length >> 8), (byte)body.Length, .. body, .. body.Length % 2 == 1 ? new byte[] { 0 } : []];
        }
        return [.. Chunk("FORM", "XDIR"u8.ToArray(), Chunk("INFO", [1, 0])),
            .. Chunk("CAT ", "XMID"u8.ToArray(), Chunk("FORM", "XMID"u8.ToArray(), Chunk("EVNT", [.. events, 0xFF, 0x2F, 0])))];
    }

    /// <summary>Keeps what is sent and when, from its making.</summary>
    private sealed class RecordingOutput : IMidiOutput
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly List<(TimeSpan At, byte[] Message)> _sent = [];

        public void Send(ReadOnlySpan<byte> message)
        {
            lock (_sent)
                _sent.Add((_clock.Elapsed, message.ToArray()));
        }

        /// <summary>The note-ons and note-offs sent so far: (milliseconds, status, note).</summary>
        public List<(double At, int Status, int Note)> Notes()
        {
            lock (_sent)
                return [.. _sent.Where(sent => (sent.Message[0] & 0xE0) == 0x80)
                    .Select(sent => (sent.At.TotalMilliseconds, (int)sent.Message[0], (int)sent.Message[1]))];
        }

        public int Count(Func<byte[], bool> match)
        {
            lock (_sent)
                return _sent.Count(sent => match(sent.Message));
        }

        public void Dispose()
        {
        }
    }

    private static void WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), "Waited five seconds in vain.");
            Thread.Sleep(5);
        }
    }

    [Theory]
    [InlineData("xmi")]
    [InlineData("mid")]
    public void AnXmiAndAMidiFilePlayTheirNotesInTime(string kind)
    {
        // Two notes of 100 ms, the second struck at 200 ms: in XMI ticks of 1/120 s with a
        // note-on's length after it, in the MIDI file at 500 ticks a beat of 0.5 s, so 1 ms a tick.
        byte[] xmi = Xmi(0x90, 60, 100, 12, 24, 0x90, 64, 100, 12, 12);
        byte[] track = [0, 0x90, 60, 100, 100, 0x80, 60, 0, 100, 0x90, 64, 100, 100, 0x80, 64, 0, 0, 0xFF, 0x2F, 0];
        byte[] midi = [.. "MThd"u8, 0, 0, 0, 6, 0, 0, 0, 1, 0x01, 0xF4, .. "MTrk"u8, 0, 0, 0, (byte)track.Length, .. track];
        var output = new RecordingOutput();
        using var player = new MidiPlayer(output);

        if (kind == "xmi")
            player.PlayXmi(xmi);
        else
            player.PlayMidiFile(midi);
        WaitFor(player.TakeMusicOver);

        var notes = output.Notes();
        Assert.Equal([(0x90, 60), (0x80, 60), (0x90, 64), (0x80, 64)], notes.Select(note => (note.Status, note.Note)));
        // None early, none much late.
        Assert.All(notes.Zip([0.0, 100, 200, 300]), pair => Assert.InRange(pair.First.At, pair.Second, pair.Second + 150));
    }

    [Fact]
    public void TheJukeboxPlaysSkipsAndPausesTracks()
    {
        // One note each: A's lasts 50 ms, B's and C's a minute.
        var tunes = new Dictionary<string, byte[]>
        {
            ["a.xmi"] = Xmi(0x90, 60, 100, 6),
            ["b.xmi"] = Xmi(0x90, 62, 100, 0xB8, 0x20),
            ["c.xmi"] = Xmi(0x90, 64, 100, 0xB8, 0x20),
        };
        var output = new RecordingOutput();
        using var music = new BackgroundMusic([new("a.xmi", "A"), new("b.xmi", "B"), new("c.xmi", "C")],
            new MidiPlayer(output), path => tunes[path], new Random(1));
        bool Struck(int note) => output.Notes().Any(sent => sent.Status == 0x90 && sent.Note == note);

        music.ToggleTrack(1);
        music.Play(0);
        Assert.Equal(0, music.Current);
        WaitFor(() => Struck(60));
        // A ends and the next track that is on follows: C, B being off.
        WaitFor(() =>
        {
            music.Update();
            return music.Current == 2;
        });
        WaitFor(() => Struck(64));

        // Pausing silences the notes that sound.
        static bool NotesOff(byte[] message) => message is [0xB0, 123, 0];
        int silenced = output.Count(NotesOff);
        Assert.True(music.TogglePause());
        Assert.True(music.IsPaused);
        WaitFor(() => output.Count(NotesOff) > silenced);
        Assert.False(music.TogglePause());

        music.PlayPrevious();
        Assert.Equal(0, music.Current);
        Assert.DoesNotContain(output.Notes(), note => note.Note == 62);
        music.Stop();
        Assert.Null(music.Current);
    }

    [Fact]
    public void ATrackThatIsNotWhatItsNameSaysIsReportedAndLeavesTheMusicStopped()
    {
        using var music = new BackgroundMusic([new("x.ogg", "X")], null, _ => "not music"u8.ToArray(), new Random(1), new WaveformPlayer());
        music.Play(0);
        Assert.Null(music.Current);
    }
}
