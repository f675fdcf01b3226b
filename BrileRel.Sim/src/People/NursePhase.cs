/*
 * Records a nurse's current activity as one byte; Idle is zero, so a default value starts idle.
 */
namespace BrileRel.Sim.People
{
    /// <summary>What a nurse is doing.</summary>
    public enum NursePhase : byte
    {
        Idle,
        WalkingToRoom,
        WalkingToObject,
        Waiting,
        Treating,
        WalkingToVaccinate,
        Vaccinating,
        WardMeandering,
        WalkingToWardDesk,
        UsingWardDesk,
        WalkingToStation,
        AtStation,
    }
}
