using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Rendering;
using BrileRel.Formats;
using BrileRel.Sim;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Maps;

/// <summary>The encoded humanoid passes, shared by the isometric hospital view and the street view
/// so equipment and walking are animated the same way everywhere a humanoid stands.</summary>
internal sealed partial class HumanoidDrawing(AnimationRenderer renderer)
{
    /// <summary>
    /// Animation ids per direction: north, south, east, west. The fourth is also the standing pose
    /// in DrawPlacing and DrawIdle. Types not listed fall back to the nurse set.
    /// </summary>
    private static readonly Dictionary<HumanoidType, (int North, int South, int East, int West)> WalkAnimations =
        new()
        {
            [HumanoidType.Nurse] = (16, 18, 24, 26),
        };

    /// <summary>Where a humanoid is drawn moves while it is walking (one tile earlier), so a map
    /// placed from the screen has to look up the same pixel the front pass will draw it at rather
    /// than the tile it walks to.</summary>
    public static TilePosition DrawTile(Humanoid humanoid)
    {
        // An action is drawn at its own tile, whatever the walking state.
        if (humanoid.ActionAnimation is not null)
            return humanoid.ActionDrawTile;

        // Only north and west steps are drawn at the target tile; every other facing
        // uses the current tile.
        return humanoid is
            { IsStepping: true, Facing: Direction.North or Direction.West } ? humanoid.StepTarget : humanoid.Tile;
    }

    private readonly Dictionary<int, (int Animation, bool Flip, long Started)> _current = [];

    private readonly Dictionary<int, (Drawn Drawn, int Order)> _drawn = [];
    private int _drawOrder;

    public void Reset() => _current.Clear();

    /// <summary>Forgets what was drawn last frame, so hit-testing and anchors only see this one.</summary>
    public void BeginFrame()
    {
        _drawn.Clear();
        _drawOrder = 0;
    }

    /// <summary>Tells the caller which frame of a humanoid was drawn this frame and where.</summary>
    public Action<int, int, int, int>? FrameDrawn { get; set; }

    /// <summary>The on-screen anchor a humanoid was drawn at this frame, if it was drawn.</summary>
    public Point? DrawnAt(int id) => _drawn.TryGetValue(id, out var drawn) ? new(drawn.Drawn.X, drawn.Drawn.Y) : null;

    /// <summary>Draws one humanoid for this frame and remembers its anchor and animation frame so a mood
    /// mark drawn above the head can be positioned against what was actually drawn.
    /// Call once per humanoid per frame (with the mood icon, where there is one).</summary>
    public void Draw(SpriteBatch batch, Humanoid humanoid, int anchorX, int anchorY, long tick,
        int? mood = null)
    {
        Drawn drawn = DrawHumanoid(batch, humanoid, anchorX, anchorY, tick);
        // Orders restart at 1 each frame and only grow, so HumanoidAt can rank hits by them.
        _drawn[humanoid.Id] = (drawn, ++_drawOrder);
        // The callback gets the id, the absolute frame and the anchor.
        FrameDrawn?.Invoke(humanoid.Id, renderer.Animations.Advance(renderer.Animations.FirstFrame(drawn.Animation), drawn.Frame), drawn.X, drawn.Y);
        if (mood is not { } icon)
            return;

        // The marker offset follows the drawn frame and flip, and differs for patients, so the
        // icon tracks the head.
        bool patient = humanoid.Behaviour is PatientBehaviour;
        (int offsetX, int offsetY) = MoodMarkers.Offset(patient, drawn.Animation, drawn.Frame, drawn.Length, drawn.Flip);
        AnimationSet animations = renderer.Animations;
        int frame = animations.FirstFrame(icon);
        int length = animations.Length(frame);
        // The icon loops on the tick: length 4 at tick 10 shows frame 2. It is drawn without
        // layers and never flipped.
        renderer.DrawFrame(batch, animations.Advance(frame, (int)(tick % length)), drawn.X + offsetX + HumanoidMoods.OffsetX,
            drawn.Y + offsetY + HumanoidMoods.OffsetY, NoLayers, false);
    }

    private static readonly byte[] NoLayers = new byte[6];

