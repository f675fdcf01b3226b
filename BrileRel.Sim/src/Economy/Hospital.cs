using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Research;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Economy;

/// <summary>The hospital's finances and treatment records.</summary>
public sealed class Hospital
{
    /// <summary>The longest hospital name a saved game keeps.</summary>
    private const int MaxNameLength = 64;

    public const int LogLength = 20;
    public const int InsuranceCompanies = 3;
    public const int InsuranceCompanyNames = 8;
    private const int OldInsuranceCompanyNames = 11;
    private const int InsuranceMonths = 12;
    private const int OldInsuranceMonths = 3;
    public const int LowPriceLevel = 60;
    public const int HighPriceLevel = 150;
    public const int MaxPriceLevel = 300;
    private const int MaxCases = 256;
    public const long StartPlayerSalary = 10000L;
    public const long MaxPlayerSalary = 200000000L;
    public const long RaiseCeilingSalary = 1000000L;
    private const int MaxRatholes = 65536;
    private const int MaxStatisticsMonths = 65536;
    public const int AverageReputation = 500;
    public const int DefaultInterestRate = 100;
    public const int DefaultOverdraftDifferential = 200;
    public const int LoanCeiling = 100000;
    public const int LoanAllowance = 10000;
    public const int LoanStep = 5000;
    public const int StartValueBesidesLand = 20000;
    private const int MaxYearEndAwards = 64;
    private const int MaxAwardMonths = 64;
    public const int MinReputation = 0;
    public const int MaxReputation = 1000;
    public const int ReputationPerPoint = 500;
    public const int DiseaseReportDays = 25;
    public const int DefaultRadiatorHeat = 5;
    public const int MaxRadiatorHeat = 10;
    public const int MinRadiatorHeat = 1;

#region Insurance

    /// <summary>The numbers of the three companies the hospital deals with.</summary>
    public IReadOnlyList<int> Insurers => _insurers;

    /// <summary>Draws the three the hospital deals with for a new game.</summary>
    public void ChooseInsurers(SimRandom random)
    {
        var names = new List<int>(Enumerable.Range(1, InsuranceCompanyNames));

        for (int slot = 0; slot < InsuranceCompanies; slot++)
        {
            // Drawing without putting back keeps the three companies different.
            int index = random.Next(names.Count);
            _insurers[slot] = names[index];
            names.RemoveAt(index);
        }
    }

    /// <summary>Replaces a company from an older save, which knew eleven, by one still known and not yet chosen.</summary>
    private void KeepInsurersKnown()
    {
        for (int slot = 0; slot < InsuranceCompanies; slot++)
        {
            if (_insurers[slot] > InsuranceCompanyNames)
            {
                // The slot still holds its old number during the search, so the company taken
                // differs from both other slots. With three slots and eight names, one is always
                // free.
                _insurers[slot] = Enumerable.Range(1, InsuranceCompanyNames)
                    .First(company => !_insurers.Contains(company));
            }
        }
    }

    /// <summary>The months before the named company's money is paid, counting the one it is earned in.</summary>
    public static int InsurerPaymentDelay(int insurer) => InsurerPaymentDelays[insurer];

    /// <summary>The extra percentage the named company pays above the bill.</summary>
    public static int InsurerPriceBonus(int insurer) => InsurerPriceBonuses[insurer];

    private readonly int[] _insurers = [1, 2, 3];

    /// <summary>
    /// Indexed by the company's number from one to eight. Entry 0 stands for no company and is
    /// never drawn.
    /// </summary>
    private static readonly int[] InsurerPaymentDelays = [0, 3, 6, 8, 2, 9, 10, 4, 3];
    private static readonly int[] InsurerPriceBonuses = [0, 15, 10, 5, 8, 9, 40, 12, 3];

#endregion
    private readonly List<Transaction> _transactions = new();
    public IReadOnlyList<Transaction> Transactions => _transactions;

    public NetMission NetMission { get; private set; } = new();

    public int Player { get; }

    public long Balance { get; private set; }

    public long PlayerSalary { get; internal set; } = StartPlayerSalary;

    /// <summary>The hospital's name.</summary>
    public string Name { get; internal set; } = string.Empty;

    /// <summary>
    /// The salary the player started on, which raises are measured against.
    /// </summary>
    public long StartSalary { get; private set; } = StartPlayerSalary;

#region Heating

    /// <summary>How hot the radiators are kept, between the limits.</summary>
    public int RadiatorHeat { get; private set; } = DefaultRadiatorHeat;

    private int SavedRadiatorHeat { get; set; } = DefaultRadiatorHeat;

#endregion
    /// <summary>
    /// The policies the player sets and which guide the patients and the research.
    /// </summary>
    public HospitalPolicies Policies { get; internal set; } = new(600);

    /// <summary>
    /// The disasters the hospital plans, and whether one is under way.
    /// </summary>
    public BrileRel.Sim.Disasters.HospitalEmergencies Emergencies { get; internal set; } = new();

    /// <summary>The hospital's epidemics and the report on the latest of them.</summary>
    public HospitalEpidemics Epidemics { get; internal set; } = new();

    public VipVisits Vips { get; internal set; } = new();
    private readonly List<Rathole> _ratholes = new();

    internal Hospital(int player, long balance, int reputation = AverageReputation, long value = 0L,
        int interestRate = DefaultInterestRate)
    {
        InterestRate = interestRate;
        Player = player;
        Balance = balance;
        ReputationVisits = StartReputationVisits;
        // The starting weight means the first patients move the reputation only a little. An
        // average reputation of 500 starts as a score of 10000.
        ReputationScore = Math.Clamp(reputation, MinReputation, MaxReputation) * (long)StartReputationVisits;
        // Set after the score, since Reputation is worked out from it.
        LowestReputationThisYear = Reputation;
        Value = value;
        // The first month records the opening balance.
        _statistics.Add(new MonthStatistics(0, 0, 0, Balance, 0, 0, 0, Reputation));
    }

    /// <summary>The segments of the opening watch left before the hospital opens.</summary>
    public int OpenTimer { get; private set; } = OpeningSegments;

    private int OpenTickTimer { get; set; } = OpeningTickRate;

    /// <summary>The ticks in each segment of the opening watch.</summary>
    public const int OpeningTickRate = 384;

    /// <summary>The segments the opening watch is counted out in.</summary>
    public const int OpeningSegments = 12;

    /// <summary>
    /// The hospital's charges as a percentage of what its treatments are worth.
    /// </summary>
    public int PriceLevel { get; private set; } = 100;
    public string LastPriceAdviceDisease { get; private set; } = string.Empty;
    public string LastNotPayingDisease { get; private set; } = string.Empty;

    /// <summary>
    /// The diseases the player has been advised about, until their reports expire.
    /// </summary>
    public List<DiseaseReport> DiseaseReports { get; } = new();

    internal void AdviseDiscoverDisease(Simulation simulation, string diseaseId) =>
        DiseaseReports.Add(new DiseaseReport(diseaseId, simulation.Tick + 1250L));

    /// <summary>Drops the disease and epidemic reports that have expired.</summary>
    internal void TickReports(Simulation simulation)
    {
        // A report is dropped on its expiry tick.
        DiseaseReports.RemoveAll(report => simulation.Tick >= report.Expires);
        if (Epidemics.Report is { } epidemic && simulation.Tick >= epidemic.Expires)
        {
            Epidemics.Report = null;
        }
    }

    public int AutopsiesDiscovered { get; internal set; }
    public bool Littered { get; internal set; }
    public bool HandymanPrioritiesChanged { get; internal set; }
    public bool DidItOnFloor { get; internal set; }

    /// <summary>The improvement planned for a room being rebuilt, until it has been done.</summary>
    public RoomRebuild? Rebuild { get; internal set; }
    public int Deaths { get; internal set; }
    public int NotCured { get; internal set; }
    /// <summary>
    /// The score over the visits, held between 0 and 1000. With no visits it reads 500.
    /// </summary>
    public int Reputation => ReputationOf(ReputationScore, ReputationVisits);

    /// <summary>The sum behind the reputation, which divided by the visits gives it.</summary>
    public long ReputationScore { get; private set; }

    public int ReputationVisits { get; private set; }

    /// <summary>
    /// The visits a reputation starts out weighted by.
    /// </summary>
    public const int StartReputationVisits = 20;
    public int InflationYears { get; private set; }
    public bool IsOpen { get; private set; }

    /// <summary>
    /// Whether the hospital stands vacant.
    /// </summary>
    public bool IsVacant { get; internal set; }
    private readonly SortedSet<string> _discoveredRooms = new(StringComparer.Ordinal);
    public IReadOnlyCollection<string> DiscoveredRooms => _discoveredRooms;

