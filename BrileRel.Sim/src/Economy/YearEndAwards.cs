/*
 * Works out the year-end trophies and awards for each player's hospital. OnEndMonth runs each
 * month: it takes each hospital's new visitors from its last two statistics entries and adds
 * competitors' visitors, turning these into population shares. It also records an AwardMonth of
 * local measurements built by MeasureMonth, where -1 marks a value with nothing to measure. At
 * year end, Judge builds every hospital's list before handing any of them out. Trophies test each
 * hospital against absolute thresholds from the rules. Awards use Compared against other hospitals
 * and competitors, or Plain against a single threshold, with the month series averaged by Mean,
 * which skips -1.
 */
namespace BrileRel.Sim.Economy;

/// <summary>Constants and classification helpers for year-end awards.</summary>
public static class YearEndAwards
{
    public const int TrophyMoneyAtLimit = 5000;
    public const int AwardMoneyAtLimit = 2500;

    /// <summary>
    /// Trophies are judged only when yearly visitors are strictly above this.
    /// </summary>
    private const int TrophyVisitors = 5;
    /// <summary>
    /// Relative awards need more than this many visitors per level; at level 4 that means 13 or
    /// more.
    /// </summary>
    private const int AwardVisitorsPerLevel = 3;
    /// <summary>
    /// The emergency award is judged only after at least this many emergencies in the year.
    /// </summary>
    private const int MinEmergencies = 2;
    /// <summary>
    /// Research at or below this becomes null, so neither the research bonus nor the research
    /// penalty is given.
    /// </summary>
    private const int MinResearch = 100;

    /// <summary>Whether a kind is a trophy (an extraordinary record) rather than a
    /// relative award.</summary>
    public static bool IsTrophy(YearEndAwardKind kind) => (int)kind <= 3 || (int)kind is >= 15 and <= 20;

    /// <summary>The monthly bookkeeping of the award: new visitors, the shares of the
    /// hospitals (players and competitors) and a per-hospital measurement.</summary>
    internal static void OnEndMonth(Simulation simulation)
    {
        // The array is indexed by Player, so player numbers must lie in 0..Hospitals.Count-1 or
        // the index throws.
        int[] visitors = new int[simulation.Hospitals.Count];
        long total = 0;
        foreach (Hospital hospital in simulation.Hospitals)
        {
            // The last two statistics entries are subtracted, so 120 then 150 gives 30. A drop in
            // the count is clamped to 0, and so is a history shorter than two entries.
            visitors[hospital.Player] = hospital.Statistics.Count < 2 ? 0
                : Math.Max(0, hospital.Statistics[^1].Visitors - hospital.Statistics[^2].Visitors);
            total += visitors[hospital.Player];
        }
        foreach (CompetitorHospital rival in simulation.Competitors)
        {
            // Competitors only add to the total here; they have no entry in the visitors array.
            total += rival.VisitorsThisMonth;
        }

        foreach (Hospital hospital in simulation.Hospitals)
        {
            // Shares are truncated integer percents computed in long arithmetic: 30 of 200
            // visitors gives 15. A zero total gives 0 for everyone, so the shares can add up to
            // less than 100.
            hospital.PopulationPercent = total == 0 ? 0 : (int)(visitors[hospital.Player] * 100L / total);
            hospital.RecordAwardMonth(MeasureMonth(simulation, hospital));
        }
        foreach (CompetitorHospital rival in simulation.Competitors)
        {
            rival.PopulationPercent = total == 0 ? 0 : (int)(rival.VisitorsThisMonth * 100L / total);
        }
    }

