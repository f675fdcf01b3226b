using System.Text;

namespace BrileRel.Client;

/// <summary>
/// Where a crash is recorded: next to the settings, in the BrileRel settings folder, and shown to
/// the player in an error dialog.
/// </summary>
internal static class CrashReport
{
    /// <summary>
    /// Where crash details are written: next to the settings.
    /// </summary>
    public static string LogPath()
        => Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(BrileRel.Content.Settings.GameConfig.DefaultPath()))
            ?? AppContext.BaseDirectory,
            "crash.log");

    /// <summary>
    /// Route unhandled exceptions on any thread through <see cref="Report"/>, unless a debugger is
    /// attached: then the debugger gets them.
    /// </summary>
    public static void Install()
    {
        // The handler runs for unhandled exceptions on any thread.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // An exception object that is not an Exception is ignored.
            if (e.ExceptionObject is Exception exception && !System.Diagnostics.Debugger.IsAttached)
                Report(exception);
        };
    }

    public static void Report(Exception exception)
    {
        string path = LogPath();
        string details = new StringBuilder()
            .AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "BrileRel {0} crashed at {1:yyyy-MM-dd HH:mm:ss}\n",
                UpdateCheck.CurrentVersion() ?? "unknown version", DateTime.Now)
            .AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}, .NET {1}\n\n", Environment.OSVersion, Environment.Version)
            .Append(exception)
            .Append('\n')
            .ToString();
        string location;
        try
        {
            // Path.Combine always puts a folder before "crash.log", so the directory name is not
            // null.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, details);
            location = "The details are in " + path + ".";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed write still leads to the dialog, with the reason in place of the path.
            // Other exception types propagate out of Report.
            location = $"The details could not be written to {path} ({e.Message}).";
        }

        // The details always go to standard error, whether or not the file was written.
        Console.Error.WriteLine(details);
        NativeDialogs.ShowError("BrileRel",
            $"BrileRel has stopped because of an error.\n\n{exception.Message}\n\n{location}\n" +
            "Please report it at https://issues.example/brilerel with that file.");
    }
}
