/*
 * Immutable x, y tile coordinate with value equality.
 */
namespace BrileRel.Sim.Maps;

public readonly record struct TilePosition(int X, int Y);
