namespace BrileRel.Content.Levels;

/// <summary>
/// What a <c>.level</c> file says of itself: its lines <c>%Name = "..."</c>, <c>%Briefing = "..."</c>
/// and <c>%MapFile = "..."</c>. Its <c>#</c> lines are the level's settings, read as a
/// <see cref="BrileRel.Formats.LevelConfig"/>.
/// </summary>
public sealed record CustomLevelInfo(string Name, string? Briefing, string? MapFile)
{
    /// <summary>Reads a level file's text; a level without a name is not one.</summary>
    public static CustomLevelInfo Parse(string text)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in text.Split('\n'))
        {
            string trimmed = line.Trim();
            int equals = trimmed.IndexOf('=');
            if (!trimmed.StartsWith('%') || equals < 0)
            {
                continue;
            }

            // The value may stand between double quotes; a later line for the same key wins.
            string value = trimmed[(equals + 1)..].Trim();
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
            {
                value = value[1..^1];
            }

            values[trimmed[1..equals].Trim()] = value;
        }

        string name = values.GetValueOrDefault("Name")
            ?? throw new InvalidDataException("The level file gives no %Name.");
        return new CustomLevelInfo(name, values.GetValueOrDefault("Briefing"), values.GetValueOrDefault("MapFile"));
    }
}
