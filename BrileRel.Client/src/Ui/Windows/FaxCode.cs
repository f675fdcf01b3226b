/*
 * Four fax codes: None, Cheats, Hello and Toggle.
 */
namespace BrileRel.Client.Ui.Windows;

internal enum FaxCode
{
	None,
	Cheats,
	Hello,
	Toggle
}
