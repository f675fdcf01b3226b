/*
 * Four settings dialog kinds, from Graphics to Accessibility.
 */
namespace BrileRel.Client.Ui.Windows;

internal enum SettingsDialogKind
{
	Graphics,
	Customise,
	Sound,
	Accessibility
}