    /// <summary>Local indicators of one player's hospital.</summary>
    internal static AwardMonth MeasureMonth(Simulation simulation, Hospital hospital)
    {
        Maps.LevelMap map = simulation.Map;
        // LeaveMax scales each patient's leave count into a percentage; when it is 0 or below,
        // that measurement is skipped.
        int leaveMax = simulation.Rules.Needs.LeaveMax;

        long emotionStaff = 0, emotionPatients = 0, losses = 0, plants = 0;
        int staff = 0, patients = 0, plantsInspected = 0, plantsHealthy = 0;

        foreach (Entities.Entity entity in simulation.Entities)
        {
            if (entity is Entities.Humanoid human)
            {
                // Staff means a humanoid with a profile who is not fired and is employed by this
                // player. Happiness is scaled by 100 and truncated, so 0.756 becomes 75.
                if (human.Profile != null && !human.IsFired && human.Employer == hospital.Player)
                {
                    emotionStaff += (int)(human.Happiness * 100m);
                    staff++;
                }
                else if (human.Behaviour is People.PatientBehaviour behaviour
                         && !human.IsDespawning && human.HospitalPlayer == hospital.Player)
                {
                    // The else branch means an employee of this hospital is never also counted as
                    // a patient.
                    emotionPatients += (int)(human.Happiness * 100m);
                    // A LeaveCount of 3 with LeaveMax 4 adds 75. Negative counts add 0.
                    losses += leaveMax > 0 ? Math.Max(0, behaviour.LeaveCount) * 100L / leaveMax : 0;
                    patients++;
                }
                // Humanoids stop here, so they are never tested as plants.
                continue;
            }

            if (entity is Entities.RoomObject roomObject && roomObject.Plant != null && !roomObject.IsDestroyed)
            {
                // Parcel owners are numbered Player + 1. A plant counts only when its tile is on
                // the map and its parcel belongs to this hospital.
                if (map.Contains(roomObject.Tile.X, roomObject.Tile.Y)
                    && map.GetParcelOwner(map[roomObject.Tile.X, roomObject.Tile.Y].Parcel) == hospital.Player + 1)
                {
                    plantsInspected++;
                    // A plant counts as healthy when it does not need watering.
                    if (!roomObject.Plant.NeedsWatering) plantsHealthy++;
                }
            }
        }

        // Each average truncates, and each is -1 when nothing was counted. The last value is the
        // mean leave percentage, which also needs a positive LeaveMax.
        return new AwardMonth(hospital.Reputation,
            staff > 0 ? (int)(emotionStaff / staff) : -1,
            patients > 0 ? (int)(emotionPatients / patients) : -1,
            plantsInspected > 0 ? plantsHealthy * 100 / plantsInspected : -1,
            patients > 0 && leaveMax > 0 ? (int)(losses / patients) : -1);
    }

    /// <summary>Judges every player's hospital against the others' standings.</summary>
    internal static void Judge(Simulation simulation)
    {
        // Every list is computed before any SetYearAwards call, so all hospitals are judged on the
        // same state.
        List<List<YearEndAward>> judged = simulation.Hospitals
            .Select(hospital => Judge(simulation, hospital)).ToList();
        foreach (Hospital hospital in simulation.Hospitals)
        {
            // The lists are indexed by Player, which relies on the same player-number range as
            // OnEndMonth.
            hospital.SetYearAwards(judged[hospital.Player]);
        }
    }

    /// <summary>The awards of one hospital: the trophies when its results justify it,
    /// then the relative awards.</summary>
    internal static List<YearEndAward> Judge(Simulation simulation, Hospital hospital)
    {
        AwardRules rules = simulation.Rules.Awards;
        // A missing level, or one below 1, counts as level 1.
        int level = Math.Max(1, simulation.Rules.LevelNumber ?? 1);
        var prizes = new List<YearEndAward>();

        if (hospital.VisitorsThisYear > TrophyVisitors)
        {
            // Trophies are added first, so they come before the relative awards in the list.
            Trophies(hospital, rules, prizes);
        }

        if (hospital.VisitorsThisYear > AwardVisitorsPerLevel * level)
        {
            Awards(simulation, hospital, rules, level, prizes);
        }

        return prizes;
    }

