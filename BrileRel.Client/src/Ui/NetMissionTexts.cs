using BrileRel.Sim.Economy;

namespace BrileRel.Client.Ui;

/// <summary>
/// The co-op mission windows' words: the lines that open a mission and the lines that
/// report its result.
/// </summary>
internal static class NetMissionTexts
{
    /// <summary>
    /// These are zero-based. Original adds one to both the section and the line before asking the
    /// host.
    /// </summary>
    private const int MissionsSection = 66;
    private const int ResultsSection = 67;

    /// <summary>
    /// The lines a co-op player reads when a mission starts, from the game's own texts
    /// where they are present.
    /// </summary>
    public static IReadOnlyList<string> Mission(IWindowHost host, NetMissionRule mission, int monthsLeft)
    {
        var index = mission.Criterion switch
        {
            NetCriterion.Reputation => 23,
            NetCriterion.NotLowestReputation => 25,
            _ => (int)mission.Criterion * 3 - 1,
        };
        var opening = Original(host, MissionsSection, index);
        var line = opening is null
            ? UiText.Format("brilerel.netmission.fallback", "Mission %1%: %2% months",
                (int)mission.Criterion, monthsLeft)
            : mission.HasValue
                ? Fill(opening, mission.Value, monthsLeft) : Fill(opening, monthsLeft);
        var lines = new List<string> { line };

        // The lower criteria carry a second line.
        if ((int)mission.Criterion < (int)NetCriterion.Reputation)
        {
            var clause = Original(host, MissionsSection, index + 1);
            if (clause is not null)
                lines.Add(clause);
        }
        return lines;
    }

    /// <summary>
    /// The mission's end: whether the local hospital passed, then who failed. An
    /// all-failed round says only so.
    /// </summary>
    public static IReadOnlyList<string> Result(
        IWindowHost host, NetMissionResult result, int player, Func<int, string> hospitalName)
    {
        var lines = new List<string>();
        if (result.AllFailed)
        {
            lines.Add(Original(host, ResultsSection, 0)
                ?? UiText.Get("brilerel.netmission.all_failed", "Nobody completed the mission. The game goes on."));
            return lines;
        }

        // There is no personal line when the player is out of range or their entry is null. A null
        // entry is not counted as failed below either.
        switch (player >= 0 && player < result.Passed.Count ? result.Passed[player] : null)
        {
            case true:
                lines.Add(Original(host, ResultsSection, 4)
                    ?? UiText.Get("brilerel.netmission.passed", "You have completed the mission."));
                break;
            case false:
                lines.Add(Original(host, ResultsSection, 2)
                    ?? UiText.Get("brilerel.netmission.failed", "You have failed the mission."));
                break;
        }

        // Includes the local player when they failed, in player order.
        var failed = Enumerable.Range(0, result.Passed.Count)
            .Where(i => result.Passed[i] is false)
            .Select(hospitalName)
            .ToList();
        if (failed.Count > 0)
            lines.Add(UiText.Format("brilerel.netmission.who_failed", "Failed the mission: %1%",
                string.Join(", ", failed)));
        return lines;
    }

    /// <summary>One of the game's own texts, or null when the host has none.</summary>
    private static string? Original(IWindowHost host, int section, int index) =>
        host.Texts?.String(section + 1, index + 1);

    /// <summary>
    /// Fills a C-style format: %1$d, %2$d and so on address their arguments by number;
    /// otherwise each %d takes the next number in order.
    /// </summary>
    internal static string Fill(string text, params int[] numbers)
    {
        // Any $d switches the whole text to numbered mode, where a plain %d stays as it is.
        // Fill("%2$d of %1$d", 3, 7) gives "7 of 3".
        if (text.Contains("$d", StringComparison.Ordinal))
            for (var i = 0; i < numbers.Length; i++)
                text = text.Replace(
                    $"%{i + 1}$d", numbers[i].ToString(System.Globalization.CultureInfo.InvariantCulture),
                    StringComparison.Ordinal);
        else
            foreach (var number in numbers)
            {
                // Each number replaces the first remaining %d. Surplus numbers are dropped and
                // surplus %d are kept.
                var at = text.IndexOf("%d", StringComparison.Ordinal);
                if (at < 0)
                    break;
                text = string.Concat(
                    text.AsSpan(0, at),
                    number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    text.AsSpan(at + 2));
            }
        return text;
    }
}
