using System.IO;
using BrileRel.Content.Interface;
using BrileRel.Net.Protocol;
using BrileRel.Net.Transport;
using BrileRel.Sim;
using BrileRel.Sim.Commands;

namespace BrileRel.Net.Lockstep;

/// <summary>The host's copy of the game: it orders everyone's actions, keeps the game's time, and runs the one true simulation.</summary>
/// <remarks>A player who leaves cedes his hospitals to the computer (<c>ComputerOpponents</c>), and a newcomer takes over the
/// first seat no-one holds; a seat changes hands only on the game's own clock.</remarks>
public sealed class LockstepServer : IDisposable
{
    /// <summary>How long a chat message may be before it is cut off, whatever a client sends.</summary>
    public const int MaxChatLength = 200;

    /// <summary>How often the simulation is fingerprinted for the players to compare, in ticks.</summary>
    public const int HashInterval = 16;

    /// <summary>How many fingerprints are kept to compare against.</summary>
    private const int HashHistory = 64;

    /// <summary>How often the server advances simulation ticks while an auction is open.</summary>
    public static readonly TimeSpan AuctionFrameInterval = TimeSpan.FromMilliseconds(55);

    private readonly List<Peer> _peers = [];
    private readonly SortedDictionary<long, ulong> _hashes = [];
    private readonly List<DesyncMessage> _desyncs = [];
    private readonly IReadOnlyList<LobbyLevel> _levels;
    private readonly GameClock _clock = new(GameSpeed.MaxSpeed);
    private TimeSpan _untilAuctionFrame = AuctionFrameInterval;
    private bool[] _seatsHeld = [];
    private long _restartTick;

    /// <param name="level">The level's filename, or "" for the ruleset's own starting map.</param>
    /// <param name="levels">The levels the host offers for player 1 to choose between, if he allows it.</param>
    public LockstepServer(Simulation simulation, string level = "", IReadOnlyList<LobbyLevel>? levels = null)
    {
        Simulation = simulation;
        Level = level;
        _levels = levels ?? [];
        ContentHash = ContentFingerprint.Compute(simulation.Content);
        ResetSeats();
    }

    /// <summary>The level being played ("" for the ruleset's own starting map); sent to those who join.</summary>
    public string Level { get; private set; }

    /// <summary>The levels the host offers for player 1 to choose between; empty when nothing may be chosen.</summary>
    public IReadOnlyList<LobbyLevel> Levels => _levels;

    /// <summary>The fingerprint of the game content every player must share.</summary>
    /// <remarks>Everyone who plays together must share one exactly; the level is an extra, named in the welcome, and its hospitals
    /// simply fill whatever seats it has.</remarks>
    public ulong ContentHash { get; }

    /// <remarks>The server is the only component that may assign it; everything else reads it.  Replaced wholesale when player 1
    /// chooses a level from the lobby.</remarks>
    public Simulation Simulation { get; private set; }

    /// <summary>How far ahead commands are scheduled.  It must exceed the network's worst round trip.</summary>
    public int CommandDelay { get; init; }

    /// <summary>When true the computer opponents play for any seat no person holds; when false a vacated seat stands empty.</summary>
    public bool ComputerOpponents { get; init; } = true;

    /// <summary>Writes the steps worth remembering (someone joined, left, erred) somewhere; none of it is part of the game.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>How many players have joined and are still connected.</summary>
    public int JoinedCount => _peers.Count(peer => peer.Player is not null && peer.Connection.IsConnected);

    /// <summary>The speed the players have chosen.</summary>
    public GameSpeed Speed => _clock.Speed;

    /// <summary>The players whose states parted company - empty so long as the simulation is deterministic.</summary>
    public IReadOnlyList<DesyncMessage> Desyncs => _desyncs;

    /// <summary>Puts a new connection in the lobby; it takes a player number once it says hello.</summary>
    public void AddConnection(IConnection connection) => _peers.Add(new Peer(connection));

