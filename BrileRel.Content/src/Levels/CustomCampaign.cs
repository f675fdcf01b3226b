using BrileRel.Content.Settings;

namespace BrileRel.Content.Levels;

/// <summary>
/// A player-made campaign, a <c>*.campaign.yaml</c> file: its <c>name</c>, <c>description</c>,
/// <c>levels</c> (the level files in playing order, beside it) and whether the game's movies play
/// between its levels (<c>movie: true</c>). The name and the description may be given by
/// language, e.g. <c>name: {en: Islands, de: Inseln}</c>.
/// </summary>
public sealed record CustomCampaign(string? Name, string? Description, IReadOnlyList<string> Levels, bool Movie)
{
    /// <summary>
    /// Reads a campaign file's text, taking the texts in <paramref name="language"/>, else in English.
    /// </summary>
    public static CustomCampaign ParseYaml(string text, string language = "en")
    {
        Dictionary<string, object?> values = SettingsYaml.Parse(text);

        string? Text(string key) => values.GetValueOrDefault(key) switch
        {
            string plain => plain,
            Dictionary<string, object?> byLanguage =>
                (byLanguage.GetValueOrDefault(language) ?? byLanguage.GetValueOrDefault("en")) as string,
            _ => null,
        };

        IReadOnlyList<string> levels = values.GetValueOrDefault("levels") is List<object?> list
            ? [.. list.OfType<string>()]
            : [];
        return new CustomCampaign(Text("name"), Text("description"), levels, values.GetValueOrDefault("movie") is true);
    }
}
