/*
 * Checks the management windows' rules through static helpers and small state machines: the staff
 * list's sort cycle, the queue's drop slot, the progress bars' heights, the pay-rise text
 * formatter, the graphics dialog's resolution steps, the machine list's sorting and scrollbar, and
 * the annual report's award places. Most tests call a helper with fixed numbers and compare the
 * result. The machine-list test alone starts a simulation from a generated game folder, builds two
 * rooms, places one machine in each and then reads the window's list for player 0.
 */
using BrileRel.Client.Ui.Windows;
using BrileRel.Content.Levels;
using BrileRel.Content.Settings;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Rooms;
using BrileRel.Tests.Content;
using Microsoft.Xna.Framework;

namespace BrileRel.Tests.Client;

/// <summary>The rules the management windows hold: the staff list's order, the queue's drop slots, the
/// progress report's bars, the pay-rise wording, the settings dialog's window sizes, the machine list's order and the year-end award places.</summary>
public sealed class UiWindowsTests
{
    [Fact]
    public void ClickingAStaffColumnTwiceSortsDescendingAndAThirdTimeGoesBackToHireOrder()
    {
        // Each OrderBy on the same column advances one step through ascending, then descending,
        // then back to hire order ascending.
        var screen = new StaffManagementScreen();
        screen.OrderBy(StaffOrder.Morale);
        Assert.Equal((StaffOrder.Morale, false), (screen.Order, screen.Descending));
        screen.OrderBy(StaffOrder.Morale);
        Assert.Equal((StaffOrder.Morale, true), (screen.Order, screen.Descending));
        screen.OrderBy(StaffOrder.Morale);
        Assert.Equal((StaffOrder.Hire, false), (screen.Order, screen.Descending));
    }

    [Fact]
    public void APatientDroppedOnTheQueueTakesTheSlotUnderThePointerWithinTheQueue()
    {
        // The arguments are a pointer coordinate and the queue length: 360 maps to slot 2, 600
        // lands on 4, the last of five slots, and an empty queue gives 0.
        Assert.Equal(2, QueueScreen.DropPosition(360, 5));
        Assert.Equal(4, QueueScreen.DropPosition(600, 5));
        Assert.Equal(0, QueueScreen.DropPosition(360, 0));
    }

    [Fact]
    public void ALoseGoalsBarIsFullAtItsLimitAndAWinGoalsBarFillsTowardsItsTarget()
    {
        // A lose goal on balance with a limit of -10000: the bar is 50 high at the limit and only
        // 1 high at a balance of 0.
        var lose = new ProgressEntry(new EndGoal(EndCriterion.Balance, 0, false, -10000, 0, 0), true, null);
        Assert.Equal(50, ProgressReportScreen.BarHeight(lose, -10000));
        Assert.Equal(1, ProgressReportScreen.BarHeight(lose, 0));
        // A win goal on reputation with a target of 100: a value of 30 fills the same 50-pixel
        // scale to 50 * 30 / 100 = 15.
        var win = new ProgressEntry(new EndGoal(EndCriterion.Reputation, 0, true, 100, 0, 0), false, null);
        Assert.Equal(15, ProgressReportScreen.BarHeight(win, 30));
    }

    [Fact]
    public void APayRiseLineTakesItsFiguresInOrderAndKeepsAMarkerLeftWithoutOne()
    {
        // %d and %s take 1200 and "Ward" in order, %% prints a single percent sign, and the third
        // %d, with no argument left, stays as written.
        Assert.Equal("1200 by Ward, 100% sure %d",
            StaffRiseWindow.FormatLua("%d by %s, 100%% sure %d", 1200, "Ward"));
    }

