/*
 * Decodes a Smacker movie one frame at a time into palette indices, an RGB palette and per-track
 * audio. The constructor reads four big Huffman trees from the movie's tree section. Each Next
 * call slices that frame's chunk, applies any palette changes, decodes each flagged audio track
 * and then decodes the video blocks. The pixel and palette buffers carry over from frame to frame,
 * so frames must be decoded in sequence. BitReader feeds both tree kinds: a SmallTree yields
 * bytes, and a BigTree builds its 16-bit leaves from two SmallTrees.
 */
using System.Buffers.Binary;

namespace BrileRel.Formats;

/// <summary>Decodes Smacker video frames to indexed pixels, together with each frame's palette and audio.</summary>
public sealed class SmackerDecoder
{
    /// <summary>
    /// Bits 2 to 7 of a type value index this 64-entry table, so any six-bit index is in range.
    /// Indices 0 to 58 give runs of 1 to 59 blocks, and indices 59 to 63 give 128, 256, 512, 1024
    /// and 2048 blocks; index 60, for example, means 256 blocks.
    /// </summary>
    private static readonly int[] RunLengths = [.. Enumerable.Range(1, 59), 128, 256, 512, 1024, 2048];

    private readonly SmackerMovie _movie;
    /// <summary>
    /// One palette index per pixel, row-major, kept between frames so that repeated blocks show the
    /// previous frame's pixels.
    /// </summary>
    private readonly byte[] _pixels;
    /// <summary>
    /// 256 RGB triples, kept between frames because palette chunks edit the previous palette rather
    /// than replace it.
    /// </summary>
    private readonly byte[] _palette = new byte[768];
    private readonly BigTree _mmap;
    private readonly BigTree _mclr;
    private readonly BigTree _full;
    private readonly BigTree _type;
    private int _next;

    public SmackerDecoder(SmackerMovie movie)
    {
        _movie = movie;
        _pixels = new byte[movie.Width * movie.Height];
        // The trees are read in a fixed stream order: mmap, mclr, full, then type.
        var reader = new BitReader(movie.Data[movie.TreesOffset..(movie.TreesOffset + movie.TreesSize)].ToArray());
        _mmap = BigTree.Read(ref reader);
        _mclr = BigTree.Read(ref reader);
        _full = BigTree.Read(ref reader);
        _type = BigTree.Read(ref reader);
    }

    public int Position => _next;
    public bool IsFinished => _next >= _movie.FrameCount;

    /// <summary>Decodes the next frame in sequence, starting with frame zero.</summary>
    public SmackerFrame Next()
    {
        if (IsFinished)
            throw new InvalidOperationException("The movie has no more frames.");

        // Flag bit 0 marks a palette chunk, and bits 1 to 7 mark audio tracks 0 to 6.
        var (offset, size, flags) = _movie.Frame(_next++);
        var chunk = _movie.Data.Slice(offset, size);
        var cursor = 0;

        if ((flags & 0x01) != 0)
        {
            // The palette chunk's first byte is its total length in units of four bytes, counting
            // that byte itself; a value of 3 means 12 bytes, 11 of them palette data.
            var length = chunk[0] * 4;
            ReadPalette(chunk.Slice(1, Math.Max(0, length - 1)));
            cursor = length;
        }

        var audio = new Dictionary<int, byte[]>();
        for (var track = 0; track < 7; track++)
        {
            if ((flags & (0x02 << track)) == 0)
                continue;

            // Each audio chunk starts with a 32-bit length that counts its own four bytes.
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(chunk[cursor..]);
            if (length < 4 || cursor + length > chunk.Length)
                throw new InvalidDataException("Smacker audio chunk out of bounds.");
            // A track the movie declares no audio for is skipped, but its bytes are still stepped
            // over.
            if (_movie.Audio[track] is { } source)
                audio[track] = source.Compressed ? DecodeAudio(chunk.Slice(cursor + 4, length - 4)) : chunk.Slice(cursor + 4, length - 4).ToArray();
            cursor += length;
        }

        DecodeVideo(chunk[cursor..].ToArray());
        // The pixels and palette are returned as copies because this decoder keeps changing its
        // own buffers.
        return new SmackerFrame((byte[])_pixels.Clone(), (byte[])_palette.Clone(), audio);
    }

