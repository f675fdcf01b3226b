namespace BrileRel.Sim.Import
{
    /// <summary>The stage an emergency has reached.</summary>
    public enum ImportedEmergencyStage : byte
    {
        /// <summary>
        /// Stages run from zero in order, with WaitingForHelicopter as the default.
        /// </summary>
        WaitingForHelicopter,
        HelicopterOnWay,
        UnderWay,
        TimeUp,
        Result,
    }
}
