using System.Buffers.Binary;
using System.Text;
using BrileRel.Formats;

namespace BrileRel.Tests.Formats;

/// <summary>One test per job of Formats, each on a file the test writes itself.</summary>
public class FormatsTests
{
    /// <summary>Packs fields least significant bit first, as both RNC and Smacker read them.</summary>
    private static byte[] Bits(int length, params (int Value, int Count)[] fields)
    {
        var bytes = new byte[length];
        int at = 0;
        foreach (var (value, count) in fields)
            for (int i = 0; i < count; i++, at++)
                bytes[at / 8] |= (byte)((value >> i & 1) << at % 8);
        return bytes;
    }

    private static ushort Crc16(byte[] data)
    {
        int crc = 0;
        foreach (byte value in data)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
        }
        return (ushort)crc;
    }

    [Fact]
    public void RncUnpacksALiteralRun()
    {
        // One block: a run-length table with one code (value 3, so a run of 4), empty match tables,
        // one chunk; the four literal bytes follow the word where the bits end.
        byte[] packed = [.. Bits(8, (0, 2), (4, 5), (0, 4), (0, 4), (0, 4), (1, 4), (0, 5), (0, 5), (1, 16), (0, 1), (0, 2)),
            .. "ABCD"u8];
        byte[] unpacked = "ABCD"u8.ToArray();
        var file = new byte[Rnc.HeaderSize + packed.Length];
        BinaryPrimitives.WriteUInt32BigEndian(file, 0x524E_4301);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(4), (uint)unpacked.Length);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(8), (uint)packed.Length);
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(12), Crc16(unpacked));
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(14), Crc16(packed));
        packed.CopyTo(file, Rnc.HeaderSize);

        Assert.Equal(unpacked, Rnc.DecompressIfNeeded(file));
        file[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => Rnc.Decompress(file));
    }

    [Fact]
    public void PaletteExpandsSixBitsAndKeysMagentaAndTheLastEntry()
    {
        var data = new byte[768];
        data[0] = 63;
        data[3] = 63; data[5] = 63;
        data[765] = 10;
        var palette = Palette.Parse(data);
        Assert.Equal(new PaletteColor(255, 0, 0, 255), palette[0]);
        Assert.True(palette[1].IsTransparent);
        Assert.True(palette[255].IsTransparent);
    }

    [Fact]
    public void SpriteSheetDecodesSimpleChunks()
    {
        // Sprite 0 is 3x2: two pixels then the end of the row; one skipped, then two. Sprite 1 is empty.
        byte[] table = [0, 0, 0, 0, 3, 2, 0, 0, 0, 0, 0, 0];
        byte[] data = [2, 7, 8, 0, 0xFF, 2, 9, 10];
        var sheet = SpriteSheet.Parse(table, data, complex: false);
        Assert.Equal([7, 8, 255, 255, 9, 10], sheet[0].Pixels);
        Assert.True(sheet[1].IsEmpty);
    }

    [Fact]
    public void SpriteSheetDecodesComplexChunks()
    {
        // 6x2: a run of four, a long run of two; then four skipped, one pixel, the end of the row.
        byte[] table = [0, 0, 0, 0, 6, 2];
        byte[] data = [64, 5, 255, 2, 9, 128, 1, 6, 0];
        var sheet = SpriteSheet.Parse(table, data, complex: true);
        Assert.Equal([5, 5, 5, 5, 9, 9, 255, 255, 255, 255, 6, 255], sheet[0].Pixels);
    }

    [Fact]
    public void StringTableReadsSectionsInCodePage437()
    {
        byte[] data = [2, 0, 2, 0, 1, 0, .. "Hello\0caf"u8, 0x82, 0, .. "End\0"u8];
        var table = StringTable.Parse(data);
        Assert.Equal(StringTable.StringEncoding.Cp437, table.Encoding);
        Assert.Equal(["Hello", "café"], table[0]);
        Assert.Equal("End", table[1, 0]);
        Assert.Null(table.Get(1, 1));
    }

    [Fact]
    public void SoundArchiveFindsAWaveThroughItsTrailer()
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8); writer.Write(36 + 80); writer.Write("WAVEfmt "u8); writer.Write(16);
        writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(8000);
        writer.Write((short)1); writer.Write((short)8); writer.Write("data"u8); writer.Write(80);
        writer.Write(new byte[80]);
        int wave = (int)stream.Length, table = wave;
        writer.Write(new byte[32]);
        writer.Write("DOOR.WAV"u8); writer.Write(new byte[10]); writer.Write(0); writer.Write(0); writer.Write(wave); writer.Write(new byte[2]);
        int header = (int)stream.Length;
        var block = new byte[234];
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(50), table);
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(58), 64);
        writer.Write(block); writer.Write(header);

        var archive = SoundArchive.Parse(stream.ToArray());
        var door = Assert.IsType<SoundEntry>(archive.Find("door.wav"));
        Assert.Equal(wave, archive.Read(door).Length);
        Assert.Equal(10, archive.Duration(door));
        Assert.Equal(["DOOR.WAV"], archive.Matching("D*"));
    }

    [Fact]
    public void SmackerMovieDecodesAFilledFrameAndItsPalette()
    {
        // Three empty trees, then a type tree whose one leaf is 0x2A03: one block filled with 42.
        byte[] trees = Bits(10, (0, 3), (1, 1), (1, 1), (0, 1), (3, 8), (0, 1), (1, 1), (0, 1), (0x2A, 8), (0, 1));
        var data = new byte[104 + 5 + trees.Length + 4];
        "SMK2"u8.CopyTo(data);
        foreach (var (offset, value) in new[] { (4, 4), (8, 4), (12, 1), (16, 100), (52, trees.Length), (104, 4) })
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset), value);
        data[108] = 1; // the frame carries a palette
        trees.CopyTo(data, 109);
        byte[] frame = [1, 63, 0, 0]; // four bytes of palette chunk: entry 0 red
        frame.CopyTo(data, 109 + trees.Length);

        var movie = SmackerMovie.Parse(data);
        var decoded = new SmackerDecoder(movie).Next();
        Assert.Equal(Enumerable.Repeat((byte)42, 16), decoded.Pixels);
        Assert.Equal([255, 0, 0], decoded.Palette[..3]);
    }

    [Fact]
    public void StandardMidiFileTimesEventsByTheTempo()
    {
        byte[] track = [0, 0xFF, 0x51, 3, 0x0F, 0x42, 0x40, 0x60, 0x90, 60, 100, 0x30, 61, 100, 0, 0xFF, 0x2F, 0];
        byte[] data = [.. "MThd"u8, 0, 0, 0, 6, 0, 0, 0, 1, 0, 96, .. "MTrk"u8, 0, 0, 0, (byte)track.Length, .. track];
        var messages = StandardMidiFile.Messages(data);
        Assert.Equal([(1_000_000L, new byte[] { 0x90, 60, 100 }), (1_500_000L, [0x90, 61, 100])],
            messages.Select(m => (m.Microseconds, m.Message)));
    }

    [Fact]
    public void OriginalSaveReadsItsFixedLayout()
    {
        var data = new byte[OriginalSaveGame.Length];
        data[2] = 7;
        "hard"u8.CopyTo(data.AsSpan(3));
        int tile = OriginalSaveGame.TileOffset + (1 * 128 + 2) * 8;
        data[tile + 3] = 21;
        data[OriginalSaveGame.HospitalOffset] = 0x81; // ü
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(OriginalSaveGame.HospitalOffset + 53), 40_000);

        var save = OriginalSaveGame.Parse(data);
        Assert.Equal((7, "hard"), (save.Level, save.Difficulty));
        Assert.Equal(21, save[2, 1].NorthWall);
        Assert.Equal(("ü", 40_000), (save.Hospitals[0].Name, save.Hospitals[0].Money));
        Assert.Equal("tile (2,1) byte 3 north wall", OriginalSaveGame.DescribeOffset(tile + 3));
        Assert.Throws<InvalidDataException>(() => OriginalSaveGame.Parse(new byte[100]));
    }

    [Fact]
    public void PixelArtScalerRoundsADiagonalAndCanonicalisesColours()
    {
        // Index 0 is black; 2 and 3 are both white, so 3 comes out as 2.
        var colours = new byte[768];
        colours.AsSpan(6, 6).Fill(63);
        var palette = Palette.Parse(colours);
        var image = new IndexedImage(3, 3, [0, 0, 2, 0, 2, 2, 2, 2, 3]);

        var scaled = PixelArtScaler.Scale(image, palette, 1);
        Assert.Equal((6, 6), (scaled.Width, scaled.Height));
        Assert.Equal((0, 2, 2), (scaled[2, 2], scaled[3, 2], scaled[3, 3]));
        Assert.Equal(2, scaled[5, 5]);
    }

    private static readonly Dictionary<char, string> Capitals = new()
    {
        ['A'] = " ### #   ##   #######   ##   ##   #", ['B'] = "#### #   ##   ##### #   ##   ##### ",
        ['C'] = " #####    #    #    #    #     ####", ['E'] = "######    #    #### #    #    #####",
        ['F'] = "######    #    #### #    #    #    ", ['H'] = "#   ##   ##   #######   ##   ##   #",
        ['I'] = " ###   #    #    #    #    #   ### ", ['K'] = "#   ##  # # #  ##   # #  #  # #   #",
        ['L'] = "#    #    #    #    #    #    #####", ['M'] = "#   ### ### # ##   ##   ##   ##   #",
        ['N'] = "#   ###  ## # ##  ###   ##   ##   #", ['O'] = " ### #   ##   ##   ##   ##   # ### ",
        ['P'] = "#### #   ##   ##### #    #    #    ", ['R'] = "#### #   ##   ##### # #  #  # #   #",
        ['T'] = "#####  #    #    #    #    #    #  ", ['X'] = "#   ##   # # #   #   # # #   ##   #",
        ['Y'] = "#   ##   # # #   #    #    #    #  ", ['3'] = "####     #    # ###     #    ##### ",
    };

    [Fact]
    public void CyrillicGlyphsAreMadeFromTheLatinLetters()
    {
        // A capitals-only font: each 5x7 letter in a 7x9 cell, sprite = character - 32.
        var sprites = Enumerable.Repeat(IndexedImage.Empty, 'Y' - 31).ToArray();
        foreach (var (letter, rows) in Capitals)
            sprites[letter - 32] = new IndexedImage(7, 9, [.. Enumerable.Range(0, 63).Select(i =>
                i % 7 is 0 or 6 || i / 7 is 0 or 8 || rows[(i / 7 - 1) * 5 + i % 7 - 1] == ' ' ? (byte)255 : (byte)1)]);
        var font = new BitmapFont(SpriteSheet.FromImages(sprites), 0, 0);

        var glyphs = CyrillicGlyphs.Build(font);
        Assert.All(CyrillicGlyphs.Russian, letter => Assert.Contains(letter, glyphs.Keys));
        Assert.Equal(sprites['H' - 32].Pixels, glyphs['Н'].Pixels);
        var extended = font.WithGlyphs(glyphs);
        Assert.True(extended.HasGlyph(new Rune('Ж')) && !font.HasGlyph(new Rune('Ж')));
        Assert.Equal((glyphs['Ж'].Width + 7, 9), extended.MeasureLine("ЖH"));
    }
}
