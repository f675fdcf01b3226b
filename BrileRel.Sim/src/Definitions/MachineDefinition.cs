/*
 * Holds a machine's crashed, smoke and repair animations, plus optional per-direction handyman
 * positions and offsets that default to null.
 */
using System.Collections.Generic;

using BrileRel.Sim.Entities;

namespace BrileRel.Sim.Definitions;

public sealed record MachineDefinition(AnimationRef Crashed, AnimationRef Smoke, UseAnimations Repair, IReadOnlyDictionary<Direction, IReadOnlyList<(int x, int y)>> HandymanPositions = null, IReadOnlyDictionary<Direction, (int dx, int dy)> HandymanOffsets = null)
{
    public const int MinimumRepairFrames = 20;
}
