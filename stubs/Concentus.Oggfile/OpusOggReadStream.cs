// Stands in for OpusOggReadStream of the Concentus.Oggfile package, which the package registry
// does not serve: the Ogg Opus reader the client's PcmSources uses, on Concentus's own decoder.
// It reads one logical stream (RFC 3533 pages, RFC 7845 OpusHead and OpusTags), drops the
// header's pre-skip and trims the end to the last page's granule position.
using System.Buffers.Binary;

namespace Concentus.Oggfile;

/// <summary>Decodes the packets of an Ogg Opus stream one at a time.</summary>
public sealed class OpusOggReadStream
{
    /// <summary>120 ms at 48 kHz, the longest an Opus packet lasts.</summary>
    private const int MaxFrames = 5760;

    private readonly IOpusDecoder _decoder;
    private readonly Stream _stream;
    private readonly short[] _output;
    private readonly Queue<byte[]> _packets = new();
    // A packet whose last segment is on a later page.
    private readonly MemoryStream _partial = new();
    private bool _ended;
    private int _preSkip;
    private long _decoded;
    private long _endGranule = -1;

    /// <summary>Reads the stream's headers; the packets are read as they are decoded.</summary>
    public OpusOggReadStream(IOpusDecoder decoder, Stream stream)
    {
        _decoder = decoder;
        _stream = stream;
        _output = new short[MaxFrames * decoder.NumChannels];
        Fill();
        if (_packets.Count == 0 || !_packets.Peek().AsSpan().StartsWith("OpusHead"u8))
            throw new InvalidDataException("Not an Ogg Opus stream.");
        _preSkip = BinaryPrimitives.ReadUInt16LittleEndian(_packets.Dequeue().AsSpan(10));
        // The comment header carries nothing to play.
        Fill();
        if (_packets.Count > 0)
            _packets.Dequeue();
    }

    /// <summary>Whether another audio packet waits.</summary>
    public bool HasNextPacket
    {
        get
        {
            Fill();
            return _packets.Count > 0;
        }
    }

    /// <summary>Why the last packet gave nothing; null when it decoded.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// The next packet's samples, interleaved; null at the end or when it cannot be decoded
    /// (<see cref="LastError"/> says why).
    /// </summary>
    public short[]? DecodeNextPacket()
    {
        if (!HasNextPacket)
            return null;
        int frames;
        try
        {
            frames = _decoder.Decode(_packets.Dequeue(), _output, MaxFrames);
        }
        catch (OpusException exception)
        {
            LastError = exception.Message;
            return null;
        }
        LastError = null;
        long start = _decoded;
        _decoded += frames;
        // The first pre-skip samples are the decoder's warm-up; past the final granule is padding.
        long from = Math.Max(start, _preSkip);
        long to = _endGranule >= 0 ? Math.Min(_decoded, _endGranule) : _decoded;
        int channels = _decoder.NumChannels;
        return to <= from
            ? []
            : _output.AsSpan((int)(from - start) * channels, (int)(to - from) * channels).ToArray();
    }

    /// <summary>Reads pages until a packet is whole or the stream ends.</summary>
    private void Fill()
    {
        while (_packets.Count == 0 && !_ended)
            _ended = !ReadPage();
    }

    private bool ReadPage()
    {
        var header = new byte[27];
        if (_stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
            return false;
        if (!header.AsSpan(0, 4).SequenceEqual("OggS"u8))
            throw new InvalidDataException("Lost the Ogg page sync.");
        var lacing = new byte[header[26]];
        _stream.ReadExactly(lacing);
        var body = new byte[lacing.Sum(size => size)];
        _stream.ReadExactly(body);
        var at = 0;
        foreach (var size in lacing)
        {
            _partial.Write(body, at, size);
            at += size;
            // A segment shorter than 255 bytes ends its packet.
            if (size < 255)
            {
                _packets.Enqueue(_partial.ToArray());
                _partial.SetLength(0);
            }
        }
        // The end-of-stream page's granule position counts every sample, pre-skip included.
        if ((header[5] & 4) != 0)
            _endGranule = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(6));
        return true;
    }
}
