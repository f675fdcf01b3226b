using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Staff;

namespace BrileRel.Tests.Sim;

/// <summary>The Sim's save and load, a planned earthquake, and the two exact-number helpers.</summary>
public class SimulationTests
{
    /// <summary>A 16 by 16 hospital on parcel 1, owned by the one player, open to walk everywhere.</summary>
    private static LevelMap SmallMap()
    {
        var map = new LevelMap(16, 16, 1) { ParcelCount = 2 };
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
                map[x, y] = new MapTile
                {
                    Parcel = 1, Flags = TileFlags.Passable | TileFlags.Hospital | TileFlags.Buildable,
                };
        map.SetParcelOwner(1, 1);
        map.UpdatePathfinding();
        return map;
    }

    private static LevelRules QuakeLevel() => new(40000, [], [],
        earthquakes: [new PlannedEarthquake(StartMonth: 1, EndMonth: 1, Severity: 6)]);

    private static Simulation Reload(Simulation simulation)
    {
        using var stream = new MemoryStream();
        simulation.Save(stream);
        // Rewind before loading, or the load would start reading at the end of what was just
        // written.
        stream.Position = 0;
        return Simulation.Load(stream);
    }

    [Fact]
    public void SavedAndLoadedGoesOnIdentically()
    {
        var simulation = new Simulation(SmallMap(), 7, rules: QuakeLevel());
        simulation.Schedule(0, new MakeDebugPatientCommand("broken_wind", new TilePosition(3, 3)));
        simulation.Schedule(0, new SpawnHumanoidCommand(new TilePosition(5, 5)));
        simulation.Schedule(0, new HireStaffCommand(StaffClass.Doctor, 0, new TilePosition(8, 8)));
        simulation.Schedule(0, new HireStaffCommand(StaffClass.Nurse, 0, new TilePosition(9, 8)));
        simulation.Schedule(0, new HireStaffCommand(StaffClass.Handyman, 0, new TilePosition(10, 8)));
        // Saved in the middle of the quake's shaking, with a command still to come.
        while (!simulation.Earthquakes.IsActive || simulation.Earthquakes.WarningTimer > 0)
            simulation.Step();
        // Scheduled thirty ticks ahead, so the save holds a command that has not run yet, and both
        // copies must still carry it out.
        simulation.Schedule(0, new WalkToCommand(2, new TilePosition(12, 9)), tick: simulation.Tick + 30);

        var loaded = Reload(simulation);
        Assert.Equal(simulation.ComputeStateHash(), loaded.ComputeStateHash());
        // On past the quake's end and the month's accounts.
        for (int i = 0; i < 400; i++)
        {
            simulation.Step();
            // Both are stepped in lockstep, so any state the save leaves out would show up as
            // differing hashes.
            loaded.Step();
        }
        Assert.Equal(simulation.ComputeStateHash(), loaded.ComputeStateHash());
        Assert.Equal(simulation.Date, loaded.Date);
    }

    [Fact]
    public void PlannedEarthquakeWarnsThenShakes()
    {
        var simulation = new Simulation(SmallMap(), 3, rules: QuakeLevel());
        while (!simulation.Earthquakes.IsActive)
        {
            // The quake is planned for month 1 only, so it must become active before month 1 ends.
            Assert.Equal(1, simulation.Date.MonthOfGame);
            simulation.Step();
        }
        Assert.Equal(EarthquakeShake.Warning, simulation.Earthquakes.Shake);
        Assert.Equal(Earthquakes.WarningHours, simulation.Earthquakes.WarningTimer);
        Assert.Equal(6, simulation.Earthquakes.Size);

        for (int i = 0; i < Earthquakes.WarningHours; i++)
            simulation.Step();
        Assert.Equal(0, simulation.Earthquakes.WarningTimer);
        Assert.Equal(EarthquakeShake.Large, simulation.Earthquakes.Shake);

        // The last of the tremors ends the quake.
        for (int i = 0; i < Earthquakes.Rounds * Earthquakes.RoundHours; i++)
            simulation.Step();
        // The quake is over once all its rounds of tremors have run after the warning.
        Assert.False(simulation.Earthquakes.IsActive);
        Assert.Equal(EarthquakeShake.None, simulation.Earthquakes.Shake);
    }

    [Fact]
    public void RandomRestoredFromStateDrawsTheSameStream()
    {
        var random = new SimRandom(42, 5);
        // One draw first, so the copy is restored from a state partway along the stream rather
        // than from the seed.
        random.Next(1000);
        var copy = SimRandom.FromState(random.State, random.Increment);
        for (int i = 0; i < 100; i++)
            Assert.Equal(random.NextInclusive(-50, 50), copy.NextInclusive(-50, 50));
        // Another stream from the same seed draws other numbers.
        var other = new SimRandom(42, 6);
        // Eight draws over a range of 2^30 each make it all but impossible for two different
        // streams to match by chance.
        Assert.NotEqual(Enumerable.Range(0, 8).Select(_ => random.Next(1 << 30)),
            Enumerable.Range(0, 8).Select(_ => other.Next(1 << 30)));
    }

    [Fact]
    public void DecimalMathIsExact()
    {
        Assert.Equal(3m, DecimalMath.Sqrt(9m));
        Assert.Equal(1.4142135623730950488016887242m, DecimalMath.Sqrt(2m));
        Assert.Equal(0m, DecimalMath.Ln(1m));
        Assert.Equal(0.6931471805599453094172321215m, DecimalMath.Ln(2m));
        // Compared to 26 decimal places only, not exactly.
        Assert.Equal(2.3025850929940456840179914547m, DecimalMath.Ln(10m), 26);
    }
}
