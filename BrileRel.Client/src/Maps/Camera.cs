/*
 * Converts between screen pixels, a zoomed world space and isometric map tiles. Center is the
 * world point shown at the middle of the view, and TopLeft, WorldSize and ScreenToWorld all derive
 * from Center and Zoom. ZoomAt changes Zoom and then moves Center so that the point under the
 * anchor stays put. The static helpers map tiles to world points and back.
 */
using Microsoft.Xna.Framework;

namespace BrileRel.Client.Maps;

internal sealed class Camera
{
    public Vector2 Center { get; set; }
    public float Zoom { get; private set; } = 1.0f;
    public const float MinZoom = 0.5f;
    public const float MaxZoom = 4.0f;

    public Point TopLeft(Point viewSize)
    {
        // With Center (100, 50), an 800x600 view and Zoom 2, half the view spans 200 by 150 world
        // units, so the top-left is (-100, -100).
        return new Point((int)MathF.Floor(Center.X - viewSize.X / (2.0f * Zoom)),
            (int)MathF.Floor(Center.Y - viewSize.Y / (2.0f * Zoom)));
    }

    public Point WorldSize(Point viewSize) =>
        new((int)MathF.Ceiling(viewSize.X / Zoom) + 1, (int)MathF.Ceiling(viewSize.Y / Zoom) + 1);

    public Vector2 ScreenToWorld(Point screen, Point viewSize)
    {
        var origin = TopLeft(viewSize);
        return new Vector2(origin.X + screen.X / Zoom, origin.Y + screen.Y / Zoom);
    }

    public void ZoomAt(float zoom, Point anchor, Point viewSize)
    {
        var before = ScreenToWorld(anchor, viewSize);
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        var after = ScreenToWorld(anchor, viewSize);
        // The world point under the anchor drifts when Zoom changes, so Center absorbs that drift;
        // because TopLeft floors, it holds to within one world unit.
        Center += before - after;
    }

    /// <summary>Where the middle of tile (x, y) prints — before scrolling and zoom.</summary>
    public static Vector2 TileCenter(int x, int y) => new(32 * (x - y), 16 * (x + y) + 16);

    /// <summary>The position within its tile, in 256ths of a tile along each tile axis.</summary>
    public static (int X, int Y) WorldToTileFraction(Vector2 world)
    {
        float cy = world.Y / 16.0f, cx = world.X / 32.0f;
        float u = (cy + cx) / 2.0f, v = (cy - cx) / 2.0f;
        return ((int)((u - MathF.Floor(u)) * 256.0f), (int)((v - MathF.Floor(v)) * 256.0f));
    }

    public static Point WorldToTile(Vector2 world)
    {
        // This inverts TileCenter: tile (x, y) centres at cx = x - y and cy = x + y + 1, which
        // gives u = x + 0.5 and v = y + 0.5, and these floor back to (x, y).
        float cy = world.Y / 16.0f, cx = world.X / 32.0f;
        return new Point((int)MathF.Floor((cy + cx) / 2.0f), (int)MathF.Floor((cy - cx) / 2.0f));
    }
}