    /// <summary>Reads what the connected players are saying and acts on it (see <see cref="Handle"/>).</summary>
    /// <remarks>A client that sends a message it should not is dropped, as is one whose connection has closed.</remarks>
    public void ProcessMessages()
    {
        // The loop walks a copy, because handling a message can remove peers from _peers: a
        // rejected joiner, a dropped one, or players a new level has no seat for.
        foreach (var peer in _peers.ToList())
        {
            // A peer removed earlier in this pass, for example by another player's level choice,
            // is skipped.
            if (!_peers.Contains(peer)) continue;
            try
            {
                // Every queued message is handled in this pass, not just one per peer.
                while (peer.Connection.TryReceive(out var message))
                    Handle(peer, message);
            }
            catch (InvalidDataException error)
            {
                // Handle throws InvalidDataException for any message the peer may not send, so one
                // bad message ends the connection.
                Log?.Invoke($"Dropping {Describe(peer)}: invalid message ({error.Message}).");
                Disconnect(peer);
                continue;
            }
            // Only after its queue is drained is a closed connection dropped, so its last messages
            // still count.
            if (peer.Connection.IsConnected) continue;
            Log?.Invoke(Describe(peer) + " left" + (peer.Connection.Error is { } problem ? ": " + problem : "."));
            Disconnect(peer);
        }
    }

    /// <summary>Advances the one simulation by a tick and tells everyone about it.</summary>
    public void AdvanceTick()
    {
        // Seats are brought in line before the step. A seat change is scheduled at the frame about
        // to run and broadcast ahead of that frame's advance.
        SyncSeats();
        Simulation.Step();
        // Fingerprints are taken at frames 16, 32, 48 and so on. With 64 kept, they reach back
        // 1024 ticks; an older report finds nothing to compare.
        if (Simulation.Frame % HashInterval == 0)
        {
            _hashes[Simulation.Frame] = Simulation.ComputeStateHash();
            while (_hashes.Count > HashHistory) _hashes.Remove(_hashes.First().Key);
        }
        // Only the tick's number is sent, not the state: the tick number is enough to advance, and the state is compared.
        Broadcast(new AdvanceMessage(Simulation.Frame));
    }

    /// <summary>Advances the simulation by as many ticks as the clock allows for the time elapsed, telling the players of every
    /// tick it takes; while an auction is open it advances one tick per <see cref="AuctionFrameInterval"/> instead.</summary>
    /// <returns>How many ticks ran.</returns>
    public int Run(TimeSpan elapsed)
    {
        if (Simulation.Auction is not null) return RunAuction(elapsed);
        // Outside an auction the pacing is reset, so the next auction waits a full interval before
        // its first tick.
        _untilAuctionFrame = AuctionFrameInterval;
        var ticks = _clock.Advance(elapsed);
        for (var i = 0; i < ticks; i++)
        {
            AdvanceTick();
            // A tick may open an auction, so the rest of this call's allowance waits for the auction's pace.
            if (Simulation.Auction is not null) return i + 1;
        }
        return ticks;
    }

    /// <summary>Advances the open auction one tick per <see cref="AuctionFrameInterval"/>, at most 80 ticks per call.</summary>
    private int RunAuction(TimeSpan elapsed)
    {
        var ticks = 0;
        // For example, with 55 ms owing and 120 ms elapsed, the balance falls to -65 ms. Two ticks
        // run (-10, then +45), and 45 ms remain until the next.
        _untilAuctionFrame -= elapsed;
        // At most 80 ticks, 4.4 seconds of auction time, run in one call, however long the pause
        // was.
        while (_untilAuctionFrame <= TimeSpan.Zero && Simulation.Auction is not null && ticks < 80)
        {
            AdvanceTick();
            ticks++;
            _untilAuctionFrame += AuctionFrameInterval;
        }
        // If the auction has closed, or the cap stopped the loop with time still owing, the
        // remainder is dropped and the next tick waits a full interval.
        if (Simulation.Auction is null || _untilAuctionFrame < TimeSpan.Zero) _untilAuctionFrame = AuctionFrameInterval;
        return ticks;
    }

