/*
 * Decodes a FLAC stream into interleaved floats between -1 and 1. The constructor checks the
 * marker and walks the metadata blocks, keeping rate, channel count and bit depth from STREAMINFO
 * and skipping every other block. Read copies from the current decoded frame and calls DecodeFrame
 * when that frame is used up. A frame is parsed header first, then one subframe per coded channel
 * through constant, verbatim, fixed or LPC prediction with Rice-coded residuals, and is finally
 * decorrelated and scaled. All bit access goes through the nested BitReader, which pulls bytes
 * from the stream on demand.
 */
using System;
using System.IO;
using System.Linq;

namespace BrileRel.Client.Audio;

// A FLAC decoder (RFC 9639) that yields interleaved float samples.
internal sealed partial class FlacDecoder : IPcmSource
{
    // The frame header's sample rate codes 0 to 11.
    private static readonly int[] SampleRates = [0, 88200, 176400, 192000, 8000, 16000, 22050, 24000, 32000, 44100, 48000, 96000];

    // The frame header's sample size codes.
    private static readonly int[] SampleSizes = [0, 8, 12, 0, 16, 20, 24, 32];

    private readonly BitReader _bits;
    private readonly Stream _stream;
    /// <summary>
    /// Ranges from 1 to 32 and is used when a frame header's sample size code is 0.
    /// </summary>
    private readonly int _streamBitsPerSample;  // STREAMINFO's, field plus one

    // The current frame, interleaved, and its decoded channels.
    private float[] _decoded = [];
    private int _decodedAt;
    /// <summary>
    /// Reused between frames while the subframe count stays the same and each array is long enough.
    /// </summary>
    private long[][] _channels = [];

    public FlacDecoder(Stream stream)
    {
        _stream = stream;
        _bits = new BitReader(stream);
        if (_bits.Read(32) != 0x664C6143)  // "fLaC"
            throw new InvalidDataException("Not a FLAC stream (no fLaC marker).");
        // Blocks are read until one has its last-block flag set. Each block states its own length,
        // so blocks other than STREAMINFO are skipped whole.
        bool last = false;
        bool found = false;
        while (!last)
        {
            // One metadata block header (RFC 9639 8.1).
            last = _bits.Read(1) == 1;
            int type = (int)_bits.Read(7);
            int length = (int)_bits.Read(24);
            if (type == 0)  // STREAMINFO (RFC 9639 8.2)
            {
                _bits.Read(16); _bits.Read(16);  // block size extremes
                _bits.Read(24); _bits.Read(24);  // frame byte extremes
                SampleRate = (int)_bits.Read(20);
                Channels = (int)_bits.Read(3) + 1;
                _streamBitsPerSample = (int)_bits.Read(5) + 1;
                // The total sample count, read past.
                _bits.Read(36);
                _bits.Skip(128);  // MD5 signature
                found = true;
            }
            else
                _bits.Skip(length * 8L);
        }
        // Rate, channels and bit depth come only from STREAMINFO, so a stream without it is
        // refused.
        if (!found)
            throw new InvalidDataException("A FLAC stream without STREAMINFO.");
    }

    public int SampleRate { get; }
    public int Channels { get; }

    /// <summary>
    /// Returns fewer than buffer.Length only when the stream has ended, and 0 once nothing is left.
    /// A frame can span several calls because _decodedAt remembers where copying stopped.
    /// </summary>
    public int Read(float[] buffer)
    {
        int filled = 0;
        while (filled < buffer.Length)
        {
            if (_decodedAt >= _decoded.Length && !DecodeFrame())
                break;
            int span = Math.Min(buffer.Length - filled, _decoded.Length - _decodedAt);
            System.Array.Copy(_decoded, _decodedAt, buffer, filled, span);
            _decodedAt += span;
            filled += span;
        }
        return filled;
    }

    public void Dispose() => _stream.Dispose();

