using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.People;

/// <summary>
/// Wandering about aimlessly, as resting and uncoordinated staff do: somewhere to walk to, a pause there,
/// and somewhere else to go afterwards.
/// </summary>
/// <remarks>
/// The optional loop is asked each time a new place to wander to is found; when it returns true the
/// humanoid has something else to do and neither walks nor pauses this tick.
/// </remarks>
internal sealed class Meandering
{
    /// <summary>
    /// This marks a humanoid that is stuck: Update does nothing until Reset.
    /// </summary>
    private const int Forever = -1;

    private bool _canIdle;
    private int _idleTicks;

    internal void Update(Simulation simulation, Humanoid humanoid, int parcel = 0, Func<bool>? loop = null)
    {
        if (_idleTicks == Forever)
        {
            return;
        }

        if (_idleTicks > 0)
        {
            _idleTicks--;
            return;
        }

        TilePosition from = humanoid.Tile;
        // The idle tile is 1 to 24 places away. A failed lookup, or one that lands on the current
        // tile, sets Forever.
        if (!simulation.Pathfinder.TryFindIdleTile(simulation.Map, from, simulation.Random.NextInclusive(1, 24), out TilePosition target, parcel)
            || target == from)
        {
            _idleTicks = Forever;
            return;
        }

        // The found target is discarded and _canIdle is unchanged, so the same walk-or-pause step
        // is taken the next time.
        if (loop?.Invoke() == true)
        {
            return;
        }

        // The humanoid alternates a walk with a pause of 5 to 40 ticks. A pause costs one
        // idle-tile lookup whose target goes unused.
        if (_canIdle)
        {
            _canIdle = false;
            _idleTicks = simulation.Random.NextInclusive(5, 40);
        }
        else
        {
            _canIdle = true;
            humanoid.WalkTo(simulation, target);
        }
    }

    /// <summary>Whether the humanoid is neither pausing nor stuck for good.</summary>
    internal bool AtRoundStart => _idleTicks == 0;

    internal void Reset()
    {
        _canIdle = false;
        _idleTicks = 0;
    }

    internal void Write(SimWriter writer)
    {
        writer.WriteBool(_canIdle);
        writer.WriteInt32(_idleTicks);
    }

    internal static Meandering Read(SimReader reader)
    {
        var meandering = new Meandering
        {
            _canIdle = reader.ReadBool(),
            _idleTicks = reader.ReadInt32(),
        };
        // Only Forever or a count of zero or more is valid.
        if (meandering._idleTicks < Forever)
        {
            throw new InvalidDataException($"Bad idle time {meandering._idleTicks}.");
        }

        return meandering;
    }
}
