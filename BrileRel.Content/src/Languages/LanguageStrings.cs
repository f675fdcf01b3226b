/*
 * Keeps language texts in an ordinal name-to-text map, plus a map from (section, index) pairs to
 * names, so lookups by section and index resolve through the name. List reads numbered entries
 * name.1, name.2 and so on, and Below returns every entry under a dotted prefix. GameName.Rebrand
 * replaces the old product name in text with Name and adjusts a preceding article and some
 * grammatical suffixes.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BrileRel.Content.Languages;

/// <summary>Language strings by name, with nested names and names mapped from original section and index.</summary>
public sealed class LanguageStrings
{
    private readonly Dictionary<string, string> _strings = new(StringComparer.Ordinal);
    private readonly Dictionary<(int Section, int Index), string> _originalNames = [];
    public IReadOnlyDictionary<string, string> Strings => _strings;

    public string? Get(string name) => _strings.GetValueOrDefault(name);
    /// <summary>
    /// Returns null both when the pair is unmapped and when the mapped name has no text.
    /// </summary>
    public string? Original(int section, int index) =>
        _originalNames.TryGetValue((section, index), out var name) ? Get(name) : null;
    public string? OriginalName(int section, int index) =>
        _originalNames.GetValueOrDefault((section, index));
    public IReadOnlyList<string> List(string name)
    {
        var values = new List<string>();
        // Counting starts at 1 and stops at the first gap, so with "x.1" and "x.3" present only
        // "x.1" is returned.
        for (var i = 1; Get(name + '.' + i.ToString(CultureInfo.InvariantCulture)) is { } value; i++)
            values.Add(value);
        return values;
    }
    internal void Set(string name, string text) => _strings[name] = text;
    internal void Remove(string name) => _strings.Remove(name);
    /// <summary>
    /// TryAdd keeps the first mapping for a pair and ignores later ones.
    /// </summary>
    internal void MapOriginal(int section, int index, string name) =>
        _originalNames.TryAdd((section, index), name);

    internal List<(string Suffix, string Text)> Below(string name)
    {
        var prefix = name + '.';
        // The suffix keeps its leading dot: for name "a", key "a.b.c" yields ".b.c"; the order
        // follows dictionary enumeration.
        return _strings.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal))
            .Select(pair => (pair.Key[name.Length..], pair.Value)).ToList();
    }
}

public static partial class GameName
{
    /// <summary>Product name shown in place of the original project's name.</summary>
    public const string Name = "BrileRel";

    public static string Rebrand(string text, string? language = null)
    {
        // Texts without the literal substring skip the regex.
        if (!text.Contains("Corsix", StringComparison.Ordinal)) return text;
        // A null language counts as not Hungarian.
        var hungarian = string.Equals(language, "Hungarian", StringComparison.OrdinalIgnoreCase);
        return CorsixTH().Replace(text, match =>
        {
            var article = match.Groups["article"];
            // Hungarian turns the article "a" into "az". A matched suffix is rewritten, so
            // "CorsixTH:ta" becomes "BrileRelia".
            return (article.Success ? article.Value + (hungarian ? "z " : " ") : "") + Name +
                match.Groups["suffix"].Value switch
                {
                    ":ta" => "ia", ":n" => "in", "-t" => "ot", "-nak" => "nak", "-ban" => "ban",
                    _ => ""
                };
        });
    }

    /// <summary>
    /// The name matches only when no letter, digit, dot, slash, hash or hyphen precedes it, and,
    /// without a suffix, when no letter, digit, slash or ".com" follows, so paths and web addresses
    /// are left unchanged.
    /// </summary>
    [GeneratedRegex(@"(?:(?<![\p{L}\p{N}])(?<article>[aA]) )?(?<![A-Za-z0-9./#-])Corsix-?TH(?:(?<suffix>:ta|:n|-t|-nak|-ban)(?![A-Za-z0-9\p{L}])|(?![A-Za-z0-9/]|\.com))")]
    private static partial Regex CorsixTH();
}
