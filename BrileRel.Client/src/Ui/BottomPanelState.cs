using Microsoft.Xna.Framework;

namespace BrileRel.Client.Ui;

/// <summary>Everything the bottom strip shows: balance, reputation, date, the info lines,
/// the pause word, the faxes with their keys, which buttons are on or lit, and the hover
/// hint.</summary>
internal sealed record BottomPanelState(
    long Balance, int Reputation, string Date, DynamicInfoLines Info, string? Pause,
    IReadOnlyList<string> Faxes, Func<string, bool> IsOn, Func<string, bool> IsLit,
    IReadOnlyList<string>? FaxKeys = null, string? Hint = null);
