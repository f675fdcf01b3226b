using System.Buffers.Binary;
using Microsoft.Xna.Framework.Audio;

namespace BrileRel.Client.Audio;

/// <summary>
/// Plays PCM from any <see cref="IPcmSource" /> - the common end of OGG, MP3, Opus,
/// FLAC and WAV alike. Pull-based, so nothing is decoded to memory; it keeps a few
/// buffers queued ahead all the time.
/// </summary>
internal sealed class WaveformPlayer : IDisposable
{
	/// <summary>Every buffer is this many frames - about a tenth of a second.</summary>
	private const int BufferFrames = 4096;

	private IPcmSource _source;
	private DynamicSoundEffectInstance _stream;
	private bool _finished;
	private int _musicOver;

	/// <summary>
	/// True from when a source is set until Stop, even while paused.
	/// </summary>
	public bool IsPlaying => _source != null;

	/// <summary>
	/// Plays <paramref name="source" /> from where it stands, in place of whatever played; the
	/// player owns it from here on. Without audio hardware nothing plays.
	/// </summary>
	public void Play(IPcmSource source)
	{
		Stop();
		_finished = false;
		_source = source;
		_decoded = new float[BufferFrames * source.Channels];
		_bytes = new byte[_decoded.Length * 2];

		try
		{
			_stream = new DynamicSoundEffectInstance(source.SampleRate,
				source.Channels == 1 ? AudioChannels.Mono : AudioChannels.Stereo);
		}
		catch (NoAudioHardwareException)
		{
			Stop();

			return;
		}

		_stream.BufferNeeded += OnBufferNeeded;
		_stream.Volume = _volume;
		Fill();
		_stream.Play();
	}

	public void Pause()
	{
		_stream?.Pause();
	}

	public void Resume()
	{
		_stream?.Resume();
	}

	public void Stop()
	{
		_stream?.Stop();
		_stream?.Dispose();
		_stream = null;

		_source?.Dispose();
		_source = null;
	}

	public void SetVolume(double volume)
	{
		// The clamped volume is kept so a stream made later can be given it.
		_volume = (float)Math.Clamp(volume, 0, 1);

		if (_stream != null)
		{
			_stream.Volume = _volume;
		}
	}

	public bool TakeMusicOver()
	{
		// The end counts only once the source is dry and every queued buffer has played.
		if (_finished && _stream is { PendingBufferCount: 0 })
		{
			_finished = false;
			Stop();

			Interlocked.Exchange(ref _musicOver, 1);
		}

		// Read-and-clear, so each end of the music is reported once.
		return Interlocked.Exchange(ref _musicOver, 0) != 0;
	}

	public void Dispose()
	{
		Stop();
	}

	private void Fill()
	{
		// At most three buffers are kept queued ahead.
		while (_source != null && _stream is { PendingBufferCount: < 3 } && !_finished)
		{
			var samples = _source.Read(_decoded);

			if (samples <= 0)
			{
				_finished = true;

				return;
			}

			for (var i = 0; i < samples; i++)
			{
				// The clamp catches decoded values beyond ±1: 1.2 gives 32767.
				BinaryPrimitives.WriteInt16LittleEndian(
					_bytes.AsSpan(i * 2),
					(short)Math.Clamp((int)(_decoded[i] * 32767), short.MinValue, short.MaxValue));
			}

			// A whole number of frames, so the stream never wants to play half of one.
			var frame = 2 * _source.Channels;

			// Stereo frames are 4 bytes, so 4095 samples (8190 bytes) are cut to 8188.
			_stream.SubmitBuffer(_bytes, 0, samples * 2 / frame * frame);
		}
	}

	private float[] _decoded = [];
	private byte[] _bytes = [];
	private float _volume = 1;

	private void OnBufferNeeded(object sender, EventArgs e)
	{
		Fill();
	}
}
