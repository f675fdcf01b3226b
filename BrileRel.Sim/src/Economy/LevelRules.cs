using System.Collections.Generic;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;
using BrileRel.Sim.Research;
using System.Linq;

namespace BrileRel.Sim.Economy;

/// The general settings of the level being played, apart from the wards and the buildings.
/// They have to be given before the game is built.
public sealed class LevelRules
{
    /// <summary>
    /// The constructor's parameter defaults repeat these values as literals. Changing a constant
    /// here does not change those defaults.
    /// </summary>
    public const int DefaultMaxSalary = 2000;
    public const int DefaultMayorLaunch = 130;
    public const int DefaultScoreMaxIncrease = 300;
    public const int DefaultSodaPrice = 20;
    public const int DefaultLandCostPerTile = 25;
    private const int MaxEntries = 1024;

    private readonly (string, int)[] _roomCosts;
    private readonly (string, int)[] _objectCosts;
    private readonly Dictionary<string, int> _roomLookup;
    private readonly Dictionary<string, int> _objectLookup;
    private readonly (string, ObjectAvailability)[] _objectAvailability;
    private readonly Dictionary<string, ObjectAvailability> _availabilityLookup;
    private readonly int _startCash;
    private readonly EndConditions _endConditions;

    /// <summary>The rival hospitals held in reserve, in number order; empty when none are given.</summary>
    public System.Collections.Generic.IReadOnlyList<PlannedCompetitor> ReserveCompetitors { get; private set; } = System.Array.Empty<PlannedCompetitor>();