    /// <summary>
    /// Whether a room has been discovered.
    /// </summary>
    public bool IsRoomDiscovered(string roomId) => _discoveredRooms.Contains(roomId);

    /// <summary>
    /// Marks a room as discovered.
    /// </summary>
    internal void DiscoverRoom(string roomId) => _discoveredRooms.Add(roomId);
    public bool Cheated { get; internal set; }
    public ToggleCheats ActiveCheats { get; internal set; }

    /// <summary>
    /// The salary offered to the player, or zero when there is none.
    /// </summary>
    public long SalaryOffer { get; private set; }
    public int SalaryOffers { get; private set; }
    public bool IsSalaryOfferDeclined { get; private set; }

    /// <summary>
    /// Whether the next chance of a renewed offer after a declined one is passed over.
    /// </summary>
    public bool SkipsNextSalaryOffer { get; private set; }
    public long SpawnAttempts { get; internal set; }
    public PoachAnswer? LastPoach { get; internal set; }

    public IReadOnlyList<Rathole> Ratholes => _ratholes;

    internal void AddRathole(Rathole hole)
    {
        // There is one hole per tile and wall, and a duplicate is ignored.
        if (!_ratholes.Any(other => other.Tile == hole.Tile && other.Wall == hole.Wall))
        {
            _ratholes.Add(hole);
        }
    }

    internal void RemoveRatholesAt(TilePosition tile) => _ratholes.RemoveAll(hole => hole.Tile == tile);

    internal void RemoveRatholes(Predicate<Rathole> match) => _ratholes.RemoveAll(match);

    public bool IsHeatingBroken { get; private set; }
    public int BoilerRepairCount { get; private set; }
    public int DisasterlessDays { get; private set; }

    /// <summary>The heating accrued to the end of the month and not yet paid for.</summary>
    public decimal AccruedHeating { get; private set; }

    public bool IsOpeningWatchHeld { get; private set; }

    /// <summary>How many ticks until the hospital opens.</summary>
    public int HoursUntilOpen => IsOpen ? 0 : OpenTimer >= 0 ? OpenTickTimer + 1 + OpenTimer * (OpeningTickRate + 1) + 1 : 1;

    /// <summary>
    /// The counts behind the per-month statistics, which are gross flows for the month and
    /// cumulative counts at its end.
    /// </summary>
    private readonly List<MonthStatistics> _statistics = new();
    public IReadOnlyList<MonthStatistics> Statistics => _statistics;
    public long MoneyInThisMonth { get; private set; }
    public long MoneyOutThisMonth { get; private set; }

    /// <summary>
    /// The hospital's value.
    /// </summary>
    public long Value { get; internal set; }

    /// <summary>The most the hospital may owe: a third of its value and an allowance, up to the ceiling.</summary>
    public long MaxLoan => FreeBuild ? 0L : Math.Clamp(Value / 3 + LoanAllowance, 0L, LoanCeiling);

    /// <summary>Whether money is left out of the books, as in free build.</summary>
    internal bool FreeBuild { get; set; }
    public long Loan { get; private set; }

    /// <summary>
    /// The interest rate charged on the loan, with an overdraft charged twice over.
    /// </summary>
    public int InterestRate { get; private set; }

    /// <summary>The tile where litter was last recorded.</summary>
    public TilePosition? LastLitterTile { get; internal set; }

    /// <summary>
    /// The hospital's records of each disease.
    /// </summary>
    private readonly SortedDictionary<string, DiseaseCase> _casebook =
        new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, DiseaseCase> Casebook => _casebook;

    /// <summary>
    /// What each company still owes, by the month it is due in.
    /// </summary>
    private readonly long[,] _insuranceOwed = new long[InsuranceCompanies, InsuranceMonths];

    /// <summary>What the company, numbered from one, still owes the hospital in all.</summary>
    public long InsuranceOwed(int company)
    {
        long owed = 0;
        for (int month = 0; month < InsuranceMonths; month++)
        {
            // The company here is the slot from one to three, not the company's number.
            owed += _insuranceOwed[company - 1, month];
        }

        return owed;
    }

    public int RatShotsThisYear { get; internal set; }
    public int RatsKilledThisYear { get; internal set; }
    public int Explosions { get; internal set; }
    public int Visitors { get; internal set; }
    public int Cured { get; internal set; }
    public int SodasSold { get; internal set; }

    public int PopulationPercent { get; internal set; }

    /// <summary>
    /// Emergencies taken in this year.
    /// </summary>
    public int EmergenciesThisYear { get; internal set; }

    /// <summary>
    /// Patients involved in the emergencies taken in this year before they were answered.
    /// </summary>
    public int EmergencyVictimsThisYear { get; internal set; }

    /// <summary>
    /// Of those, how many were dealt with.
    /// </summary>
    public int EmergencySavedThisYear { get; internal set; }

    public int ResearchDistributedThisYear { get; internal set; }

    public int PercentageCured
    {
        get
        {
            int total = Cured + NotCured + Deaths;
            // Rounded half up, so 2 cured of 3 gives 67.
            return total != 0 ? RoundPercent(Cured, total) : 0;
        }
    }

    public int? PercentageKilled =>
        Cured + Deaths > 0 ? RoundPercent(Deaths, Cured + Deaths) : NotCured > 0 ? null : 0;

    private static int RoundPercent(int part, int total) =>
        (int)decimal.Floor(decimal.Divide(part * 100, total) + 0.5m);

    public int VisitorsThisYear { get; internal set; }
    public int CuredThisYear { get; internal set; }
    public int DeathsThisYear { get; internal set; }
    public int NotCuredThisYear { get; internal set; }

    /// <summary>The hospital's lowest reputation in the year, for the end-of-year statistics page.</summary>
    public int LowestReputationThisYear { get; private set; }
    public EndOutcome Outcome { get; private set; }
    public EndGoal? LostTo { get; private set; }

    /// <summary>
    /// The awards the hospital won last year.
    /// </summary>
    public IReadOnlyList<YearEndAward> LastYearAwards => _lastYearAwards;

    private readonly List<YearEndAward> _lastYearAwards = new();

    /// <summary>The awards won since the year began, month by month.</summary>
    public IReadOnlyList<AwardMonth> AwardMonths => _awardMonths;

    private readonly List<AwardMonth> _awardMonths = new();

    /// <summary>
    /// The research department.
    /// </summary>
    public ResearchDepartment Research { get; internal set; } = new();

    public int PlantCare { get; internal set; }

    public int PriceAdvices { get; private set; }
    public PriceJudgment LastPriceJudgment { get; private set; }
    public int NotPaying { get; private set; }

    /// <summary>Sets the radiators' heat within the limits, unless the heating is broken.</summary>
    public bool SetRadiatorHeat(int tenths)
    {
        // While the boiler is broken, the heat stays at the broken setting.
        if (IsHeatingBroken)
        {
            return false;
        }

        RadiatorHeat = Math.Clamp(tenths, MinRadiatorHeat, MaxRadiatorHeat);
        return true;
    }

#region Disasters

    /// <summary>The days between troubles with the boiler, by difficulty.</summary>
    private static readonly int[] DisasterFreeDays = [300, 200, 150];

    public const decimal InflationRate = 0.045m;

    /// <summary>Sets how many days pass before the next trouble.</summary>
    internal void ScheduleNextDisaster(SimRandom random, Difficulty difficulty)
    {
        // The difficulty must be 1 to 3 to index the table. The days fall within ten either side
        // of the base, so a base of 200 gives 190 to 210.
        DisasterlessDays = DisasterFreeDays[(int)difficulty - 1] + random.NextInclusive(1, 21) - 11;
    }

    /// <summary>Repairs the boiler, perhaps breaks it, and accrues the day's heating.</summary>
    internal void OnEndDayHeating(SimRandom random, int radiators, int handymen, int daysInMonth, Difficulty difficulty = Difficulty.Medium)
    {
        // Repair comes before the countdown, so a boiler broken today is not worked on until
        // tomorrow.
        FixBoiler(radiators, handymen);
        DisasterlessDays--;
        if (DisasterlessDays <= 0)
        {
            // The next trouble is scheduled whether or not the boiler breaks. A roll of 1 passes,
            // 2 breaks it at full heat, and 3 turns it off.
            ScheduleNextDisaster(random, difficulty);
            switch (random.NextInclusive(1, 3))
            {
                case 2: BreakBoiler(random, MaxRadiatorHeat, radiators, handymen); break;
                case 3: BreakBoiler(random, 0, radiators, handymen); break;
            }
        }

        // The charge is heat times radiators times 7.5, spread over the month. Heat 5 with 10
        // radiators in a 30-day month accrues 12.5 a day and 375 for the month.
        AccruedHeating += RadiatorHeat * (decimal)radiators * 7.5m / daysInMonth;
    }

