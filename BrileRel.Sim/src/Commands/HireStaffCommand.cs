using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.Commands;

/// <summary>
/// Hires the selected job applicant at the clicked corridor tile. The check and the
/// mechanics are StaffHiring's.
/// </summary>
public sealed record HireStaffCommand(StaffClass Class, int Index, TilePosition Tile) : Command
{
    public override CommandKind Kind => CommandKind.HireStaff;

    public override void Execute(Simulation simulation, int player)
    {
        // Hire runs only on an Ok result. Any other result drops the command without effect.
        if (StaffHiring.Check(simulation, Class, Index, Tile, player)
            == StaffHireProblem.None)
        {
            StaffHiring.Hire(simulation, Class, Index, Tile, player);
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
        // The write order is Class, Index, Tile. Class is written as one byte, so its values must
        // fit in a byte.
        writer.WriteByte((byte)Class);
        writer.WriteInt32(Index);
        writer.WriteTile(Tile);
    }
}