    /// <param name="roomCosts">How much each room of the level may be built for. A missing entry costs nothing.</param>
    /// <param name="objectCosts">How much each object may be bought for.</param>
    /// <param name="staff">The staff rules; the default is the rules' own.</param>
    /// <param name="population">The live starting population; the default is the built-in starting population.</param>
    /// <param name="diseases">The level's disease rules; the default is the rules' own.</param>
    /// <param name="startReputation">How good the hospital's name is at the start; 500 by default.</param>
    /// <param name="awards">The awards the level gives; the default is the rules' own.</param>
    /// <param name="landCostPerTile">What a parcel of ground costs to buy, per tile of it; 25 by default.</param>
    /// <param name="endConditions">The ways the level ends when a target is reached; the default is none, open-ended.</param>
    /// <param name="interestRate">How much the bank charges on money the hospital owes; 100 by default.</param>
    /// <param name="overdraftDifferential">How much more the bank charges on an overdraft; 200 by default.</param>
    /// <param name="objectAvailability">Which objects the level offers or discovers.</param>
    /// <param name="maxSalary">The top of the salary axis.</param>
    /// <param name="tiredness">How tiredness governs the staff's work; the default is the rules' own.</param>
    /// <param name="mayorLaunch">The mayor's launch patience.</param>
    /// <param name="emergencies">The disasters the level schedules; none by default.</param>
    /// <param name="epidemics">How an epidemic plays out; the default is the rules' own.</param>
    /// <param name="competitors">The rival hospitals of the level.</param>
    /// <param name="scoreMaxIncrease">How much the top score can rise; 300 by default.</param>
    /// <param name="levelNumber">The level's own number; Free gives none.</param>
    /// <param name="randomEmergencies">The random disasters the level allows; none by default.</param>
    /// <param name="difficulty">The level's difficulty; the default is the middle level.</param>
    /// <param name="sodaPrice">What a can of drink costs a patient; 20 by default.</param>
    /// <param name="research">How research is carried out; the default is the rules' own.</param>
    /// <param name="allocation">How the hospital assigns patients; the default is the rules' own.</param>
    /// <param name="needs">What the patients ask for; the default follows the difficulty.</param>
    /// <param name="netMissions">The NET requirements; for each index the last one given counts, and those under the never criterion are left out.</param>
    /// <param name="parcelNeighbours">Which parcels share a boundary with a parcel; none by default.</param>
    public LevelRules(int startCash, System.Collections.Generic.IEnumerable<KeyValuePair<string, int>> roomCosts,
        System.Collections.Generic.IEnumerable<KeyValuePair<string, int>> objectCosts, StaffRules? staff = null,
        System.Collections.Generic.IEnumerable<BrileRel.Sim.People.PopulationChange>? population = null,
        BrileRel.Sim.Diseases.DiseaseRules? diseases = null, int startReputation = 500, AwardRules? awards = null,
        int landCostPerTile = 25, EndConditions? endConditions = null, int interestRate = 100, int overdraftDifferential = 200, System.Collections.Generic.IEnumerable<KeyValuePair<string, ObjectAvailability>>? objectAvailability = null, System.Collections.Generic.IEnumerable<PlannedEarthquake>? earthquakes = null, int maxSalary = 2000, BrileRel.Sim.Staff.TirednessRules? tiredness = null, int mayorLaunch = 130, System.Collections.Generic.IEnumerable<PlannedEmergency>? emergencies = null, EpidemicRules? epidemics = null, System.Collections.Generic.IEnumerable<PlannedCompetitor>? competitors = null, int scoreMaxIncrease = 300, int? levelNumber = null, RandomEmergencies? randomEmergencies = null,
        Difficulty difficulty = Difficulty.Medium, int sodaPrice = 20,
        BrileRel.Sim.Research.ResearchRules? research = null, PatientAllocationRules? allocation = null,
        BrileRel.Sim.People.PatientNeedsRules? needs = null, System.Collections.Generic.IEnumerable<NetMissionRule>? netMissions = null, System.Collections.Generic.IEnumerable<ParcelNeighbours>? parcelNeighbours = null)
    {
        var missions = new System.Collections.Generic.List<NetMissionRule>();
        // The last row for an index is kept before None rows are filtered out. A trailing None
        // row therefore removes that index completely rather than falling back to an earlier row.
        missions.AddRange((netMissions ?? System.Array.Empty<NetMissionRule>()).GroupBy(row => row.Index).Select(rows => rows.Last()).Where(row => row.Criterion != NetCriterion.None).OrderBy(row => row.Index));
        NetMissions = [.. missions];
        var neighbours = new System.Collections.Generic.List<ParcelNeighbours>();
        neighbours.AddRange((parcelNeighbours ?? System.Array.Empty<ParcelNeighbours>()).OrderBy(entry => entry.Parcel));
        ParcelNeighbourLists = [.. neighbours];
        // A parcel listed twice makes ToDictionary throw ArgumentException.
        _neighbourLookup = ParcelNeighbourLists.ToDictionary(entry => entry.Parcel, entry => entry.AnyOf);
        Allocation = allocation ?? PatientAllocationRules.Default;
        // Needs are derived before the difficulty check further down. The IsDefined guard makes
        // sure ForDifficulty only ever receives a defined value, and an undefined difficulty still
        // throws after this.
        Needs = needs ?? BrileRel.Sim.People.PatientNeedsRules.ForDifficulty(System.Enum.IsDefined(difficulty) ? difficulty : Difficulty.Medium);
        Research = research ?? BrileRel.Sim.Research.ResearchRules.Default;
        SodaPrice = sodaPrice;
        // Only enum-defined difficulties are accepted. An undefined value throws
        // ArgumentOutOfRangeException.
        if (!System.Enum.IsDefined(difficulty)) throw new System.ArgumentOutOfRangeException(nameof(difficulty));
        Difficulty = difficulty; RandomEmergencies = randomEmergencies;
        this.ScoreMaxIncrease = scoreMaxIncrease; this.LevelNumber = levelNumber;
        var plannedCompetitors = new System.Collections.Generic.List<PlannedCompetitor>();
        plannedCompetitors.AddRange(competitors ?? System.Array.Empty<PlannedCompetitor>());
        Competitors = [.. plannedCompetitors];
        Epidemics = epidemics ?? EpidemicRules.Default;
        var plannedEmergencies = new System.Collections.Generic.List<PlannedEmergency>();
        // OrderBy is stable, so emergencies sharing an index keep the order they were given in.
        // Competitors and earthquakes are kept exactly as given.
        plannedEmergencies.AddRange((emergencies ?? System.Array.Empty<PlannedEmergency>()).OrderBy(emergency => emergency.Index));
        Emergencies = [.. plannedEmergencies];
        MayorLaunch = mayorLaunch; Tiredness = tiredness ?? BrileRel.Sim.Staff.TirednessRules.Default;
        MaxSalary = maxSalary;
        var quakes = new System.Collections.Generic.List<PlannedEarthquake>();
        quakes.AddRange(earthquakes ?? System.Array.Empty<PlannedEarthquake>());
        Earthquakes = [.. quakes];
        this.InterestRate = interestRate; this.OverdraftDifferential = overdraftDifferential;
        // The original end conditions are kept so With can restore them after WithFreeBuild has
        // cleared the public property.
        _endConditions = endConditions ?? EndConditions.None;
        EndConditions = this._endConditions;
        this.Awards = awards ?? AwardRules.Default;
        this.LandCostPerTile = landCostPerTile;
        this.StartReputation = startReputation;
        Diseases = diseases ?? BrileRel.Sim.Diseases.DiseaseRules.Default;
        // The original cash is kept for the same reason, since WithFreeBuild sets StartCash to
        // zero.
        _startCash = startCash;
        StartCash = startCash;
        // The salaried staff rules are kept so a free copy can derive its salary-free staff from
        // them, and With can restore them.
        _staff = staff ?? StaffRules.Default;
        Staff = this._staff;
        var startPopulation = new System.Collections.Generic.List<BrileRel.Sim.People.PopulationChange>();
        // The shared default array is copied into this level's own list, so it is never handed out
        // directly.
        startPopulation.AddRange(population ?? DefaultPopulation);
        Population = [.. startPopulation];
        // Duplicate room or object ids throw ArgumentException from Sorted, so the lookups below
        // can be built without collisions.
        _roomCosts = Sorted(roomCosts);
        _objectCosts = Sorted(objectCosts);
        _roomLookup = _roomCosts.ToDictionary(
            entry => entry.Item1, entry => entry.Item2, System.StringComparer.Ordinal);
        _objectLookup = _objectCosts.ToDictionary(
            entry => entry.Item1, entry => entry.Item2, System.StringComparer.Ordinal);
        _objectAvailability = (objectAvailability ?? System.Array.Empty<KeyValuePair<string, ObjectAvailability>>())
            .Select(pair => (pair.Key, pair.Value))
            .OrderBy(entry => entry.Key, System.StringComparer.Ordinal)
            .ToArray();
        // A repeated availability id throws here, because ToDictionary rejects duplicate keys.
        _availabilityLookup = _objectAvailability.ToDictionary(
            entry => entry.Item1, entry => entry.Item2, System.StringComparer.Ordinal);
    }