    /// <summary>Sets how fast the simulation is to run, for all the players, the server included - a null speed resumes what
    /// had been paused.</summary>
    /// <param name="player">Who chose it; omit for the server itself.</param>
    public void SetSpeed(GameSpeed? speed, int player = -1)
    {
        var before = _clock.Speed;
        if (speed is { } chosen) _clock.SetSpeed(chosen); else _clock.Resume();
        // Only an actual change is logged and broadcast; repeating the current speed sends
        // nothing.
        if (_clock.Speed != before)
        {
            Log?.Invoke((player < 0 ? "The server" : $"Player {player}") + " set the speed to " + GameSpeeds.Name(_clock.Speed) + ".");
            Broadcast(new SpeedMessage(_clock.Speed, player));
        }
    }

    /// <summary>Closes every player's connection.</summary>
    public void Dispose()
    {
        foreach (var peer in _peers) peer.Connection.Dispose();
        _peers.Clear();
    }

    private void Handle(Peer peer, Message message)
    {
        // A hello is accepted only once. A second one from a player falls through to the throw
        // below and drops him.
        if (message is HelloMessage hello && peer.Player is null)
        {
            Join(peer, hello);
            return;
        }
        // Only the server may move a seat from one holder to another.
        if (message is CommandRequestMessage { Command: SetSeatCommand } && peer.Player is not null)
        {
            // The command is ignored, but the sender is not dropped.
            Log?.Invoke(Describe(peer) + " sent a command only the server may give.");
            return;
        }
        if (message is CommandRequestMessage request && peer.Player is { } player)
        {
            // The player is taken from the peer's seat, not from the message. For example, sent at
            // frame 100 with a delay of 4, the command runs at 104 for everyone.
            var command = Simulation.Schedule(player, request.Command, Simulation.Frame + CommandDelay);
            // The sender is told too, so his copy schedules the command at the same frame as
            // everyone else's.
            Broadcast(new ScheduledCommandMessage(command));
            return;
        }
        if (message is StateHashMessage hash && peer.Player is not null)
        {
            CheckHash(peer, hash);
            return;
        }
        if (message is ChatRequestMessage chat && peer.Player is { } speaker)
        {
            Chat(peer, speaker, chat.Text);
            return;
        }
        if (message is SpeedRequestMessage speed && peer.Player is { } requester)
        {
            SetSpeed(speed.Speed, requester);
            return;
        }
        if (message is ChooseLevelRequestMessage choice && peer.Player is { } chooser)
        {
            ChooseLevel(peer, chooser, choice.Level);
            return;
        }
        // Anything unmatched lands here, including any message other than hello from a client that
        // has not joined.
        throw new InvalidDataException($"Unexpected {message.GetType().Name} from {Describe(peer)}.");
    }

    private void Join(Peer peer, HelloMessage hello)
    {
        const int protocolVersion = 4;
        // The protocol version must match exactly; there is no range of accepted versions.
        if (hello.ProtocolVersion != protocolVersion)
        {
            Reject(peer, $"Protocol version {hello.ProtocolVersion} does not match the server's {protocolVersion}.");
            return;
        }
        // Everyone who plays together needs the same game content.  The level the game begins on is not
        // part of it: it is an extra, named in the welcome, and its hospitals simply fill whatever seats it has.
        if (hello.ContentHash != ContentHash)
        {
            Reject(peer, $"The game content ({hello.ContentHash:X16}) does not match the server's ({ContentHash:X16}): both need the same version of BrileRel.");
            return;
        }
        var taken = _peers.Where(p => p.Player is not null).Select(p => p.Player!.Value).ToHashSet();
        // For example, with four seats and seats 0 and 2 taken, the free seats are 1 and 3, and
        // the newcomer gets 1.
        var free = Enumerable.Range(0, Simulation.Map.PlayerCount).Where(player => !taken.Contains(player)).ToList();
        if (free.Count == 0)
        {
            Reject(peer, $"The game is full ({Simulation.Map.PlayerCount} players).");
            return;
        }
        // The newcomer takes over the first vacant seat - a player who left the game and ceded it - or the level's next free place.
        SyncSeats(free[0]);
        peer.Player = free[0];
        peer.Name = hello.PlayerName;
        // The level list goes ahead of the welcome, and only when levels are offered.
        if (_levels.Count > 0) peer.Connection.Send(LevelsMessage());
        peer.Connection.Send(new WelcomeMessage(peer.Player.Value, SaveState(), Simulation.Frame));
        // -1 marks the speed as the server's own, as in SetSpeed.
        peer.Connection.Send(new SpeedMessage(_clock.Speed, -1));
        Log?.Invoke($"{Describe(peer)} joined at tick {Simulation.Frame}.");
        BroadcastPlayers();
    }

