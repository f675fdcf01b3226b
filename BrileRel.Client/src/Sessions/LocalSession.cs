/*
 * Runs a single-player game on this machine as player 0. Each submitted command is first recorded
 * into the replay and then scheduled on the simulation. Each frame, Update asks the game clock how
 * many ticks the elapsed time covers and steps the simulation that many times. After every step,
 * when an autosave store was given and the date change makes a save due, the game is saved.
 * Input/output or access failures are kept in AutosaveError instead of being thrown, and a later
 * successful save clears it.
 */
using System.Globalization;
using BrileRel.Content.Interface;
using BrileRel.Content.Saves;
using BrileRel.Sim;
using BrileRel.Sim.Commands;

namespace BrileRel.Client.Sessions;

/// <summary>A game of your own, advanced here one tick at a time.</summary>
internal sealed class LocalSession : IGameSession
{
    public static readonly TimeSpan TickInterval = GameSpeeds.Interval(GameSpeed.Normal);

    private readonly GameClock _clock = new(GameSpeed.Normal);

    public LocalSession(string name, Simulation simulation,
        SaveGameStore? autosaves = null, int autosaveFrequency = 1)
    {
        Name = name;
        Simulation = simulation;
        _autosaves = autosaves;
        _autosaveFrequency = autosaveFrequency;
        Recording = Replay.Start(name, simulation);
    }

    private readonly SaveGameStore? _autosaves;
    private readonly int _autosaveFrequency;

    public Replay Recording { get; }

    /// <summary>Why the last autosave could not be written, or null when there has been no problem.</summary>
    public string? AutosaveError { get; private set; }

    public string Name { get; }
    public Simulation Simulation { get; }
    Simulation IGameSession.Simulation => Simulation;

    public int Player => 0;
    public bool CanChangeSpeed => true;

    public GameSpeed Speed => _clock.Speed;

    public string Status => string.Create(CultureInfo.InvariantCulture, $"tick {Simulation.Tick}");

    public void SetSpeed(GameSpeed speed) => _clock.SetSpeed(speed);

    public void ResumeSpeed() => _clock.Resume();

    public void Submit(Command command)
    {
        Recording.Record(Simulation, Player, command);
        Simulation.Schedule(Player, command);
    }

    public void Update(TimeSpan elapsed)
    {
        for (int steps = _clock.Advance(elapsed), step = 0; step < steps; step++)
        {
            // The date is taken before each step so that the autosave check compares the dates on
            // either side of that single tick, even when several ticks run in one frame.
            var before = Simulation.Date;
            Simulation.Step();
            if (_autosaves is not null && SaveGameStore.IsAutosaveDue(before, Simulation.Date, _autosaveFrequency))
            {
                Autosave(_autosaves);
            }
        }
    }

    private void Autosave(SaveGameStore store)
    {
        try
        {
            SaveGameStore.Save(store.AutosavePath(Simulation.Date), Name, Simulation);
            AutosaveError = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only input/output and access failures are kept here; any other exception still
            // leaves Update.
            AutosaveError = ex.Message;
        }
    }

    public void Dispose()
    {
    }
}