    /// <summary>The NET requirements, in index order.</summary>
    public System.Collections.Generic.IReadOnlyList<NetMissionRule> NetMissions { get; }

    /// <summary>Which parcels share a boundary with which, in parcel order. Empty for Free.</summary>
    public System.Collections.Generic.IReadOnlyList<ParcelNeighbours> ParcelNeighbourLists { get; }
    private readonly Dictionary<int, System.Collections.Generic.IReadOnlyList<int>> _neighbourLookup;
    /// <summary>The parcels a parcel shares a boundary with, or null when none are given for it.</summary>
    public System.Collections.Generic.IReadOnlyList<int>? NeighboursOf(int parcel) => _neighbourLookup.TryGetValue(parcel, out var found) ? found : null;

    /// <summary>The hospital's starting cash; zero once the level builds for free.</summary>
    public int StartCash { get; private set; }
    /// <summary>True once every build is free for the rest of the level.</summary>
    public bool FreeBuild { get; private set; }
    /// <summary>How good the hospital's name is at the start.</summary>
    public int StartReputation { get; }
    /// <summary>Which awards there are and what each is worth.</summary>
    public AwardRules Awards { get; }
    /// <summary>What a parcel of ground costs to buy, per tile of it.</summary>
    public int LandCostPerTile { get; }
    /// <summary>The conditions that end the level when they are met.</summary>
    public EndConditions EndConditions { get; private set; }
    /// <summary>How much the bank charges on money the hospital owes.</summary>
    public int InterestRate { get; }
    /// <summary>How much more the bank charges on an overdraft.</summary>
    public int OverdraftDifferential { get; }

