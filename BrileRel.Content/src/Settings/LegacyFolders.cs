namespace BrileRel.Content.Settings;

/// <summary>
/// Where the environment points the program's folders: the settings file and the saves, named by
/// environment variables.
/// </summary>
public static class LegacyFolders
{
    /// <summary>The variable's value, or nothing when it is not set.</summary>
    public static string? EnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name);
}
