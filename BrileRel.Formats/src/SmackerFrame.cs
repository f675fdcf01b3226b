namespace BrileRel.Formats;

/// <summary>
/// One decoded Smacker video frame: an indexed picture, its palette, and any
/// audio carried with it.
/// </summary>
public sealed record SmackerFrame(
    byte[] Pixels,
    byte[] Palette,
    IReadOnlyDictionary<int, byte[]> Audio);
