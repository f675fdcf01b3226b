using System.IO;

namespace BrileRel.Client.Audio;

/// <summary>
/// Finds a SoundFont to render MIDI music with.
///
/// The first file that resolves wins; a path that does not exist is skipped the same way an
/// absent one is.
/// </summary>
/// <remarks>
/// SoundFont candidates, in order of preference: the configured file, the SoundFonts in the game
/// folder, then common system locations.
/// </remarks>
internal static class SoundFonts
{
    public static string? Find(string? configured, string gameFolder, Func<string, bool>? exists = null)
    {
        // The check can be replaced, so that the search runs without touching the file system.
        exists ??= File.Exists;
        // The order is the preference: the first path for which exists is true wins.
        return new[]
            {
                configured is {Length: > 0} ? configured : null,
                Path.Combine(gameFolder, "GeneralUser-GS.sf2"),
                Path.Combine(gameFolder, "FluidR3_GM.sf2"),
                Path.Combine(gameFolder, "FluidR3.sf3"),
                "/usr/share/soundfonts/default.sf2",
                "/usr/share/sounds/sf2/FluidR3_GM.sf2",
                "/usr/share/soundfonts/FluidR3_GM.sf2",
                "/usr/share/sounds/sf2/default-GM.sf2"
            }
            .FirstOrDefault(path => path is not null && exists(path));
    }
}
