namespace BrileRel.Sim.People
{
    /// <summary>What a handyman is doing.</summary>
    public enum HandymanPhase : byte
    {
        /// <summary>
        /// Meandering is zero, the default.
        /// </summary>
        Meandering,
        WalkingToLitter,
        Sweeping,

        /// <summary>Walks over to a plant.</summary>
        WalkingToPlant,

        /// <summary>Waters a plant.</summary>
        Watering,
        /// <summary>
        /// LeavingRoom is five, between the watering and the machine phases.
        /// </summary>
        LeavingRoom,

        /// <summary>Walks to a machine.</summary>
        WalkingToMachine,

        /// <summary>Waits to start a repair.</summary>
        WaitingToRepair,

        /// <summary>Repairs a machine.</summary>
        Repairing,

        /// <summary>On the way to a repair.</summary>
        GoingToRepair
    }
}
