namespace BrileRel.Formats;

/// <summary>
/// AdvMAME2x / Scale2x: doubles a bitmap with edge-directed interpolation.
/// Every source pixel becomes a 2x2 block. A corner copies a neighbour's
/// colour only when the two neighbours flanking it agree and the centre
/// differs from the other two, so edges are smoothed and flat areas are left
/// as they are. Further rules round one-pixel steps, run tips and diagonal
/// stairs.
///
/// Comparisons use canonical palette indices, so entries with equal colours
/// compare equal. A decision never uses a colour the source does not already
/// contain.
/// </summary>
public static class PixelArtScaler
{
    /// <summary>
    /// Scales an image by 2x per pass, through the palette's canonical render
    /// colours; the outer edge clamps. Empty in, empty out.
    /// </summary>
    public static IndexedImage Scale(IndexedImage image, Palette palette, int passes)
    {
        // Zero passes return the input image itself, not a copy.
        ArgumentOutOfRangeException.ThrowIfNegative(passes);
        // Both tables depend only on the palette, so they are built once for all passes. After the
        // first pass the pixels are already canonical and map to themselves.
        var canonical = CanonicalIndices(palette);
        var lumaTable = LumaTable(palette);
        var current = image;
        for (var pass = 0; pass < passes; pass++)
            current = Scale2x(current, canonical, lumaTable);
        return current;
    }

    /// <inheritdoc cref="Scale(IndexedImage, Palette, int)"/>
    /// <remarks>One pass.</remarks>
    public static IndexedImage Scale2x(IndexedImage image, Palette palette) =>
        Scale2x(image, CanonicalIndices(palette), LumaTable(palette));