    /// <summary>
    /// An id with no cost entry costs 0. With FreeBuild set, every id costs 0.
    /// </summary>
    public int RoomCost(string roomId) => FreeBuild ? 0 : _roomLookup.GetValueOrDefault(roomId);
    public int ObjectCost(string objectId) => FreeBuild ? 0 : _objectLookup.GetValueOrDefault(objectId);

    /// <summary>What staff are paid, chosen and hired for.</summary>
    public StaffRules Staff { get; private set; }
    /// <summary>A copy in which every build is free: no starting cash, no end conditions and no salaries.</summary>
    public LevelRules WithFreeBuild()
    {
        // MemberwiseClone copies only the references, so the copy shares every list and lookup
        // with this level. Only the four properties set below differ. The private _startCash,
        // _endConditions and _staff keep their original values, so With can rebuild a paid level
        // from a free copy.
        var copy = (LevelRules)MemberwiseClone();
        copy.FreeBuild = true; copy.StartCash = 0; copy.EndConditions = EndConditions.None; copy.Staff = _staff.WithoutSalaries();
        return copy;
    }
    /// <summary>A copy of this level with other NET requirements and parcel neighbours.</summary>
    public LevelRules With(System.Collections.Generic.IEnumerable<NetMissionRule> netMissions,
        System.Collections.Generic.IEnumerable<ParcelNeighbours> parcelNeighbours) =>
        new(_startCash,
            _roomCosts.Select(c => System.Collections.Generic.KeyValuePair.Create(c.Item1, c.Item2)),
            _objectCosts.Select(c => System.Collections.Generic.KeyValuePair.Create(c.Item1, c.Item2)),
            _staff, Population, Diseases, StartReputation, Awards, LandCostPerTile, _endConditions,
            InterestRate, OverdraftDifferential,
            _objectAvailability.Select(a => System.Collections.Generic.KeyValuePair.Create(a.Item1, a.Item2)),
            Earthquakes, MaxSalary, Tiredness, MayorLaunch, Emergencies, Epidemics,
            Competitors, ScoreMaxIncrease, LevelNumber, RandomEmergencies, Difficulty, SodaPrice,
            Research, Allocation, Needs, netMissions, parcelNeighbours);

    /// <summary>A copy of this level with the given reserve competitors, in number order.</summary>
    public LevelRules WithReserveCompetitors(System.Collections.Generic.IEnumerable<PlannedCompetitor> reserve)
    {
        // The clone keeps FreeBuild and every other setting. A null reserve throws from OrderBy.
        var copy = (LevelRules)MemberwiseClone();
        var sorted = new System.Collections.Generic.List<PlannedCompetitor>();
        // Reserve competitors are ordered by Number, and the stable sort keeps the given order
        // among equal numbers.
        sorted.AddRange(reserve.OrderBy(competitor => competitor.Number));
        copy.ReserveCompetitors = [.. sorted];
        return copy;
    }
    /// <summary>A copy of this level without rival hospitals.</summary>
    public LevelRules WithoutCompetitors()
    {
        // Only the active rivals are removed; ReserveCompetitors carries over unchanged.
        var copy = (LevelRules)MemberwiseClone();
        copy.Competitors = System.Array.Empty<PlannedCompetitor>();
        return copy;
    }
    /// <summary>The objects a room needs, at the level's prices.</summary>
    public int NeededObjectsCost(RoomDefinition room)
    {
        var total = 0;
        // Each needed object is multiplied by its count and priced at the level's cost. For
        // example, two objects at 30 and one at 50 give 110. Under FreeBuild the total is 0.
        foreach (var (objectId, count) in Needed(room)) total += count * ObjectCost(objectId);
        return total;
    }
    /// <summary>What building a room and the objects it needs costs together.</summary>
    public int BuildCost(RoomDefinition room) => RoomCost(room.Id) + NeededObjectsCost(room);

