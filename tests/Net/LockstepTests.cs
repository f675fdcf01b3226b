using System.Diagnostics;
using BrileRel.Content;
using BrileRel.Content.Interface;
using BrileRel.Net.Lockstep;
using BrileRel.Net.Protocol;
using BrileRel.Net.Transport;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Maps;

namespace BrileRel.Tests.Net;

/// <summary>A server and its players on 127.0.0.1, over TCP, as the program joins them.</summary>
public sealed class LockstepTests
{
    private static readonly GameContent Content = BaseGameContent.Create();

    private static Simulation Game(int size) => new(new LevelMap(size, size, 2), 7, Content);

    private static ServerRunner Host() => new(
        new LockstepServer(Game(16), "A", [new LobbyLevel("A", () => Game(16)), new LobbyLevel("B", () => Game(24))]),
        new TcpConnectionListener(0));

    private static LockstepClient Join(ServerRunner runner, string name, GameContent? content = null) =>
        new(new TcpConnection("127.0.0.1", runner.Port), name, content ?? Content);

    /// <summary>Lets the clients read and run what the server allows until <paramref name="done"/>, for at most 20 seconds.</summary>
    private static void Until(Func<bool> done, params LockstepClient[] clients)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "Timed out.");
            foreach (var client in clients)
            {
                client.ProcessMessages();
                client.StepAllowed();
            }
            Thread.Sleep(1);
        }
    }

    [Fact]
    public void TwoPlayersShareOneGame()
    {
        using var runner = Host();
        using var one = Join(runner, "One");
        using var two = Join(runner, "Two");
        Until(() => one.IsJoined && two.IsJoined && one.Players.Count == 2 && two.Players.Count == 2, one, two);
        Assert.Equal([0, 1], new[] { one.Player, two.Player }.Order());

        two.Submit(new BorrowCommand(true));
        Until(() => one.Recording!.Commands.Any(c => c.Command is BorrowCommand) && two.Recording!.Commands.Any(c => c.Command is BorrowCommand), one, two);
        var tick = one.Recording!.Commands.Single(c => c.Command is BorrowCommand).Tick;
        Assert.Equal(tick, two.Recording!.Commands.Single(c => c.Command is BorrowCommand).Tick);
        // Both run to the same frame past the command and must agree on everything.
        Until(() => one.AllowedTick > tick + 1 && two.AllowedTick > tick + 1, one, two);
        foreach (var client in new[] { one, two }) client.StepAllowed((int)(tick + 1 - client.Simulation!.Frame));
        Assert.Equal(one.Simulation!.Frame, two.Simulation!.Frame);
        Assert.Equal(one.Simulation.ComputeStateHash(), two.Simulation.ComputeStateHash());
        Assert.True(one.Simulation.Hospitals[two.Player].Loan > 0);

        one.Say("hello");
        two.RequestSpeed(GameSpeed.Slower);
        Until(() => two.Chat.Count == 1 && one.Chat.Count == 1 && one.Speed == GameSpeed.Slower && two.Speed == GameSpeed.Slower, one, two);
        Assert.Equal(("One", "hello"), (two.Chat[0].Name, two.Chat[0].Text));
        Assert.Equal(two.Player, one.SpeedSetBy);
    }

    [Fact]
    public void HostChoosesAnotherLevel()
    {
        using var runner = Host();
        using var one = Join(runner, "One");
        using var two = Join(runner, "Two");
        Until(() => one.IsJoined && two.IsJoined, one, two);
        var host = one.IsHost ? one : two;

        host.ChooseLevel("b");
        Until(() => one.Simulation!.Map.Width == 24 && two.Simulation!.Map.Width == 24, one, two);
        Assert.Equal(("B", "B"), (one.Level, two.Level));
        Assert.Equal(GameSpeed.Pause, two.Speed);
    }

    [Fact]
    public void OtherContentOrProtocolIsRefused()
    {
        using var runner = Host();
        using var stranger = Join(runner, "Stranger", GameContent.Empty);
        Until(() => stranger.Problem is not null, stranger);
        Assert.Contains("game content", stranger.Problem);
        Assert.False(stranger.IsJoined);

        using var old = new TcpConnection("127.0.0.1", runner.Port);
        old.Send(new HelloMessage(3, "Old", ContentFingerprint.Compute(Content)));
        Message? reply = null;
        var clock = Stopwatch.StartNew();
        while (!old.TryReceive(out reply) && clock.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(1);
        Assert.Contains("Protocol version 3", Assert.IsType<RejectMessage>(reply).Reason);
    }

    [Fact]
    public void DesyncIsFollowedByResync()
    {
        using var runner = Host();
        using var one = Join(runner, "One");
        using var two = Join(runner, "Two");
        Until(() => one.IsJoined && two.IsJoined, one, two);

        // Only player two's copy runs this command, so his state parts from everyone else's.
        two.Simulation!.Schedule(two.Player, new BorrowCommand(true));
        Until(() => two.Resyncs == 1 && one.LastDesync is not null, one, two);
        Assert.Equal(two.Player, one.LastDesync?.Player);
        Assert.Equal(0, two.Simulation!.Hospitals[two.Player].Loan);
    }
}
