namespace BrileRel.Sim.Economy;

/// <summary>
///     A hospital's network mission: the row it is working on, its deadline,
///     and which rows it has already been given.
/// </summary>
public sealed class NetMission
{
    /// <summary>Network missions are judged and handed out every quarter.</summary>
    public const int QuarterMonths = 3;

    /// <summary>The row being worked on, or nothing while the hospital has none.</summary>
    public NetMissionRule? Current { get; private set; }

    /// <summary>The month of play the mission is judged at.</summary>
    public int Deadline { get; private set; }

    /// <summary>Whether the hospital has made the asked-for event happen.</summary>
    public bool Done { get; private set; }

    /// <summary>The cures when the mission was given, for the missions that measure cures achieved.</summary>
    public int CuredAtStart { get; private set; }

    /// <summary>One bit per row, set once the row has been given.</summary>
    public int GivenRows { get; private set; }

    /// <summary>
    /// This is clamped at 0 once the deadline has gone by. For example, deadline 9 at month 11
    /// gives 0, not -2.
    /// </summary>
    public int MonthsLeft(int monthsPassed) => Math.Max(0, Deadline - monthsPassed);

    /// <summary>
    ///     Reports an event the running game saw; it counts only when it is the
    ///     criterion of the current mission.
    /// </summary>
    internal void Happened(NetCriterion criterion)
    {
        // Events for another criterion, or while no mission is held, are dropped. Done stays set
        // until Give resets it.
        if (Current is { } mission && mission.Criterion == criterion)
        {
            Done = true;
        }
    }

    /// <summary>
    ///     The network month end: at each quarter, judges every mission whose
    ///     deadline has come and gives new ones to hospitals without one.
    /// </summary>
    internal static void OnEndMonth(Simulation simulation, int month)
    {
        // The list is taken once, so the judging and giving loops see the same hospitals.
        var held = simulation.HeldHospitals.ToList();

        // A quarter, and at least two hospitals to compare.
        if (month % QuarterMonths != 0
            || held.Count + StandIns(simulation).Count() < 2
            || simulation.Rules.NetMissions.Count == 0)
        {
            return;
        }

        // This is indexed by Player. Hospitals not held, without a mission, or short of their
        // deadline stay null ("not judged").
        var passed = new bool?[simulation.Hospitals.Count];
        NetMissionRule? judged = null;
        foreach (var hospital in held)
        {
            if (hospital.NetMission.Current is not { } mission || month < hospital.NetMission.Deadline)
            {
                continue;
            }

            passed[hospital.Player] = Passed(simulation, hospital, mission);
            // Only the first judged hospital's row is kept for the result, even when others were
            // judged on different rows.
            judged ??= mission;
        }

        // Judged missions are cleared first, so a judged hospital and one that never had a mission
        // both get a row this quarter. If Give finds no eligible row, Current stays null and is
        // tried again next quarter.
        foreach (var hospital in held)
        {
            if (passed[hospital.Player] is not null)
            {
                hospital.NetMission.Current = null;
            }

            if (hospital.NetMission.Current is null)
            {
                hospital.NetMission.Give(simulation.Rules.NetMissions,
                    month, hospital.Cured);
            }
        }

        // When nobody was judged, the previous quarter's result is kept.
        if (judged is { } taken)
        {
            simulation.LastNetMission = new NetMissionResult(taken.Index, taken.Criterion, month, passed);
        }
    }

    /// <summary>Whether the hospital meets the mission's criterion.</summary>
    internal static bool Passed(Simulation simulation, Hospital hospital, NetMissionRule mission)
    {
        // The hospital itself is left out, so it is only compared with others.
        var rivals = simulation.HeldHospitals
            .Where(other => other.Player != hospital.Player)
            .ToList();
        var competitors = StandIns(simulation).ToList();

        return mission.Criterion switch
        {
            NetCriterion.Emergency or NetCriterion.Vip or NetCriterion.BuyPlot
                => hospital.NetMission.Done,
            NetCriterion.Cures
                => hospital.Cured - hospital.NetMission.CuredAtStart >= mission.Value,
            NetCriterion.Money
                => hospital.Balance - hospital.Loan >= mission.Value,
            NetCriterion.Value
                => hospital.Value >= mission.Value,
            NetCriterion.Reputation
                => hospital.Reputation >= mission.Value,
            NetCriterion.NotLowestReputation
                => rivals.Count + competitors.Count == 0
                    || rivals.Any(other => hospital.Reputation >= other.Reputation)
                    || competitors.Any(other => hospital.Reputation >= other.Reputation),
            NetCriterion.NotLowestMoney
                => rivals.Count + competitors.Count == 0
                    || rivals.Any(other => hospital.Balance - hospital.Loan >= other.Balance - other.Loan)
                    || competitors.Any(other => hospital.Balance - hospital.Loan >= other.Balance),
            _ => true,
        };
    }

    /// <summary>The competitors that sit in a seat.</summary>
    private static IEnumerable<CompetitorHospital> StandIns(Simulation simulation)
        => simulation.Competitors.Where(competitor => competitor.Seat >= 0);

    /// <summary>
    ///     Gives the first row not yet given whose month has come round.
    /// </summary>
    private void Give(
        IReadOnlyList<NetMissionRule> rows,
        int month,
        int cured)
    {
        // Rows are tried in list order, not Index order, and the first eligible row wins.
        foreach (var row in rows)
        {
            // The shift binds tighter than &, so this tests GivenRows & (1 << Index).
            if ((GivenRows & 1 << row.Index) != 0 || row.Month > month)
            {
                continue;
            }

            GivenRows |= 1 << row.Index;
            Current = row;
            // Judging happens only at quarters, so a row given at month 6 with TimeToDo 4 has
            // deadline 10 and is judged at month 12.
            Deadline = month + row.TimeToDo;
            // This is reset so an event reported under the previous mission cannot pass the new
            // one.
            Done = false;
            CuredAtStart = cured;
            return;
        }
    }

    /// <summary>Writes the fields in the order Read takes them.</summary>
    internal void Write(Serialization.SimWriter writer)
    {
        writer.WriteBool(Current is not null);
        Current?.Write(writer);
        writer.WriteInt32(Deadline);
        writer.WriteBool(Done);
        writer.WriteInt32(CuredAtStart);
        writer.WriteInt32(GivenRows);
    }

    /// <summary>
    /// Object initializers run in textual order, so this is the field order of the save. The bool
    /// flag says whether a rule follows.
    /// </summary>
    internal static NetMission Read(
        Serialization.SimReader reader) => new()
        {
            Current = reader.ReadBool()
                ? NetMissionRule.Read(reader)
                : null,
            Deadline = reader.ReadInt32(),
            Done = reader.ReadBool(),
            CuredAtStart = reader.ReadInt32(),
            GivenRows = reader.ReadInt32(),
        };
}