    /// <summary>Whether an object is offered or discovered in this level. Unlisted objects behave as both.</summary>
    public ObjectAvailability Availability(string objectId) => _availabilityLookup.GetValueOrDefault(objectId, new ObjectAvailability(true, true));
    /// <summary>Whether the level offers every object a room needs.</summary>
    public bool IsRoomAvailable(RoomDefinition room) => Needed(room).All(needed => Availability(needed.Item1).ForLevel);
    /// <summary>Whether every object a room needs is offered and available at the start.</summary>
    public bool IsRoomDiscoveredAtStart(RoomDefinition room) => Needed(room).All(needed => Availability(needed.Item1) is { ForLevel: true, AtStart: true });
    /// <summary>The objects a room needs, each entry one object and how many, in ordinal order.</summary>
    public static System.Collections.Generic.IEnumerable<(string ObjectId, int Count)> Needed(RoomDefinition room) =>
        (room.NeededObjects ?? new Dictionary<string, int>()).OrderBy(pair => pair.Key, System.StringComparer.Ordinal)
        .Select(pair => (pair.Key, pair.Value));

    private static (string, int)[] Sorted(System.Collections.Generic.IEnumerable<KeyValuePair<string, int>> costs)
    {
        // The ordinal sort puts equal ids next to each other, so checking neighbours is enough to
        // find repeats. Ids that differ only in case stay distinct. Empty or single-entry input
        // skips the loop.
        var entries = costs.Select(pair => (pair.Key, pair.Value)).OrderBy(entry => entry.Key, System.StringComparer.Ordinal).ToArray();
        for (var index = 1; index < entries.Length; index++)
            if (string.Equals(entries[index].Key, entries[index - 1].Key, System.StringComparison.Ordinal))
                throw new System.ArgumentException($"Cost of '{entries[index].Key}' is given twice.", nameof(costs));
        return entries;
    }

    private static readonly BrileRel.Sim.People.PopulationChange[] DefaultPopulation = new BrileRel.Sim.People.PopulationChange[]
    {
        new(0, 4), new(1, 1), new(27, 0),
    };

    /// <summary>
    /// Free builds nothing at a cost because it has no cost entries, not because of FreeBuild,
    /// which stays false here. It has no level number and no random emergencies.
    /// </summary>
    public static readonly LevelRules Free = new(0,
        System.Array.Empty<KeyValuePair<string, int>>(), System.Array.Empty<KeyValuePair<string, int>>(), StaffRules.Free);

