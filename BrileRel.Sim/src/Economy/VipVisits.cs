/*
 * Holds one hospital's VIP state, counters and latest report, along with the tuning constants and
 * the score tables used on departure, where lower scores are better.
 */
namespace BrileRel.Sim.Economy;

public sealed partial class VipVisits
{
    public const int NameCount = 11;
    public const int NoName = -1;

    public const int InvitationDays = 20;

    public const int TravelTicks = 1500;

    public const int PleasedScore = 3;

    public const int GoodReputationPercent = 4;

    public const int MiddlingReputationPercent = 2;

    public const int BadReputationPercent = -4;

    public const int FreeBuildReputationReward = 20;

    const int BestScore = -5;

    internal const int SaveVersion = 110;

    internal const int NamesFromZeroVersion = 116;

    public VipState State { get; internal set; }

    public int DaysSinceLast { get; internal set; }

    /// <summary>
    /// Starts at NoName, so a new hospital holds no invitation.
    /// </summary>
    public int InvitedName { get; internal set; } =
        NoName;

    public long InvitationExpires { get; internal set; }

    public long ArrivalTick { get; internal set; }

    public int Count { get; internal set; }

    public int ThisYear { get; internal set; }

    public int PleasedThisYear { get; internal set; }

    public int ScoreSumThisYear { get; internal set; }

    /// <summary>
    /// Whether an invitation is waiting on the
    /// hospital's acceptance.
    /// </summary>
    public bool IsInvitationPending =>
        State == VipState.Invited;

    public VipReport? Report { get; internal set; }

    /// <summary>
    /// Score -5 or below pays 4000, -3 pays 1500, 1 pays 200, and 2 or more pays nothing.
    /// </summary>
    public static int Grant(int score)
    {
        return score <= BestScore + 6
            ? Grants[
                Math.Max(
                    score,
                    BestScore)
                - BestScore]
            : 0;
    }

    /// <summary>
    /// Score -2 or below gives +4, 4 or above gives -4, and -1 to 3 gives +2.
    /// </summary>
    public static int ReputationPercent(
        int score)
    {
        if (score <= BestScore + 3)
            return GoodReputationPercent;

        return score > PleasedScore
            ? BadReputationPercent
            : MiddlingReputationPercent;
    }
}