    private bool DecodeFrame()
    {
        // Frames start on a byte boundary, so any padding bits left after the previous frame are
        // dropped first.
        _bits.AlignToByte();
        // The stream ends where no further frame starts. A frame without its sync code is an error.
        if (_bits.AtEnd || _bits.TryRead(14) is not { } sync)
            return false;
        // The 14-bit sync code is 0x3FFE. If the stream stops partway through it, TryRead returns
        // null and this counts as the end of the stream.
        if (sync != 0b11_1111_1111_1110)
            throw new InvalidDataException("Lost the FLAC frame sync.");
        _bits.Read(1);  // reserved
        _bits.Read(1);  // blocking strategy
        int blockCode = (int)_bits.Read(4);
        int rateCode = (int)_bits.Read(4);
        int channelCode = (int)_bits.Read(4);
        int sizeCode = (int)_bits.Read(3);
        _bits.Read(1);  // reserved
        ReadCodedNumber();  // frame number
        // Code 3 gives 576 << 1 = 1152, and code 12 gives 256 << 4 = 4096. Codes 6 and 7 take
        // their size from bits placed after the coded number, which is why that number is read
        // first.
        int blockSize = blockCode switch
        {
            0 => throw new InvalidDataException("A reserved FLAC block size."),
            1 => 192,
            >= 2 and <= 5 => 576 << (blockCode - 2),
            6 => (int)_bits.Read(8) + 1,
            7 => (int)_bits.Read(16) + 1,
            _ => 256 << (blockCode - 8),
        };
        // A sample rate given after the header is skipped.
        switch (rateCode)
        {
            case 12: _bits.Read(8); break;   // kHz
            case 13: case 14: _bits.Read(16); break;  // Hz, / 10
            // A frame never changes SampleRate; the STREAMINFO value stays in use.
            case 15: throw new InvalidDataException("An invalid FLAC sample rate.");
        }
        _bits.Read(8);  // CRC-8
        // Size code 0 defers to STREAMINFO. Code 3 maps to 0 in SampleSizes and is refused below
        // as reserved.
        int bitsPerSample = sizeCode == 0 ? _streamBitsPerSample : SampleSizes[sizeCode];
        if (bitsPerSample == 0 || channelCode > 0b1010)
            throw new InvalidDataException("A reserved FLAC sample size or channel assignment.");
        // Codes 0 to 7 mean 1 to 8 independent channels. Codes 8 to 10 always mean two coded
        // channels.
        int subframes = channelCode < 8 ? channelCode + 1 : 2;

        if (_channels.Length != subframes || _channels[0].Length < blockSize)
            _channels = [.. Enumerable.Range(0, subframes).Select(_ => new long[Math.Max(blockSize, 4096)])];
        for (int ch = 0; ch < subframes; ch++)
        {
            // RFC 9639 table 17: a side channel is coded one bit wider.
            bool sided = (channelCode == 0b1000 && ch == 1)
                || (channelCode == 0b1001 && ch == 0)
                || channelCode == 0b1010 && ch == 1;
            DecodeSubframe(_channels[ch], blockSize, bitsPerSample + (sided ? 1 : 0));
        }
        _bits.AlignToByte();
        _bits.Read(16);  // CRC-16

        // Decorrelation needs both subframes decoded, so it runs only after the whole frame has
        // been read.
        Decorrelate(channelCode, blockSize);
        // For 16-bit audio the scale is 1/32768, so a sample of 16384 becomes 0.5.
        float scale = 1f / (1L << (bitsPerSample - 1));
        int decodedChannels = Math.Min(subframes, Channels);
        if (_decoded.Length != blockSize * Channels)
            _decoded = new float[blockSize * Channels];
        for (int sample = 0; sample < blockSize; sample++)
        {
            for (int ch = 0; ch < Channels; ch++)
                _decoded[sample * Channels + ch] = _channels[Math.Min(ch, decodedChannels - 1)][sample] * scale;
        }
        _decodedAt = 0;
        return true;
    }

    // The coded frame or sample number (RFC 9639 9.1.5). It is read past and not kept.
    private void ReadCodedNumber()
    {
        int first = (int)_bits.Read(8);
        // The leading byte's high bits give the count of continuation bytes: 0xC5 is below 0xE0
        // and gives 1, and 0xFE gives 6.
        int extra = first < 0x80 ? 0 : first < 0xE0 ? 1 : first < 0xF0 ? 2 : first < 0xF8 ? 3 : first < 0xFC ? 4 : first < 0xFE ? 5 : 6;
        for (int i = 0; i < extra; i++)
            _bits.Read(8);
    }

