using System.Globalization;
using BrileRel.Content.Interface;
using BrileRel.Content.Saves;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;

namespace BrileRel.Client.Sessions;

/// <summary>
/// A recording played back from its own starting state, with snapshots taken along the way so
/// that it can be wound back.
/// </summary>
internal sealed class ReplaySession : IGameSession
{
    /// <summary>A snapshot of the game every this many ticks, so a step backwards cannot mean
    /// starting over from the very beginning.</summary>
    public const long KeyframeInterval = 5000;

    private readonly Replay _replay;
    private readonly GameContent _content;
    /// <summary>
    /// Playback starts at normal speed.
    /// </summary>
    private readonly GameClock _clock = new(GameSpeed.Normal);
    private int _next;

    // A snapshot of the game at a tick, with how far into the recording's commands it had gone.
    private readonly SortedDictionary<long, (byte[] Image, int Next)> _keyframes = new();

    public ReplaySession(string name, Replay replay, GameContent content)
    {
        Name = name;
        _replay = replay;
        _content = content;
        Simulation = replay.StartingState(content);
        // The starting state is always the first snapshot, with no commands used yet. A seek
        // clamped to StartTick therefore always finds a snapshot at or before its tick.
        _keyframes[Simulation.Frame] = (Save(Simulation), 0);
        // A recording that ends on its starting tick is checked here, since no Step will run.
        CheckEnd();
    }

    public string Name { get; }
    public Simulation Simulation { get; private set; }
    public long StartTick => _keyframes.Keys.First();
    public long EndTick => _replay.End.Frame;
    Simulation? IGameSession.Simulation => Simulation;
    public int Player => 0;
    public bool CanChangeSpeed => true;
    public GameSpeed Speed => _clock.Speed;

    public void SetSpeed(GameSpeed speed) => _clock.SetSpeed(speed);
    public void ResumeSpeed() => _clock.Resume();

    /// <summary>
    /// Whether the game at the recording's last tick has the state hash it was recorded with;
    /// unknown until that tick is reached.
    /// </summary>
    public bool? Matches { get; private set; }

    /// <summary>
    /// Both must hold: every recorded command handed over and the end tick reached.
    /// </summary>
    public bool IsFinished => _next >= _replay.Commands.Count && Simulation.Frame >= _replay.End.Frame;

    public string Status => Matches switch
    {
        true => string.Create(CultureInfo.InvariantCulture, $"replay tick {Simulation.Frame}: played out as recorded"),
        false => string.Create(CultureInfo.InvariantCulture, $"replay tick {Simulation.Frame}: OUT OF STEP with the recording"),
        _ => string.Create(CultureInfo.InvariantCulture,
            $"replay tick {Simulation.Frame} of {_replay.End.Frame}   [ ]: a month back or on, with Shift a year"),
    };

    public void Submit(Command command)
    {
        // A recording watches; there is nobody there to play.
    }

    public void Update(TimeSpan elapsed)
    {
        int ticks = _clock.Advance(elapsed);
        for (int i = 0; i < ticks; i++)
            Step();
    }

    /// <summary>
    /// One tick of the replay: the commands recorded for it, then the turn runs.
    /// </summary>
    internal void Step()
    {
        var commands = _replay.Commands;
        // Commands for this tick, and any dated earlier, are scheduled before the turn runs. The
        // loop stops at the first command dated later, so the recording's commands must be in tick
        // order.
        while (_next < commands.Count && commands[_next].Tick <= Simulation.Frame)
        {
            var recorded = commands[_next];
            Simulation.Schedule(recorded.Player, recorded.Command);
            _next++;
        }
        Simulation.Step();
        // A snapshot is kept at every multiple of KeyframeInterval, such as 5000 and 10000.
        // Replaying ticks after winding back does not save the same tick twice. The snapshot
        // stores _next so commands resume from the right place.
        if (Simulation.Frame % KeyframeInterval == 0 && !_keyframes.ContainsKey(Simulation.Frame))
            _keyframes[Simulation.Frame] = (Save(Simulation), _next);
        CheckEnd();
    }

    /// <summary>
    /// Goes to a tick along the recording, starting from the nearest snapshot at or before it when
    /// the tick lies behind the game or that snapshot lies ahead of it.
    /// </summary>
    public void Seek(long tick)
    {
        tick = Math.Max(tick, StartTick);
        // An end tick of 0 leaves the seek unbounded above.
        if (EndTick > 0)
            tick = Math.Min(tick, EndTick);
        // The game is reloaded to go back, and also to jump ahead. At frame 1200, a seek to 12000
        // loads the 10000 snapshot (if that tick was reached before) and steps only 2000 ticks.
        if (tick < Simulation.Frame
            || _keyframes.Keys.LastOrDefault(t => t <= tick) > Simulation.Frame)
        {
            long start = _keyframes.Keys.Last(t => t <= tick);
            var (image, at) = _keyframes[start];
            using MemoryStream stream = new(image, writable: false);
            // Loading replaces the Simulation object. The command position is restored with it, so
            // the two stay in step.
            Simulation = Simulation.Load(stream, _content);
            _next = at;
        }
        while (Simulation.Frame < tick)
            Step();
    }

    private static byte[] Save(Simulation simulation)
    {
        using MemoryStream stream = new();
        simulation.Save(stream);
        return stream.ToArray();
    }

    private void CheckEnd()
    {
        // Checked only once, on reaching the end tick. Later passes after winding back keep the
        // first result. An end tick of 0 is never checked.
        if (Matches is null && _replay.End.Frame > 0 && Simulation.Frame == _replay.End.Frame)
            Matches = Simulation.ComputeStateHash() == _replay.End.Hash;
    }

    public void Dispose()
    {
    }
}
