using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Staff;

/// <summary>
/// One member of the starting staff.
/// </summary>
/// <param name="Class">The member's staff class.</param>
/// <param name="Skill">The member's starting skill, from <c>0</c> to <c>1000</c>.</param>
/// <param name="Psychiatrist">Whether the member is a psychiatrist.</param>
/// <param name="Surgeon">Whether the member is a surgeon.</param>
/// <param name="Researcher">Whether the member is a researcher.</param>
public sealed record StartingStaff(
    StaffClass Class,
    int Skill,
    bool Psychiatrist = false,
    bool Surgeon = false,
    bool Researcher = false)
{
    /// <summary>
    /// Fields are written in the same order that Read consumes them, so reordering either method
    /// breaks saved games.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteByte((byte)Class);
        writer.WriteInt32(Skill);
        writer.WriteBool(Psychiatrist);
        writer.WriteBool(Surgeon);
        writer.WriteBool(Researcher);
    }

    internal static StartingStaff Read(SimReader reader)
    {
        var staff = new StartingStaff(
            (StaffClass)reader.ReadByte(),
            reader.ReadInt32(),
            reader.ReadBool(),
            reader.ReadBool(),
            reader.ReadBool());
        // Saved data is checked for a defined class and a skill within 0 to 1000, the same skill
        // range the StaffRules constructor enforces. A failure is reported as bad data rather than
        // as a bad argument.
        if (!Enum.IsDefined(staff.Class) || staff.Skill is < 0 or > 1000)
        {
            throw new InvalidDataException($"Bad starting staff {staff}.");
        }

        return staff;
    }
}
