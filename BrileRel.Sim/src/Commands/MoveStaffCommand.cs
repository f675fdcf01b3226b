/*
 * Moves a staff member to a tile only if the staff-moving check for the issuing player finds no
 * problem, and writes the staff id and tile as the command's arguments.
 */
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;
namespace BrileRel.Sim.Commands;
/// <summary>Directs a specific staff member to move to a tile.</summary>
public sealed record MoveStaffCommand(int StaffId, TilePosition Tile) : Command
{
	public override CommandKind Kind =>
		CommandKind.MoveStaff;
	public override void Execute(Simulation simulation, int player)
	{
		// If the check fails or the id no longer resolves to a humanoid, the command does nothing.
		if (StaffMoving.Check(simulation, StaffId, Tile, player) ==
			StaffHireProblem.None &&
			simulation.FindEntity(StaffId) is Humanoid staff)
		{
			StaffMoving.Move(simulation, staff, Tile);
		}
	}
	protected override void WriteArguments(SimWriter writer)
	{
		writer.WriteInt32(StaffId);
		writer.WriteTile(Tile);
	}
}
