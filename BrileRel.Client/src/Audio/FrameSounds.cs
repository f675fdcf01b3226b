using System;
using System.Collections.Generic;
using BrileRel.Formats;

namespace BrileRel.Client.Audio;

// Collects the sounds that animation frames carry. Each drawn body is kept under a key with the last
// frame seen for it. When that frame changes, the new frame's sound becomes due at the body's position.
internal sealed class FrameSounds
{
    // Frames whose sound is replaced. When a second sound is given, one of the two is picked at random.
    private static readonly Dictionary<int, (int Hit, int AltHit)> Replacements = new()
    {
        [6987] = (123, 0),
        [4213] = (35, 0),
        [4215] = (35, 0),
        [4224] = (35, 0),
        [4230] = (35, 0),
        [1902] = (58, 114),
        [4149] = (58, 114),
        [6901] = (58, 114),
        [8819] = (58, 114),
        [9105] = (58, 114),
        [9565] = (58, 114),
        [9654] = (58, 114),
        [9944] = (58, 114),
        [10007] = (58, 114),
        [10989] = (58, 114),
        [11136] = (35, 0),
        [11138] = (35, 0),
        [11147] = (35, 0),
        [11152] = (35, 0),
        [11153] = (35, 0),
        [11154] = (35, 0),
        [7153] = (9, 0),
        [7155] = (9, 0),
        [7158] = (9, 0),
        [7159] = (9, 0),
        [7162] = (9, 0),
        [7163] = (9, 0),
        [7166] = (9, 0),
    };

    private readonly Dictionary<int, int> _lastFrames = new();
    private readonly HashSet<int> _seen = [];
    private readonly List<(int Sound, int X, int Y)> _due = [];
    private readonly Random _random = new();

    /// <summary>
    /// Call this before drawing each frame and TakeDue after it. Otherwise keys that were not drawn
    /// are never forgotten.
    /// </summary>
    public void BeginFrame() => _seen.Clear();

    public void Drawn(AnimationSet animations, int key, int frame, int x, int y)
    {
        _seen.Add(key);
        // A key seen for the first time only records its frame. A sound is due only when the frame
        // changes, so a body held on one frame stays silent.
        if (_lastFrames.TryGetValue(key, out int previous) && previous != frame)
        {
            int sound = SoundOf(animations, frame);
            if (sound > 0)
                _due.Add((sound, x, y));
        }
        _lastFrames[key] = frame;
    }

    // Forgets every key not drawn this frame, then hands over the due sounds.
    public List<(int Sound, int X, int Y)> TakeDue()
    {
        // The keys are copied first because removing from a dictionary while enumerating it
        // throws. A body that reappears later starts silent again.
        foreach (int key in new List<int>(_lastFrames.Keys))
            if (!_seen.Contains(key))
                _lastFrames.Remove(key);
        var due = new List<(int Sound, int X, int Y)>(_due);
        _due.Clear();
        return due;
    }

    // A frame outside the animation set has no sound.
    public int SoundOf(AnimationSet animations, int frame)
    {
        if (Replacements.TryGetValue(frame, out (int Hit, int AltHit) swing))
            return swing.AltHit != 0 && _random.Next(2) != 0 ? swing.AltHit : swing.Hit;
        return frame >= 0 && frame < animations.FrameCount ? animations.Frame(frame).Sound : 0;
    }
}
