using BrileRel.Formats;

namespace BrileRel.Client.Audio;

// One music track in the playlist. `Loop` repeats the track. `EnabledBeforeLoop` marks the tracks
// that looping switched off, so they can be switched on again afterwards.
internal sealed class PlaylistEntry(MusicTrack track)
{
    public MusicTrack Track { get; } = track;
    /// <summary>
    /// Every track starts enabled until ReadDisabledTracks or ToggleTrack switches it off.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool Loop { get; set; }
    public bool EnabledBeforeLoop { get; set; }
}
