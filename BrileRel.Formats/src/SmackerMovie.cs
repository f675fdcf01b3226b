using System.Buffers.Binary;

namespace BrileRel.Formats;

/// <summary>
/// One Smacker audio track.
/// </summary>
public sealed record SmackerAudioTrack(int SampleRate, int Channels, int BitsPerSample, bool Compressed);

/// <summary>
/// A Smacker 2 movie (.SMK): header, audio track descriptors and frame index.
/// </summary>
public sealed class SmackerMovie
{
    private const int HeaderSize = 104;

    private readonly byte[] _data;
    private readonly int[] _frameOffsets;
    private readonly int[] _frameSizes;
    private readonly byte[] _frameTypes;

    private SmackerMovie(byte[] data, int width, int height, int frames, double frameMilliseconds,
        int flags, int treesSize, int[] treeSizes, SmackerAudioTrack?[] audio,
        int[] frameOffsets, int[] frameSizes, byte[] frameTypes)
    {
        _data = data;
        Width = width;
        Height = height;
        FrameCount = frames;
        FrameMilliseconds = frameMilliseconds;
        Flags = flags;
        // Each index slot holds a 4-byte size and a 1-byte type, including any ring frame slot.
        // For example, 10 frames without a ring frame put the trees at 104 + 50 = 154.
        TreesOffset = HeaderSize + frameSizes.Length * 5;
        TreesSize = treesSize;
        TreeSizes = treeSizes;
        // Audio always has 7 entries, and a track whose present bit is clear stays null.
        Audio = audio!;
        _frameOffsets = frameOffsets;
        _frameSizes = frameSizes;
        _frameTypes = frameTypes;
    }

    /// <summary>
    /// Movie width in pixels.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// Movie height in pixels.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// Pixel height the movie is shown at. This is twice the stored height
    /// when the file is flagged Y-doubled or interlaced.
    /// </summary>
    public int DisplayHeight => (Flags & 6) == 0 ? Height : Height * 2;

    /// <summary>
    /// Number of frames.
    /// </summary>
    public int FrameCount { get; }

    /// <summary>
    /// Frame duration in milliseconds.
    /// </summary>
    public double FrameMilliseconds { get; }

    /// <summary>
    /// Smacker header flags: 1 ring frame, 2 Y-doubled, 4 interlaced.
    /// </summary>
    public int Flags { get; }

    /// <summary>
    /// Embedded audio tracks. A non-null track records raw bitstream metadata;
    /// this type deliberately stops before consuming the audio stream.
    /// </summary>
    public IReadOnlyList<SmackerAudioTrack> Audio { get; }

    /// <summary>
    /// Byte offset of the first code tree (header plus the frame index).
    /// </summary>
    internal int TreesOffset { get; }

    /// <summary>
    /// Combined byte length of the code trees.
    /// </summary>
    internal int TreesSize { get; }

    /// <summary>
    /// Byte length of each of the four code trees.
    /// </summary>
    internal IReadOnlyList<int> TreeSizes { get; }

    /// <summary>
    /// The container bytes the frames view into.
    /// </summary>
    internal ReadOnlySpan<byte> Data => _data;

    /// <summary>
    /// One frame's container byte range and type bits.
    /// </summary>
    internal (int Offset, int Size, byte Type) Frame(int index) =>
        (_frameOffsets[index], _frameSizes[index], _frameTypes[index]);

    /// <summary>
    /// Parses the movie container: header, audio track descriptors and frame
    /// index.
    /// </summary>
    public static SmackerMovie Parse(byte[] data)
    {
        if (data.Length < HeaderSize || !data.AsSpan(0, 4).SequenceEqual("SMK2"u8))
            throw new InvalidDataException("Not a Smacker 2 movie.");
        int U32(int offset) => (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));

        var width = U32(4);
        var height = U32(8);
        var frameCount = U32(12);
        var frameRate = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(16));
        var flags = U32(20);
        var treesSize = U32(52);
        var treeSizes = new[] { U32(56), U32(60), U32(64), U32(68) };
        // U32 turns values at or above 2^31 negative, so these ranges reject them too.
        if (width is <= 0 or > 4096 || height is <= 0 or > 4096
            || frameCount is <= 0 or > 100_000)
            throw new InvalidDataException("Smacker movie of an impossible size.");

        // A positive rate is milliseconds, and a negative one is hundredths of a millisecond, so
        // -6667 gives 66.67 ms. Zero falls back to 100 ms.
        var milliseconds = frameRate > 0 ? frameRate
            : frameRate < 0 ? -frameRate / 100.0
            : 100.0;
        var audio = new SmackerAudioTrack?[7];
        for (var i = 0; i < 7; i++)
        {
            // Bit 30 marks a present track, bit 28 stereo, bit 29 16-bit and bit 31 compressed,
            // and the low 24 bits hold the sample rate. 0x6000AC44 is a mono 16-bit track at 44100
            // Hz.
            var word = (uint)U32(72 + i * 4);
            if ((word & 0x4000_0000) != 0)
                audio[i] = new SmackerAudioTrack(
                    (int)(word & 0x00FF_FFFF),
                    (word & 0x1000_0000) != 0 ? 2 : 1,
                    (word & 0x2000_0000) != 0 ? 16 : 8,
                    (word & 0x8000_0000) != 0);
        }

        var slots = frameCount + ((flags & 1) != 0 ? 1 : 0); // ring frame index
        var treesOffset = HeaderSize + slots * 5;
        // data.Length - treesOffset turns negative when the file is shorter than the index, so this
        // test also rejects a truncated index before it is read.
        if (treesSize < 0 || treesSize > data.Length - treesOffset)
            throw new InvalidDataException("Smacker movie cut short.");

        var frameOffsets = new int[slots];
        var frameSizes = new int[slots];
        var frameTypes = new byte[slots];
        // Frames lie back to back after the code trees.
        var offset = treesOffset + treesSize;
        for (var i = 0; i < slots; i++)
        {
            frameSizes[i] = U32(HeaderSize + i * 4) & ~3; // the low two bits carry flags
            // Checking against the remaining length keeps the running offset inside the data, so
            // it cannot overflow. A size at or above 2^31 keeps its sign bit after masking, so it
            // is rejected as negative.
            if (frameSizes[i] < 0 || frameSizes[i] > data.Length - offset)
                throw new InvalidDataException("Smacker movie cut short.");
            // The type bytes follow the 4-byte sizes of all slots.
            frameTypes[i] = data[HeaderSize + slots * 4 + i];
            frameOffsets[i] = offset;
            offset += frameSizes[i];
        }
        if (offset > data.Length)
            throw new InvalidDataException("Smacker movie cut short.");
        return new SmackerMovie(data, width, height, frameCount, milliseconds,
            flags, treesSize, treeSizes, audio, frameOffsets, frameSizes, frameTypes);
    }
}