    [Fact]
    public void AWindowSizeThatIsNoneOfTheOfferedStepsToTheFirstLargerOne()
    {
        // Setting 1 of the graphics dialog is the resolution, as the asserted sizes show; 900 by
        // 700 is none of the offered steps, so stepping up goes to 1024 by 768 and stepping back
        // from there gives 800 by 600.
        var dialog = new SettingsDialog(SettingsDialogKind.Graphics, new GameConfig { Width = 900, Height = 700 },
            _ => { }, () => { });
        dialog.Settings()[1].Change(1);
        Assert.Equal((1024, 768), (dialog.Config.Width, dialog.Config.Height));
        dialog.Settings()[1].Change(-1);
        Assert.Equal((800, 600), (dialog.Config.Width, dialog.Config.Height));
    }

    [Fact]
    public void TheMachineListSortsByTheClickedValueAndKeepsBuildOrderForEqualOnes()
    {
        // A temporary folder for the generated install, deleted in the finally block.
        string folder = Directory.CreateTempSubdirectory("brilerel-machines").FullName;
        try
        {
            // Installs the game into the folder and starts LEVEL.L1 with seed 7.
            Simulation simulation = LevelMapLoader.LoadOriginal(StandInGame.Install(folder), "LEVEL.L1").StartSimulation(7);
            // Two 5 by 5 rooms side by side, 2 tiles apart, each to get one machine.
            foreach ((string room, string machine, TileRect area) in new[]
                { ("x_ray", "x_ray", new TileRect(22, 22, 5, 5)), ("inflation", "inflator", new TileRect(29, 22, 5, 5)) })
            {
                // The door goes one tile right of the area's left edge, on the area's Bottom row.
                simulation.Schedule(0, new BuildRoomCommand(new RoomPlan(room, area,
                    new DoorPlacement(new TilePosition(area.X + 1, area.Bottom), EdgeOrientation.North))));
                // One step carries out the build, so the room exists before its machine is placed
                // inside it.
                simulation.Step();
                (TilePosition tile, Direction facing) = (
                    from y in Enumerable.Range(area.Y, area.Height)
                    from x in Enumerable.Range(area.X, area.Width)
                    from direction in Enum.GetValues<Direction>()
                    where ObjectPlacer.Check(simulation, machine, new TilePosition(x, y), direction, 0) == ObjectPlacementProblem.None
                    select (new TilePosition(x, y), direction)).First();
                // Places the machine at the first tile in row-major order, with the first facing,
                // that ObjectPlacer reports no problem for.
                simulation.Schedule(0, new PlaceObjectCommand(machine, tile, facing));
                simulation.Step();
            }

            // Reduces the list to object type names, so the two sorts can be compared by order
            // alone.
            string[] Order(MachineSort sort) =>
                MachineMenuWindow.List(simulation, 0, sort).Select(entry => entry.Machine.ObjectType).ToArray();
            // By ratio the list keeps build order, x-ray then inflator, while by strength it
            // reverses.
            Assert.Equal(["x_ray", "inflator"], Order(MachineSort.Ratio));
            Assert.Equal(["inflator", "x_ray"], Order(MachineSort.Strength));
            // Ten machines in four rows: the thumb drawn for the second value gives that value back.
            Rectangle bar = new(446, 45, 24, 128);
            // Round trip: ScrollbarRange gives the thumb for value 2 of ten items in four rows,
            // and ScrollbarValueAt, fed that thumb's Y, must return 2.
            Assert.Equal(2, MachineMenuWindow.ScrollbarValueAt(bar, 10, 4, MachineMenuWindow.ScrollbarRange(bar, 10, 4, 2).Thumb.Y));
        }
        finally
        {
            // Recursive delete removes the installed game along with the folder.
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void TheSixAwardPlacesDifferAndTheFifthStandsInTheRightColumnsMiddleRow()
    {
        // AwardPlace is called for indices 0 to 5, and all six points must be distinct.
        Assert.Equal(6, Enumerable.Range(0, 6).Select(AnnualReportScreen.AwardPlace).Distinct().Count());
        // Index 4 is the fifth place, expected at (525, 189).
        Assert.Equal(new Point(525, 189), AnnualReportScreen.AwardPlace(4));
    }
}
