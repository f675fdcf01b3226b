using System.Buffers.Binary;

namespace BrileRel.Formats;

/// <summary>
/// One sprite of an animation frame, placed from the frame's origin. <see cref="Flags"/>: 1 mirrored,
/// 2 upside down, 4 and 8 alpha. An element with a <see cref="LayerId"/> shows only when its
/// <see cref="Layer"/> is set to that id.
/// </summary>
public readonly record struct AnimationElement(int Sprite, byte Flags, int X, int Y, int Layer, int LayerId);

/// <summary>One frame: where its elements start in the list, its sound (0 for none) and the frame after it.</summary>
public readonly record struct AnimationFrame(int ListIndex, int Sound, int Next);

/// <summary>
/// The game's animations, from four files in <c>DATA</c>, all little-endian:
/// <list type="bullet">
/// <item><c>VSTART-1.ANI</c>: 4 bytes an animation, u16 its first frame, u16 unused.</item>
/// <item><c>VFRA-1.ANI</c>: 10 bytes a frame, u32 index of its first element in the list, u8 width,
/// u8 height, u8 sound, u8 flags, u16 the next frame (the frames of an animation form a loop).</item>
/// <item><c>VLIST-1.ANI</c>: u16 element numbers; a frame's run ends at 0xFFFF.</item>
/// <item><c>VELE-1.ANI</c>: 6 bytes an element, u16 the sprite's byte offset in <c>VSPR-0.TAB</c>
/// (the sprite times 6), u8 flags (low four bits the flags, high four the layer), u8 layer id,
/// s8 x, s8 y.</item>
/// </list>
/// </summary>
public sealed class AnimationSet
{
    private const int StartSize = 4, FrameSize = 10, ElementSize = 6;
    private const ushort EndOfList = 0xFFFF;

    private readonly int[] _firstFrames;
    private readonly AnimationFrame[] _frames;
    private readonly ushort[] _list;
    private readonly AnimationElement[] _elements;

    private AnimationSet(int[] firstFrames, AnimationFrame[] frames, ushort[] list, AnimationElement[] elements)
    {
        _firstFrames = firstFrames;
        _frames = frames;
        _list = list;
        _elements = elements;
    }

    public int FrameCount => _frames.Length;

    public AnimationFrame Frame(int frame) => _frames[frame];

    public int FirstFrame(int animation) => _firstFrames[animation];

    /// <summary>How many frames the loop through <paramref name="frame"/> has.</summary>
    public int Length(int frame)
    {
        int length = 1;
        for (int next = _frames[frame].Next; next != frame && length < _frames.Length; next = _frames[next].Next)
            length++;
        return length;
    }

    /// <summary>The frame <paramref name="steps"/> frames after <paramref name="frame"/>.</summary>
    public int Advance(int frame, int steps)
    {
        for (int i = 0; i < steps; i++)
            frame = _frames[frame].Next;
        return frame;
    }

    /// <summary>The frame's sprites, in drawing order.</summary>
    public IEnumerable<AnimationElement> Elements(int frame)
    {
        for (int i = _frames[frame].ListIndex; i < _list.Length && _list[i] != EndOfList; i++)
            yield return _elements[_list[i]];
    }

    /// <exception cref="IOException">A file is missing.</exception>
    public static AnimationSet Load(ThemeHospitalInstall install)
    {
        byte[] starts = install.ReadDataFile("DATA", "VSTART-1.ANI");
        byte[] frames = install.ReadDataFile("DATA", "VFRA-1.ANI");
        byte[] list = install.ReadDataFile("DATA", "VLIST-1.ANI");
        byte[] elements = install.ReadDataFile("DATA", "VELE-1.ANI");
        return new AnimationSet(
            [.. Enumerable.Range(0, starts.Length / StartSize)
                .Select(i => (int)BinaryPrimitives.ReadUInt16LittleEndian(starts.AsSpan(i * StartSize)))],
            [.. Enumerable.Range(0, frames.Length / FrameSize).Select(i =>
            {
                ReadOnlySpan<byte> f = frames.AsSpan(i * FrameSize, FrameSize);
                return new AnimationFrame((int)BinaryPrimitives.ReadUInt32LittleEndian(f), f[6],
                    BinaryPrimitives.ReadUInt16LittleEndian(f[8..]));
            })],
            [.. Enumerable.Range(0, list.Length / 2).Select(i => BinaryPrimitives.ReadUInt16LittleEndian(list.AsSpan(i * 2)))],
            [.. Enumerable.Range(0, elements.Length / ElementSize).Select(i =>
            {
                ReadOnlySpan<byte> e = elements.AsSpan(i * ElementSize, ElementSize);
                return new AnimationElement(BinaryPrimitives.ReadUInt16LittleEndian(e) / SpriteSheet.TableEntrySize,
                    (byte)(e[2] & 0x0F), (sbyte)e[4], (sbyte)e[5], e[2] >> 4, e[3]);
            })]);
    }
}
