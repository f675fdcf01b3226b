/*
 * A window that reports whether it is capturing and accepts a Hotkey.
 */
namespace BrileRel.Client.Ui.Windows;

internal interface IKeyCaptureWindow
{
	bool IsCapturing { get; }

	void Capture(BrileRel.Content.Settings.Hotkey key);
}
