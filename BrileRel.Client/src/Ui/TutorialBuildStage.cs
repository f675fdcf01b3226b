/*
 * Five tutorial build stages, in order from None to Objects.
 */
namespace BrileRel.Client.Ui;

internal enum TutorialBuildStage
{
	None,
	Blueprint,
	Door,
	Windows,
	Objects
}
