using System.Globalization;
using System.Text;

namespace BrileRel.Formats;

/// <summary>
/// A level's settings, from the text of <c>LEVELS/*.SAM</c> files and custom <c>.level</c> files. Only
/// lines that begin with <c>#</c> carry settings, each <c>#name.Field1.Field2 value1 value2</c> or
/// <c>#name[i].Field1.Field2 value1 value2</c> (values split by spaces or tabs): value n goes to the key
/// <c>name.Fieldn</c> (<c>name[i].Fieldn</c>). A name with no field, such as <c>#visuals[6] 10</c>,
/// keeps its first value under <c>visuals[6].Value</c>. Values beyond the fields are comments; every
/// other line is a comment. A value read later replaces an earlier one.
/// </summary>
public sealed class LevelConfig
{
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    private LevelConfig()
    {
    }

    /// <summary>The value of <paramref name="key"/>, or null when no file set it.</summary>
    public string? this[string key] => _values.GetValueOrDefault(key);

    /// <summary>The value of <paramref name="key"/> as a whole number, or null when it is unset or not a number.</summary>
    public int? GetInt(string key) =>
        int.TryParse(this[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;

    public static LevelConfig Parse(byte[] data)
    {
        LevelConfig config = new();
        config.Apply(data);
        return config;
    }

    /// <summary>Reads more settings over these; where both set a key, the new value wins.</summary>
    public void Apply(byte[] data)
    {
        foreach (string rawLine in Encoding.Latin1.GetString(data).Split('\n'))
        {
            string line = rawLine.Trim();
            if (!line.StartsWith('#'))
                continue;
            string[] tokens = line[1..].Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
                continue;
            // Indices hold no dots: "gbv.SalaryAdd[3]" is the name "gbv" with the field "SalaryAdd[3]".
            string[] parts = tokens[0].Split('.');
            string[] fields = parts.Length == 1 ? ["Value"] : parts[1..];
            for (int i = 0; i < fields.Length && i + 1 < tokens.Length; i++)
                _values[parts[0] + "." + fields[i]] = tokens[i + 1];
        }
    }
}
