using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BrileRel.Client.Rendering;

/// <summary>
/// The Unicode TrueType fonts for text the bitmap fonts cannot draw: the configured path,
/// the bundled fonts in the given folder, then the ordinary system font files.
/// </summary>
internal sealed class UnicodeFonts : IDisposable
{
    /// <summary>Font files searched for in the given folder, preferred in this order.</summary>
    public static readonly string[] BundledNames = ["CorsixTHUnicode.ttf", "GoNotoKurrent-Regular.ttf"];

    private readonly Func<string, bool> _exists;
    private readonly Func<string, byte[]> _read;
    /// <summary>
    /// Failed loads are cached as null too, so a missing or unreadable path is not retried. Paths
    /// compare case-insensitively.
    /// </summary>
    private readonly Dictionary<string, TrueTypeFace?> _faces = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="configured">The <c>unicode_font</c> setting; empty to ignore it.</param>
    /// <param name="folder">The folder searched for <see cref="BundledNames"/>.</param>
    /// <param name="systemFonts">System fallback files; null uses <see cref="DefaultSystemFonts"/>.</param>
    /// <param name="exists">Tells whether a font file exists.</param>
    /// <param name="read">Reads a font file as bytes.</param>
    public UnicodeFonts(string? configured, string folder, IEnumerable<string>? systemFonts = null,
                        Func<string, bool>? exists = null, Func<string, byte[]>? read = null)
    {
        _exists = exists ?? File.Exists;
        _read = read ?? File.ReadAllBytes;
        Configured = configured;

        List<string> paths = [];
        // A blank setting is dropped, which leaves Preferred holding only the bundled paths.
        if (!string.IsNullOrWhiteSpace(configured))
            paths.Add(configured);
        paths.AddRange(BundledNames.Select(name => Path.Combine(folder, name)));
        Preferred = paths;

        // Copied once here, so a lazily built list of system fonts is enumerated only a single
        // time.
        List<string> fallback = [.. systemFonts ?? DefaultSystemFonts()];
        SystemFonts = fallback;
    }

    /// <summary>The raw <c>unicode_font</c> path from the configuration.</summary>
    public string? Configured { get; }

    /// <summary>Preferred font paths in search order, most preferred first.</summary>
    public IReadOnlyList<string> Preferred { get; }

    /// <summary>The ordinary system font files, searched after <see cref="Preferred"/>.</summary>
    public IReadOnlyList<string> SystemFonts { get; }

    /// <summary>
    /// The first preferred face that loads, the chosen face first when given. Failing that,
    /// the first system face drawing every Unicode letter in <paramref name="sample"/>, or
    /// else the system face missing the fewest. Null keeps the bundled bitmap fonts.
    /// </summary>
    public (string Path, TrueTypeFace Face)? Find(string sample, string? chosen = null)
    {
        // A chosen path goes ahead of the configured one. It may repeat an entry of Preferred, but
        // the cache answers the repeat without reading again.
        IEnumerable<string> order = string.IsNullOrWhiteSpace(chosen)
            ? Preferred
            : Preferred.Prepend(chosen);
        // Any preferred face that loads wins without being checked against the sample. That is why
        // CanDraw tests the result again.
        foreach (string path in order)
        {
            TrueTypeFace? face = Face(path);
            if (face is not null)
                return (path, face);
        }

        (string Path, TrueTypeFace Face, int Missing)? nearest = null;
        foreach (string path in SystemFonts)
        {
            TrueTypeFace? face = Face(path);
            if (face is null)
                continue;
            int missing = face.MissingGlyphs(sample);
            if (missing == 0)
                return (path, face);
            // Only strictly fewer missing letters replace the nearest face, so on a tie the
            // earlier file in SystemFonts is kept.
            if (nearest is null || missing < nearest.Value.Missing)
                nearest = (path, face, missing);
        }
        // Null only when no system font loads at all.
        return nearest is { } fallback ? (fallback.Path, fallback.Face) : null;
    }

    /// <summary>
    /// The face at <paramref name="path"/> if it loads, whether or not it draws every
    /// letter; null for an empty path.
    /// </summary>
    public TrueTypeFace? Chosen(string? path)
        => string.IsNullOrWhiteSpace(path) ? null : Face(path);

    /// <summary>
    /// Whether the face <see cref="Find"/> picks draws every letter of <paramref name="sample"/>.
    /// </summary>
    public bool CanDraw(string sample, string? chosen = null)
        => Find(sample, chosen) is { } face && face.Face.MissingGlyphs(sample) == 0;

