namespace BrileRel.Client.Ui.Windows;

/// <summary>Theme Hospital's fonts, listed as the player can choose between them.</summary>
internal sealed record LanguageFontChoices(string Default, IReadOnlyList<(string Name, string File)> Fonts)
{
    /// <summary>
    /// These are labels offered besides the entries listed in Fonts.
    /// </summary>
    public const string GameFont = "Game font";
    public const string SystemFont = "System";
}
