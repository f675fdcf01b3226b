using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Maps;

namespace BrileRel.Client.Maps;

/// <summary>Draws a tile map one scanline at a time.</summary>
internal sealed class MapRenderer(SpriteAtlas blocks)
{
    private readonly SpriteAtlas _blocks = blocks;

    // Offset 74 is the unit shadow, 75 its half-tile variant, 156 the wall shadow.
    private const int ShadowFullSprite = 74;
    private const int ShadowHalfSprite = 75;
    private const int WallShadowSprite = 156;

    /// <summary>Tallest drawn sprite above its tile.</summary>
    private const int MaxBlockHeight = 160;

    /// <summary>
    /// Multiplying a Color scales all four channels, here to a quarter.
    /// </summary>
    private static readonly Color ShadowTint = Color.White * 0.25f;

    /// <summary>Draws every wall half transparent.</summary>
    public bool TransparentWalls { get; set; }

    /// <summary>
    /// Tile whose view is kept clear: walls one to three steps south-east of it are drawn half transparent.
    /// </summary>
    public TilePosition? SeeThroughAt { get; set; }

    /// <summary>Whether a tile sits one to three steps south-east of the one whose view is asked for.</summary>
    public static bool HidesTile(int x, int y, TilePosition target)
    {
        // With target (5,5), tile (6,7) is three steps away and hidden, while (7,7) at four steps
        // and the target itself are not.
        var south = x - target.X;
        var east = y - target.Y;
        return south >= 0 && east >= 0 && Sees(south + east);
    }

    // One to three steps away.
    private static bool Sees(int steps) => steps is >= 1 and <= 3;

    /// <param name="drawEntities">
    /// Draws the entities of one tile, so they sort with the walls by scanline instead of all on top.
    /// </param>
    /// <param name="isAnimated">
    /// Tiles over which the previous tile of the scanline is drawn again when that tile has a north wall
    /// or early entities.
    /// </param>
    /// <param name="drawEarlyEntities">
    /// Draws the early group of a tile, just after its north wall and ahead of the scanline's west walls.
    /// </param>
    /// <param name="hasEarly">Tiles that have an early group.</param>
    public void Draw(SpriteBatch batch, LevelMap map, Rectangle view,
        Action<TilePosition, int, int>? drawEntities = null,
        Func<TilePosition, bool>? isAnimated = null,
        Action<TilePosition, int, int>? drawEarlyEntities = null,
        Func<TilePosition, bool>? hasEarly = null)
    {
        // A scanline is every tile with the same x + y, and those tiles share one screen row.
        var (firstScanline, lastScanline) = VisibleScanlines(map, view);

        // Pass 1: every floor under every sprite. A sprite sticks up above its own tile.
        for (var scanline = firstScanline; scanline <= lastScanline; scanline++)
        {
            var (firstX, lastX) = VisibleColumns(map, view, scanline);
            for (var x = firstX; x <= lastX; x++)
                DrawFloor(batch, map, x, scanline - x);
        }

        // Pass 2: per scanline, north walls right to left, then west walls and entities left to right.
        for (var scanline = firstScanline; scanline <= lastScanline; scanline++)
        {
            var (firstX, lastX) = VisibleColumns(map, view, scanline);
            // Right to left, so a wall further left is drawn over its right neighbour.
            for (var x = lastX; x >= firstX; x--)
            {
                var y = scanline - x;
                DrawNorthWall(batch, map, x, y);
                // Entity callbacks get the tile's top corner, 32 pixels right of TileOrigin's X.
                drawEarlyEntities?.Invoke(new TilePosition(x, y), 32 * (x - y), 16 * (x + y));
            }

            // Whether the previous tile of this scanline has a north wall or early entities.
            var complicated = false;
            for (var x = firstX; x <= lastX; x++)
            {
                var y = scanline - x;
                DrawLayer(batch, map[x, y].WestWall, x, y);
                drawEntities?.Invoke(new TilePosition(x, y), 32 * (x - y), 16 * (x + y));
                if (complicated && scanline > firstScanline && (isAnimated?.Invoke(new TilePosition(x, y)) ?? false))
                {
                    // The previous tile on the scanline is one column left and one row down, so
                    // for (4,3) it is (3,4).
                    var y2 = y + 1;
                    // The previous tile's north wall and entities go over this animated tile again.
                    DrawNorthWall(batch, map, x - 1, y2);
                    drawEarlyEntities?.Invoke(new TilePosition(x - 1, y2), 32 * (x - 1 - y2), 16 * (x - 1 + y2));
                    drawEntities?.Invoke(new TilePosition(x - 1, y2), 32 * (x - 1 - y2), 16 * (x - 1 + y2));
                }
                // This is set after the tile is drawn, so the next tile reads this tile's state.
                complicated = map[x, y].NorthWall != 0 || (hasEarly?.Invoke(new TilePosition(x, y)) ?? false);
            }
        }
    }

