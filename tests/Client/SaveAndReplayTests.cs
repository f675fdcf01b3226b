/*
 * Records a local game and plays it back through ReplaySession, and checks how an input script
 * times a key pressed after a screenshot.
 */
using BrileRel.Client.Input;
using BrileRel.Client.Sessions;
using BrileRel.Content;
using BrileRel.Content.Levels;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using BrileRel.Tests.Content;
using Microsoft.Xna.Framework.Input;

namespace BrileRel.Tests.Client;

/// <summary>A local game's recording watched back and wound back, and the script a play-test drives them
/// with.</summary>
public sealed class SaveAndReplayTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brilerel-replay").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void AReplayWoundBackAndPlayedOnEndsWhereTheGameDid()
    {
        Simulation simulation = LevelMapLoader.LoadOriginal(StandInGame.Install(Path.Combine(_root, "game")), "LEVEL.L1")
            .StartSimulation(7);
        var game = new LocalSession("LEVEL.L1", simulation);
        // The cheat goes through the session so that it is written to the recording; the steps
        // after it go straight to the simulation.
        game.Submit(new CheatCommand(CheatKind.Money));
        for (int hour = 0; hour < 60; hour++)
            simulation.Step();
        game.Recording.Finish(simulation);

        var replay = new ReplaySession("LEVEL.L1", game.Recording, BaseGameContent.Create());
        // Going back to tick 20 and forward to the end again must reproduce the live game's state
        // hash, so winding back has to rebuild the state exactly.
        replay.Seek(replay.EndTick);
        Assert.True(replay.Matches);
        replay.Seek(20);
        Assert.Equal(20, replay.Simulation.Frame);
        replay.Seek(replay.EndTick);
        Assert.Equal(simulation.ComputeStateHash(), replay.Simulation.ComputeStateHash());
    }

    [Fact]
    public void AKeyPressedAfterAShotIsStillDownOnTheNextFrame()
    {
        string path = Path.Combine(_root, "shot.txt");
        File.WriteAllText(path, "shot a.png\nkey escape\n");
        InputScript script = InputScript.Load(path);
        // The frame is slow to be captured: the time it waits must not cut the key's press short.
        script.Advance(16);
        script.Advance(500);
        script.ShotTaken();
        script.Advance(16);
        Assert.True(script.KeyboardState.IsKeyDown(Keys.Escape));
    }
}
