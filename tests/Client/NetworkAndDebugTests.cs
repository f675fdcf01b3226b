using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content.Interface;
using BrileRel.Formats;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;

namespace BrileRel.Tests.Client;

/// <summary>The network game as <c>--host</c> and <c>--connect</c> start it, and the debug console's words.</summary>
public sealed class NetworkAndDebugTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brilerel-net").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void AHostedLevelOfTheGameFolderIsJoinedAndRunsTheJoinersCommandOnBoth()
    {
        string folder = Path.Combine(_root, "game");
        Assert.Equal(0, Assembly.Load("GameFolder").EntryPoint!.Invoke(null, [new[] { folder }]));
        Assert.True(ThemeHospitalInstall.TryOpen(folder, out ThemeHospitalInstall? install, out string complaint), complaint);
        // A free loopback port, as --host 0 would leave it to the system.
        TcpListener free = new(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();

        using NetworkSession host = NetworkSession.Host(install!, "LEVEL.L20", Difficulty.Medium, port, false, true, GameSpeed.Normal, "Alice");
        using NetworkSession guest = NetworkSession.Connect("127.0.0.1:" + port, "Bob");
        // The guest has joined only once both sides list two players and the guest has received a
        // simulation.
        Until(() => host.Players.Count == 2 && guest.Players.Count == 2 && guest.Simulation is not null);
        // The host holds seat 0 and the guest seat 1, which is why hospital 1 is the one watched
        // below.
        Assert.Equal((0, 1), (host.Player, guest.Player));
        Assert.Equal("LEVEL.L20", guest.Name);

        long before = guest.Simulation!.Hospitals[1].Balance;
        guest.Submit(new CheatCommand(CheatKind.Money));
        // The cheat pays the seat of whoever sent it, on both machines.
        Until(() => host.Simulation!.Hospitals[1].Balance > before && guest.Simulation!.Hospitals[1].Balance > before);

        // Both sessions share this thread, so each loop advances both by 10 ms. After 30 seconds
        // the test fails and reports both statuses.
        void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), host.Status + " / " + guest.Status);
                host.Update(TimeSpan.FromMilliseconds(10));
                guest.Update(TimeSpan.FromMilliseconds(10));
                Thread.Sleep(5);
            }
        }
    }

    [Fact]
    public void TheConsoleCapsACountAndReportsAWordItDoesNotKnow()
    {
        // A count of 500 is capped, so at most 100 money commands come back.
        Assert.Equal(100, DebugConsoleWindow.Parse("money 500").Commands.Count);
        // Words are matched regardless of case: "PATIENT" gives a single create-patient cheat.
        Assert.Equal(CheatKind.CreatePatient, Assert.IsType<CheatCommand>(DebugConsoleWindow.Parse("PATIENT").Commands.Single()).Cheat);
        // An unknown word yields no commands and is named in the report of unknown words.
        var (_, commands, unknown) = DebugConsoleWindow.Parse("bogus 2");
        Assert.Empty(commands);
        Assert.Contains("bogus", unknown);
    }
}
