/*
 * Loads a sectioned table of zero-terminated strings and gives indexed access to it. Parse reads a
 * section count and one entry count per section, then picks the text encoding once with
 * DetectEncoding. It fills each section in turn from one running position, using either the
 * single-byte reader or the code page 936 reader. FixGerman later edits the loaded lists in place,
 * so the indexers see its changes.
 */
using System.Buffers.Binary;
using System.Text;

namespace BrileRel.Formats;

public sealed class StringTable
{
    public enum StringEncoding { Cp437, Cp936, Mik }

    public const int English = 0;
    public const int French = 1;
    public const int German = 2;
    public const int Italian = 3;
    public const int Spanish = 4;
    public const int Swedish = 5;
    public const int Japanese = 6;

    private readonly List<string>[] _sections;

    public StringEncoding Encoding { get; }
    public int SectionCount => _sections.Length;
    /// <summary>
    /// These two indexers throw on out-of-range numbers, whereas SectionSize and Get return 0 and
    /// null instead.
    /// </summary>
    public IReadOnlyList<string> this[int section] => _sections[section];
    public string this[int section, int index] => _sections[section][index];
    public int SectionSize(int section)
        => section < 0 || section >= _sections.Length ? 0 : _sections[section].Count;

    public string? Get(int section, int index)
        => index < 0 || index >= SectionSize(section) ? null : _sections[section][index];

    private StringTable(List<string>[] sections, StringEncoding encoding)
    {
        _sections = sections;
        Encoding = encoding;
    }

