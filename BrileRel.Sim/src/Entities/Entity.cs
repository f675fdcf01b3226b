/*
 * Gives every simulated entity an id, a per-tick Update hook and one binary layout. Write emits a
 * kind byte, the id, then the subclass's own state. Read reads the byte and id back and switches
 * on the kind to the matching subclass's ReadState, which reads the rest. An unrecognised kind
 * byte throws InvalidDataException.
 */
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Entities;

public abstract class Entity
{
    protected Entity(int id)
    {
        Id = id;
    }

    public int Id { get; }

    public abstract EntityKind Kind { get; }

    public void Write(SimWriter writer)
    {
        writer.WriteByte((byte)Kind);
        writer.WriteInt32(Id);
        WriteState(writer);
    }

    public static Entity Read(SimReader reader)
    {
        var kind = (EntityKind)reader.ReadByte();
        var id = reader.ReadInt32();
        // Each ReadState must read its fields in exactly the order its WriteState wrote them, or
        // every later entity in the stream is misread.
        return kind switch
        {
            EntityKind.Humanoid => Humanoid.ReadState(id, reader),
            EntityKind.EntranceDoor => EntranceDoor.ReadState(id, reader),
            EntityKind.Room => Room.ReadState(id, reader),
            EntityKind.RoomDoor => RoomDoor.ReadState(id, reader),
            EntityKind.RoomObject => RoomObject.ReadState(id, reader),
            EntityKind.ConstructionSite => Rooms.ConstructionSite.ReadState(id, reader),
            EntityKind.Litter => Litter.ReadState(id, reader),
            EntityKind.Rat => Rat.ReadState(id, reader),
            _ => throw new InvalidDataException($"Unknown entity kind {(byte)kind}.")
        };
    }

    public abstract void Update(Simulation simulation);

    protected abstract void WriteState(SimWriter writer);
}