    private void ReadPalette(ReadOnlySpan<byte> chunk)
    {
        // Copy descriptors read from this snapshot, so they see the old palette even after earlier
        // entries in this chunk have been overwritten.
        var previous = (byte[])_palette.Clone();
        var index = 0;
        var cursor = 0;
        while (index < 256 && cursor < chunk.Length)
        {
            var descriptor = chunk[cursor++];
            if ((descriptor & 0x80) != 0)
            {
                // Skips (low seven bits + 1) entries and leaves them unchanged; 0x83 skips four.
                index += (descriptor & 0x7F) + 1;
            }
            else if ((descriptor & 0x40) != 0)
            {
                // Copies (low six bits + 1) entries from the old palette, starting at the index in
                // the next byte. The copy stops once either index reaches 256.
                var copy = (descriptor & 0x3F) + 1;
                if (cursor >= chunk.Length)
                    break;
                var from = chunk[cursor++];
                for (var i = 0; i < copy && index < 256 && from + i < 256; i++, index++)
                    Array.Copy(previous, (from + i) * 3, _palette, index * 3, 3);
            }
            else if (cursor + 2 <= chunk.Length)
            {
                // Otherwise the descriptor is itself the red value and the next two bytes are
                // green and blue. Entries the chunk never reaches keep their old colours.
                _palette[index * 3] = Expand(descriptor);
                _palette[index * 3 + 1] = Expand(chunk[cursor++]);
                _palette[index * 3 + 2] = Expand(chunk[cursor++]);
                index++;
            }
            else
            {
                break;
            }
        }
    }

    // Palette entries carry six bits per gun, expanded to eight.
    private static byte Expand(byte value)
    {
        var six = value & 0x3F;
        // The top bits are repeated in the low bits so the full range is kept: 0x3F becomes 0xFF
        // and 0x20 becomes 0x82.
        return (byte)((six << 2) | (six >> 4));
    }

    private void DecodeVideo(byte[] data)
    {
        // The trees' recent-value caches start empty for every frame.
        _mmap.ResetCache();
        _mclr.ResetCache();
        _full.ResetCache();
        _type.ResetCache();
        var reader = new BitReader(data);
        var width = _movie.Width;
        // Blocks are 4 by 4, and the width and height are truncated to multiples of four, so
        // leftover edge pixels are never written.
        var blocks = width / 4;
        var total = blocks * (_movie.Height / 4);
        var block = 0;

        while (block < total)
        {
            // The low two bits give the block kind, bits 2 to 7 the run index, and the high byte
            // the fill colour for solid blocks. One type value covers the whole run.
            var type = _type.Decode(ref reader);
            var kind = type & 0x03;
            var run = RunLengths[(type >> 2) & 0x3F];
            var selector = (byte)(type >> 8);
            for (var i = 0; i < run && block < total; i++, block++)
            {
                // The offset is the block row times four pixel rows plus the block column times
                // four. At width 320 there are 80 blocks per row, so block 81 starts at 4*320 + 4
                // = 1284.
                var offset = block / blocks * 4 * width + block % blocks * 4;
                switch (kind)
                {
                    case 0: // two-colour block
                        var colours = _mclr.Decode(ref reader);
                        var map = _mmap.Decode(ref reader);
                        // Bit y*4+x of the map chooses the high-byte colour for that pixel,
                        // otherwise the low-byte colour; a map of 0x000F paints only the top row
                        // in the high colour.
                        var foreground = (byte)(colours >> 8);
                        var background = (byte)colours;
                        for (var y = 0; y < 4; y++)
                        for (var x = 0; x < 4; x++)
                            _pixels[offset + y * width + x] = (map & (1 << (y * 4 + x))) != 0 ? foreground : background;
                        break;
                    case 1: // full colour block
                        for (var y = 0; y < 4; y++)
                        {
                            var row = offset + y * width;
                            // Each row takes two values, the right pair of pixels first; in each
                            // value the low byte is the leftmost pixel of its pair.
                            var right = _full.Decode(ref reader);
                            _pixels[row + 2] = (byte)right;
                            _pixels[row + 3] = (byte)(right >> 8);
                            var left = _full.Decode(ref reader);
                            _pixels[row] = (byte)left;
                            _pixels[row + 1] = (byte)(left >> 8);
                        }
                        break;
                    case 2: // a block repeated from the previous frame
                        // The pixels are left as the previous frame wrote them.
                        break;
                    default: // a block filled with one colour
                        for (var y = 0; y < 4; y++)
                            _pixels.AsSpan(offset + y * width, 4).Fill(selector);
                        break;
                }
            }
        }
    }

