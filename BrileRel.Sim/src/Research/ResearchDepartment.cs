/*
 * Keeps a hospital's research state: per-object research progress and discovery, per-disease drug
 * points, five percentage shares of a common point pool, and an optional disease to concentrate
 * on. Create seeds this state from the level rules, AddPoints fills Pool, and OnEndDay spends each
 * area's share on its current target through Progress. Progress then discovers an object
 * (unlocking rooms), improves a machine or improves a drug. After almost every change,
 * RefreshTargets asks FindTarget, which relies on Required, for each area's cheapest remaining
 * target. Write and Read persist the state in one fixed field order that both must share.
 */
using System.Linq;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;

namespace BrileRel.Sim.Research;

public sealed class ResearchDepartment
{
    /// <summary>
    /// Fixed order in which OnEndDay spends and RefreshTargets refreshes. Area indexes _areas by
    /// the enum's integer value, so these five categories must map to 0 through 4.
    /// </summary>
    private static readonly ResearchCategory[] Order =
    [
        ResearchCategory.Cure,
        ResearchCategory.Diagnosis,
        ResearchCategory.Drugs,
        ResearchCategory.Improvements,
        ResearchCategory.Specialisation
    ];

    /// <summary>
    /// Research state per object id, sorted ordinally so Write emits entries in a stable order.
    /// Only objects with a category and level values marked ForLevel get an entry. CanBuy and
    /// ObjectCost treat objects without an entry as plain level objects.
    /// </summary>
    private readonly SortedDictionary<string, ObjectResearch> _objects =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Points gathered toward the next improvement of each pharmacy-treated disease's drug; reset
    /// to 0 whenever that drug improves.
    /// </summary>
    private readonly SortedDictionary<string, int> _drugs =
        new(StringComparer.Ordinal);

    /// <summary>
    /// One area per category, indexed by Area; each Share is a percentage of Pool.
    /// </summary>
    private readonly ResearchArea[] _areas =
    [
        new ResearchArea(),
        new ResearchArea(),
        new ResearchArea(),
        new ResearchArea(),
        new ResearchArea()
    ];

    /// <summary>
    /// Id of the disease the Specialisation area works toward, or empty when there is none.
    /// </summary>
    public string Concentrated { get; private set; } = string.Empty;
    internal ResearchDepartment() { }

    public const int MaxImprovements = 20;
    public const int DeskPoints = 50;
    public const int MachinePoints = 100;
    public const int MinDrugCost = 10;
    /// <summary>
    /// Five areas at 20 each start with a total of exactly 100.
    /// </summary>
    private const int StartShare = 20;
    /// <summary>
    /// Upper bound on the object and drug counts Read accepts.
    /// </summary>
    private const int MaxEntries = 1024;

    /// <summary>
    /// Unspent research points shared by all areas. AddPoints and Import clamp it at 0.
    /// </summary>
    public int Pool { get; private set; }

    /// <summary>
    /// Counts how many times OnEndDay set the Diagnosis share to 0 because nothing was left to
    /// research there.
    /// </summary>
    public int DiagnosisSwitchedOff { get; private set; }

    public int Total => _areas.Sum(area => area.Share);

    public IReadOnlyDictionary<string, ObjectResearch> Objects => _objects;
    public IReadOnlyDictionary<string, int> Drugs => _drugs;

    public ResearchArea Area(ResearchCategory category) => _areas[(int)category];

    /// <summary>
    /// Only objects that have level values with ForLevel set and that have a category get tracked.
    /// Under FreeBuild their cost is 0. Every available disease treated in the pharmacy gets a drug
    /// entry at 0 points. Each area starts at StartShare, and targets are chosen before the
    /// department is returned.
    /// </summary>
    internal static ResearchDepartment Create(
        Simulation simulation,
        Hospital hospital)
    {
        var rules = simulation.Rules;
        var department = new ResearchDepartment();
        foreach (var obj in ResearchObjects.All)
        {
            if (rules.Research.Object(obj.ObjectType) is not { ForLevel: true } values)
            {
                continue;
            }

            if (obj.Category is not null)
            {
                department._objects[obj.Id] = new ObjectResearch
                {
                    StartStrength = values.StartStrength,
                    Cost = rules.FreeBuild ? 0 : values.StartCost,
                    Discovered = values.StartAvail
                };
            }
        }

        foreach (DiseaseDefinition disease in rules.Diseases.AvailableDiseases())
        {
            if (IsDrugDisease(disease))
            {
                department._drugs[disease.Id] = 0;
            }
        }

        foreach (ResearchArea area in department._areas)
        {
            area.Share = StartShare;
        }

        department.RefreshTargets(simulation, hospital);
        return department;
    }

