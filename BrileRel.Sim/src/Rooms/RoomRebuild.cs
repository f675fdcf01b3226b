using BrileRel.Sim.Entities;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Rooms;

/// <summary>
/// Rebuild an <b>existing</b> room: close it now, sell every object for <b>cash</b>
/// (<see cref="Economy.TransactionKind.SellObject"/>) while banking each machine's state, and reopen
/// it in place later. The rebuild is kept in saves (layout version 102 adds the extras list).
/// Only reopening, or <see cref="Abandon"/>, ends it.
/// </summary>
public sealed class RoomRebuild
{
    private readonly List<(string ObjectType, int Strength, int TimesUsed, int TotalUsage)> _machines = new();
    private readonly List<string> _extras = new();

    internal RoomRebuild(string roomType, TileRect area)
    {
        RoomType = roomType;
        Area = area;
    }

    /// <summary>The closed room's type.</summary>
    public string RoomType { get; }

    /// <summary>The closed room's footprint.</summary>
    public TileRect Area { get; }

    /// <summary>
    /// The objects the closed room held beyond its type's needed objects, one entry per copy.
    /// </summary>
    public IReadOnlyList<string> ExtraObjects => _extras;

    /// <summary>The room being reopened; 0 while the plan is unbuilt.</summary>
    public int RoomId { get; internal set; }

    private const int MaxMachines = 1024;
    private const int MaxExtras = 4096;

    /// <summary>Close <paramref name="room"/> and sell its objects, recording the rebuild. Returns
    /// false, changing nothing, when the room is active or closing, crashed, unpaid, not
    /// <paramref name="player"/>'s, or someone is still inside.</summary>
    internal static bool Start(Simulation simulation, Room room, int player)
    {
        // Every check runs before any state changes, so a false return leaves money, objects and
        // any pending rebuild untouched. Despawning humanoids do not block the close.
        if (room.IsActive || room.IsClosing || !room.IsPaid || room.IsCrashed || player < 0
            || player >= simulation.Hospitals.Count || !RoomBuilder.IsOwnedBy(simulation.Map, room, player)
            || simulation.Entities.Any(e => e is Humanoid h && !h.IsDespawning && room.Area.Contains(h.Tile)))
            return false;

        var hospital = simulation.Hospitals[player];
        var rebuild = new RoomRebuild(room.RoomType, room.Area);
        // A pending rebuild of the same room type carries its banked machines and extras over.
        if (hospital.Rebuild is { RoomType: var typeBefore } inherited && typeBefore == room.RoomType)
        {
            rebuild._machines.AddRange(inherited._machines);
            rebuild._extras.AddRange(inherited._extras);
        }
        // Ordinal sorting makes the extras list come out in the same order whatever order the
        // entities are in.
        var sold = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var placed in simulation.Entities.OfType<RoomObject>().Where(o => o.RoomId == room.Id && !o.IsDestroyed).ToList())
        {
            sold[placed.ObjectType] = sold.GetValueOrDefault(placed.ObjectType) + 1;
            // Each copy sells for the player's current research cost of that object type.
            hospital.Receive(simulation.Hours, hospital.Research.ObjectCost(simulation.Rules, placed.ObjectType),
                Economy.TransactionKind.SellObject, placed.ObjectType);
            if (placed.Machine is { } state)
                rebuild._machines.Add((placed.ObjectType, state.Strength, state.TimesUsed, state.TotalUsage));
        }
        // One extra per sold copy beyond the room type's needed count of that object.
        var needed = simulation.Content.FindRoom(room.RoomType)?.NeededObjects;
        // For example, needing 1 bed and selling 3 adds two "bed" extras. If the room type is no
        // longer defined, every sold copy counts as an extra.
        foreach ((string objectType, int owned) in sold)
            for (int copy = needed?.GetValueOrDefault(objectType) ?? 0; copy < owned; copy++)
                rebuild._extras.Add(objectType);

