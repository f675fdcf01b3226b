/*
 * Four outcomes of a staff-placing click: None, Place, Cancel, Paused.
 */
namespace BrileRel.Client.Maps;

internal enum StaffPlacingClick
{
	None,
	Place,
	Cancel,
	Paused
}
