/*
 * Three watch kinds: Opening, Emergency and Epidemic.
 */
namespace BrileRel.Client.Ui.Windows;

internal enum WatchKind
{
	Opening,
	Emergency,
	Epidemic
}
