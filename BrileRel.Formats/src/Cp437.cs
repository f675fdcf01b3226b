using System.Text;

namespace BrileRel.Formats;

/// <summary>Code page 437, the DOS character set of the game's texts.</summary>
public static class Cp437
{
    private static readonly char[] Characters = CodePagesEncodingProvider.Instance.GetEncoding(437)!
        .GetChars([.. Enumerable.Range(0, 256).Select(value => (byte)value)]);

    public static char ToUnicode(byte value) => Characters[value];
}
