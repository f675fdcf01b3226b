/*
 * Relocates hired staff to a new tile. Check rejects anyone who is not an active staff member of
 * this player, then reuses the hiring placement rules with the staff id, so a receptionist's own
 * desk counts as free. Move defers a doctor who is busy in an operating theatre by storing the
 * target on the doctor's behaviour. MovePending later replays that stored target.
 */
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Maps;

namespace BrileRel.Sim.Staff;

/// <summary>
/// Moves hired staff.
/// </summary>
public static class StaffMoving
{
    /// <summary>
    /// Checks whether a staff member can be moved to a tile.
    /// </summary>
    public static StaffHireProblem Check(Simulation simulation, int staffId, TilePosition tile, int player)
        => simulation.FindEntity(staffId) is not Humanoid staff || staff.Profile is not { } profile || staff.IsDespawning || staff.IsFired || staff.Employer != player || staff.Behaviour is null or LeavingBehaviour
            ? StaffHireProblem.NoSuchStaff
            : StaffHiring.CheckPlacement(simulation, profile.Class, tile, player, staffId);

    internal static void Move(Simulation simulation, Humanoid staff, TilePosition tile)
    {
        if (IsOperating(simulation, staff))
        {
            ((DoctorBehaviour)staff.Behaviour!).DeferMove(tile);
            return;
        }

        // The handyman's parcel is saved because the behaviour is replaced below with a fresh one,
        // and the parcel is restored onto it afterwards.
        int parcel = staff.Behaviour is HandymanBehaviour handyman ? handyman.Parcel : 0;
        StaffEmployment.Detach(simulation, staff);
        // Occupancy counts move with the staff member: one is added at the target and one is
        // removed from the tile last counted.
        simulation.NotifyOccupantChange(tile, 1);
        simulation.NotifyOccupantChange(staff.CountedTile, -1);
        staff.PlaceAt(tile);
        staff.Behaviour = StaffHiring.NewBehaviour(staff.Profile!.Class);
        if (staff.Behaviour is HandymanBehaviour newHandyman)
        {
            newHandyman.Parcel = parcel;
        }

        Tiredness.UpdateSpeed(simulation, staff);
        RoomVisits.SettleIdleStaff(simulation, staff, placed: true);
    }

    static bool IsOperating(Simulation simulation, Humanoid staff)
        => StaffEmployment.IsBusyWithPatient(simulation, staff)
            && staff.Behaviour is DoctorBehaviour behaviour
            && simulation.FindEntity(behaviour.RoomId) is Room room
            && room.RoomType == "operating_theatre";

    internal static void MovePending(Simulation simulation, Humanoid staff)
    {
        if (staff.Behaviour is not DoctorBehaviour behaviour || behaviour.PendingMove is not { } tile)
        {
            return;
        }

        // The pending target is cleared before the recheck, so a target that now fails Check is
        // dropped rather than retried.
        behaviour.ClearPendingMove();
        if (Check(simulation, staff.Id, tile, staff.Employer) == StaffHireProblem.None)
        {
            Move(simulation, staff, tile);
        }
    }
}
