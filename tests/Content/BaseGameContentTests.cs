/*
 * Gathers every room id and object id that the simulation names in its catalogues and fixed lists,
 * adds the objects the content's own rooms need or allow and a list written out by hand, then
 * checks that the content built by BaseGameContent.Create resolves each id.
 */
using BrileRel.Content;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Economy;
using BrileRel.Sim.People;
using BrileRel.Sim.Research;

namespace BrileRel.Tests.Content;

public sealed class BaseGameContentTests
{
    /// <summary>Every room and object the Sim names by id, from its own lists where it keeps them.</summary>
    [Fact]
    public void CreateHoldsEveryRoomAndObjectTheSimNames()
    {
        var content = BaseGameContent.Create();
        // Rooms come from each disease's diagnosis and treatment rooms, the competitor hospital's
        // diagnosis rooms, the patient's first room and four named rooms; duplicates do no harm
        // because each id is only looked up.
        string[] rooms =
        [
            .. DiseaseCatalog.All.SelectMany(disease => disease.DiagnosisRooms.Concat(disease.TreatmentRooms)),
            .. CompetitorHospital.DiagnosisRooms, PatientBehaviour.FirstRoom, "toilets", "research", "staff_room", "training",
        ];
        string[] objects =
        [
            .. ResearchObjects.All.Select(researchable => researchable.Id),
            .. content.Rooms.SelectMany(room => room.NeededObjects!.Keys.Concat(room.AdditionalObjects ?? [])),
            "desk", "cabinet", "chair", "reception_desk", "bench", "drinks_machine", "plant", "extinguisher", "radiator",
            "bin", "loo", "sink", "screen", "surgeon_screen", "op_sink1", "console", "radiation_shield", "comfortable_chair",
            "bookcase", "skeleton", "lecture_chair", "projector", "sofa", "pool_table", "video_game", "tv", "x_ray_viewer",
        ];

        // Fails if FindRoom cannot resolve any of the ids, and likewise for FindObject below.
        Assert.DoesNotContain(rooms, id => content.FindRoom(id) is null);
        Assert.DoesNotContain(objects, id => content.FindObject(id) is null);
    }
}
