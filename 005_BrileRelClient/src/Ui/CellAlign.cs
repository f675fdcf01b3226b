namespace BrileRel.Client.Ui;

internal enum CellAlign
{
	/// <summary>
	/// Left is 0, so cells left-align unless set otherwise.
	/// </summary>
	Left,
	Right
}
