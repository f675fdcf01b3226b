using System.Text;
using BrileRel.Formats;
using BrileRel.Sim.Definitions;

namespace BrileRel.Content.Levels;

/// <summary>
/// A level on disk, as a file.
/// </summary>
public sealed record CustomLevelEntry(string Path, CustomLevelInfo Info);

/// <summary>
/// A campaign file on disk.
/// </summary>
public sealed record CustomCampaignEntry(string Path, CustomCampaign Campaign);

/// <summary>
/// Finding player-made levels and campaigns in disk folders.
/// </summary>
public static class CustomGames
{
    /// <summary>
    /// The levels among <paramref name="folders"/>' contents.
    /// </summary>
    public static IReadOnlyList<CustomLevelEntry> FindLevels(params IEnumerable<string> folders) =>
        [.. Files(folders, "*.level")
            .Select(path => Read(path, text => new CustomLevelEntry(path, CustomLevelInfo.Parse(text))))
            .OfType<CustomLevelEntry>()
            .OrderBy(entry => entry.Info.Name, StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// The campaigns among <paramref name="folders"/>' contents that have levels, with a campaign
    /// whose name was already found omitted.
    /// </summary>
    public static IReadOnlyList<CustomCampaignEntry> FindCampaigns(params IEnumerable<string> folders)
    {
        // Names are compared ignoring case, so "Alpha" and "alpha" count as one campaign.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<CustomCampaignEntry> entries = new List<CustomCampaignEntry>();

        foreach (string path in Files(folders, "*.campaign.yaml"))
        {
            CustomCampaign? campaign = Read(path, text => CustomCampaign.ParseYaml(text, "en"));
            // The first campaign with levels to claim a name wins, searching folder by folder and
            // by ordinal path within each; a campaign with no levels claims nothing. An unnamed
            // campaign is keyed by its file name, so "x.campaign.yaml" gives "x.campaign".
            if (campaign?.Levels is { Count: > 0 } && seen.Add(campaign.Name ?? System.IO.Path.GetFileNameWithoutExtension(path)))
            {
                entries.Add(new CustomCampaignEntry(path, campaign));
            }
        }
        // Sorting happens after duplicates are dropped, so which duplicate survives depends on
        // search order, not on this order.
        return [.. entries.OrderBy(
            entry => entry.Campaign.Name ?? System.IO.Path.GetFileNameWithoutExtension(entry.Path),
            StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// The files matching <paramref name="pattern"/> at any depth under <paramref name="folders"/>, which may be absent.
    /// </summary>
    private static IEnumerable<string> Files(IEnumerable<string> folders, string pattern) =>
        folders.Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder, pattern, SearchOption.AllDirectories)
                .Order(StringComparer.Ordinal));

    /// <summary>
    /// Parses a file, or <see langword="null"/> if it cannot be read or does not parse.
    /// </summary>
    private static T? Read<T>(string path, Func<string, T?> parse) where T : class
    {
        try
        {
            return parse(Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }
}
