namespace BrileRel.Formats;

/// <summary>
/// The pixel encoding of a sprite sheet's data file: a row-major stream of chunks, each led by one byte.
/// Pixels a chunk skips, and those left when the stream ends, are transparent (index 255).
/// <para>Simple: 0 ends the row; 1–127 copy that many pixels that follow; 128–255 skip 256 − b pixels.</para>
/// <para>Complex: 0 ends the row; 1–63 copy that many pixels that follow; 64–127 repeat the next byte
/// b − 60 times; 128–254 skip b − 124 pixels; 255 repeats the byte after the next one as many times as the
/// next byte says.</para>
/// </summary>
public static class ChunkDecoder
{
    public static byte[] Decode(ReadOnlySpan<byte> data, int width, int height, bool complex)
    {
        var pixels = new byte[width * height];
        Array.Fill(pixels, Palette.TransparentIndex);
        int at = 0, position = 0;
        while (position < data.Length && at < pixels.Length)
        {
            int b = data[position++];
            int count;
            if (b == 0)
            {
                // A zero at the start of a row skips that whole row.
                at += width - at % width;
                continue;
            }
            if (!complex ? b < 128 : b < 64)
            {
                count = Math.Min(Math.Min(b, data.Length - position), pixels.Length - at);
                data.Slice(position, count).CopyTo(pixels.AsSpan(at));
                position += b;
                at += b;
            }
            else if (!complex)
                at += 256 - b;
            else if (b < 128 || b == 255)
            {
                count = b < 128 ? b - 60 : position < data.Length ? data[position++] : 0;
                if (position >= data.Length)
                    break;
                pixels.AsSpan(at, Math.Min(count, pixels.Length - at)).Fill(data[position++]);
                at += count;
            }
            else
                at += b - 124;
        }
        return pixels;
    }
}
