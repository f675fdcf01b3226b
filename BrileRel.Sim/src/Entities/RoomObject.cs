using BrileRel.Sim.Maps;

namespace BrileRel.Sim.Entities;
using System;
using BrileRel.Sim.Objects;
using BrileRel.Sim.People;
using BrileRel.Sim.Serialization;

/// <summary>
/// A placed object in a room. Each optional state is saved as a presence flag followed by its data
/// when present.
/// </summary>
public sealed class RoomObject : Entity
{
    /// <summary>Binds a placed object type instance to its room, position and direction.</summary>
    public RoomObject(int id, string objectType, TilePosition tile, Direction orientation, int roomId)
        : base(id)
    {
        this.ObjectType = objectType;
        this.Tile = tile;
        this.Orientation = orientation;
        this.RoomId = roomId;
    }

    /// <inheritdoc/>
    public override EntityKind Kind => EntityKind.RoomObject;
    /// <summary>The placed object type's name.</summary>
    public string ObjectType { get; }
    /// <summary>The object's tile.</summary>
    public TilePosition Tile { get; }
    /// <summary>The object's direction.</summary>
    public Direction Orientation { get; }
    /// <summary>The id of the <see cref="Room"/> the object is built in.</summary>
    public int RoomId { get; }
    /// <summary>The reception desk's state; null on an ordinary object.</summary>
    public ReceptionDeskState? Desk { get; internal set; }
    /// <summary>The id of the clothes hung on this object; null while none are hung.</summary>
    public byte? HangingClothes { get; internal set; }
    /// <summary>The plant's state; null on an object that is not a plant.</summary>
    public PlantState? Plant { get; internal set; }
    /// <summary>Whether the object has been destroyed.</summary>
    public bool IsDestroyed { get; internal set; }
    /// <summary>The machine's state; null on an object that is not a machine.</summary>
    public MachineState? Machine { get; internal set; }
    /// <summary>The money paid for this object; null when it was not bought.</summary>
    public int? PurchasePrice { get; internal set; }
    /// <inheritdoc/>
    public override void Update(Simulation simulation)
    {
        // Only reception desks do per-tick work.
        if (this.Desk is not null) ReceptionDesks.Update(simulation, this);
    }
    /// <inheritdoc/>
    protected override void WriteState(SimWriter writer)
    {
        // The field order must match ReadState; each optional state is a flag, then its data.
        writer.WriteString(this.ObjectType); writer.WriteTile(this.Tile);
        writer.WriteByte((byte)this.Orientation); writer.WriteInt32(this.RoomId);
        writer.WriteBool(this.Desk is not null); this.Desk?.Write(writer);
        writer.WriteBool(this.HangingClothes is not null);
        if (this.HangingClothes is { } hanging) writer.WriteByte(hanging);
        writer.WriteBool(this.Plant is not null); this.Plant?.Write(writer);
        writer.WriteBool(this.Machine is not null); this.Machine?.Write(writer);
        writer.WriteBool(this.PurchasePrice is not null);
        if (this.PurchasePrice is { } price) writer.WriteInt32(price);
    }
    internal static RoomObject ReadState(int id, SimReader reader)
    {
        var objectType = reader.ReadString(256); var tile = reader.ReadTile();
        var orientation = (Direction)reader.ReadByte(); var roomId = reader.ReadInt32();
        // The optional states are read in a fixed order: desk, hanging clothes, plant, machine,
        // price.
        var desk = reader.ReadBool() ? ReceptionDeskState.Read(reader) : null;
        byte? hanging = reader.ReadBool() ? reader.ReadByte() : null;
        var plant = reader.ReadBool() ? PlantState.Read(reader) : null;
        // Machine state exists only in version 68 and later, or version 0. For older saves no flag
        // is read and the result is null.
        var machine = reader.Version is >= 68 or 0 && reader.ReadBool() ? MachineState.Read(reader) : null;
        // The purchase price exists only in version 109 and later, or version 0. For older saves
        // no flag is read and the price stays null.
        var price = reader.Version is >= 109 or 0 && reader.ReadBool() ? reader.ReadInt32() : (int?)null;
        return new RoomObject(id, objectType, tile, orientation, roomId)
        {
            Desk = desk,
            HangingClothes = hanging,
            Plant = plant,
            Machine = machine,
            PurchasePrice = price,
        };
    }
}
