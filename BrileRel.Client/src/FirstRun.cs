using BrileRel.Content.Settings;
using BrileRel.Formats;

namespace BrileRel.Client;

/// <summary>
/// The first-run prompt: the native folder picker asks for the Theme Hospital folder, then the
/// folder is verified and remembered in the settings file.
/// </summary>
internal static class FirstRun
{
    /// <summary>
    /// The picked installation, verified and remembered in the settings, or null when the player
    /// chose not to pick one.
    /// </summary>
    public static ThemeHospitalInstall? AskForInstall(GameConfig config, string configPath)
    {
        // Answering no returns null without touching the settings.
        if (!NativeDialogs.AskYesNo("BrileRel", "BrileRel needs the data files of the original Theme Hospital (GOG, EA app or CD), and could not find them.\n\nChoose the Theme Hospital folder now?"))
            return null;

        string? folder;
        // The picker returns null on cancel, which ends the loop and the prompt.
        while ((folder = NativeDialogs.PickFolder("Choose the Theme Hospital folder (the one that contains DATA, LEVELS and QDATA)")) is not null)
        {
            if (ThemeHospitalInstall.TryOpen(folder, out ThemeHospitalInstall? install, out string complaint))
            {
                try
                {
                    (config with { ThemeHospitalInstall = install.RootPath }).Save(configPath);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Console.Error.WriteLine($"The settings file {configPath} could not be written ({e.Message}).");
                }

                return install;
            }

            // The complaint from TryOpen tells the player why the folder was refused.
            if (!NativeDialogs.AskYesNo("BrileRel", complaint + "\n\nChoose another folder?"))
                return null;
        }

        return null;
    }
}
