/*
 * Defines an xUnit class fixture that generates a game folder once by running the GameFolder
 * assembly's entry point, and tests that play its levels through scheduled commands: a land
 * auction between two hospitals, research discovery, the debug rat and the fax cheat codes. The
 * fixture is shared by every test in MoneyEventsJobsTests and deleted after them, so each test
 * starts its own simulation from the folder. Run schedules one command and steps once, so each
 * command is carried out before the next is sent.
 */
using System.Reflection;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content.Levels;
using BrileRel.Formats;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Research;
using BrileRel.Sim.Rooms;

namespace BrileRel.Tests.Content;

/// <summary>The stand-in game folder, written once by its generator's own start for the tests that play its levels.</summary>
public sealed class GeneratedGame : IDisposable
{
    /// <summary>
    /// Created when the fixture is constructed, before the generator writes into it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("brilerel-game-").FullName;

    /// <summary>
    /// Loads the generator assembly by name and invokes its entry point with the folder as the only
    /// argument; any result other than 0 fails the fixture.
    /// </summary>
    public GeneratedGame() => Assert.Equal(0, Assembly.Load("GameFolder").EntryPoint!.Invoke(null, [new[] { Folder }]));

    public Simulation Start(string level)
    {
        // TryOpen's complaint becomes the assertion message when the folder is not a usable
        // install.
        Assert.True(ThemeHospitalInstall.TryOpen(Folder, out ThemeHospitalInstall? install, out string complaint), complaint);
        return LevelMapLoader.LoadOriginal(install, level).StartSimulation(7);
    }

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}

/// <summary>Land at auction, research and the events, through the commands the program sends, on the stand-in
/// game's levels.</summary>
public sealed class MoneyEventsJobsTests(GeneratedGame game) : IClassFixture<GeneratedGame>
{
    private static void Run(Simulation simulation, int player, Command command)
    {
        simulation.Schedule(player, command);
        simulation.Step();
    }

    [Fact]
    public void WithTwoHospitalsAParcelGoesToAuctionAndTheLastBidderBuysIt()
    {
        // The test needs a second hospital, Hospitals[1], whose balance is noted before the
        // auction.
        Simulation simulation = game.Start("LEVEL.L20");
        long balance = simulation.Hospitals[1].Balance;

        // Player 0 asks to buy parcel 3; the following bid and the Auction reads expect this to
        // have opened an auction.
        Run(simulation, 0, new PurchaseParcelCommand(3));
        Run(simulation, 0, new BidForParcelCommand(3));
        // Price is read after player 0's bid and before player 1's, and is the amount player 1 is
        // expected to pay.
        long price = simulation.Auction!.Price;
        Run(simulation, 1, new BidForParcelCommand(3));
        // Steps until the auction closes and Auction becomes null.
        while (simulation.Auction is not null)
        {
            simulation.Step();
        }

        // Owner 2 is Hospitals[1], the last bidder.
        Assert.Equal(2, simulation.Map.GetParcelOwner(3));
        Assert.Equal(balance - price, simulation.Hospitals[1].Balance);
    }

    [Fact]
    public void TheResearcherTheHospitalStartsWithDiscoversAMachine()
    {
        Simulation simulation = game.Start("LEVEL.L1");
        TileRect area = new(41, 45, 5, 5);
        Run(simulation, 0, new BuildRoomCommand(new RoomPlan("research", area,
            new DoorPlacement(new TilePosition(area.X + 1, area.Bottom), EdgeOrientation.North))));
        // Single also asserts that no other room exists yet.
        Room room = simulation.Entities.OfType<Room>().Single();
        // MissingObjects gives each needed object type with its count, and each copy goes to the
        // first spot ObjectPlacer accepts.
        foreach ((string objectType, int count) in RoomBuilder.MissingObjects(simulation, room))
        {
            for (int placed = 0; placed < count; placed++)
            {
                (TilePosition tile, Direction facing) = (
                    from y in Enumerable.Range(area.Y, area.Height)
                    from x in Enumerable.Range(area.X, area.Width)
                    from direction in Enum.GetValues<Direction>()
                    where ObjectPlacer.Check(simulation, objectType, new TilePosition(x, y), direction, 0) == ObjectPlacementProblem.None
                    select (new TilePosition(x, y), direction)).First();
                Run(simulation, 0, new PlaceObjectCommand(objectType, tile, facing));
            }
        }
        Run(simulation, 0, new ConfirmRoomCommand(room.Id));
        ResearchDepartment research = simulation.Hospitals[0].Research;
        // The diagnosis area's current project is cardio, the machine the loop waits for.
        Assert.Equal("cardio", research.Area(ResearchCategory.Diagnosis).Current.Id);

        // Up to two months of fifty-hour days.
        for (int hour = 0; hour < 2 * 31 * 50 && !research.Objects["cardio"].Discovered; hour++)
        {
            // Steps at most 2 * 31 * 50 = 3100 hours and stops as soon as cardio is discovered.
            simulation.Step();
        }

        Assert.True(research.Objects["cardio"].Discovered);
    }

    [Fact]
    public void TheDebugRatComesOutOfARatholeInView()
    {
        Simulation simulation = game.Start("LEVEL.L1");

        // The whole map in view: tiles print at 32 (x - y), 16 (x + y).
        Run(simulation, 0, new MakeDebugRatCommand(-4096, 0, 4096, 4096));

        // With x and y from 0 to 127, 32 (x - y) stays within ±4064 and 16 (x + y) within 0 to
        // 4064, so every tile lies inside the box given to the command.
        Assert.Single(simulation.Entities.OfType<Rat>());
        // The hospital is expected to have two ratholes on this level.
        Assert.Equal(2, simulation.Hospitals[0].Ratholes.Count);
    }

    [Fact]
    public void AFaxCodeUnlocksTheCheatsAndAnotherSwitchesOneOnAndOff()
    {
        Assert.Equal(FaxCode.Cheats, FaxCodes.Check("24328"));
        // 363749 is classed as the toggle for the no-rest cheat, while 363700, sharing its first
        // four digits, matches nothing.
        Assert.Equal(CheatKind.ToggleNoRest, FaxCodes.ToggleCheat("363749")?.Kind);
        Assert.Equal(FaxCode.None, FaxCodes.Check("363700"));
    }
}
