namespace BrileRel.Client.Audio;

/// <summary>
/// A stream of interleaved float samples.
/// </summary>
internal interface IPcmSource : IDisposable
{
	/// <summary>
	/// Frames per second. A frame holds one sample for each channel.
	/// </summary>
	int SampleRate { get; }

	/// <summary>
	/// Samples of a frame are interleaved in Read's buffer, this many per frame.
	/// </summary>
	int Channels { get; }

	/// <summary>Fills <paramref name="buffer" /> as far as it can; returns the samples read, 0 at the end.</summary>
	int Read(float[] buffer);
}