    private void Chat(Peer peer, int player, string text)
    {
        // Control characters are removed before trimming, so a message of only control characters
        // and spaces comes out empty.
        var clean = new string([.. text.Where(c => !char.IsControl(c))]).Trim();
        if (clean.Length == 0) return;      // Nothing to say, or nothing that is not a control character.
        // The cut is made after cleaning, so the limit counts only what is shown.
        if (clean.Length > MaxChatLength) clean = clean[..MaxChatLength];
        Log?.Invoke(Describe(peer) + ": " + clean);
        Broadcast(new ChatMessage(player, peer.Name ?? string.Empty, clean));
    }

    private LevelsMessage LevelsMessage()
    {
        return new LevelsMessage([.. _levels.Select(level => level.Name)], Level);
    }

    /// <summary>Player 1 picks a level: the lobby is told, the game stands still, and it begins again on that level for every
    /// player the level has room for.</summary>
    private void ChooseLevel(Peer peer, int player, string name)
    {
        // Seat 0 is the one the messages call player 1.
        if (player != 0)
        {
            Log?.Invoke(Describe(peer) + " may not choose the level; only player 1 may.");
            return;
        }
        // The level's name is matched without regard to case.
        var level = _levels.FirstOrDefault(level => string.Equals(level.Name, name, StringComparison.OrdinalIgnoreCase));
        if (level is null)
        {
            Log?.Invoke($"{Describe(peer)} chose {name}, which is not offered.");
            return;
        }
        // A level that proves unreadable is refused in so many words, not by dropping the connection over a bad file.
        Simulation simulation;
        try { simulation = level.Start(); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Log?.Invoke($"Cannot load {level.Name}: {error.Message}");
            // The failure is announced to everyone as a chat from -1, and the current game goes on
            // unchanged.
            Broadcast(new ChatMessage(-1, string.Empty, $"Cannot load {level.Name}: {error.Message}"));
            return;
        }
        Simulation = simulation;
        Level = level.Name;
        ResetSeats();                       // Reported from the new map's ownership, not the old one's.
        // Old fingerprints belong to the old map. The restart tick's own is recorded, since it
        // need not fall on a multiple of 16.
        _hashes.Clear();
        _restartTick = Simulation.Frame;
        _hashes[_restartTick] = Simulation.ComputeStateHash();
        Log?.Invoke($"{Describe(peer)} chose {level.Name}.");
        SetSpeed(GameSpeed.Pause, player); // Everyone begins the new level paused.
        // One saved state is shared by every player.
        var state = SaveState();
        // They are all told which level it is to be, and each is sent its starting state.
        foreach (var peer_ in _peers.Where(p => p.Player is not null).ToList())
        {
            // Reject removes the peer from _peers, which is why this loop walks a copy.
            if (peer_.Player!.Value >= Simulation.Map.PlayerCount)
            {
                // The level has no seat for this player.
                Reject(peer_, $"{level.Name} has room for {Simulation.Map.PlayerCount} players.");
                continue;
            }
            peer_.Connection.Send(LevelsMessage());
            peer_.Connection.Send(new WelcomeMessage(peer_.Player!.Value, state, Simulation.Frame));
            peer_.AwaitingRestart = true;
            peer_.ResyncedAt = -1;          // No state has yet been delivered into this map.
        }
        BroadcastPlayers();
    }

    /// <summary>Remakes the seats from who holds which hospital.</summary>
    private void ResetSeats()
    {
        _seatsHeld = Simulation.Hospitals.Select(hospital => !hospital.IsVacant).ToArray();
    }