    /// <summary>The live starting population and its events.</summary>
    public System.Collections.Generic.IReadOnlyList<BrileRel.Sim.People.PopulationChange> Population { get; }
    /// <summary>The level's disease rules.</summary>
    public BrileRel.Sim.Diseases.DiseaseRules Diseases { get; }
    /// <summary>The top of the salary axis.</summary>
    public int MaxSalary { get; }
    /// <summary>The earthquakes the level schedules.</summary>
    public System.Collections.Generic.IReadOnlyList<PlannedEarthquake> Earthquakes { get; }
    /// <summary>How tiredness governs the staff's work.</summary>
    public BrileRel.Sim.Staff.TirednessRules Tiredness { get; }
    /// <summary>The mayor's launch patience.</summary>
    public int MayorLaunch { get; }
    /// <summary>The disaster events the level schedules, in index order.</summary>
    public System.Collections.Generic.IReadOnlyList<PlannedEmergency> Emergencies { get; }
    /// <summary>How an epidemic plays out.</summary>
    public EpidemicRules Epidemics { get; }
    /// <summary>The rival hospitals of the level.</summary>
    public System.Collections.Generic.IReadOnlyList<PlannedCompetitor> Competitors { get; private set; }
    /// <summary>How much the top score can rise.</summary>
    public int ScoreMaxIncrease { get; }
    /// <summary>What a can of drink costs a patient.</summary>
    public int SodaPrice { get; }
    /// <summary>How research is carried out.</summary>
    public ResearchRules Research { get; }
    /// <summary>How the hospital assigns patients.</summary>
    public PatientAllocationRules Allocation { get; }
    /// <summary>What the patients ask for while the hospital is running.</summary>
    public BrileRel.Sim.People.PatientNeedsRules Needs { get; }

    /// <summary>The level's own number, or null when it has none, as with Free.</summary>
    public int? LevelNumber { get; }
    /// <summary>The random disasters the level allows; Free has none.</summary>
    public RandomEmergencies? RandomEmergencies { get; }
    /// <summary>How difficult the level is.</summary>
    public Difficulty Difficulty { get; }
    private readonly StaffRules _staff;

