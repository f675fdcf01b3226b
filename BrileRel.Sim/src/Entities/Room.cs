using BrileRel.Sim.Maps;
using BrileRel.Sim.Rooms;

namespace BrileRel.Sim.Entities;
using System;
using System.Collections.Generic;
using BrileRel.Sim.People;
using BrileRel.Sim.Serialization;

/// <summary>The floor state remembered for one tile of a built room before its annex floor was applied.</summary>
/// <param name="Floor">The previous in-file floor frame.</param>
/// <param name="Flags">The previous pathability and building permissions.</param>
public readonly record struct OriginalTile(ushort Floor, TileFlags Flags);

/// <summary>
/// One built room instance. It remembers one OriginalTile per footprint tile, in row-major order.
/// </summary>
public sealed class Room : Entity
{
    /// <summary>The pathability and building flags that can be restored from a room's original tiles.</summary>
    public const TileFlags RestorableFlags = TileFlags.Passable | TileFlags.Buildable | TileFlags.BuildableNorth | TileFlags.BuildableEast | TileFlags.BuildableSouth | TileFlags.BuildableWest;
    private const int MaxSide = 1024;
    /// <summary>Binds one built room instance to the area its footprint occupies.</summary>
    /// <param name="id">The simulation entity id.</param>
    /// <param name="roomType">The placed room type's name.</param>
    /// <param name="area">The room's footprint.</param>
    public Room(int id, string roomType, TileRect area, IReadOnlyList<OriginalTile> originalTiles)
        : base(id)
    {
        // A 3 by 4 area needs exactly 12 original tiles.
        if (originalTiles.Count != area.Width * area.Height) throw new ArgumentException("There must be one original tile per tile of the area.", nameof(originalTiles));
        this.RoomType = roomType;
        this.Area = area;
        this.OriginalTiles = originalTiles;
    }

    /// <inheritdoc/>
    public override EntityKind Kind => EntityKind.Room;
    /// <summary>The placed room type's name.</summary>
    public string RoomType { get; }
    /// <summary>The tile footprint of this room instance.</summary>
    public TileRect Area { get; }
    /// <summary>The built door annex, if this room type has one.</summary>
    public int DoorId { get; internal set; }
    /// <summary>Whether the room is open and treating visits.</summary>
    public bool IsActive { get; internal set; }
    /// <summary>Whether the room is closing.</summary>
    public bool IsClosing { get; internal set; }
    /// <summary>Whether the room has crashed.</summary>
    public bool IsCrashed { get; internal set; }
    /// <summary>Whether the most recent build or reactivation was paid for.</summary>
    public bool IsPaid { get; internal set; }
    /// <summary>The floor and flags this room's footprint had before its annex floor was applied, in row-major order matching
    /// <see cref="Area"/>.</summary>
    public IReadOnlyList<OriginalTile> OriginalTiles { get; }
    /// <summary>Whether the door's own map tile was buildable before the annex floor was applied.</summary>
    public bool DoorOutsideWasBuildable { get; internal set; }

    /// <summary>The remembered floor and flags of the tile at <paramref name="tile"/>; only defined for a tile inside <see cref="Area"/>.</summary>
    public OriginalTile OriginalTileAt(TilePosition tile) => this.OriginalTiles[((tile.Y - this.Area.Y) * this.Area.Width) + (tile.X - this.Area.X)];
    /// <summary>The door's queue, if one has been built.</summary>
    public HumanoidQueue? DoorQueue { get; internal set; }
    /// <summary>The id of the room's staff entity.</summary>
    public int StaffId { get; internal set; }
    /// <summary>Whether the staff member is present in the room.</summary>
    public bool StaffPresent { get; internal set; }
    /// <summary>The patient currently being treated, if any.</summary>
    public int PatientId { get; internal set; }
    /// <summary>The number of treatment visits left before the room demands maintenance.</summary>
    public int MaxTimes { get; internal set; }
    /// <inheritdoc/>
    public override void Update(Simulation simulation)
    {
        // Active takes precedence, so a room flagged both active and closing runs only the active
        // visits.
        if (this.IsActive) RoomVisits.Update(simulation, this);
        else if (this.IsClosing) RoomVisits.UpdateClosing(simulation, this);
    }
    internal static Room ReadState(int id, SimReader reader)
    {
        var type = reader.ReadString(256);
        // Width and height are capped at MaxSide, so the tile array below holds at most 1024 ×
        // 1024 entries. X and Y are not bounded.
        var area = new TileRect(reader.ReadInt32(), reader.ReadInt32(), reader.ReadCount(MaxSide), reader.ReadCount(MaxSide));
        var door = reader.ReadInt32(); var active = reader.ReadBool(); var wasBuildable = reader.ReadBool();
        var originalTiles = new OriginalTile[area.Width * area.Height];
        for (var index = 0; index < originalTiles.Length; index++)
            originalTiles[index] = new(reader.ReadUInt16(), (TileFlags)reader.ReadUInt32());
        // Object initializer assignments run in order, which keeps these reads in the written
        // order. Saves before version 59 hold no paid or closing flags: paid copies the active
        // flag, and closing is false because && skips the read.
        var room = new Room(id, type, area, originalTiles) { DoorId = door, IsActive = active, DoorOutsideWasBuildable = wasBuildable,
            DoorQueue = reader.ReadBool() ? HumanoidQueue.Read(reader) : null, StaffId = reader.ReadInt32(), StaffPresent = reader.ReadBool(),
            PatientId = reader.ReadInt32(), MaxTimes = reader.ReadInt32(), IsPaid = reader.Version >= 59 ? reader.ReadBool() : active,
            IsClosing = reader.Version >= 59 && reader.ReadBool() };
        // The crashed flag is read only for version 68 and later, or version 0; otherwise && skips
        // the read and the flag stays false.
        room.IsCrashed = reader.Version is >= 68 or 0 && reader.ReadBool();
        return room;
    }
    /// <inheritdoc/>
    protected override void WriteState(SimWriter writer)
    {
        // This always writes the newest layout, and the order must match ReadState field for
        // field.
        writer.WriteString(this.RoomType);
        writer.WriteInt32(this.Area.X);
        writer.WriteInt32(this.Area.Y);
        writer.WriteInt32(this.Area.Width);
        writer.WriteInt32(this.Area.Height);
        writer.WriteInt32(this.DoorId);
        writer.WriteBool(this.IsActive);
        writer.WriteBool(this.DoorOutsideWasBuildable);
        // Each remembered tile is written as a 16-bit floor followed by 32-bit flags.
        foreach (var original in this.OriginalTiles)
        {
            writer.WriteUInt16(original.Floor);
            writer.WriteUInt32((uint)original.Flags);
        }
        writer.WriteBool(this.DoorQueue is not null);
        this.DoorQueue?.Write(writer);
        writer.WriteInt32(this.StaffId);
        writer.WriteBool(this.StaffPresent);
        writer.WriteInt32(this.PatientId);
        writer.WriteInt32(this.MaxTimes);
        writer.WriteBool(this.IsPaid);
        writer.WriteBool(this.IsClosing);
        writer.WriteBool(this.IsCrashed);
    }
}