    /// <summary>Rounds to the nearest whole amount, halves upwards.</summary>
    private static int RoundHalfUp(decimal value) => (int)decimal.Floor(value + 0.5m);

    /// <summary>Takes the accrued heating out of the balance.</summary>
    internal void PayHeating(long tick)
    {
        // A total that rounds to nothing is kept to build up into the next month.
        int amount = RoundHalfUp(AccruedHeating);
        if (amount > 0)
        {
            Spend(tick, amount, TransactionKind.Heating, string.Empty);
            AccruedHeating = 0m;
        }
    }

    /// <summary>Breaks the boiler at the given heat when there are too few handymen for the radiators.</summary>
    private void BreakBoiler(SimRandom random, int brokenHeat, int radiators, int handymen)
    {
        // The boiler breaks only in an open hospital with more than eight radiators per handyman.
        // Two handymen keep up to 16 radiators from breaking it.
        if (IsOpen && !IsHeatingBroken && radiators > 0 && radiators > 8 * handymen)
        {
            // The player's setting is kept for FixBoiler to restore.
            SavedRadiatorHeat = RadiatorHeat;
            RadiatorHeat = brokenHeat;
            BoilerRepairCount = random.NextInclusive(10, 30);
            IsHeatingBroken = true;
        }
    }

    /// <summary>Repairs the boiler a little at a time, returning it to its own temperature once it is done.</summary>
    private void FixBoiler(int radiators, int handymen)
    {
        if (!IsHeatingBroken)
        {
            return;
        }

        // Repair goes three a day below five radiators per handyman, two below eight, and
        // otherwise one. With no handymen it is one a day.
        BoilerRepairCount -= radiators < 5 * handymen ? 3 : radiators < 8 * handymen ? 2 : 1;
        if (BoilerRepairCount <= 0)
        {
            RadiatorHeat = SavedRadiatorHeat;
            IsHeatingBroken = false;
        }
    }

#endregion

    /// <summary>
    /// A month's interest on the loan, and twice the rate on an overdraft.
    /// </summary>
    internal void PayInterest(long tick)
    {
        // The rate is a yearly figure in hundredths of a per cent, taken monthly. A rate of 100 on
        // a loan of 60000 charges 50.
        long amount = InterestRate * Loan / 120000;
        if (amount > 0)
        {
            // The checked cast throws for an amount beyond int rather than wrapping.
            Spend(tick, checked((int)amount), TransactionKind.LoanInterest, string.Empty);
        }

        // This is checked after the loan interest is spent, so that interest adds to the overdraft
        // charged. At a rate of 100, an overdraft of 12000 costs 20.
        if (Balance < 0)
        {
            long overdraft = InterestRate * -Balance * 2 / 120000;
            if (overdraft > 0)
            {
                Spend(tick, checked((int)overdraft), TransactionKind.Overdraft, string.Empty);
            }
        }
    }

#region Money

    /// <summary>The casebook entry for a disease, which is created the first time anything is learned about it.</summary>
    public DiseaseCase CaseOf(DiseaseDefinition disease, DiseaseRules rules)
    {
        if (!_casebook.TryGetValue(disease.Id, out DiseaseCase? entry))
        {
            entry = NewCase(disease, rules);
            _casebook.Add(disease.Id, entry);
        }

        return entry;
    }

    /// <summary>The casebook entry for a disease without creating one, for looking at it rather than changing it.</summary>
    public DiseaseCase PeekCase(DiseaseDefinition disease, DiseaseRules rules) =>
        _casebook.TryGetValue(disease.Id, out DiseaseCase? entry) ? entry : NewCase(disease, rules);

    private static DiseaseCase NewCase(DiseaseDefinition disease, DiseaseRules rules)
    {
        var entry = new DiseaseCase(disease.Id, rules.IsKnown(disease.ExpertiseId))
        {
            Reputation = disease.IsPseudo ? null : AverageReputation
        };
        // A disease treated first in the pharmacy starts with the rules' figures for its drug.
        if (disease.TreatmentRooms is ["pharmacy", ..])
        {
            entry.CureEffectiveness = rules.DrugStartRating;
            entry.DrugCost = rules.DrugStartCost;
        }

        return entry;
    }

    /// <summary>Sets the markup on the bill for treating a disease, in per cent.</summary>
    public bool SetTreatmentPrice(DiseaseDefinition disease, DiseaseRules rules, int percent)
    {
        DiseaseCase entry = CaseOf(disease, rules);
        if (!entry.Discovered)
        {
            return false;
        }

        // Held between 50 and 200 per cent.
        entry.PricePercent = Math.Clamp(percent, DiseaseCase.MinPrice, DiseaseCase.MaxPrice);
        return true;
    }

    /// <summary>What the disease is worth under the reputation the hospital has for treating it.</summary>
    public int ExpectedPrice(DiseaseDefinition disease, DiseaseRules rules)
    {
        DiseaseCase entry = PeekCase(disease, rules);
        long cure = rules.CurePrice(disease);
        // A reputation above 500 raises the price, and the price never falls below the cure price.
        // A cure price of 200 becomes 300 at a reputation of 750 and stays 200 at 400. A disease
        // with no reputation of its own uses the hospital's.
        return (int)Math.Max(cure, cure * (entry.Reputation ?? Reputation) / 500);
    }

    /// <summary>The bill for treating a disease, at the price the player has set.</summary>
    public int TreatmentPrice(DiseaseDefinition disease, DiseaseRules rules)
    {
        DiseaseCase entry = PeekCase(disease, rules);
        // At 150 per cent, an expected 300 bills 450.
        return (int)(ExpectedPrice(disease, rules) * (long)entry.PricePercent / 100);
    }

    /// <summary>The object the hand is carrying, if it is.</summary>
    public CarriedObject? Carried { get; internal set; }

    /// <summary>
    /// Puts back the balance and the loan, clearing the statement and this month's money flows.
    /// </summary>
    internal void ImportFinances(long balance, long loan)
    {
        Balance = balance;
        // A negative loan is read as none.
        Loan = Math.Max(0, loan);
        _transactions.Clear();
        MoneyInThisMonth = 0;
        MoneyOutThisMonth = 0;
    }

    /// <summary>Takes the hospital's accumulated records from a saved game back.</summary>
    internal void ImportRecords(int visitors, int cured, int deaths, int reputation,
        long value, IReadOnlyList<MonthStatistics> months, IReadOnlyList<Transaction> statement)
    {
        Visitors = visitors;
        Cured = cured;
        Deaths = deaths;
        // Visits are rebuilt as the starting weight plus the recorded visitors, with the saved
        // reputation spread over them.
        ReputationVisits = StartReputationVisits + Math.Max(0, visitors);
        ReputationScore = (long)Math.Clamp(reputation, MinReputation, MaxReputation) * ReputationVisits;
        foreach (DiseaseCase entry in _casebook.Values)
        {
            if (entry.ReputationVisits != 0)
            {
                entry.ReputationVisits = StartReputationVisits + Math.Max(0, entry.Recoveries + entry.Fatalities + entry.TurnedAway);
                // Each weighted entry is given the hospital's reputation, not its own.
                entry.ReputationScore = Reputation * (long)entry.ReputationVisits;
            }
        }

        Value = value;
        if (months.Count > 0)
        {
            _statistics.Clear();
            _statistics.AddRange(months);
        }

        // Log puts each transaction in front, so the statement has to come oldest first to end up
        // newest first. Only the last twenty are kept.
        foreach (Transaction transaction in statement)
        {
            Log(transaction);
        }
    }

    internal void Spend(long tick, int amount, TransactionKind kind, string subject)
    {
        // Free build leaves the balance, the month's totals and the statement alone.
        if (FreeBuild)
        {
            return;
        }

        Balance -= amount;
        MoneyOutThisMonth += amount;
        // Each line records the balance after it.
        Log(new Transaction(tick, kind, subject, -amount, Balance));
    }

    /// <summary>Records money coming into the hospital.</summary>
    internal void Receive(long tick, int amount, TransactionKind kind, string subject)
    {
        if (FreeBuild)
        {
            return;
        }

        Balance += amount;
        MoneyInThisMonth += amount;
        Log(new Transaction(tick, kind, subject, amount, Balance));
    }