    private static void Trophies(Hospital hospital, AwardRules rules, List<YearEndAward> prizes)
    {
        IReadOnlyList<AwardMonth> months = hospital.AwardMonths;

        int resolved = hospital.CuredThisYear + hospital.DeathsThisYear + hospital.NotCuredThisYear;
        // A cure rate strictly above 90%, checked in long arithmetic: 19 of 20 gives 190 > 180 and
        // wins, while 9 of 10 gives 90 > 90 and does not.
        if (resolved > 0 && hospital.CuredThisYear * 10L > resolved * 9L)
        {
            prizes.Add(new YearEndAward(YearEndAwardKind.ManyCuredTrophy, rules["TrophyCuresBonus"], 0, 0));
        }
        // Every recorded month must meet the threshold; with no months there is no trophy.
        if (months.Count > 0 && months.All(month => month.Reputation >= rules["Reputation"]))
        {
            prizes.Add(new YearEndAward(YearEndAwardKind.ConsistentReputation, rules["TrophyReputationBonus"], 0, 0));
        }
        // A month with no staff holds -1, which fails any threshold of 0 or more.
        if (months.Count > 0 && months.All(month => month.StaffHappiness >= rules["TrophyStaffHappiness"]))
        {
            prizes.Add(new YearEndAward(YearEndAwardKind.HappyStaffTrophy, 0, rules["TrophyStaffHappinessBonus"], 0));
        }
        // Needs at least two VIPs whose mean score is below TrophyMayor, tested by multiplying.
        // With 3 VIPs and a threshold of 50, a sum of 140 qualifies because 140 < 150.
        if (hospital.Vips.ThisYear >= 2 && hospital.Vips.ScoreSumThisYear < (long)rules["TrophyMayor"] * hospital.Vips.ThisYear)
        {
            prizes.Add(new YearEndAward(YearEndAwardKind.HappyVips, 0, rules["TrophyMayorBonus"], 0));
        }
        // Zero deaths is enough on its own, once the visitor threshold is passed.
        if (hospital.DeathsThisYear == 0)
        {
            prizes.Add(new YearEndAward(YearEndAwardKind.NoDeathsTrophy, rules["TrophyDeathBonus"], 0, 0));
        }

        // The trophies for the rats: a very large number of them, and those killed
        // account for a good share of the shots.
        int ratsKilled = hospital.RatsKilledThisYear;
        // Strictly more kills than the absolute threshold.
        if (ratsKilled > rules["RatKillsAbsolute"])
        {
            prizes.Add(new YearEndAward(YearEndAwardKind.RatsKilledTrophy,
                0, rules["RatKillsAbsoluteBonus"], ratsKilled));
        }
        int ratShots = hospital.RatShotsThisYear;
        // Also needs more than half the absolute kill count and an accuracy above
        // RatKillsPercentage. For example, 40 kills in 50 shots against a threshold of 75 gives
        // 4000 > 3750. The zero-shots guard keeps the later division safe.
        if (ratShots > 0 && ratsKilled > rules["RatKillsAbsolute"] / 2
            && ratsKilled * 100L > (long)rules["RatKillsPercentage"] * ratShots)
        {
            prizes.Add(new YearEndAward(YearEndAwardKind.RatAccuracyTrophy,
                rules["RatKillsPercentageBonus"], 0, (int)(ratsKilled * 100L / ratShots)));
        }

        // A month with no plants holds -1 and fails any threshold of 0 or more.
        if (months.Count > 0 && months.All(month => month.PlantsWatered >= rules["Plant"]))
        {
            prizes.Add(new YearEndAward(YearEndAwardKind.HealthyPlantsTrophy, 0, rules["PlantBonus"], 0));
        }
        // Strictly more sodas sold than the rule value.
        if (hospital.SodasSold > rules["CansofCoke"])
        {
            prizes.Add(new YearEndAward(YearEndAwardKind.DrinksSoldTrophy, rules["CansofCokeBonus"], 0, 0));
        }
    }

