using BrileRel.Formats;

namespace BrileRel.Client.SpriteViewer;

/// <summary>One view asset the viewer can show, together with how to decode it.</summary>
internal sealed record ViewerItem(
    string Folder,
    string Name,
    bool IsBitmap,
    bool Complex,
    string PaletteFolder,
    string PaletteFile)
{
    public string Title => Folder + "/" + Name;
}

/// <summary>
/// What a theme has to show off, drawn from the files found in its folders.
/// </summary>
internal static class ViewerCatalog
{
    /// <summary>
    /// These sheets decode with the simple encoding, as do names starting with FONT; every other
    /// sheet uses the complex one.
    /// </summary>
    private static readonly HashSet<string> SimpleSheets = new(StringComparer.OrdinalIgnoreCase)
    {
        "VBLK-0", "VSPR-0", "MPOINTER", "MONEY01V", "SPOINTER",
    };

    private const string DefaultPaletteFolder = "DATA", DefaultPaletteFile = "MPALETTE.DAT";

    public static IReadOnlyList<ViewerItem> Build(ThemeHospitalInstall install)
    {
        var items = new List<ViewerItem>();
        // DATA sheets come first, then QDATA sheets, then bitmaps; this order is what Left and
        // Right step through.
        foreach (var folder in new[] { "DATA", "QDATA" })
        {
            items.AddRange(FindSheets(install, folder));
        }
        items.AddRange(FindBitmaps(install, "QDATA"));
        return items;
    }

    /// <summary>Every palette in the installation, the game default first.</summary>
    public static IReadOnlyList<(string Folder, string File)> FindPalettes(ThemeHospitalInstall install) =>
        new[] { (DefaultPaletteFolder, DefaultPaletteFile) }
            .Concat(FilesWithExtension(install, "QDATA", ".PAL").Select(name => ("QDATA", name + ".PAL")))
            .ToArray();

    private static IEnumerable<ViewerItem> FindSheets(ThemeHospitalInstall install, string folder)
    {
        foreach (var name in FilesWithExtension(install, folder, ".TAB"))
        {
            // A .TAB without a matching .DAT is left out.
            if (!install.FileExists(folder, name + ".DAT"))
            {
                continue;
            }
            var simple = SimpleSheets.Contains(name) || name.StartsWith("FONT", StringComparison.OrdinalIgnoreCase);
            var (paletteFolder, paletteFile) = GuessPalette(install, folder, name);
            yield return new(folder, name, false, !simple, paletteFolder, paletteFile);
        }
    }

    private static IEnumerable<ViewerItem> FindBitmaps(ThemeHospitalInstall install, string folder)
    {
        // A bitmap is a .PAL with a same-named .DAT and is shown with that palette.
        foreach (var name in FilesWithExtension(install, folder, ".PAL"))
        {
            if (install.FileExists(folder, name + ".DAT"))
            {
                yield return new(folder, name, true, false, folder, name + ".PAL");
            }
        }
    }

    /// <summary>
    /// A sheet whose name ends in two digits and "V" uses the palette of the same stem ending in
    /// "01V", when that palette sits in the same folder; fonts and everything else use the default.
    /// </summary>
    private static (string Folder, string File) GuessPalette(ThemeHospitalInstall install, string folder, string name)
    {
        // For example, ABC05V looks for ABC01V.PAL. Length above 3 guarantees a stem before the
        // digits.
        if (name.Length > 3 && name.EndsWith('V') && char.IsAsciiDigit(name[^2]) && char.IsAsciiDigit(name[^3]))
        {
            var guess = name[..^3] + "01V.PAL";
            // Fonts keep the default palette even when such a file exists.
            if (!name.StartsWith("FONT", StringComparison.OrdinalIgnoreCase) && install.FileExists(folder, guess))
            {
                return (folder, guess);
            }
        }
        return (DefaultPaletteFolder, DefaultPaletteFile);
    }

    private static IEnumerable<string> FilesWithExtension(ThemeHospitalInstall install, string folder, string extension)
    {
        var directory = install.FindDirectory(folder);
        if (directory is null)
        {
            return [];
        }
        // Names are uppercased and sorted ordinally, so the list order does not depend on the file
        // system. A missing folder yields nothing.
        return Directory.EnumerateFiles(directory)
            .Where(path => Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase))
            .Select(path => Path.GetFileNameWithoutExtension(path).ToUpperInvariant())
            .Order(StringComparer.Ordinal);
    }
}