    /// <summary>
    /// Scales one tile by 2x per pass as if it sat in an isometric grid.
    /// Before scaling, an 8 px margin is added, and each pixel takes the first
    /// non-transparent tile pixel found on the grid lattice through it. This
    /// lets the seams between grid neighbours smooth like the seams inside a
    /// tile. Pixels that are transparent in the original tile stay
    /// transparent. Zero passes or an empty tile return the tile unchanged.
    /// </summary>
    public static IndexedImage ScaleTile(IndexedImage tile, Palette palette,
        int passes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(passes);
        if (passes == 0 || tile.IsEmpty)
            return tile;
        // 8 px of margin on each side.
        var grid = new byte[(tile.Width + 16) * (tile.Height + 16)];
        var wider = tile.Width + 16;
        for (var y = 0; y < tile.Height + 16; y++)
        for (var x = 0; x < wider; x++)
            grid[y * wider + x] = LatticeSample(tile, palette, x - 8, y - 8);

        var scaled = Scale(new IndexedImage(wider, tile.Height + 16, grid),
            palette, passes);
        // ratio is 2^passes. Two passes give 4, so a 64x32 tile becomes 256x128.
        var ratio = 1 << passes;
        var width = tile.Width * ratio;
        var height = tile.Height * ratio;
        var pixels = new byte[width * height];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            // Transparency is decided on the original tile, so colour pulled in by the margin fill
            // never shows through a transparent pixel.
            var original = tile[x / ratio, y / ratio];
            pixels[y * width + x] = palette[original].IsTransparent
                ? original
                : scaled[x + 8 * ratio, y + 8 * ratio];
        }
        return new IndexedImage(width, height, pixels);
    }

    /// <summary>
    /// Returns the first non-transparent tile pixel on the lattice through
    /// (x, y). The search goes two cells in each direction, which is ±128 px
    /// on x and ±64 on y. On a miss, it returns the pixel itself, or 255
    /// outside the tile.
    /// </summary>
    private static byte LatticeSample(IndexedImage tile, Palette palette,
        int x, int y)
    {
        // The pixel itself (t = u = 0) is tried first, then candidates in loop order from
        // t = u = -2.
        if (x >= 0 && x < tile.Width && y >= 0 && y < tile.Height
            && !palette[tile[x, y]].IsTransparent)
            return tile[x, y];
        for (var t = -2; t <= 2; t++)
        for (var u = -2; u <= 2; u++)
        {
            // t steps by (32, 16) and u by (32, -16). So t = u = 2 lands at (x - 128, y), and t =
            // 2, u = -2 lands at (x, y - 64).
            var sampleX = x - 32 * t - 32 * u;
            var sampleY = y - 16 * t + 16 * u;
            if (sampleX >= 0 && sampleX < tile.Width && sampleY >= 0
                && sampleY < tile.Height
                && !palette[tile[sampleX, sampleY]].IsTransparent)
                return tile[sampleX, sampleY];
        }
        // Inside the tile, a miss means the pixel itself is transparent, because a non-transparent
        // pixel would have been hit at t = u = 0.
        return x >= 0 && x < tile.Width && y >= 0 && y < tile.Height
            ? tile[x, y] : Palette.TransparentIndex;
    }

    private static IndexedImage Scale2x(IndexedImage image, byte[] canonical,
        int[] lumaTable)
    {
        // An empty image comes back as the same instance.
        if (image.IsEmpty)
            return image;
        var width = image.Width;
        var height = image.Height;
        // Comparisons use canonical indices, and the output is built from them, so every output
        // pixel holds the lowest index of its colour.
        var source = new byte[image.Pixels.Length];
        for (var i = 0; i < source.Length; i++)
            source[i] = canonical[image.Pixels[i]];

        byte Src(int sx, int sy)
        {
            // Clamping repeats the border pixels outward, so the outer edge sees its own colour
            // beyond the bounds.
            sx = Math.Clamp(sx, 0, width - 1);
            sy = Math.Clamp(sy, 0, height - 1);
            return source[sy * width + sx];
        }

        int Luma(byte index) => lumaTable[index];

        var result = new byte[width * height * 4];
        var wider = width * 2;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var a = Src(x - 1, y - 1);
            var b = Src(x, y - 1);
            var c = Src(x + 1, y - 1);
            var d = Src(x - 1, y);
            var e = Src(x, y);
            var f = Src(x + 1, y);
            var g = Src(x - 1, y + 1);
            var h = Src(x, y + 1);
            var i = Src(x + 1, y + 1);
            var d2 = Src(x - 2, y);
            var f2 = Src(x + 2, y);

            // The rule groups below run in a fixed order, and later groups overwrite corners set
            // by earlier ones. The stair rules copy a sibling corner that may already have
            // changed, so reordering the groups changes the output.
            var e0 = e; var e1 = e; var e2 = e; var e3 = e;
            // When all eight neighbours equal the centre the block stays flat. b2 and h2 are read
            // only after this test passes.
            if (a != e || b != e || c != e || d != e || f != e
                || g != e || h != e || i != e)
            {
                var b2 = Src(x, y - 2);
                var h2 = Src(x, y + 2);
                var bb = Luma(b);
                var dd = Luma(d);
                var ee = Luma(e);
                var ff = Luma(f);
                var hh = Luma(h);

                // Top-left corner rule: d and b agree and differ from h and f, the centre is not
                // darker than d or matches a, and the centre recurs on a diagonal. The last clause
                // skips the corner when the centre is not darker, a equals d, and b2 and d2 both
                // equal the centre. The next three blocks mirror this for the other corners.
                if (d == b && d != h && d != f
                    && (ee >= dd || e == a)
                    && AnyEq(e, a, c, g)
                    && (ee < dd || a != d || e != b2 || e != d2))
                    e0 = d;
                if (b == f && b != d && b != h
                    && (ee >= bb || e == c)
                    && AnyEq(e, a, c, i)
                    && (ee < bb || c != b || e != b2 || e != f2))
                    e1 = b;
                if (h == d && h != f && h != b
                    && (ee >= hh || e == g)
                    && AnyEq(e, a, g, i)
                    && (ee < hh || g != h || e != h2 || e != d2))
                    e2 = h;
                if (f == h && f != b && f != d
                    && (ee >= ff || e == i)
                    && AnyEq(e, c, g, i)
                    && (ee < ff || i != h || e != f2 || e != h2))
                    e3 = f;

                // One-pixel steps: the centre's own run continues on one
                // side, and the three neighbours on the other side agree. The
                // two corners facing them take that colour.
                if (e != f && AllEq(e, c, i, d, d2) && AllEq(f, b, h)
                    && f != Src(x + 3, y))
                    e1 = e3 = f;
                if (e != d && AllEq(e, a, g, f, f2) && AllEq(d, b, h)
                    && d != Src(x - 3, y))
                    e0 = e2 = d;
                if (e != h && AllEq(e, g, i, b, b2) && AllEq(h, d, f)
                    && h != Src(x, y + 3))
                    e2 = e3 = h;
                if (e != b && AllEq(e, a, c, h, h2) && AllEq(b, d, f)
                    && b != Src(x, y - 3))
                    e0 = e1 = b;

                // Run tips: a run that ends against a darker neighbour gives
                // the two corners at its tip to that neighbour.
                if (bb < ee && AllEq(e, g, h, i, h2) && NoneEq(e, a, d, c, f))
                    e0 = e1 = b;
                if (hh < ee && AllEq(e, a, b, c, b2) && NoneEq(e, d, g, i, f))
                    e2 = e3 = h;
                if (ff < ee && AllEq(e, a, d, g, d2) && NoneEq(e, b, c, i, h))
                    e1 = e3 = f;
                if (dd < ee && AllEq(e, c, f, i, f2) && NoneEq(e, b, a, g, h))
                    e0 = e2 = d;

                // Diagonal stairs: where a neighbour's run continues past
                // this pixel, a corner copies its sibling.
                if (h != b)
                {
                    if (h != a && h != e && h != c)
                    {
                        if (AllEq(h, g, f, f2) && h != d && h != Src(x + 2, y - 1))
                            e2 = e3;
                        if (AllEq(h, i, d, d2) && h != f && h != Src(x - 2, y - 1))
                            e3 = e2;
                    }
                    if (b != i && b != g && b != e)
                    {
                        if (AllEq(b, a, f, f2) && b != d && b != Src(x + 2, y + 1))
                            e0 = e1;
                        if (AllEq(b, c, d, d2) && b != f && b != Src(x - 2, y + 1))
                            e1 = e0;
                    }
                }
                if (f != d)
                {
                    if (d != i && d != e && d != c)
                    {
                        if (AllEq(d, a, h, h2) && d != b && d != Src(x + 1, y + 2))
                            e0 = e2;
                        if (AllEq(d, g, b, b2) && d != h && d != Src(x + 1, y - 2))
                            e2 = e0;
                    }
                    if (f != e && f != a && f != g)
                    {
                        if (AllEq(f, c, h, h2) && f != b && f != Src(x - 1, y + 2))
                            e1 = e3;
                        if (AllEq(f, i, b, b2) && f != h && f != Src(x - 1, y - 2))
                            e3 = e1;
                    }
                }
            }

            // This is the top-left of the 2x2 block, with wider as the output stride. Width 10, x
            // = 3, y = 1 gives 1 * 2 * 20 + 6 = 46.
            var o = y * 2 * wider + x * 2;
            result[o] = e0;
            result[o + 1] = e1;
            result[o + wider] = e2;
            result[o + wider + 1] = e3;
        }
        return new IndexedImage(wider, height * 2, result);
    }

    private static bool AnyEq(byte value, byte a, byte b, byte c) =>
        value == a || value == b || value == c;

    private static bool AllEq(byte value, byte a, byte b) => value == a && value == b;

    private static bool AllEq(byte value, byte a, byte b, byte c) =>
        value == a && value == b && value == c;

    private static bool AllEq(byte value, byte a, byte b, byte c, byte d) =>
        value == a && value == b && value == c && value == d;

    private static bool NoneEq(byte value, byte a, byte b, byte c, byte d) =>
        value != a && value != b && value != c && value != d;

    // Each index maps to the first palette index that holds the same colour.
    private static byte[] CanonicalIndices(Palette palette)
    {
        var canonical = new byte[Palette.Size];
        // Each entry points at itself or at a lower index, and a first occurrence points at
        // itself, so applying the table twice gives the same result as applying it once.
        for (var i = 0; i < Palette.Size; i++)
        {
            canonical[i] = (byte)i;
            for (var j = 0; j < i; j++)
            {
                if (palette[j] == palette[i])
                {
                    canonical[i] = (byte)j;
                    break;
                }
            }
        }
        return canonical;
    }

    // Brightness weighted by the alpha byte: (R + G + B + 1) * (256 - A).
    private static int[] LumaTable(Palette palette)
    {
        var table = new int[Palette.Size];
        for (var i = 0; i < Palette.Size; i++)
        {
            var colour = palette[i];
            // A larger alpha byte lowers the weight: an all-zero colour scores 256 at A = 0 and 1
            // at A = 255. The +1 keeps pure black from scoring zero at any alpha.
            table[i] = (colour.R + colour.G + colour.B + 1) * (256 - colour.A);
        }
        return table;
    }
}
