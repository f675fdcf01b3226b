/*
 * Describes one orientation of a placed object: its footprint tiles, render attachment offset, and
 * optional use and finish positions.
 */
using System.Collections.Generic;
using System.Linq;

using BrileRel.Sim.Entities;

namespace BrileRel.Sim.Definitions;

public sealed record ObjectOrientation(IReadOnlyList<FootprintTile> Footprint, (int dx, int dy) RenderAttach = default, (int dx, int dy)? UsePosition = null, (int dx, int dy)? SecondaryUsePosition = null, (int dx, int dy)? FinishUsePosition = null, bool AnimateFromUsePosition = false, (int dx, int dy)? FinishSecondaryUsePosition = null, Direction? FinishSecondaryFacing = null, bool EarlyList = false)
{
    /// <summary>
    /// Uses the explicit UsePosition when it is set; otherwise takes the first footprint tile
    /// flagged as a use position, or (0, 0) when no tile has that flag, because FirstOrDefault
    /// yields the default tuple.
    /// </summary>
    public (int dx, int dy) Use => UsePosition ?? (Footprint.Where(static part => part.IsUsePosition).Select(static part => (part.X, part.Y)).FirstOrDefault());
}
