using System.Security.Cryptography;

namespace GameFolder;

/// <summary>A sprite's size and its palette indices, row by row; index 255 is transparent.</summary>
internal sealed record Sprite(int Width, int Height, byte[] Pixels)
{
    public static readonly Sprite None = new(0, 0, []);

    public static Sprite Plain(int width, int height, byte colour) => Shaped(width, height, (_, _) => colour);

    /// <summary>A sprite whose pixel at (x, y) <paramref name="pixel"/> gives.</summary>
    public static Sprite Shaped(int width, int height, Func<int, int, byte> pixel)
    {
        var pixels = new byte[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = pixel(x, y);
        return new(width, height, pixels);
    }
}

/// <summary>
/// The placeholder art: one palette, sprite sheets (<c>NAME.TAB</c> + <c>NAME.DAT</c>), fonts, pictures,
/// the animation files and the ghost remap table, blank but of the counts and sizes the program indexes.
/// </summary>
internal static class Art
{
    public const byte Clear = 255;

    /// <summary>Palette entries 1-216 are a 6 x 6 x 6 colour cube; each of r, g, b runs 0-5.</summary>
    public static byte Colour(int r, int g, int b) => (byte)(1 + r * 36 + g * 6 + b);

    public static readonly byte White = Colour(5, 5, 5), Black = Colour(0, 0, 0);

    /// <summary>768 bytes of 6-bit VGA colour: black, the colour cube, a grey ramp, and 255 (transparent).</summary>
    public static byte[] Palette()
    {
        var palette = new byte[768];
        int[] level = [0, 12, 25, 38, 51, 63];
        for (int r = 0; r < 6; r++)
            for (int g = 0; g < 6; g++)
                for (int b = 0; b < 6; b++)
                {
                    int at = Colour(r, g, b) * 3;
                    (palette[at], palette[at + 1], palette[at + 2]) = ((byte)level[r], (byte)level[g], (byte)level[b]);
                }
        // Magenta is the mask colour, so the cube's corner is moved off it.
        palette[Colour(5, 0, 5) * 3] = 62;
        for (int i = 217; i < 255; i++)
            palette[i * 3] = palette[i * 3 + 1] = palette[i * 3 + 2] = (byte)((i - 217) * 63 / 37);
        (palette[765], palette[766], palette[767]) = (63, 0, 63);
        return palette;
    }

    /// <summary>
    /// Writes <c>name.TAB</c> (a u32 offset, width and height a sprite) and <c>name.DAT</c>. Pixels are
    /// written as runs of up to 63 copied bytes, which the simple and the complex encoding read alike;
    /// sprites with the same pixels share their data.
    /// </summary>
    public static void WriteSheet(string folder, string name, IReadOnlyList<Sprite> sprites)
    {
        var table = new byte[sprites.Count * 6];
        var data = new MemoryStream();
        var written = new Dictionary<string, uint>();
        for (int index = 0; index < sprites.Count; index++)
        {
            Sprite sprite = sprites[index];
            if (sprite.Width == 0 || sprite.Height == 0)
                continue;
            string key = $"{sprite.Width}x{sprite.Height}:{Convert.ToHexString(SHA256.HashData(sprite.Pixels))}";
            if (!written.TryGetValue(key, out uint offset))
            {
                written[key] = offset = (uint)data.Length;
                for (int at = 0; at < sprite.Pixels.Length; at += 63)
                {
                    int count = Math.Min(63, sprite.Pixels.Length - at);
                    data.WriteByte((byte)count);
                    data.Write(sprite.Pixels, at, count);
                }
            }
            BitConverter.TryWriteBytes(table.AsSpan(index * 6), offset);
            table[index * 6 + 4] = (byte)sprite.Width;
            table[index * 6 + 5] = (byte)sprite.Height;
        }
        File.WriteAllBytes(Path.Combine(folder, name + ".TAB"), table);
        File.WriteAllBytes(Path.Combine(folder, name + ".DAT"), data.ToArray());
    }

    /// <summary><paramref name="count"/> sprites of one size and colour, with <paramref name="special"/> where it has one.</summary>
    public static Sprite[] Sheet(int count, int width, int height, byte colour, Func<int, Sprite?>? special = null)
        => [.. Enumerable.Range(0, count).Select(index => special?.Invoke(index) ?? Sprite.Plain(width, height, colour))];

    /// <summary>
    /// A font: sprite n draws code page 437 character 32 + n. Glyphs are boxes so that text shows: capitals,
    /// digits and the letters above 127 full height, small letters lower, marks small; sprite 0 is a clear space.
    /// </summary>
    public static Sprite[] Font(byte ink)
    {
        var glyphs = new Sprite[224];
        for (int index = 0; index < glyphs.Length; index++)
        {
            char c = (char)(32 + index);
            (int top, int bottom, int right) = c switch
            {
                ' ' => (8, 0, 0),
                >= 'a' and <= 'z' => (2, 6, 4),
                >= 'A' and <= 'Z' or >= '0' and <= '9' or > '\x7f' => (0, 6, 4),
                _ => (5, 6, 1),
            };
            glyphs[index] = Sprite.Shaped(c == ' ' ? 4 : right + 2, 8, (x, y) =>
                y >= top && y <= bottom && x <= right && (x == 0 || x == right || y == top || y == bottom) ? ink : Clear);
        }
        return glyphs;
    }

    /// <summary>A 64 x 32 floor diamond.</summary>
    public static Sprite Diamond(byte colour, bool half = false) => Sprite.Shaped(64, 32, (x, y) =>
        Math.Abs(x - 31.5) / 32 + Math.Abs(y - 15.5) / 16 <= 1 && (!half || x < 32) ? colour : Clear);

