using BrileRel.Sim.Maps;

namespace BrileRel.Sim.Economy;

/// <summary>
/// A "$n" notification that rises away from a tile, recording income or outgoings.
/// </summary>
public sealed record FloatingDollarSign(
    int Player, TilePosition Tile, int Amount, bool Insurance, long StartTick)
{
    /// <summary>Ticks before a notification has finished rising and is removed.</summary>
    public const int Lifetime = 100;

    /// <summary>Where, relative to its tile, a rising notification begins.</summary>
    public const int StartX = -17, StartY = -60;

    /// <summary>How many ticks the notification has been rising for.</summary>
    public long Age(long tick) => tick - StartTick;
}
