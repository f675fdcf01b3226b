using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileRel.Client;

/// <summary>A release newer than the running one, and where to get it.</summary>
internal sealed record UpdateInfo(string CurrentVersion, string NewVersion, string Description, string DownloadUrl);

/// <summary>
/// The running version, and the look for a newer release.
/// </summary>
internal static class UpdateCheck
{
    /// <summary>
    /// The running version (the program's informational version without its build details), or null.
    /// </summary>
    public static string? CurrentVersion() =>
        typeof(UpdateCheck).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0];

    /// <summary>
    /// A release newer than <paramref name="current"/>, or null when no release feed answers. The
    /// feed's address is BRILEREL_UPDATE_FEED; without it no connection is made.
    /// </summary>
    public static async Task<UpdateInfo?> FindAsync(string? current)
    {
        string? feed = Environment.GetEnvironmentVariable("BRILEREL_UPDATE_FEED");
        if (string.IsNullOrEmpty(feed) || !Version.TryParse(current, out Version? running))
            return null;
        try
        {
            using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(5) };
            Release? release = JsonSerializer.Deserialize<Release>(await client.GetStringAsync(feed));
            return Version.TryParse(release?.Version, out Version? newest) && newest > running
                ? new UpdateInfo(current, release.Version, release.Description ?? "", release.DownloadUrl ?? "")
                : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                      or InvalidOperationException or UriFormatException)
        {
            // No answer, a refused connection, a timeout or an unreadable feed: nothing to show.
            return null;
        }
    }

    /// <summary>The release feed: one small JSON document.</summary>
    private sealed record Release(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("description")] string? Description,
        [property: JsonPropertyName("download_url")] string? DownloadUrl);
}
