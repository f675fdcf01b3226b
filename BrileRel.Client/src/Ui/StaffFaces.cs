using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Rendering;
using BrileRel.Formats;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui;

/// <summary>
/// The 65x75 portrait on the file cards. QDATA/FACE01V is one 65x1350
/// image built from three stacks - face (24 rows), chin (22) and hair
/// (29) - so a portrait is composed, not stored.
/// </summary>
internal sealed class StaffFaces
{
    public const int Width = 65;
    public const int Height = 75;
    private const int BitmapHeight = 1350;

    private readonly Texture2D _parts;

    private StaffFaces(Texture2D parts) => _parts = parts;

    /// <summary>The decoded QDATA/FACE01V image in use; null until it
    /// is set.</summary>
    public static StaffFaces Current { get; set; }

    /// <summary>
    /// Null on any read failure or when no texture is made, so callers must expect no portraits at
    /// all.
    /// </summary>
    public static StaffFaces Load(GraphicsDevice device, ThemeHospitalInstall install,
            Palette palette)
    {
        try
        {
            var image = install.LoadRawBitmap("QDATA", "FACE01V", Width, BitmapHeight);
            var parts = TextureFactory.Create(device, image, palette);
            return parts == null ? null : new StaffFaces(parts);
        }
        catch (System.Exception e) when (e is System.IO.IOException
                or System.IO.InvalidDataException or System.ArgumentException)
        {
            return null;   // no face - the card simply stays unadorned
        }
    }

    /// <summary>The stacks a face is assembled from, with where each one
    /// lands.
    /// <c>QDATA/FACE01V</c> is one 65 x 1350 image of 29-row hair, 24-row
    /// faces and 22-row chins, laid one under the other in the 75-row
    /// portrait. Ordered top to bottom; the caller skips any rect that
    /// runs past the bottom of the image.</summary>
    internal static IReadOnlyList<(Rectangle Source, Point Offset)> Parts(
            StaffProfile profile)
    {
        // Each stack starts where the one above ends: 522 = 18 x 29 and 954 = 522 + 18 x 24, with
        // 1350 = 954 + 18 x 22, so there are 18 of each. Offsets 0, 29 and 53 stack the strips
        // into 75 rows. Face 2, for example, takes rows 570-593 and is drawn at row 29.
        return new[]
        {
            (new Rectangle(0, profile.HairIndex * 29,
                Width, 29), Point.Zero),
            (new Rectangle(0, 522 + profile.FaceIndex * 24,
                Width, 24), new Point(0, 29)),
            (new Rectangle(0, 954 + profile.ChinIndex * 22,
                Width, 22), new Point(0, 53)),
        };
    }

    public void Draw(SpriteBatch batch, StaffProfile profile, Point at, int scale = 1)
    {
        foreach (var (source, offset) in Parts(profile))
        {
            // An index past 17 reads beyond the image (chin 18 ends at row 1372), so that strip is
            // left undrawn rather than sampled.
            if (source.Bottom > BitmapHeight) continue;
            var dest = new Rectangle(at.X + offset.X * scale, at.Y + offset.Y * scale,
                source.Width * scale, source.Height * scale);
            batch.Draw(_parts, dest, source, Color.White);
        }
    }
}
