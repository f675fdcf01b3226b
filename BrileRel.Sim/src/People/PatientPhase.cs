namespace BrileRel.Sim.People
{
    /// <summary>
    /// What a patient is doing.
    /// </summary>
    public enum PatientPhase : byte
    {
        /// <summary>First step: find a reception desk.</summary>
        SeekReception,
        /// <summary>
        /// SeekReception is zero, the default. The first three phases match the inspector's first
        /// three in name and number.
        /// </summary>
        WalkingToReception,
        InReceptionQueue,

        /// <summary>Find a room to go to.</summary>
        SeekRoom,
        WalkingToRoom,
        InDoorQueue,
        EnteringRoom,

        /// <summary>Walking to an object, using it and standing at it.</summary>
        WalkingToObject,
        UsingObject,
        StandingAtObject,

        /// <summary>Undressing, the trolley, and dressing again.</summary>
        Undressing,
        WalkingToTrolley,
        AtTrolley,
        OnTrolley,
        WalkingBackToScreen,
        Dressing,

        /// <summary>The toilet and the sink.</summary>
        WalkingToLoo,
        UsingLoo,
        WalkingToSink,
        UsingSink,
        WaitingForSink,

        /// <summary>Leaving the room and going home.</summary>
        LeavingRoom,
        /// <summary>
        /// GoingHome is twenty-two, and Waiting and Dying follow at twenty-three and twenty-four.
        /// Inserting a phase renumbers those after it.
        /// </summary>
        GoingHome,

        /// <summary>Waiting.</summary>
        Waiting,

        /// <summary>A patient dying, or dead.</summary>
        Dying
    }
}
