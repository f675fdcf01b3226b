using System.Globalization;

namespace BrileRel.Client.Ui;

/// <summary>How the just-load window names the level just loaded — <c>JustLoadArray.cpp</c>
/// <c>JustLoadArrayClass::getString</c> lines 30–34, and the strings file's line 34.</summary>
internal static class LevelNames
{
    public static string WardName(string levelName)
    {
        // "LEVEL.L12" gives 12 and "Ward No. 12". NumberStyles.None rejects signs and spaces, so
        // "LEVEL.L-1" or a bare "LEVEL.L" is shown unchanged.
        var number = OriginalLevelNumber(levelName);
        return number is null ? levelName : UiText.Format("brilerel.status.ward", "Ward No. %1%", number.Value);
    }

    /// <summary>The number of a <c>LEVEL.L&lt;n&gt;</c> level, or <see langword="null"/> for any other name.</summary>
    public static int? OriginalLevelNumber(string levelName) =>
        levelName.StartsWith("LEVEL.L", StringComparison.OrdinalIgnoreCase) && int.TryParse(levelName.AsSpan(7), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : null;
}
