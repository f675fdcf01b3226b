namespace BrileRel.Sim.People
{
    /// <summary>What a patient does after a room.</summary>
    internal enum AfterRoom : byte
    {
        /// <summary>
        /// GoHome is zero, the default.
        /// </summary>
        GoHome,
        SeekRoom,
        Die,
        AfterToilets,
        ToiletsAgain
    }
}
