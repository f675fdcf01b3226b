/*
 * Draws entrance doors that animate towards open or shut. The door's side and orientation pick one
 * of four animations, and each animation's frame list is built once and cached. For each door id
 * it keeps the frame shown and the tick of the last draw, and each elapsed tick steps one frame
 * towards the target. Reset forgets this progress, so every door next shows its current state at
 * once.
 */
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Rendering;
using BrileRel.Formats;
using BrileRel.Sim.Entities;

namespace BrileRel.Client.Maps;

/// <summary>The entrance doors opening and swinging shut behind whoever passes through.</summary>
internal sealed class EntranceDoorDrawing
{
    private const int RightNorth = 308, RightWest = 312, LeftNorth = 316, LeftWest = 318;
    private static readonly byte[] NoLayers = Array.Empty<byte>();

    private readonly AnimationRenderer _renderer;
    private readonly Dictionary<int, int[]> _framesByAnimation = new();
    /// <summary>
    /// Keyed by door id: the frame index last drawn and the tick it was drawn at.
    /// </summary>
    private readonly Dictionary<int, (int Shown, long Tick)> _state = new();

    public EntranceDoorDrawing(AnimationRenderer renderer) => _renderer = renderer;

    public void Reset() => _state.Clear();

    public void Draw(SpriteBatch batch, EntranceDoor door, int anchorX, int anchorY, long tick)
    {
        int animation = door.IsRight
            ? (door.Orientation == EdgeOrientation.North ? RightNorth : RightWest)
            : (door.Orientation == EdgeOrientation.North ? LeftNorth : LeftWest);
        var frames = Frames(animation);
        int target = door.IsOpen ? frames.Length - 1 : 0;

        // A door seen for the first time starts at its target frame, so it does not swing on its
        // first draw.
        if (!_state.TryGetValue(door.Id, out var state))
            state = (target, tick);
        // Example: shown 0, target 5, last drawn at tick 10, now 13 gives advance 3, so frame 3 is
        // shown. A tick earlier than the stored one advances nothing.
        int advance = (int)Math.Min(Math.Max(0, tick - state.Tick), frames.Length);
        int shown = state.Shown < target ? Math.Min(target, state.Shown + advance)
            : Math.Max(target, state.Shown - advance);
        _state[door.Id] = (shown, tick);

        _renderer.DrawFrame(batch, frames[shown], anchorX, anchorY, NoLayers);
    }

    private int[] Frames(int animation)
    {
        if (!_framesByAnimation.TryGetValue(animation, out var frames))
        {
            AnimationSet set = _renderer.Animations;
            int sequence = set.FirstFrame(animation);
            // The frame list holds one entry per step of the animation's sequence, indexed from
            // its first frame.
            frames = new int[set.Length(sequence)];
            for (int i = 0; i < frames.Length; i++)
                frames[i] = set.Advance(sequence, i);
            _framesByAnimation[animation] = frames;
        }
        return frames;
    }
}