    internal void PayWages(long tick, int wages)
    {
        // Keeps empty wage lines out of the statement.
        if (wages != 0)
        {
            Spend(tick, wages, TransactionKind.Wages, string.Empty);
        }
    }

    /// <summary>Puts a treated patient's bill to account, which comes later for a patient who is insured.</summary>
    internal void ReceiveForTreatment(long tick, DiseaseCase entry, int amount, int insuranceCompany)
    {
        if (insuranceCompany > 0)
        {
            // The slot, numbered from one, picks the company, and the company's delay picks the
            // month. The delays run up to 10, inside the twelve months kept. A delay of 3 puts the
            // amount in month 3, which the fourth PayInsurance after it pays out.
            _insuranceOwed[insuranceCompany - 1, InsurerPaymentDelay(_insurers[insuranceCompany - 1])] += amount;
        }
        else
        {
            Receive(tick, amount, TransactionKind.Treatment, entry.DiseaseId);
        }

        // The disease is credited at once, even when the insurer's money comes later.
        entry.MoneyEarned += amount;
    }

    /// <summary>Pays the money a company's month comes due, and slides what is still due along for the next one.</summary>
    internal void PayInsurance(long tick)
    {
        for (int company = 0; company < InsuranceCompanies; company++)
        {
            // Month 0 is paid, then every later month moves one place nearer and the last is
            // emptied, so no amount is paid twice.
            long owed = _insuranceOwed[company, 0];
            if (owed > 0)
            {
                Receive(tick, checked((int)owed), TransactionKind.Insurance, (company + 1).ToString(CultureInfo.InvariantCulture));
            }

            for (int month = 0; month < InsuranceMonths - 1; month++)
            {
                _insuranceOwed[company, month] = _insuranceOwed[company, month + 1];
            }

            _insuranceOwed[company, InsuranceMonths - 1] = 0;
        }
    }

