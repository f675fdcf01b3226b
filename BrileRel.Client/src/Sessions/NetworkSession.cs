using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrileRel.Client.Maps;
using BrileRel.Content;
using BrileRel.Content.Interface;
using BrileRel.Content.Levels;
using BrileRel.Content.Saves;
using BrileRel.Formats;
using BrileRel.Net.Lockstep;
using BrileRel.Net.Protocol;
using BrileRel.Net.Transport;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;

namespace BrileRel.Client.Sessions;

/// <summary>
/// A game played over the network. The lockstep client runs the game the player sees; the
/// state, the players and the chat all come from it.
/// </summary>
internal sealed class NetworkSession : IGameSession
{
    /// <summary>Catch-up ticks must not pile up into one long frame when the client is behind.</summary>
    private const int MaxTicksPerUpdate = 20;

    private readonly LockstepClient _client;
    private readonly ServerRunner? _hostedServer;
    private readonly string _name;

    public NetworkSession(string name, LockstepClient client, ServerRunner? hostedServer = null)
    {
        _name = name;
        _client = client;
        _hostedServer = hostedServer;
    }

    /// <summary>
    /// Hosts <paramref name="level"/>, one of the original levels, on <paramref name="port"/> (to other
    /// machines too when <paramref name="publicHost"/>), with the original levels in its lobby, and
    /// joins it as <paramref name="player"/>.
    /// </summary>
    public static NetworkSession Host(ThemeHospitalInstall install, string level, Difficulty difficulty,
        int port, bool publicHost, bool computers, GameSpeed speed, string player)
    {
        List<LobbyLevel> lobby = [.. MapViewScreen.OriginalLevels(install, difficulty)
            .Select(source => new LobbyLevel(source.Name, () => source.Load()!.StartSimulation(1)))];
        LockstepServer server = new(LevelMapLoader.LoadOriginal(install, level, difficulty).StartSimulation(1), level, lobby)
        {
            ComputerOpponents = computers
        };
        // The speed is set before the runner starts; from then on only its thread touches the server.
        server.SetSpeed(speed);
        ServerRunner runner = new(server, new TcpConnectionListener(port, publicHost));
        // The same content as the server's simulation, else the fingerprints differ and the join is refused.
        LockstepClient client = new(new TcpConnection("127.0.0.1", runner.Port), player, BaseGameContent.Create());
        return new NetworkSession(level, client, runner);
    }

    /// <summary>
    /// Joins the game at <paramref name="address"/>, HOST or HOST:PORT, as <paramref name="player"/>.
    /// </summary>
    public static NetworkSession Connect(string address, string player)
    {
        int colon = address.LastIndexOf(':');
        (string host, int port) = colon > 0 && int.TryParse(address.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int given)
            ? (address[..colon], given)
            : (address, ClientCommandLine.DefaultPort);
        return new NetworkSession(address, new LockstepClient(new TcpConnection(host, port), player, BaseGameContent.Create()));
    }

    /// <summary>
    /// Once the server has named a level, the session goes by the level; before that, by the name
    /// it was given.
    /// </summary>
    public string Name => _client.Level ?? _name;
    public Simulation? Simulation => _client.Simulation;
    public int Player => _client.Player;
    public bool CanChangeSpeed => _client.IsJoined;
    public bool IsShared => true;
    public Replay? Recording => _client.Recording;
    public GameSpeed Speed => _client.Speed;

    public string Status
    {
        get
        {
            if (_client.Problem is { } problem)
                return "offline: " + problem;
            if (_client.Simulation is not { } simulation)
                return "joining...";
            // A hosted game shows its port rather than the online wording.
            string where = _hostedServer is not null ? $"hosting on port {_hostedServer.Port}"
                : _client.Level is null ? "online" : "online at " + _name;
            string players = _client.Players.Count == 0 ? string.Empty
                : "   " + string.Join(", ", _client.Players.Select(p => $"{p.Player + 1} {p.Name}"));
            // How many ticks the server already allows that have not been run yet. One tick of lag
            // is normal and is not shown, so 105 allowed at frame 100 reads "5 ticks behind".
            long behind = _client.AllowedTick - simulation.Frame;
            // A negative SpeedSetBy means no player has set the speed. Player numbers are shown
            // counting from 1.
            string speed = _client.SpeedSetBy < 0 ? string.Empty
                           : $"   {GameSpeeds.Name(_client.Speed)} (player {_client.SpeedSetBy + 1})";
            string stopped = _client.LastDesync is { } desync ? $"DESYNC at tick {desync.Tick} (player {desync.Player + 1})   " : string.Empty;
            string resent = _client.Resyncs > 0 ? $"   state resent {_client.Resyncs}x" : string.Empty;
            return string.Create(CultureInfo.InvariantCulture,
                $"{stopped}tick {simulation.Frame} {where}   player {Player + 1} of {simulation.Map.PlayerCount}{players}{(behind > 1 ? $"   {behind} ticks behind" : string.Empty)}{speed}{resent}");
        }
    }

    public void SetSpeed(GameSpeed speed) => Request(speed);
    public void ResumeSpeed() => Request(null);

    // The last request sent and the speed in force when it was sent; the same request made again
    // while that speed still holds is not sent a second time.
    private (GameSpeed? Speed, GameSpeed Applied)? _lastRequest;

    private void Request(GameSpeed? speed)
    {
        // A resume request is null, so it never equals the speed in force and always goes on to
        // the next check.
        if (speed == _client.Speed)
            return;                                // nothing would change
        // Once the speed in force changes, the same request counts as new and is sent again.
        if (_lastRequest == (speed, _client.Speed))
            return;
        _lastRequest = (speed, _client.Speed);
        _client.RequestSpeed(speed);
    }

    public void Submit(Command command) => _client.Submit(command);

    public IReadOnlyList<ChatMessage> Chat => _client.Chat;
    public int ChatCount => _client.ChatCount;
    public IReadOnlyList<PlayerInfo> Players => _client.Players;
    public IReadOnlyList<string> Levels => _client.Levels;
    public string? Level => _client.Level;
    public bool IsHost => _client.IsHost;
    public void ChooseLevel(string level) => _client.ChooseLevel(level);

    public void Say(string text) => _client.Say(text);

    public void Update(TimeSpan elapsed)
    {
        // Messages are taken in before stepping, so this frame's steps see what they brought.
        _client.ProcessMessages();
        // Catch-up is capped at MaxTicksPerUpdate ticks per frame; the rest run on later frames.
        _client.StepAllowed(MaxTicksPerUpdate);
    }

    public void Dispose()
    {
        _client.Dispose();
        _hostedServer?.Dispose();
    }
}
