/*
 * Holds the outcome of one VIP visit and maps its score onto a remark index, with a reverse
 * mapping.
 */
namespace BrileRel.Sim.Economy;

public readonly record struct VipReport(
    int Name,
    int Score,
    int Grant,
    int ReputationPercent,
    long Expires)
{
    public const int RemarkCount = 15;

    /// <summary>
    /// Score 5 gives remark 12 and score -5 gives remark 1, so remark 10 never occurs.
    /// </summary>
    public int Remark => Score > VipVisits.PleasedScore
        ? Math.Clamp(
            Score + 7,
            11,
            RemarkCount)
        : Math.Clamp(
            Score + 6,
            1,
            9);

    internal static int ScoreOfRemark(
        int remark)
    {
        return remark > 9
            ? remark - 7
            : remark - 6;
    }
}
