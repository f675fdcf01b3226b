namespace BrileRel.Sim.Economy;

/// <summary>A month's accounts.</summary>
public readonly record struct MonthStatistics(long MoneyIn, long MoneyOut, int Wages, long Balance, int Visitors,
    int Cures, int Deaths, int Reputation);

/// <summary>The figures a month's awards are judged on.</summary>
public readonly record struct AwardMonth(int Reputation, int StaffHappiness, int PatientHappiness, int PlantsWatered,
    int Waiting);

/// <summary>A handed-out year-end award.</summary>
public readonly record struct YearEndAward(YearEndAwardKind Kind, int Money, int Reputation, int Detail = 0);

/// <summary>One line of the bank statement; Balance is after the line.</summary>
public readonly record struct Transaction(long Hour, TransactionKind Kind, string Subject, int Amount,
    long Balance);

/// <summary>
///     Lifetime takings, cures, and fatalities for one disease.
/// </summary>
public sealed class DiseaseCase
{
    public const int StandardPrice = 100;
    public const int MinPrice = 50;
    public const int MaxPrice = 200;

    /// <summary>
    ///     Where the cure of this kind of case stands against its ideal;
    ///     new diseases come in at full strength.
    /// </summary>
    public const int FullEffectiveness = 100;

    public int CureEffectiveness { get; internal set; } = FullEffectiveness;

    public int PricePercent { get; internal set; } = StandardPrice;

    internal DiseaseCase(string diseaseId, bool discovered)
    {
        DiseaseId = diseaseId;
        Discovered = discovered;
    }

    public int DrugCost { get; internal set; }

    public int Recoveries { get; internal set; }

    public int Fatalities { get; internal set; }

    public string DiseaseId { get; }

    public bool Discovered { get; internal set; }

    public long MoneyEarned { get; internal set; }

    public int? Reputation
    {
        // With no visits there is no reading, so null comes back and ReputationOf is never handed
        // zero visits.
        get => ReputationVisits == 0 ? null : Hospital.ReputationOf(ReputationScore, ReputationVisits);
        internal set
        {
            if (value is { } reputation)
            {
                // Seeding leaves the second reading to read as exactly the
                // first.
                ReputationVisits = ReputationVisits == 0 ? Hospital.StartReputationVisits : ReputationVisits;
                // The score is held as reputation times visits, so score over visits gives back
                // the set value; for example 650 at 20 visits stores 13000. The long cast keeps a
                // large product from overflowing int.
                ReputationScore = ((long)reputation) * ReputationVisits;
            }
            else
            {
                // Clearing both together makes the getter read null again, and the next set
                // reseeds at 20 visits.
                ReputationVisits = 0;
                ReputationScore = 0;
            }
        }
    }

    /// <summary>The hospital's own running mark for this kind of case.</summary>
    public long ReputationScore { get; internal set; }

    /// <summary>
    /// Zero means no reading has been taken yet.
    /// </summary>
    public int ReputationVisits { get; internal set; }

    /// <summary>How many of these patients were turned away.</summary>
    public int TurnedAway { get; internal set; }
}
