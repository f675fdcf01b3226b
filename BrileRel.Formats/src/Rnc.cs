/*
 * Inflates RNC1 packed data. Decompress checks the 18-byte header and a CRC-16 of the packed
 * bytes, then walks them with one BitReader that feeds three HuffmanTable instances, which are
 * rebuilt for every block. Literal runs are copied straight from the packed bytes at the reader's
 * Position, and Resync then realigns the bit buffer, so byte copies and bit reads share one
 * cursor. Decoded distances and lengths drive back-references into the output already written. A
 * CRC over the finished output ends the call.
 */
using System.Buffers.Binary;

namespace BrileRel.Formats;

/// <summary>
/// RNC packed files (Huffman + LZ, with the "RNC\x01" signature).
/// </summary>
public static class Rnc
{
    /// <summary>RNC1 header size in bytes.</summary>
    public const int HeaderSize = 18;

    /// <summary>
    /// Matched against the first four bytes read big-endian, so the constant's highest byte is the
    /// file's first byte.
    /// </summary>
    private const uint Signature = 0x524E_4301; // "RNC\x01"

    /// <summary>
    /// Whether the data carries the RNC header.
    /// </summary>
    public static bool IsCompressed(ReadOnlySpan<byte> data) =>
        data.Length >= HeaderSize
        && BinaryPrimitives.ReadUInt32BigEndian(data) == Signature;

    /// <summary>
    /// The same bytes inflated when they carry the RNC header, unchanged
    /// otherwise.
    /// </summary>
    public static byte[] DecompressIfNeeded(byte[] data) =>
        IsCompressed(data) ? Decompress(data) : data;

    /// <summary>
    /// Inflates an RNC1 file.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> input)
    {
        if (!IsCompressed(input))
            throw new InvalidDataException("Data does not start with an RNC header.");
        // Header fields are big-endian at fixed offsets; bytes 16 and 17 are not read here.
        var unpackedLength = BinaryPrimitives.ReadUInt32BigEndian(input[4..]);
        var packedLength = BinaryPrimitives.ReadUInt32BigEndian(input[8..]);
        var unpackedCrc = BinaryPrimitives.ReadUInt16BigEndian(input[12..]);
        var packedCrc = BinaryPrimitives.ReadUInt16BigEndian(input[14..]);
        // IsCompressed already guaranteed at least 18 bytes, so the right side is never negative;
        // the uint-int comparison is promoted to long, so an oversized declared length fails here
        // too.
        if (packedLength > input.Length - HeaderSize)
            throw new InvalidDataException(
                $"RNC data is truncated: header declares {packedLength} packed bytes, "
                + $"{input.Length - HeaderSize} present.");
        // Checked before the int casts below, which would otherwise wrap for values above
        // int.MaxValue.
        if (unpackedLength > Array.MaxLength)
            throw new InvalidDataException($"RNC unpacked size {unpackedLength} is too large.");

        var packed = input.Slice(HeaderSize, (int)packedLength);
        // The packed CRC is verified before any decoding, so a damaged stream fails with a
        // checksum error rather than a bounds error.
        if (Crc(packed) != packedCrc)
            throw new InvalidDataException("RNC packed data checksum mismatch.");

        var unpacked = new byte[(int)unpackedLength];
        Span<byte> output = unpacked;
        var bits = new BitReader(packed);
        var rawTable = new HuffmanTable();
        var distanceTable = new HuffmanTable();
        var countTable = new HuffmanTable();
        var outPosition = 0;

        // Two skipped bits come first. Then each block holds three code
        // tables (literal run lengths, match distances, match lengths) and a
        // chunk count. Blocks repeat until the output is complete.
        bits.Advance(2);
        while (outPosition < output.Length)
        {
            rawTable.Read(ref bits);
            distanceTable.Read(ref bits);
            countTable.Read(ref bits);
            // Chunk count for this block; the last chunk carries literals only, because the loop
            // breaks before its back-reference.
            var chunks = (int)bits.Read(0xFFFF, 16);

            while (true)
            {
                var rawCount = rawTable.Decode(ref bits);
                if (rawCount > 0)
                {
                    // The direct copy must fit both the remaining output and the packed bytes left
                    // from Position.
                    if (rawCount > output.Length - outPosition || rawCount > packed.Length - bits.Position)
                        throw Corrupt("literal run exceeds the data bounds");
                    // Literals start at the word last loaded into the bit buffer; Resync below
                    // drops those 16 buffered bits and loads the word after the run.
                    packed.Slice(bits.Position, rawCount).CopyTo(output[outPosition..]);
                    outPosition += rawCount;
                    bits.Position += rawCount;
                    bits.Resync();
                }
                // A chunk count of 0 or 1 ends the block after its first literal run.
                if (--chunks <= 0)
                    break;

                // Stored values are offsets: distance code 0 means the previous byte, and length
                // code 0 means two bytes. Example: distance code 0 with length code 1 repeats the
                // last byte three times.
                var distance = distanceTable.Decode(ref bits) + 1;
                var countCode = countTable.Decode(ref bits) + 2;
                // A distance above outPosition would read before the start of the output.
                if (distance > outPosition || countCode > output.Length - outPosition)
                    throw Corrupt("back-reference exceeds the data bounds");
                // Overlapping copies are LZ by design: each byte reads the
                // byte just written.
                for (var i = 0; i < countCode; i++)
                {
                    output[outPosition] = output[outPosition - distance];
                    outPosition++;
                }
            }
        }
        if (Crc(output) != unpackedCrc)
            throw new InvalidDataException("RNC unpacked data checksum mismatch.");
        return unpacked;
    }

