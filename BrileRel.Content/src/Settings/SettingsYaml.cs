using System.Globalization;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace BrileRel.Content.Settings;

// The settings vocabulary is plain YAML maps keyed by plain names; this reads one document into a Dictionary<string, object> whose values are string | decimal | bool | List<object> | Dictionary<string, object> | null. Keys keep source order. Booleans, nulls and decimals are recognised on plain (unquoted) scalars only (so x: 'true' is the string "true").
internal static class SettingsYaml
{
    public static Dictionary<string, object?> Parse(string text)
    {
        var stream = new YamlStream();
        try
        {
            stream.Load(new StringReader(text));
        }
        catch (YamlDotNet.Core.YamlException ex)
        {
            // Surfacing the source line keeps the loader's wrapping diagnostic user-meaningful rather than a bare "parser error".
            throw new InvalidDataException($"line {ex.Start.Line}: {ex.Message}", ex);
        }

        // A stream with no documents is treated identically to an empty mapping.
        if (stream.Documents.Count == 0)
        {
            return new Dictionary<string, object?>(StringComparer.Ordinal);
        }

        // Only the first document is read; any later ones are ignored.
        if (stream.Documents[0].RootNode is not YamlMappingNode root)
        {
            throw new InvalidDataException("The settings are not a mapping of names to values.");
        }

        return Mapping(root);
    }

    // Quotes a name (or name-like text) by the YAML single-quoted scalar rule: single quotes with an embedded quote doubled.
    public static string Quote(string value)
    {
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    private static Dictionary<string, object?> Mapping(YamlMappingNode mapping)
    {
        // Ordinal comparison keeps names case-sensitive, so "Speed" and "speed" are separate keys.
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (KeyValuePair<YamlNode, YamlNode> pair in mapping.Children)
        {
            // A key that is not a scalar becomes the empty string, so several such keys share one
            // entry and the last one wins.
            string key = (pair.Key as YamlScalarNode)?.Value ?? string.Empty;
            map[key] = Value(pair.Value);
        }

        return map;
    }

    private static object? Value(YamlNode node)
    {
        switch (node)
        {
            case YamlMappingNode nested:
                return Mapping(nested);
            case YamlSequenceNode sequence:
                return sequence.Children.Select(Value).ToList();
            case YamlScalarNode scalar:
                // Quoted and block scalars are always strings; only the remaining (plain) scalars are interpreted.
                return scalar.Style is ScalarStyle.SingleQuoted or ScalarStyle.DoubleQuoted or ScalarStyle.Literal or ScalarStyle.Folded
                    ? scalar.Value ?? string.Empty
                    : Plain(scalar.Value ?? string.Empty);
            // Any other node kind becomes null.
            default:
                return null;
        }
    }

    // Plain-scalar literals, case-insensitive: true/false, and empty, ~ or null as null. Text that parses as an invariant-culture decimal becomes a decimal; anything else stays a string.
    private static object? Plain(string text)
    {
        // Lowercasing makes "TRUE" and "Null" match; words such as "yes" stay strings.
        switch (text.ToLowerInvariant())
        {
            case "true":
                return true;
            case "false":
                return false;
            case "" or "~" or "null":
                return null;
        }

        // Float allows a sign, decimal point, exponent and surrounding whitespace but no thousands
        // separators: "1e3" gives 1000, while "1,000" or "1e30" (beyond decimal range) stay
        // strings.
        return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number) ? number : text;
    }
}
