/*
 * Validates and carries out staff hiring for a hospital player. Check rejects bad candidate
 * indexes, unknown players and an insufficient balance, then hands off to CheckPlacement.
 * StaffMoving reuses CheckPlacement for relocations by passing the moving staff id. Hire and
 * HireStartStaff both create the entity through Place, which attaches a class-specific behaviour,
 * sets speed and settles the new humanoid. Hire repeats none of Check's tests.
 */
using System.Linq;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.People;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Definitions;

namespace BrileRel.Sim.Staff;

/// <summary>
/// Hires and dismisses hospital staff.
/// </summary>
public static class StaffHiring
{
    /// <summary>
    /// Checks whether a hospital can hire a candidate at a tile.
    /// </summary>
    public static StaffHireProblem Check(Simulation simulation, StaffClass staffClass, int index, TilePosition tile, int player)
    {
        IReadOnlyList<StaffProfile> candidates = simulation.AvailableStaff(staffClass);
        if (index < 0 || index >= candidates.Count)
        {
            return StaffHireProblem.NoSuchCandidate;
        }

        if (player < 0 || player >= simulation.Hospitals.Count)
        {
            return StaffHireProblem.NoHospital;
        }

        // Affordability compares the balance with a single wage, so a balance exactly equal to the
        // wage passes.
        if (simulation.Hospitals[player].Balance < candidates[index].Wage)
        {
            return StaffHireProblem.CannotAfford;
        }

        return CheckPlacement(simulation, staffClass, tile, player);
    }

    /// <summary>
    /// Checks whether a staff member can be placed at a tile.
    /// </summary>
    public static StaffHireProblem CheckPlacement(Simulation simulation, StaffClass staffClass, TilePosition tile, int player, int movingStaffId = 0)
    {
        LevelMap map = simulation.Map;
        if (!map.Contains(tile.X, tile.Y))
        {
            return StaffHireProblem.OutsideMap;
        }

        MapTile mapTile = map[tile.X, tile.Y];
        // Parcel owners are numbered from one, so player 0 must own parcels marked 1, and the tile
        // must also carry the hospital flag.
        if (map.GetParcelOwner(mapTile.Parcel) != player + 1 || !mapTile.Has(TileFlags.Hospital))
        {
            return StaffHireProblem.NotInHospital;
        }

        // This runs before the passable test, so a receptionist can stand on a free desk footprint
        // tile even when that tile is not passable. movingStaffId lets a receptionist being moved
        // count their own desk as free.
        if (staffClass == StaffClass.Receptionist && UnstaffedDeskAt(simulation, tile, movingStaffId) is not null)
        {
            return StaffHireProblem.None;
        }

        if (!mapTile.Has(TileFlags.Passable))
        {
            return StaffHireProblem.NotPassable;
        }

        // A room id of zero means the tile belongs to no room, so no door check is needed.
        if (mapTile.RoomId == 0)
        {
            return StaffHireProblem.None;
        }

        if (staffClass == StaffClass.Receptionist)
        {
            return StaffHireProblem.NoRoomsForReceptionists;
        }

        // Inside a room, both the room and its door must resolve to entities, and a path must
        // exist from the tile to the door's tile.
        if (simulation.FindEntity(mapTile.RoomId) is not Room room
            || simulation.FindEntity(room.DoorId) is not RoomDoor door
            || !simulation.Pathfinder.TryFindPath(map, tile, door.Tile, new List<TilePosition>()))
        {
            return StaffHireProblem.DoorUnreachable;
        }

        return StaffHireProblem.None;
    }

