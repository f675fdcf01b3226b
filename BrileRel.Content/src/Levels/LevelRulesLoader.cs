/*
 * Turns the original level data files into the rules one level is played by. LoadOriginal and
 * LoadCustom choose and layer the files into a LevelConfig, and FromConfig reads that config into
 * a LevelRules. FromConfig gets each part of the rules from its own XxxFromConfig method. Each of
 * those methods reads named keys and falls back to a default table or a fixed number when a key is
 * absent. The room and object cost queries and several of the lists are lazy, so they read the
 * config when they are enumerated, not when FromConfig returns.
 */
namespace BrileRel.Content.Levels;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BrileRel.Formats;
using BrileRel.Sim;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Economy;
using BrileRel.Sim.People;
using BrileRel.Sim.Research;
using BrileRel.Sim.Staff;

/// <summary>
/// Builds a level's rules from the original game's level data in the install's <c>LEVELS</c> folder. The
/// difficulty picks the file pair: <c>EASYnn.SAM</c> on Easy, <c>FULLnn.SAM</c> on Medium and
/// <c>HARDnn.SAM</c> on Hard, with <c>00</c> as the base file and <c>nn</c> the level number.
/// </summary>
public static partial class LevelRulesLoader
{
    /// <summary>
    /// Start cash used when neither the level's town entry nor the shared town entry gives a
    /// StartCash.
    /// </summary>
    public const int DefaultStartCash = 40000;
    public const int CampaignLevels = 12;
    public const int FirstNetworkLevel = 20;
    public const int LastNetworkLevel = 44;

    /// <summary>
    /// Stops the start_staff scan, which begins at slot 1, after 1000 slots.
    /// </summary>
    private const int MaxStartStaff = 1000;
    private const int BaseHoldVisualMonths = 2;
    private const int BaseHoldVisualPeepCount = 6;

    public static string FilePrefix(Difficulty difficulty) => difficulty switch
    {
        Difficulty.Easy => "EASY",
        Difficulty.Medium => "FULL",
        Difficulty.Hard => "HARD",
        _ => throw new ArgumentOutOfRangeException(nameof(difficulty)),
    };

    /// <summary>The options screen names the middle setting <c>Medium</c>; the file makes it <c>FULLnn.SAM</c>.</summary>
    public static bool TryParseDifficulty(string text, out Difficulty difficulty)
    {
        // The text is upper-cased first, so "full", "Full" and "FULL" all give Medium. Unknown
        // text gives the enum's zero value, and the return compares against zero, so none of the
        // three named difficulties may have the value 0.
        difficulty = text.ToUpperInvariant() switch
        {
            "EASY" => Difficulty.Easy,
            "MEDIUM" or "FULL" => Difficulty.Medium,
            "HARD" => Difficulty.Hard,
            _ => 0,
        };
        return difficulty != 0;
    }