    private static void Awards(Simulation simulation, Hospital hospital, AwardRules rules, int level, List<YearEndAward> prizes)
    {
        // Rivals come from HeldHospitals without this hospital, plus every competitor; an empty
        // combined list makes each comparison count once.
        List<Hospital> humans = simulation.HeldHospitals.Where(other => other.Player != hospital.Player).ToList();
        IReadOnlyList<CompetitorHospital> rivals = simulation.Competitors;

        // The reputation bonus also requires at least 2 cures per level this year.
        Compared(prizes, hospital.Reputation,
            humans.Select(other => (long)other.Reputation).Concat(rivals.Select(other => (long)other.Reputation)).ToList(),
            higherIsBetter: true,
            bonus: hospital.Reputation > rules["ReputationAward"] && hospital.CuredThisYear >= 2 * level,
            penalty: hospital.Reputation < rules["ReputationPoor"],
            YearEndAwardKind.HighReputation, YearEndAwardKind.PoorReputation,
            rules["AwardReputationBonus"], rules["AwardReputationPenalty"], inReputation: false);

        Compared(prizes, hospital.CuredThisYear,
            humans.Select(other => (long)other.CuredThisYear).Concat(rivals.Select(other => (long)other.CuredThisYear)).ToList(),
            higherIsBetter: true,
            bonus: hospital.CuredThisYear > rules["CuresAward"],
            penalty: hospital.CuredThisYear < rules["CuresPoor"],
            YearEndAwardKind.ManyCures, YearEndAwardKind.FewCures,
            rules["CuresBonus"], rules["CuresPenalty"], inReputation: false);

        // Fewer deaths is better here, so being ahead means having strictly fewer deaths than each
        // rival.
        Compared(prizes, hospital.DeathsThisYear,
            humans.Select(other => (long)other.DeathsThisYear).Concat(rivals.Select(other => (long)other.DeathsThisYear)).ToList(),
            higherIsBetter: false,
            bonus: hospital.DeathsThisYear < rules["DeathsAward"],
            penalty: hospital.DeathsThisYear > rules["DeathsPoor"],
            YearEndAwardKind.FewDeaths, YearEndAwardKind.ManyDeaths,
            rules["DeathsBonus"], rules["DeathsPenalty"], inReputation: false);

        Compared(prizes, hospital.PopulationPercent,
            humans.Select(other => (long)other.PopulationPercent).Concat(rivals.Select(other => (long)other.PopulationPercent)).ToList(),
            higherIsBetter: true,
            bonus: hospital.PopulationPercent > rules["PopulationPercentageAward"],
            penalty: hospital.PopulationPercent < rules["PopulationPercentagePoor"],
            YearEndAwardKind.HighPopulationShare, YearEndAwardKind.LowPopulationShare,
            rules["PopulationPercentageBonus"], rules["PopulationPercentagePenalty"], inReputation: true);

        // The cures outweigh the deaths, or the other way round.
        if (hospital.Cured > (long)rules["CuresVDeathsAward"] * hospital.Deaths)
        {
            // Uses the overall Cured and Deaths counts. With zero deaths, any positive cure count
            // beats the threshold; for example, a threshold of 3 with 31 cures and 10 deaths wins.
            prizes.Add(new YearEndAward(YearEndAwardKind.CuresOverDeaths, rules["CuresVDeathsBonus"], 0, 0));
        }
        else if (hospital.Cured < (long)rules["CuresVDeathsPoor"] * hospital.Deaths)
        {
            // With zero deaths the product is 0, so this penalty cannot apply.
            prizes.Add(new YearEndAward(YearEndAwardKind.DeathsOverCures, rules["CuresVDeathsPenalty"], 0, 0));
        }

        // And the measurements taken every month.
        IReadOnlyList<AwardMonth> months = hospital.AwardMonths;
        // A year whose months all hold -1 gives null, and Plain then gives nothing.
        Plain(prizes, Mean(months.Select(month => month.PatientHappiness)),
            higherIsBetter: true, rules["PeepHappinessAward"], rules["PeepHappinessPoor"],
            YearEndAwardKind.HappyPatients, YearEndAwardKind.UnhappyPatients,
            rules["PeepHappinessBonus"], rules["PeepHappinessPenalty"]);

        Compared(prizes, hospital.Value,
            humans.Select(other => other.Value).Concat(rivals.Select(other => other.Value)).ToList(),
            higherIsBetter: true,
            bonus: hospital.Value > rules["HospValueAward"],
            penalty: hospital.Value < rules["HospValuePoor"],
            YearEndAwardKind.HighValue, YearEndAwardKind.LowValue,
            rules["HospValueBonus"], rules["HospValuePenalty"], inReputation: true);

        Plain(prizes, Mean(months.Select(month => month.StaffHappiness)),
            higherIsBetter: true, rules["StaffHappinessAward"], rules["StaffHappinessPoor"],
            YearEndAwardKind.HappyStaff, YearEndAwardKind.UnhappyStaff,
            rules["AwardStaffHappinessBonus"], rules["AwardStaffHappinessPenalty"]);

        // Only owned parcels count; with no land the cleanliness check is skipped, which also
        // avoids dividing by zero.
        long hospitalTiles = LandTiles(simulation, hospital);
        if (hospitalTiles > 0)
        {
            // Each rathole weighs as much as two littered tiles.
            long dropped = Disasters.Rats.LitteredTiles(simulation, hospital.Player)
                + 2L * hospital.Ratholes.Count;
            // A lower percentage is cleaner: 30 littered tiles plus 5 ratholes on 800 tiles gives
            // 40 * 100 / 800 = 5.
            Plain(prizes, (int)(dropped * 100L / hospitalTiles),
                higherIsBetter: false, rules["CleanlinessAward"], rules["CleanlinessPoor"],
                YearEndAwardKind.Clean, YearEndAwardKind.Dirty,
                rules["CleanlinessBonus"], rules["CleanlinessPenalty"]);
        }

        // The mean over months with data, where a lower value is better.
        Plain(prizes, Mean(months.Select(month => month.Waiting)),
            higherIsBetter: false, rules["WaitingTimesAward"], rules["WaitingTimesPoor"],
            YearEndAwardKind.ShortWaits, YearEndAwardKind.LongWaits,
            rules["WaitingTimesBonus"], rules["WaitingTimesPenalty"]);

        // Both guards are needed, and the positive victim count keeps the division below safe.
        if (hospital.EmergenciesThisYear >= MinEmergencies && hospital.EmergencyVictimsThisYear > 0)
        {
            // The percentage of victims saved: 7 of 10 gives 70.
            Plain(prizes, (int)(hospital.EmergencySavedThisYear * 100L / hospital.EmergencyVictimsThisYear),
                higherIsBetter: true, rules["EmergencyAward"], rules["EmergencyPoor"],
                YearEndAwardKind.EmergenciesSaved, YearEndAwardKind.EmergenciesLost,
                rules["EmergencyBonus"], rules["EmergencyPenalty"]);
        }

        Plain(prizes, hospital.ResearchDistributedThisYear > MinResearch ? hospital.ResearchDistributedThisYear : null,
            higherIsBetter: true, rules["NewTechAward"], rules["NewTechPoor"],
            YearEndAwardKind.GoodResearch, YearEndAwardKind.PoorResearch,
            rules["ResearchBonus"], rules["ResearchPenalty"]);

        // Skipped entirely when the hospital owns no machines.
        if (MeanWear(simulation, hospital) is { } meanWear)
        {
            Plain(prizes, meanWear, higherIsBetter: false,
                rules["WellKeptTechAward"], rules["WellKeptTechPoor"],
                YearEndAwardKind.WellKeptMachines, YearEndAwardKind.NeglectedMachines,
                rules["WellKeptTechBonus"], rules["WellKeptTechPenalty"]);
        }
    }