    /// <summary>
    /// Finds a reception desk footprint tile that is unoccupied or held by the moving receptionist.
    /// </summary>
    public static RoomObject? UnstaffedDeskAt(Simulation simulation, TilePosition tile, int receptionistId = 0)
    {
        // Returns the first match in entity order. With the default id of zero, only desks whose
        // ReceptionistId is zero qualify.
        foreach (RoomObject item in simulation.Entities.OfType<RoomObject>())
        {
            if (item.Desk is not { } desk
                || (desk.ReceptionistId != 0 && desk.ReceptionistId != receptionistId)
                || simulation.Content.FindObject(item.ObjectType) is not { } definition
                || !definition.Orientations.TryGetValue(item.Orientation, out ObjectOrientation orientation))
            {
                continue;
            }

            foreach (FootprintTile footprint in orientation.Footprint)
            {
                // Footprint offsets are relative to the object's tile, and use-position and side
                // tiles are excluded, so only the desk's body tiles match.
                if (!footprint.IsUsePosition && !footprint.IsSide && item.Tile.X + footprint.X == tile.X && item.Tile.Y + footprint.Y == tile.Y)
                {
                    return item;
                }
            }
        }

        return null;
    }

    internal static Humanoid Hire(Simulation simulation, StaffClass staffClass, int index, TilePosition tile, int player)
    {
        // The candidate is fetched with TakeAvailableStaff, placed and stamped with the current
        // hour. Its wage is then charged to the player's hospital as a HireStaff transaction
        // labelled with the class name.
        StaffProfile profile = simulation.TakeAvailableStaff(staffClass, index);
        Humanoid staff = Place(simulation, profile, tile, player);
        staff.HiredAt = simulation.Hours;
        simulation.Hospitals[player].Spend(simulation.Hours, profile.Wage, TransactionKind.HireStaff, staffClass.ToString());
        return staff;
    }

    internal static void HireStartStaff(Simulation simulation, int player)
    {
        LevelMap map = simulation.Map;
        foreach (StartingStaff start in simulation.Rules.Staff.StartStaff)
        {
            StaffProfile profile = StaffProfile.Create(start.Class, start.Skill, simulation.Rules.Staff, simulation.Random, start.Psychiatrist, start.Surgeon, start.Researcher);
            TilePosition camera = map.GetCameraTile(player);
            // The search centre is clamped to at least 11 and at most size minus 10. Example: on a
            // 64-wide map, camera X 5 gives 11 and camera X 60 gives 54.
            int centreX = int.Max(11, int.Min(camera.X, map.Width - 10));
            int centreY = int.Max(11, int.Min(camera.Y, map.Height - 10));
            TilePosition? spawn = null;
            // Up to 100 random tiles within 10 of the centre are tried, and the first one
            // Epidemics reports as inside this player's hospital is used.
            for (int attempt = 0; attempt < 100 && spawn is null; attempt++)
            {
                int x = centreX + simulation.Random.NextInclusive(-10, 10);
                int y = centreY + simulation.Random.NextInclusive(-10, 10);
                if (Epidemics.IsInHospital(simulation, player, new TilePosition(x, y)))
                {
                    spawn = new TilePosition(x, y);
                }
            }

            // If every attempt missed, the camera tile is used when it is in the hospital;
            // otherwise the map centre is used without any check.
            TilePosition position = spawn ?? (Epidemics.IsInHospital(simulation, player, camera) ? camera : new TilePosition(map.Width / 2, map.Height / 2));
            Place(simulation, profile, position, player);
        }
    }

    internal static Humanoid Place(Simulation simulation, StaffProfile profile, TilePosition tile, int player)
    {
        // AddEntity passes the new id to the factory, so the humanoid is built with its final id.
        Humanoid staff = simulation.AddEntity(id => Humanoid.CreateStaff(id, tile, profile, player));
        staff.Behaviour = NewBehaviour(profile.Class);
        Tiredness.UpdateSpeed(simulation, staff);
        RoomVisits.SettleIdleStaff(simulation, staff, placed: true);
        return staff;
    }

    /// <summary>
    /// Any class value outside the four listed ones gets no behaviour.
    /// </summary>
    internal static HumanoidBehaviour? NewBehaviour(StaffClass staffClass) => staffClass switch
    {
        StaffClass.Doctor => new DoctorBehaviour(),
        StaffClass.Nurse => new NurseBehaviour(),
        StaffClass.Receptionist => new ReceptionistBehaviour(),
        StaffClass.Handyman => new HandymanBehaviour(),
        _ => null,
    };
}
