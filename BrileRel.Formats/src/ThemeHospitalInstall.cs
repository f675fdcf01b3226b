using System.Diagnostics.CodeAnalysis;

namespace BrileRel.Formats;

/// <summary>
/// The original game's folder, which the program reads everything from. Folder and file names are
/// matched regardless of case (the game's own are upper case), and RNC-packed files are read unpacked.
/// What it reads:
/// <list type="bullet">
/// <item><c>DATA</c>, <c>LEVELS</c> and <c>QDATA</c> must be there; the callers read files of these by
/// name (<c>DATA/MPALETTE.DAT</c>, <c>LEVELS/LEVEL.Ln</c>, <c>LEVELS/FULL00.SAM</c> ...).</item>
/// <item>Sprite sheets <c>NAME.TAB</c> + <c>NAME.DAT</c> (<see cref="SpriteSheet"/>), palettes
/// (<see cref="Palette"/>), raw bitmaps <c>NAME.DAT</c> of width x height bytes.</item>
/// <item>The sound archive <c>SOUND/DATA/SOUND-n.DAT</c> of language n, else <c>SOUND-0.DAT</c>
/// (<see cref="SoundArchive"/>).</item>
/// <item>Movies in <c>ANIMS</c>: <c>INTRO.SMK</c>, <c>DEMO.SMK</c>, <c>WINGAME.SMK</c>,
/// <c>WINLEVEL.SMK</c>, <c>LOSE1.SMK</c>-<c>LOSE6.SMK</c> and <c>AREA01V.SMK</c>-<c>AREA12V.SMK</c>
/// (before level 1-12); missing ones are left out.</item>
/// <item>The music: every <c>SOUND/MIDI/*.XMI</c> (<see cref="Xmi"/>), in name order.</item>
/// </list>
/// </summary>
public sealed class ThemeHospitalInstall
{
    private static readonly string[] RequiredFolders = ["DATA", "LEVELS", "QDATA"];

    private ThemeHospitalInstall(string rootPath) => RootPath = rootPath;

    /// <summary>The game's folder, a full path.</summary>
    public string RootPath { get; }

    /// <summary>
    /// Opens <paramref name="folder"/> when it holds the game's DATA, LEVELS and QDATA folders; otherwise
    /// <paramref name="complaint"/> says why not.
    /// </summary>
    public static bool TryOpen(string folder, [NotNullWhen(true)] out ThemeHospitalInstall? install, out string complaint)
    {
        install = null;
        if (!Directory.Exists(folder))
        {
            complaint = $"The folder {folder} does not exist.";
            return false;
        }
        ThemeHospitalInstall candidate = new(Path.GetFullPath(folder));
        string[] missing = [.. RequiredFolders.Where(name => candidate.FindDirectory(name) is null)];
        if (missing.Length > 0)
        {
            complaint = $"The folder {folder} has no {string.Join(", ", missing)} folder, so it is not the game's folder (the one that contains DATA, LEVELS and QDATA).";
            return false;
        }
        install = candidate;
        complaint = string.Empty;
        return true;
    }

