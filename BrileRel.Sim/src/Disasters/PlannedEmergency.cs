using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Disasters;

/// <summary>
/// An emergency the level schedules, in its slot <see cref="Index"/>: between the start and the end
/// month, <see cref="Min"/> to <see cref="Max"/> victims of the illness with that expertise id, a
/// win when <see cref="PercWin"/> percent are cured, and <see cref="Bonus"/> paid per cured victim.
/// </summary>
public readonly record struct PlannedEmergency(
    int Index, int StartMonth, int EndMonth, int Min, int Max, int Illness, int PercWin, int Bonus)
{
    /// <summary>Reads the fields in the order <see cref="Write"/> puts them down.</summary>
    internal static PlannedEmergency Read(SimReader reader) => new(
        reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
        reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());

    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(Index);
        writer.WriteInt32(StartMonth);
        writer.WriteInt32(EndMonth);
        writer.WriteInt32(Min);
        writer.WriteInt32(Max);
        writer.WriteInt32(Illness);
        writer.WriteInt32(PercWin);
        writer.WriteInt32(Bonus);
    }
}
