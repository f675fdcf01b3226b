namespace BrileRel.Sim.Definitions
{
    /// <summary>
    /// The flags of one footprint grid entry, one bit each.
    /// </summary>
    [System.Flags]
    public enum FootprintFlags : byte
    {
        /// <summary>No special treatment.</summary>
        None = 0,

        /// <summary>The grid cell is complete.</summary>
        CompleteCell = 0x01,

        /// <summary>The cell's position is used.</summary>
        UsePosition = 0x02,

        /// <summary>This cell needs a north side.</summary>
        NeedNorthSide = 0x04,

        /// <summary>This cell needs an east side.</summary>
        NeedEastSide = 0x08,

        /// <summary>This cell needs a south side.</summary>
        NeedSouthSide = 0x10,

        /// <summary>This cell needs a west side.</summary>
        NeedWestSide = 0x20,

        /// <summary>The cell may be shared.</summary>
        Shareable = 0x40,

        /// <summary>The cell is used from one side only.</summary>
        OnlySide = 0x80
    }
}
