using System;
using System.Collections.Generic;
using System.Linq;
using BrileRel.Content.Interface;
using BrileRel.Sim;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;

namespace BrileRel.Client.Audio;

// Repeats the Grim Reaper's arrival sound at his hole, once for each Reaper that has not faded.
// Each pass is followed by a random silence that depends on the game speed. Nothing plays while paused.
internal sealed class GatesToHellSounds
{
    private readonly Dictionary<int, long> _next = new();
    private readonly Random _random = new();

    public void Update(Simulation simulation, GameSpeed speed, long now, Func<TilePosition, TimeSpan> play)
    {
        var open = new HashSet<int>();
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not Humanoid reaper || reaper.Behaviour is not GrimReaperBehaviour behaviour)
                continue;
            if (behaviour.Phase == GrimReaperPhase.Closing)
                continue;
            open.Add(reaper.Id);
            if (speed == GameSpeed.Pause)
                continue;
            if (!_next.TryGetValue(reaper.Id, out long at) || now >= at)
            {
                TimeSpan length = play(behaviour.HoleTile);
                int rate = TickRate(speed);
                (int Min, int Max) silence = rate < 1 || rate > Silences.Length ? (0, 0) : Silences[rate - 1];
                _next[reaper.Id] = now + (long)length.TotalMilliseconds
                    + _random.Next(silence.Min, silence.Max + 1);
            }
        }
        foreach (int id in _next.Keys.Where(id => !open.Contains(id)).ToList())
            _next.Remove(id);
    }

    private static int TickRate(GameSpeed speed) => speed switch
    {
        GameSpeed.Slowest => 56,
        GameSpeed.Slower => 12,
        GameSpeed.Normal => 3,
        GameSpeed.MaxSpeed => 2,
        _ => 1,
    };

    // Silence ranges in milliseconds, indexed by tick rate minus one.
    private static readonly (int Min, int Max)[] Silences =
    [
        (0, 0),
        (1350, 1450),
        (1150, 1250),
        (950, 1050),
        (750, 850),
        (350, 450),
    ];
}