    // One subframe (RFC 9639 9.2): constant, verbatim, fixed or LPC, with any wasted bits restored.
    private void DecodeSubframe(long[] samples, int blockSize, int bitsPerSample)
    {
        if (_bits.Read(1) != 0)
            throw new InvalidDataException("A FLAC subframe without its zero bit.");
        int type = (int)_bits.Read(6);
        int wasted = 0;
        // Wasted bits are coded in unary after a flag bit of 1. Flag then 1 gives 1, and each 0
        // before the closing 1 adds one, so the bits 1, 0, 1 give 2.
        if (_bits.Read(1) == 1)
        {
            wasted = 1;
            while (_bits.Read(1) == 0)
                wasted++;
            // The subframe is coded at the reduced width, and the samples are shifted back left at
            // the end.
            bitsPerSample -= wasted;
        }
        switch (type)
        {
            case 0:
                Array.Fill(samples, _bits.ReadSigned(bitsPerSample), 0, blockSize);
                break;
            case 1:
                for (int i = 0; i < blockSize; i++)
                    samples[i] = _bits.ReadSigned(bitsPerSample);
                break;
            case >= 8 and <= 12:
                DecodeFixed(samples, blockSize, bitsPerSample, type - 8);
                break;
            case >= 32:
                // Types 32 to 63 give LPC orders 1 to 32. Types 2 to 7 and 13 to 31 fall to the
                // reserved case.
                DecodeLpc(samples, blockSize, bitsPerSample, type - 31);
                break;
            default:
                throw new InvalidDataException($"A reserved FLAC subframe type {type}.");
        }
        if (wasted > 0)
        {
            for (int i = 0; i < blockSize; i++)
                samples[i] <<= wasted;
        }
    }

    // A fixed predictor of order 0 to 4 (RFC 9639 9.2.5).
    private void DecodeFixed(long[] samples, int blockSize, int bitsPerSample, int order)
    {
        for (int i = 0; i < order; i++)
            samples[i] = _bits.ReadSigned(bitsPerSample);
        // Residuals go straight into samples from index order onward. The loop below then adds the
        // prediction in place.
        DecodeResidual(samples, blockSize, order);
        for (int i = order; i < blockSize; i++)
        {
            // Each prediction uses samples already rebuilt earlier in this loop. For order 2 with
            // samples[i-1] = 10 and samples[i-2] = 7, the prediction is 2*10 - 7 = 13, so a
            // residual of -1 yields 12.
            samples[i] += order switch
            {
                0 => 0,
                1 => samples[i - 1],
                2 => 2 * samples[i - 1] - samples[i - 2],
                3 => 3 * samples[i - 1] - 3 * samples[i - 2] + samples[i - 3],
                _ => 4 * samples[i - 1] - 6 * samples[i - 2] + 4 * samples[i - 3] - samples[i - 4],
            };
        }
    }

