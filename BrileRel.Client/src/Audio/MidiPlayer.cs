using System.Diagnostics;
using BrileRel.Formats;

namespace BrileRel.Client.Audio;

/// <summary>
/// Plays MIDI messages on a MIDI output as they fall due, on a background thread.
///
/// The music comes from an XMI or a standard MIDI file. Each channel's volume controller is
/// remembered and scaled by the configured volume, so that a change of the latter reaches the
/// channels that are already sounding. Pausing silences the notes and holds back the remaining
/// messages until the playback is resumed.
/// </summary>
internal sealed class MidiPlayer : IDisposable
{
    private IMidiOutput _output;
    private const int Channels = 16, MaxChannelVolume = 127;
    private const byte ControlChange = 0xB0, ControlVolume = 7,
            AllSoundOff = 120, ResetControllers = 121, AllNotesOff = 123,
            Meta = 0xFF, EndOfTrack = 0x2F;
    /// <summary>
    /// Send calls from the caller's thread (Stop) and from the playback thread go through this
    /// lock, so their messages never interleave on the output.
    /// </summary>
    private readonly Lock _outputLock = new();
    private readonly Queue<Command> _commands = new();
    private readonly object _commandsLock = new();
    private Thread? _thread;
    private double _volume = 1;
    /// <summary>
    /// 1 once the playback thread has sent every event, 0 otherwise; an int so that it can be set
    /// and cleared with Interlocked.
    /// </summary>
    private int _musicOver;

    public MidiPlayer(IMidiOutput output)
    {
        _output = output;
    }

    /// <summary>
    /// The level the music plays at, from 0 to 1.
    /// </summary>
    public double Volume => Volatile.Read(in _volume);

    /// <summary>
    /// Plays an <c>.xmi</c> file, restarting from the first note.
    /// </summary>
    /// <param name="xmi">The file's bytes.</param>
    public void PlayXmi(ReadOnlySpan<byte> xmi) => Play(FromXmi(Xmi.Events(xmi)));

    /// <summary>
    /// Plays a standard midi file, restarting from the first note.
    /// </summary>
    /// <param name="midi">The file's bytes.</param>
    public void PlayMidiFile(ReadOnlySpan<byte> midi) => Play(StandardMidiFile.Messages(midi));

    private void Play(IReadOnlyList<TimedMidiMessage> messages)
    {
        // Joining the old loop, emptying the queue and silencing the notes first means only one
        // loop ever sends, and leftover commands never reach the new piece.
        Stop();
        _thread = new Thread(() => PlaybackLoop(messages)) { IsBackground = true, Name = "MIDI playback" };
        _thread.Start();
    }

    /// <summary>
    /// Turns an XMI's events into MIDI messages timed in microseconds, up to the end of the track.
    /// </summary>
    /// <param name="events">The events of one piece (<see cref="Xmi.Events" />).</param>
    public static IReadOnlyList<TimedMidiMessage> FromXmi(
        IReadOnlyList<XmiEvent> events)
    {
        var messages = new List<TimedMidiMessage>(events.Count);
        foreach (var rec in events)
        {
            if (rec.Type == Meta)
            {
                // Events after the end of the track are dropped.
                if (rec.Data == EndOfTrack) break;
                continue; // every other meta event carries nothing to play
            }

            // System exclusive messages take no data byte: the buffer follows the status directly.
            var message = rec.Type is 0xF0 or 0xF7
                    ? [rec.Type, .. rec.Buffer]
                    : new ReadOnlySpan<byte>([rec.Type, rec.Data, .. rec.Buffer]).ToArray();
            messages.Add(new(Xmi.ToMicroseconds(rec.Time), message));
        }
        return messages;
    }

    /// <summary>
    /// Changes the level the music plays at; the channels are told at once.
    /// </summary>
    /// <param name="volume">The level, from 0 to 1.</param>
    public void SetVolume(double volume)
    {
        // Written volatile because the playback thread reads it when it scales each volume
        // message.
        Volatile.Write(ref _volume, Math.Clamp(volume, 0, 1));
        Push(Command.SetVolume);
    }

    /// <summary>
    /// Ends the playback, silences the synthesizer and stops every note that is still sounding.
    /// </summary>
    public void Stop()
    {
        var thread = _thread;
        if (thread is not null)
        {
            // When the loop has already ended, this Stop stays queued and is cleared below; Join
            // then returns at once.
            Push(Command.Stop);
            thread.Join();
            _thread = null;
        }
        lock (_commandsLock)
        {
            _commands.Clear();
        }

        using (_outputLock.EnterScope())
            SendStopPlayback();
    }

    /// <summary>
    /// Holds back the remaining events until <see cref="Resume" />, silencing the notes that sound.
    /// </summary>
    public void Pause() => Push(Command.Pause);

    /// <summary>
    /// Carries the playback on from the note that it would have reached.
    /// </summary>
    public void Resume() => Push(Command.Resume);

    /// <summary>
    /// Checks and clears whether the playback reached the end of the music. Restarting is left to
    /// the caller.
    /// </summary>
    public bool TakeMusicOver() => Interlocked.Exchange(ref _musicOver, 0) != 0;