    public static StringTable Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2)
            throw new InvalidDataException("A string file needs at least two bytes.");
        ushort number = BinaryPrimitives.ReadUInt16LittleEndian(data);
        // The header is a little-endian 16-bit section count followed by one 16-bit entry count
        // per section, so two sections need 6 bytes.
        int header = (number + 1) * 2;
        if (data.Length < header)
            throw new InvalidDataException(
                $"A string file with {number} sections needs a header of {header} bytes.");

        // All strings follow the header back to back, and their lengths come only from the
        // terminators, not from the header.
        var strings = data[header..];
        var encoding = DetectEncoding(strings);
        var sections = new List<string>[number];
        int position = 0;
        var builder = new StringBuilder();
        for (int section = 0; section < number; section++)
        {
            ushort size = BinaryPrimitives.ReadUInt16LittleEndian(data[((section + 1) * 2)..]);
            var result = new List<string>(size);
            for (int index = 0; index < size; index++)
            {
                builder.Clear();
                // Once the data runs out, the remaining entries of every section become empty
                // strings, so the header's counts are always met.
                if (position < strings.Length)
                    position = encoding == StringEncoding.Cp936
                        ? ReadCp936(strings, position, builder)
                        : ReadSingleByte(strings, position, builder,
                            encoding == StringEncoding.Mik ? MikToUnicode : null);
                result.Add(builder.ToString());
            }
            sections[section] = result;
        }
        return new StringTable(sections, encoding);
    }

    /// <summary>
    /// Returns Mik when the data starts with MikPrefix. Otherwise it counts bytes from 176 to 223
    /// and picks Cp437 only when they are under a tenth of all bytes. With 1000 bytes, 99 such
    /// bytes give Cp437 and 100 give Cp936; empty data gives Cp936, since 0 &lt; 0 is false.
    /// </summary>
    public static StringEncoding DetectEncoding(ReadOnlySpan<byte> strings)
    {
        if (strings.StartsWith(MikPrefix))
            return StringEncoding.Mik;
        int high = 0;
        foreach (byte b in strings)
            if (b is >= 176 and <= 223)
                high++;
        return high * 10 < strings.Length ? StringEncoding.Cp437 : StringEncoding.Cp936;
    }

    /// <summary>
    /// Corrects the loaded text in place; each step checks section sizes first, so a table without
    /// those sections is left alone.
    /// </summary>
    public void FixGerman()
    {
        // When entry 167 of section 43 is 108 UTF-8 bytes long, it is split after its first 45
        // bytes into two entries. Entries 168 to 217 shift up by one, and the section grows to 219
        // if it had 218. The first part is then 45 bytes long, so the check no longer matches on a
        // later call.
        if (SectionSize(43) >= 218 && System.Text.Encoding.UTF8.GetByteCount(_sections[43][167]) == 108)
        {
            var section = _sections[43];
            if (section.Count == 218)
                section.Add("");
            for (int index = 217; index >= 168; index--)
                section[index + 1] = section[index];
            var bytes = System.Text.Encoding.UTF8.GetBytes(section[167]);
            section[168] = System.Text.Encoding.UTF8.GetString(bytes, 45, bytes.Length - 45);
            section[167] = System.Text.Encoding.UTF8.GetString(bytes, 0, 45);
        }
        // When entries 31 and 32 of a 64-entry section 27 are equal, entries 33 to 63 move down
        // one place over the copy at 32, and the count stays 64.
        if (SectionSize(27) == 64 && _sections[27][31] == _sections[27][32])
            for (int i = 32; i < 63; i++)
                _sections[27][i] = _sections[27][i + 1];
        foreach (var section in _sections)
            for (int i = 0; i < section.Count; i++)
            {
                string value = section[i];
                // Each listed spelling is swapped for its replacement by an ordinal,
                // case-sensitive match in every string of every section.
                foreach (var (from, to) in GermanSpelling)
                    value = value.Replace(from, to, StringComparison.Ordinal);
                section[i] = value;
            }
        if (SectionSize(66) > 20)
        {
            var text = _sections[66][20];
            int first = text.IndexOf("%d", StringComparison.Ordinal);
            // Puts positional markers on the two numbers, so "%d Monate, %d Tage" becomes "%2$d
            // Monate, %1$d Tage"; this happens only when "%d Monat" starts at the first marker.
            if (first >= 0 && text.AsSpan(first).StartsWith("%d Monat", StringComparison.Ordinal))
            {
                int second = text.IndexOf("%d", first + 2, StringComparison.Ordinal);
                if (second >= 0)
                    _sections[66][20] = text[..first] + "%2$d"
                        + text[(first + 2)..second] + "%1$d" + text[(second + 2)..];
            }
        }
        // Sections 46 and 47, where present, get a space added to the end of every entry on each
        // call.
        foreach (int index in new[] { 46, 47 })
            if (index < _sections.Length)
                for (int i = 0; i < _sections[index].Count; i++)
                    _sections[index][i] += " ";
    }

    /// <summary>
    /// Appends characters until a zero byte or the end of the data, and returns the position after
    /// the terminator. Bytes below 128 map to themselves; higher bytes go through the given table
    /// at value - 128, or through Cp437.ToUnicode when no table is given.
    /// </summary>
    private static int ReadSingleByte(ReadOnlySpan<byte> data, int position,
        StringBuilder builder, ushort[]? high)
    {
        while (position < data.Length)
        {
            byte value = data[position++];
            if (value == 0)
                break;
            builder.Append((char)(value < 128 ? value : high == null
                ? Cp437.ToUnicode(value)
                : high[value - 128]));
        }
        return position;
    }

    /// <summary>
    /// Decodes code page 936 text until a zero byte, and returns the position after it.
    /// </summary>
    private static int ReadCp936(ReadOnlySpan<byte> data, int position, StringBuilder builder)
    {
        var encoding = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(936)
            ?? throw new InvalidOperationException("Code page 936 is not available.");
        Span<char> pair = stackalloc char[2];
        while (position < data.Length)
        {
            byte first = data[position++];
            if (first == 0)
                break;
            // Bytes below 0x81, 0xff, and a lead byte at the very end are each taken as one
            // character whose code point is the byte value.
            if (first < 0x81 || first == 0xff || position >= data.Length)
            {
                builder.Append((char)first);
                continue;
            }
            byte second = data[position++];
            // Only trail bytes 0x40 to 0xfe form a pair, which is decoded, giving '?' when it does
            // not yield exactly one character.
            bool real = second is >= 0x40 and <= 0xfe;
            if (real)
            {
                ReadOnlySpan<byte> bytes = [first, second];
                int count = encoding.GetChars(bytes, pair);
                builder.Append(count == 1 ? pair[0] : '?');
                // One space directly after a decoded pair is skipped.
                if (position < data.Length && data[position] == ' ')
                    position++;
            }
            else if (second == 0)
            {
                // A zero trail byte ends the string, and the lead byte is kept as a character.
                builder.Append((char)first);
                break;
            }
            else
            {
                // Any other trail byte is kept, together with the lead byte, as two single
                // characters.
                builder.Append((char)first).Append((char)second);
            }
        }
        return position;
    }

    /// <summary>
    /// Characters for bytes 128 to 255 under the Mik encoding, indexed by byte value minus 128.
    /// </summary>
    private static readonly ushort[] MikToUnicode =
    [
        0x0410,0x0411,0x0412,0x0413,0x0414,0x0415,0x0416,0x0417,
        0x0418,0x0419,0x041A,0x041B,0x041C,0x041D,0x041E,0x041F,
        0x0420,0x0421,0x0422,0x0423,0x0424,0x0425,0x0426,0x0427,
        0x0428,0x0429,0x042A,0x042B,0x042C,0x042D,0x042E,0x042F,
        0x0430,0x0431,0x0432,0x0433,0x0434,0x0435,0x0436,0x0437,
        0x0438,0x0439,0x043A,0x043B,0x043C,0x043D,0x043E,0x043F,
        0x0440,0x0441,0x0442,0x0443,0x0444,0x0445,0x0446,0x0447,
        0x0448,0x0449,0x044A,0x044B,0x044C,0x044D,0x044E,0x044F,
        0x2514,0x2534,0x252C,0x251C,0x2500,0x253C,0x2563,0x2551,
        0x255A,0x2554,0x2569,0x2566,0x2560,0x2550,0x256C,0x2510,
        0x2591,0x2592,0x2593,0x2502,0x2524,0x2116,0x00A7,0x2557,
        0x255D,0x2518,0x250C,0x2588,0x2584,0x258C,0x2590,0x2580,
        0x03B1,0x00DF,0x0393,0x03C0,0x03A3,0x03C3,0x00B5,0x03C4,
        0x03A6,0x0398,0x03A9,0x03B4,0x221E,0x03C6,0x03B5,0x2229,
        0x2261,0x00B1,0x2265,0x2264,0x2320,0x2321,0x00F7,0x2248,
        0x00B0,0x2219,0x00B7,0x221A,0x207F,0x00B2,0x25A0,0x00A0,
    ];

    /// <summary>
    /// DetectEncoding picks Mik when the string data begins with these bytes.
    /// </summary>
    private static readonly byte[] MikPrefix = [0x8C, 0xA5, 0xA4, 0xB1, 0xA5];

    /// <summary>
    /// FixGerman applies these pairs in this order.
    /// </summary>
    private static readonly (string From, string To)[] GermanSpelling =
    [
        ("daß", "dass"), ("muß", "muss"), ("läßt", "lässt"), ("Engpaß", "Engpass"),
        ("bißchen", "bisschen"), ("Streß", "Stress"), ("Biß", "Biss"),
        ("Freßpaket", "Fresspaket"), ("Paßt", "Passt"), ("Läßt", "Lässt"),
        ("verantwortungsbewußt", "verantwortungsbewusst"), ("verläßlich", "verlässlich"),
        ("Schlußlicht", "Schlusslicht"), ("unerläßlich", "unerlässlich"),
    ];
}