    // The Rice-coded residual (RFC 9639 9.2.7), written after the warm-up samples.
    private void DecodeResidual(long[] samples, int blockSize, int order)
    {
        int method = (int)_bits.Read(2);
        if (method > 1)
            throw new InvalidDataException("A reserved FLAC residual coding method.");
        // Method 0 uses 4-bit Rice parameters with escape 15. Method 1 uses 5-bit parameters with
        // escape 31.
        int parameterBits = method == 0 ? 4 : 5;
        int escape = (1 << parameterBits) - 1;
        int partitionOrder = (int)_bits.Read(4);
        int partitions = 1 << partitionOrder;
        // A 4096-sample block with partition order 2 has 4 partitions of 1024. The first partition
        // holds 1024 minus the predictor order, because the warm-up samples fill its start.
        int partitionSize = blockSize >> partitionOrder;
        int at = order;
        for (int partition = 0; partition < partitions; partition++)
        {
            int count = partition == 0 ? partitionSize - order : partitionSize;
            int parameter = (int)_bits.Read(parameterBits);
            if (parameter == escape)
            {
                // An escaped partition stores raw signed values of the given width, and a width of
                // 0 means every value is 0.
                int bits = (int)_bits.Read(5);
                for (int i = 0; i < count; i++)
                    samples[at++] = bits == 0 ? 0 : _bits.ReadSigned(bits);
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    long quotient = 0;
                    while (_bits.Read(1) == 0)
                        quotient++;
                    // The quotient counts the zeros before a closing 1, and the low parameter bits
                    // follow. With parameter 2, the bits 0 1 1 0 give quotient 1 and low bits 2,
                    // so folded is 6.
                    long folded = quotient << parameter | (long)(parameter == 0 ? 0 : _bits.Read(parameter));
                    // Even folded values map to non-negative numbers and odd ones to negative
                    // numbers, so 6 gives 3 and 5 gives -3.
                    samples[at++] = (folded >> 1) ^ -(folded & 1);
                }
            }
        }
    }

    // Turns left/side, right/side and mid/side back into left and right (RFC 9639 9.1.3).
    private void Decorrelate(int assignment, int blockSize)
    {
        if (assignment < 8)
            return;
        long[] first = _channels[0];
        long[] second = _channels[1];
        for (int i = 0; i < blockSize; i++)
        {
            switch (assignment)
            {
                case 8:  // left/side
                    // Right is left minus side.
                    second[i] = first[i] - second[i];
                    break;
                case 9:  // right/side
                    // The first channel holds side here, so adding right gives left.
                    first[i] += second[i];
                    break;
                default:  // mid/side
                    long side = second[i];
                    // The shift restores the low bit that mid lost when it was coded. Mid 5 and
                    // side 3 give 11, then left is (11+3)>>1 = 7 and right is (11-3)>>1 = 4.
                    long mid = first[i] << 1 | side & 1;
                    first[i] = mid + side >> 1;
                    second[i] = mid - side >> 1;
                    break;
            }
        }
    }

    // A bit reader over the stream, most significant bit first.
    private sealed class BitReader(Stream stream)
    {
        private readonly Stream _stream = stream;
        private readonly byte[] _buffer = new byte[65536];
        private int _length, _position;
        /// <summary>
        /// Fill runs only when the count is zero, so at most 8 valid bits are held. Older bits left
        /// above them are masked off when read.
        /// </summary>
        private ulong _cache;   // the bits not yet consumed, right-aligned
        private int _cached;    // their number

        public bool AtEnd => _cached == 0 && !Fill();

        // Whole frames only: the decoder checks AtEnd before reading one.
        public ulong Read(int count) => TryRead(count)
            ?? throw new InvalidDataException("The FLAC stream ends in the middle of a frame.");

        /// <summary>
        /// Null means the stream ended before count bits were read. Any bits taken before that
        /// point stay consumed.
        /// </summary>
        public ulong? TryRead(int count)
        {
            ulong value = 0;
            while (count > 0)
            {
                if (_cached == 0 && !Fill())
                    return null;
                int take = Math.Min(count, _cached);
                // Takes the top take bits of what is cached: with the 5 cached bits 10110 and take
                // 3, the result is 101.
                ulong bits = (_cache >> (_cached - take)) & ((1UL << take) - 1);
                value = (value << take) | bits;
                _cached -= take;
                count -= take;
            }
            return value;
        }

        public long ReadSigned(int count)
        {
            long value = (long)Read(count);
            // Sign-extends from the top bit read, so count 4 and raw bits 1110 give -2.
            return count == 64 ? value : (value << (64 - count)) >> (64 - count);
        }

        public void Skip(long bits)
        {
            while (bits > 0)
            {
                int chunk = (int)Math.Min(bits, 32);
                Read(chunk);
                bits -= chunk;
            }
        }

        /// <summary>
        /// At most one byte's bits are cached, so this drops the rest of a partly read byte: 5
        /// cached bits become 0, while 8 untouched bits stay.
        /// </summary>
        public void AlignToByte() => _cached -= _cached % 8;

        private bool Fill()
        {
            if (_position >= _length)
            {
                // A read that returns 0 means the stream has ended.
                _length = _stream.Read(_buffer, 0, _buffer.Length);
                _position = 0;
                if (_length <= 0)
                {
                    _length = 0;
                    return false;
                }
            }
            _cache = (_cache << 8) | _buffer[_position++];
            _cached += 8;
            return true;
        }
    }
}