    /// <summary>The id of the topmost humanoid drawn this frame whose pixels cover the given world
    /// point, if any.</summary>
    public int? HumanoidAt(Simulation simulation, Point world)
    {
        int? best = null;
        int bestOrder = -1;
        // The first six entries of Humanoid.Layers are copied, so it must hold at least six.
        Span<byte> layers = stackalloc byte[6];
        // Dictionary order is not draw order, so the stored order decides. A humanoid drawn later,
        // and so on top, replaces an earlier hit. Ids that no longer resolve to a humanoid are
        // skipped.
        foreach ((int id, (Drawn drawn, int order)) in _drawn)
            if (order >= bestOrder && simulation.FindEntity(id) is Humanoid humanoid)
            {
                for (int i = 0; i < layers.Length; i++)
                    layers[i] = humanoid.Layers[i];

                int frame = renderer.Animations.Advance(renderer.Animations.FirstFrame(drawn.Animation), drawn.Frame);
                if (renderer.HitTest(frame, drawn.X, drawn.Y, layers, drawn.Flip, world.X, world.Y))
                {
                    best = id;
                    bestOrder = order;
                }
            }

        return best;
    }

    /// <summary>A humanoid being placed (staff placement mode): the first frame of its standing
    /// animation, tinted, with the staff profile's own fifth layer where it has one.</summary>
    public void DrawPlacing(SpriteBatch batch, Humanoid humanoid, int anchorX, int anchorY, Color tint)
    {
        (_, _, _, int standingAnimation) = WalkAnimations.GetValueOrDefault(humanoid.Type, WalkAnimations[HumanoidType.Nurse]);
        Span<byte> layers = stackalloc byte[6];
        for (int i = 0; i < layers.Length; i++)
            layers[i] = humanoid.Layers[i];

        // A staff profile's fifth layer replaces the humanoid's own while placing.
        if (humanoid.Profile is { } profile)
            layers[5] = profile.Layer5;

        renderer.DrawFrame(batch, renderer.Animations.FirstFrame(standingAnimation),
            anchorX, anchorY, layers, false, tint);
    }

    /// <summary>Draws the humanoid's idle pose at the given anchor: the first frame of its standing
    /// animation, mirrored.</summary>
    public void DrawIdle(SpriteBatch batch, Humanoid humanoid, int anchorX, int anchorY)
    {
        (_, _, _, int standingAnimation) = WalkAnimations.GetValueOrDefault(humanoid.Type, WalkAnimations[HumanoidType.Nurse]);
        Span<byte> layers = stackalloc byte[6];
        for (int i = 0; i < layers.Length; i++)
            layers[i] = humanoid.Layers[i];

        renderer.DrawFrame(
            batch, renderer.Animations.FirstFrame(standingAnimation), anchorX, anchorY,
            layers, true);
    }

    private Drawn DrawAction(SpriteBatch batch, Humanoid humanoid, AnimationRef action, long tick)
    {
        // An action takes over from any tracked animation, and its entry is dropped so that
        // animation is not continued afterwards.
        _current.Remove(humanoid.Id);

        AnimationSet set = renderer.Animations;
        int first = set.FirstFrame(action.Id);
        // Started at tick 100, tick 101 gives 0 and tick 105 gives 4; ticks up to and including
        // the start give 0.
        long elapsed = ActionElapsed(tick, humanoid.ActionAnimationStart);
        // Frame index inside the action; Max(1, …) keeps a zero frame length from dividing by
        // zero. Elapsed 10, speed 1, 2 ticks per frame, length 4: 10 / 2 = 5, and 5 % 4 = 1.
        int frame = (int)(elapsed * humanoid.ActionAnimationSpeed / System.Math.Max(1, humanoid.ActionAnimationFrameTicks) % set.Length(first));
        int shownFrame = set.Advance(first, frame);
        Span<byte> layers = stackalloc byte[6];
        for (int i = 0; i < layers.Length; i++)
            layers[i] = humanoid.Layers[i];

        TilePosition tile = humanoid.ActionAnimationTile;
        // Isometric tile-to-pixel mapping: tile (3, 1) anchors at (64, 64).
        int x = 32 * (tile.X - tile.Y),
            y = 16 * (tile.X + tile.Y);
        // A falling patient is lifted 4 pixels per elapsed tick, so after 10 ticks it is drawn 40
        // pixels higher.
        if (humanoid.Behaviour is PatientBehaviour { DyingStage: DyingStage.Falling })
            y -= 4 * (int)elapsed;

        if (humanoid.MorphAnimation is { } into)
        {
            DrawMorph(batch, humanoid, action, into, shownFrame, elapsed, x, y, layers);
            // Drawn keeps the animation id and the frame index, not the advanced frame; Draw and
            // HumanoidAt advance it again.
            return new(x, y, action.Id, frame, set.Length(first), humanoid.ActionAnimationFlip);
        }

        DrawFrame(batch, humanoid, shownFrame, x, y, layers, humanoid.ActionAnimationFlip, tick);
        return new(x, y, action.Id, frame, set.Length(first), humanoid.ActionAnimationFlip);
    }

