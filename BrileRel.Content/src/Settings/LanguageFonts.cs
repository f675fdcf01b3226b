using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace BrileRel.Content.Settings;

/// <summary>
/// The font file chosen for each language, by the language's name (the settings file's
/// <c>unicode_fonts</c>). Names match without regard to case; two sets are equal when they hold
/// the same fonts for the same languages.
/// </summary>
public sealed class LanguageFonts : IReadOnlyDictionary<string, string>, IEquatable<LanguageFonts>
{
    private readonly Dictionary<string, string> _fonts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A set of fonts by language; a later entry for the same language wins.</summary>
    public LanguageFonts(IEnumerable<KeyValuePair<string, string>> fonts)
    {
        foreach ((string language, string path) in fonts)
        {
            _fonts[language] = path;
        }
    }

    /// <summary>No font for any language.</summary>
    public static LanguageFonts None { get; } = new([]);

    public int Count => _fonts.Count;

    public string this[string key] => _fonts[key];

    public IEnumerable<string> Keys => _fonts.Keys;

    public IEnumerable<string> Values => _fonts.Values;

    /// <summary>These fonts with the language's set to <paramref name="path"/>, or taken away when it is null.</summary>
    public LanguageFonts With(string language, string? path)
    {
        LanguageFonts fonts = new(_fonts);
        if (path is null)
        {
            fonts._fonts.Remove(language);
        }
        else
        {
            fonts._fonts[language] = path;
        }

        return fonts;
    }

    public bool ContainsKey(string key) => _fonts.ContainsKey(key);

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out string value) => _fonts.TryGetValue(key, out value);

    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _fonts.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(LanguageFonts? other) =>
        other is not null && other.Count == Count
        && _fonts.All(pair => other.TryGetValue(pair.Key, out string? path) && path == pair.Value);

    public override bool Equals(object? obj) => Equals(obj as LanguageFonts);

    /// <summary>The same whatever order the fonts were added in.</summary>
    public override int GetHashCode() =>
        _fonts.Aggregate(Count, (hash, pair) =>
            hash ^ HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(pair.Key), pair.Value));
}
