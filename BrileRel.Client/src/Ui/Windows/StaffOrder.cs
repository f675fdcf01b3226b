/*
 * Four staff orderings: Hire, Morale, Tiredness and Skill.
 */
namespace BrileRel.Client.Ui.Windows;

internal enum StaffOrder
{
	Hire,
	Morale,
	Tiredness,
	Skill
}