    /// <summary>The humanoid's action where one plays; else its walk for the way it faces, moved
    /// along the step under way, or the walk's first frame while it stands.</summary>
    private Drawn DrawHumanoid(SpriteBatch batch, Humanoid humanoid, int anchorX, int anchorY, long tick)
    {
        if (humanoid.ActionAnimation is { } action)
            return DrawAction(batch, humanoid, action, tick);

        var walk = WalkAnimations.GetValueOrDefault(humanoid.Type, WalkAnimations[HumanoidType.Nurse]);
        // One tile's step on the screen: north is up and to the right, west up and to the left.
        (int animation, int stepX, int stepY) = humanoid.Facing switch
        {
            Direction.North => (walk.North, 32, -16),
            Direction.East => (walk.East, 32, 16),
            Direction.South => (walk.South, -32, 16),
            _ => (walk.West, -32, -16),
        };
        // A walk starts from its first frame whenever the animation changes.
        if (!_current.TryGetValue(humanoid.Id, out var current) || current.Animation != animation)
            _current[humanoid.Id] = current = (animation, false, tick);

        AnimationSet set = renderer.Animations;
        int first = set.FirstFrame(animation);
        int length = set.Length(first);
        int frame = humanoid.IsStepping ? (int)((tick - current.Started) / System.Math.Max(1, humanoid.FrameTicks) % length) : 0;
        // The anchor is DrawTile's: the step's start, or its end for north and west steps.
        int progress = !humanoid.IsStepping ? 0
            : DrawTile(humanoid) == humanoid.Tile ? humanoid.StepProgress : humanoid.StepProgress - humanoid.StepTicks;
        int x = anchorX + stepX * progress / humanoid.StepTicks,
            y = anchorY + stepY * progress / humanoid.StepTicks;
        Span<byte> layers = stackalloc byte[6];
        for (int i = 0; i < layers.Length; i++)
            layers[i] = humanoid.Layers[i];

        DrawFrame(batch, humanoid, set.Advance(first, frame), x, y, layers, false, tick);
        return new(x, y, animation, frame, length, false);
    }

    /// <summary>How long the action has been playing on the given tick — counted from the tick after
    /// it started, never below zero.</summary>
    internal static long ActionElapsed(long tick, long start) => System.Math.Max(0, tick - 1 - start);

    private void DrawFrame(SpriteBatch batch, Humanoid humanoid, int frame, int x, int y, ReadOnlySpan<byte> layers, bool flip, long tick)
    {
        if (humanoid.Behaviour is PatientBehaviour
                { DiseaseId: "jellyitis", IsCured: false, CureRoomsVisited: 0 })
        {
            // The id-derived phase is 0–539 for a non-negative id, so patients wobble out of step.
            // Id 1 adds 7919 % 540 = 359 ticks.
            renderer.DrawFrameJelly(batch, frame, x, y, layers, flip, tick + humanoid.Id * 7919L % AnimationRenderer.JellyPeriod);
            return;
        }

        renderer.DrawFrame(batch, frame, x, y, layers, flip);
    }

    private void DrawMorph(SpriteBatch batch, Humanoid humanoid, AnimationRef action, AnimationRef into, int frame, long elapsed, int x, int y, ReadOnlySpan<byte> layers)
    {
        AnimationSet set = renderer.Animations;
        (int actionFrames, int actionTop, int actionBottom) = renderer.Extent(action.Id, layers);
        (int intoFrames, int intoTop, int intoBottom) = renderer.Extent(into.Id, layers);
        // The cut between the two poses moves one step per elapsed tick. With from −80, to 0 and
        // rows 4, step is (−80 − 0 − 4 + 1) / 4 = −20 after truncation, so the boundary sits at 0,
        // −20, −40, … and holds at −80 from tick 4 on.
        int rows = System.Math.Max(1, System.Math.Min(intoFrames, actionFrames) * System.Math.Max(1, humanoid.MorphRounds));
        int from = System.Math.Min(actionTop, intoTop);
        int to = System.Math.Max(actionBottom, intoBottom);
        int step = (from - to - rows + 1) / rows;
        int boundary = (int)System.Math.Max(from, to + System.Math.Min(elapsed, rows + 1) * step);
        // Rows above the boundary still show the action's current frame. Rows from the boundary
        // down show the first frame of the pose being morphed into, with that pose's own flip.
        renderer.DrawFrameRows(batch, frame, x, y, layers, humanoid.ActionAnimationFlip, y + from, y + boundary);
        renderer.DrawFrameRows(batch, set.FirstFrame(into.Id), x, y, layers, humanoid.MorphFlip, y + boundary, y + to);
    }

    private readonly record struct Drawn(int X, int Y, int Animation, int Frame, int Length, bool Flip);
}
