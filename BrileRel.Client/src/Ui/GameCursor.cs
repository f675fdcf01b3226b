/*
 * Cursor kinds numbered upward from Default = 1, with Bank set to 36 and BankSummary to 44.
 */
namespace BrileRel.Client.Ui;

internal enum GameCursor
{
	Default = 1,
	Clicked,
	ResizeRoom,
	EditRoom,
	NorthSouthArrow,
	WestEastArrow,
	AllArrows,
	MoveRoom,
	Sleep,
	KillRat,
	KillRatHover,
	EpidemicHover,
	Epidemic,
	Grab,
	Quit,
	Staff,
	Repair,
	Patient,
	Queue,
	QueueDrag,
	Bank = 36,
	BankSummary = 44
}