    /// <summary>A value judged against the others: the strict case offers an extra bonus,
    /// both sides share the value given by the rules.</summary>
    private static void Compared(List<YearEndAward> prizes, long value, IReadOnlyList<long> others,
        bool higherIsBetter, bool bonus, bool penalty, YearEndAwardKind bonusKind,
        YearEndAwardKind penaltyKind, int bonusAmount, int penaltyAmount, bool inReputation)
    {
        // The multiplier applied to the rule amount: 1, 2 or 3.
        int count;
        YearEndAwardKind kind;
        int amount;
        if (bonus)
        {
            // Strict on every rival; All is true for an empty list, which the empty check on the
            // next line catches.
            bool ahead = others.All(other => higherIsBetter ? value > other : value < other);
            // Against 20 and 25, a value of 50 is ahead and above their sum of 45, so it counts
            // three times. Against 20 and 40 it counts twice, because 50 is less than 60. When
            // lower is better the count never goes above 2.
            count = (others.Count == 0 || !ahead) ? 1
                : higherIsBetter && value > others.Sum() ? 3 : 2;
            kind = bonusKind; amount = bonusAmount;
        }
        else if (penalty)
        {
            // A penalty is doubled only when the value is strictly worse than every rival.
            count = others.Count > 0 && others.All(other => higherIsBetter ? value < other : value > other) ? 2 : 1;
            kind = penaltyKind; amount = penaltyAmount;
        }
        else
        {
            // With neither flag set, nothing is added. Bonus is tested first, so it wins if both
            // flags are true.
            return;
        }

        // inReputation decides whether the amount goes into the third constructor argument or the
        // second; Plain always uses the third.
        prizes.Add(inReputation
            ? new YearEndAward(kind, 0, amount * count, 0)
            : new YearEndAward(kind, amount * count, 0, 0));
    }