    /// <summary>Brings the seats in line with who is connected: every seat whose holder has come or gone is changed by a
    /// command scheduled for the current frame, and everyone is told of it.</summary>
    /// <param name="joining">A seat which a newcomer has just taken is already his.</param>
    private void SyncSeats(int? joining = null)
    {
        for (var seat = 0; seat < _seatsHeld.Length; seat++)
        {
            // A seat counts as held if it is being joined or a connected peer holds it.
            var held = seat == joining || _peers.Any(peer => peer.Player == seat && peer.Connection.IsConnected);
            if (held == _seatsHeld[seat]) continue;
            _seatsHeld[seat] = held;
            // The server gives the command as -1, for the current frame rather than after
            // CommandDelay. It reaches the players before the advance to that frame.
            var command = Simulation.Schedule(-1, new SetSeatCommand(seat, held, ComputerOpponents), Simulation.Frame);
            Broadcast(new ScheduledCommandMessage(command));
            Log?.Invoke(held ? $"Place {seat} is held by a person."
                : ComputerOpponents ? $"A computer opponent plays place {seat}."
                : $"Place {seat} stands empty.");
        }
    }

    private void CheckHash(Peer peer, StateHashMessage hash)
    {
        // While a player is awaiting the restart, every report except the one for the restart tick
        // is ignored.
        if (peer.AwaitingRestart)
        {
            // Until the player has reached the new level's start, his fingerprints belong to the old one.
            if (hash.Tick != _restartTick) return;
            peer.AwaitingRestart = false;
        }
        if (hash.Tick <= peer.ResyncedAt) return;       // Already sent a correction covering this tick.
        // A tick with no fingerprint, never taken or already discarded, is not compared.
        if (!_hashes.TryGetValue(hash.Tick, out var expected) || expected == hash.Hash) return;
        var desynced = peer.Player!.Value;
        var report = new DesyncMessage(hash.Tick, desynced, expected, hash.Hash);
        _desyncs.Add(report);
        Log?.Invoke($"Desync: player {desynced} at tick {hash.Tick} (expected {expected:X16}, got {hash.Hash:X16}).");
        Broadcast(report);
        // The correction is the current state, not the state at the tick that differed.
        peer.Connection.Send(new ResyncMessage(SaveState(), Simulation.Frame));
        // For example, after a correction at 480, reports for 464 and 480 are ignored, and 496 is
        // compared.
        peer.ResyncedAt = Simulation.Frame;
        Log?.Invoke($"Sent player {desynced} the state at tick {Simulation.Frame}.");
    }

    private byte[] SaveState()
    {
        using var data = new MemoryStream();
        Simulation.Save(data);
        return data.ToArray();
    }

    private void Reject(Peer peer, string reason)
    {
        peer.Connection.Send(new RejectMessage(reason));
        Log?.Invoke($"Rejected {peer.Name ?? "a client"}: {reason}");
        Disconnect(peer);
    }

    private void Broadcast(Message message)
    {
        // Connections still in the lobby receive nothing until they are welcomed.
        foreach (var peer in _peers)
            if (peer.Player is not null) peer.Connection.Send(message);
    }

    private void Disconnect(Peer peer)
    {
        peer.Connection.Dispose();
        // The seat itself is released by SyncSeats on the next tick.
        _peers.Remove(peer);
        // The player list changes only when a joined player leaves.
        if (peer.Player is not null) BroadcastPlayers();
    }

    private void BroadcastPlayers()
    {
        // Players are listed in seat order.
        Broadcast(new PlayersMessage([.. _peers.Where(p => p.Player is not null).OrderBy(p => p.Player).Select(p => new PlayerInfo(p.Player!.Value, p.Name ?? string.Empty))]));
    }

    private static string Describe(Peer peer) => peer.Player is { } player ? $"player {player} ({peer.Name})" : "a connecting client";

    private sealed class Peer(IConnection connection)
    {
        public IConnection Connection { get; } = connection;

        /// <summary>Null until the player has said hello.</summary>
        public int? Player { get; set; }

        /// <summary>
        /// The name the player gave in his hello; null before that.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>True while a new level is awaited, and so fingerprints are compared only from its first tick.</summary>
        public bool AwaitingRestart { get; set; }

        /// <summary>The tick through which a correction has already been sent, or -1 if none has been.</summary>
        public long ResyncedAt { get; set; } = -1;
    }
}
