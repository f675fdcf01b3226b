namespace BrileRel.Sim.Objects
{
    /// <summary>
    /// Why placing an item at a spot was refused.
    /// </summary>
    public enum ObjectPlacementProblem
    {
        /// <summary>
        /// None is zero, meaning no problem. Unlike most kinds here, the underlying type is int,
        /// not byte.
        /// </summary>
        None,
        UnknownObject,
        NoSuchOrientation,
        OutsideMap,
        NotAllowedHere,
        NotOwned,
        Blocked,
        WouldBlockAccess,
        NeedsWall
    }
}
