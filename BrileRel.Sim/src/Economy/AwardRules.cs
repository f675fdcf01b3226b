using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Economy;

/// <summary>Award amounts of the year review and of the odd award, as settable values like job costs.</summary>
public sealed class AwardRules
{
    /// <summary>The Cans of Coke amount.</summary>
    public const string CansofCoke = nameof(CansofCoke);

    /// <summary>The Cans of Coke bonus.</summary>
    public const string CansofCokeBonus = nameof(CansofCokeBonus);

    /// <summary>The Reputation amount.</summary>
    public const string Reputation = nameof(Reputation);

    /// <summary>The Reputation trophy bonus.</summary>
    public const string TrophyReputationBonus = nameof(TrophyReputationBonus);

    /// <summary>The all patients cured trophy bonus.</summary>
    public const string TrophyAllCuredBonus = nameof(TrophyAllCuredBonus);

    /// <summary>The no patients dead trophy bonus.</summary>
    public const string TrophyDeathBonus = nameof(TrophyDeathBonus);

    /// <summary>The patients cured trophy bonus.</summary>
    public const string TrophyCuresBonus = nameof(TrophyCuresBonus);

    /// <summary>The mayor's mark trophy bonus.</summary>
    public const string TrophyMayorBonus = nameof(TrophyMayorBonus);

    /// <summary>The mayor's mark amount.</summary>
    public const string TrophyMayor = nameof(TrophyMayor);

    /// <summary>The staff morale trophy amount.</summary>
    public const string TrophyStaffHappiness = nameof(TrophyStaffHappiness);

    /// <summary>The staff morale trophy bonus.</summary>
    public const string TrophyStaffHappinessBonus = nameof(TrophyStaffHappinessBonus);

    /// <summary>The rats killed trophy amount.</summary>
    public const string RatKillsAbsolute = nameof(RatKillsAbsolute);

    /// <summary>The rats killed trophy bonus.</summary>
    public const string RatKillsAbsoluteBonus = nameof(RatKillsAbsoluteBonus);

    /// <summary>The rats-killed percentage trophy amount.</summary>
    public const string RatKillsPercentage = nameof(RatKillsPercentage);

    /// <summary>The rats-killed percentage trophy bonus.</summary>
    public const string RatKillsPercentageBonus = nameof(RatKillsPercentageBonus);

    /// <summary>The Greenest Plant trophy amount.</summary>
    public const string Plant = nameof(Plant);

    /// <summary>The Greenest Plant trophy bonus.</summary>
    public const string PlantBonus = nameof(PlantBonus);

    /// <summary>The patients' reported cures child award bonus.</summary>
    public const string CuresAward = nameof(CuresAward);

    /// <summary>The patients' reported cures child award penalty count.</summary>
    public const string CuresPoor = nameof(CuresPoor);

    /// <summary>The patients' deaths child award bonus.</summary>
    public const string DeathsAward = nameof(DeathsAward);

    /// <summary>The patients' deaths child award penalty count.</summary>
    public const string DeathsPoor = nameof(DeathsPoor);

    /// <summary>The patients' reported cures over deaths child award bonus.</summary>
    public const string CuresVDeathsAward = nameof(CuresVDeathsAward);

    /// <summary>The patients' reported cures over deaths child award penalty count.</summary>
    public const string CuresVDeathsPoor = nameof(CuresVDeathsPoor);

    /// <summary>The reputation child award bonus.</summary>
    public const string ReputationAward = nameof(ReputationAward);

    /// <summary>The reputation child award penalty count.</summary>
    public const string ReputationPoor = nameof(ReputationPoor);

    /// <summary>The hospital value child award bonus.</summary>
    public const string HospValueAward = nameof(HospValueAward);

    /// <summary>The hospital value child award penalty count.</summary>
    public const string HospValuePoor = nameof(HospValuePoor);

    /// <summary>The cure award bonus.</summary>
    public const string CuresBonus = nameof(CuresBonus);

    /// <summary>The cure award penalty.</summary>
    public const string CuresPenalty = nameof(CuresPenalty);

    /// <summary>The cured everyone award bonus.</summary>
    public const string AllCuresBonus = nameof(AllCuresBonus);

    /// <summary>The death award bonus.</summary>
    public const string DeathsBonus = nameof(DeathsBonus);

    /// <summary>The death award penalty.</summary>
    public const string DeathsPenalty = nameof(DeathsPenalty);

    /// <summary>The cures over deaths award bonus.</summary>
    public const string CuresVDeathsBonus = nameof(CuresVDeathsBonus);

    /// <summary>The cures over deaths award penalty.</summary>
    public const string CuresVDeathsPenalty = nameof(CuresVDeathsPenalty);

    /// <summary>The reputation award bonus.</summary>
    public const string AwardReputationBonus = nameof(AwardReputationBonus);

    /// <summary>The reputation award penalty.</summary>
    public const string AwardReputationPenalty = nameof(AwardReputationPenalty);

