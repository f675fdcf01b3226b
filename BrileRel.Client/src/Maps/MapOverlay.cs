/*
 * Six map overlays, starting with None and ending with Temperature.
 */
namespace BrileRel.Client.Maps;

internal enum MapOverlay
{
	None,
	Positions,
	Passable,
	Hospital,
	Parcels,
	Temperature
}
