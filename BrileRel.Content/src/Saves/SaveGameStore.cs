using System.Buffers.Binary;
using System.Globalization;
using BrileRel.Content.Settings;
using System.IO;
using BrileRel.Sim;
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Definitions;

namespace BrileRel.Content.Saves;

/// <summary>
/// A saved game, as read back from disk.
/// </summary>
public sealed record SavedGame(string LevelName, Simulation Simulation);

/// <summary>
/// Reads and writes saved games.
/// </summary>
/// <remarks>
/// <para>
/// A saved game is the simulation's own save, behind a header carrying what the simulation does
/// not know - the level it was played on, so it can be loaded back.
/// </para>
/// <para>
/// Autosaves live in a folder of their own within the saves folder, on a date-stamped cycle.
/// </para>
/// </remarks>
public sealed class SaveGameStore
{
    /// <summary>
    /// The header version this assembly reads and writes.
    /// </summary>
    /// <remarks>
    /// The simulation under the header has its own version.
    /// </remarks>
    private const int HeaderVersion = 1;
    /// <summary>
    /// Distinct from the replay magic, so neither kind of file is mistaken for the other.
    /// </summary>
    private static readonly byte[] Magic = "CNETSAVE"u8.ToArray();

    /// <summary>
    /// The quick save's file name, within the folder.
    /// </summary>
    public const string QuickSaveName = "quicksave.qs";

    /// <summary>
    /// The autosaves' folder, within the saves folder.
    /// </summary>
    public const string AutosaveFolder = "Autosaves";

    /// <summary>The environment variable that overrides the saves folder.</summary>
    public const string DirectoryVariable = "BRILEREL_SAVES";

    /// <summary>
    /// A store over a folder.
    /// </summary>
    public SaveGameStore(string directory) => Directory = directory;

    /// <summary>
    /// The folder saves are read from and written to.
    /// </summary>
    public string Directory { get; }

    /// <summary>
    /// The quick save's path.
    /// </summary>
    public string QuickSavePath => Path.Combine(Directory, QuickSaveName);

    /// <summary>
    /// The default saves folder: the environment's override, else <c>BrileRel/Saves</c>
    /// under the user's application data.
    /// </summary>
    public static string DefaultDirectory() =>
        LegacyFolders.EnvironmentVariable(DirectoryVariable) is { Length: > 0 } fromEnvironment
            ? fromEnvironment
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrileRel",
                "Saves");

    /// <summary>
    /// The name an autosave is written under: <c>"Autosave-MM-DD.sav"</c>.
    /// </summary>
    public static string AutosaveName(GameDate date) =>
        string.Create(CultureInfo.InvariantCulture, $"Autosave-{date.Month:00}-{date.Day:00}.sav");

    /// <summary>
    /// The path of <paramref name="date"/>'s autosave.
    /// </summary>
    public string AutosavePath(GameDate date) => Path.Combine(Directory, AutosaveFolder, AutosaveName(date));

    /// <summary>
    /// Whether an autosave is due, by <paramref name="frequency"/> and when the date last crossed
    /// midnight from <paramref name="before"/> to <paramref name="after"/>.
    /// </summary>
    public static bool IsAutosaveDue(GameDate before, GameDate after, int frequency = 1) =>
        after.Hour == 0 && after != before && frequency switch
        {
            3 => true,
            2 => after.IsLastDayOfMonth || after.Day is 6 or 13 or 20 or 27,
            1 => after.IsLastDayOfMonth,
            _ => false,
        };

    /// <summary>
    /// Writes a save to a file, atomically.
    /// </summary>
    public static void Save(string path, string levelName, Simulation simulation)
    {
        // GetFullPath keeps a bare file name from giving an empty folder name, which
        // CreateDirectory would reject.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory is not null)
        {
            // Qualified in full because the Directory property hides the System.IO type inside
            // this class.
            System.IO.Directory.CreateDirectory(directory);
        }

        // The save is built in a side file and then moved over the target, so a failed write never
        // leaves a half-written save at the path.
        string staging = path + ".tmp";
        using (FileStream stream = File.Create(staging))
        {
            // leaveOpen keeps the file open after the writer is disposed, and disposing it flushes
            // the header before the simulation's bytes follow it.
            using (BinaryWriter header = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                header.Write(Magic);
                header.Write(HeaderVersion);
                // BinaryWriter writes the name with a length prefix; Load reads it back with
                // BinaryReader.ReadString, which expects that prefix.
                header.Write(levelName);
            }
            simulation.Save(stream);
        }
        File.Move(staging, path, overwrite: true);
    }

    /// <summary>
    /// Reads a save.
    /// </summary>
    /// <param name="path">The save.</param>
    /// <param name="content">The content the level and the simulation are rebuilt from.</param>
    /// <exception cref="InvalidDataException">
    /// The file is not a saved game, or is of a version this assembly cannot read.
    /// </exception>
    public static SavedGame Load(string path, GameContent content)
    {
        using FileStream stream = File.OpenRead(path);
        // leaveOpen lets Simulation.Load carry on reading the same stream from where the header
        // ends.
        using (BinaryReader header = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // ReadBytes returns fewer bytes at end of file instead of throwing, so an empty or
            // tiny file fails the magic check.
            byte[] magic = header.ReadBytes(Magic.Length);
            if (!magic.AsSpan().SequenceEqual(Magic))
            {
                throw new InvalidDataException($"{Path.GetFileName(path)} is not a saved game.");
            }
            int version = header.ReadInt32();
            if (version != HeaderVersion)
            {
                throw new InvalidDataException(
                    $"Saved game version {version} is not supported (expected {HeaderVersion}).");
            }

            // The level name is read before the simulation, as C# evaluates arguments left to
            // right; the two reads must stay in this order to match the file.
            return new SavedGame(header.ReadString(), Simulation.Load(stream, content));
        }
    }

    /// <summary>
    /// The most recently written save, anywhere under this folder (<see langword="null"/> if there
    /// are none).
    /// </summary>
    public string? MostRecentSave()
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return null;
        }
        // All subfolders are searched, so autosaves count; the quick save's .qs name does not
        // match *.sav and is never returned.
        return System.IO.Directory.EnumerateFiles(Directory, "*.sav", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// The most recently written autosave (<see langword="null"/> if there are none).
    /// </summary>
    public string? MostRecentAutosave()
    {
        string folder = Path.Combine(Directory, AutosaveFolder);
        if (!System.IO.Directory.Exists(folder))
        {
            return null;
        }
        // Only the autosave folder itself is searched, not folders below it.
        return System.IO.Directory.EnumerateFiles(folder, "*.sav")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }
}