        // The room is removed only after its objects were counted, priced and banked.
        RoomBuilder.Remove(simulation, room);
        // A pending rebuild of a different room type is replaced here, and its banked state is not
        // carried over.
        hospital.Rebuild = rebuild;
        return true;
    }

    /// <summary>Called after a build applied; binds a rebuild's plan to the rebuilding room it created.</summary>
    internal static void OnBuilt(Simulation simulation, Room room, int player)
    {
        if (player < 0 || player >= simulation.Hospitals.Count)
            return;
        var rebuild = simulation.Hospitals[player].Rebuild;
        // Only the first room of the same type built while the rebuild is unbound gets bound to
        // it.
        if (rebuild is { RoomId: 0 } && rebuild.RoomType == room.RoomType)
        {
            room.IsPaid = true;
            rebuild.RoomId = room.Id;
        }
    }

    /// <summary>Restore a just-placed machine's banked state. Objects without machine state never
    /// match; each entry matches at most one placement.</summary>
    internal static void OnMachinePlaced(Simulation simulation, RoomObject placed, int player)
    {
        if (placed.Machine is not { } state
            || player < 0 || player >= simulation.Hospitals.Count)
            return;
        var rebuild = simulation.Hospitals[player].Rebuild;
        if (rebuild is not { RoomId: not 0 } || rebuild.RoomId != placed.RoomId)
            return;
        // The first banked entry of that type is used and then removed. With two banked machines
        // of strength 5 and 8, the first placement gets 5 and the next gets 8.
        int index = rebuild._machines.FindIndex(m => m.ObjectType == placed.ObjectType);
        if (index < 0)
            return;
        var banked = rebuild._machines[index];
        rebuild._machines.RemoveAt(index);
        state.Strength = banked.Strength;
        state.TimesUsed = banked.TimesUsed;
        state.TotalUsage = banked.TotalUsage;
    }

    /// <summary>Account one placed extra in the room being rebuilt.</summary>
    internal static void OnExtraPlaced(Simulation simulation, int roomId, string objectType, int player)
    {
        if (roomId == 0 || player < 0 || player >= simulation.Hospitals.Count)
            return;
        var rebuild = simulation.Hospitals[player].Rebuild;
        if (rebuild is { RoomId: var bound } && bound == roomId)
            rebuild._extras.Remove(objectType);
    }

    /// <summary>The rebuilt room finished: the rebuild is behind us.</summary>
    internal static void OnRoomFinished(Simulation simulation, Room room, int player)
    {
        if (player < 0 || player >= simulation.Hospitals.Count)
            return;
        var hospital = simulation.Hospitals[player];
        if (hospital.Rebuild is { RoomId: var bound } && bound == room.Id)
            hospital.Rebuild = null;
    }

    /// <summary>Give up before anything was rebuilt: refund the room, reopen nothing.</summary>
    internal static void Abandon(Simulation simulation, int player)
    {
        if (player < 0 || player >= simulation.Hospitals.Count)
            return;
        var rebuild = simulation.Hospitals[player].Rebuild;
        // Once a room is bound (RoomId not 0), abandoning does nothing.
        if (rebuild is not { RoomId: 0 })
            return;
        simulation.Hospitals[player].Rebuild = null;
        ConstructionSite.Of(simulation, player)?.Unmark(simulation);
        // If the room type is no longer defined, the rebuild is still dropped, but no refund is
        // paid.
        if (simulation.Content.FindRoom(rebuild.RoomType) is { } definition)
            Economy.RoomPurchases.RefundPaidRoom(simulation, definition, player);
    }

    /// <summary>
    /// The field order must mirror Read. Extras come last so that a pre-102 read stops cleanly
    /// before them.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteString(RoomType);
        writer.WriteInt32(Area.X);
        writer.WriteInt32(Area.Y);
        writer.WriteInt32(Area.Width);
        writer.WriteInt32(Area.Height);
        writer.WriteInt32(RoomId);
        writer.WriteInt32(_machines.Count);
        foreach (var (objectType, strength, timesUsed, totalUsage) in _machines)
        {
            writer.WriteString(objectType);
            writer.WriteInt32(strength);
            writer.WriteInt32(timesUsed);
            writer.WriteInt32(totalUsage);
        }
        writer.WriteInt32(_extras.Count);
        foreach (string item in _extras)
            writer.WriteString(item);
    }

    internal static RoomRebuild Read(SimReader reader)
    {
        var rebuild = new RoomRebuild(reader.ReadString(256), new TileRect(reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadInt32())) { RoomId = reader.ReadInt32() };
        // Counts above MaxMachines and MaxExtras are refused on read.
        int machines = reader.ReadCount(MaxMachines);
        for (int i = 0; i < machines; i++)
            rebuild._machines.Add((reader.ReadString(256), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()));
        // The extras list joined the layout in v102 only — an older save resumes without it.
        int extras = reader.Version is >= 102 or 0 ? reader.ReadCount(MaxExtras) : 0;
        for (int i = 0; i < extras; i++)
            rebuild._extras.Add(reader.ReadString(256));
        return rebuild;
    }
}
