/*
 * Small value records for animation references and footprint tiles, whose properties each test a
 * single bit of the tile's flags.
 */
using BrileRel.Sim.Entities;

namespace BrileRel.Sim.Definitions;

public readonly record struct AnimationRef(int Id, int Length);

public readonly record struct FootprintTile(int X, int Y, FootprintFlags Flags = FootprintFlags.None)
{
    /// <summary>
    /// Each test masks one bit, so a tile can carry several flags at once.
    /// </summary>
    public bool IsUsePosition => (Flags & FootprintFlags.UsePosition) != 0;

    public bool IsSide => (Flags & FootprintFlags.OnlySide) != 0;

    public bool IsShareable => (Flags & FootprintFlags.Shareable) != 0;
}
