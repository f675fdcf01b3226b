/*
 * Picks a decoder from a file's extension and presents it as an IPcmSource of interleaved float
 * samples. Vorbis and MP3 hand reads straight to their libraries. Opus is decoded one packet of
 * 16-bit samples at a time, and each sample is scaled to a float. WAV is copied wholly into
 * memory, and its RIFF chunks are walked to find the format and the data. An unknown extension
 * gives null.
 */
using System.Buffers.Binary;
using Concentus;
using Concentus.Oggfile;
using NLayer;
using NVorbis;

namespace BrileRel.Client.Audio;

/// <summary>
/// Opens any of the music/ext streaming codecs as a PCM source, by extension.
/// </summary>
internal static class PcmSources
{
	/// <summary>Every extension <see cref="Open" /> can play.</summary>
	public static readonly string[] Extensions = ["OGG", "OPUS", "FLAC", "WAV", "WAVE", "MP3"];

	/// <summary>Opens the codec <paramref name="path" /> names over <paramref name="stream" />.</summary>
	public static IPcmSource Open(string path, Stream stream)
	{
		// ".ogg" becomes "OGG". No extension, or one not listed here, returns null rather than
		// throwing.
		return Path.GetExtension(path).TrimStart('.').ToUpperInvariant() switch
		{
			"OGG" => new VorbisSource(stream),
			"MP3" => new Mp3Source(stream),
			"OPUS" => new OpusSource(stream),
			"FLAC" => new FlacDecoder(stream),
			"WAV" or "WAVE" => WavSource.Read(stream),
			_ => null
		};
	}

	private sealed class VorbisSource : IPcmSource
	{
		private readonly VorbisReader _reader;

		public VorbisSource(Stream stream)
		{
			// The true asks the reader to close the stream when it is disposed, which is why
			// Dispose releases only the reader.
			_reader = new VorbisReader(stream, true);
		}

		public int SampleRate => _reader.SampleRate;
		public int Channels => _reader.Channels;

		public int Read(float[] buffer)
		{
			return _reader.ReadSamples(buffer, 0, buffer.Length);
		}

		public void Dispose()
		{
			_reader.Dispose();
		}
	}

	/// <summary>
	/// Ogg Opus by Concentus. One quirk: it decodes to 48kHz stereo whatever the header
	/// says.
	/// </summary>
	private sealed class OpusSource : IPcmSource
	{
		private readonly Stream _stream;
		private readonly OpusOggReadStream _reader;
		private short[] _packet = [];
		private int _at;

		public OpusSource(Stream stream)
		{
			_stream = stream;
			// This is a static factory setting, so it also holds for every decoder created
			// afterwards.
			OpusCodecFactory.AttemptToUseNativeLibrary = false;

			// The decoder is built with the fixed 48000 Hz and 2 channels that the properties
			// report.
			_reader = new OpusOggReadStream(OpusCodecFactory.CreateDecoder(SampleRate, Channels), stream);
		}

		public int SampleRate => 48000;
		public int Channels => 2;

		public int Read(float[] buffer)
		{
			var filled = 0;

			while (filled < buffer.Length)
			{
				if (_at >= _packet.Length)
				{
					if (!_reader.HasNextPacket)
					{
						break;
					}

					// A null decode counts as an empty packet.
					_packet = _reader.DecodeNextPacket() ?? [];
					_at = 0;

					// An empty packet throws only if the reader recorded an error; otherwise the
					// loop moves on to the next packet.
					if (_packet.Length == 0)
					{
						var error = _reader.LastError;

						if (!string.IsNullOrEmpty(error))
						{
							throw new InvalidDataException(error);
						}

						continue;
					}
				}

				while (filled < buffer.Length && _at < _packet.Length)
				{
					// Scales to -1..1: -32768 gives -1.0 and 16384 gives 0.5. _at is kept between
					// calls, so a packet split over two reads resumes where it stopped.
					buffer[filled++] = _packet[_at++] / 32768f;
				}
			}

			// This is short of buffer.Length only at the end, and 0 once nothing is left.
			return filled;
		}

		public void Dispose()
		{
			_stream.Dispose();
		}
	}

	private sealed class Mp3Source : IPcmSource
	{
		private readonly MpegFile _file;
		private Stream _stream;

		public Mp3Source(Stream stream)
		{
			_stream = stream;
			_file = new MpegFile(_stream);
		}

		public int SampleRate => _file.SampleRate;
		public int Channels => _file.Channels;

		public int Read(float[] buffer)
		{
			return _file.ReadSamples(buffer, 0, buffer.Length);
		}

		public void Dispose()
		{
			_file.Dispose();
			_stream.Dispose();
		}
	}
}

/// <summary>
/// A plain PCM WAV as a source. Entirely in memory.
/// </summary>
internal sealed class WavSource : IPcmSource
{
	private readonly byte[] _data;
	private readonly int _bits;
	private int _at;

	private WavSource(byte[] data, int sampleRate, int channels, int bits)
	{
		_data = data;
		_bits = bits;
		SampleRate = sampleRate;
		Channels = channels;
	}

	public int SampleRate { get; }
	public int Channels { get; }

	public static WavSource Read(Stream stream)
	{
		// The whole input is read and then disposed, so the source keeps only bytes.
		using var memory = new MemoryStream();
		stream.CopyTo(memory);
		stream.Dispose();

		var bytes = memory.ToArray();

		// Needs "RIFF", a 4-byte size, then "WAVE".
		if (bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8))
		{
			throw new InvalidDataException("Not a WAV file.");
		}

		var rate = 0;
		var channels = 0;
		var bits = 0;

		var at = 12;

		// Each chunk has an 8-byte header: a 4-byte id, then a little-endian size.
		while (at + 8 <= bytes.Length)
		{
			var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4));
			var body = at + 8;

			if (bytes.AsSpan(at, 4).SequenceEqual("fmt "u8) && size >= 16 && body + 16 <= bytes.Length)
			{
				// Format tag 1 is plain PCM; any other tag is refused.
				if (BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body)) != 0x0001)
				{
					throw new InvalidDataException("Only plain PCM WAV files are played.");
				}

				// Reads channels at offset 2, sample rate at offset 4, and bits per sample at
				// offset 14 of the fmt body.
				channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body + 2));
				rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(body + 4));
				bits = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body + 14));
			}
			else if (bytes.AsSpan(at, 4).SequenceEqual("data"u8) && channels is 1 or 2 && (bits == 8 || bits == 16) && rate > 0)
			{
				// The size is clamped to what the file holds: a header claiming 1000 bytes with
				// 600 left gives 600.
				return new WavSource(bytes.AsSpan(body, Math.Min(size, bytes.Length - body)).ToArray(), rate, channels, bits);
			}

			// Chunks are padded to even length: a size of 13 puts the next chunk at body + 14.
			at = body + size + (size % 2);
		}

		throw new InvalidDataException("WAV file without plain 8- or 16-bit PCM data.");
	}

	public int Read(float[] buffer)
	{
		var filled = 0;
		var width = _bits / 8;

		// A trailing partial sample is never read.
		while (filled < buffer.Length && _at + width <= _data.Length)
		{
			// 8-bit WAV is unsigned and centred on 128: 0 gives -1, 128 gives 0.
			buffer[filled++] = _bits == 16
				? BinaryPrimitives.ReadInt16LittleEndian(_data.AsSpan(_at)) / 32768f
				: (_data[_at] - 128) / 128f;

			_at += width;
		}

		return filled;
	}

	/// <summary>
	/// Nothing to release, since Read already disposed the input stream.
	/// </summary>
	public void Dispose()
	{
	}
}
