/*
 * Drives the simulation through the commands the program sends, on LEVEL.L1 started with seed 7 in
 * the constructor, so each test begins from a fresh simulation in its own folder. The helpers
 * schedule a command for player 0 and step once, step up to a number of hours until a condition
 * holds, place an object at the first accepted spot, build, furnish and confirm a room, and hire
 * staff. The tests cover building, hiring, treating patients, research, the bank, month-end wages
 * and training.
 */
using BrileRel.Content.Levels;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.People;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Staff;

namespace BrileRel.Tests.Content;

/// <summary>
/// The Sim's jobs, each through the commands the program sends, on an original level started with
/// the base game's content.
/// </summary>
public sealed class SimJobsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("brilerel-sim-").FullName;
    /// <summary>
    /// Started in the constructor; xUnit builds a new instance for each test, so no state carries
    /// over between tests.
    /// </summary>
    private readonly Simulation _simulation;

    public SimJobsTests() =>
        _simulation = LevelMapLoader.LoadOriginal(StandInGame.Install(_folder), "LEVEL.L1").StartSimulation(7);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Player 0's hospital, the one every command here is scheduled for.
    /// </summary>
    private Hospital Player => _simulation.Hospitals[0];

    private void Run(Command command)
    {
        _simulation.Schedule(0, command);
        _simulation.Step();
    }

    private void Run(int hours, Func<bool>? done = null)
    {
        // Checks done before each step and stops once it returns true; with done null the
        // comparison is never true, so all hours run.
        for (int hour = 0; hour < hours && done?.Invoke() != true; hour++)
        {
            _simulation.Step();
        }
    }

    /// <summary>Places an object at the first tile and facing of the area where it may stand.</summary>
    private void Place(string objectType, TileRect area)
    {
        (TilePosition tile, Direction facing) = (
            from y in Enumerable.Range(area.Y, area.Height)
            from x in Enumerable.Range(area.X, area.Width)
            from direction in Enum.GetValues<Direction>()
            where ObjectPlacer.Check(_simulation, objectType, new TilePosition(x, y), direction, 0) == ObjectPlacementProblem.None
            select (new TilePosition(x, y), direction)).First();
        Run(new PlaceObjectCommand(objectType, tile, facing));
    }

    /// <summary>Builds a room with its door on the south wall, furnishes it with what it needs and confirms it.</summary>
    private Room Build(string roomType, TileRect area)
    {
        // The door goes one tile right of the area's left edge, on the area's Bottom row.
        Run(new BuildRoomCommand(new RoomPlan(roomType, area,
            new DoorPlacement(new TilePosition(area.X + 1, area.Bottom), EdgeOrientation.North))));
        // Matched by area, so rooms built earlier in the same test are not picked up.
        Room room = _simulation.Entities.OfType<Room>().Single(built => built.Area == area);
        // Every missing object is placed as many times as its count before the room is confirmed.
        foreach ((string objectType, int count) in RoomBuilder.MissingObjects(_simulation, room))
        {
            for (int placed = 0; placed < count; placed++)
            {
                Place(objectType, area);
            }
        }

        Run(new ConfirmRoomCommand(room.Id));
        return room;
    }

    private Humanoid Hire(StaffClass staffClass, TilePosition tile)
    {
        Run(new HireStaffCommand(staffClass, 0, tile));
        // The last humanoid of the class is taken as the new hire.
        return _simulation.Entities.OfType<Humanoid>().Last(humanoid => humanoid.Profile?.Class == staffClass);
    }

    [Fact]
    public void ARoomIsBuiltFurnishedAndOpened()
    {
        Room room = Build("gp", new TileRect(22, 22, 4, 4));

        Assert.True(room.IsActive);
        Assert.Empty(RoomBuilder.MissingObjects(_simulation, room));
        // Tile (23, 23) lies inside the 4 by 4 area starting at (22, 22).
        Assert.Equal(room.Id, _simulation.Map[23, 23].RoomId);
    }

    [Fact]
    public void HiredStaffArriveInTheHospital()
    {
        // Applicants counted before the hire, which must remove exactly one from the list.
        int applicants = _simulation.AvailableStaff(StaffClass.Doctor).Count;

        Humanoid doctor = Hire(StaffClass.Doctor, new TilePosition(30, 30));
        // Fifty hours, one day, gives the doctor time to arrive.
        Run(50);

        Assert.Equal(applicants - 1, _simulation.AvailableStaff(StaffClass.Doctor).Count);
        Assert.Equal(0, doctor.Employer);
        Assert.True(_simulation.Map[doctor.Tile.X, doctor.Tile.Y].Has(TileFlags.Hospital));
    }

    [Fact]
    public void PatientsArriveAreDiagnosedAndTreated()
    {
        Build("gp", new TileRect(22, 22, 4, 4));
        Build("pharmacy", new TileRect(28, 22, 4, 4));
        Build("general_diag", new TileRect(34, 22, 4, 4));
        Place("reception_desk", new TileRect(30, 32, 4, 4));
        Hire(StaffClass.Receptionist, new TilePosition(33, 36));
        Hire(StaffClass.Doctor, new TilePosition(24, 30));
        Hire(StaffClass.Doctor, new TilePosition(35, 30));
        Hire(StaffClass.Nurse, new TilePosition(29, 30));
        Run(new OpenHospitalCommand());

        // Up to three months of fifty-hour days, until the first cure.
        bool diagnosed = false;
        // 3 * 31 * 50 = 4650 hours at most, ending at the first cure.
        for (int hour = 0; hour < 3 * 31 * 50 && Player.Cured == 0; hour++)
        {
            _simulation.Step();
            // Diagnosis is checked every hour and kept in the flag, because a diagnosed patient
            // may be gone by the time the loop ends.
            diagnosed |= _simulation.Entities.Any(entity => entity is Humanoid { Behaviour: PatientBehaviour { IsDiagnosed: true } });
        }

        Assert.True(Player.Visitors > 0);
        Assert.True(diagnosed);
        Assert.True(Player.Cured > 0);
    }

    [Fact]
    public void ResearchAdvancesInAResearchRoom()
    {
        // The level starts the hospital with a researcher, who is called to the room.
        Build("research", new TileRect(22, 22, 5, 5));

        // Up to ten days, until the first research is distributed.
        Run(10 * 50, () => Player.ResearchDistributedThisYear > 0);

        Assert.True(Player.ResearchDistributedThisYear > 0);
    }

    [Fact]
    public void MoneyMovesThroughTheBank()
    {
        long balance = Player.Balance;

        Run(new BorrowCommand(false));
        long borrowed = Player.Loan;
        Run(new RepayCommand(false));

        // What is still owed is what the balance has gained.
        Assert.True(borrowed > Player.Loan);
        // The borrowed amount must appear as a transaction line.
        Assert.Contains(Player.Transactions, line => line.Amount == borrowed);
        Assert.Equal(balance + Player.Loan, Player.Balance);
    }

    [Fact]
    public void AMonthEndsWithTheWagesPaid()
    {
        Hire(StaffClass.Nurse, new TilePosition(30, 30));
        long balance = Player.Balance;

        // Steps hour by hour until the date leaves month 1.
        while (_simulation.Date.Month == 1)
        {
            _simulation.Step();
        }

        Assert.Equal(2, _simulation.Date.Month);
        // Statistics[^1] is the newest month's record, which must show wages paid.
        Assert.True(Player.Statistics[^1].Wages > 0);
        Assert.True(Player.Balance < balance);
    }

    [Fact]
    public void AConsultantTrainsDoctorsInATrainingRoom()
    {
        Room room = Build("training", new TileRect(22, 22, 6, 6));
        // The cheat's applicants are all consultants; the student is drawn with it off.
        Run(new CheatCommand(CheatKind.ToggleSuperDoctor));
        Humanoid teacher = Hire(StaffClass.Doctor, new TilePosition(26, 23));
        Run(new CheatCommand(CheatKind.ToggleSuperDoctor));
        Humanoid student = Hire(StaffClass.Doctor, new TilePosition(23, 26));
        int skill = student.Profile!.Skill;

        Run(20 * 50, () => student.Profile!.Skill > skill);

        // The consultant hired first must be the room's staff member, which leaves the other
        // doctor as the student.
        Assert.Equal(teacher.Id, room.StaffId);
        Assert.True(student.Profile!.Skill > skill);
    }
}
