/*
 * Holds the seven integer training constants with their defaults, plus a threshold lookup by
 * specialism, and stores them as seven 32-bit integers. Write and Read use the same field order.
 */
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Staff;

/// <summary>The gameplay constants that govern training.</summary>
public sealed record TrainingRules(
    int Rate,
    int SurgeonThreshold,
    int PsychiatristThreshold,
    int ResearcherThreshold,
    int ProjectorValue,
    int SkeletonValue,
    int BookcaseValue)
{
    public static TrainingRules Default { get; } = new(40, 150, 150, 150, 10, 15, 20);

    /// <summary>
    /// Any specialism other than Surgeon or Psychiatrist gets the researcher threshold.
    /// </summary>
    public int Threshold(Specialism specialism) => specialism switch
    {
        Specialism.Surgeon => SurgeonThreshold,
        Specialism.Psychiatrist => PsychiatristThreshold,
        _ => ResearcherThreshold,
    };

    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(Rate);
        writer.WriteInt32(SurgeonThreshold);
        writer.WriteInt32(PsychiatristThreshold);
        writer.WriteInt32(ResearcherThreshold);
        writer.WriteInt32(ProjectorValue);
        writer.WriteInt32(SkeletonValue);
        writer.WriteInt32(BookcaseValue);
    }

    /// <summary>
    /// C# evaluates arguments left to right, so these reads follow the order Write used.
    /// </summary>
    internal static TrainingRules Read(SimReader reader) =>
        new(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
}
