namespace BrileRel.Sim.Entities
{
    /// <summary>Which of the eight entity classes an entity is, so the store can reject a handle of the wrong class.</summary>
    public enum EntityKind : byte
    {
        /// <summary>
        /// Numbering starts at one, so zero names no entity class.
        /// </summary>
        Humanoid = 1,
        EntranceDoor = 2,
        Room = 3,
        RoomDoor = 4,
        RoomObject = 5,
        ConstructionSite = 6,
        Litter = 7,
        Rat = 8,
    }
}
