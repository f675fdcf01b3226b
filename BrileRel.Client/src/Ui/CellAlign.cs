namespace BrileRel.Client.Ui;

/// <summary>How a cell's text lines up in its column.</summary>
internal enum CellAlign
{
	/// <summary>
	/// Left is 0, so cells left-align unless set otherwise.
	/// </summary>
	Left,
	Right
}
