using System.IO.Compression;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Formats;

namespace BrileRel.Client.Ui;

/// <summary>
/// The picture behind the main menu, with its sign on top. The picture ships as
/// gzipped palette indices plus a palette, one pair per size in <see cref="Sizes"/>;
/// nothing in it is resized at load time.
/// </summary>
internal sealed class MenuBackground : IDisposable
{
    /// <summary>The committed picture sizes, smallest first.</summary>
    public static readonly (int Width, int Height)[] Sizes = [(1280, 720), (1920, 1080)];

    /// <summary>
    /// The sign's pixel scale when the picture is drawn at the design width. PlaceSign also keeps
    /// at least this many pixels of margin around the sign.
    /// </summary>
    public const int SignCell = 4;

    /// <summary>
    /// The design the picture is laid out in, and the part of it that must stay on
    /// screen; each size keeps the same proportions.
    /// </summary>
    public static readonly Point Design = new(1920, 1080);
    /// <summary>
    /// In design pixels, spanning x 200 to 1460 and y 30 to 1080, so it runs to the picture's
    /// bottom edge.
    /// </summary>
    public static readonly Rectangle Keep = new(200, 30, 1260, 1050);

    /// <summary>Where the sign sits in the design.</summary>
    public static readonly Point SignAt = new(976, 48);

    private readonly Texture2D _texture;
    private readonly Texture2D? _sign;

    private MenuBackground(Texture2D texture, Texture2D? sign, (int Width, int Height) size)
    {
        _texture = texture;
        _sign = sign;
        Size = size;
    }

    /// <summary>The size the picture was loaded at.</summary>
    public (int Width, int Height) Size { get; }

    /// <summary>
    /// The smallest size whose placement on the screen is no wider than the size itself.
    /// Falls back to the largest size for a screen bigger than that.
    /// </summary>
    public static (int Width, int Height) SizeFor(Point screen)
    {
        // Place's width stays at or under the size only when the picture is not enlarged. A
        // 1366x768 screen would stretch 1280x720 to 1366 wide, so it gets 1920x1080.
        foreach (var size in Sizes)
            if (Place(size.Width, size.Height, new Rectangle(0, 0, screen.X, screen.Y)).Width <= size.Width)
                return size;
        return Sizes[^1];
    }

    /// <summary>The picture for the screen, or null when its resources are missing or
    /// too short.</summary>
    public static MenuBackground? Load(GraphicsDevice device, Point screen)
    {
        var size = SizeFor(screen);
        var (width, height) = size;
        var name = $"mainmenu{height}";
        var assets = typeof(MenuBackground).Assembly;

        using var stream = assets.GetManifestResourceStream($"BrileRel.Client.Assets.{name}.dat.gz");
        using var palette = assets.GetManifestResourceStream($"BrileRel.Client.Assets.{name}.pal");
        if (stream is null || palette is null)
            return null;

        using var gzip = new GZipStream(stream, CompressionMode.Decompress);
        using var indices = new MemoryStream();
        gzip.CopyTo(indices);
        using var entries = new MemoryStream();
        palette.CopyTo(entries);

        var table = Palette.Parse(entries.ToArray());
        var data = indices.ToArray();
        // One index byte per pixel, rows in order. Bytes past width times height are ignored.
        if (data.Length < width * height)
            return null;

        var colours = new Color[width * height];
        for (var i = 0; i < colours.Length; i++)
        {
            var entry = table[data[i]];
            colours[i] = new Color(entry.R, entry.G, entry.B);
        }

        var texture = new Texture2D(device, width, height);
        texture.SetData(colours);
        return new MenuBackground(texture, LoadSign(device), (width, height));
    }

    /// <summary>
    /// The sign, read from its PNG resource and converted to premultiplied alpha before
    /// upload; null when the resource is missing.
    /// </summary>
    private static Texture2D? LoadSign(GraphicsDevice device)
    {
        using var stream = typeof(MenuBackground).Assembly
            .GetManifestResourceStream("BrileRel.Client.Assets.mainmenu_sign.png");
        if (stream is null)
            return null;

        // Draw blends the sign with BlendState.AlphaBlend, which expects premultiplied colours, so
        // each pixel is converted once here.
        var sign = Texture2D.FromStream(device, stream);
        var pixels = new Color[sign.Width * sign.Height];
        sign.GetData(pixels);
        for (var i = 0; i < pixels.Length; i++)
            pixels[i] = Microsoft.Xna.Framework.Color.FromNonPremultiplied(
                pixels[i].R, pixels[i].G, pixels[i].B, pixels[i].A);
        sign.SetData(pixels);
        return sign;
    }

    /// <summary>
    /// Where the picture goes on a screen: scaled to cover the screen, but never so far
    /// that the keep rectangle no longer fits, centred, and then moved in so the keep
    /// rectangle lies on the screen.
    /// </summary>
    public static Rectangle Place(int width, int height, Rectangle screen)
    {
        // The keep's start and extent along each axis, in this picture's pixels. For 1280x720
        // these are (133.3, 840) and (20, 700).
        var keepX = ((double)Keep.Left / Design.X * width, (double)Keep.Width / Design.X * width);
        var keepY = ((double)Keep.Top / Design.Y * height, (double)Keep.Height / Design.Y * height);
        // Scale to cover the screen unless that pushes the keep past an edge. A 1280x720 picture
        // on 800x1024 gets min(1.422, 0.952) = 0.952 and leaves bars.
        var scale = Math.Min(
            Math.Max((double)screen.Width / width, (double)screen.Height / height),
            Math.Min(screen.Width / keepX.Item2, screen.Height / keepY.Item2));

        var w = (int)Math.Ceiling(width * scale);
        var h = (int)Math.Ceiling(height * scale);

        // Centred along each axis, then pulled in until the keep rectangle is on screen.
        var x = BringIn((screen.Width - w) / 2, keepX.Item1 * scale, keepX.Item2 * scale, screen.Width);
        // For 1920x1080 on 2560x1080, scale 1.0286 gives 1975x1111. Centring gives y = -15, the
        // keep then reaches 1096, so y becomes -31.
        var y = BringIn((screen.Height - h) / 2, keepY.Item1 * scale, keepY.Item2 * scale, screen.Height);
        return new Rectangle(screen.X + x, screen.Y + y, w, h);
    }