    /// <summary>
    /// Fields are read in the order the writer put them down, and every count and string is read
    /// against a bound. Version 0 is handled like the newest version, so every optional section is
    /// read.
    /// </summary>
    internal static LevelRules Read(BrileRel.Sim.Serialization.SimReader reader)
    {
        int startCash = reader.ReadInt32(), startReputation = reader.ReadInt32(), landCost = reader.ReadInt32();
        var awards = AwardRules.Read(reader);
        var endConditions = BrileRel.Sim.Economy.EndConditions.Read(reader);
        int interestRate = reader.ReadInt32(), overdraft = reader.ReadInt32();
        var roomCosts = ReadCosts(reader);
        var objectCosts = ReadCosts(reader);
        var availabilityCount = reader.ReadCount(MaxEntries);
        var availability = new System.Collections.Generic.KeyValuePair<string, ObjectAvailability>[availabilityCount];
        for (var index = 0; index < availability.Length; index++)
            availability[index] = new System.Collections.Generic.KeyValuePair<string, ObjectAvailability>(
                reader.ReadString(256), new ObjectAvailability(reader.ReadBool(), reader.ReadBool()));
        var staff = StaffRules.Read(reader);
        var populationCount = reader.ReadCount(MaxEntries);
        var population = new BrileRel.Sim.People.PopulationChange[populationCount];
        for (var index = 0; index < population.Length; index++)
            population[index] = new BrileRel.Sim.People.PopulationChange(reader.ReadInt32(), reader.ReadInt32());
        var diseases = BrileRel.Sim.Diseases.DiseaseRules.Read(reader);
        var earthquakeCount = reader.ReadCount(MaxEntries);
        var earthquakes = new BrileRel.Sim.Disasters.PlannedEarthquake[earthquakeCount];
        for (var index = 0; index < earthquakes.Length; index++)
            earthquakes[index] = new BrileRel.Sim.Disasters.PlannedEarthquake(
                reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        // The arguments are evaluated left to right as written, and several of them read from the
        // stream. Their order here is therefore part of the save format, from maxSalary to needs,
        // and must not be rearranged.
        var level = new LevelRules(startCash, roomCosts, objectCosts, staff, population,
            diseases, startReputation: startReputation, awards: awards, landCostPerTile: landCost,
            endConditions: endConditions,
            interestRate: interestRate, overdraftDifferential: overdraft, objectAvailability: availability,
            earthquakes: earthquakes, maxSalary: reader.ReadInt32(), tiredness: BrileRel.Sim.Staff.TirednessRules.Read(reader), mayorLaunch: reader.ReadInt32(),
            emergencies: System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, reader.ReadCount(MaxEntries)), _ => PlannedEmergency.Read(reader))),
            epidemics: EpidemicRules.Read(reader),
            competitors: System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, reader.ReadCount(MaxEntries)), _ => ReadCompetitor(reader))),
            scoreMaxIncrease: reader.ReadInt32(), levelNumber: reader.ReadInt32() is var number && number > 0 ? number : null,
            randomEmergencies: reader.ReadBool() ? new RandomEmergencies(reader.ReadInt32(), reader.ReadInt32()) : null,
            difficulty: reader.ReadByte() is var code && System.Enum.IsDefined<Difficulty>((Difficulty)code) ? (Difficulty)code : throw new System.IO.InvalidDataException($"Unknown difficulty {code}."),
            sodaPrice: reader.ReadInt32(),
            research: BrileRel.Sim.Research.ResearchRules.Read(reader), allocation: reader.Version >= 103 || reader.Version == 0 ? PatientAllocationRules.Read(reader) : PatientAllocationRules.InTurn, needs: reader.Version >= 108 || reader.Version == 0 ? BrileRel.Sim.People.PatientNeedsRules.Read(reader) : null);
        // The flag is read here to keep stream order, but it is applied only at the very end,
        // after With has rebuilt the level.
        var freeBuild = reader.ReadBool();
        if (reader.Version >= 118 || reader.Version == 0)
        {
            // At most 20 NET requirements are read. They pass through With, so the rule that the
            // last row per index wins and Never rows are dropped applies to them too.
            var missions = new NetMissionRule[reader.ReadCount(20)];
            for (var index = 0; index < missions.Length; index++) missions[index] = NetMissionRule.Read(reader);
            var neighbours = new ParcelNeighbours[reader.ReadCount(MaxEntries)];
            for (var index = 0; index < neighbours.Length; index++)
            {
                var parcel = reader.ReadInt32();
                var anyOf = new int[reader.ReadCount(MaxEntries)];
                for (var u = 0; u < anyOf.Length; u++) anyOf[u] = reader.ReadInt32();
                neighbours[index] = new ParcelNeighbours(parcel, anyOf);
            }
            // With rebuilds the level through the constructor, so it drops FreeBuild and
            // ReserveCompetitors. That is why this step runs before the reserve is attached and
            // before the free-build flag is applied.
            level = level.With(missions, neighbours);
        }
        // Reserve competitors exist only from version 123 on; older saves keep the empty reserve.
        if (reader.Version >= 123 || reader.Version == 0)
            level = level.WithReserveCompetitors(System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, reader.ReadCount(MaxEntries)), _ => ReadCompetitor(reader))));
        return freeBuild ? level.WithFreeBuild() : level;
    }

    /// <summary>
    /// Writes every field in the order Read takes it. The start cash, end conditions and staff are
    /// the paid level's own; the free-build flag that Read applies last restores the free copy.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(_startCash); writer.WriteInt32(StartReputation); writer.WriteInt32(LandCostPerTile);
        Awards.Write(writer);
        _endConditions.Write(writer);
        writer.WriteInt32(InterestRate); writer.WriteInt32(OverdraftDifferential);
        WriteCosts(writer, _roomCosts);
        WriteCosts(writer, _objectCosts);
        writer.WriteInt32(_objectAvailability.Length);
        foreach (var (id, availability) in _objectAvailability)
        {
            writer.WriteString(id); writer.WriteBool(availability.ForLevel); writer.WriteBool(availability.AtStart);
        }
        _staff.Write(writer);
        writer.WriteInt32(Population.Count);
        foreach (var change in Population)
        {
            writer.WriteInt32(change.Month); writer.WriteInt32(change.Change);
        }
        Diseases.Write(writer);
        writer.WriteInt32(Earthquakes.Count);
        foreach (var quake in Earthquakes)
        {
            writer.WriteInt32(quake.StartMonth); writer.WriteInt32(quake.EndMonth); writer.WriteInt32(quake.Severity);
        }
        writer.WriteInt32(MaxSalary);
        Tiredness.Write(writer);
        writer.WriteInt32(MayorLaunch);
        writer.WriteInt32(Emergencies.Count);
        foreach (var emergency in Emergencies)
            emergency.Write(writer);
        Epidemics.Write(writer);
        WriteCompetitors(writer, Competitors);
        writer.WriteInt32(ScoreMaxIncrease);
        writer.WriteInt32(LevelNumber ?? 0);
        writer.WriteBool(RandomEmergencies is not null);
        if (RandomEmergencies is { } random)
        {
            writer.WriteInt32(random.Mean); writer.WriteInt32(random.Variance);
        }
        writer.WriteByte((byte)Difficulty);
        writer.WriteInt32(SodaPrice);
        Research.Write(writer);
        Allocation.Write(writer);
        Needs.Write(writer);
        writer.WriteBool(FreeBuild);
        writer.WriteInt32(NetMissions.Count);
        foreach (var mission in NetMissions)
            mission.Write(writer);
        writer.WriteInt32(ParcelNeighbourLists.Count);
        foreach (var entry in ParcelNeighbourLists)
        {
            writer.WriteInt32(entry.Parcel);
            writer.WriteInt32(entry.AnyOf.Count);
            foreach (var neighbour in entry.AnyOf) writer.WriteInt32(neighbour);
        }
        WriteCompetitors(writer, ReserveCompetitors);
    }

    /// <summary>
    /// Writes the count, then per competitor its number, name and the five personality values, in
    /// exactly the order ReadCompetitor reads them.
    /// </summary>
    private static void WriteCompetitors(BrileRel.Sim.Serialization.SimWriter writer, System.Collections.Generic.IReadOnlyList<PlannedCompetitor> competitors)
    {
        writer.WriteInt32(competitors.Count);
        foreach (var competitor in competitors)
        {
            writer.WriteInt32(competitor.Number); writer.WriteString(competitor.Name);
            // A null personality is written as the default one. A competitor read back from
            // version 117 on therefore always has a personality.
            var p = competitor.Personality ?? CompetitorPersonality.Default;
            writer.WriteInt32(p.Skill); writer.WriteInt32(p.StaffLevels); writer.WriteInt32(p.Speed);
            writer.WriteInt32(p.Comfort); writer.WriteInt32(p.GuessAt);
        }
    }
    private static PlannedCompetitor ReadCompetitor(BrileRel.Sim.Serialization.SimReader reader)
    {
        var number = reader.ReadInt32(); var name = reader.ReadString(256);
        // Before version 117 no personality was written, so the competitor is built with a null
        // personality.
        if (reader.Version < 117 && reader.Version != 0) return new PlannedCompetitor(number, name, null);
        return new PlannedCompetitor(number, name, new CompetitorPersonality(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()));
    }

    /// <summary>
    /// The id comes before the cost, matching ReadCosts. Entries go out in the ordinal order Sorted
    /// gave them.
    /// </summary>
    private static void WriteCosts(BrileRel.Sim.Serialization.SimWriter writer, (string, int)[] costs)
    {
        writer.WriteInt32(costs.Length);
        foreach (var (id, cost) in costs)
        {
            writer.WriteString(id);
            writer.WriteInt32(cost);
        }
    }

    private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> ReadCosts(
        BrileRel.Sim.Serialization.SimReader reader)
    {
        // Each entry is an id of up to 256 characters followed by its cost.
        var count = reader.ReadCount(MaxEntries);
        var costs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(count);
        for (var index = 0; index < count; index++) costs.Add(new System.Collections.Generic.KeyValuePair<string, int>(reader.ReadString(256), reader.ReadInt32()));
        return costs;
    }
}
