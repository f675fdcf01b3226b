/*
 * Starts the first original level, spawns one debug patient, sets its health to 1 through
 * reflection and steps until the patient entity is removed, then checks that it reached the dying
 * phase and that the hospital counted one death. The temporary folder belongs to the test instance
 * and is deleted in Dispose.
 */
using BrileRel.Content.Levels;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;

namespace BrileRel.Tests.Content;

/// <summary>A patient's death, through the commands the program sends, on an original level.</summary>
public sealed class PatientDeathTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("brilerel-death-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void APatientWhoseHealthRunsOutDiesAndIsCounted()
    {
        Simulation simulation = LevelMapLoader.LoadOriginal(StandInGame.Install(_folder), "LEVEL.L1").StartSimulation(7);
        // Uses the first disease the level makes available and spawns the patient at (30, 30).
        simulation.Schedule(0, new MakeDebugPatientCommand(simulation.Rules.Diseases.AvailableDiseases().First().Id, new TilePosition(30, 30)));
        simulation.Step();
        // Filtering on PatientBehaviour leaves any other humanoid out of the match.
        Humanoid humanoid = simulation.Entities.OfType<Humanoid>().Single(entity => entity.Behaviour is PatientBehaviour);
        var patient = (PatientBehaviour)humanoid.Behaviour!;
        // The needs pass takes the last point of health.
        typeof(PatientBehaviour).GetProperty(nameof(PatientBehaviour.Health))!.SetValue(patient, 1);

        // Stops after 200 hours or as soon as the entity can no longer be found.
        for (int hour = 0; hour < 200 && simulation.FindEntity(humanoid.Id) is not null; hour++)
        {
            simulation.Step();
        }

        // The behaviour object is still held after the entity's removal, so its last phase can be
        // read.
        Assert.Equal(PatientPhase.Dying, patient.Phase);
        Assert.Null(simulation.FindEntity(humanoid.Id));
        Assert.Equal(1, simulation.Hospitals[0].Deaths);
    }
}