    // A flag for sound present, then stereo and 16-bit flags, one tree per channel (two for 16-bit samples, low and high bytes),
    // the first sample of each channel and then deltas, channels interleaved.
    private static byte[] DecodeAudio(ReadOnlySpan<byte> chunk)
    {
        // The first four bytes give the decoded size in bytes, and the output is exactly that
        // long.
        if (chunk.Length < 4)
            return [];
        var declared = (int)BinaryPrimitives.ReadUInt32LittleEndian(chunk);
        var reader = new BitReader(chunk[4..].ToArray());
        // A cleared sound flag yields zero-filled output of the declared size.
        if (!reader.ReadBit())
            return new byte[declared];
        var stereo = reader.ReadBit();
        var sixteen = reader.ReadBit();
        var channels = stereo ? 2 : 1;
        // With 16-bit samples, channel c uses tree 2c for low bytes and tree 2c+1 for high bytes.
        var trees = new SmallTree[channels * (sixteen ? 2 : 1)];
        for (var i = 0; i < trees.Length; i++)
            trees[i] = SmallTree.Read(ref reader);

        var output = new byte[declared];
        var values = new int[channels];
        // The starting samples are read last channel first, and a 16-bit sample reads its high
        // byte before its low byte.
        for (var channel = channels - 1; channel >= 0; channel--)
        {
            if (sixteen)
            {
                var high = reader.ReadBits(8);
                var low = reader.ReadBits(8);
                values[channel] = (short)((high << 8) | low);
            }
            else
            {
                values[channel] = reader.ReadBits(8);
            }
        }

        var bytesPerSample = sixteen ? 2 : 1;
        var at = 0;
        // A sample that would overrun the output is dropped, but the position still advances.
        void Write(int sample)
        {
            if (sixteen)
            {
                if (at + 2 <= output.Length)
                    BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(at), (short)sample);
            }
            else if (at < output.Length)
            {
                output[at] = (byte)sample;
            }
            at += bytesPerSample;
        }