    /// <summary>Pays for the drug used in treating a disease.</summary>
    internal void PayForDrug(long tick, DiseaseCase entry, int company)
    {
        if (entry.DrugCost != 0)
        {
            Spend(tick, entry.DrugCost, TransactionKind.DrugCost, company.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The reputation the books give for a number of patients and a score for each of them.</summary>
    internal static int ReputationOf(long score, int visits) =>
        visits > 0 ? (int)Math.Clamp(score / visits, MinReputation, MaxReputation) : AverageReputation;

    /// <summary>Counts a patient's reputation points against the hospital and, where the disease could be known, against it as well.</summary>
    internal void CountPatient(DiseaseCase? entry, bool visit, int points)
    {
        int count = visit ? 1 : 0;
        ReputationVisits += count;
        // One point is worth 500 in the score. With a score of 10000 over 20 visits, a visiting
        // patient with 2 points makes 11000 over 21, which is a reputation of 523.
        ReputationScore += points * ReputationPerPoint;
        // An entry with no visits is left as it is.
        if (entry is { ReputationVisits: > 0 })
        {
            entry.ReputationVisits += count;
            entry.ReputationScore += points * ReputationPerPoint;
        }

        NoteReputation();
    }

    /// <summary>Moves the hospital's whole reputation by a percentage of how many patients it has had.</summary>
    internal int ChangeReputationPercent(int percent)
    {
        int before = Reputation;
        // The change is a whole percentage of the visits, cut down. At 20 visits, 10 per cent adds
        // 1000 and raises the reputation by 50, while 3 per cent adds nothing.
        ReputationScore += PercentOfVisits(ReputationVisits, percent) * ReputationPerPoint;
        NoteReputation();
        return Reputation - before;
    }

    /// <summary>Moves one disease's reputation by a percentage of how many patients it has had.</summary>
    internal static void ChangeReputationPercent(DiseaseCase entry, int percent) =>
        entry.ReputationScore += PercentOfVisits(entry.ReputationVisits, percent) * ReputationPerPoint;

    /// <summary>Moves the hospital's own reputation by a fixed amount, on the 0 to 1000 scale.</summary>
    internal int ShiftReputation(int amount)
    {
        int before = Reputation;
        // Weighting by the visits moves the average by exactly the amount. The score is not held
        // to the scale, so a reputation pushed past 1000 or below 0 must first come back by the
        // excess before it moves again.
        ReputationScore += amount * (long)ReputationVisits;
        NoteReputation();
        return Reputation - before;
    }

    /// <summary>
    /// A percentage of a number of visits.
    /// </summary>
    private static long PercentOfVisits(int visits, int percent) => (long)visits * percent / 100;

    /// <summary>Sets the hospital's reputation, in the 0 to 1000 scale it is quoted on.</summary>
    internal void SetReputation(int reputation)
    {
        ReputationScore = (long)Math.Clamp(reputation, MinReputation, MaxReputation) * ReputationVisits;
        NoteReputation();
    }

    /// <summary>Keeps the record of the year's lowest reputation up to date.</summary>
    private void NoteReputation() => LowestReputationThisYear = Math.Min(LowestReputationThisYear, Reputation);

    internal void ImportYear(int visitors, int cured, int deaths, int notCured, int lowestReputation)
    {
        VisitorsThisYear = Math.Max(0, visitors);
        CuredThisYear = Math.Max(0, cured);
        DeathsThisYear = Math.Max(0, deaths);
        NotCuredThisYear = Math.Max(0, notCured);
        // The lowest can be no less than zero and no more than the reputation now.
        LowestReputationThisYear = Math.Clamp(lowestReputation, MinReputation, Reputation);
    }

    /// <summary>Counts one patient who left without being cured.</summary>
    internal void UpdateNotCuredCounts(ReputationChange reason, DiseaseCase entry)
    {
        NotCured++;
        NotCuredThisYear++;
        if (reason == ReputationChange.Kicked)
        {
            entry.TurnedAway++;
        }

        if (reason == ReputationChange.OverPriced)
        {
            NotPaying++;
            LastNotPayingDisease = entry.DiseaseId;
        }
    }

    /// <summary>Works out the hospital's price level, and issues advice if the hospital is over- or under-pricing.</summary>
    /// <remarks>
    /// The price level is the hospital's total bill over what all its treatments are worth,
    /// expressed as a percentage -- 100 is a hospital whose bills match the worth of its
    /// treatments.
    /// </remarks>
    internal void UpdatePriceLevel(DiseaseRules rules)
    {
        long costs = 0;
        long totalCost = 0;
        DiseaseCase? highest = null;
        DiseaseCase? lowest = null;
        foreach (DiseaseDefinition disease in DiseaseCatalog.All)
        {
            if (!IsAvailableProcedure(disease, rules))
            {
                continue;
            }

            // PeekCase leaves the casebook unchanged for diseases not yet entered.
            DiseaseCase entry = PeekCase(disease, rules);
            costs += TreatmentPrice(disease, rules);
            totalCost += ExpectedPrice(disease, rules);
            // The comparisons are strict, so the first entry found wins a tie.
            if (highest is null || entry.PricePercent > highest.PricePercent)
            {
                highest = entry;
            }

            if (lowest is null || entry.PricePercent < lowest.PricePercent)
            {
                lowest = entry;
            }
        }

        // Billing 4500 against a worth of 3000 gives 150, which is not above HighPriceLevel, so no
        // advice follows. With nothing counted, the level is 100.
        PriceLevel = totalCost > 0 ? (int)Math.Clamp(costs * 100 / totalCost, 0, MaxPriceLevel) : 100;
        if (PriceLevel > HighPriceLevel && highest is not null)
        {
            AdvisePrice(PriceJudgment.Over, highest);
        }
        else if (PriceLevel > 0 && PriceLevel < LowPriceLevel && lowest is not null)
        {
            AdvisePrice(PriceJudgment.Under, lowest);
        }
    }

    /// <summary>
    /// Whether a disease counts towards the hospital's price level -- a diagnostic procedure
    /// once its room is discovered, or a disease that occurs, has been discovered and whose
    /// treatment rooms are all discovered.
    /// </summary>
    private bool IsAvailableProcedure(DiseaseDefinition disease, DiseaseRules rules)
    {
        if (disease.IsPseudo)
        {
            // A pseudo disease counts only as "diag_" followed by the id of a discovered room.
            return disease.Id.StartsWith("diag_", StringComparison.Ordinal) &&
                IsRoomDiscovered(disease.Id["diag_".Length..]);
        }

        return rules.Frequency(disease) != DiseaseFrequency.None &&
            PeekCase(disease, rules) is { Discovered: true } &&
            disease.TreatmentRooms.All(IsRoomDiscovered);
    }

    /// <summary>Records price advice, its judgment and the disease it was about.</summary>
    internal void AdvisePrice(PriceJudgment judgment, DiseaseCase entry)
    {
        PriceAdvices++;
        LastPriceJudgment = judgment;
        LastPriceAdviceDisease = entry.DiseaseId;
    }

    internal void Borrow(long tick, bool asMuchAsAllowed)
    {
        long limit = MaxLoan;
        // A loan is refused unless a whole step still fits. Borrowing as much as allowed then
        // takes the rest, which need not be a multiple of the step: a limit of 32000 with 10000
        // owed borrows 22000.
        if (Loan + LoanStep > limit)
        {
            return;
        }

        long amount = asMuchAsAllowed ? limit - Loan : LoanStep;
        Loan += amount;
        Receive(tick, checked((int)amount), TransactionKind.Loan, string.Empty);
    }

    internal void Repay(long tick, bool asMuchAsPossible)
    {
        // One step, or what is left of the loan if that is less.
        long amount = Math.Min(LoanStep, Loan);
        if (asMuchAsPossible && Balance > LoanStep)
        {
            // With more than a step in hand, this repays the most whole steps the balance covers,
            // up to the loan. A balance of 17300 repays 15000.
            amount = Math.Min(Loan, Balance / LoanStep * LoanStep);
        }

        // A repayment never takes the balance below zero.
        if (Loan > 0 && Balance >= amount)
        {
            Loan -= amount;
            Spend(tick, checked((int)amount), TransactionKind.LoanRepayment, string.Empty);
        }
    }

    /// <summary>
    /// Closes off the month's money books against the wages the hospital last paid.
    /// </summary>
    internal void RecordMonth(int wages)
    {
        _statistics.Add(new MonthStatistics(MoneyInThisMonth, MoneyOutThisMonth, wages,
            Balance, Visitors, Cured, Deaths, Reputation));
        MoneyInThisMonth = 0;
        MoneyOutThisMonth = 0;
    }

    /// <summary>Sets the player's salary, and the salary raises are measured from.</summary>
    public void BringSalary(long salary)
    {
        PlayerSalary = Math.Clamp(salary, 0L, MaxPlayerSalary);
        StartSalary = PlayerSalary;
    }

    private void Log(Transaction transaction)
    {
        // Newest first. Past twenty, the oldest drops off.
        _transactions.Insert(0, transaction);
        if (_transactions.Count > LogLength)
        {
            _transactions.RemoveAt(_transactions.Count - 1);
        }
    }

    #endregion

    #region Opening

    internal void Open() => IsOpen = true;

    /// <summary>Holds or releases the opening watch; releasing it starts the count again.</summary>
    internal void HoldOpeningWatch(bool hold)
    {
        if (IsOpen || hold == IsOpeningWatchHeld)
        {
            return;
        }

        IsOpeningWatchHeld = hold;
        if (!hold)
        {
            // Releasing starts a full count again rather than carrying on from where it was held.
            OpenTimer = OpeningSegments;
            OpenTickTimer = OpeningTickRate;
        }
    }

    /// <summary>Counts the opening watch down by a tick, opening the hospital once it has run out.</summary>
    internal void TickOpeningWatch()
    {
        if (IsOpen || IsOpeningWatchHeld)
        {
            return;
        }

        // The reset is checked before the opening, so the count reaches -1 and the hospital opens
        // a tick later, as HoursUntilOpen counts it.
        if (OpenTickTimer == 0 && OpenTimer >= 0)
        {
            OpenTickTimer = OpeningTickRate;
            OpenTimer--;
            return;
        }

        if (OpenTimer == -1)
        {
            Open();
            return;
        }

        OpenTickTimer--;
    }

    #endregion

    #region Year end

    /// <summary>
    /// Raises the salary when the hospital has done well enough.
    /// </summary>
    private static readonly int[] RaiseScores = [10, 60, 70, 75, 80, 90, 95, 100, 105,
        110, 120, 130, 150, 175];
    private static readonly int[] RaisePercents = [0, 5, 6, 7, 8, 9, 10, 50, 55, 56, 58,
        60, 62, 64, 65];
    private static readonly int[] CeilingRaisePercents = [0, 0, 0, 0, 0, 2, 3, 4, 5,
        5, 5, 6, 7, 7, 7];

    /// <summary>Ends the game once, offering a new salary when it was won.</summary>
    internal void End(EndOutcome outcome, EndGoal? lostTo, SimRandom random)
    {
        // Only the first outcome other than the default is kept. Later calls change nothing.
        if (Outcome == default && outcome != default)
        {
            Outcome = outcome;
            LostTo = lostTo;
            if (outcome == EndOutcome.Won)
            {
                // A score of 100 offers between 105 and 110 per cent of the present salary.
                OfferSalary(100, random);
            }
        }
    }

    /// <summary>Offers the player a salary of half the score plus between 55 and 60 per cent of the present one.</summary>
    internal void OfferSalary(int score, SimRandom random)
    {
        int percent = score / 2 + random.Triangular(55, 60);
        // A player who cheated is offered only the present salary. A salary of 10000 at 107 per
        // cent offers 10700.
        SalaryOffer = Cheated ? PlayerSalary : Math.Min(MaxPlayerSalary, PlayerSalary * percent / 100);
        SalaryOffers++;
    }

    internal void DeclineSalaryOffer()
    {
        // Only a standing offer after a win can be declined.
        if (Outcome != EndOutcome.Won || SalaryOffer <= 0)
        {
            return;
        }

        SalaryOffer = 0;
        IsSalaryOfferDeclined = true;
        SkipsNextSalaryOffer = true;
    }

    /// <summary>Offers the salary again after a declined offer, passing over the first chance.</summary>
    internal void CheckSalaryOfferAgain(int score, SimRandom random)
    {
        if (!IsSalaryOfferDeclined || SalaryOffer > 0)
        {
            return;
        }

        // The first check after declining is passed over. Only later checks may offer again, and
        // only for a score of 100 or more.
        if (SkipsNextSalaryOffer)
        {
            SkipsNextSalaryOffer = false;
            return;
        }

        if (score >= 100)
        {
            OfferSalary(score, random);
        }
    }

    /// <summary>The salary raised for the score, by less once it is past its ceiling or the most the score allows.</summary>
    internal static long RaisedSalary(long salary, int score, long startSalary, int scoreMaxIncrease)
    {
        int index = 0;
        // The index counts the thresholds the score is above, from 0 to 14, one for each of the
        // fifteen percentages. A score of 72 is above 10, 60 and 70, which gives index 3: 7 per
        // cent, or 0 past the ceiling.
        while (index < RaiseScores.Length && score > RaiseScores[index])
        {
            index++;
        }

        // The full raise applies while the salary is within scoreMaxIncrease per cent of the start
        // and no more than RaiseCeilingSalary. Starting at 10000 with 300, it lasts until 30000.
        int percent = salary <= startSalary * scoreMaxIncrease / 100 && salary <= RaiseCeilingSalary
            ? RaisePercents[index]
            : CeilingRaisePercents[index];
        // The salary never falls and is never raised past MaxPlayerSalary.
        return Math.Max(salary, Math.Min(MaxPlayerSalary, RaisedSalary(salary, percent)));
    }

    /// <summary>
    /// The result is cut down: 10001 at 5 per cent gives 10501.
    /// </summary>
    internal static long RaisedSalary(long salary, int percent) => salary * (100 + percent) / 100;

    internal void RaiseSalary(int score, int scoreMaxIncrease) =>
        PlayerSalary = RaisedSalary(PlayerSalary, score, StartSalary, scoreMaxIncrease);

    /// <summary>Pays out last year's awards and starts the year's counts again.</summary>
    internal void OnEndYear(long tick)
    {
        int trophyMoney = 0;
        int awardMoney = 0;
        for (int index = 0; index < _lastYearAwards.Count; index++)
        {
            YearEndAward award = _lastYearAwards[index];
            bool trophy = YearEndAwards.IsTrophy(award.Kind);
            // Under free build, reputation awards are neither counted nor turned into money.
            if (award.Reputation != 0 && !FreeBuild)
            {
                if (award.Reputation > 0 ? Reputation >= MaxReputation : Reputation <= MinReputation)
                {
                    // A reputation already at its limit is paid in money instead.
                    award = award with
                    {
                        Money = award.Money + (trophy ? 5000 : Math.Sign(award.Reputation) * 2500),
                        Reputation = 0
                    };
                    // Written back so the list shows the money paid in place of the reputation.
                    _lastYearAwards[index] = award;
                }
                else
                {
                    // The award's reputation is a percentage of the hospital's visits.
                    ChangeReputationPercent(award.Reputation);
                }
            }

            if (trophy)
            {
                trophyMoney += award.Money;
            }
            else
            {
                awardMoney += award.Money;
            }
        }

        if (trophyMoney != 0)
        {
            Receive(tick, trophyMoney, TransactionKind.TrophyBonus, string.Empty);
        }

        if (awardMoney != 0)
        {
            Receive(tick, awardMoney, TransactionKind.AwardBonus, string.Empty);
        }

        Explosions = 0;
        RatShotsThisYear = 0;
        RatsKilledThisYear = 0;
        SodasSold = 0;
        VisitorsThisYear = 0;
        Vips.ThisYear = 0;
        Vips.PleasedThisYear = 0;
        Vips.ScoreSumThisYear = 0;
        CuredThisYear = 0;
        NotCuredThisYear = 0;
        DeathsThisYear = 0;
        EmergenciesThisYear = 0;
        EmergencyVictimsThisYear = 0;
        EmergencySavedThisYear = 0;
        ResearchDistributedThisYear = 0;
        _awardMonths.Clear();
        // Reset after the awards, so the new year starts from the reputation they left.
        LowestReputationThisYear = Reputation;
        InflationYears++;
    }

    internal void SetYearAwards(IEnumerable<YearEndAward> awards)
    {
        _lastYearAwards.Clear();
        _lastYearAwards.AddRange(awards);
    }

    internal void RecordAwardMonth(AwardMonth month) => _awardMonths.Add(month);

    /// <summary>Puts back the reputation figures a saved game last wrote down.</summary>
    internal void ImportReputation(long score, int visits)
    {
        ReputationVisits = Math.Max(1, visits);
        // Visits are at least one, and the score stays within 0 to 1000 for each visit.
        ReputationScore = Math.Clamp(score, MinReputation, 1000L * ReputationVisits);
    }

    /// <summary>Takes back what insurers still owed when the game was saved.</summary>
    /// <remarks>
    /// Each row is the company, the month it is owed in and what it is owed. The month has to
    /// exist or the figure has nowhere to be.
    /// </remarks>
    internal void ImportInsuranceOwed(IReadOnlyList<(int Company, int Month, long Owed)> owed)
    {
        if (owed.Count == 0)
        {
            // Insurance was not a part of every save, and an older one leaves what was
            // already there.
            return;
        }

        // A list with rows replaces everything owed, including months it does not name.
        Array.Clear(_insuranceOwed);
        foreach ((int company, int month, long still) in owed)
        {
            // Rows outside the companies and months, and figures of zero or less, are dropped.
            // Rows for the same month add up.
            if (company is >= 1 and <= InsuranceCompanies &&
                month is >= 0 and < InsuranceMonths && still > 0)
            {
                _insuranceOwed[company - 1, month] += still;
            }
        }
    }

    /// <summary>Puts back the price level a saved game wrote down.</summary>
    internal void ImportPriceLevel(int level) => PriceLevel = Math.Clamp(level, 0, MaxPriceLevel);

    #endregion

    #region Reading

    /// <summary>Writes the hospital in the newest layout, field for field in the order Read takes it.</summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt64(Balance);
        writer.WriteInt32(_transactions.Count);
        foreach (Transaction transaction in _transactions)
        {
            writer.WriteInt64(transaction.Hour);
            writer.WriteByte((byte)transaction.Kind);
            writer.WriteString(transaction.Subject);
            writer.WriteInt32(transaction.Amount);
            writer.WriteInt64(transaction.Balance);
        }

        writer.WriteInt32(Visitors);
        writer.WriteInt32(Cured);
        writer.WriteInt32(SodasSold);
        writer.WriteInt32(Deaths);
        writer.WriteInt32(NotCured);
        writer.WriteInt32(Reputation);
        writer.WriteInt32(InflationYears);
        writer.WriteInt64(Value);
        writer.WriteInt32(VisitorsThisYear);
        writer.WriteInt32(CuredThisYear);
        writer.WriteInt32(DeathsThisYear);
        writer.WriteInt32(NotCuredThisYear);
        writer.WriteInt32(LowestReputationThisYear);
        writer.WriteInt32(_lastYearAwards.Count);
        foreach (YearEndAward award in _lastYearAwards)
        {
            writer.WriteByte((byte)award.Kind);
            writer.WriteInt32(award.Money);
            writer.WriteInt32(award.Reputation);
            writer.WriteInt32(award.Detail);
        }

        writer.WriteInt64(Loan);
        writer.WriteInt32(InterestRate);
        writer.WriteByte((byte)Outcome);
        writer.WriteBool(LostTo is not null);
        if (LostTo is { } goal)
        {
            writer.WriteByte((byte)goal.Criterion);
            writer.WriteInt32(goal.Group);
            writer.WriteBool(goal.AtLeast);
            writer.WriteInt32(goal.Value);
            writer.WriteInt32(goal.Bound);
            writer.WriteInt32(goal.Start);
        }

        writer.WriteInt32(_discoveredRooms.Count);
        foreach (string room in _discoveredRooms)
        {
            writer.WriteString(room);
        }

        writer.WriteInt64(MoneyInThisMonth);
        writer.WriteInt64(MoneyOutThisMonth);
        writer.WriteInt32(_statistics.Count);
        foreach (MonthStatistics month in _statistics)
        {
            writer.WriteInt64(month.MoneyIn);
            writer.WriteInt64(month.MoneyOut);
            writer.WriteInt32(month.Wages);
            writer.WriteInt64(month.Balance);
            writer.WriteInt32(month.Visitors);
            writer.WriteInt32(month.Cures);
            writer.WriteInt32(month.Deaths);
            writer.WriteInt32(month.Reputation);
        }

        writer.WriteBool(Cheated);
        writer.WriteInt64(PlayerSalary);
        writer.WriteInt64(SalaryOffer);
        writer.WriteInt64(StartSalary);
        writer.WriteInt32(SalaryOffers);
        writer.WriteBool(IsSalaryOfferDeclined);
        writer.WriteBool(SkipsNextSalaryOffer);
        writer.WriteByte((byte)ActiveCheats);
        writer.WriteInt64(SpawnAttempts);
        writer.WriteInt32(RadiatorHeat);
        writer.WriteBool(IsHeatingBroken);
        writer.WriteInt32(SavedRadiatorHeat);
        writer.WriteInt32(BoilerRepairCount);
        writer.WriteInt32(DisasterlessDays);
        writer.WriteDecimal(AccruedHeating);
        writer.WriteBool(IsOpen);
        writer.WriteInt32(OpenTimer);
        writer.WriteInt32(OpenTickTimer);
        Policies.Write(writer);
        Vips.Write(writer);
        Emergencies.Write(writer);
        Epidemics.Write(writer);
        writer.WriteInt32(_ratholes.Count);
        foreach (Rathole hole in _ratholes)
        {
            Rat.WriteRathole(writer, hole);
        }

        for (int company = 0; company < InsuranceCompanies; company++)
        {
            for (int month = 0; month < InsuranceMonths; month++)
            {
                writer.WriteInt64(_insuranceOwed[company, month]);
            }
        }

        writer.WriteInt32(_casebook.Count);
        foreach (DiseaseCase entry in _casebook.Values)
        {
            writer.WriteString(entry.DiseaseId);
            writer.WriteInt32(entry.PricePercent);
            writer.WriteBool(entry.Discovered);
            writer.WriteInt64(entry.MoneyEarned);
            writer.WriteInt32(entry.CureEffectiveness);
            writer.WriteInt32(entry.DrugCost);
            writer.WriteInt32(entry.Recoveries);
            writer.WriteInt32(entry.Fatalities);
            writer.WriteBool(entry.Reputation is not null);
            writer.WriteInt32(entry.Reputation ?? 0);
            writer.WriteInt32(entry.TurnedAway);
            // The flag Read drops.
            writer.WriteBool(false);
        }

        Research.Write(writer);
        writer.WriteInt32(AutopsiesDiscovered);
        writer.WriteBool(Rebuild is not null);
        Rebuild?.Write(writer);
        writer.WriteBool(Littered);
        writer.WriteBool(HandymanPrioritiesChanged);
        writer.WriteBool(DidItOnFloor);
        writer.WriteBool(IsOpeningWatchHeld);
        writer.WriteInt32(Explosions);
        writer.WriteInt32(PriceAdvices);
        writer.WriteByte((byte)LastPriceJudgment);
        writer.WriteString(LastPriceAdviceDisease);
        writer.WriteInt32(NotPaying);
        writer.WriteString(LastNotPayingDisease);
        writer.WriteInt32(DiseaseReports.Count);
        foreach (DiseaseReport report in DiseaseReports)
        {
            writer.WriteString(report.DiseaseId);
            writer.WriteInt64(report.Expires);
        }

        writer.WriteBool(Epidemics.Report is not null);
        if (Epidemics.Report is { } epidemic)
        {
            writer.WriteString(epidemic.DiseaseId);
            writer.WriteByte((byte)epidemic.Outcome);
            writer.WriteInt32(epidemic.Amount);
            writer.WriteInt64(epidemic.Expires);
        }

        foreach (int insurer in _insurers)
        {
            writer.WriteByte((byte)insurer);
        }

        writer.WriteBool(LastPoach is not null);
        if (LastPoach is { } poach)
        {
            writer.WriteInt32(poach.StaffId);
            writer.WriteBool(poach.Listened);
            writer.WriteInt64(poach.Tick);
        }

        writer.WriteBool(Carried is not null);
        if (Carried is { } carried)
        {
            writer.WriteString(carried.ObjectType);
            writer.WriteTile(carried.Tile);
            writer.WriteByte((byte)carried.Orientation);
            writer.WriteBool(carried.Plant is not null);
            carried.Plant?.Write(writer);
        }

        writer.WriteString(Name);
        writer.WriteInt64(ReputationScore);
        writer.WriteInt32(ReputationVisits);
        // In the casebook's ordinal order, as Read expects.
        foreach (DiseaseCase entry in _casebook.Values)
        {
            writer.WriteInt64(entry.ReputationScore);
            writer.WriteInt32(entry.ReputationVisits);
        }

        writer.WriteInt32(PriceLevel);
        writer.WriteBool(LastLitterTile is not null);
        if (LastLitterTile is { } litter)
        {
            writer.WriteTile(litter);
        }

        writer.WriteInt32(RatShotsThisYear);
        writer.WriteInt32(RatsKilledThisYear);
        writer.WriteInt32(PopulationPercent);
        writer.WriteInt32(EmergenciesThisYear);
        writer.WriteInt32(EmergencyVictimsThisYear);
        writer.WriteInt32(EmergencySavedThisYear);
        writer.WriteInt32(ResearchDistributedThisYear);
        writer.WriteInt32(_awardMonths.Count);
        foreach (AwardMonth month in _awardMonths)
        {
            writer.WriteInt32(month.Reputation);
            writer.WriteInt32(month.StaffHappiness);
            writer.WriteInt32(month.PatientHappiness);
            writer.WriteInt32(month.PlantsWatered);
            writer.WriteInt32(month.Waiting);
        }

        NetMission.Write(writer);
        writer.WriteInt32(PlantCare);
        writer.WriteBool(IsVacant);
    }

    /// <summary>Reads a player's hospital from a saved game, leaving out what older versions did not write.</summary>
    internal static Hospital Read(SimReader reader, int player)
    {
        // Fields are read in exactly the order they were written. A version of 0 reads every field
        // that later versions added.
        var hospital = new Hospital(player, reader.ReadInt64());

        int transactionCount = reader.ReadCount(LogLength);
        for (int index = 0; index < transactionCount; index++)
        {
            long tick = reader.ReadInt64();
            byte kind = reader.ReadByte();
            // Kinds past the last known one are rejected rather than cast to an undefined value.
            if (kind > 26)
            {
                throw new InvalidDataException($"Unknown transaction kind {kind}.");
            }

            hospital._transactions.Add(new Transaction(tick, (TransactionKind)kind, reader.ReadString(MaxCases),
                reader.ReadInt32(), reader.ReadInt64()));
        }

        hospital.Visitors = reader.ReadInt32();
        hospital.Cured = reader.ReadInt32();
        hospital.SodasSold = reader.ReadInt32();
        hospital.Deaths = reader.ReadInt32();
        hospital.NotCured = reader.ReadInt32();
        int reputation = reader.ReadInt32();
        hospital.InflationYears = reader.ReadInt32();
        hospital.Value = reader.ReadInt64();
        hospital.VisitorsThisYear = reader.ReadInt32();
        hospital.CuredThisYear = reader.ReadInt32();
        hospital.DeathsThisYear = reader.ReadInt32();
        hospital.NotCuredThisYear = reader.ReadInt32();
        hospital.LowestReputationThisYear = reader.ReadInt32();

        int awardCount = reader.ReadCount(MaxYearEndAwards);
        for (int index = 0; index < awardCount; index++)
        {
            byte kind = reader.ReadByte();
            if (kind > 36)
            {
                throw new InvalidDataException($"Unknown year end award {kind}.");
            }

            int money = reader.ReadInt32();
            int awardReputation = reader.ReadInt32();
            int companyPrizes = reader.Version is >= 113 or 0 ? reader.ReadInt32() : 0;
            hospital._lastYearAwards.Add(new YearEndAward((YearEndAwardKind)kind, money, awardReputation, companyPrizes));
        }

        hospital.Loan = reader.ReadInt64();
        hospital.InterestRate = reader.ReadInt32();
        if (reader.Version is not 0 and < 109)
        {
            // Older saves carried figures that are no longer kept.
            reader.ReadInt32();
            reader.ReadDecimal();
            reader.ReadDecimal();
        }

        byte outcome = reader.ReadByte();
        if (outcome > 2)
        {
            throw new InvalidDataException($"Unknown outcome {outcome}.");
        }

        hospital.Outcome = (EndOutcome)outcome;
        if (reader.ReadBool())
        {
            hospital.LostTo = new EndGoal((EndCriterion)reader.ReadByte(), reader.ReadInt32(), reader.ReadBool(),
                reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        }

        int roomCount = reader.ReadCount(MaxCases);
        for (int index = 0; index < roomCount; index++)
        {
            hospital._discoveredRooms.Add(reader.ReadString(MaxCases));
        }

        hospital.MoneyInThisMonth = reader.ReadInt64();
        hospital.MoneyOutThisMonth = reader.ReadInt64();
        // This drops the month the constructor added, so only the saved months remain.
        hospital._statistics.Clear();
        int monthCount = reader.ReadCount(MaxStatisticsMonths);
        for (int index = 0; index < monthCount; index++)
        {
            hospital._statistics.Add(new MonthStatistics(reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt32(),
                reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()));
        }

        hospital.Cheated = reader.ReadBool();
        hospital.PlayerSalary = reader.ReadInt64();
        hospital.SalaryOffer = reader.ReadInt64();
        if (reader.Version is >= 110 or 0)
        {
            hospital.StartSalary = reader.ReadInt64();
            hospital.SalaryOffers = reader.ReadInt32();
            hospital.IsSalaryOfferDeclined = reader.ReadBool();
            hospital.SkipsNextSalaryOffer = reader.ReadBool();
        }
        else
        {
            // Saves of this age kept no count, so a standing offer counts as one. The start salary
            // stays at StartPlayerSalary.
            hospital.SalaryOffers = hospital.SalaryOffer > 0 ? 1 : 0;
        }

        byte cheats = reader.ReadByte();
        if (cheats > 63)
        {
            throw new InvalidDataException($"Unknown toggle cheats {cheats}.");
        }

        hospital.ActiveCheats = (ToggleCheats)cheats;
        hospital.SpawnAttempts = reader.ReadInt64();
        hospital.RadiatorHeat = reader.ReadInt32();
        hospital.IsHeatingBroken = reader.ReadBool();
        hospital.SavedRadiatorHeat = reader.ReadInt32();
        hospital.BoilerRepairCount = reader.ReadInt32();
        hospital.DisasterlessDays = reader.ReadInt32();
        hospital.AccruedHeating = reader.ReadDecimal();
        hospital.IsOpen = reader.ReadBool();
        hospital.OpenTimer = reader.ReadInt32();
        hospital.OpenTickTimer = reader.ReadInt32();
        hospital.Policies = HospitalPolicies.Read(reader);
        hospital.Vips = VipVisits.Read(reader);
        hospital.Emergencies = HospitalEmergencies.Read(reader);
        hospital.Epidemics = HospitalEpidemics.Read(reader);

        int ratholeCount = reader.ReadCount(MaxRatholes);
        for (int index = 0; index < ratholeCount; index++)
        {
            hospital._ratholes.Add(Rat.ReadRathole(reader));
        }

        for (int company = 0; company < InsuranceCompanies; company++)
        {
            if (reader.Version is >= 106 or 0)
            {
                for (int month = 0; month < InsuranceMonths; month++)
                {
                    hospital._insuranceOwed[company, month] = reader.ReadInt64();
                }
            }
            else
            {
                // Older saves kept three months, the latest first.
                for (int month = 0; month < OldInsuranceMonths; month++)
                {
                    // The first value read goes into month 2 and the last into month 0, the one
                    // paid next.
                    hospital._insuranceOwed[company, OldInsuranceMonths - 1 - month] = reader.ReadInt64();
                }
            }
        }

        int caseCount = reader.ReadCount(MaxCases);
        for (int index = 0; index < caseCount; index++)
        {
            string diseaseId = reader.ReadString(MaxCases);
            var entry = new DiseaseCase(diseaseId, false) { PricePercent = reader.ReadInt32() };
            entry.Discovered = reader.ReadBool();
            entry.MoneyEarned = reader.ReadInt64();
            entry.CureEffectiveness = reader.ReadInt32();
            entry.DrugCost = reader.ReadInt32();
            entry.Recoveries = reader.ReadInt32();
            entry.Fatalities = reader.ReadInt32();
            bool hasReputation = reader.ReadBool();
            int entryReputation = reader.ReadInt32();
            entry.Reputation = hasReputation ? entryReputation : null;
            entry.TurnedAway = reader.ReadInt32();
            if (reader.Version is >= 112 or 0)
            {
                // The flag is read and dropped so the reader stays in step with the save.
                reader.ReadBool();
            }

            DiseaseDefinition? definition = DiseaseCatalog.Find(diseaseId);
            // A disease not treated by drugs always reads a cure effectiveness of 100, whatever
            // was saved.
            if (definition is not null && !ResearchDepartment.IsDrugDisease(definition))
            {
                entry.CureEffectiveness = DiseaseCase.FullEffectiveness;
            }

            if (!hospital._casebook.TryAdd(diseaseId, entry))
            {
                throw new InvalidDataException("Casebook entry '" + diseaseId + "' is given twice.");
            }
        }

        hospital.Research = ResearchDepartment.Read(reader);
        hospital.AutopsiesDiscovered = reader.Version is >= 75 or 0 ? reader.ReadInt32() : 0;
        hospital.Rebuild = (reader.Version is >= 76 or 0) && reader.ReadBool() ? RoomRebuild.Read(reader) : null;
        hospital.Littered = (reader.Version is >= 77 or 0) && reader.ReadBool();
        hospital.HandymanPrioritiesChanged = (reader.Version is >= 78 or 0) && reader.ReadBool();
        hospital.DidItOnFloor = (reader.Version is >= 79 or 0) && reader.ReadBool();
        hospital.IsOpeningWatchHeld = (reader.Version is >= 85 or 0) && reader.ReadBool();
        hospital.Explosions = reader.Version is >= 86 or 0 ? reader.ReadInt32() : 0;

        if (reader.Version is >= 90 or 0)
        {
            hospital.PriceAdvices = reader.ReadInt32();
            byte judgment = reader.ReadByte();
            if (judgment > 2)
            {
                throw new InvalidDataException($"Unknown price judgment {judgment}.");
            }

            hospital.LastPriceJudgment = (PriceJudgment)judgment;
            hospital.LastPriceAdviceDisease = reader.ReadString(MaxCases);
            hospital.NotPaying = reader.ReadInt32();
            hospital.LastNotPayingDisease = reader.ReadString(MaxCases);
        }

        if (reader.Version is >= 93 or 0)
        {
            int reportCount = reader.ReadCount(DiseaseCatalog.All.Count);
            for (int index = 0; index < reportCount; index++)
            {
                hospital.DiseaseReports.Add(new DiseaseReport(reader.ReadString(MaxCases), reader.ReadInt64()));
            }

            if (reader.ReadBool())
            {
                string diseaseId = reader.ReadString(MaxCases);
                byte epidemicOutcome = reader.ReadByte();
                if (epidemicOutcome > 5)
                {
                    throw new InvalidDataException($"Unknown epidemic outcome {epidemicOutcome}.");
                }

                hospital.Epidemics.Report = new EpidemicReport(diseaseId, (EpidemicOutcome)epidemicOutcome,
                    reader.ReadInt32(), reader.ReadInt64());
            }
        }

        if (reader.Version is >= 95 or 0)
        {
            for (int slot = 0; slot < InsuranceCompanies; slot++)
            {
                byte insurer = reader.ReadByte();
                // Saves may name companies up to eleven. KeepInsurersKnown replaces those above
                // eight.
                if (insurer < 1 || insurer > OldInsuranceCompanyNames)
                {
                    throw new InvalidDataException($"Unknown insurance company {insurer}.");
                }

                hospital._insurers[slot] = insurer;
            }

            hospital.KeepInsurersKnown();
        }

        if ((reader.Version is >= 97 or 0) && reader.ReadBool())
        {
            hospital.LastPoach = new PoachAnswer(reader.ReadInt32(), reader.ReadBool(), reader.ReadInt64());
        }

        if ((reader.Version is >= 98 or 0) && reader.ReadBool())
        {
            string objectId = reader.ReadString(MaxCases);
            TilePosition tile = reader.ReadTile();
            byte direction = reader.ReadByte();
            if (direction > 3)
            {
                throw new InvalidDataException($"Unknown direction {direction}.");
            }

            hospital.Carried = new CarriedObject(objectId, tile, (Direction)direction,
                reader.ReadBool() ? PlantState.Read(reader) : null);
        }

        if (reader.Version is >= 104 or 0)
        {
            hospital.Name = reader.ReadString(MaxNameLength);
        }

        if (reader.Version is >= 105 or 0)
        {
            hospital.ReputationScore = reader.ReadInt64();
            hospital.ReputationVisits = ReadReputationVisits(reader);
            // The entries are read in the casebook's ordinal order of disease ids, so they must
            // have been written in that same order.
            foreach (DiseaseCase entry in hospital._casebook.Values)
            {
                entry.ReputationScore = reader.ReadInt64();
                entry.ReputationVisits = ReadReputationVisits(reader);
            }
        }
        else
        {
            // Older saves kept only the reputation. The weight is rebuilt from the starting visits
            // and every patient who left, with the saved reputation spread over all of them.
            hospital.ReputationVisits = StartReputationVisits + hospital.Cured + hospital.Deaths + hospital.NotCured;
            hospital.ReputationScore = (long)Math.Clamp(reputation, MinReputation, MaxReputation) * hospital.ReputationVisits;
            foreach (DiseaseCase entry in hospital._casebook.Values)
            {
                // An entry without a reputation of its own keeps no weight.
                if (entry.Reputation is int entryReputation)
                {
                    entry.ReputationVisits = StartReputationVisits + entry.Recoveries + entry.Fatalities + entry.TurnedAway;
                    entry.ReputationScore = (long)entryReputation * entry.ReputationVisits;
                }
            }
        }

        if (reader.Version is >= 106 or 0)
        {
            hospital.PriceLevel = Math.Clamp(reader.ReadInt32(), 0, MaxPriceLevel);
        }

        if (reader.Version is >= 109 or 0)
        {
            hospital.LastLitterTile = reader.ReadBool() ? reader.ReadTile() : null;
            hospital.RatShotsThisYear = Math.Max(0, reader.ReadInt32());
            hospital.RatsKilledThisYear = Math.Max(0, reader.ReadInt32());
        }

        if (reader.Version is >= 113 or 0)
        {
            hospital.PopulationPercent = reader.ReadInt32();
            hospital.EmergenciesThisYear = reader.ReadInt32();
            hospital.EmergencyVictimsThisYear = reader.ReadInt32();
            hospital.EmergencySavedThisYear = reader.ReadInt32();
            hospital.ResearchDistributedThisYear = reader.ReadInt32();
            int awardMonthCount = reader.ReadCount(MaxAwardMonths);
            for (int index = 0; index < awardMonthCount; index++)
            {
                hospital._awardMonths.Add(new AwardMonth(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
                    reader.ReadInt32(), reader.ReadInt32()));
            }
        }

        if (reader.Version is >= 118 or 0)
        {
            hospital.NetMission = NetMission.Read(reader);
        }

        if (reader.Version is >= 122 or 0)
        {
            hospital.PlantCare = reader.ReadInt32();
        }

        hospital.IsVacant = (reader.Version is >= 123 or 0) && reader.ReadBool();
        return hospital;
    }

    private static int ReadReputationVisits(SimReader reader)
    {
        int visits = reader.ReadInt32();
        if (visits < 0)
        {
            // Zero is allowed and reads as a reputation of 500.
            throw new InvalidDataException($"Reputation visits {visits} are negative.");
        }

        return visits;
    }

    #endregion
}
