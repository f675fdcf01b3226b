using System.Reflection;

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
    /// program names no feed, so nothing answers and no connection is made.
    /// </summary>
    public static Task<UpdateInfo?> FindAsync(string? current) => Task.FromResult<UpdateInfo?>(null);
}