    internal static bool IsDrugDisease(DiseaseDefinition disease)
    {
        var rooms = disease.TreatmentRooms;
        // A null or empty room list gives false; only the first treatment room is checked.
        return rooms is { Count: >= 1 } && rooms[0] == "pharmacy";
    }

    /// <summary>
    /// Fatigue is converted to thousandths and compared strictly against the level's thresholds;
    /// skill is divided by 1, 2 or 4. For example, workPoints 10 and skill 80, with fatigue above
    /// Tired but not above VeryTired, give 10 + 80 / 2 = 50. Negative skill counts as 0.
    /// </summary>
    internal static int ActionPoints(
        Simulation simulation, int workPoints, int skill, decimal fatigue)
    {
        var rules = simulation.Rules.Tiredness;
        int milli = (int)decimal.Floor(fatigue * 1000);
        int divisor = milli > rules.VeryTired ? 4 : milli > rules.Tired ? 2 : 1;
        return workPoints + Math.Max(0, skill) / divisor;
    }

    /// <summary>
    /// Negative points can drain the pool, but never below 0.
    /// </summary>
    public void AddPoints(int points) => Pool = Math.Max(0, Pool + points);

    /// <summary>
    /// Each area takes its share of the pool as it stands at that moment, so later areas take
    /// percentages of what is left. With Pool 1000 and every share 20, Cure takes 200, Diagnosis
    /// takes 160 of the remaining 800, Drugs takes 128, and so on.
    /// </summary>
    internal void OnEndDay(Simulation simulation, Hospital hospital)
    {
        foreach (var category in Order)
        {
            var area = Area(category);
            // The product is taken in long so that a large pool times a share can't overflow int.
            int allocated = (int)((long)area.Share * Pool / 100);
            if (area.Share <= 0 || allocated <= 0)
            {
                continue;
            }

            // The target is chosen again here, so points go to whatever is cheapest now rather
            // than to a stale choice.
            area.Current = FindTarget(simulation, hospital, category);
            if (area.Current.IsNone)
            {
                // With no target, Cure and Diagnosis lose their share for good, and their points
                // stay in the pool. Drugs and Improvements keep both their share and their points.
                if (category is ResearchCategory.Cure or ResearchCategory.Diagnosis)
                {
                    if (category == ResearchCategory.Diagnosis)
                    {
                        DiagnosisSwitchedOff++;
                    }

                    area.Share = 0;
                }
                else if (category == ResearchCategory.Specialisation)
                {
                    // With no target, Specialisation drops the concentration, yet its allocation
                    // is still taken from the pool and counted as distributed.
                    Concentrated = string.Empty;
                    Pool -= allocated;
                    hospital.ResearchDistributedThisYear += allocated;
                }

                continue;
            }

            Pool -= allocated;
            hospital.ResearchDistributedThisYear += allocated;
            Progress(simulation, hospital, area.Current, allocated);
        }

        // Progress may have discovered or improved something, so every area's target is chosen
        // again.
        RefreshTargets(simulation, hospital);
    }

    /// <summary>
    /// Discovers every tracked Cure and Diagnosis object that is not yet discovered. Each discovery
    /// also unlocks rooms and refreshes targets.
    /// </summary>
    internal void DiscoverAll(Simulation simulation, Hospital hospital)
    {
        foreach (var obj in ResearchObjects.All)
        {
            if (obj.Category is ResearchCategory.Cure or ResearchCategory.Diagnosis
                && _objects.TryGetValue(obj.Id, out var state)
                && !state.Discovered)
            {
                DiscoverObject(simulation, hospital, obj);
            }
        }
    }

    /// <summary>
    /// Untracked objects depend only on level availability; tracked ones must also be discovered.
    /// </summary>
    public bool CanBuy(LevelRules rules, string objectId)
    {
        return rules.Availability(objectId).ForLevel
            && (!_objects.TryGetValue(objectId, out var state) || state.Discovered);
    }

