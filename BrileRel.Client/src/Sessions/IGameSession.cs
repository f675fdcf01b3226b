using BrileRel.Content.Interface;
using BrileRel.Content.Saves;
using BrileRel.Sim;
using BrileRel.Sim.Commands;

namespace BrileRel.Client.Sessions;

/// <summary>
/// Everything about an open game that the interface does not care how it is run.
/// </summary>
internal interface IGameSession : IDisposable
{
    string Name { get; }
    Simulation? Simulation { get; }
    int Player { get; }

    /// <summary>Whether the player may change the game speed.</summary>
    bool CanChangeSpeed { get; }

    GameSpeed Speed { get; }
    void SetSpeed(GameSpeed speed);

    /// <summary>Sets the speed back to what it was before the game was paused.</summary>
    void ResumeSpeed();

    /// <summary>What the speed controls show about the run.</summary>
    string Status { get; }

    /// <summary>Hands an order to the game. The interface never has the simulation in its hands.</summary>
    void Submit(Command command);

    /// <summary>Carries time forward. Called once a frame.</summary>
    void Update(TimeSpan elapsed);

    /// <summary>Several players share the one simulation, so no player can pause it for the others.</summary>
    bool IsShared => false;

    /// <summary>Whether time has stopped.</summary>
    bool IsPaused => Speed == GameSpeed.Pause;

    /// <summary>The recording of the game, or null when the session keeps none.</summary>
    Replay? Recording => null;
}
