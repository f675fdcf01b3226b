using System.CommandLine;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BrileRel.Client.Input;
using BrileRel.Content.Settings;
using BrileRel.Formats;

[assembly: InternalsVisibleTo("BrileRel.Tests")]

namespace BrileRel.Client;

/// <summary>
/// The program's start: the command line, the settings file, the game folder, then the game.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        CrashReport.Install();
        ParseResult parse = ClientCommandLine.Parse(args);
        // --help, --version and errors are the parse result's to answer; an error exits non-zero.
        if (parse.Action is not null)
            return parse.Invoke();
        ClientOptions options = ClientCommandLine.Bind(parse);
        string configPath = options.ConfigPath ?? GameConfig.DefaultPath();
        GameConfig config = GameConfig.Load(configPath);
        if (FindInstall(options.GamePath, config, configPath, out string complaint) is not { } install)
        {
            Console.Error.WriteLine(complaint);
            return 1;
        }
        // The first-run prompt saves the picked folder to the file, so the game goes on with the file.
        config = GameConfig.Load(configPath);
        try
        {
            if (options.ScriptPath is { } script)
                InputScript.Current = InputScript.Load(script);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            // A script that cannot be read or has a bad line is named with the line, like a command-line error.
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
        try
        {
            using BrileRelGame game = new(install, options, config, configPath);
            game.Run();
            return 0;
        }
        catch (Exception exception) when (!Debugger.IsAttached)
        {
            CrashReport.Report(exception);
            return 1;
        }
    }

    /// <summary>
    /// The game folder: the one given, else the settings' one (unless it is the placeholder), else
    /// the game where it is usually installed, else the one the player picks. Null, with the
    /// complaint, when the folder named is refused or none is found or picked.
    /// </summary>
    internal static ThemeHospitalInstall? FindInstall(string? folder, GameConfig config, string configPath, out string complaint)
    {
        folder ??= config.ThemeHospitalInstall is { Length: > 0 } remembered && remembered != GameConfig.PlaceholderInstall
            ? remembered
            : null;
        if (folder is not null)
            return ThemeHospitalInstall.TryOpen(folder, out ThemeHospitalInstall? install, out complaint) ? install : null;
        complaint = "No game folder was found or chosen. Give the folder that contains DATA, LEVELS and QDATA.";
        return ThemeHospitalInstall.FindInUsualPlaces() ?? FirstRun.AskForInstall(config, configPath);
    }
}
