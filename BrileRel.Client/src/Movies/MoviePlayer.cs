using System;
using System.Collections.Generic;
using System.Diagnostics;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

using BrileRel.Formats;

namespace BrileRel.Client.Movies;

/// <summary>
/// A Smacker movie with optional audio, advancing on the wall clock and drawn letterboxed
/// on black, with an optional overlay image shown from a given time.
/// </summary>
internal sealed class MoviePlayer : IDisposable
{
    private readonly GraphicsDevice _device;
    private SmackerMovie? _movie;
    private SmackerDecoder? _decoder;
    private Texture2D? _texture;
    private Color[]? _colours;
    private DynamicSoundEffectInstance? _sound;
    private Action? _onDone;
    private bool _waitForStop;
    private bool _waitForOver;
    private Texture2D? _overlay;
    private TimeSpan _overlayFrom;
    private readonly Stopwatch _clock = new();
    private int _shown = -1;
    // Decoded frames waiting for their time on screen.
    private readonly Queue<SmackerFrame> _ahead = [];

    public MoviePlayer(GraphicsDevice device)
    {
        _device = device;
    }

    /// <summary>Whether a movie is playing.</summary>
    public bool IsPlaying => _movie is not null;

    /// <summary>Whether playback is paused.</summary>
    public bool IsPaused { get; private set; }

    /// <summary>The movie's length, based on its frame count and frame time.</summary>
    public TimeSpan Length => _movie is null
        ? TimeSpan.Zero
        : TimeSpan.FromMilliseconds(_movie.FrameCount * _movie.FrameMilliseconds);

    /// <summary>Where playback is, on the wall clock.</summary>
    public TimeSpan Position => _clock.Elapsed;

    /// <summary>Whether the playing movie has working audio output.</summary>
    public bool HasAudio => _sound is not null;

    /// <param name="waitForStop">Keep the last frame on screen after the movie ends
    /// until <see cref="Stop"/>.</param>
    /// <param name="volume">The playback volume, clamped to 0..1.</param>
    /// <returns>False when the file cannot be read; <paramref name="onDone"/> then runs at once.</returns>
    public bool Play(string path, bool waitForStop, Action? onDone = null, float volume = 1f)
    {
        // Unloading frees the previous movie but does not run that movie's onDone.
        Unload();
        try
        {
            _movie = SmackerMovie.Parse(System.IO.File.ReadAllBytes(path));
            _decoder = new SmackerDecoder(_movie);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException
                                         or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"MoviePlayer:playMovie - Warning: {ex.Message}");
            _movie = null;
            _decoder = null;
            onDone?.Invoke();
            return false;
        }

        _texture = new Texture2D(_device, _movie.Width, _movie.Height);
        _colours = new Color[_movie.Width * _movie.Height];
        // Only the first audio track is played. Any channel count other than 2 is treated as mono.
        SmackerAudioTrack? track = _movie.Audio[0];
        if (track is not null)
        {
            // A device without a mixer leaves the movie silent rather than failing it.
            try
            {
                _sound = new DynamicSoundEffectInstance(track.SampleRate,
                    track.Channels == 2 ? AudioChannels.Stereo : AudioChannels.Mono)
                {
                    Volume = Math.Clamp(volume, 0f, 1f),
                };
            }
            catch (Exception ex) when (ex is NoAudioHardwareException or InvalidOperationException
                                             or ArgumentException)
            {
                _sound = null;
            }
        }

