/*
 * Draws furniture on the isometric play area. Each object type and orientation maps to an idle
 * animation; when an orientation has no entry, a stored orientation is drawn mirrored instead.
 * Tile coordinates become screen positions as x = 32·(X−Y) and y = 16·(X+Y). Static helpers tell
 * callers which tile an object is drawn on, how multi-part objects split across tiles, and where a
 * second sprite sits. Draw records every frame drawn for a nonzero object id with a rising order
 * number, and ObjectAt hit-tests those records. BeginFrame clears them, so it must run before each
 * frame's Draw calls or stale positions stay hittable.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using BrileRel.Client.Rendering;
using BrileRel.Formats;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;

namespace BrileRel.Client.Maps;

/// <summary>How furniture is drawn in the play area.</summary>
internal sealed class ObjectDrawing
{
    private const Direction N = Direction.North, E = Direction.East, S = Direction.South, W = Direction.West;

    /// <summary>
    /// Types listing only some orientations rely on Draw's mirroring. For example, a "desk" facing
    /// South has no entry, so Draw uses East's 50 mirrored, and facing West uses North's 48
    /// mirrored.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<Direction, int>> IdleAnimations = new(StringComparer.Ordinal)
    {
        ["desk"] = new() { [N] = 48, [E] = 50 },
        ["cabinet"] = new() { [N] = 80, [E] = 82 },
        ["chair"] = new() { [N] = 686, [E] = 688 },
        ["reception_desk"] = new() { [N] = 2062, [E] = 2064 },
        ["pharmacy_cabinet"] = new() { [N] = 1578, [S] = 1578 },
        ["crash_trolley"] = new() { [N] = 3838, [S] = 3838 },
        ["screen"] = new() { [N] = 1022, [E] = 1022 },
        ["bench"] = new() { [N] = 112, [E] = 114 },
        ["drinks_machine"] = new() { [S] = 170, [W] = 172, [N] = 174, [E] = 176 },
        ["loo"] = new() { [N] = 1760, [S] = 1760 },
        ["ultrascanner"] = new() { [N] = 1556, [S] = 1556 },
        ["x_ray"] = new() { [N] = 1988, [S] = 1988 },
        ["inflator"] = new() { [N] = 572, [S] = 572 },
        ["couch"] = new() { [N] = 2540, [S] = 2540 },
        ["comfortable_chair"] = new() { [N] = 2524, [S] = 2524 },
        ["bookcase"] = new() { [N] = 2406, [S] = 2406 },
        ["lecture_chair"] = new() { [N] = 2626, [S] = 2626 },
        ["projector"] = new() { [N] = 2586, [S] = 2586 },
        ["skeleton"] = new() { [N] = 2402, [S] = 2402 },
        ["bed"] = new() { [N] = 2644, [E] = 2646 },
        ["blood_machine"] = new() { [N] = 2228, [S] = 2228 },
        ["console"] = new() { [N] = 794, [S] = 794 },
        ["shower"] = new() { [N] = 2014, [S] = 2014 },
        ["cardio"] = new() { [N] = 648, [S] = 648 },
        ["scanner"] = new() { [N] = 1398, [S] = 1398 },
        ["surgeon_screen"] = new() { [N] = 2772 },
        ["op_sink1"] = new() { [N] = 2354, [S] = 2354 },
        ["x_ray_viewer"] = new() { [N] = 2390, [S] = 2390 },
        ["operating_table"] = new() { [N] = 2314, [S] = 2314 },
        ["sofa"] = new() { [N] = 2122, [E] = 2124 },
        ["slicer"] = new() { [N] = 1386, [S] = 1386 },
        ["hair_restorer"] = new() { [N] = 2070, [S] = 2070 },
        ["jelly_moulder"] = new() { [N] = 1302, [S] = 1302 },
        ["dna_fixer"] = new() { [N] = 3840, [S] = 3840 },
        ["electrolyser"] = new() { [N] = 1262, [S] = 1262 },
        ["cast_remover"] = new() { [N] = 2492, [S] = 2492 },
        ["pool_table"] = new() { [N] = 2130, [S] = 2130 },
        ["video_game"] = new() { [N] = 3696, [S] = 3696 },
        ["tv"] = new() { [N] = 396, [E] = 398 },
        ["radiation_shield"] = new() { [N] = 794, [S] = 794 },
        ["computer"] = new() { [N] = 2094, [S] = 2094 },
        ["analyser"] = new() { [N] = 2134, [S] = 2134 },
        ["autopsy"] = new() { [N] = 2146, [S] = 2146 },
        ["sink"] = new() { [N] = 1748, [S] = 1748 },
        ["extinguisher"] = new() { [N] = 178, [E] = 468, [S] = 470 },
        ["radiator"] = new() { [N] = 750, [E] = 752 },
        ["bin"] = new() { [N] = 1752, [S] = 1752 },
        // Identical in all four orientations, so the four keys are just lookups.
        ["plant"] = new() { [N] = 1950, [E] = 1950, [S] = 1950, [W] = 1950 },
    };

    /// <summary>
    /// The animation drawn in place of a screen's own when clothes hang on it; the clothes
    /// index goes in the second layer.
    /// </summary>
    private const int ScreenWithClothes = 1204;

    /// <summary>No layer overrides.</summary>
    private static readonly byte[] NoLayers = System.Array.Empty<byte>();

    /// <summary>
    /// Objects drawn as several parts: each part is the offset of the tile it is drawn on,
    /// keyed by the object's orientation.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<Direction, (int X, int Y)[]>> SplitParts = new(StringComparer.Ordinal)
    {
        ["crash_trolley"] = new() { [N] = new[] { (0, 0), (-1, 1) }, [E] = new[] { (0, 0), (1, -1) } },
        ["bench"] = new() { [N] = new[] { (0, 0), (-1, 0), (0, -1) } },
        ["bed"] = new() { [S] = new[] { (-2, 0), (-1, 0), (0, 0), (0, -1) } },
    };

    /// <summary>
    /// A second sprite drawn for an object on a neighbouring tile: its animation, whether it
    /// is mirrored, and the offset of the tile it is drawn on.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<Direction, (int Animation, bool Mirrored, (int X, int Y) Offset)>> SlaveParts = new(StringComparer.Ordinal)
    {
        ["radiation_shield"] = new() { [N] = (1968, true, (0, 1)), [E] = (1968, false, (1, 0)) },
        ["op_sink1"] = new() { [N] = (2358, false, (0, -1)), [E] = (2358, true, (-1, 0)) },
        ["operating_table"] = new() { [N] = (2310, false, (1, -1)), [E] = (2310, true, (-1, 1)) },
    };

    private readonly AnimationRenderer _renderer;
    private int _drawOrder;
    /// <summary>
    /// Keyed by object id, so a second Draw of the same id within a frame overwrites the first
    /// record and keeps only the later order number.
    /// </summary>
    private readonly Dictionary<int, (int Frame, int X, int Y, bool Mirrored, byte[] Layers, int Order)> _drawn = new();

    public ObjectDrawing(AnimationRenderer renderer)
    {
        _renderer = renderer;
    }

    /// <summary>
    /// Shifts the tile by the definition's RenderAttach offset for that orientation. An unknown
    /// type or orientation yields the default (0, 0) offset, so the tile comes back unchanged; an
    /// attach of (1, 0) on tile (5, 3) gives (6, 3).
    /// </summary>
    public static TilePosition DrawTile(GameContent content, string objectType, TilePosition tile, Direction orientation)
    {
        var attach = content.FindObject(objectType)?.Orientations.GetValueOrDefault(orientation)?.RenderAttach ?? default;
        return new TilePosition(tile.X + attach.Item1, tile.Y + attach.Item2);
    }

    /// <summary>
    /// Returns null for objects not split in this orientation. Otherwise it lazily yields each
    /// part's tile with a 64-pixel horizontal span centred on that tile's screen x.
    /// </summary>
    public static IEnumerable<(TilePosition Tile, int Left, int Right)>? Split(string objectType, TilePosition tile, Direction orientation)
    {
        if (!SplitParts.TryGetValue(objectType, out var byOrientation) || !byOrientation.TryGetValue(orientation, out var parts))
            return null;

        int anchorX = 32 * (tile.X - tile.Y);
        return parts.Select(part =>
        {
            // Worked example: tile (4, 2) gives anchorX 64. Part (-1, 1) gives left = 64 +
            // (−1−1−1)·32 = −32 and right 32, while part (0, 0) gives 32..96.
            int left = anchorX + (part.X - part.Y - 1) * 32;
            return (new TilePosition(tile.X + part.X, tile.Y + part.Y), left, left + 64);
        });
    }

    /// <summary>
    /// Gives the tile the second sprite is drawn on, or null when the type has no second sprite in
    /// this orientation. This matches the position DrawSlave uses.
    /// </summary>
    public static TilePosition? SlaveDrawTile(string objectType, TilePosition tile, Direction orientation)
    {
        if (!SlaveParts.TryGetValue(objectType, out var byOrientation) || !byOrientation.TryGetValue(orientation, out var slave))
            return null;

        return new TilePosition(tile.X + slave.Offset.X, tile.Y + slave.Offset.Y);
    }

    public void DrawSlave(SpriteBatch batch, string objectType, TilePosition tile, Direction orientation, Color tint)
    {
        if (!SlaveParts.TryGetValue(objectType, out var byOrientation) || !byOrientation.TryGetValue(orientation, out var slave))
            return;

        int x = tile.X + slave.Offset.X;
        int y = tile.Y + slave.Offset.Y;
        // Only the first frame is drawn, so the second sprite never animates, and its mirroring
        // comes from the table rather than the orientation.
        _renderer.DrawFrame(batch, _renderer.Animations.FirstFrame(slave.Animation), 32 * (x - y), 16 * (x + y), NoLayers, slave.Mirrored, tint);
    }

    public void DrawCrashed(SpriteBatch batch, int animation, TilePosition tile, Color tint)
    {
        // Drawn still and unmirrored whatever the object's orientation.
        _renderer.DrawFrame(batch, _renderer.Animations.FirstFrame(animation), 32 * (tile.X - tile.Y), 16 * (tile.X + tile.Y), NoLayers, false, tint);
    }

    public void DrawSmoke(SpriteBatch batch, int animation, TilePosition tile, Direction orientation, MachineState machine, long tick)
    {
        // Nothing is drawn unless the machine is breaking.
        if (!machine.IsBreaking)
            return;

        // Thirteen layer slots, all zero except the last three. Slot 10 is always 2, slot 11
        // becomes 2 once the machine is nearly worn out, and slot 12 becomes 2 once no uses
        // remain.
        Span<byte> layers = stackalloc byte[13];
        layers[10] = 2;
        layers[11] = (byte)(machine.IsNearlyWornOut ? 2 : 0);
        layers[12] = (byte)(machine.RemainingUses <= 0 ? 2 : 0);

        AnimationSet animations = _renderer.Animations;
        int first = animations.FirstFrame(animation);
        // The tick wraps around the animation's length. With length 8 and tick 21, the animation
        // steps 5 frames on from the first.
        int frame = animations.Advance(first, (int)(tick % animations.Length(first)));
        _renderer.DrawFrame(batch, frame, 32 * (tile.X - tile.Y), 16 * (tile.X + tile.Y), layers, orientation == E || orientation == W, Color.White);
    }

    public void Draw(SpriteBatch batch, string objectType, TilePosition tile, Direction orientation, long tick, Color tint,
        byte? hangingClothes = null, int? frameOffset = null, byte[]? layers = null, int objectId = 0)
    {
        int x = 32 * (tile.X - tile.Y);
        int y = 16 * (tile.X + tile.Y);
        // Unknown types draw nothing and are not recorded, so ObjectAt can never return them.
        if (!IdleAnimations.TryGetValue(objectType, out var byOrientation))
            return;

        bool mirrored = false;
        if (!byOrientation.TryGetValue(orientation, out int animation))
        {
            // The fallback pairs North with West and East with South. Anything else, South
            // included, falls back to East.
            Direction mirror = orientation switch
            {
                N => W,
                W => N,
                E => S,
                _ => E,
            };
            // If neither orientation is stored, nothing is drawn. For example, "surgeon_screen"
            // facing East looks for South, finds nothing and returns.
            if (!byOrientation.TryGetValue(mirror, out animation))
                return;
            mirrored = true;
        }

        layers ??= NoLayers;
        // Hanging clothes replace both the animation and any layers the caller passed, but the
        // mirroring chosen from the orientation still applies.
        if (hangingClothes is byte clothes)
        {
            animation = ScreenWithClothes;
            layers = new byte[] { 0, clothes };
        }

        AnimationSet animations = _renderer.Animations;
        int first = animations.FirstFrame(animation);
        // A frame offset pins a fixed frame counted from the first and ignores the tick; without
        // one, the idle animation loops with the tick as in DrawSmoke.
        int frame = frameOffset is int offset
            ? first + offset
            : animations.Advance(first, (int)(tick % animations.Length(first)));

        _renderer.DrawFrame(batch, frame, x, y, layers, mirrored, tint);

        // An id of 0 means the draw is neither recorded for hit tests nor reported through
        // FrameDrawn.
        if (objectId != 0)
        {
            // Pre-increment makes the first recorded draw order 1, which always beats ObjectAt's
            // starting value of −1.
            _drawn[objectId] = (frame, x, y, mirrored, layers, ++_drawOrder);
            FrameDrawn?.Invoke(objectId, frame, x, y);
        }
    }

    /// <summary>
    /// Called after each recorded draw with the object id, frame and screen x and y, the same
    /// values ObjectAt later tests against.
    /// </summary>
    public Action<int, int, int, int>? FrameDrawn { get; set; }

    public void BeginFrame()
    {
        // Resetting the order along with the records keeps order numbers meaningful only within
        // one frame.
        _drawn.Clear();
        _drawOrder = 0;
    }

    /// <summary>
    /// Returns the id of the object drawn last among those whose frame contains the world point, or
    /// null when none does.
    /// </summary>
    public int? ObjectAt(Point world)
    {
        int? hit = null;
        int topOrder = -1;
        foreach (var (id, drawn) in _drawn)
        {
            // Comparing draw order rather than relying on dictionary enumeration order means the
            // topmost, latest-drawn object wins wherever it sits in the dictionary.
            if (drawn.Order > topOrder
                && _renderer.HitTest(drawn.Frame, drawn.X, drawn.Y, drawn.Layers, drawn.Mirrored, world.X, world.Y))
            {
                hit = id;
                topOrder = drawn.Order;
            }
        }
        return hit;
    }
}
