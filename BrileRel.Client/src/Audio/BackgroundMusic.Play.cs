using System;
using System.IO;
using BrileRel.Formats;

namespace BrileRel.Client.Audio;

internal sealed partial class BackgroundMusic
{
    // Starts the playlist's track from the beginning: a recorded track on the waveform player, an
    // XMI or a standard MIDI file on the MIDI player. Nothing starts while the music is off, and a
    // track that cannot be read leaves the music stopped.
    public void Play(int index)
    {
        if (!PlayMusic)
            return;
        Stop();
        MusicTrack track = Playlist[index].Track;
        if (!CanPlay(track))
            return;
        try
        {
            byte[] data = ReadTrack(track.Path);
            if (IsRecorded(track))
                recordedPlayer!.Play(PcmSources.Open(track.Path, new MemoryStream(data)));
            else if (Path.GetExtension(track.Path).Equals(".XMI", StringComparison.OrdinalIgnoreCase))
                player!.PlayXmi(data);
            else
                player!.PlayMidiFile(data);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            Console.Error.WriteLine($"The track {track.Path} could not be played: {ex.Message}");
            return;
        }
        Current = index;
        IsPaused = false;
    }
}
