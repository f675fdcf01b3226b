/*
 * Three build buttons: Confirm, PickUp and Back.
 */
namespace BrileRel.Client.Ui.Windows;

internal enum BuildButton
{
	Confirm,
	PickUp,
	Back
}