        _onDone = onDone;
        _waitForStop = waitForStop;
        // Marks the end as not yet handled, so Update acts on it only once.
        _waitForOver = true;
        IsPaused = false;
        _shown = -1;
        _clock.Restart();
        // Advancing before Play queues the lead frames' audio before the sound starts.
        Advance();
        _sound?.Play();
        return true;
    }

    /// <summary>Advances the clock and swaps frames and audio due. Call once per Update.</summary>
    public void Update()
    {
        if (_movie is null || IsPaused)
            return;
        Advance();
        // The end needs the decoder finished, the queue drained and the clock past Length, so the
        // last frame stays up for its full time.
        if (_waitForOver && _decoder!.IsFinished && _ahead.Count == 0 && _clock.Elapsed >= Length)
        {
            _waitForOver = false;
            // With waitForStop the last frame stays on screen, and onDone runs only from Stop.
            if (!_waitForStop)
                Destroy();
        }
    }

    /// <summary>Stops playback and runs the completion callback.</summary>
    public void Stop()
    {
        if (_movie is null)
            return;
        _waitForStop = false;
        _sound?.Stop();
        _waitForOver = false;
        Destroy();
    }

    /// <summary>Pauses and resumes playback.</summary>
    public void TogglePause()
    {
        if (_movie is null)
            return;
        IsPaused = !IsPaused;
        if (IsPaused)
        {
            _clock.Stop();
            _sound?.Pause();
        }
        else
        {
            _clock.Start();
            _sound?.Resume();
        }
    }

    /// <summary>Draws the current frame letterboxed on black, with the overlay once its time has come.</summary>
    public void Draw(SpriteBatch batch, Texture2D pixel, Rectangle screen)
    {
        if (_movie is null || _texture is null)
            return;
        batch.Draw(pixel, screen, Color.Black);
        // Until the first frame is shown, only black is drawn.
        if (_shown < 0)
            return;
        Rectangle rect = Fit(_movie.Width, _movie.DisplayHeight, screen);
        batch.Draw(_texture, rect, Color.White);
        if (_overlay is not null && Position >= _overlayFrom)
            batch.Draw(_overlay, rect, Color.White);
    }

    /// <summary>
    /// Sets the image drawn over the frame once <paramref name="from"/> has passed,
    /// disposing the previous one.
    /// </summary>
    public void SetOverlay(Texture2D? overlay, TimeSpan from)
    {
        _overlay?.Dispose();
        _overlay = overlay;
        _overlayFrom = from;
    }

    /// <summary>
    /// The largest rectangle of the given shape centred in the screen rectangle. A 320x200
    /// movie takes a 320x240 shape; a shape matching the screen's fills it.
    /// </summary>
    public static Rectangle Fit(int width, int height, Rectangle screen)
    {
        // For example, a 320x240 shape on a 1280x720 screen gives a 960x720 box at x=160.
        if (width == 320 && height == 200)
            height = 240;
        // Aspect ratios within 0.001 count as equal, so the rectangle fills the screen.
        if (width <= 0 || height <= 0 || Math.Abs(screen.Width / (double)screen.Height
                                                  - width / (double)height) < 0.001)
            return screen;
        if (screen.Width > screen.Height / (double)height * width)
        {
            int boxWidth = (int)Math.Floor(screen.Height / (double)height * width);
            return new Rectangle(screen.X + (screen.Width - boxWidth) / 2, screen.Y, boxWidth, screen.Height);
        }
        int boxHeight = (int)Math.Floor(screen.Width / (double)width * height);
        return new Rectangle(screen.X, screen.Y + (screen.Height - boxHeight) / 2, screen.Width, boxHeight);
    }

    /// <inheritdoc />
    public void Dispose() => Unload();

    private const int AudioLead = 2; // Frames decoded ahead of the picture.

    private void Advance()
    {
        SmackerMovie movie = _movie!;
        // Clamped to the last frame, so a clock running past the end keeps showing the last frame.
        // For example, 1000 ms at 100 ms per frame makes frame 10 due.
        int due = Math.Min(movie.FrameCount - 1, (int)(_clock.Elapsed.TotalMilliseconds / movie.FrameMilliseconds));
        // Decoding runs ahead of the due frame so its audio is submitted before the picture needs
        // it.
        while (!_decoder!.IsFinished && _decoder.Position <= due + AudioLead)
        {
            SmackerFrame frame = _decoder.Next();
            // Every decoded frame's audio is queued, even when its picture is skipped.
            if (_sound is not null && frame.Audio.TryGetValue(0, out byte[]? audio) && audio.Length > 0)
                _sound.SubmitBuffer(audio);
            _ahead.Enqueue(frame);
        }
        SmackerFrame? latest = null;
        // Late frames are dropped, and only the latest due frame is uploaded. _shown counts every
        // frame dequeued.
        while (_ahead.Count > 0 && _shown < due)
        {
            latest = _ahead.Dequeue();
            _shown++;
        }
        if (latest is not null)
            Show(latest);
    }

    private void Show(SmackerFrame frame)
    {
        byte[] palette = frame.Palette;
        Color[] colours = _colours!;
        for (int i = 0; i < colours.Length; i++)
        {
            // The palette holds RGB byte triples. Pixel index 5 reads bytes 15, 16 and 17.
            int p = frame.Pixels[i] * 3;
            colours[i] = new Color(palette[p], palette[p + 1], palette[p + 2]); // Opaque 8-bit palette.
        }
        _texture!.SetData(colours);
    }

    private void Destroy()
    {
        // The callback is taken before Unload and run after it. A callback that starts another
        // movie then keeps its own state, and this callback never runs twice.
        Action? onDone = _onDone;
        _onDone = null;
        Unload();
        onDone?.Invoke();
    }

    private void Unload()
    {
        _sound?.Stop();
        _sound?.Dispose();
        _sound = null;
        _overlay?.Dispose();
        _overlay = null;
        _texture?.Dispose();
        _texture = null;
        _colours = null;
        _movie = null;
        _decoder = null;
        _ahead.Clear();
        _clock.Reset();
        IsPaused = false;
    }
}
