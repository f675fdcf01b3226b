/*
 * A key-capture window that also accepts typed characters one at a time.
 */
namespace BrileRel.Client.Ui.Windows;

internal interface ITextInputWindow : IKeyCaptureWindow
{
	void Type(char character);
}
