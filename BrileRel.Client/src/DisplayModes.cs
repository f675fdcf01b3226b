using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BrileRel.Client;

/// <summary>
/// The screen's sizes, and window sizes between points (what the settings store) and pixels.
/// </summary>
internal static class DisplayModes
{
    /// <summary>
    /// The sizes the screen can show that hold the game's 640 by 480 picture, smallest first.
    /// </summary>
    public static IReadOnlyList<(int Width, int Height)> Available() =>
        GraphicsAdapter.DefaultAdapter.SupportedDisplayModes
            .Select(mode => (mode.Width, mode.Height))
            .Where(size => MouseGrabPolicy.CoversGame(new Point(size.Width, size.Height)))
            .Distinct()
            .Order()
            .ToList();

    /// <summary>
    /// A size in points as pixels, at <paramref name="density"/> pixels a point.
    /// </summary>
    public static (int Width, int Height) ToPixels((int Width, int Height) points, double density) =>
        ((int)Math.Round(points.Width * density), (int)Math.Round(points.Height * density));

    /// <summary>
    /// A size in pixels as points, at <paramref name="density"/> pixels a point.
    /// </summary>
    public static (int Width, int Height) ToPoints((int Width, int Height) pixels, double density) =>
        ((int)Math.Round(pixels.Width / density), (int)Math.Round(pixels.Height / density));
}
