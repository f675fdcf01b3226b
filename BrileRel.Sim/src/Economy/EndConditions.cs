using BrileRel.Sim.Calendar;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Economy;

/// <summary>
/// One limit of a victory or defeat goal. Limits sharing a group must all be met.
/// </summary>
public readonly record struct EndGoal
    (EndCriterion Criterion, int Group, bool AtLeast, int Value, int Bound, int Start);

/// <summary>
/// One criterion in the progress report: a defeat limit with its progress towards
/// defeat at 1.0, or a win limit without progress.
/// </summary>
public readonly record struct ProgressEntry(EndGoal Goal, bool IsLoseGoal, decimal? Progress);

/// <summary>
/// The level's end conditions. Goals sharing a group are ANDed, groups are ORed.
/// </summary>
public sealed class EndConditions
{
    private const int MaxGoals = 256;

    /// <summary>Patient happiness counts at least this many people, padded with the default.</summary>
    private const int MinPatientsCounted = 4;

    /// <summary>The percentage a satisfied goal scores and the maximum below it.</summary>
    public const int FullScore = 100;

    /// <summary>The placeholder: no goals, so no defeat and no progress report.</summary>
    public static readonly EndConditions None = new([], []);

    /// <summary>Default happiness of people not present.</summary>
    private static readonly decimal DefaultHappiness = 0.5m;

    public EndConditions(IEnumerable<EndGoal> win, IEnumerable<EndGoal> lose)
    {
        WinGoals = Distinct(win);
        LoseGoals = Distinct(lose);
    }

    public IReadOnlyList<EndGoal> WinGoals { get; }

    public IReadOnlyList<EndGoal> LoseGoals { get; }

    /// <summary>Whether the hospital has won or collapsed, and which defeat limit was met.</summary>
    public (EndOutcome Outcome, EndGoal? Goal) Check(Simulation simulation, Hospital hospital)
    {
        // Win groups are checked first, so a state meeting both a win and a lose group wins.
        // Winning also needs the loan repaid.
        foreach (var group in Groups(WinGoals))
            if (WinScore(simulation, hospital, group) == 1m && hospital.Loan == 0)
                return (EndOutcome.Won, null);

        foreach (var group in Groups(LoseGoals))
        {
            EndGoal? reached = null;
            var met = 0;

            foreach (var goal in group)
            {
                var measure = Measure(simulation, hospital, goal.Criterion);
                // A defeat limit is met only strictly past Value in the goal's direction. Equal to
                // Value does not lose.
                if (measure is { } value && (value - goal.Value) * Sign(goal) > 0)
                {
                    reached = goal;
                    met++;
                }
            }

            // Every limit in the group must be met. The goal returned is the last met one in
            // criterion order.
            if (met == group.Count)
                return (EndOutcome.Lost, reached);
        }

        return (EndOutcome.None, null);
    }

    /// <summary>
    /// Up to five defeat criteria nearest defeat, filled up with the criteria of
    /// the best win group, ordered by criterion.
    /// </summary>
    public IReadOnlyList<ProgressEntry> ProgressReport(Simulation simulation, Hospital hospital)
    {
        var entries = new SortedDictionary<EndCriterion, ProgressEntry>();
        foreach (var goal in LoseGoals)
        {
            // Only limits already past Bound, the point where warnings begin, are reported.
            if (Measure(simulation, hospital, goal.Criterion) is not { } value ||
                (value - goal.Bound) * Sign(goal) <= 0)
                continue;

            // Bound equal to Value would divide by zero, so it counts as fully reached. For
            // example, Value -10000, Bound 0 and a measure of -4000 give 1 - 6000 / 10000 = 0.4.
            var progress = goal.Bound == goal.Value
                ? 1m
                : 1m - (value - goal.Value) / (goal.Bound - goal.Value);

            // One entry per criterion, keeping the limit nearest defeat.
            if (!entries.TryGetValue(goal.Criterion, out var existing)
                || progress > existing.Progress)
                entries[goal.Criterion] = new ProgressEntry(goal, true, progress);
        }

        var report = entries.Values.ToList();
        // With more than five, only the five with the highest progress remain.
        if (report.Count > 5)
            report = report.OrderByDescending(entry => entry.Progress).Take(5).ToList();

        // Win criteria of the group carrying the current win score fill the rest.
        var best = BestWinGroup(simulation, hospital);
        foreach (var goal in WinGoals.Where(goal => goal.Group == best)
                     .OrderBy(goal => goal.Criterion))
        {
            // Win criteria fill up to five entries, skipping criteria a defeat entry already
            // shows.
            if (report.Count == 5) break;
            if (report.All(entry => entry.Goal.Criterion != goal.Criterion))
                report.Add(new ProgressEntry(goal, false, null));
        }

        return [.. report.OrderBy(entry => entry.Goal.Criterion)];
    }