    /// <summary>A value judged against a given threshold.</summary>
    private static void Plain(List<YearEndAward> prizes, int? value, bool higherIsBetter,
        int award, int poor, YearEndAwardKind bonusKind, YearEndAwardKind penaltyKind,
        int bonus, int penalty)
    {
        // A null value, from no data or a guard, adds nothing.
        if (value is not { } measured)
        {
            return;
        }
        // Both comparisons are strict, and the award is tested first. Values between the
        // thresholds, or equal to either one, add nothing.
        if (higherIsBetter ? measured > award : measured < award)
        {
            prizes.Add(new YearEndAward(bonusKind, 0, bonus, 0));
        }
        else if (higherIsBetter ? measured < poor : measured > poor)
        {
            prizes.Add(new YearEndAward(penaltyKind, 0, penalty, 0));
        }
    }

    private static int? Mean(IEnumerable<int> months)
    {
        long sum = 0;
        int count = 0;
        foreach (int month in months)
        {
            // Negative entries mark months without data and are skipped; for example, 70, -1 and
            // 81 average to 75.
            if (month >= 0)
            {
                sum += month;
                count++;
            }
        }
        return count == 0 ? null : (int)(sum / count);
    }

    /// <summary>The tiles held on the level excluding the outside.</summary>
    private static long LandTiles(Simulation simulation, Hospital hospital)
    {
        Maps.LevelMap map = simulation.Map;
        long tiles = 0;
        // Parcel 0 is never counted.
        for (int parcel = 1; parcel < map.ParcelCount; parcel++)
        {
            if (map.GetParcelOwner(parcel) == hospital.Player + 1)
            {
                tiles += map.ParcelTileCount(parcel);
            }
        }
        return tiles;
    }

    /// <summary>The wear of the machines in the hospital, or null when there is none.</summary>
    private static int? MeanWear(Simulation simulation, Hospital hospital)
    {
        Maps.LevelMap map = simulation.Map;
        long sum = 0;
        int count = 0;
        foreach (Entities.Entity entity in simulation.Entities)
        {
            // Only undestroyed room objects that have a machine are counted.
            if (entity is not Entities.RoomObject roomObject || roomObject.Machine == null || roomObject.IsDestroyed)
            {
                continue;
            }
            // The same ownership rule as for plants: the tile must be on the map and owned by
            // Player + 1.
            if (!map.Contains(roomObject.Tile.X, roomObject.Tile.Y)
                || map.GetParcelOwner(map[roomObject.Tile.X, roomObject.Tile.Y].Parcel) != hospital.Player + 1)
            {
                continue;
            }
            sum += roomObject.Machine.WearPercent;
            count++;
        }
        // The truncated mean wear percentage, or null when no machine was found.
        return count == 0 ? null : (int)(sum / count);
    }
}
