using BrileRel.Content;

namespace BrileRel.Client.Ui;

/// <summary>
/// Every voice line is keyed by the sound file's name minus its
/// extension, lower-cased
/// (`011-i-have-been-asked-to-show-you-around.wav`
/// -> `subtitles.011-i-have-been-asked-to-show-you-around`).
/// A line with no text under its key simply shows no subtitle.
/// </summary>
internal sealed class Subtitles
{
    /// <summary>How long a subtitle stays up, in milliseconds.</summary>
    public const long Lifetime = 5000;

    /// <summary>
    /// Kept in queue order with no merging, so the same line queued twice shows twice.
    /// </summary>
    private readonly List<(string Text, long Until)> _shown = new();

    /// <summary>The subtitles now on screen, oldest first.</summary>
    public IReadOnlyList<string> Shown => _shown.Select(subtitle => subtitle.Text).ToList();

    public static string TextOf(OriginalTexts texts, string sound)
    {
        var key = Path.GetFileNameWithoutExtension(sound).ToLowerInvariant();
        // An empty name or missing texts gives null, which Queue treats as no subtitle.
        return key.Length > 0 ? texts?.Named("subtitles." + key) : null;
    }

    public void Queue(OriginalTexts texts, string sound, long now)
    {
        var text = TextOf(texts, sound);
        if (text != null) _shown.Add((text, now + Lifetime));
    }

    /// <summary>
    /// A line queued at 1000 goes at exactly 6000, since the check is &gt;=.
    /// </summary>
    public void Update(long now) => _shown.RemoveAll(subtitle => now >= subtitle.Until);
}
