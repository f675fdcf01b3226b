using System;
using System.Collections.Generic;
using BrileRel.Content.Interface;
using BrileRel.Net.Protocol;
using BrileRel.Net.Transport;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;

namespace BrileRel.Net.Lockstep;

/// <summary>
/// One connected player. It sends what the player wants to do to the server,
/// and the game only advances as far as the server says everyone is ready - so
/// every machine runs the same ticks, in the same order, and stays in step.
/// </summary>
public sealed class LockstepClient : IDisposable
{
    private readonly IConnection _connection;
    private readonly GameContent _content;

    /// <summary>How many chat lines to keep.</summary>
    public const int ChatHistory = 50;

    /// <summary>How fast the game is running.</summary>
    public GameSpeed Speed { get; private set; } = GameSpeed.Normal;

    /// <summary>The player who set the speed last.</summary>
    public int SpeedSetBy { get; private set; } = -1;

    /// <summary>Recorded games start with this name.</summary>
    public string RecordingName { get; init; } = "Network game";

    /// <summary>Everyone in the room.</summary>
    public IReadOnlyList<PlayerInfo> Players { get; private set; } = Array.Empty<PlayerInfo>();

    private readonly List<ChatMessage> _chat = new();

    /// <summary>The levels the host can play.</summary>
    public IReadOnlyList<string> Levels { get; private set; } = Array.Empty<string>();

    public LockstepClient(IConnection connection, string playerName, GameContent? content = null)
    {
        _connection = connection;
        _content = content ?? GameContent.Empty;
        _connection.Send(new HelloMessage(
            4, playerName, ContentFingerprint.Compute(_content)));
    }

    /// <summary>The simulation, once the server has sent the opening state.</summary>
    public Simulation? Simulation { get; private set; }

    /// <summary>My player number.</summary>
    public int Player { get; private set; }

    /// <summary>How many ticks every client has been cleared to run.</summary>
    public long AllowedTick { get; private set; }

    public bool IsJoined => Simulation is not null;
    public bool IsConnected => _connection.IsConnected;

    /// <summary>Set when the connection or the game has gone wrong.</summary>
    public string? Problem { get; private set; }

    /// <summary>The host's verdict if we drifted out of step.</summary>
    public DesyncMessage? LastDesync { get; private set; }

    /// <summary>Everything executed this session, with the opening state - for a replay file.</summary>
    public Content.Saves.Replay? Recording { get; private set; }

    /// <summary>The last few chat lines, oldest first.</summary>
    public IReadOnlyList<ChatMessage> Chat => _chat;

    /// <summary>Bumps every time a chat line arrives, so a bubble knows what is new.</summary>
    public int ChatCount { get; private set; }

    /// <summary>The level being played.</summary>
    public string? Level { get; private set; }

    /// <summary>True on the client that picks the level.</summary>
    public bool IsHost => IsJoined && Player == 0;

    /// <summary>How many times the host had to put a drifted client back on track.</summary>
    public int Resyncs { get; private set; }

