/*
 * Four machine sort keys: Ratio, Name, Remaining and Strength.
 */
namespace BrileRel.Client.Ui.Windows;

internal enum MachineSort
{
	Ratio,
	Name,
	Remaining,
	Strength
}
