/*
 * Records a doctor's current activity as one byte, with Idle as zero and so the default.
 */
namespace BrileRel.Sim.People
{
    /// <summary>What a doctor is doing.</summary>
    public enum DoctorPhase : byte
    {
        Idle,
        /// <summary>
        /// Most activities come as a walking member followed by one for using or acting there, such
        /// as WalkingToCabinet and UsingCabinet.
        /// </summary>
        WalkingToRoom,
        WalkingToCabinet,
        UsingCabinet,
        WalkingToDesk,
        UsingDesk,
        WalkingToTrolley,
        AtTrolley,
        Waiting,
        UsingShield,
        WalkingToResearchObject,
        UsingResearchObject,
        ResearchMeandering,
        WalkingToBookcase,
        UsingBookcase,
        PsychMeandering,
        WalkingToChair,
        UsingChair,
        OtWalkingToScreen,
        OtChanging,
        OtReady,
        OtWalkingToSink,
        OtWashing,
        OtWalkingToTable,
        OtAtTable,
        OtOperating,
        WalkingToLectureChair,
        Studying,
        WalkingToProjector,
        Lecturing,
        WalkingToTrainingAid,
        UsingTrainingAid,
    }
}
