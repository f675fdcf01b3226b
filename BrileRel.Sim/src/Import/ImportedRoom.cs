/*
 * Record of one imported room: its type, tile area, door and an optional queue limit.
 */
using BrileRel.Sim.Rooms;

namespace BrileRel.Sim.Import;

public sealed record ImportedRoom(
    string RoomType,
    TileRect Area,
    DoorPlacement Door,
    int? MaxQueue = null);