    /// <summary>Read everything the server has sent.</summary>
    public void ProcessMessages()
    {
        while (_connection.TryReceive(out Message? message))
        {
            switch (message)
            {
                case WelcomeMessage welcome:
                    Simulation = LoadState(welcome.State);
                    Player = welcome.Player;
                    AllowedTick = welcome.AllowedTick;
                    // The whole game is recorded from here, so the sequence can
                    // be saved and played back at the end.
                    Recording = Content.Saves.Replay.Start(Level ?? RecordingName, Simulation);
                    // Send our own hash straight away, so the host can compare.
                    _connection.Send(new StateHashMessage(
                        Simulation.Frame, Simulation.ComputeStateHash()));
                    break;
                case LevelsMessage loaded:
                    Levels = loaded.Levels;
                    Level = loaded.Current;
                    break;
                // Resyncs, scheduled commands and advances before the welcome are dropped, because
                // there is no simulation to apply them to.
                case ResyncMessage resync when Simulation is not null:
                    // We have drifted - take the host's state as the truth.
                    Simulation = LoadState(resync.State);
                    AllowedTick = resync.AllowedTick;
                    Resyncs++;
                    break;
                case ScheduledCommandMessage scheduled when Simulation is not null:
                    Simulation.Schedule(scheduled.Command);
                    Recording?.Record(scheduled.Command.Tick, scheduled.Command.Player, scheduled.Command.Command);
                    break;
                case AdvanceMessage advance when Simulation is not null:
                    // Max keeps the allowance from ever moving back, so a stale or reordered
                    // advance cannot undo ticks already cleared.
                    AllowedTick = Math.Max(AllowedTick, advance.AllowedTick);
                    break;
                case PlayersMessage list:
                    Players = list.Players;
                    break;
                case ChatMessage line:
                    _chat.Add(line);
                    // Caps the log at ChatHistory lines by dropping the oldest. The 51st line
                    // pushes out the first.
                    if (_chat.Count > ChatHistory) _chat.RemoveAt(0);
                    // Keeps counting past the cap, so it can differ from Chat.Count and still
                    // shows every new line.
                    ChatCount++;
                    break;
                case SpeedMessage speed:
                    Speed = speed.Speed;
                    SpeedSetBy = speed.Player;
                    break;
                case RejectMessage reject:
                    Problem = reject.Reason;
                    break;
                case DesyncMessage desync:
                    LastDesync = desync;
                    break;
            }
        }

        // Runs after the queue is drained and only if nothing is recorded yet, so a RejectMessage
        // reason is never overwritten by the disconnect text.
        if (!_connection.IsConnected && Problem is null)
            Problem = _connection.Error ?? "Disconnected from the server.";
    }

    private Simulation LoadState(byte[] bytes)
    {
        using var stream = new System.IO.MemoryStream(bytes, writable: false);
        return Simulation.Load(stream, _content);
    }

    /// <summary>Send a command. LockstepClient will not apply it yet - it waits for the tick it is due on.</summary>
    public void Submit(Command command)
    {
        // Before joining there is no player number, so the command is dropped without notice.
        if (IsJoined) _connection.Send(new CommandRequestMessage(command));
    }

    /// <summary>Say something to everyone.</summary>
    public void Say(string text)
    {
        // Blank or whitespace-only text is never sent. Longer text is cut to its first 200
        // characters and otherwise sent untrimmed.
        if (IsJoined && text.Trim().Length > 0) _connection.Send(new ChatRequestMessage(text.Length > LockstepServer.MaxChatLength ? text[..LockstepServer.MaxChatLength] : text));
    }
    /// <summary>Ask for a new game speed. The host decides, so everyone changes together.</summary>
    public void RequestSpeed(GameSpeed? speed)
    {
        if (IsJoined) _connection.Send(new SpeedRequestMessage(speed));
    }

    /// <summary>Host only: pick the level for everyone.</summary>
    public void ChooseLevel(string level)
    {
        // Only player 0 counts as host. On any other client this does nothing.
        if (IsHost) _connection.Send(new ChooseLevelRequestMessage(level));
    }

    /// <summary>Run the ticks the server has cleared us for.</summary>
    public int StepAllowed(int maxTicks = int.MaxValue)
    {
        var ran = 0;
        // Stops on reaching AllowedTick, so the simulation never runs ahead of the server.
        // maxTicks caps how many ticks one call can catch up, and nothing runs before joining.
        while (Simulation is not null && Simulation.Frame < AllowedTick && ran < maxTicks)
        {
            Simulation.Step();
            ran++;

            // Sends a hash every 16 frames (16, 32, 48, ...) so drift is caught without hashing
            // every tick.
            if (Simulation.Frame % LockstepServer.HashInterval == 0)
                _connection.Send(new StateHashMessage(
                    Simulation.Frame, Simulation.ComputeStateHash()));
        }

        return ran;
    }

    public void Dispose() => _connection.Dispose();
}
