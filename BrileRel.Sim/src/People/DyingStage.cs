namespace BrileRel.Sim.People
{
    /// <summary>Which stage of dying a patient is in, or none.</summary>
    public enum DyingStage : byte
    {
        /// <summary>
        /// None is zero, meaning a patient who is not dying.
        /// </summary>
        None,
        SteppingAside,
        Falling,
        Extra,
        Rising,
        Wings,
        Hands,
        Flying,
        OnGround,
        AwaitingRise,
        RisingToHell,
        WalkingToHole,
        FallingIn
    }
}
