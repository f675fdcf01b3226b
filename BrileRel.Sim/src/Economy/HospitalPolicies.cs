/*
 * Holds one hospital's policy thresholds in thousandths plus two on/off flags, changed through Set
 * and saved or loaded through Write and Read. Set clamps each value so that SendHome never exceeds
 * GuessCure and StopProcedure stays between 1000 and 2000. Read checks the same ranges and throws
 * when loaded data breaks them. Write and Read must keep the same field order.
 */
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Economy;

/// <summary>A hospital's policy settings, in thousandths.</summary>
public sealed class HospitalPolicies
{
    public const int DefaultSendHome = 100, DefaultGuessCure = 900, DefaultStopProcedure = 1000;
    public const int MaxStopProcedure = 2000, MaxFraction = 1000;

    /// <summary>
    /// The starting staff-room threshold is clamped into 0..1000; every other setting takes its
    /// default.
    /// </summary>
    public HospitalPolicies(int goToStaffRoom = 600)
    {
        GoToStaffRoom = Math.Clamp(goToStaffRoom, 0, MaxFraction);
    }

    public int SendHome { get; private set; } = DefaultSendHome;
    public int GuessCure { get; private set; } = DefaultGuessCure;
    public int StopProcedure { get; private set; } = DefaultStopProcedure;
    public int GoToStaffRoom { get; private set; }
    public bool StaffAllowedToMove { get; private set; } = true;
    public bool GrantWageIncrease { get; private set; }

    public void Set(PolicyKind kind, int value)
    {
        switch (kind)
        {
            // Each of these two bounds depends on the other threshold. With SendHome 100 and
            // GuessCure 900, setting SendHome to 950 stores 900. Any kind not listed leaves
            // everything unchanged.
            case PolicyKind.SendHome: SendHome = Math.Clamp(value, 0, GuessCure); break;
            case PolicyKind.GuessCure: GuessCure = Math.Clamp(value, SendHome, MaxFraction); break;
            case PolicyKind.StopProcedure: StopProcedure = Math.Clamp(value, MaxFraction, MaxStopProcedure); break;
            case PolicyKind.GoToStaffRoom: GoToStaffRoom = Math.Clamp(value, 0, MaxFraction); break;
            // Any nonzero value counts as true.
            case PolicyKind.StaffAllowedToMove: StaffAllowedToMove = value != 0; break;
            case PolicyKind.GrantWageIncrease: GrantWageIncrease = value != 0; break;
        }
    }

    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(SendHome);
        writer.WriteInt32(GuessCure);
        writer.WriteInt32(StopProcedure);
        writer.WriteInt32(GoToStaffRoom);
        writer.WriteBool(StaffAllowedToMove);
        writer.WriteBool(GrantWageIncrease);
    }

    internal static HospitalPolicies Read(SimReader reader)
    {
        // The initializer overwrites the constructor's value, so loaded values skip clamping and
        // are checked afterwards instead.
        var policies = new HospitalPolicies(0)
        {
            SendHome = reader.ReadInt32(), GuessCure = reader.ReadInt32(),
            StopProcedure = reader.ReadInt32(), GoToStaffRoom = reader.ReadInt32(),
            StaffAllowedToMove = reader.ReadBool(), GrantWageIncrease = reader.ReadBool(),
        };
        if (policies.SendHome < 0 || policies.SendHome > policies.GuessCure || policies.GuessCure > MaxFraction
            || policies.StopProcedure < MaxFraction || policies.StopProcedure > MaxStopProcedure
            || policies.GoToStaffRoom < 0 || policies.GoToStaffRoom > MaxFraction)
        {
            throw new InvalidDataException("Hospital policies are out of range.");
        }

        return policies;
    }
}
