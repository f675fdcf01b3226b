/*
 * Keeps a playlist of music tracks, each with its own enabled and loop flags, and drives up to two
 * optional players: a MIDI player for instructional tracks and a waveform player for tracks whose
 * extension is listed in PcmSources.Extensions. The other methods choose which index to play,
 * either a random enabled entry or the next enabled entry in either direction with wrap-around.
 * Pausing acts on the player that matches the current track's kind, while stopping stops both
 * players. Update must be called regularly so that a finished track is followed by the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileRel.Formats;

namespace BrileRel.Client.Audio;

// The background music playlist. MIDI tracks play through the MIDI player, and recorded tracks
// play through the waveform player.
internal sealed partial class BackgroundMusic : IDisposable
{
    public static readonly string[] InstructionalExtensions = ["XMI", "MID", "MIDI", "KAR"];

    private readonly Func<string, byte[]> ReadTrack;
    private readonly Random random;
    private MidiPlayer? player;
    private WaveformPlayer? recordedPlayer;

    public BackgroundMusic(
        IReadOnlyList<MusicTrack> tracks,
        MidiPlayer? player,
        Func<string, byte[]> read,
        Random random,
        WaveformPlayer? recorded = null)
    {
        ReadTrack = read;
        this.random = random;
        recordedPlayer = recorded;
        this.player = player;
        Playlist = [.. tracks.Select(track => new PlaylistEntry(track))];
        PlayMusic = true;
    }

    public IReadOnlyList<PlaylistEntry> Playlist { get; }

    // At least one track has a player that can play it.
    public bool HasMusic => Playlist.Any(entry => CanPlay(entry.Track));

    private static bool IsRecorded(MusicTrack track)
    {
        // The extension is compared without its dot and upper-cased, so "song.flac" and
        // "SONG.FLAC" both test as "FLAC".
        return PcmSources.Extensions.Contains(Path.GetExtension(track.Path).TrimStart('.').ToUpperInvariant());
    }

    private bool CanPlay(MusicTrack track) => IsRecorded(track)
        ? recordedPlayer != null
        : player != null;

    public int? Current { get; private set; }
    public bool IsPaused { get; private set; }

    public bool PlayMusic { get; set; }

    /// <summary>
    /// False when nothing plays, so callers use the MIDI player in that case.
    /// </summary>
    private bool PlayingRecorded => Current is int current && IsRecorded(Playlist[current].Track);

    public void PlayRandom()
    {
        if (!HasMusic)
            return;
        // Only enabled entries are candidates. When every track is disabled, nothing happens and
        // Current keeps its value.
        var enabled = Enumerable.Range(0, Playlist.Count).Where(i => Playlist[i].Enabled).ToList();
        if (enabled.Count > 0)
            Play(enabled[random.Next(enabled.Count)]);
    }

    public void PlayNext() => PlayNextOrPrevious(+1);

    public void PlayPrevious() => PlayNextOrPrevious(-1);

    public bool TogglePause()
    {
        if (!Current.HasValue)
            return false;
        IsPaused = !IsPaused;
        // The pause goes only to the player that owns the current track, so the other player's
        // state is left alone.
        if (PlayingRecorded)
        {
            if (IsPaused) recordedPlayer?.Pause();
            else recordedPlayer?.Resume();
        }
        else if (IsPaused) player?.Pause();
        else player?.Resume();
        return IsPaused;
    }

    public void Stop()
    {
        // A paused MIDI player is resumed before it is stopped. The pause flag is then cleared so
        // that a later track does not start out marked as paused.
        if (IsPaused && !PlayingRecorded)
            player?.Resume();
        IsPaused = false;
        if (Current.HasValue)
        {
            player?.Stop();
            recordedPlayer?.Stop();
        }
        Current = null;
    }

    public void SetVolume(decimal volume)
    {
        // Clamped first, so 1.5 becomes 1.0 and -0.2 becomes 0.0 for both players.
        double level = (double)Math.Clamp(volume, 0M, 1M);
        player?.SetVolume(level);
        recordedPlayer?.SetVolume(level);
    }

    public bool TogglePlayMusic()
    {
        if (!Current.HasValue)
        {
            PlayMusic = true;
            PlayRandom();
        }
        else
        {
            PlayMusic = false;
            Stop();
        }
        return PlayMusic;
    }

    // Both players are asked whether their track is over, and the next track starts.
    public void Update()
    {
        // The single | evaluates both sides, so each player's end-of-track flag is taken on every
        // call. With || the waveform player's flag would stay set whenever the MIDI player also
        // reported an end.
        if (player?.TakeMusicOver() is true | recordedPlayer?.TakeMusicOver() is true)
            if (Current.HasValue)
                PlayNext();
    }

    public void Dispose()
    {
        player?.Dispose();
        recordedPlayer?.Dispose();
    }

    // Swaps the MIDI player and restarts the current track on the new one.
    public void SetPlayer(MidiPlayer next, decimal volume)
    {
        // Current is saved before Stop clears it, so the same index can be replayed on the new
        // player.
        var current = Current;
        Stop();
        // The class disposes whichever MIDI player it holds, both here and in Dispose.
        player?.Dispose();
        player = next;
        SetVolume(volume);
        if (current.HasValue)
            Play(current.Value);
    }

    // Switching off the current track moves on to a random enabled one.
    public void ToggleTrack(int index)
    {
        var entry = Playlist[index];
        entry.Enabled = !entry.Enabled;
        if (!entry.Enabled && Current == index)
        {
            Stop();
            PlayRandom();
        }
    }

    // Looping a track switches off every other enabled track. Ending the loop switches them on again.
    public void ToggleLoop()
    {
        // With nothing playing, entry 0 is the one whose loop flag flips. The bound check returns
        // early on an empty playlist.
        int current = Current ?? 0;
        if (current >= Playlist.Count)
            return;
        bool looping = !Playlist[current].Loop;
        Playlist[current].Loop = looping;
        for (int i = 0; i < Playlist.Count; i++)
        {
            if (i == current)
                continue;
            if (looping && Playlist[i].Enabled)
            {
                Playlist[i].EnabledBeforeLoop = true;
                // Here i never equals Current, so ToggleTrack only flips the flag and does not
                // stop the music.
                ToggleTrack(i);
            }
            else if (!looping && Playlist[i].EnabledBeforeLoop)
            {
                Playlist[i].EnabledBeforeLoop = false;
                ToggleTrack(i);
            }
        }
    }

    public void ReadDisabledTracks(IEnumerable<string> lines)
    {
        // Names match exactly and case-sensitively. Every track not listed is switched on, so the
        // list replaces the previous enabled state entirely.
        var disabled = lines.ToHashSet(StringComparer.Ordinal);
        foreach (var entry in Playlist)
            entry.Enabled = !disabled.Contains(PreferenceName(entry.Track));
    }

    public IEnumerable<string> DisabledTracks()
        => Playlist.Where(entry => !entry.Enabled).Select(entry => PreferenceName(entry.Track));

    /// <summary>
    /// Only the file name is kept, giving for example Sound\Midi\name on Windows. Two tracks with
    /// the same file name in different folders therefore share one setting.
    /// </summary>
    private static string PreferenceName(MusicTrack track)
        => string.Join(Path.DirectorySeparatorChar, "Sound", "Midi", Path.GetFileName(track.Path));

    // Starts a random track when nothing plays. Otherwise it moves on to the next enabled track in
    // the given direction, wrapping round the playlist.
    private void PlayNextOrPrevious(int direction)
    {
        if (!HasMusic)
            return;
        int? current = Current;
        if (!current.HasValue)
        {
            PlayRandom();
            return;
        }
        int i = current.Value;
        for (int hop = 1; hop <= Playlist.Count; hop++)
        {
            // The double modulo keeps the index non-negative: with 5 tracks, index 0 and direction
            // -1 give (-1 % 5 + 5) % 5 = 4. The last hop lands on the current track itself, so if
            // it is the only enabled track it starts again. If no track is enabled, nothing
            // happens.
            int next = ((i + direction * hop) % Playlist.Count + Playlist.Count) % Playlist.Count;
            if (Playlist[next].Enabled)
            {
                Play(next);
                return;
            }
        }
    }
}
