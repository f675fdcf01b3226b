using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Staff;

/// <summary>
/// What it takes to be promoted and how staff come to feel about
/// what they are paid.
/// </summary>
public sealed record EmploymentRules(
    int PromoDoc, int PromoCon, int ResignMax,
    int Happy, int Unhappy,
    int SalaryTooLow, int SalaryTooHigh)
{
    /// <summary>
    /// The shipped values: six months to become a doctor, twelve to be
    /// made a consultant, and 150 points of discontent before a member
    /// asks for a rise.
    /// </summary>
    public static EmploymentRules Default { get; } = new(
        PromoDoc: 6, PromoCon: 12, ResignMax: 150,
        Happy: 75, Unhappy: 50, SalaryTooLow: -10, SalaryTooHigh: 20);

    internal void Write(SimWriter writer)
    {
        // Saves hold these seven values untagged, in exactly this order. Read takes them back by
        // position, so any reorder, insertion or removal breaks existing saves.
        writer.WriteInt32(PromoDoc);
        writer.WriteInt32(PromoCon);
        writer.WriteInt32(ResignMax);
        writer.WriteInt32(Happy);
        writer.WriteInt32(Unhappy);
        writer.WriteInt32(SalaryTooLow);
        writer.WriteInt32(SalaryTooHigh);
    }

    /// <summary>
    /// Arguments evaluate left to right, so each read fills the parameter in the position Write
    /// used.
    /// </summary>
    internal static EmploymentRules Read(SimReader reader) => new(
        reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
        reader.ReadInt32(), reader.ReadInt32(),
        reader.ReadInt32(), reader.ReadInt32());
}