    /// <summary>The hospital's value on a criterion; absent when there is nothing to measure.</summary>
    public static decimal? Measure(
        Simulation simulation, Hospital hospital, EndCriterion criterion) => criterion switch
    {
        EndCriterion.Reputation => hospital.Reputation,
        EndCriterion.Balance => hospital.Balance,
        EndCriterion.PercentageCured => hospital.PercentageCured,
        EndCriterion.NumCured => hospital.Cured,
        EndCriterion.PercentageKilled => hospital.PercentageKilled is { } killed ? killed : null,
        EndCriterion.Value => hospital.Value,
        EndCriterion.StaffHappiness => FullScore * AverageHappiness(simulation, hospital, true, 1),
        EndCriterion.PatientHappiness =>
            FullScore * AverageHappiness(simulation, hospital, false, MinPatientsCounted),
        EndCriterion.MonthsPlayed =>
            GameDate.FromHours(simulation.Hours + 1).MonthOfGame,
        _ => null,
    };

    internal void Write(SimWriter writer)
    {
        WriteGoals(writer, WinGoals);
        WriteGoals(writer, LoseGoals);
    }

    /// <summary>
    /// Arguments are evaluated left to right, so win goals are read before lose goals, matching
    /// Write.
    /// </summary>
    internal static EndConditions Read(SimReader reader) =>
        new(ReadGoals(reader), ReadGoals(reader));

    private static int Sign(EndGoal goal) => goal.AtLeast ? 1 : -1;

    /// <summary>The score, percentage, through the best group: 100 is won.</summary>
    public int Score(Simulation simulation, Hospital hospital) =>
        Score(criterion => Measure(simulation, hospital, criterion));

    /// <summary>
    /// The score of an external measure of each criterion, so a report can be
    /// computed from historical values as well as from the current ones.
    /// </summary>
    public int Score(Func<EndCriterion, decimal?> measure)
    {
        ArgumentNullException.ThrowIfNull(measure);

        var score = 0;
        foreach (var group in Groups(WinGoals))
        {
            var percentage = group.Sum(goal => GoalPercent(goal, measure(goal.Criterion)));
            // Goals in a group are averaged with integer division and the best group counts. For
            // example, goals scoring 100 and 50 give 75.
            score = Math.Max(score, percentage / group.Count);
        }

        return score;
    }

    /// <summary>How far a measure of one goal is through: FullScore at the target.</summary>
    private static int GoalPercent(EndGoal goal, decimal? measure)
    {
        if (measure is not { } value)
            return 0;

        if ((value - goal.Value) * Sign(goal) >= 0)
            return FullScore;

        // Below the target the score is proportional but capped at FullScore - 1, so only a met
        // goal scores 100. For example, at least 5000 with 3000 scores 60, and at most 20 with 40
        // scores 50. A target or value of zero or less scores 0.
        return Math.Clamp((int)decimal.Floor(goal.AtLeast
            ? goal.Value > 0 ? value * FullScore / goal.Value : 0m
            : value > 0 ? goal.Value * FullScore / value : 0m), 0, FullScore - 1);
    }

    /// <summary>The fraction of a group's limits the hospital already meets.</summary>
    private static decimal WinScore(
        Simulation simulation, Hospital hospital, IReadOnlyList<EndGoal> group) =>
        (decimal)group.Count(goal => Measure(simulation, hospital, goal.Criterion) is { } measure
            && (measure - goal.Value) * Sign(goal) >= 0) / group.Count;

