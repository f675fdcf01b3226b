/*
 * Encodes a RoomPlan as room type, area X, Y, width and height, the door edge, then a window count
 * and that many edges. Read consumes fields in exactly Write's order, so any change must be made
 * to both.
 */
using BrileRel.Sim.Entities;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Rooms;

/// <summary>Wire codec for a <see cref="RoomPlan"/>.</summary>
internal static class RoomPlanSerializer
{
    public static RoomPlan Read(SimReader reader)
    {
        string roomType = reader.ReadString(256);
        // C# evaluates arguments left to right, so the four integers fill X, Y, Width and Height
        // in the order Write emitted them.
        var area = new TileRect(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        var door = ReadEdge(reader);
        // The count read here sizes the array before its edges are read, with RoomPlan.MaxWindows
        // passed as the limit.
        var windows = new DoorPlacement[reader.ReadCount(RoomPlan.MaxWindows)];
        for (int i = 0; i < windows.Length; i++)
            windows[i] = ReadEdge(reader);
        return new RoomPlan(roomType, area, door, windows);
    }

    public static void Write(SimWriter writer, RoomPlan plan)
    {
        writer.WriteString(plan.RoomType);
        writer.WriteInt32(plan.Area.X);
        writer.WriteInt32(plan.Area.Y);
        writer.WriteInt32(plan.Area.Width);
        writer.WriteInt32(plan.Area.Height);
        WriteEdge(writer, plan.Door);
        writer.WriteInt32(plan.WindowList.Count);
        foreach (var edge in plan.WindowList)
            WriteEdge(writer, edge);
    }

    /// <summary>
    /// Each edge is a tile followed by one orientation byte, the same layout WriteEdge produces.
    /// </summary>
    private static DoorPlacement ReadEdge(SimReader reader)
        => new(reader.ReadTile(), (EdgeOrientation)reader.ReadByte());

    private static void WriteEdge(SimWriter writer, DoorPlacement edge)
    {
        writer.WriteTile(edge.Tile);
        writer.WriteByte((byte)edge.Edge);
    }
}