    /// <summary>
    /// Tracked objects use their research cost, which machine improvements lower; all others use
    /// the level's cost.
    /// </summary>
    public int ObjectCost(LevelRules rules, string objectId)
    {
        if (rules.FreeBuild)
        {
            return 0;
        }

        return _objects.TryGetValue(objectId, out var state)
            ? state.Cost
            : rules.ObjectCost(objectId);
    }

    /// <summary>
    /// Imported expertise entries with zero or negative points are ignored; for a repeated
    /// expertise id the last entry wins. Every tracked object's points are replaced by its fallback
    /// expertise's points or 0, even when no imported record matches it. Pool changes only when
    /// pool is given.
    /// </summary>
    internal void Import(
        Simulation simulation,
        Hospital hospital,
        IReadOnlyList<Import.ImportedObjectResearch> objects,
        IReadOnlyList<(int Expertise, int Points)> expertise,
        int? pool)
    {
        var rules = simulation.Rules;
        var points = expertise
            .Where(entry => entry.Points > 0)
            .GroupBy(entry => entry.Expertise)
            .ToDictionary(group => group.Key, group => group.Last().Points);

        foreach (var obj in ResearchObjects.All)
        {
            if (!_objects.TryGetValue(obj.Id, out var state))
            {
                continue;
            }

            // When several imported records share an object type, the last one applies.
            var imported = objects.LastOrDefault(item => item.ObjectType == obj.ObjectType);
            if (imported is not null)
            {
                if (obj.IsMachine)
                {
                    state.Improvements = Math.Clamp(imported.Improvements, 0, MaxImprovements);
                    state.StartStrength = Math.Max(1, imported.StartStrength);
                    state.Cost = rules.FreeBuild ? 0 : Math.Max(0, imported.Cost);
                }

                // An object also counts as discovered if any RoomObject in the simulation has an
                // ObjectType equal to this research object's Id.
                bool live = simulation.Entities.OfType<RoomObject>().Any(
                    o => string.Equals(
                        o.ObjectType, obj.Id, StringComparison.Ordinal));
                state.Discovered = imported.Discovered || live;
            }

            state.Points = obj.Fallback > 0
                && points.TryGetValue(obj.Fallback, out int inherited)
                    ? inherited
                    : 0;
        }

        // The keys are copied to a list because the dictionary is written to inside the loop.
        foreach (string drugId in _drugs.Keys.ToList())
        {
            var disease = DiseaseCatalog.Find(drugId);
            _drugs[drugId] = disease is not null &&
                points.TryGetValue(disease.ExpertiseId, out int value)
                ? value
                : 0;
        }

        if (pool is int remaining)
        {
            Pool = Math.Max(0, remaining);
        }

        // Rooms become discovered once every tracked object they need is discovered; needed
        // objects without an entry never block a room.
        foreach (var room in simulation.Content.Rooms)
        {
            if (hospital.IsRoomDiscovered(room.Id) || !rules.IsRoomAvailable(room))
            {
                continue;
            }

            if (!LevelRules.Needed(room).Any(
                    needed => _objects.TryGetValue(needed.ObjectId, out var state) && !state.Discovered))
            {
                hospital.DiscoverRoom(room.Id);
            }
        }

        RefreshTargets(simulation, hospital);
    }

    /// <summary>
    /// Only undiscovered tracked machines are checked. A WhenAvail of 0 or missing never triggers;
    /// for example, WhenAvail 6 discovers the machine from month 6 on.
    /// </summary>
    internal void CheckAutomaticDiscovery(Simulation simulation, Hospital hospital, int monthOfGame)
    {
        foreach (var obj in ResearchObjects.All)
        {
            if (!obj.IsMachine || !_objects.TryGetValue(obj.Id, out var state) || state.Discovered)
            {
                continue;
            }

            var values = simulation.Rules.Research.Object(obj.ObjectType);
            int earliest = values?.WhenAvail ?? 0;
            if (earliest != 0 && monthOfGame >= earliest)
            {
                DiscoverObject(simulation, hospital, obj);
            }
        }
    }