    /// <summary>A 64 x 88 wall standing on a tile's north edge (its right half) or west edge (its left half).</summary>
    public static Sprite Wall(byte colour, bool north) => Sprite.Shaped(64, 88, (x, y) =>
    {
        if (north != x >= 32)
            return Clear;
        // The edge runs from the tile's top corner (32, 0) down to its side corner at y 16; the tile's
        // top lies 56 rows below the sprite's.
        int edge = 56 + (north ? (x - 32) / 2 : 16 - x / 2);
        return y <= edge && y >= edge - 56 ? colour : Clear;
    });

    /// <summary>The block sheet <c>DATA/VBLK-0</c>: floors, the shadows 74, 75 and 156, walls, and the external walls 711-717.</summary>
    public static Sprite[] Blocks()
    {
        byte grass = Colour(0, 3, 0), road = Colour(2, 2, 2), floor = Colour(4, 4, 3), water = Colour(0, 2, 4),
            plants = Colour(0, 2, 0), other = Colour(3, 3, 2), northWall = Colour(4, 3, 2), westWall = Colour(3, 2, 1);
        var blocks = new Sprite[718];
        for (int index = 0; index < blocks.Length; index++)
        {
            // North walls are even below 128 and odd above; the map editor's wall pages list them so.
            bool north = index < 128 ? index % 2 == 0 : index % 2 == 1;
            blocks[index] = index switch
            {
                0 => Sprite.None,
                74 => Diamond(Black),
                75 => Diamond(Black, half: true),
                156 => Wall(Black, north: false),
                >= 114 and <= 127 or >= 129 and <= 164 or 209 or 210 or >= 711 => Wall(north ? northWall : westWall, north),
                1 or 2 or 3 or >= 6 and <= 14 or >= 61 and <= 64 or >= 205 and <= 208 => Diamond(grass),
                4 or 5 or 15 or >= 41 and <= 58 => Diamond(road),
                >= 16 and <= 23 or 66 or 70 or 76 => Diamond(floor),
                >= 59 and <= 80 => Diamond(water),
                >= 176 and <= 204 => Diamond(plants),
                _ => Diamond(other),
            };
        }
        return blocks;
    }

    /// <summary>
    /// The animation sprites <c>DATA/VSPR-0</c>: a 16 x 40 figure in one of the cube's colours a sprite, so
    /// that people and things stand apart.
    /// </summary>
    public static Sprite[] AnimationSprites() =>
        Sheet(1024, 16, 40, 0, index => index == 0 ? Sprite.None : Sprite.Plain(16, 40, (byte)(1 + index * 7 % 216)));

    public const int Animations = 5200;

    /// <summary>
    /// The four animation files in <c>DATA</c>: every animation a loop of two frames, each frame one figure
    /// of <c>VSPR-0</c> standing on its tile's middle, the second a pixel higher.
    /// </summary>
    public static void WriteAnimations(string data)
    {
        var starts = new BinaryWriter(File.Create(Path.Combine(data, "VSTART-1.ANI")));
        var frames = new BinaryWriter(File.Create(Path.Combine(data, "VFRA-1.ANI")));
        var list = new BinaryWriter(File.Create(Path.Combine(data, "VLIST-1.ANI")));
        var elements = new BinaryWriter(File.Create(Path.Combine(data, "VELE-1.ANI")));
        for (int animation = 0; animation < Animations; animation++)
        {
            starts.Write((ushort)(animation * 2));
            starts.Write((ushort)0);
            for (int step = 0; step < 2; step++)
            {
                int frame = animation * 2 + step;
                frames.Write((uint)(frame * 2));
                frames.Write((byte)16);
                frames.Write((byte)40);
                frames.Write((byte)0);
                frames.Write((byte)0);
                frames.Write((ushort)(animation * 2 + 1 - step));
                list.Write((ushort)frame);
                list.Write((ushort)0xFFFF);
                elements.Write((ushort)((1 + animation % 1023) * 6));
                elements.Write((byte)0);
                elements.Write((byte)0);
                elements.Write((sbyte)-8);
                elements.Write((sbyte)(-16 - step));
            }
        }
        foreach (var file in new[] { starts, frames, list, elements })
            file.Dispose();
    }

    /// <summary>A cursor: an arrow of white with a black edge, 12 x 18.</summary>
    public static Sprite Cursor() => Sprite.Shaped(12, 18, (x, y) =>
        x > y * 2 / 3 ? Clear : x == 0 || x == y * 2 / 3 || y == 17 ? Black : White);

    /// <summary>A 640 x 480 picture: one colour inside a lighter frame.</summary>
    public static byte[] Picture() => Sprite.Shaped(640, 480, (x, y) =>
        x < 4 || y < 4 || x >= 636 || y >= 476 ? Colour(3, 3, 4) : Colour(1, 1, 2)).Pixels;

    /// <summary><c>QDATA/FACE01V</c>, 65 x 1350: 18 hair strips of 29 rows, 18 faces of 24 and 18 chins of 22.</summary>
    public static byte[] Faces() => Sprite.Shaped(65, 1350, (_, y) =>
        y < 522 ? Colour(2, 1, 0) : y < 954 ? Colour(5, 4, 3) : Colour(4, 3, 2)).Pixels;

    /// <summary><c>QDATA/GHOST1.DAT</c>: eight 256-byte remap rows, each the same colours but row 6, which turns all red.</summary>
    public static byte[] Ghost()
    {
        var rows = new byte[8 * 256];
        for (int row = 0; row < 8; row++)
            for (int index = 0; index < 256; index++)
                rows[row * 256 + index] = row == 6 && index != Clear ? Colour(5, 0, 0) : (byte)index;
        return rows;
    }
}