    /// <summary>First and last scanline that can show anything of the view, given the tallest sprite.</summary>
    internal static (int First, int Last) VisibleScanlines(LevelMap map, Rectangle view)
    {
        // One scanline spans 16 pixels.
        var first = Math.Max(0, FloorDiv(view.Top - 32, 16));
        // Sprites stick out up to the tallest block above their tile.
        var last = Math.Min(map.Width + map.Height - 2, FloorDiv(view.Bottom + MaxBlockHeight, 16));
        // A view with top 100 and bottom 600 gives scanlines 4 to 47; Width + Height - 2 is the
        // largest x + y on the map.
        return (first, last);
    }

    /// <summary>Columns on a scanline whose sprites can reach the view.</summary>
    internal static (int First, int Last) VisibleColumns(LevelMap map, Rectangle view, int scanline)
    {
        // A tile spans 64 pixels across.
        var first = Math.Max(Math.Max(0, scanline - (map.Height - 1)),
            FloorDiv(view.Left - 32 + 32 * scanline, 64));
        // x stays on the map and keeps y = scanline - x on it too; with scanline 10 and view left
        // 0, the first column is floor(288 / 64) = 4, and the extra one at the end adds a margin.
        var last = Math.Min(Math.Min(map.Width - 1, scanline),
            FloorDiv(view.Right + 32 + 32 * scanline, 64) + 1);
        return (first, last);
    }

    /// <summary>Pass 1: the floor, with the unit shadow over it on a half or full tile.</summary>
    private void DrawFloor(SpriteBatch batch, LevelMap map, int x, int y)
    {
        var tile = map[x, y];
        var (originX, originY) = TileOrigin(x, y);
        var height = _blocks.HeightOf(tile.Floor);
        // The sprite's bottom lands 32 pixels below the origin, so a taller sprite rises further
        // up.
        _blocks.Draw(batch, tile.Floor, originX, originY - height + 32, Color.White);
        // A full shadow takes precedence over the half one.
        if (tile.Has(TileFlags.ShadowFull))
            _blocks.Draw(batch, ShadowFullSprite, originX, originY, ShadowTint);
        else if (tile.Has(TileFlags.ShadowHalf))
            _blocks.Draw(batch, ShadowHalfSprite, originX, originY, ShadowTint);
    }

    /// <summary>Pass 2: the north wall, then the wall shadow clipped to it.</summary>
    private void DrawNorthWall(SpriteBatch batch, LevelMap map, int x, int y)
    {
        var tile = map[x, y];
        var height = DrawLayer(batch, tile.NorthWall, x, y);
        // The shadow is drawn only when a wall was drawn.
        if (height > 0 && tile.Has(TileFlags.ShadowWall))
        {
            var (originX, originY) = TileOrigin(x, y);
            // Clipped to start four pixels below the top of the wall just drawn.
            var boundary = new Rectangle(originX, originY - height + 32 + 4, 64, 82);
            _blocks.DrawClipped(batch, WallShadowSprite, originX, originY - 56, boundary, ShadowTint);
        }
    }

    /// <summary>Draws one sprite up off the floor and returns its height above its tile's origin.</summary>
    private int DrawLayer(SpriteBatch batch, ushort sprite, int x, int y)
    {
        // Zero means no sprite, and the returned 0 also keeps the wall shadow from drawing.
        if (sprite == 0)
            return 0;
        var height = _blocks.HeightOf(sprite);
        if (height > 0)
        {
            var (originX, originY) = TileOrigin(x, y);
            // West walls come through here too, so they fade along with the north walls.
            var seen = TransparentWalls || SeeThroughAt is { } eyes && HidesTile(x, y, eyes);
            _blocks.Draw(batch, sprite, originX, originY - height + 32,
                seen ? Color.White * 0.5f : Color.White);
        }
        return height;
    }

    /// <summary>Top left corner of the bounding box of the isometric tile at (x, y).</summary>
    private static (int X, int Y) TileOrigin(int x, int y) => (32 * (x - y) - 32, 16 * (x + y));

    /// <summary>Division rounding down, for negative screen coordinates too.</summary>
    private static int FloorDiv(int a, int b) => (int)Math.Floor((double)a / b);
}
