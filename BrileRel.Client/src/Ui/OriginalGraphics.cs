using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Rendering;
using BrileRel.Formats;

namespace BrileRel.Client.Ui;

/// <summary>The graphics of the original install, decoded on demand and cached: pictures, sprite sheets, fonts and palettes.</summary>
internal sealed class OriginalGraphics : IDisposable
{
    public const string MainPalette = "MPALETTE";

    /// <summary>A palette that is read from the assembly's own resources rather than from the install.</summary>
    public const string LosePalette = "LOSE.PL8";

    private readonly GraphicsDevice _device;
    private readonly ThemeHospitalInstall _install;
    private readonly Dictionary<string, Texture2D> _pictures;
    private readonly Dictionary<string, SpriteAtlas> _sheets;
    private readonly Dictionary<string, TextRenderer> _fonts;
    private readonly Dictionary<string, Palette> _palettes;
    private Texture2D? _pixel;
    private TrueTypeFace? _face;
    private int _minimumSize;
    private bool _chosen;

    public OriginalGraphics(GraphicsDevice device, ThemeHospitalInstall install)
    {
        _device = device;
        _install = install;
        // Names compare case-insensitively, so different spellings share one cache entry.
        _pictures = new(StringComparer.OrdinalIgnoreCase);
        _sheets = new(StringComparer.OrdinalIgnoreCase);
        _fonts = new(StringComparer.OrdinalIgnoreCase);
        _palettes = new(StringComparer.OrdinalIgnoreCase);
        _minimumSize = 8;
    }

    /// <summary>A single white texel, for flat fills.</summary>
    public Texture2D Pixel
    {
        get
        {
            if (_pixel is null)
            {
                _pixel = new Texture2D(_device, 1, 1);
                _pixel.SetData([Color.White]);
            }
            return _pixel;
        }
    }

    public Texture2D? Picture(string name)
    {
        if (_pictures.TryGetValue(name, out var picture)) return picture;
        var palette = Palette(name);
        // Pictures are 640×480 raw bitmaps from QDATA, coloured by the palette with the same name.
        picture = palette is null ? null : Try(() => TextureFactory.Create(_device, _install.LoadRawBitmap("QDATA", name, 640, 480), palette));
        // A failed load is cached as null as well, so the file is not read again.
        return _pictures[name] = picture!;
    }

    public SpriteAtlas? Sheet(string name, string palette, string folder = "QDATA", bool complex = true)
    {
        // The key holds the folder, palette and simple flag, because one file decoded with another
        // palette or mode is a different atlas.
        var key = folder + "/" + name + "/" + palette + (complex ? "" : "/simple");
        if (_sheets.TryGetValue(key, out var sheet)) return sheet;
        var colours = Palette(palette);
        sheet = colours is null ? null : Try(() => new SpriteAtlas(_device, _install.LoadSpriteSheet(folder, name, complex), colours, 1, null));
        return _sheets[key] = sheet!;
    }

    public TextRenderer? Font(string name, string palette)
    {
        var key = name + "/" + palette;
        if (_fonts.TryGetValue(key, out var font)) return font;
        var colours = Palette(palette);
        font = colours is null ? null : Try(() => new TextRenderer(_device, new BitmapFont(_install.LoadSpriteSheet("QDATA", name, complex: false), 0, 0), colours));
        // Fonts loaded later take the current face. Until UseTrueType is called, the face is null
        // and the minimum size is 8.
        font?.UseTrueType(_face, _minimumSize, _chosen);
        return _fonts[key] = font!;
    }

    /// <summary>The TrueType face the fonts may draw with, and the smallest size it is used at: handed at once to every font already loaded, and to those loaded later.</summary>
    public void UseTrueType(TrueTypeFace? face = null, int minimumSize = 8, bool chosen = false)
    {
        _face = face;
        _minimumSize = minimumSize;
        _chosen = chosen;
        // Failed loads are cached as null entries, so they are skipped.
        foreach (var font in _fonts.Values) font?.UseTrueType(face, minimumSize, chosen);
    }

    /// <summary>The resizable window frames, built once with the main palette — or nothing when they are not available.</summary>
    public ResizableLook? Resizable
    {
        get
        {
            // The build is tried only once. A failed or unavailable result is never retried.
            if (!_resizableTried)
            {
                _resizableTried = true;
                var map = Palette(MainPalette);
                _resizable = map is null ? null : new ResizableLook(_device, map);
            }
            // A frame that was built but is unavailable is still kept, so Dispose releases it.
            return _resizable is { IsAvailable: true } ? _resizable : null;
        }
    }

    public void Dispose()
    {
        _pixel?.Dispose();
        _resizable?.Dispose();
        // Null entries are cached failures.
        foreach (var picture in _pictures.Values) picture?.Dispose();
        foreach (var sheet in _sheets.Values) sheet?.Dispose();
        foreach (var font in _fonts.Values) font?.Dispose();
    }

    private ResizableLook? _resizable;
    private bool _resizableTried;

    /// <summary>
    /// The main palette comes from DATA/MPALETTE.DAT, the lose palette from the embedded resources,
    /// and any other from QDATA/&lt;name&gt;.PAL. Failures are cached as null.
    /// </summary>
    private Palette? Palette(string name) => _palettes.TryGetValue(name, out var palette)
        ? palette
        : _palettes[name] = string.Equals(name, MainPalette, StringComparison.OrdinalIgnoreCase)
            ? Try(() => _install.LoadPalette("DATA", MainPalette + ".DAT"))!
            : string.Equals(name, LosePalette, StringComparison.OrdinalIgnoreCase)
                ? Try(() => AuxSprites.ReadPalette("lose.pl8")!)!
                : Try(() => _install.LoadPalette("QDATA", name + ".PAL"))!;

    /// <summary>Loads something, or gives nothing where the file is missing or cannot be read.</summary>
    private static T? Try<T>(Func<T> load) where T : class
    {
        try { return load(); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException) { return null; }
    }
}