    /// <summary>
    /// Where the sign goes, and at which scale: tied to <see cref="SignAt"/> on the
    /// picture, kept off the menu and inside the screen.
    /// </summary>
    public static (Rectangle Place, int Scale) PlaceSign(Rectangle picture, Rectangle screen,
        Rectangle? menu, Point sign)
    {
        var design = (double)picture.Width / Design.X;
        // For a 1975-wide picture, design is 1.0286, the starting scale is round(4.11) = 4 and the
        // margin arm is 8.
        var starting = Math.Max(1, (int)Math.Round(SignCell * design));
        var arm = Math.Max(SignCell, starting * 2);
        // The scale is a whole number, as large as fits the screen width less both margins, but
        // never below 1.
        var scale = Math.Max(1, Math.Min(starting, (screen.Width - 2 * arm) / sign.X));
        var x = picture.X + (int)Math.Round(SignAt.X * design);
        var y = picture.Y + (int)Math.Round(SignAt.Y * design);
        y = Math.Max(screen.Y + arm, y);

        // Never over the menu: the sign goes above it, scaling down to the strip the
        // menu leaves, or else beside it on the wider side, at the top.
        if (menu is { } buttons)
        {
            var word = new Rectangle(x, y, sign.X * scale, sign.Y * scale);
            // Growing the menu by arm keeps at least that gap between the sign and the buttons.
            if (word.Intersects(Inflated(buttons, arm)))
            {
                // The number of sign heights that fit between the screen top and the menu with a
                // margin at each end. Below 1, the sign goes beside the menu.
                var strip = (buttons.Top - screen.Y - 2 * arm) / sign.Y;
                if (strip >= 1)
                {
                    scale = Math.Min(scale, strip);
                    y = Math.Min(y, buttons.Top - arm - sign.Y * scale);
                }
                else
                {
                    var right = screen.Right - buttons.Right - 2 * arm;
                    var left = buttons.Left - screen.X - 2 * arm;
                    scale = Math.Max(1, Math.Min(scale, Math.Max(right, left) / sign.X));
                    x = right >= left ? buttons.Right + arm : buttons.Left - arm - sign.X * scale;
                    y = screen.Y + arm;
                }
            }
        }

        var w = sign.X * scale;
        var h = sign.Y * scale;

        // And inside the screen.
        x = Math.Clamp(x, screen.X + arm, Math.Max(screen.X + arm, screen.Right - arm - w));
        y = Math.Clamp(y, screen.Y + arm, Math.Max(screen.Y + arm, screen.Bottom - arm - h));
        return (new Rectangle(x, y, w, h), scale);
    }

    private static Rectangle Inflated(Rectangle area, int by)
    {
        // Rectangle is a struct, so this grows a copy and leaves the caller's menu rectangle
        // unchanged.
        area.Inflate(by, by);
        return area;
    }

    /// <summary>
    /// An offset moved so the span from <paramref name="start"/> over
    /// <paramref name="length"/> lies within <paramref name="size"/>, the start edge first.
    /// </summary>
    private static int BringIn(int offset, double start, double length, int size)
    {
        // Floored at the start and ceilinged at the end, so the edges land on whole pixels.
        var position = offset + (int)Math.Floor(start);
        var reach = offset + (int)Math.Ceiling(start + length);
        // When both edges overrun, the start edge wins.
        if (position < 0)
            return offset - position;
        return reach > size ? offset - (reach - size) : offset;
    }

    public void Draw(SpriteBatch batch, Texture2D pixel, Rectangle screen, Rectangle? menu)
    {
        // Flush whatever the batch was drawing before the picture goes down.
        batch.End();
        batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp);
        var window = Place(_texture.Width, _texture.Height, screen);

        // What the picture leaves uncovered gets a darkened copy of it.
        if (!window.Contains(screen))
        {
            batch.Draw(pixel, screen, Color.Black);
            batch.Draw(_texture, Cover(_texture.Width, _texture.Height, screen), new Color(56, 56, 56));
        }
        batch.Draw(_texture, window, Color.White);

        batch.End();
        // Point sampling keeps the pixels of the whole-number-scaled sign sharp.
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        if (_sign is not null)
        {
            var (place, _) = PlaceSign(window, screen, menu, new Point(_sign.Width, _sign.Height));
            batch.Draw(_sign, place, Color.White);
        }
    }

    public void Dispose()
    {
        _texture.Dispose();
        _sign?.Dispose();
    }

    /// <summary>The picture scaled to cover the whole screen, centred on it.</summary>
    public static Rectangle Cover(int width, int height, Rectangle screen)
    {
        var scale = Math.Max((double)screen.Width / width, (double)screen.Height / height);
        var w = (int)Math.Ceiling(width * scale);
        var h = (int)Math.Ceiling(height * scale);
        return new Rectangle(
            screen.X + (screen.Width - w) / 2,
            screen.Y + (screen.Height - h) / 2,
            w, h);
    }
}