    /// <summary>The hospital value award bonus.</summary>
    public const string HospValueBonus = nameof(HospValueBonus);

    /// <summary>The hospital value award penalty.</summary>
    public const string HospValuePenalty = nameof(HospValuePenalty);

    /// <summary>The population percentage award thresholds.</summary>
    public const string PopulationPercentageAward = nameof(PopulationPercentageAward);

    /// <summary>The population percentage poor thresholds.</summary>
    public const string PopulationPercentagePoor = nameof(PopulationPercentagePoor);

    /// <summary>The population percentage bonus.</summary>
    public const string PopulationPercentageBonus = nameof(PopulationPercentageBonus);

    /// <summary>The population percentage penalty.</summary>
    public const string PopulationPercentagePenalty = nameof(PopulationPercentagePenalty);

    /// <summary>The cleanliness thresholds.</summary>
    public const string CleanlinessAward = nameof(CleanlinessAward);
    /// <summary>
    /// These are the poor threshold, bonus and penalty of the cleanliness group. Like every name
    /// here, each one takes its place in the save layout by its string.
    /// </summary>
    public const string CleanlinessPoor = nameof(CleanlinessPoor);
    public const string CleanlinessBonus = nameof(CleanlinessBonus);
    public const string CleanlinessPenalty = nameof(CleanlinessPenalty);

    /// <summary>The emergency thresholds.</summary>
    public const string EmergencyAward = nameof(EmergencyAward);
    public const string EmergencyPoor = nameof(EmergencyPoor);
    public const string EmergencyBonus = nameof(EmergencyBonus);
    public const string EmergencyPenalty = nameof(EmergencyPenalty);

    /// <summary>The staff morale thresholds.</summary>
    public const string StaffHappinessAward = nameof(StaffHappinessAward);
    public const string StaffHappinessPoor = nameof(StaffHappinessPoor);
    public const string AwardStaffHappinessBonus = nameof(AwardStaffHappinessBonus);
    public const string AwardStaffHappinessPenalty = nameof(AwardStaffHappinessPenalty);

    /// <summary>The patient happiness thresholds.</summary>
    public const string PeepHappinessAward = nameof(PeepHappinessAward);
    public const string PeepHappinessPoor = nameof(PeepHappinessPoor);
    public const string PeepHappinessBonus = nameof(PeepHappinessBonus);
    public const string PeepHappinessPenalty = nameof(PeepHappinessPenalty);

    /// <summary>The patients' waiting thresholds.</summary>
    public const string WaitingTimesAward = nameof(WaitingTimesAward);
    public const string WaitingTimesPoor = nameof(WaitingTimesPoor);
    public const string WaitingTimesBonus = nameof(WaitingTimesBonus);
    public const string WaitingTimesPenalty = nameof(WaitingTimesPenalty);

    /// <summary>The well-kept technology thresholds.</summary>
    public const string WellKeptTechAward = nameof(WellKeptTechAward);
    public const string WellKeptTechPoor = nameof(WellKeptTechPoor);
    public const string WellKeptTechBonus = nameof(WellKeptTechBonus);
    public const string WellKeptTechPenalty = nameof(WellKeptTechPenalty);

    /// <summary>The research child award thresholds.</summary>
    public const string NewTechAward = nameof(NewTechAward);
    /// <summary>
    /// NewTechPoor has the only zero default in the table.
    /// </summary>
    public const string NewTechPoor = nameof(NewTechPoor);
    public const string ResearchBonus = nameof(ResearchBonus);
    public const string ResearchPenalty = nameof(ResearchPenalty);

    /// <summary>
    /// Keys sort in ordinal string order, and Write and Read depend on that order because no names
    /// are stored. Each constant's value is its own name, so adding, removing or renaming one
    /// shifts every later value in saved games.
    /// </summary>
    private readonly SortedDictionary<string, int> _values;

    /// <summary>
    /// The dictionary is kept as given, not copied, and every caller passes a fresh one.
    /// </summary>
    private AwardRules(SortedDictionary<string, int> values) => _values = values;