    /// <summary>
    /// Returns the points the target's next step needs, or null when no step is left. An
    /// undiscovered object needs its base requirement, and a discovered machine under
    /// MaxImprovements needs an improvement cost. Any other discovered object returns null. A drug
    /// returns null at 100% effectiveness; otherwise its step count is effectiveness / 25, so 60%
    /// gives step 2.
    /// </summary>
    public int? Required(Simulation simulation, Hospital hospital, ResearchTarget target)
    {
        var rules = simulation.Rules;
        switch (target.Kind)
        {
            case ResearchTargetKind.Object:
            {
                var obj = ResearchObjects.Find(target.Id);
                if (obj is null || !_objects.TryGetValue(obj.Id, out var state))
                {
                    return null;
                }

                int? baseRequired = BaseRequired(rules, obj);
                if (baseRequired is null)
                {
                    return null;
                }

                if (!state.Discovered)
                {
                    return baseRequired.Value;
                }

                return obj.IsMachine && state.Improvements < MaxImprovements
                    ? ImprovementCost(rules, baseRequired.Value, state.Improvements)
                    : null;
            }

            case ResearchTargetKind.Drug:
            {
                var disease = DiseaseCatalog.Find(target.Id);
                if (disease is null || !_drugs.ContainsKey(disease.Id))
                {
                    return null;
                }

                int effectiveness = hospital.PeekCase(disease, rules.Diseases).CureEffectiveness;
                return effectiveness >= 100
                    ? null
                    : ImprovementCost(
                        rules,
                        rules.Research.ExpertiseRequired(disease.ExpertiseId),
                        effectiveness / (100 / 4));
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Percentages grow by one increment per step; for example, required 1000, cost percent 50,
    /// increment 10 and step 3 give 1000 * 80 / 100 = 800. The product is taken in long to avoid
    /// overflow.
    /// </summary>
    private static int ImprovementCost(LevelRules rules, int required, int steps)
        => (int)((long)required
            * (rules.Research.ImproveCostPercent + rules.Research.ImproveIncrementPercent * steps)
            / 100);

    /// <summary>
    /// The level's per-object requirement comes first, then the fallback expertise's requirement,
    /// else null.
    /// </summary>
    private static int? BaseRequired(LevelRules rules, ResearchObject obj)
        => rules.Research.Object(obj.ObjectType)?.ResearchRequired
            ?? (obj.Fallback > 0 ? rules.Research.ExpertiseRequired(obj.Fallback) : null);

    /// <summary>
    /// Grants AutopsyPercent of the target's base requirement, not its current improvement cost;
    /// for example, 20 percent of 5000 adds 1000 points. Progress then compares the total against
    /// Required as usual.
    /// </summary>
    internal void AddPointsForAutopsy(Simulation simulation, Hospital hospital, DiseaseDefinition disease)
    {
        var target = DiseaseTarget(simulation, hospital, disease);
        int? required = target.Kind switch
        {
            ResearchTargetKind.Object =>
                BaseRequired(simulation.Rules, ResearchObjects.Find(target.Id)!),
            ResearchTargetKind.Drug =>
                simulation.Rules.Research.ExpertiseRequired(disease.ExpertiseId),
            _ => null
        };
        if (required is int value)
        {
            Progress(
                simulation,
                hospital,
                target,
                (int)((long)value * simulation.Rules.Research.AutopsyPercent / 100));
            RefreshTargets(simulation, hospital);
        }
    }

    private void Progress(Simulation simulation, Hospital hospital, ResearchTarget target, int points)
    {
        int? maybeRequired = Required(simulation, hospital, target);
        // Targets with nothing left to do, or with a requirement of 0, take no points.
        if (maybeRequired is null || maybeRequired.Value <= 0)
        {
            return;
        }

        int required = maybeRequired.Value;
        switch (target.Kind)
        {
            case ResearchTargetKind.Object:
            {
                var state = _objects[target.Id];
                state.Points += points;
                if (state.Points < required)
                {
                    return;
                }

                // Points are reset to 0 on completion, so any excess beyond the requirement is
                // lost.
                state.Points = 0;
                var obj = ResearchObjects.Find(target.Id)!;
                if (!state.Discovered)
                {
                    DiscoverObject(simulation, hospital, obj);
                }
                else
                {
                    ImproveMachine(simulation.Rules, obj, state);
                }
                break;
            }

            case ResearchTargetKind.Drug:
                _drugs[target.Id] += points;
                if (_drugs[target.Id] >= required)
                {
                    _drugs[target.Id] = 0;
                    ImproveDrug(simulation, hospital, target.Id);
                }
                break;
        }
    }

    /// <summary>
    /// A coin flip picks the focus. On one side, a cost above MinDrugCost is cut by 5 percent (100
    /// becomes 95), and 1 time in 7 effectiveness also rises by one step. On the other side,
    /// effectiveness below 100 rises by one step, capped at 100, and 1 time in 7 the cost also
    /// drops by 1. If the chosen side has nothing left to improve, nothing changes.
    /// </summary>
    private static void ImproveDrug(Simulation simulation, Hospital hospital, string diseaseId)
    {
        int step = simulation.Rules.Research.DrugImproveRate;
        var disease = DiseaseCatalog.Find(diseaseId)!;
        DiseaseCase state = hospital.CaseOf(disease, simulation.Rules.Diseases);
        if (simulation.Random.NextInclusive(1, 2) == 1)
        {
            if (state.DrugCost > MinDrugCost)
            {
                state.DrugCost = Math.Max(
                    MinDrugCost,
                    state.DrugCost * 95 / 100);
                if (simulation.Random.NextInclusive(1, 7) == 1)
                {
                    state.CureEffectiveness = Math.Min(100, state.CureEffectiveness + step);
                }
            }
        }
        else if (state.CureEffectiveness < 100)
        {
            state.CureEffectiveness = Math.Min(100, state.CureEffectiveness + step);
            if (simulation.Random.NextInclusive(1, 7) == 1)
            {
                state.DrugCost = Math.Max(MinDrugCost, state.DrugCost - 1);
            }
        }
    }

    /// <summary>
    /// The current count picks what changes before it is raised: remainder 0 changes only the
    /// count, 1 raises strength and 2 lowers cost. So improvements 0, 1 and 2 give nothing,
    /// strength and cost in turn, and the cycle repeats.
    /// </summary>
    private static void ImproveMachine(LevelRules rules, ResearchObject machine, ObjectResearch research)
    {
        switch (research.Improvements % 3)
        {
            case 1:
                if (research.StartStrength < rules.Research.MaxObjectStrength)
                {
                    research.StartStrength += rules.Research.ResearchIncrement;
                }
                break;

            case 2:
                // The cost floor is a third of this value: 0 under FreeBuild, otherwise the
                // level's start cost, or the current cost when the level has no values.
                int preferred = rules.FreeBuild
                    ? 0
                    : rules.Research.Object(machine.ObjectType)?.StartCost
                      ?? research.Cost;
                int minimum = preferred / 3;
                // The new cost is seven eighths of the old one, rounded down to a multiple of
                // 10 and never below a third of the level's start cost. For example, 1000
                // becomes 875 and then 870, and with a start cost of 1200 it can't go below 400.
                research.Cost = Math.Max(minimum, research.Cost * 7 / 8 / 10 * 10);
                break;
        }

        research.Improvements += 1;
    }

    /// <summary>
    /// After marking the object discovered, unlocks every available room that is still undiscovered
    /// and whose needed tracked objects are all discovered, then refreshes targets.
    /// </summary>
    private void DiscoverObject(Simulation simulation, Hospital hospital, ResearchObject obj)
    {
        _objects[obj.Id].Discovered = true;
        foreach (var room in simulation.Content.Rooms)
        {
            if (!hospital.IsRoomDiscovered(room.Id) && simulation.Rules.IsRoomAvailable(room)
                && !LevelRules.Needed(room).Any(
                    needed => _objects.TryGetValue(needed.ObjectId, out var state) && !state.Discovered))
            {
                hospital.DiscoverRoom(room.Id);
            }
        }

        RefreshTargets(simulation, hospital);
    }

    /// <summary>
    /// Every area's target is recomputed from scratch, including for areas whose share is 0.
    /// </summary>
    private void RefreshTargets(Simulation simulation, Hospital hospital)
    {
        foreach (var category in Order)
        {
            Area(category).Current = FindTarget(simulation, hospital, category);
        }
    }

    /// <summary>
    /// Picks the target with the lowest positive Required value. On a tie the first one found is
    /// kept, because only a strictly lower cost replaces it. If nothing qualifies, it returns None.
    /// </summary>
    private ResearchTarget FindTarget(Simulation simulation, Hospital hospital, ResearchCategory category)
    {
        var rules = simulation.Rules;
        ResearchTarget best = ResearchTarget.None;
        int bestCost = int.MaxValue;

        void Consider(ResearchTarget target)
        {
            int? required = Required(simulation, hospital, target);
            if (required is > 0 and int value && value < bestCost)
            {
                best = target;
                bestCost = value;
            }
        }

        switch (category)
        {
            case ResearchCategory.Cure:
            case ResearchCategory.Diagnosis:
                foreach (var obj in ResearchObjects.All)
                {
                    if (obj.Category == category
                        && _objects.TryGetValue(obj.Id, out var state) && !state.Discovered)
                    {
                        Consider(ResearchTarget.Object(obj.Id));
                    }
                }
                break;

            case ResearchCategory.Drugs:
                foreach (DiseaseDefinition disease in rules.Diseases.AvailableDiseases())
                {
                    if (!_drugs.ContainsKey(disease.Id))
                    {
                        continue;
                    }
                    // Drug research is only considered for diseases the hospital has already
                    // discovered.
                    DiseaseCase state = hospital.PeekCase(disease, rules.Diseases);
                    if (state is { Discovered: true })
                    {
                        Consider(ResearchTarget.Drug(disease.Id));
                    }
                }
                break;

            case ResearchCategory.Improvements:
                foreach (var obj in ResearchObjects.All)
                {
                    if (obj.IsMachine && _objects.TryGetValue(obj.Id, out var state) && state.Discovered)
                    {
                        Consider(ResearchTarget.Object(obj.Id));
                    }
                }
                break;

            // This area has a target only while a concentration is set and its disease still
            // resolves to something researchable.
            case ResearchCategory.Specialisation:
                if (Concentrated.Length > 0)
                {
                    var disease = DiseaseCatalog.Find(Concentrated);
                    if (disease is not null)
                    {
                        Consider(DiseaseTarget(simulation, hospital, disease));
                    }
                }
                break;
        }

        return best;
    }

    /// <summary>
    /// A pharmacy disease targets its drug once the pharmacy room is discovered. Otherwise the
    /// target is the last tracked object needed by the disease's concentration room, or None when
    /// there is no such room or object.
    /// </summary>
    private ResearchTarget DiseaseTarget(Simulation simulation, Hospital hospital, DiseaseDefinition disease)
    {
        if (IsDrugDisease(disease) && _drugs.ContainsKey(disease.Id)
            && hospital.IsRoomDiscovered("pharmacy"))
        {
            return ResearchTarget.Drug(disease.Id);
        }

        string? roomType = ConcentrationRoomType(disease);
        if (roomType is null || simulation.Content.FindRoom(roomType) is not { } room)
        {
            return ResearchTarget.None;
        }

        string? tracked = LevelRules.Needed(room)
            .Select(item => item.ObjectId)
            .Where(_objects.ContainsKey)
            .LastOrDefault();
        return tracked is null ? ResearchTarget.None : ResearchTarget.Object(tracked);
    }

    /// <summary>
    /// Allowed only when the disease maps to a target that still has a positive requirement.
    /// </summary>
    public bool CanConcentrate(Simulation simulation, Hospital hospital, DiseaseDefinition disease)
    {
        var target = DiseaseTarget(simulation, hospital, disease);
        return !target.IsNone && Required(simulation, hospital, target) is > 0;
    }

    /// <summary>
    /// Choosing the current concentration again clears it, and a disease that is allowed replaces
    /// it. Both of these refresh targets and return true. A disallowed disease changes nothing and
    /// returns false.
    /// </summary>
    public bool Concentrate(Simulation simulation, Hospital hospital, DiseaseDefinition disease)
    {
        if (string.Equals(Concentrated, disease.Id, StringComparison.Ordinal))
        {
            Concentrated = string.Empty;
        }
        else if (CanConcentrate(simulation, hospital, disease))
        {
            Concentrated = disease.Id;
        }
        else
        {
            return false;
        }

        RefreshTargets(simulation, hospital);
        return true;
    }

    internal void OnDiseaseDiscovered(Simulation simulation, Hospital hospital)
        => RefreshTargets(simulation, hospital);

    /// <summary>
    /// A real disease uses its last treatment room. A pseudo disease whose id is "diag_" followed
    /// by a room id yields that room id; any other pseudo disease yields null.
    /// </summary>
    private static string? ConcentrationRoomType(DiseaseDefinition disease)
    {
        if (!disease.IsPseudo)
        {
            return disease.TreatmentRooms is { Count: > 0 } rooms ? rooms[^1] : null;
        }

        return disease.Id.StartsWith("diag_", StringComparison.Ordinal)
            ? disease.Id["diag_".Length..]
            : null;
    }

    /// <summary>
    /// Decreases clamp at 0. Increases need a total below 100 and a current target, and are capped
    /// so the total reaches at most 100; for example, a total of 90 and a change of 20 add only 10.
    /// </summary>
    public void AdjustShare(ResearchCategory category, int change)
    {
        var area = Area(category);
        if (change < 0)
        {
            area.Share = Math.Max(0, area.Share + change);
        }
        else if (change > 0 && Total < 100 && !area.Current.IsNone)
        {
            area.Share += Math.Min(change, 100 - Total);
        }
    }

    /// <summary>
    /// The field order must match Read exactly: Pool, the object count and entries, the drug count
    /// and entries, each area's share and target, and then Concentrated.
    /// </summary>
    internal void Write(Serialization.SimWriter writer)
    {
        writer.WriteInt32(Pool);
        writer.WriteInt32(_objects.Count);
        foreach (var (id, state) in _objects)
        {
            writer.WriteString(id);
            writer.WriteInt32(state.Points);
            writer.WriteInt32(state.StartStrength);
            writer.WriteInt32(state.Cost);
            writer.WriteBool(state.Discovered);
            writer.WriteInt32(state.Improvements);
        }

        writer.WriteInt32(_drugs.Count);
        foreach (var (id, points) in _drugs)
        {
            writer.WriteString(id);
            writer.WriteInt32(points);
        }

        foreach (ResearchArea area in _areas)
        {
            writer.WriteInt32(area.Share);
            // The target kind is stored as one byte, followed by its id.
            writer.WriteByte((byte)area.Current.Kind);
            writer.WriteString(area.Current.Id);
        }

        writer.WriteString(Concentrated);
    }

    /// <summary>
    /// Files with a nonzero version below 112 use another layout. That layout has no Pool, stores
    /// points as decimals that are floored, and stores two improvement counts that are summed and
    /// capped at MaxImprovements. It also has three extra values after the areas, which are read
    /// and discarded. Version 0 is read with the current layout.
    /// </summary>
    internal static ResearchDepartment Read(Serialization.SimReader reader)
    {
        bool legacy = reader.Version != 0 && reader.Version < 112;
        var department = new ResearchDepartment();
        if (!legacy)
        {
            department.Pool = reader.ReadInt32();
        }
        // Counts above MaxEntries and strings longer than 256 are rejected by the reader, which
        // bounds the memory a bad file can claim.
        int objectCount = reader.ReadCount(MaxEntries);
        for (int i = 0; i < objectCount; i++)
        {
            string id = reader.ReadString(256);
            department._objects[id] = legacy
                ? new ObjectResearch
                {
                    Points = (int)decimal.Floor(reader.ReadDecimal()),
                    StartStrength = reader.ReadInt32(),
                    Cost = reader.ReadInt32(),
                    Discovered = reader.ReadBool(),
                    Improvements = Math.Min(
                        MaxImprovements,
                        reader.ReadInt32() + reader.ReadInt32())
                }
                : new ObjectResearch
                {
                    Points = reader.ReadInt32(),
                    StartStrength = reader.ReadInt32(),
                    Cost = reader.ReadInt32(),
                    Discovered = reader.ReadBool(),
                    Improvements = reader.ReadInt32()
                };
        }

        int drugCount = reader.ReadCount(MaxEntries);
        for (int i = 0; i < drugCount; i++)
        {
            department._drugs[reader.ReadString(256)] = legacy
                ? (int)decimal.Floor(reader.ReadDecimal())
                : reader.ReadInt32();
        }

        foreach (var area in department._areas)
        {
            area.Share = reader.ReadInt32();
            byte kind = reader.ReadByte();
            string id = reader.ReadString(256);
            // Kinds below Object read as None; kinds above the known ones throw, so the file is
            // rejected rather than guessed at.
            area.Current = kind switch
            {
                (byte)ResearchTargetKind.Object => ResearchTarget.Object(id),
                (byte)ResearchTargetKind.Drug => ResearchTarget.Drug(id),
                < (byte)ResearchTargetKind.Object => ResearchTarget.None,
                _ => throw new InvalidDataException($"Unknown research target {kind}.")
            };
        }

        if (legacy)
        {
            reader.ReadDecimal();
            reader.ReadInt32();
            reader.ReadInt32();
        }

        // Concentrated is read back without checking that the disease exists; FindTarget ignores
        // ids that don't resolve.
        department.Concentrated = reader.ReadString(256);
        return department;
    }
}