    /// <summary>The group a win score is measured through: the highest scoring, else group 1.</summary>
    private int BestWinGroup(Simulation simulation, Hospital hospital)
    {
        var best = 1;
        var score = 0m;
        foreach (var group in Groups(WinGoals))
        {
            var value = WinScore(simulation, hospital, group);
            // Strictly greater, so ties keep the earlier group. With no group scoring above zero,
            // group 1 is used; if no goal is in group 1, no win criteria are added.
            if (value > score)
            {
                score = value;
                best = group[0].Group;
            }
        }

        return best;
    }

    /// <summary>
    /// The average happiness of the hospital's staff or patients inside it, padded
    /// with default happiness up to a minimum count.
    /// </summary>
    internal static decimal AverageHappiness(
        Simulation simulation, Hospital hospital, bool staff, int minCount)
    {
        decimal sum = 0;
        var count = 0;

        foreach (var entity in simulation.Entities)
        {
            if (entity is not Humanoid humanoid)
                continue;

            if (!(staff
                    ? humanoid.Profile is not null && humanoid.Employer == hospital.Player &&
                      !humanoid.IsFired
                    : humanoid.Behaviour is PatientBehaviour
                        && humanoid.HospitalPlayer == hospital.Player))
                continue;

            if (!IsInHospital(simulation, hospital, humanoid.Tile))
                continue;

            sum += humanoid.Happiness;
            count++;
        }

        // Padding pulls small counts towards the default. For example, one patient at 0.9 with a
        // minimum of 4 gives (0.9 + 1.5) / 4 = 0.6.
        for (; count < minCount; count++)
            sum += DefaultHappiness;

        // The count can only be zero here when minCount is zero or less.
        return count > 0 ? sum / count : DefaultHappiness;
    }

    private static bool IsInHospital(
        Simulation simulation, Hospital hospital, TilePosition position)
    {
        var map = simulation.Map;
        if (!map.Contains(position.X, position.Y))
            return false;

        ref var tile = ref map[position.X, position.Y];
        return tile.Has(TileFlags.Hospital)
               && tile.Parcel < map.ParcelCount
               && map.GetParcelOwner(tile.Parcel) == hospital.Player + 1;
    }

    private static List<List<EndGoal>> Groups(IReadOnlyList<EndGoal> goals)
    {
        var groups = new List<List<EndGoal>>();
        foreach (var goal in goals)
        {
            // Groups are runs of equal Group, so the goals must be sorted by group, as Distinct
            // leaves them.
            if (groups.Count == 0 || groups[^1][0].Group != goal.Group)
                groups.Add([]);
            groups[^1].Add(goal);
        }

        return groups;
    }

    /// <summary>One limit per group and criterion, sorted, the last one given winning.</summary>
    private static EndGoal[] Distinct(IEnumerable<EndGoal> goals)
    {
        var entries = new SortedDictionary<(int Group, EndCriterion Criterion), EndGoal>();
        foreach (var goal in goals)
            if (Enum.IsDefined(goal.Criterion))
                entries[(goal.Group, goal.Criterion)] = goal;

        return [.. entries.Values];
    }

    private static void WriteGoals(SimWriter writer, IReadOnlyList<EndGoal> goals)
    {
        writer.WriteInt32(goals.Count);
        foreach (var goal in goals)
        {
            // The field order here must match ReadGoals exactly.
            writer.WriteByte((byte)goal.Criterion);
            writer.WriteInt32(goal.Group);
            writer.WriteBool(goal.AtLeast);
            writer.WriteInt32(goal.Value);
            writer.WriteInt32(goal.Bound);
            writer.WriteInt32(goal.Start);
        }
    }

    private static List<EndGoal> ReadGoals(SimReader reader)
    {
        // The goal count is bounded by MaxGoals before the list is allocated.
        var count = reader.ReadCount(MaxGoals);
        var goals = new List<EndGoal>(count);
        for (var index = 0; index < count; index++)
            goals.Add(new EndGoal(
                (EndCriterion)reader.ReadByte(), reader.ReadInt32(), reader.ReadBool(),
                reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()));

        return goals;
    }
}
