namespace BrileRel.Sim.People;

using BrileRel.Sim.Serialization;

public sealed partial class MultiObjectUse
{
    /// <summary>
    /// Writes the newest layout, in the order Read takes it: the eight fixed fields, the extra
    /// rounds, the invisible range behind its flag, then the four cardiogram fields.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(ObjectId);
        writer.WriteInt32(UseWithId);
        writer.WriteInt32(Phase);
        writer.WriteInt32(Timer);
        writer.WriteInt32(Variant);
        writer.WriteInt32(UseLayer3);
        writer.WriteByte(OldLayer3);
        writer.WriteByte(OldLayer3UseWith);
        writer.WriteInt32(InUseRounds);
        writer.WriteBool(InvisiblePhases is not null);
        if (InvisiblePhases is var (start, end))
        {
            writer.WriteInt32(start);
            writer.WriteInt32(end);
        }

        writer.WriteBool(IsCardiogram);
        writer.WriteInt32(CardioTimer);
        writer.WriteInt32(CardioSpell);
        writer.WriteInt32(CardioSpeed);
    }
}