    /// <summary>Gets the default award amounts.</summary>
    public static readonly AwardRules Default = new(new SortedDictionary<string, int>(StringComparer.Ordinal)
    {
        [CansofCoke] = 100,
        [CansofCokeBonus] = 1000,
        [Reputation] = 400,
        [TrophyReputationBonus] = 2000,
        [TrophyAllCuredBonus] = 20000,
        [TrophyDeathBonus] = 10000,
        [TrophyCuresBonus] = 6000,
        [TrophyMayorBonus] = 5,
        [CuresAward] = 50,
        [CuresPoor] = 10,
        [DeathsAward] = 10,
        [DeathsPoor] = 25,
        [CuresVDeathsAward] = 5,
        [CuresVDeathsPoor] = 1,
        [ReputationAward] = 500,
        [ReputationPoor] = 200,
        [HospValueAward] = 150000,
        [HospValuePoor] = 50000,
        [CuresBonus] = 2000,
        [CuresPenalty] = -3000,
        [AllCuresBonus] = 5000,
        [DeathsBonus] = 3000,
        [DeathsPenalty] = -5000,
        [CuresVDeathsBonus] = 4000,
        [CuresVDeathsPenalty] = -4000,
        [AwardReputationBonus] = 2000,
        [AwardReputationPenalty] = -3000,
        [HospValueBonus] = 3,
        [HospValuePenalty] = -6,
        [TrophyMayor] = 25,

        [TrophyStaffHappiness] = 85,
        [TrophyStaffHappinessBonus] = 5,
        [RatKillsAbsolute] = 25,
        [RatKillsAbsoluteBonus] = 5,
        [RatKillsPercentage] = 11,
        [RatKillsPercentageBonus] = 5000,
        [Plant] = 80,
        [PlantBonus] = 5,

        [PopulationPercentageAward] = 50,
        [PopulationPercentagePoor] = 15,
        [PopulationPercentageBonus] = 4,
        [PopulationPercentagePenalty] = -5,

        [CleanlinessAward] = 5,
        [CleanlinessPoor] = 40,
        [CleanlinessBonus] = 6,
        [CleanlinessPenalty] = -12,

        [EmergencyAward] = 90,
        [EmergencyPoor] = 50,
        [EmergencyBonus] = 7,
        [EmergencyPenalty] = -11,

        [StaffHappinessAward] = 75,
        [StaffHappinessPoor] = 25,
        [AwardStaffHappinessBonus] = 4,
        [AwardStaffHappinessPenalty] = -10,

        [PeepHappinessAward] = 75,
        [PeepHappinessPoor] = 25,
        [PeepHappinessBonus] = 4,
        [PeepHappinessPenalty] = -9,

        [WaitingTimesAward] = 25,
        [WaitingTimesPoor] = 75,
        [WaitingTimesBonus] = 2,
        [WaitingTimesPenalty] = -6,

        [WellKeptTechAward] = 20,
        [WellKeptTechPoor] = 70,
        [WellKeptTechBonus] = 7,
        [WellKeptTechPenalty] = -5,

        [NewTechAward] = 2000,
        [NewTechPoor] = 0,
        [ResearchBonus] = 5,
        [ResearchPenalty] = -6,
    });

    /// <summary>Gets the names of all award amounts, in ordinal name order.</summary>
    public static IEnumerable<string> Names => Default._values.Keys;

    /// <summary>Gets an amount by name.</summary>
    public int this[string name] => _values[name];

    /// <summary>Creates a table with some amounts overridden, unknown names ignored.</summary>
    public static AwardRules With(IEnumerable<KeyValuePair<string, int>> values)
    {
        // Starts from a copy of the defaults, so Default itself is never changed and names left
        // out keep their default amounts.
        SortedDictionary<string, int> merged = new(Default._values, StringComparer.Ordinal);
        foreach ((string name, int value) in values)
        {
            // Unknown names are dropped, so the table always holds exactly the default keys that
            // the save layout needs. A name given twice keeps its last value.
            if (merged.ContainsKey(name))
            {
                merged[name] = value;
            }
        }

        return new AwardRules(merged);
    }

    /// <summary>
    /// Writes only the values, in ordinal key order, with no count and no names. The current table
    /// writes 70 values.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        foreach (int value in _values.Values)
        {
            writer.WriteInt32(value);
        }
    }

    internal static AwardRules Read(SimReader reader)
    {
        // Starts from the defaults, so names absent from an older save keep their default amounts.
        SortedDictionary<string, int> values = new(Default._values, StringComparer.Ordinal);
        // Saves before version 113, other than version 0, hold only the 29 old names. The other 41
        // names, TrophyMayor among them, keep their defaults.
        IEnumerable<string> names = reader.Version >= 113 || reader.Version == 0 ? Names : OldNames;
        foreach (string name in names)
        {
            // Reading in the same ordinal name order that Write used lines each value up with its
            // name.
            values[name] = reader.ReadInt32();
        }

        return new AwardRules(values);
    }

    /// <summary>
    /// This is the older save layout: these 29 names in ordinal order. Older saves only read
    /// correctly while this list stays as it is.
    /// </summary>
    private static readonly string[] OldNames = new SortedSet<string>(StringComparer.Ordinal)
    {
        CansofCoke, CansofCokeBonus, Reputation, TrophyReputationBonus, TrophyAllCuredBonus, TrophyDeathBonus, TrophyCuresBonus, TrophyMayorBonus,
        CuresAward, CuresPoor, DeathsAward, DeathsPoor, CuresVDeathsAward, CuresVDeathsPoor, ReputationAward, ReputationPoor, HospValueAward, HospValuePoor,
        CuresBonus, CuresPenalty, AllCuresBonus, DeathsBonus, DeathsPenalty, CuresVDeathsBonus, CuresVDeathsPenalty, AwardReputationBonus, AwardReputationPenalty,
        HospValueBonus, HospValuePenalty,
    }.ToArray();
}
