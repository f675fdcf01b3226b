using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using BrileRel.Content.Audio;
using BrileRel.Content.Settings;
using BrileRel.Formats;

namespace BrileRel.Client.Audio;

/// <summary>
/// Plays the hospital's sound effects by number or by name.
///
/// The sounds come from a language's voice files where it has them, otherwise from the
/// installation's sound archive. Each sound is read once; one that cannot be read stays silent,
/// and once the device reports that there is no audio hardware nothing is played any more.
/// One sound at a time can be kept looping.
/// </summary>
internal sealed class SoundEffects : IDisposable
{
    private readonly SoundChoice? _choice;
    private readonly LanguageVoice _voice;
    private readonly float _volume, _announcementVolume;
    // once the device has said there is none, no sound is tried again
    private bool _broken;
    /// <summary>
    /// A name with a null instance is remembered but not sounding, so the same request is not tried
    /// again.
    /// </summary>
    private (string Name, SoundEffectInstance? Instance)? _loop;
    
    /// <summary>
    /// Null entries are cached too, and names match regardless of case.
    /// </summary>
    private readonly Dictionary<string, SoundEffect?> _loaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly Random _random = new();

    private SoundEffects(SoundChoice? choice, float volume, float announcementVolume = 0.5f,
            LanguageVoice? voice = null)
    {
        _choice = choice;
        _voice = voice ?? LanguageVoice.None;
        _volume = volume;
        _announcementVolume = announcementVolume;
    }

    /// <summary>
    /// Loads the sound archive from the installation for <paramref name="config" />'s original
    /// language; with <see cref="GameConfig.PlaySounds" /> off, or when the archive cannot be read,
    /// there is nothing to play.
    /// </summary>
    /// <param name="install">The game installation.</param>
    /// <param name="config">The configuration, for the volume and the on-off switch.</param>
    public static SoundEffects Load(ThemeHospitalInstall install, GameConfig config, LanguageVoice? voice = null)
    {
        // With no choice, every play returns zero and no loop starts.
        if (!config.PlaySounds)
            return new(null, 0);

        SoundArchive? archive = null;
        try
        {
            // Language number 0 when the configuration names none.
            archive = install.LoadSounds(config.OriginalLanguageNumber() ?? 0);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            Console.Error.WriteLine("The sound effects could not be loaded: " + ex.Message);
        }

        // Both volumes are clamped to 0...1 before they become floats.
        return new(archive is null ? null : new(archive),
                (float)Math.Clamp(config.SoundVolume, 0m, 1m),
                (float)Math.Clamp(config.AnnouncementVolume, 0m, 1m), voice);
    }

    /// <summary>
    /// Plays the hospital's effect, from the start and at the volume the configuration asks for -
    /// or nothing, when sounds are off or the archive has no such name.
    /// </summary>
    /// <param name="name">The effect's file name.</param>
    /// <returns>The sound's duration, or zero when nothing was played.</returns>
    public TimeSpan Play(string name) => PlayAtVolume(name, _volume);

    /// <summary>
    /// Plays an announcement at the announcement volume.
    /// </summary>
    /// <param name="name">The announcement's file name.</param>
    public TimeSpan PlayAnnouncement(string name) => PlayAtVolume(name, _announcementVolume);

    /// <summary>
    /// The effect that was last played, after its name was resolved - which is not always the
    /// name that was asked for.
    /// </summary>
    public string? LastPlayed { get; private set; }

    /// <summary>
    /// Plays <paramref name="name" /> as heard from a screen position - quieter the farther it
    /// lies from the middle of the view, and not at all beyond the stage radius. Returns the
    /// sound's duration, or zero when it was not played.
    /// </summary>
    /// <param name="name">The effect's file name.</param>
    /// <param name="screen">The position of the sound's source on the screen, in pixels.</param>
    /// <param name="viewSize">The game area's size in pixels.</param>
    public TimeSpan PlayAt(string name, Vector2 screen, Point viewSize)
    {
        // The middle is floored. For example, in a view 641 pixels wide the middle is 320, and a
        // source at 330 lies 10 to the right.
        var x = screen.X - Math.Floor(viewSize.X / 2d);
        var y = screen.Y - Math.Floor(viewSize.Y / 2d);
        // VolumeAt gives no value beyond the stage radius, and then nothing plays.
        return SoundChoice.VolumeAt(_volume, x, y, SoundChoice.StageRadius(viewSize.X, viewSize.Y))
                is {} volume
            ? PlayAtVolume(name, (float)volume)
            : TimeSpan.Zero;
    }

