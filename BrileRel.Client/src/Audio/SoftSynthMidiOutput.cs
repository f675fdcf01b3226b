using System.Runtime.InteropServices;
using MeltySynth;
using Microsoft.Xna.Framework.Audio;

namespace BrileRel.Client.Audio;

/// <summary>
/// Renders MIDI messages through <see cref="Synthesizer" /> and plays them to a
/// <see cref="DynamicSoundEffectInstance" /> one buffer at a time.
///
/// The synthesizer's floating-point samples are converted to interleaved 16-bit stereo. Rendering
/// is paced by the instance asking for another buffer, and three buffers are kept queued.
/// </summary>
internal sealed class SoftSynthMidiOutput : IMidiOutput
{
    public const int SampleRate = 44100;
    /// <summary>
    /// 2048 frames at 44100 Hz is about 46 ms, so three queued buffers hold about 139 ms.
    /// </summary>
    private const int BufferFrames = 2048;

    private readonly Synthesizer _synthesizer;
    private DynamicSoundEffectInstance? _stream;
    /// <summary>
    /// Send runs on the playback thread and Render on the stream's callback; the lock keeps them
    /// from using the synthesizer at once.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly float[] _left = new float[BufferFrames], _right = new float[BufferFrames];

    public SoftSynthMidiOutput(SoundFont soundFont)
    {
        _synthesizer = new Synthesizer(soundFont, SampleRate);
    }

    /// <summary>
    /// A synthesizer playing the SoundFont at <paramref name="path" />, or
    /// <see langword="null" /> when it could not be loaded or played.
    /// </summary>
    public static SoftSynthMidiOutput? Open(string path)
    {
        // Only the listed exceptions give null; any other one propagates.
        try
        {
            var output = new SoftSynthMidiOutput(new SoundFont(path));
            output.StartStream();
            return output;
        }
        catch (Exception ex) when (
                ex is IOException or InvalidDataException or UnauthorizedAccessException
                or NoAudioHardwareException or InvalidOperationException or ArgumentException)
        {
            Console.Error.WriteLine("Failed to create midi player: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Passes a channel message - a note on, note off, controller or program change - to the
    /// synthesizer; system messages are ignored.
    /// </summary>
    /// <param name="message">The message, the status byte and its data bytes.</param>
    public void Send(ReadOnlySpan<byte> message)
    {
        // System messages (0xF0 and up), the General MIDI reset among them, never reach the
        // synthesizer.
        if (message.IsEmpty || message[0] >= 0xF0)
            return;

        var status = message[0];
        // Missing data bytes are passed as 0, as for a two-byte program change.
        var data1 = message.Length > 1 ? message[1] : 0;
        var data2 = message.Length > 2 ? message[2] : 0;
        using (_lock.EnterScope())
            _synthesizer.ProcessMidiMessage(status & 0x0F, status & 0xF0, data1, data2);
    }

    /// <summary>
    /// Renders into <paramref name="interleaved" /> as left channel, right channel, left....
    /// </summary>
    /// <param name="interleaved">The buffer, <c>2 * frames</c> 16-bit samples.</param>
    public void Render(Span<short> interleaved)
    {
        var frames = interleaved.Length / 2;
        for (var offset = 0; offset < frames;)
        {
            // Rendered in chunks of at most BufferFrames, because _left and _right hold no more.
            var count = Math.Min(BufferFrames, frames - offset);
            // The lock is held for one chunk at a time, so Send waits for at most one chunk's
            // rendering.
            using (_lock.EnterScope())
                _synthesizer.Render(_left.AsSpan(0, count), _right.AsSpan(0, count));
            for (var i = 0; i < count; i++)
            {
                interleaved[(offset + i) * 2] = ToSample(_left[i]);
                interleaved[((offset + i) * 2) + 1] = ToSample(_right[i]);
            }

            offset += count;
        }
    }

    /// <summary>
    /// Stops and releases the stream.
    /// </summary>
    public void Dispose()
    {
        _stream?.Stop();
        _stream?.Dispose();
        _stream = null;
    }

    /// <summary>
    /// Values beyond ±1 are clamped. For example, 1.2 gives 39320, which is sent as 32767.
    /// </summary>
    private static short ToSample(float value)
        => (short)Math.Clamp((int)(value * 32767f), short.MinValue, short.MaxValue);

    private void StartStream()
    {
        _stream = new DynamicSoundEffectInstance(SampleRate, AudioChannels.Stereo);
        var samples = new short[BufferFrames * 2];
        // BlockCopy counts bytes, two for each 16-bit sample.
        var bytes = new byte[samples.Length * 2];
        void Fill()
        {
            Render(samples);
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            _stream?.SubmitBuffer(bytes);
        }

        _stream.BufferNeeded += (_, _) =>
        {
            // Tops the queue back up to three pending buffers.
            while (_stream is { PendingBufferCount: < 3 })
                Fill();
        };
        // Three buffers are queued before Play, so the stream does not start empty.
        for (var count = 0; count < 3; count++) Fill();
        _stream.Play();
    }
}
