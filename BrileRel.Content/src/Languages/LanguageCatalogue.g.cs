namespace BrileRel.Content.Languages;

/// <summary>
/// A language: its names (native first, then English) and its font.
/// </summary>
public sealed record CorsixLanguage(IReadOnlyList<string> Names, string Font)
{
    public string NativeName => Names[0];
    public string EnglishName => Names.Count > 1 ? Names[1] : Names[0];

    /// <summary>True for languages drawn with the game's own IBM-PC font.</summary>
    public bool UsesGameFont => Font is null or "cp437";
}