    /// <summary>
    /// Plays an effect by its number in the archive, at a screen position.
    /// </summary>
    /// <param name="number">The effect's position in the archive, from 1.</param>
    public void PlayNumberAt(int number, Vector2 screen, Point viewSize)
    {
        // Numbers start from 1; out-of-range numbers are ignored.
        if (_choice is { } choice && number >= 1 && number <= choice.Archive.Sounds.Count)
            PlayAt(choice.Archive.Sounds[number - 1].Name, screen, viewSize);
    }

    /// <summary>
    /// Starts a sound playing continuously, until another one or none is set.
    /// </summary>
    /// <param name="name">The sound's file name, or nothing to end the sound.</param>
    public void SetLoop(string? name)
    {
        // Asking again for the same name, in any case, keeps the current loop running; asking for
        // none twice does nothing.
        if (string.Equals(_loop?.Name, name, StringComparison.OrdinalIgnoreCase)) return;
        StopLoop();
        if (name is null || _choice is null || _broken || _volume <= 0)
        {
            _loop = name is null ? null : (name, null); // remember the name, so the loop is not begun again every time
            return;
        }

        // The resolved name is loaded, but _loop keeps the requested one, so that the next call
        // compares against the request.
        var effect = Effect(_choice.Resolve(name, _random.Next));
        if (effect is null)
        {
            _loop = (name, null);
            return;
        }

        try
        {
            var instance = effect.CreateInstance();
            instance.IsLooped = true;
            instance.Volume = Math.Clamp(_volume, 0f, 1f);
            instance.Play();
            _loop = (name, instance);
        }
        catch (Exception ex) when (ex is NoAudioHardwareException or InstancePlayLimitException
                                 or InvalidOperationException)
        {
            // Only missing hardware silences everything; a play limit or an invalid operation just
            // leaves this loop silent.
            _broken = ex is NoAudioHardwareException;
            _loop = (name, null);
        }
    }

    private void StopLoop()
    {
        var instance = _loop?.Instance;
        if (instance is not null)
        {
            instance.Stop();
            instance.Dispose();
        }

        _loop = null;
    }

    /// <summary>
    /// Stops the loop and releases the loaded sounds.
    /// </summary>
    public void Dispose()
    {
        StopLoop();
        foreach (var effect in _loaded.Values) effect?.Dispose();
        _loaded.Clear();
    }

    private TimeSpan PlayAtVolume(string name, float volume)
    {
        if (_choice is null || _broken || volume <= 0) return TimeSpan.Zero;
        // Resolve may pick among variants with the random source, so LastPlayed records the name
        // actually played.
        name = _choice.Resolve(name, _random.Next);
        var effect = Effect(name);
        if (effect is null) return TimeSpan.Zero; // no such sound, or it could not be read

        LastPlayed = name;
        try
        {
            // Pitch and pan are both 0.
            effect.Play(Math.Clamp(volume, 0f, 1f), 0f, 0f);
            return effect.Duration;
        }
        catch (Exception ex) when (ex is NoAudioHardwareException or InstancePlayLimitException
                                 or InvalidOperationException)
        { // no device to play on - stay silent from here on instead of raising every time
            // Only missing hardware sets this; when the play limit is reached, only this sound is
            // skipped.
            _broken = ex is NoAudioHardwareException;
            return TimeSpan.Zero;
        }
    }

    /// <summary>
    /// The sound is tried once; one that fails to read is silent from here on instead of raising again.
    /// </summary>
    private SoundEffect? Effect(string name)
    {
        // Called only once _choice is known to be set.
        if (_loaded.TryGetValue(name, out var effect)) return effect;

        var file = _voice.Find(name);
        // A language voice file takes precedence over the archive entry of the same name.
        if (file is not null || _choice!.Archive.Find(name) is not null)
        {
            try
            {
                using Stream stream = file is null
                    ? new MemoryStream(_choice!.Archive.Read(_choice.Archive.Find(name)!).ToArray())
                    : File.OpenRead(file);
                effect = SoundEffect.FromStream(stream);
            } catch (NoAudioHardwareException)
            { // no device at all means every sound will fail the same way
                _broken = true;
            } catch (Exception ex) when (ex is InvalidDataException or ArgumentException
                    or NotSupportedException or InvalidOperationException or IOException
                    or UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"The sound {name} could not be read: {ex.Message}");
            }
        }

        // Stored even when null, for a name not found as well as one that failed, so each name is
        // tried only once.
        _loaded[name] = effect;
        return effect;
    }
}