    /// <summary>The level number a level map's file name states: <c>LEVEL.L3</c> is 3.</summary>
    public static int? LevelNumber(string mapFileName)
    {
        // Strips any directory with either kind of slash before matching, so "maps/LEVEL.L3"
        // becomes "LEVEL.L3" and gives 3. Any number of digits is accepted, so "LEVEL.L03" also
        // gives 3.
        string fileName = mapFileName[(mapFileName.LastIndexOfAny(['/', '\\']) + 1)..];
        Match match = OriginalLevel().Match(fileName);
        return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Network levels 20-44 read <c>NET00.SAM</c> then <c>NETnn.SAM</c> when that file exists. Otherwise the
    /// difficulty's base file is read, and campaign levels 1-12 add their own file and the Corsix-TH additions.
    /// </summary>
    public static LevelConfig LoadConfig(ThemeHospitalInstall install, int? levelNumber, Difficulty difficulty = Difficulty.Medium)
    {
        // The network branch needs both the range and the level's own NET file. If level 25 has no
        // NET25.SAM, it falls through to the difficulty's base file alone, because 25 is outside
        // the campaign range.
        if (levelNumber is >= FirstNetworkLevel and <= LastNetworkLevel
            && install.FileExists("LEVELS", $"NET{levelNumber:00}.SAM"))
        {
            LevelConfig network = LevelConfig.Parse(install.ReadDataFile("LEVELS", "NET00.SAM"));
            network.Apply(install.ReadDataFile("LEVELS", $"NET{levelNumber:00}.SAM"));
            return network;
        }

        // Example: level 3 on Hard reads HARD00.SAM and then HARD03.SAM. The "00" format pads the
        // number, so 5 becomes "05".
        string prefix = FilePrefix(difficulty);
        LevelConfig config = LevelConfig.Parse(install.ReadDataFile("LEVELS", $"{prefix}00.SAM"));
        if (levelNumber is >= 1 and <= CampaignLevels)
        {
            config.Apply(install.ReadDataFile("LEVELS", $"{prefix}{levelNumber:00}.SAM"));
            ApplyCorsixThAdditions(config, levelNumber.Value);
        }

        return config;
    }

    /// <summary>
    /// A custom map may name an overlay, a difficulty and a campaign level whose files are applied on top of
    /// its own settings. A map without an overlay is played on Medium.
    /// </summary>
    public static LevelRules LoadCustom(LevelConfig config, ThemeHospitalInstall? install, GameContent content)
    {
        // Without an overlay the map's own settings are used as they are, and the difficulty stays
        // Medium.
        Difficulty difficulty = Difficulty.Medium;
        string? difficultyName = config["overlay.difficulty"];
        int? overlayNumber = config.GetInt("overlay.level_number");
        // An overlay needs both keys. One key without the other is rejected, and so is an absent
        // install.
        if (difficultyName is not null || overlayNumber is not null)
        {
            if (difficultyName is null || overlayNumber is null)
            {
                throw new InvalidDataException("The level's overlay needs both a difficulty and a level number.");
            }

            // Unlike TryParseDifficulty, this match is exact and lower case: "Easy" or "medium" is
            // rejected.
            difficulty = difficultyName switch
            {
                "easy" => Difficulty.Easy,
                "full" => Difficulty.Medium,
                "hard" => Difficulty.Hard,
                _ => throw new InvalidDataException($"Incorrect overlay difficulty {difficultyName}."),
            };
            if (overlayNumber is not (>= 1 and <= CampaignLevels))
            {
                throw new InvalidDataException($"Incorrect overlay level number {overlayNumber}.");
            }

            if (install is null)
            {
                throw new InvalidOperationException("The level's overlay needs the original game's level files.");
            }

            string prefix = FilePrefix(difficulty);
            // The original files are applied after the map's own settings, so keys they set are
            // layered over the map's values. The additions come last.
            config.Apply(install.ReadDataFile("LEVELS", $"{prefix}00.SAM"));
            config.Apply(install.ReadDataFile("LEVELS", $"{prefix}{overlayNumber:00}.SAM"));
            ApplyCorsixThAdditions(config, overlayNumber.Value);
        }

        // No level number is passed, so the towns[n] keys are never consulted and the rules carry
        // a null level number.
        return FromConfig(config, levelNumber: null, content, difficulty);
    }

    /// <summary>
    /// Corsix-TH supplies parameters absent from some original level files; these are layered onto the
    /// level's data.
    /// </summary>
    public static void ApplyCorsixThAdditions(LevelConfig config, int levelNumber)
    {
        // Only levels 5, 7, 8, 11 and 12 have additions. Any other number leaves the config
        // unchanged.
        if (CorsixThAdditions.TryGetValue(levelNumber, out string? text))
        {
            // The text uses the same "#section[index].Field values" line form as the level files,
            // so it is turned into ASCII bytes and applied like file data.
            config.Apply(Encoding.ASCII.GetBytes(text));
        }
    }

    public static LevelRules FromConfig(
        LevelConfig config,
        int? levelNumber,
        GameContent content,
        Difficulty difficulty = Difficulty.Medium)
    {
        // Lookup order is the level's own town entry, then the shared town entry, then the fixed
        // default. For example, level 4 with only town.StartCash 60000 starts with 60000. A null
        // level skips the first lookup.
        int startCash = (levelNumber is { } l ? config.GetInt($"towns[{l}].StartCash") : null)
            ?? config.GetInt("town.StartCash") ?? DefaultStartCash;
        int startReputation = (levelNumber is { } l2 ? config.GetInt($"towns[{l2}].StartRep") : null)
            ?? config.GetInt("town.StartRep") ?? 500;
        // These queries are deferred: config is read again each time the result is enumerated.
        // Rooms without an id (0) or a Cost key, and objects without a StartCost key, are left out.
        var roomCost = content.Rooms
            .Where(r => r.LevelConfigId != 0 && config.GetInt($"rooms[{r.LevelConfigId}].Cost") is not null)
            .Select(room => KeyValuePair.Create(room.Id, config.GetInt($"rooms[{room.LevelConfigId}].Cost")!.Value));
        var objectCost = content.Objects
            .Where(o => config.GetInt($"objects[{o.ObjectType}].StartCost") is not null)
            .Select(definition => KeyValuePair.Create(definition.Id, config.GetInt($"objects[{definition.ObjectType}].StartCost")!.Value));

        // The arguments are positional and must match the LevelRules constructor's order. The
        // reserve competitors are attached afterwards with WithReserveCompetitors.
        return new LevelRules(
            startCash,
            roomCost,
            objectCost,
            StaffFromConfig(config),
            PopulationFromConfig(config),
            DiseasesFromConfig(config),
            startReputation,
            AwardsFromConfig(config),
            config.GetInt("gbv.LandCostPerTile") ?? 25,
            EndConditionsFromConfig(config, startCash, startReputation),
            TownInt(config, levelNumber, "InterestRate") ?? 100,
            TownInt(config, levelNumber, "OverdraftDiff") ?? 200,
            ObjectAvailabilityFromConfig(config, content),
            EarthquakesFromConfig(config),
            config.GetInt("payroll.MaxSalary") ?? 2000,
            new TirednessRules(
                config.GetInt("gbv.Tired") ?? TirednessRules.Unset.Tired,
                config.GetInt("gbv.VeryTired") ?? TirednessRules.Unset.VeryTired,
                config.GetInt("gbv.CrackUpTired") ?? TirednessRules.Unset.CrackUpTired,
                config.GetInt("gbv.NotTired") ?? TirednessRules.Unset.NotTired)
            {
                Rest = RestFromConfig(config),
            },
            config.GetInt("gbv.MayorLaunch") ?? 130,
            EmergenciesFromConfig(config),
            EpidemicsFromConfig(config),
            CompetitorsFromConfig(config),
            config.GetInt("gbv.ScoreMaxInc") ?? 300,
            levelNumber,
            RandomEmergenciesFromConfig(config),
            difficulty,
            config.GetInt("gbv.SodaPrice") ?? 20,
            ResearchFromConfig(config),
            AllocationFromConfig(config),
            NeedsFromConfig(config, difficulty),
            NetMissionsFromConfig(config),
            PlotNeighbours.ForLevel(levelNumber))
            .WithReserveCompetitors(ReserveCompetitorsFromConfig(config));
    }

    /// <summary>
    /// Scans the fixed slots 0 to 19. Empty slots are skipped rather than ending the scan, and each
    /// rule keeps its slot index.
    /// </summary>
    public static IEnumerable<NetMissionRule> NetMissionsFromConfig(LevelConfig config)
    {
        for (int index = 0; index <= 19; index++)
        {
            // Only criteria 1 to 9 are kept. Missing, zero, negative or larger values skip the
            // slot.
            if (config.GetInt($"net_criteria[{index}].Criteria") is not { } criterion || criterion <= 0 || criterion > 9)
            {
                continue;
            }

            // A missing Value or Month becomes 0, and a negative TimeToDo is raised to 0.
            yield return new NetMissionRule(
                index,
                (NetCriterion)(byte)criterion,
                config.GetInt($"net_criteria[{index}].Value") ?? 0,
                config.GetInt($"net_criteria[{index}].Month") ?? 0,
                Math.Max(0, config.GetInt($"net_criteria[{index}].TimeToDo") ?? 0));
        }
    }

    public static PatientNeedsRules NeedsFromConfig(LevelConfig config, Difficulty difficulty = Difficulty.Medium)
    {
        // Each result is raised to at least 0, whether it comes from the config or from the
        // difficulty's defaults.
        int Read(string name, int fallback) => Math.Max(0, config.GetInt("gbv." + name) ?? fallback);

        // The fallbacks depend on the difficulty, so the same file gives different needs on Easy
        // and Hard when a key is absent.
        PatientNeedsRules defaults = PatientNeedsRules.ForDifficulty(difficulty);
        return new PatientNeedsRules(
            Read("LeaveMax", defaults.LeaveMax),
            Read("Unhappy", defaults.Unhappy),
            Read("BowelFull", defaults.BowelFull),
            Read("BowelOverflows", defaults.BowelOverflows),
            Read("VomitLimit", defaults.VomitLimit),
            Read("DrinkHappy", defaults.DrinkHappy),
            Read("ToiletHappy", defaults.ToiletHappy),
            Read("LitterDrop", defaults.LitterDrop),
            Read("LitterRandom", defaults.LitterRandom));
    }

    public static PatientAllocationRules AllocationFromConfig(LevelConfig config)
    {
        // Defaults are 3, 1, 2 and 4, and each value is raised to at least 0.
        return new PatientAllocationRules(
            Math.Max(0, config.GetInt("gbv.AllocDelay") ?? 3),
            Math.Max(0, config.GetInt("gbv.AllocTotalRep") ?? 1),
            Math.Max(0, config.GetInt("gbv.AllocIndRep") ?? 2),
            Math.Max(0, config.GetInt("gbv.AllocRand") ?? 4));
    }

    /// <summary>
    /// Fallback competitor names by slot. Its 20 entries also set how many computer[] slots are
    /// read.
    /// </summary>
    private static readonly string[] BaseCompetitorNames =
    [
        "ORAC", "HAL", "COLOSSUS", "MULTIVAC", "HOLLY",
        "DEEP THOUGHT", "ZEN", "LEON", "AKIRA", "SAM",
        "CHARLIE", "JAYNE", "ARTHUR", "MAGNUS", "MOTHER",
        "SAL", "MARVIN", "JOSHUA", "DANEEL", "OLIVAW",
    ];

    /// <summary>
    /// Fallback for visuals_available when a slot has no Value key. Its 14 entries match the length
    /// DiseasesFromConfig reads.
    /// </summary>
    private static readonly int[] BaseVisualsAvailable = [0, 12, 3, 12, 18, 6, 0, 6, 12, 0, 18, 0, 0, 6];

    /// <summary>
    /// Extra level-file lines keyed by campaign level number. Each line names a section and its
    /// fields, followed by the values in the same order.
    /// </summary>
    private static readonly Dictionary<int, string> CorsixThAdditions = new()
    {
        [5] = "#start_staff[1].Doctor.Shrink.Consultant.Skill 1 1 1 100\n#start_staff[2].Doctor.Surgeon.Consultant.Skill 1 1 1 100\n#start_staff[3].Doctor.Researcher.Consultant.Skill 1 1 1 100",
        [7] = "#emergency_control[9].StartMonth.EndMonth.Min.Max.Illness.PercWin.Bonus 60 70 5 8 4 75 1000",
        [8] = "#win_criteria[1].Criteria.MaxMin.Value.Group.Bound\t3 1 55 1 0\n#win_criteria[2].Criteria.MaxMin.Value.Group.Bound 4 1 500 1 0\n#win_criteria[3].Criteria.MaxMin.Value.Group.Bound 6 1 180000 1 0\n#lose_criteria[0].Criteria.MaxMin.Value.Group.Bound 1 0 200 1 400\n#lose_criteria[1].Criteria.MaxMin.Value.Group.Bound 2 0 -1000 2 10000\n#lose_criteria[2].Criteria.MaxMin.Value.Group.Bound 5 1 25 3 20",
        [11] = "#visuals[6] 10 I_ALIEN",
        [12] = "#visuals[6] 10 I_ALIEN",
    };

    /// <summary>
    /// A slot counts only when its Playing value is exactly 1. A slot with no Playing key is
    /// skipped. Ids are the slot plus one, so slot 0 becomes competitor 1.
    /// </summary>
    public static IEnumerable<PlannedCompetitor> CompetitorsFromConfig(LevelConfig config)
    {
        CompetitorPersonality defaults = CompetitorPersonality.Default;
        for (int index = 0; index < BaseCompetitorNames.Length; index++)
        {
            if (config.GetInt($"computer[{index}].Playing") != 1)
            {
                continue;
            }

            yield return new PlannedCompetitor(
                index + 1,
                config[$"computer[{index}].Name"] ?? BaseCompetitorNames[index],
                new CompetitorPersonality(
                    config.GetInt($"computer[{index}].Skill") ?? defaults.Skill,
                    config.GetInt($"computer[{index}].StaffLevels") ?? defaults.StaffLevels,
                    config.GetInt($"computer[{index}].Speed") ?? defaults.Speed,
                    config.GetInt($"computer[{index}].Comfort") ?? defaults.Comfort,
                    config.GetInt($"computer[{index}].GuessAt") ?? defaults.GuessAt));
        }
    }

    /// <summary>
    /// Same reading as CompetitorsFromConfig but without the Playing filter, so every one of the 20
    /// slots yields a competitor.
    /// </summary>
    public static IEnumerable<PlannedCompetitor> ReserveCompetitorsFromConfig(LevelConfig config)
    {
        CompetitorPersonality defaults = CompetitorPersonality.Default;
        for (int index = 0; index < BaseCompetitorNames.Length; index++)
        {
            yield return new PlannedCompetitor(
                index + 1,
                config[$"computer[{index}].Name"] ?? BaseCompetitorNames[index],
                new CompetitorPersonality(
                    config.GetInt($"computer[{index}].Skill") ?? defaults.Skill,
                    config.GetInt($"computer[{index}].StaffLevels") ?? defaults.StaffLevels,
                    config.GetInt($"computer[{index}].Speed") ?? defaults.Speed,
                    config.GetInt($"computer[{index}].Comfort") ?? defaults.Comfort,
                    config.GetInt($"computer[{index}].GuessAt") ?? defaults.GuessAt));
        }
    }

    /// <summary>
    /// Only research objects whose AvailableForLevel key is present are listed, keyed by object
    /// type rather than definition id.
    /// </summary>
    public static ResearchRules ResearchFromConfig(LevelConfig config)
    {
        var research = new List<KeyValuePair<int, ResearchObjectRules>>();
        foreach (ResearchObject researchable in ResearchObjects.All)
        {
            string section = $"objects[{researchable.ObjectType}]";
            if (config.GetInt($"{section}.AvailableForLevel") is { } availableLevel)
            {
                // StartAvail and ForLevel are true only for the value 1. RschReqd stays null when
                // absent, while StartStrength falls back to the object's own default.
                research.Add(KeyValuePair.Create(researchable.ObjectType, new ResearchObjectRules(
                    StartCost: config.GetInt($"{section}.StartCost") ?? 0,
                    StartAvail: config.GetInt($"{section}.StartAvail") == 1,
                    WhenAvail: config.GetInt($"{section}.WhenAvail") ?? 0,
                    StartStrength: config.GetInt($"{section}.StartStrength") ?? researchable.DefaultStrength,
                    ForLevel: availableLevel == 1,
                    ResearchRequired: config.GetInt($"{section}.RschReqd"))));
            }
        }

        // Indexed by expertise number 1 to 46, and slot 0 stays 0. The same 47-entry shape is used
        // for contagion rates and disease tables.
        var drugs = new int[47];
        for (int index = 1; index < drugs.Length; index++)
        {
            drugs[index] = config.GetInt($"expertise[{index}].RschReqd") ?? 0;
        }

        return new ResearchRules(
            research,
            drugs,
            config.GetInt("gbv.RschImproveCostPercent") ?? 10,
            config.GetInt("gbv.RschImproveIncrementPercent") ?? 10,
            config.GetInt("gbv.DrugImproveRate") ?? 5,
            config.GetInt("gbv.MaxObjectStrength") ?? 20,
            config.GetInt("gbv.ResearchIncrement") ?? 2,
            config.GetInt("gbv.AutopsyRschPercent") ?? 33);
    }

    public static EpidemicRules EpidemicsFromConfig(LevelConfig config)
    {
        EpidemicRules defaults = EpidemicRules.Default;
        // A disease with no ContRate key gets rate 0.
        var contagionRate = new int[47];
        for (int index = 1; index < contagionRate.Length; index++)
        {
            contagionRate[index] = config.GetInt($"expertise[{index}].ContRate") ?? 0;
        }

        return new EpidemicRules(
            contagionRate,
            config.GetInt("gbv.ContagiousSpreadFactor") ?? defaults.SpreadFactor,
            config.GetInt("gbv.ReduceContMonths") ?? defaults.ReduceContagiousMonths,
            config.GetInt("gbv.ReduceContPeepCount") ?? defaults.ReduceContagiousPeopleCount,
            config.GetInt("gbv.VacCost") ?? defaults.VaccinationCost,
            config.GetInt("gbv.EpidemicFine") ?? defaults.Fine,
            config.GetInt("gbv.EpidemicCompLo") ?? defaults.CompensationLow,
            config.GetInt("gbv.EpidemicCompHi") ?? defaults.CompensationHigh,
            config.GetInt("gbv.EpidemicRepLossMinimum") ?? defaults.ReputationLossMinimum,
            config.GetInt("gbv.EpidemicEvacMinimum") ?? defaults.EvacuationMinimum,
            config.GetInt("gbv.EpidemicConcurrentLimit") ?? defaults.ConcurrentLimit,
            config.GetInt("gbv.HowContagious") ?? defaults.HowContagious,
            config.GetInt("gbv.ReduceContRate") ?? defaults.ReduceContagiousDivisorPercent);
    }

    public static IEnumerable<PlannedEarthquake> EarthquakesFromConfig(LevelConfig config)
    {
        // Rows are read from 0 up until the first row with all three keys absent, so any row after
        // a gap is never read. In a partly filled row, missing fields become 0.
        for (int index = 0; ; index++)
        {
            int? startMonth = config.GetInt($"quake_control[{index}].StartMonth");
            int? endMonth = config.GetInt($"quake_control[{index}].EndMonth");
            int? severity = config.GetInt($"quake_control[{index}].Severity");
            if (startMonth is null && endMonth is null && severity is null)
            {
                yield break;
            }

            yield return new PlannedEarthquake(startMonth ?? 0, endMonth ?? 0, severity ?? 0);
        }
    }

    public static RandomEmergencies? RandomEmergenciesFromConfig(LevelConfig config)
    {
        int? mean = config.GetInt("emergency_control[0].Mean");
        // A Random or Mean key in row 0 turns random emergencies on. The Random value itself is
        // not used. With only Random set, the result is mean 180 and variance 30. With neither
        // key, the result is null.
        return config.GetInt("emergency_control[0].Random") is not null || mean is not null
            ? new RandomEmergencies(mean ?? 180, config.GetInt("emergency_control[0].Variance") ?? 30)
            : null;
    }

    public static IEnumerable<PlannedEmergency> EmergenciesFromConfig(LevelConfig config)
    {
        // Counts consecutive empty rows. The scan ends after two in a row, so a single gap is
        // tolerated.
        int emptyRows = 0;
        for (int index = 0; emptyRows < 2; index++)
        {
            int? GetEmergencyInt(string field) => config.GetInt($"emergency_control[{index}].{field}");
            // Row 0's Random, Mean and Variance keys are not in this list, so a row 0 holding only
            // those counts as empty. Example: rows 0, 2 and 3 empty and row 1 set yields row 1 and
            // stops after row 3.
            var fields = new[]
            {
                GetEmergencyInt("StartMonth"), GetEmergencyInt("EndMonth"), GetEmergencyInt("Min"), GetEmergencyInt("Max"),
                GetEmergencyInt("Illness"), GetEmergencyInt("PercWin"), GetEmergencyInt("Bonus"),
            };
            if (fields.All(field => field is null))
            {
                emptyRows++;
                continue;
            }

            emptyRows = 0;
            yield return new PlannedEmergency(
                index,
                fields[0] ?? 0,
                fields[1] ?? 0,
                fields[2] ?? 0,
                fields[3] ?? 0,
                fields[4] ?? 0,
                fields[5] ?? 0,
                fields[6] ?? 0);
        }
    }

    public static IEnumerable<KeyValuePair<string, ObjectAvailability>> ObjectAvailabilityFromConfig(
        LevelConfig config,
        GameContent content)
    {
        foreach (ObjectDefinition definition in content.Objects)
        {
            int? availableForLevel = config.GetInt($"objects[{definition.ObjectType}].AvailableForLevel");
            int? startAvailable = config.GetInt($"objects[{definition.ObjectType}].StartAvail");
            // An entry is produced when either key is present. A missing key compares as not equal
            // to 0, so a row with only StartAvail 0 gives ForLevel true and AtStart false.
            if (availableForLevel is not null || startAvailable is not null)
            {
                yield return KeyValuePair.Create(
                    definition.Id,
                    new ObjectAvailability(ForLevel: availableForLevel != 0, AtStart: startAvailable != 0));
            }
        }
    }

    public static IReadOnlyList<PopulationChange> PopulationFromConfig(LevelConfig config)
    {
        IReadOnlyList<PopulationChange> defaults = LevelRules.Free.Population;
        var population = new List<PopulationChange>();
        while (true)
        {
            // Each slot takes the config value or the default table's entry at the same position,
            // field by field. The list ends at the first slot where either field has neither.
            int number = population.Count;
            // Past the default table's length only config keys count. For example, with three
            // defaults a fourth change exists only if popn[3] gives both Month and Change.
            PopulationChange? original = number < defaults.Count ? defaults[number] : (PopulationChange?)null;
            int? month = config.GetInt($"popn[{number}].Month") ?? original?.Month;
            int? change = config.GetInt($"popn[{number}].Change") ?? original?.Change;
            if (month is null || change is null)
            {
                return population;
            }

            population.Add(new PopulationChange(month.Value, change.Value));
        }
    }

    public static EndConditions EndConditionsFromConfig(LevelConfig config, int startCash, int startReputation)
    {
        // Win and lose goals are read the same way. Start cash and reputation are passed so goals
        // on those values start from the level's figures.
        return new EndConditions(
            GoalsFromConfig(config, "win_criteria", startCash, startReputation),
            GoalsFromConfig(config, "lose_criteria", startCash, startReputation));
    }

    public static AwardRules AwardsFromConfig(LevelConfig config)
    {
        var counts = new List<KeyValuePair<string, int>>();
        // Only names listed in AwardRules.Names are looked up. Other awards_trophies keys are
        // ignored.
        foreach (string name in AwardRules.Names)
        {
            if (config.GetInt($"awards_trophies.{name}") is { } count)
            {
                counts.Add(new KeyValuePair<string, int>(name, count));
            }
        }

        return AwardRules.With(counts);
    }

    internal static RestRules RestFromConfig(LevelConfig config)
    {
        RestRules defaults = RestRules.Unset;
        return new RestRules(
            config.GetInt("gbv.WorkLight") ?? defaults.WorkLight,
            config.GetInt("gbv.RestStanding") ?? defaults.RestStanding,
            config.GetInt("gbv.RestSofa") ?? defaults.RestSofa,
            config.GetInt("gbv.RestGame") ?? defaults.RestGame,
            config.GetInt("gbv.RestSnooker") ?? defaults.RestSnooker,
            Math.Max(1, config.GetInt("gbv.RecoveryFactor") ?? defaults.RecoveryFactor),
            config.GetInt("gbv.RecoveryMinimum") ?? defaults.RecoveryMinimum);
    }

    public static StaffRules StaffFromConfig(LevelConfig config)
    {
        StaffRules defaults = StaffRules.Default;
        var minSalary = new int[4];
        for (int index = 0; index < minSalary.Length; index++)
        {
            // The slot index is cast to StaffClass, so table slots 0 to 3 follow that enum's
            // order.
            minSalary[index] = config.GetInt($"staff[{index}].MinSalary") ?? defaults.MinSalary((StaffClass)index);
        }

        var salaryAdd = new int[6];
        for (int index = 0; index < salaryAdd.Length; index++)
        {
            // Grades start at 3. Slot 0 reads gbv.SalaryAdd[3] and slot 5 reads gbv.SalaryAdd[8].
            int gradeLevel = 3 + index;
            salaryAdd[index] = config.GetInt($"gbv.SalaryAdd[{gradeLevel}]") ?? defaults.SalaryAdd(gradeLevel);
        }

        // Only a positive configured divisor is used. Zero, a negative value or a missing key
        // gives the default.
        int abilityDivisor = config.GetInt("gbv.SalaryAbilityDivisor") is > 0 and var divisor
            ? divisor
            : defaults.SalaryAbilityDivisor;
        // Staff level 0 always exists and falls back to the defaults. Later levels are added while
        // a Month key is present, and their missing fields stay null because they have no
        // fallback.
        var levels = new List<StaffLevel> { StaffLevelFromConfig(config, 0, defaults.Levels[0]) };
        while (config.GetInt($"staff_levels[{levels.Count}].Month") is not null)
        {
            levels.Add(StaffLevelFromConfig(config, levels.Count, fallback: null));
        }

        return new StaffRules(
            minSalary,
            salaryAdd,
            abilityDivisor,
            config.GetInt("gbv.DoctorThreshold") ?? defaults.DoctorThreshold,
            config.GetInt("gbv.ConsultantThreshold") ?? defaults.ConsultantThreshold,
            levels,
            StartStaffFromConfig(config))
        {
            Training = new TrainingRules(
                config.GetInt("gbv.TrainingRate") ?? TrainingRules.Default.Rate,
                config.GetInt("gbv.AbilityThreshold[0]") ?? TrainingRules.Default.SurgeonThreshold,
                config.GetInt("gbv.AbilityThreshold[1]") ?? TrainingRules.Default.PsychiatristThreshold,
                config.GetInt("gbv.AbilityThreshold[2]") ?? TrainingRules.Default.ResearcherThreshold,
                config.GetInt("gbv.TrainingValue[0]") ?? TrainingRules.Default.ProjectorValue,
                config.GetInt("gbv.TrainingValue[1]") ?? TrainingRules.Default.SkeletonValue,
                config.GetInt("gbv.TrainingValue[2]") ?? TrainingRules.Default.BookcaseValue),
            Employment = new EmploymentRules(
                Math.Max(0, config.GetInt("gbv.PromoDoc") ?? EmploymentRules.Default.PromoDoc),
                Math.Max(0, config.GetInt("gbv.PromoCon") ?? EmploymentRules.Default.PromoCon),
                Math.Max(0, config.GetInt("gbv.ResignMax") ?? EmploymentRules.Default.ResignMax),
                config.GetInt("gbv.Happy") ?? EmploymentRules.Default.Happy,
                config.GetInt("gbv.Unhappy") ?? EmploymentRules.Default.Unhappy,
                config.GetInt("gbv.SalaryTooLow") ?? EmploymentRules.Default.SalaryTooLow,
                config.GetInt("gbv.SalaryTooHigh") ?? EmploymentRules.Default.SalaryTooHigh),
        };
    }

    public static IReadOnlyList<StartingStaff> StartStaffFromConfig(LevelConfig config)
    {
        string[] fields =
        [
            "Doctor", "Nurse", "Receptionist", "Handyman", "Skill", "Shrink", "Surgeon", "Researcher", "Junior",
            "Consultant",
        ];
        var staff = new List<StartingStaff>();
        // Slots from 1 are read while any listed key is present, even as text. A slot whose flags
        // never equal 1 is skipped without ending the scan.
        for (int index = 1;
             index <= MaxStartStaff && fields.Any(field => config[$"start_staff[{index}].{field}"] is not null);
             index++)
        {
            bool IsSet(string field) => config.GetInt($"start_staff[{index}].{field}") == 1;
            // When several flags are 1, Nurse wins over Receptionist, then Handyman, then Doctor.
            StaffClass? staffClass =
                IsSet("Nurse") ? StaffClass.Nurse
                : IsSet("Receptionist") ? StaffClass.Receptionist
                : IsSet("Handyman") ? StaffClass.Handyman
                : IsSet("Doctor") ? StaffClass.Doctor
                : null;
            if (staffClass is { } classValue)
            {
                // Skill is scaled by 10 and limited to 0 to 1000. For example, skill 100 gives
                // 1000, and 150 also gives 1000.
                int skill = Math.Clamp((config.GetInt($"start_staff[{index}].Skill") ?? 0) * 10, 0, 1000);
                bool doctor = classValue == StaffClass.Doctor;
                staff.Add(new StartingStaff(
                    classValue,
                    skill,
                    Psychiatrist: doctor && IsSet("Shrink"),
                    Surgeon: doctor && IsSet("Surgeon"),
                    Researcher: doctor && IsSet("Researcher")));
            }
        }

        return staff;
    }

    public static DiseaseRules DiseasesFromConfig(LevelConfig config)
    {
        // Reads each slot's Value key. A missing key takes the fallback table's entry, or 0 when
        // there is no fallback table.
        int[] Read(string table, int length, IReadOnlyList<int>? fallback) => Enumerable.Range(0, length)
            .Select(i => config.GetInt($"{table}[{i}].Value") is { } value ? value : fallback?[i] ?? 0).ToArray();

        DiseaseRules defaults = DiseaseRules.Default;
        const int Length = 47;
        int[] price = new int[Length];
        bool[] known = new bool[Length];
        int[] maximumDiagnosisDifficulty = new int[Length];
        for (int expertiseIndex = 1; expertiseIndex < Length; expertiseIndex++)
        {
            price[expertiseIndex] = config.GetInt($"expertise[{expertiseIndex}].StartPrice")
                ?? defaults.StartPrice(expertiseIndex);
            // A disease is known only when the value, configured or derived from the default, is
            // exactly 1.
            known[expertiseIndex] = (config.GetInt($"expertise[{expertiseIndex}].Known")
                ?? (defaults.IsKnown(expertiseIndex) ? 1 : 0)) == 1;
            maximumDiagnosisDifficulty[expertiseIndex] = config.GetInt($"expertise[{expertiseIndex}].MaxDiagDiff")
                ?? defaults.MaxDiagDiff(expertiseIndex);
        }

        return new DiseaseRules(
            price,
            known,
            maximumDiagnosisDifficulty,
            Read("visuals", 14, null),
            Read("non_visuals", 20, null),
            Read("visuals_available", 14, BaseVisualsAvailable),
            Read("non_visuals_available", 20, null),
            config.GetInt("gbv.HoldVisualMonths") ?? BaseHoldVisualMonths,
            config.GetInt("gbv.HoldVisualPeepCount") ?? BaseHoldVisualPeepCount,
            config.GetInt("gbv.StartRating") ?? 100,
            config.GetInt("gbv.StartCost") ?? 100);
    }

    private static StaffLevel StaffLevelFromConfig(LevelConfig config, int index, StaffLevel? fallback)
    {
        // A configured value wins. Otherwise the fallback is used, which is null for levels after
        // 0.
        int? Get(string field, int? value)
            => config.GetInt($"staff_levels[{index}].{field}") is { } configured ? configured : value;
        return new StaffLevel(
            Get("Month", fallback?.Month) ?? 0,
            Get("Doctors", fallback?.Doctors),
            Get("Nurses", fallback?.Nurses),
            Get("Handymen", fallback?.Handymen),
            Get("Receptionists", fallback?.Receptionists),
            Get("ShrkRate", fallback?.ShrkRate),
            Get("SurgRate", fallback?.SurgRate),
            Get("RschRate", fallback?.RschRate),
            Get("JrRate", fallback?.JrRate),
            Get("ConsRate", fallback?.ConsRate));
    }

    /// <summary>
    /// The rules of an original level, found by the level number in <paramref name="mapFileName"/>. Only
    /// campaign levels use the chosen difficulty; any other map is read at Medium.
    /// </summary>
    public static LevelRules LoadOriginal(
        ThemeHospitalInstall install,
        string mapFileName,
        GameContent content,
        Difficulty difficulty = Difficulty.Medium)
    {
        int? number = LevelNumber(mapFileName);
        // Network levels and names that do not match the level pattern are read at Medium. A null
        // number makes LoadConfig read only the base file.
        if (number is not (>= 1 and <= CampaignLevels))
        {
            difficulty = Difficulty.Medium;
        }

        return FromConfig(LoadConfig(install, number, difficulty), number, content, difficulty);
    }

    [GeneratedRegex(@"^LEVEL\.L(\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex OriginalLevel();

    private static List<EndGoal> GoalsFromConfig(
        LevelConfig config,
        string table,
        int startCash,
        int startReputation)
    {
        var goals = new List<EndGoal>();
        // Slots 0 to 99 are scanned, and gaps are skipped rather than ending the scan.
        for (int index = 0; index < 100; index++)
        {
            // The byte cast keeps only the low byte for the IsDefined check, so the last test
            // rejects values above 255. For example, 259 would otherwise pass as 3.
            if (config.GetInt($"{table}[{index}].Criteria") is not { } criterionValue
                || !Enum.IsDefined((EndCriterion)(byte)criterionValue)
                || criterionValue > 255)
            {
                continue;
            }

            EndCriterion criterion = (EndCriterion)(byte)criterionValue;
            // Reputation goals start from the level's start reputation and balance goals from its
            // start cash. All other goals start from 0.
            int initialValue = criterion switch
            {
                EndCriterion.Reputation => startReputation,
                EndCriterion.Balance => startCash,
                _ => 0,
            };
            goals.Add(new EndGoal(
                criterion,
                config.GetInt($"{table}[{index}].Group") ?? 0,
                config.GetInt($"{table}[{index}].MaxMin") == 1,
                config.GetInt($"{table}[{index}].Value") ?? 0,
                config.GetInt($"{table}[{index}].Bound") ?? 0,
                initialValue));
        }

        return goals;
    }

    private static int? TownInt(LevelConfig config, int? levelNumber, string name)
    {
        // Same lookup as start cash: the level's own town entry, then the shared town entry.
        // Unlike start cash, null is returned when neither is set, so the caller supplies the
        // default.
        int? value = levelNumber is { } level ? config.GetInt($"towns[{level}].{name}") : null;
        return value ?? config.GetInt("town." + name);
    }
}
