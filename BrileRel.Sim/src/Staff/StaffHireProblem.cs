namespace BrileRel.Sim.Staff;

/// <summary>
/// Why a staff member can't be hired or moved to a tile; <see cref="None"/> when they can.
/// </summary>
public enum StaffHireProblem : byte
{
    None,
    NoSuchCandidate,
    NoHospital,
    CannotAfford,
    OutsideMap,
    NotPassable,
    NotInHospital,
    NoSuchStaff,
    NoRoomsForReceptionists,
    DoorUnreachable,
}
