using System.Runtime.InteropServices;

namespace BrileRel.Client.Rendering;

/// <summary>
/// A font's glyphs hinted and rasterised by the system's FreeType (<c>libfreetype.so.6</c>), for
/// <see cref="TrueTypeFace"/>. Where the library is not there, <see cref="Open"/> gives
/// <c>null</c> and the face draws StbTrueTypeSharp's outlines instead.
/// </summary>
/// <remarks>
/// The font bytes are copied to unmanaged memory, since FreeType reads them for as long as the
/// face is open. Not synchronised: used from one thread at a time, as the face is.
/// </remarks>
internal sealed unsafe class FreeTypeGlyphs : IDisposable
{
    private const string Library = "libfreetype.so.6";

    /// <summary>FT_LOAD_RENDER: the glyph is rendered to a bitmap once it is loaded.</summary>
    private const int LoadRender = 1 << 2;

    /// <summary>FT_LOAD_TARGET_MONO: hinted and rendered for black and white.</summary>
    private const int LoadTargetMono = 2 << 16;

    /// <summary>FT_PIXEL_MODE_MONO: one bit a pixel, most significant first.</summary>
    private const byte PixelModeMono = 1;

    private nint _library;
    private FaceRec* _face;
    private void* _data;

    private FreeTypeGlyphs(nint library, FaceRec* face, void* data)
    {
        _library = library;
        _face = face;
        _data = data;
    }

    /// <summary>Whether glyphs are rendered in black and white rather than in grey levels.</summary>
    public bool Monochrome { get; set; }

    /// <summary>
    /// The first face of the font in <paramref name="data"/>; <c>null</c> when FreeType is not
    /// installed or cannot read the font.
    /// </summary>
    public static FreeTypeGlyphs? Open(byte[] data)
    {
        nint library;
        try
        {
            if (FT_Init_FreeType(&library) != 0)
                return null;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        var copy = NativeMemory.Alloc((nuint)data.Length);
        data.CopyTo(new Span<byte>(copy, data.Length));
        FaceRec* face;
        if (FT_New_Memory_Face(library, copy, new CLong(data.Length), new CLong(0), &face) != 0)
        {
            FT_Done_FreeType(library);
            NativeMemory.Free(copy);
            return null;
        }
        return new FreeTypeGlyphs(library, face, copy);
    }

    /// <summary>Selects the size, in pixels per em, that <see cref="Glyph"/> renders at.</summary>
    public void SetPixelSize(int size) => FT_Set_Pixel_Sizes(_face, 0, (uint)size);

    /// <summary>
    /// A glyph hinted and rendered at the size last selected: its metrics in whole pixels and its
    /// coverage, 0 to 255, row by row. A glyph that cannot be loaded comes out empty.
    /// </summary>
    public (GlyphMetrics Metrics, byte[] Coverage) Glyph(int index)
    {
        if (FT_Load_Glyph(_face, (uint)index, LoadRender | (Monochrome ? LoadTargetMono : 0)) != 0)
            return (default, []);
        GlyphSlotRec* slot = _face->Glyph;
        ref Bitmap bitmap = ref slot->Bitmap;
        int width = (int)bitmap.Width, height = (int)bitmap.Rows;
        var coverage = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            byte* row = bitmap.Buffer + y * bitmap.Pitch;
            for (var x = 0; x < width; x++)
            {
                coverage[y * width + x] = bitmap.PixelMode == PixelModeMono
                    ? (row[x >> 3] & (0x80 >> (x & 7))) != 0 ? (byte)255 : (byte)0
                    : row[x];
            }
        }
        // The advance is in 26.6 fixed point, rounded to the nearest pixel.
        var advance = (int)((slot->Advance.X.Value + 32) >> 6);
        return (new GlyphMetrics(advance, slot->BitmapLeft, slot->BitmapTop, width, height), coverage);
    }

    public void Dispose()
    {
        if (_library == 0)
            return;
        FT_Done_Face(_face);
        FT_Done_FreeType(_library);
        NativeMemory.Free(_data);
        _library = 0;
        _face = null;
        _data = null;
    }

    // FreeType's records, as far as the fields read here. FT_Long and FT_Pos are C longs.

    [StructLayout(LayoutKind.Sequential)]
    private struct FaceRec
    {
        public CLong NumFaces, FaceIndex, FaceFlags, StyleFlags, NumGlyphs;
        public nint FamilyName, StyleName;
        public int NumFixedSizes;
        public nint AvailableSizes;
        public int NumCharmaps;
        public nint Charmaps;
        public nint GenericData, GenericFinalizer;
        public CLong BoxXMin, BoxYMin, BoxXMax, BoxYMax;
        public ushort UnitsPerEm;
        public short Ascender, Descender, Height, MaxAdvanceWidth, MaxAdvanceHeight,
            UnderlinePosition, UnderlineThickness;
        public GlyphSlotRec* Glyph;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GlyphSlotRec
    {
        public nint Library, Face, Next;
        public uint GlyphIndex;
        public nint GenericData, GenericFinalizer;
        public CLong Width, Height, HoriBearingX, HoriBearingY, HoriAdvance,
            VertBearingX, VertBearingY, VertAdvance;
        public CLong LinearHoriAdvance, LinearVertAdvance;
        public Vector Advance;
        public uint Format;
        public Bitmap Bitmap;
        public int BitmapLeft, BitmapTop;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Vector
    {
        public CLong X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Bitmap
    {
        public uint Rows, Width;
        public int Pitch;
        public byte* Buffer;
        public ushort NumGrays;
        public byte PixelMode, PaletteMode;
        public nint Palette;
    }

    [DllImport(Library)]
    private static extern int FT_Init_FreeType(nint* library);

    [DllImport(Library)]
    private static extern int FT_Done_FreeType(nint library);

    [DllImport(Library)]
    private static extern int FT_New_Memory_Face(nint library, void* data, CLong size, CLong index, FaceRec** face);

    [DllImport(Library)]
    private static extern int FT_Done_Face(FaceRec* face);

    [DllImport(Library)]
    private static extern int FT_Set_Pixel_Sizes(FaceRec* face, uint width, uint height);

    [DllImport(Library)]
    private static extern int FT_Load_Glyph(FaceRec* face, uint index, int flags);
}