    /// <summary>
    /// The game where it is usually found: the current folder, the program's, a folder one or two levels
    /// under the program folders, the home folder or Wine's drive C, or a CD; null when none.
    /// </summary>
    public static ThemeHospitalInstall? FindInUsualPlaces()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] bases = [.. new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Path.GetPathRoot(Environment.SystemDirectory) ?? string.Empty,
            home,
            Path.Combine(home, ".wine/drive_c/Program Files (x86)"),
            Path.Combine(home, ".wine/drive_c/Program Files"),
            Path.Combine(home, ".wine/drive_c"),
        }.Where(path => path.Length > 0)];
        IEnumerable<string> cds = DriveInfo.GetDrives()
            .Where(drive => drive.DriveType == DriveType.CDRom && drive.IsReady)
            .SelectMany(drive => Subfolders(drive.RootDirectory.FullName).Prepend(drive.RootDirectory.FullName));
        IEnumerable<string> candidates = new[] { Environment.CurrentDirectory, AppContext.BaseDirectory }
            .Concat(bases.SelectMany(path => Subfolders(path).SelectMany(folder => Subfolders(folder).Prepend(folder))))
            .Concat(cds);
        foreach (string candidate in candidates)
        {
            if (TryOpen(candidate, out ThemeHospitalInstall? install, out _))
                return install;
        }
        return null;
    }

    /// <summary>The full path of <paramref name="folder"/> (one name or a path with /) in the game's folder, or null.</summary>
    public string? FindDirectory(string folder)
    {
        string? path = RootPath;
        foreach (string name in folder.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
            path = path is null ? null : Find(path, name, directory: true);
        return path;
    }

    public bool FileExists(string folder, string file) => FindFile(folder, file) is not null;

    /// <summary>The file's bytes, unpacked when RNC-packed.</summary>
    /// <exception cref="FileNotFoundException">The game's folder has no such file.</exception>
    public byte[] ReadDataFile(string folder, string file) => Rnc.DecompressIfNeeded(File.ReadAllBytes(
        FindFile(folder, file) ?? throw new FileNotFoundException($"{folder}/{file} is not in the game's folder {RootPath}.", file)));

    public Palette LoadPalette(string folder, string file) => Palette.Parse(ReadDataFile(folder, file));

    /// <summary>The sprites of <c>name.TAB</c> and <c>name.DAT</c>; <paramref name="complex"/> picks the DAT's complex encoding.</summary>
    public SpriteSheet LoadSpriteSheet(string folder, string name, bool complex = false) =>
        SpriteSheet.Parse(ReadDataFile(folder, name + ".TAB"), ReadDataFile(folder, name + ".DAT"), complex);

    /// <summary>The picture <c>name.DAT</c>: <paramref name="width"/> x <paramref name="height"/> palette indices, row by row.</summary>
    /// <exception cref="InvalidDataException">The file is too short.</exception>
    public IndexedImage LoadRawBitmap(string folder, string name, int width, int height)
    {
        byte[] data = ReadDataFile(folder, name + ".DAT");
        if (data.Length < width * height)
            throw new InvalidDataException($"{folder}/{name}.DAT holds {data.Length} bytes, not the {width} x {height} of its picture.");
        return new IndexedImage(width, height, data[..(width * height)]);
    }

    /// <summary>The sound archive of <paramref name="language"/>, else the first language's; null when there is none.</summary>
    public SoundArchive? LoadSounds(int language)
    {
        string? path = FindFile("SOUND/DATA", $"SOUND-{language}.DAT") ?? FindFile("SOUND/DATA", "SOUND-0.DAT");
        return path is null ? null : SoundArchive.Parse(Rnc.DecompressIfNeeded(File.ReadAllBytes(path)));
    }

    /// <summary>The game's movies that are there.</summary>
    public MovieFiles Movies()
    {
        string? Movie(string name) => FindFile("ANIMS", name + ".SMK");
        Dictionary<int, string> Numbered(int count, Func<int, string> name) => Enumerable.Range(1, count)
            .Select(number => (number, path: Movie(name(number))))
            .Where(movie => movie.path is not null)
            .ToDictionary(movie => movie.number, movie => movie.path!);
        return new MovieFiles(Movie("INTRO"), Movie("DEMO"), Movie("WINGAME"), Movie("WINLEVEL"),
            Numbered(6, number => $"LOSE{number}"), Numbered(12, number => $"AREA{number:00}V"));
    }

    /// <summary>The game's own soundtrack.</summary>
    public IReadOnlyList<MusicTrack> MusicTracks() =>
        FindDirectory("SOUND/MIDI") is { } folder ? Tracks(folder, ["XMI"], SearchOption.TopDirectoryOnly) : [];

    /// <summary>The player's own music: the files in <paramref name="folder"/> and below it with one of the extensions (upper case, no dot).</summary>
    public static IReadOnlyList<MusicTrack> OwnMusicTracks(string folder, IEnumerable<string> recordedExtensions, IEnumerable<string> instructionalExtensions) =>
        Directory.Exists(folder) ? Tracks(folder, [.. recordedExtensions, .. instructionalExtensions], SearchOption.AllDirectories) : [];

    private static MusicTrack[] Tracks(string folder, HashSet<string> extensions, SearchOption search) =>
        [.. Directory.EnumerateFiles(folder, "*", search)
            .Where(path => extensions.Contains(Path.GetExtension(path).TrimStart('.').ToUpperInvariant()))
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(path => new MusicTrack(path, Path.GetFileNameWithoutExtension(path)))];

    private string? FindFile(string folder, string file) =>
        FindDirectory(folder) is { } directory ? Find(directory, file, directory: false) : null;

    private static string? Find(string parent, string name, bool directory)
    {
        string exact = Path.Combine(parent, name);
        if (directory ? Directory.Exists(exact) : File.Exists(exact))
            return exact;
        return (directory ? Directory.EnumerateDirectories(parent) : Directory.EnumerateFiles(parent))
            .FirstOrDefault(path => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase));
    }

    private static IEnumerable<string> Subfolders(string folder)
    {
        try
        {
            return Directory.Exists(folder) ? [.. Directory.EnumerateDirectories(folder)] : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
