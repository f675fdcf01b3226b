namespace BrileRel.Sim.Rooms;

/// <summary>
/// Why a room plan can't be built; <see cref="None"/> when it can.
/// </summary>
public enum RoomPlanProblem : byte
{
    None,
    UnknownRoomType,
    OutsideMap,
    NotOwned,
    NotBuildable,
    OverlapsRoom,
    TooSmall,
    WallInside,
    BlocksOffParts,
    DoorInWall,
    DoorInCorner,
    DoorNotOnPerimeter,
    DoorBlocked,
    WindowInWall,
    WindowInCorner,
    WindowNotOnPerimeter,
    WindowOnDoor,
    TooManyWindows,
    NoWindows,
}