    /// <summary>
    /// The font families in <paramref name="folders"/> (the system font folders by default)
    /// drawing every letter of <paramref name="sample"/>, one file per family, sorted by
    /// family. Only letters are tested, each once; the fonts are read unhinted. A sample
    /// without letters offers every family.
    /// </summary>
    public IReadOnlyList<(string Family, string Path)> Choices(
        string sample, IEnumerable<string>? folders = null)
    {
        // Only distinct letters are tested. For example, "Héllo, 世界!" becomes "Hélo世界".
        string letters = string.Concat(
            sample.EnumerateRunes().Where(Rune.IsLetter).Distinct().Select(rune => rune.ToString()));
        // Folders listed twice would yield the same files twice, and Distinct drops the repeats.
        // The extension test ignores case.
        IEnumerable<string> files = (folders ?? DefaultFontFolders())
            .Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder))
            .Where(file => Path.GetExtension(file).ToUpperInvariant() is ".TTF" or ".OTF" or ".TTC")
            .Distinct(StringComparer.OrdinalIgnoreCase);

        Dictionary<string, string> families = new(StringComparer.OrdinalIgnoreCase);
        // A family shared by several files goes to the shortest file name.
        foreach (string file in files.OrderBy(file => Path.GetFileName(file).Length)
                                     .ThenBy(file => file, StringComparer.OrdinalIgnoreCase))
        {
            using TrueTypeFace? face = Read(file, hinted: false);
            if (face is not null && face.MissingGlyphs(letters) == 0)
            {
                string? family = face.FamilyName;
                // A font without a family name is listed under its file name. Family keys ignore
                // case.
                families.TryAdd(string.IsNullOrWhiteSpace(family) ? Path.GetFileNameWithoutExtension(file) : family, file);
            }
        }
        List<(string, string)> found = [];
        found.AddRange(from pair in families.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                       select (pair.Key, pair.Value));
        return found;
    }

    /// <summary>
    /// The display name of the font file at <paramref name="path"/> — its family name, or the
    /// file name when the font has none; null when the file does not load as a font.
    /// </summary>
    public string? NameOf(string path)
    {
        using TrueTypeFace? face = Read(path, hinted: false);
        return face is null
            ? null
            : string.IsNullOrWhiteSpace(face.FamilyName) ? Path.GetFileNameWithoutExtension(path) : face.FamilyName;
    }

    /// <summary>
    /// The folders holding the installed fonts in the ordinary OS locations: per-user first,
    /// then the system folders — on Windows, macOS and Linux.
    /// </summary>
    public static IEnumerable<string> DefaultFontFolders()
    {
        if (OperatingSystem.IsWindows())
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return [Path.Combine(localAppData, "Microsoft", "Windows", "Fonts"),
                    Environment.GetFolderPath(Environment.SpecialFolder.Fonts)];
        }

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
            return [Path.Combine(home, "Library", "Fonts"),
                    "/Library/Fonts",
                    "/System/Library/Fonts",
                    "/System/Library/Fonts/Supplemental"];
        // Every platform other than Windows and macOS takes these locations.
        return [Path.Combine(home, ".fonts"),
                Path.Combine(home, ".local", "share", "fonts"),
                "/usr/share/fonts/truetype/dejavu",
                "/usr/share/fonts/truetype/noto",
                "/usr/share/fonts/TTF",
                "/usr/share/fonts/noto",
                "/usr/share/fonts/truetype/freefont"];
    }

    /// <summary>The system font files, in the platform's preferred search order.</summary>
    public static IEnumerable<string> DefaultSystemFonts()
    {
        if (OperatingSystem.IsWindows())
        {
            string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            // The Fonts special folder can come back empty, so Windows\Fonts is used in its place.
            if (string.IsNullOrEmpty(fonts))
                fonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            return new string[] { "tahoma.ttf", "verdana.ttf", "segoeui.ttf", "arial.ttf",
                    "msyh.ttc", "msjh.ttc", "YuGothR.ttc", "meiryo.ttc", "msgothic.ttc",
                    "malgun.ttf", "simsun.ttc", "gulim.ttc" }
                .Select(name => Path.Combine(fonts, name));
        }
        if (OperatingSystem.IsMacOS())
            return [
                "/System/Library/Fonts/Supplemental/Verdana.ttf",
                "/System/Library/Fonts/Supplemental/Arial.ttf",
                "/System/Library/Fonts/Helvetica.ttc",
                "/System/Library/Fonts/PingFang.ttc",
                "/System/Library/Fonts/Hiragino Sans GB.ttc",
                "/System/Library/Fonts/AppleSDGothicNeo.ttc",
                "/System/Library/Fonts/Supplemental/Arial Unicode.ttf",
                "/Library/Fonts/Arial Unicode.ttf"];
        return [
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
            "/usr/share/fonts/TTF/DejaVuSans.ttf",
            "/usr/share/fonts/dejavu/DejaVuSans.ttf",
            "/usr/share/fonts/truetype/noto/NotoSans-Regular.ttf",
            "/usr/share/fonts/noto/NotoSans-Regular.ttf",
            "/usr/share/fonts/truetype/freefont/FreeSans.ttf",
            "/usr/share/fonts/opentype/noto/NotoSansCJK-Regular.ttc",
            "/usr/share/fonts/noto-cjk/NotoSansCJK-Regular.ttc",
            "/usr/share/fonts/truetype/wqy/wqy-microhei.ttc",
            "/usr/share/fonts/truetype/droid/DroidSansFallbackFull.ttf"];
    }

    /// <summary>
    /// Each path is read at most once until Dispose clears the cache.
    /// </summary>
    private TrueTypeFace? Face(string path)
    {
        if (_faces.TryGetValue(path, out TrueTypeFace? cached))
            return cached;
        cached = Read(path, hinted: true);
        _faces[path] = cached;
        return cached;
    }

    private TrueTypeFace? Read(string path, bool hinted)
    {
        try
        {
            // A missing file returns null without being read. Exceptions of other types reach the
            // caller.
            return _exists(path) ? TrueTypeFace.Load(_read(path), hinted) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null; // An unreadable installed font is skipped, like a missing one.
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Faces handed out by Find and Chosen are these same objects, so they are disposed here as
        // well.
        foreach (TrueTypeFace? face in _faces.Values)
            face?.Dispose();
        _faces.Clear();
    }
}
