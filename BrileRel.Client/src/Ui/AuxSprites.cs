using BrileRel.Formats;

namespace BrileRel.Client.Ui;

/// <summary>The GUI's own sprites and palettes, embedded in the assembly as resources.</summary>
internal static class AuxSprites
{
    /// <summary>
    /// The GUI's sprite sheet, or nothing when either embedded resource is missing.
    /// </summary>
    public static SpriteSheet? Load()
    {
        var tab = Read("aux_ui.tab");
        var dat = Read("aux_ui.dat");
        return tab is null || dat is null ? null : SpriteSheet.Parse(tab!, dat!, complex: true);
    }

    /// <summary>The tree control's sprites together with their own palette, or nothing when any of the three resources is missing.</summary>
    public static (SpriteSheet Sheet, Palette Colours)? LoadTree()
    {
        var tab = Read("tree_ctrl.tab");
        var dat = Read("tree_ctrl.dat");
        var pal = Read("tree_ctrl.pal");
        return tab is null || dat is null || pal is null ? null : (SpriteSheet.Parse(tab!, dat!, complex: true), Palette.Parse(pal!, false, false));
    }

    public static Palette? ReadPalette(string name)
    {
        var raw = Read(name);
        // Palettes read here parse with both flags set, unlike the tree palette, which uses
        // neither.
        return raw is null ? null : Palette.Parse(raw, true, true);
    }

    private static byte[]? Read(string name)
    {
        // A resource that is not embedded gives null here, so callers get nothing rather than an
        // exception.
        using var stream = typeof(AuxSprites).Assembly.GetManifestResourceStream("BrileRel.Client.Assets." + name);
        if (stream is null) return null;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
