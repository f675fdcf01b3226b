/*
 * Five blueprint states, from NoArea through combined TooSmallAndInvalid to Fine.
 */
namespace BrileRel.Client.Ui;

internal enum TutorialBlueprint
{
	NoArea,
	TooSmall,
	Invalid,
	TooSmallAndInvalid,
	Fine
}