        for (var channel = 0; channel < channels; channel++)
            Write(values[channel]);
        // Decoding continues only while a whole interleaved frame for all channels fits.
        while (at + bytesPerSample * channels <= output.Length)
        {
            for (var channel = 0; channel < channels; channel++)
            {
                if (sixteen)
                {
                    var low = trees[channel * 2].Decode(ref reader);
                    var high = trees[channel * 2 + 1].Decode(ref reader);
                    // The two decoded bytes form a signed delta, and the sum wraps to 16 bits.
                    values[channel] = (short)(values[channel] + (short)(low | high << 8));
                }
                else
                {
                    // The delta is signed and the sum wraps to a byte: 250 plus a delta of 0x0A
                    // gives 260, stored as 4.
                    values[channel] = (byte)(values[channel] + (sbyte)trees[channel].Decode(ref reader));
                }
                Write(values[channel]);
            }
        }
        return output;
    }

    /// <summary>Reads bits from a buffer, least significant bit first in each byte, as the Smacker bitstream is laid out.</summary>
    internal ref struct BitReader(byte[] data)
    {
        private readonly byte[] _data = data;
        private int _bit = 0;

        public bool ReadBit()
        {
            var at = _bit >> 3;
            // Reads past the end yield zero bits instead of failing, so truncated input decodes as
            // zeros.
            var value = at < _data.Length && (_data[at] & (1 << (_bit & 7))) != 0;
            _bit++;
            return value;
        }

        public int ReadBits(int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++)
                if (ReadBit())
                    value |= 1 << i;
            return value;
        }
    }

    /// <summary>A small Huffman tree, whose leaves carry byte values.</summary>
    internal sealed class SmallTree
    {
        /// <summary>
        /// Bit 30 marks a leaf, well above the byte value stored in the low bits.
        /// </summary>
        private const int Leaf = 0x40000000;
        private readonly List<int> _nodes = new();

        public static SmallTree Read(ref BitReader reader)
        {
            var tree = new SmallTree();
            if (reader.ReadBit())
            {
                tree.ReadNode(ref reader, 0);
                reader.ReadBit(); // the tree's closing bit
            }
            return tree;
        }

        /// <summary>
        /// Nodes are stored in pre-order. A branch is followed immediately by its left subtree, and
        /// its own slot holds the index of its right subtree. Decode follows a 0 bit to at+1 and a
        /// 1 bit to the stored index.
        /// </summary>
        private void ReadNode(ref BitReader reader, int depth)
        {
            // The depth limit bounds recursion when the tree data is malformed.
            if (depth > 32)
                throw new InvalidDataException("Smacker tree too deep.");
            if (reader.ReadBit())
            {
                var at = _nodes.Count;
                _nodes.Add(0);
                ReadNode(ref reader, depth + 1);
                _nodes[at] = _nodes.Count;
                ReadNode(ref reader, depth + 1);
            }
            else
            {
                _nodes.Add(reader.ReadBits(8) | Leaf);
            }
        }

        public int Decode(ref BitReader reader)
        {
            // An empty tree decodes to zero without consuming any bits.
            if (_nodes.Count == 0)
                return 0;
            var at = 0;
            while ((_nodes[at] & Leaf) == 0)
                at = reader.ReadBit() ? _nodes[at] : at + 1;
            return _nodes[at] & 0xFF;
        }
    }

    /// <summary>A big Huffman tree, whose leaves carry 16-bit values; three escape values stand for one of the last decoded values.</summary>
    internal sealed class BigTree
    {
        private const int Leaf = 0x40000000;
        private readonly List<int> _nodes = new();
        /// <summary>
        /// _last holds the three most recent distinct values; _escapeLeaves records the node chosen
        /// for each escape value.
        /// </summary>
        private readonly int[] _last = new int[3];
        private readonly int[] _escapeLeaves = [-1, -1, -1];

        public static BigTree Read(ref BitReader reader)
        {
            var tree = new BigTree();
            if (!reader.ReadBit())
                return tree;
            var lowBytes = SmallTree.Read(ref reader);
            var highBytes = SmallTree.Read(ref reader);
            var escapes = new[] { reader.ReadBits(16), reader.ReadBits(16), reader.ReadBits(16) };
            tree.ReadNode(ref reader, lowBytes, highBytes, escapes, 0);
            reader.ReadBit();
            return tree;
        }

        private void ReadNode(ref BitReader reader, SmallTree low, SmallTree high, int[] escapes, int depth)
        {
            if (depth > 32)
                throw new InvalidDataException("Smacker tree too deep.");
            if (reader.ReadBit())
            {
                var at = _nodes.Count;
                _nodes.Add(0);
                ReadNode(ref reader, low, high, escapes, depth + 1);
                _nodes[at] = _nodes.Count;
                ReadNode(ref reader, low, high, escapes, depth + 1);
                return;
            }
            // A leaf's 16-bit value is a byte from the low tree plus a byte from the high tree
            // shifted up by eight.
            var value = low.Decode(ref reader) | (high.Decode(ref reader) << 8);
            var leaf = value | Leaf;
            for (var i = 0; i < 3; i++)
                if (value == escapes[i] && _escapeLeaves[i] < 0)
                {
                    _escapeLeaves[i] = _nodes.Count;
                    // Only the first leaf equal to each escape value is marked. It stores 1 to 3
                    // in bits 16 and 17 instead of the value, and later equal leaves stay literal.
                    leaf = Leaf | ((i + 1) << 16);
                    break;
                }
            _nodes.Add(leaf);
        }

        public void ResetCache() => Array.Clear(_last);

        public int Decode(ref BitReader reader)
        {
            if (_nodes.Count == 0)
                return 0;
            var at = 0;
            while ((_nodes[at] & Leaf) == 0)
                at = reader.ReadBit() ? _nodes[at] : at + 1;
            var leaf = _nodes[at];
            var last = (leaf >> 16) & 3;
            // A marked leaf replays a cached value instead of its own; a mark of 2 returns
            // _last[1].
            var value = last != 0 ? _last[last - 1] : leaf & 0xFFFF;
            // The cache shifts only when the value differs from the most recent one, so repeating
            // a value never pushes older values out.
            if (_last[0] != value)
            {
                _last[2] = _last[1];
                _last[1] = _last[0];
                _last[0] = value;
            }
            return value;
        }
    }
}