    /// <summary>
    /// Stops the playback and releases the output.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _output.Dispose();
    }

    private void Push(Command command)
    {
        lock (_commandsLock)
        {
            _commands.Enqueue(command);
            Monitor.PulseAll(_commandsLock);
        }
    }

    /// <summary>
    /// Blocks only when asked to (while paused); otherwise an empty queue yields Noop, so the loop
    /// goes on to the next event.
    /// </summary>
    private Command Pop(bool blocking)
    {
        lock (_commandsLock)
        {
            while (blocking && _commands.Count == 0)
                Monitor.Wait(_commandsLock);
            return _commands.Count == 0 ? Command.Noop : _commands.Dequeue();
        }
    }

    /// <summary>
    /// Waits until <paramref name="due" /> as stopwatch time, or until a command arrives before
    /// that.
    /// </summary>
    /// <param name="clock">The playback's stopwatch.</param>
    /// <param name="due">The stopwatch time to wait for.</param>
    private void WaitUntil(Stopwatch clock, TimeSpan due)
    {
        lock (_commandsLock)
        {
            // The queue is checked under the lock that Push pulses, so a command pushed just
            // before the wait still wakes it.
            var remaining = due - clock.Elapsed;
            if (_commands.Count == 0 && remaining > TimeSpan.Zero)
                Monitor.Wait(_commandsLock, remaining);
        }
    }

    private void PlaybackLoop(IReadOnlyList<TimedMidiMessage> events)
    {
        using (_outputLock.EnterScope())
        { // the General MIDI reset puts the synthesizer into a known state before the first note
            _output.Send([0xF0, 0x7E, 0x7F, 0x09, 0x01, 0xF7]);
            // Every channel starts at full level, scaled by Volume, which matches the starting
            // values of channelVolumes.
            SendControlChangeVolume([.. Enumerable.Repeat((byte)MaxChannelVolume, Channels)], Volume);
        }

        var clock = Stopwatch.StartNew();
        var paused = TimeSpan.Zero;
        var pausedAt = TimeSpan.Zero;
        var isPaused = false;
        // the level each channel was last told, before it is scaled by `Volume`
        var channelVolumes = Enumerable.Repeat((byte)MaxChannelVolume, Channels).ToArray();

        for (var next = 0; next < events.Count;)
        {
            var command = Pop(isPaused);
            switch (command)
            {
                // Returning here skips setting the music-over flag, so a stopped piece is never
                // reported as ended.
                case Command.Stop: return;
                case Command.Pause:
                    // The notes are cut, but the position is kept: the time spent paused is added
                    // to every later due time.
                    if (!isPaused)
                        pausedAt = clock.Elapsed;
                    isPaused = true;
                    using (_outputLock.EnterScope())
                        SendToAllChannels(AllNotesOff);

                    break;
                case Command.Resume:
                    if (isPaused)
                    {
                        isPaused = false;
                        // The total of all pauses. For example, an event at 5 s after a 2 s pause
                        // falls due at 7 s of stopwatch time.
                        paused += clock.Elapsed - pausedAt;
                    }

                    break;
                case Command.SetVolume:
                    using (_outputLock.EnterScope())
                        SendControlChangeVolume(channelVolumes, Volume);

                    break;
            }

            if (isPaused)
                continue;

            var note = events[next];
            var due = paused + TimeSpan.FromMicroseconds(note.Microseconds);
            if (due > clock.Elapsed)
            { // not due yet: wait, and if that was cut short, take the remaining commands first
                WaitUntil(clock, due);
                if (due > clock.Elapsed) continue; // a command came; carry on from the top of the loop
            }

            // next moves on only once an event is due, so an interrupted wait retries the same
            // event.
            next++;
            var message = note.Message;

            // The unscaled level is remembered so that a later SetVolume rescales it. For example,
            // a level of 100 at Volume 0.5 is sent as 50.
            if (message is [var status, ControlVolume, var current] && (status & 0xF0) == ControlChange)
            { // the channel's own level, scaled by the configured one
                channelVolumes[status & 0x0F] = current;
                message = [status, ControlVolume, ScaledVolume(current, Volume)];
            }
            using (_outputLock.EnterScope())
                _output.Send(message);
        }

        // the music has played to its end
        Interlocked.Exchange(ref _musicOver, 1);
    }

    /// <summary>
    /// Scales a channel's own level by the configured one.
    /// </summary>
    /// <param name="volume">The level the channel was told, 0...127.</param>
    /// <param name="scale">The configured level, 0...1.</param>
    private static byte ScaledVolume(byte volume, double scale)
        => (byte)Math.Clamp((int)(scale * volume), 0, MaxChannelVolume);

    private void SendControlChangeVolume(byte[] channelVolumes, double volume)
    {
        for (var channel = 0; channel < Channels; channel++)
            _output.Send([(byte)(ControlChange | channel), ControlVolume,
                    ScaledVolume(channelVolumes[channel], volume)]);
    }

    /// <summary>
    /// Per channel: notes off, then sound off to cut release tails, then the controllers back to
    /// their defaults.
    /// </summary>
    private void SendStopPlayback()
    {
        for (var channel = 0; channel < Channels; channel++)
        {
            _output.Send([(byte)(ControlChange | channel), AllNotesOff, 0]);
            _output.Send([(byte)(ControlChange | channel), AllSoundOff, 0]);
            _output.Send([(byte)(ControlChange | channel), ResetControllers, 0]);
        }
    }

    private void SendToAllChannels(byte code)
    {
        for (var channel = 0; channel < Channels; channel++)
            _output.Send([(byte)(ControlChange | channel), code, 0]);
    }

    /// <summary>
    /// Noop is what Pop returns when nothing is waiting and it must not block.
    /// </summary>
    private enum Command
    {
        Noop,
        Stop,
        Pause,
        Resume,
        SetVolume
    }
}