    /// <summary>
    /// Table-driven reflected CRC-16 that starts at zero and has no final XOR. Each byte is XORed
    /// into the low byte, which then indexes the table while the register shifts right by 8.
    /// </summary>
    internal static ushort Crc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        foreach (var value in data)
        {
            crc ^= value;
            crc = (ushort)((crc >> 8) ^ CrcTable[crc & 0xFF]);
        }
        return crc;
    }

    private static readonly ushort[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Each entry is its index after eight right shifts, XORing 0xA001 whenever a 1 bit falls out.
    /// </summary>
    private static ushort[] BuildCrcTable()
    {
        var table = new ushort[256];
        for (var index = 0; index < table.Length; index++)
        {
            var value = (uint)index;
            for (var bit = 0; bit < 8; bit++)
                value = (value & 1) != 0
                    ? (value >> 1) ^ 0xA001 // reflect(0x8005)
                    : value >> 1;
            table[index] = (ushort)value;
        }
        return table;
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so call sites write throw Corrupt(...).
    /// </summary>
    private static InvalidDataException Corrupt(string detail) =>
        new($"RNC data is corrupt: {detail}.");

    /// <summary>
    /// LSB-first bit stream. It loads the next 16-bit word whenever fewer
    /// than 16 bits are buffered.
    /// </summary>
    private ref struct BitReader
    {
        private readonly ReadOnlySpan<byte> _data;
        /// <summary>
        /// Unconsumed bits, lowest first; _count says how many are valid.
        /// </summary>
        private uint _buffer;
        private int _count;

        public BitReader(ReadOnlySpan<byte> data)
        {
            _data = data;
            // With fewer than two bytes the buffer takes what exists; _count is still set to 16,
            // so the first nonzero Advance loads from offset 2.
            _buffer = data.Length switch
            {
                0 => 0,
                1 => data[0],
                _ => BinaryPrimitives.ReadUInt16LittleEndian(data),
            };
            _count = 16;
            Position = 0;
        }

        /// <summary>
        /// Data offset of the word last loaded into the buffer.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Reads without consuming; a mask of n low one bits returns the next n bits.
        /// </summary>
        public readonly uint Peek(uint mask) => _buffer & mask;

        public void Advance(int count)
        {
            // Only 16 bits are guaranteed after each refill, so wider fields are rejected,
            // including Huffman values whose extra-bit count exceeds 16.
            if (count is < 0 or > 16)
                throw Corrupt("bit field wider than 16 bits");
            _buffer >>= count;
            _count -= count;
            // Refilling below 16 keeps 16 bits ready while data remains; past the end nothing is
            // added and zero bits shift in.
            if (_count < 16)
            {
                Position += 2;
                Load(Position + 1 < _data.Length);
            }
        }

        public uint Read(uint mask, int count)
        {
            var value = Peek(mask);
            Advance(count);
            return value;
        }

        /// <summary>
        /// Realigns the buffer after literal bytes were read directly from
        /// the data.
        /// </summary>
        public void Resync()
        {
            // The top 16 buffered bits came from the word at the old Position, which held literal
            // bytes, so only the lower bits are kept.
            _count = Math.Max(_count - 16, 0);
            _buffer &= (1u << _count) - 1;
            Load(Position + 1 < _data.Length);
        }

        private void Load(bool wholeWord)
        {
            // A lone trailing byte fills the low half of the word; with no byte left, nothing is
            // added and _count is unchanged.
            if (wholeWord)
            {
                _buffer |= (uint)BinaryPrimitives.ReadUInt16LittleEndian(_data[Position..]) << _count;
                _count += 16;
            }
            else if (Position >= 0 && Position < _data.Length)
            {
                _buffer |= (uint)_data[Position] << _count;
                _count += 16;
            }
        }
    }

    private sealed class HuffmanTable
    {
        /// <summary>
        /// Sized for the 5-bit symbol count, at most 31 entries.
        /// </summary>
        private readonly uint[] _codes = new uint[32];
        private readonly int[] _lengths = new int[32];
        private readonly int[] _values = new int[32];
        private int _count;

        public void Read(ref BitReader bits)
        {
            // Symbol count; zero returns at once and leaves the previous block's codes in place.
            var codeCount = (int)bits.Read(0x1F, 5);
            if (codeCount == 0)
                return;

            Span<int> codeLengths = stackalloc int[codeCount];
            var maxLength = 1;
            for (var i = 0; i < codeCount; i++)
            {
                // A length of 0 gives the symbol no code, since assignment starts at length 1.
                codeLengths[i] = (int)bits.Read(0x0F, 4);
                maxLength = Math.Max(maxLength, codeLengths[i]);
            }

            // Canonical codes in increasing bit-length order. Each code is
            // stored mirrored, because the stream is read most-significant
            // bit first against an LSB-first buffer.
            uint code = 0;
            var fill = 0;
            // Example: lengths 1, 2, 2 for symbols 0, 1, 2 give codes 0, 10 and 11, stored
            // mirrored as 0, 01 and 11.
            for (var length = 1; length <= maxLength; length++)
            {
                for (var value = 0; value < codeCount; value++)
                {
                    if (codeLengths[value] != length)
                        continue;
                    _codes[fill] = Mirror(code, length);
                    _lengths[fill] = length;
                    _values[fill] = value;
                    code++;
                    fill++;
                }
                // Moving to the next length appends a zero bit to the running code, as canonical
                // assignment requires.
                code <<= 1;
            }
            _count = fill;
        }

        public int Decode(ref BitReader bits)
        {
            for (var i = 0; i < _count; i++)
            {
                // Linear scan comparing the buffer's low bits with each stored code, shortest
                // codes first.
                if (bits.Peek((1u << _lengths[i]) - 1) != _codes[i])
                    continue;
                bits.Advance(_lengths[i]);
                var value = _values[i];
                // Symbols 0 and 1 are literal values; symbol v from 2 up is a v-bit number whose
                // top bit is implied and whose lower v-1 bits follow. Example: symbol 3 reads 2
                // bits and yields 4 to 7.
                if (value < 2)
                    return value;
                var bit = 1u << (value - 1);
                return (int)(bit | bits.Read(bit - 1, value - 1));
            }
            // Reached by a bit pattern matching no code, including any lookup in an empty table.
            throw Corrupt("invalid Huffman code");
        }

        private static uint Mirror(uint value, int bitCount)
        {
            // Swaps each outer and inner bit pair when they differ, by XORing both. Example: 110
            // over three bits becomes 011.
            for (uint high = 1u << (bitCount - 1), low = 1; high > low; high >>= 1, low <<= 1)
            {
                var mask = high | low;
                var masked = value & mask;
                if (masked != 0 && masked != mask)
                    value ^= mask;
            }
            return value;
        }
    }
}
