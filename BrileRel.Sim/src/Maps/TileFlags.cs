namespace BrileRel.Sim.Maps
{
    /// <summary>
    /// The tile flags as a bit set, one bit each, plus the compound set of all four travel directions.
    /// </summary>
    [System.Flags]
    public enum TileFlags : uint
    {
        /// <summary>
        /// Bits zero to twenty-two are used, leaving the top nine of the thirty-two free. The tall,
        /// door and blocked bits exist only for the north and west edges. CanTravelAll is bits
        /// seven to ten, 0x780. Masking a tile's flags with it gives non-zero when any one
        /// direction is open, not only when all four are.
        /// </summary>
        None = 0,

        /// <summary>Tile can be walked across.</summary>
        Passable = 1u << 0,

        /// <summary>Tile belongs to the hospital.</summary>
        Hospital = 1u << 1,

        /// <summary>Tile can be built on.</summary>
        Buildable = 1u << 2,

        /// <summary>The north side can be built on.</summary>
        BuildableNorth = 1u << 3,

        /// <summary>The east side can be built on.</summary>
        BuildableEast = 1u << 4,

        /// <summary>The south side can be built on.</summary>
        BuildableSouth = 1u << 5,

        /// <summary>The west side can be built on.</summary>
        BuildableWest = 1u << 6,

        /// <summary>Travel is permitted across the north edge.</summary>
        CanTravelNorth = 1u << 7,

        /// <summary>Travel is permitted across the east edge.</summary>
        CanTravelEast = 1u << 8,

        /// <summary>Travel is permitted across the south edge.</summary>
        CanTravelSouth = 1u << 9,

        /// <summary>Travel is permitted across the west edge.</summary>
        CanTravelWest = 1u << 10,

        /// <summary>Something tall on the north edge.</summary>
        TallNorth = 1u << 11,

        /// <summary>Something tall on the west edge.</summary>
        TallWest = 1u << 12,

        /// <summary>Full shadow over the tile.</summary>
        ShadowFull = 1u << 13,

        /// <summary>Half shadow over the tile.</summary>
        ShadowHalf = 1u << 14,

        /// <summary>Shadow cast by a wall.</summary>
        ShadowWall = 1u << 15,

        /// <summary>The tile is inside a room.</summary>
        Room = 1u << 16,

        /// <summary>A door is on the north side of the tile.</summary>
        DoorNorth = 1u << 17,

        /// <summary>A door is on the west side of the tile.</summary>
        DoorWest = 1u << 18,

        /// <summary>Humanoids should not idle on this tile.</summary>
        DoNotIdle = 1u << 19,

        /// <summary>Humanoids should avoid this tile.</summary>
        AvoidTile = 1u << 20,

        /// <summary>The north edge is blocked.</summary>
        BlockedNorth = 1u << 21,

        /// <summary>The west edge is blocked.</summary>
        BlockedWest = 1u << 22,

        /// <summary>The bits that mean the tile has an open edge at all.</summary>
        CanTravelAll = CanTravelNorth | CanTravelEast | CanTravelSouth | CanTravelWest,
    }
}
