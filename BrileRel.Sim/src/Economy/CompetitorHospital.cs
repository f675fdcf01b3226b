using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Research;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.Economy;

// A rival hospital put on the map by a level. It does not run rooms and
// patients the way the player's Hospital does: it follows a fixed plan of
// hires, rooms and purchases, and its patients are worked out as outcomes that
// are booked month by month.
public sealed class CompetitorHospital
{
    /// <summary>
    /// The longest name, in bytes, read from a save.
    /// </summary>
    private const int MaxNameBytes = 64;
    /// <summary>
    /// The most staff, rooms, objects or months read from a save.
    /// </summary>
    private const int MaxEntries = 65536;

    // The places in the queue of tasks that are waiting to be carried out.
    public const int QueuePlaces = 8;

    // The ticks before the next decision when a decision did nothing.
    public const int DecisionInterval = 25;

    /// <summary>
    /// Diagnosis steps in Admit are StepDays × 50 = 250 hours apart.
    /// </summary>
    public const int StepDays = 5;

    // The drinks machine's takings, its odds of being used and how many
    // patients one machine serves.
    public const int DrinkIncome = 20;
    public const int DrinkChance = 5;
    public const int DrinksPerPatients = 10;

    public const int FewPatientsCare = 20;
    public const int FewPatients = 6;

    /// <summary>
    /// The floor of the walk-out divisor in CareDivisor.
    /// </summary>
    public const int LowestChance = 5;
    public const long StartSalary = 10000;

    // The benches bought at the start, the most objects one order buys, the
    // steps of the start plan and the steps of the cycle that follows it.
    public const int StartBenches = 4;
    public const int MostObjects = 4;
    public const int StartSteps = 9;
    public const int CycleSteps = 4;

    private const string ReceptionDesk = "reception_desk";
    private const string Bench = "bench";
    private const string DrinksMachine = "drinks_machine";
    private const string Plant = "plant";
    private const string Extinguisher = "extinguisher";

    // The pause after a task has been carried out.
    private const int DecideDelay = 33;

    // The staff the rival has hired and the rooms it has fitted. The value is
    // the part of the rooms' outlay that is equipment.
    private long _equipmentValue;
    private readonly List<CompetitorStaff> _staff = [];
    private readonly List<string> _rooms = [];
    /// <summary>
    /// Ordinal keys keep the order of objects the same under every culture.
    /// </summary>
    private readonly SortedDictionary<string, int> _objects = new(StringComparer.Ordinal);

    /// <summary>
    /// A null entry marks a free place.
    /// </summary>
    private readonly CompetitorAction?[] _queue = new CompetitorAction?[QueuePlaces];

    // The outcomes of visits, kept by the month in which they take effect and
    // booked when that month is reached.
    private readonly List<MonthOutcomes> _months = [];

    public static readonly IReadOnlyList<string> DiagnosisRooms =
    [
        "general_diag", "x_ray", "cardiogram", "scanner", "psych", "blood_machine", "ultrascan", "ward",
    ];

    public static readonly IReadOnlyList<string> TreatmentRooms =
    [
        "pharmacy", "psych", "ward", "operating_theatre", "inflation", "electrolysis", "slack_tongue",
        "fracture_clinic", "hair_restoration", "jelly_vat", "decontamination", "dna_fixer",
    ];

    // Patients per object at each comfort level.
    public static readonly IReadOnlyList<(string Type, int[] PerShare)> ComfortObjects =
    [
        (DrinksMachine, new[] { 10, 9, 8, 7, 6, 5, 4, 3, 2, 1 }),
        (Bench, new[] { 5, 4, 4, 3, 3, 2, 2, 2, 1, 1 }),
        (Plant, new[] { 32, 28, 24, 20, 16, 10, 7, 4, 2, 1 }),
        (Extinguisher, new[] { 32, 28, 24, 20, 16, 10, 7, 4, 2, 1 }),
    ];

    // Patients per employee at each staffing level.
    private static readonly int[] DoctorsAndNursesPer = [55, 45, 36, 28, 21, 15, 10, 6, 3, 1];
    private static readonly int[] HandymenPer = [10, 9, 8, 7, 6, 5, 4, 3, 2, 1];
    private static readonly int[] ReceptionistsPer = [40, 36, 32, 28, 24, 20, 16, 12, 8, 4];

    // The order in which the cycle checks the staff classes.
    private static readonly StaffClass[] StaffOrder =
        [StaffClass.Nurse, StaffClass.Doctor, StaffClass.Handyman, StaffClass.Receptionist];

    // The seat on the level map. -1 until the level has chosen one.
    public int Seat { get; private set; } = -1;

    public long PlayerSalary { get; private set; } = StartSalary;

    public CompetitorHospital(int number, string name, int reputation = 500, long balance = 0,
        int tiles = 0, CompetitorPersonality? personality = null)
    {
        Number = number;
        Name = name;
        ReputationVisits = Hospital.StartReputationVisits;
        // The score is kept as reputation times the visits, which start at 20.
        ReputationScore = (long)Math.Clamp(reputation, 0, 1000) * ReputationVisits;
        Balance = balance;
        Tiles = Math.Max(0, tiles);
        Personality = (personality ?? CompetitorPersonality.Default).Held();
    }

    public int Number { get; }
    public string Name { get; }

    public CompetitorPersonality Personality { get; private set; }

    // Out of 1000, like the player's.
    public int Reputation => Hospital.ReputationOf(ReputationScore, ReputationVisits);

    public long ReputationScore { get; private set; }
    public int ReputationVisits { get; private set; }

    public long SpawnAttempts { get; internal set; }
    public int Visitors { get; internal set; }
    public int VisitorsThisYear { get; internal set; }

    public long Balance { get; private set; }
    public long Value { get; private set; }
    public int Cured { get; private set; }
    public int Deaths { get; private set; }
    public int NotCured { get; private set; }

    // The part of Cured and Deaths earned during the current year.
    public int CuredThisYear { get; private set; }
    public int DeathsThisYear { get; private set; }

    public int VisitorsThisMonth { get; private set; }

    // Out of 100.
    public int PopulationPercent { get; internal set; }

    // The plots the hospital owns.
    public int Tiles { get; private set; }

    public bool IsOpen { get; private set; }
    public int PatientsInHospital { get; private set; }

    public IReadOnlyList<CompetitorStaff> Staff => _staff;
    public IReadOnlyList<string> Rooms => _rooms;
    public IReadOnlyDictionary<string, int> Objects => _objects;

    // The tasks waiting to be carried out, the time of the next decision, the
    // task under way and the step of the plan.
    public IReadOnlyList<CompetitorAction?> Queue => _queue;
    public long NextActionTick { get; private set; }
    public CompetitorAction? Pending { get; private set; }
    public int ScenarioStep { get; private set; }

    // The monthly pay of all staff.
    public long Wages
    {
        get
        {
            long total = 0;
            foreach (CompetitorStaff member in _staff) total += member.Wage;
            return total;
        }
    }

    internal void SetReputation(int reputation) =>
        ReputationScore = (long)Math.Clamp(reputation, 0, 1000) * ReputationVisits;

    internal void AddStaff(CompetitorStaff member) => _staff.Add(member);

    internal void AddRoom(string roomType) => _rooms.Add(roomType);

    /// <summary>
    /// 12 is the last step of the cycle, StartSteps + CycleSteps − 1.
    /// </summary>
    internal void SetScenarioStep(int step) => ScenarioStep = Math.Clamp(step, 0, 12);

    internal void AddPatientsInHospital(int patients) => PatientsInHospital += patients;

    internal void Open() => IsOpen = true;

    public int StaffCount(StaffClass staffClass)
    {
        int count = 0;
        foreach (CompetitorStaff member in _staff) if (member.Class == staffClass) count++;
        return count;
    }

    // The 0..1000 average skill of the staff of one class.
    public int AverageSkill(StaffClass staffClass)
    {
        long total = 0;
        int count = 0;
        foreach (CompetitorStaff member in _staff)
            if (member.Class == staffClass) { total += member.Skill; count++; }
        // A class with no staff averages 0.
        return count == 0 ? 0 : (int)(total / count);
    }

    public int ObjectCount(string objectType) => _objects.GetValueOrDefault(objectType);

    public bool HasRoom(string roomType) => _rooms.Contains(roomType);

    // The staff of a class wanted for the patients in the hospital, at the
    // staffing level of the hospital's personality.
    public int WantedStaff(StaffClass staffClass)
    {
        int[] perShare = staffClass switch
        {
            StaffClass.Nurse or StaffClass.Doctor => DoctorsAndNursesPer,
            StaffClass.Handyman => HandymenPer,
            _ => ReceptionistsPer,
        };
        // Example: 110 patients at staffing level 0 want 110 / 55 = 2 nurses.
        // Personality.StaffLevels indexes a ten-entry table, so it must be 0..9.
        return PatientsInHospital / perShare[Personality.StaffLevels];
    }

    // The objects of a type wanted for the patients in the hospital.
    public int WantedObjects(string objectType)
    {
        foreach ((string type, int[] perShare) in ComfortObjects)
            if (string.Equals(type, objectType, StringComparison.Ordinal))
                return PatientsInHospital / perShare[Personality.Comfort];
        return 0;
    }

    internal static CompetitorHospital Create(PlannedCompetitor planned, LevelRules rules, int tiles) =>
        new(
            planned.Number, planned.Name, rules.StartReputation, rules.StartCash, tiles,
            planned.Personality);

    internal static CompetitorHospital ForSeat(
        PlannedCompetitor planned, LevelRules rules, int tiles, int seat, long tick)
    {
        CompetitorHospital hospital = Create(planned, rules, tiles);
        hospital.Seat = seat;
        // The first decision comes at this tick.
        hospital.NextActionTick = tick;
        return hospital;
    }

    // Carries out the task under way or decides on the next one, once the
    // time for it has come.
    internal void Think(Simulation simulation)
    {
        if (simulation.Tick < NextActionTick) return;
        SimRandom random = simulation.CompetitorRandom;

        // A task chosen at the last decision is carried out before anything new is decided.
        if (Pending is CompetitorAction task)
        {
            Carry(simulation, task);

            // An order for more than one object buys one of them at a time.
            if (task.Kind == CompetitorActionKind.Buy && task.Count > 1)
            {
                // Whether the purchase succeeded makes no difference here; the order shrinks by
                // one either way. FromStart is dropped, so only the first object gets the start
                // plan's extra random delay.
                Pending = task with { Count = task.Count - 1, FromStart = false };
                NextActionTick = simulation.Tick + Delay(random, ActionDelay(task.Kind), fromStart: false);
            }
            else
            {
                Pending = null;
                NextActionTick = simulation.Tick + Delay(random, DecideDelay, fromStart: false);
            }
            return;
        }

        // This covers skipped steps, the opening step and any cycle step that has nothing to do.
        if (Decide(simulation) is not CompetitorAction action)
        {
            NextActionTick = simulation.Tick + DecisionInterval;
            return;
        }

        Pending = action;
        NextActionTick = simulation.Tick + Delay(random, ActionDelay(action.Kind), action.FromStart);
    }

    // The next task of the plan: the start steps one after another, then a
    // repeating cycle of staff, rooms, objects and loans.
    internal System.Nullable<CompetitorAction> Decide(Simulation simulation)
    {
        int step = ScenarioStep;

        if (step < StartSteps)
        {
            // Step 8 does not advance here. WaitForStartStaff moves ScenarioStep to StartSteps
            // itself, so step 8 repeats until a receptionist and a doctor are both on staff.
            if (step != 8) ScenarioStep = step + 1;
            switch (step)
            {
                case 0: return Act(CompetitorAction.HireOf(StaffClass.Receptionist));
                case 1: return Act(new CompetitorAction(
                    CompetitorActionKind.Buy, ReceptionDesk, 1));

                case 2: return Act(new CompetitorAction(
                    CompetitorActionKind.Buy, Bench, StartBenches));
                // The step-0 hire may have failed, so it is tried again here if there is still no
                // receptionist.
                case 3: return StaffCount(StaffClass.Receptionist) > 0
                    ? null : Act(CompetitorAction.HireOf(StaffClass.Receptionist));

                case 4: return Act(new CompetitorAction(
                    CompetitorActionKind.Build, "gp"));
                // The hospital opens at once. Since no task follows, the next decision comes
                // DecisionInterval ticks later.
                case 5: return OpenHospital();

                case 6: return Act(CompetitorAction.HireOf(StaffClass.Doctor));
                // If no room here can be paid for, a loan is queued instead of a room.
                case 7: return ChooseRoom(simulation, DiagnosisRooms, forTheCycle: false)
                    is CompetitorAction build ? Act(build) : null;
                default: return WaitForStartStaff();
            }
        }

        // The cycle runs through steps 9, 10, 11 and 12, then back to 9: from step 12, 9 + (12 − 9
        // + 1) % 4 = 9. The step moves on before the choice is made, so a step that yields nothing
        // is not tried again until the cycle comes round.
        ScenarioStep = StartSteps + ((step - StartSteps + 1) % CycleSteps);
        switch (step - StartSteps)
        {
            case 0: return ChooseStaff();
            // Treatment rooms are tried only when no diagnosis room is chosen. Each list can queue
            // its own loan, so one step can queue two.
            case 1: return ChooseRoom(simulation, DiagnosisRooms, forTheCycle: true)
                ?? ChooseRoom(simulation, TreatmentRooms, forTheCycle: true);
            case 2: return ChooseObjects();
            // A loan comes only from the queue, where ChooseRoom puts it.
            default: return TakeQueued(CompetitorActionKind.Loan);
        }
    }

    // A task of the start plan.
    internal static CompetitorAction Act(CompetitorAction action) => action with { FromStart = true };

    private CompetitorAction? OpenHospital()
    {
        IsOpen = true;
        return null;
    }

    // The last start step: it keeps trying to hire a receptionist and a doctor
    // and moves on to the cycle once both are there.
    private CompetitorAction? WaitForStartStaff()
    {
        if (StaffCount(StaffClass.Receptionist) == 0)
        {
            return Act(CompetitorAction.HireOf(StaffClass.Receptionist));
        }

        if (StaffCount(StaffClass.Doctor) == 0)
        {
            return Act(CompetitorAction.HireOf(StaffClass.Doctor));
        }

        ScenarioStep = StartSteps;
        return null;
    }

    // A queued hire first, then the first class in StaffOrder that has fewer
    // people than it wants.
    private CompetitorAction? ChooseStaff()
    {
        // The queued hire keeps its slot so that Carry can clear that place once it is done.
        if (TakeQueued(CompetitorActionKind.Hire) is CompetitorAction queued) return queued;

        foreach (StaffClass staffClass in StaffOrder)
            if (StaffCount(staffClass) < WantedStaff(staffClass))
                return CompetitorAction.HireOf(staffClass);

        return null;
    }

    // The first queued task of a kind. A loan is taken out of the queue; any
    // other task stays in it and carries its slot.
    private CompetitorAction? TakeQueued(CompetitorActionKind kind)
    {
        for (int slot = 0; slot < QueuePlaces; slot++)
        {
            if (_queue[slot] is not CompetitorAction task || task.Kind != kind) continue;
            if (kind == CompetitorActionKind.Loan)
            {
                _queue[slot] = null;
                // A loan leaves the queue as soon as it is taken.
                return task with { Slot = -1 };
            }
            return task with { Slot = slot };
        }
        return null;
    }

    // Puts a task into the first free place; a full queue drops it.
    private void Enqueue(CompetitorAction task)
    {
        for (int slot = 0; slot < QueuePlaces; slot++)
            if (_queue[slot] is null)
            {
                // A queued task starts without a slot or the start-plan flag. TakeQueued sets the
                // slot when it hands the task out.
                _queue[slot] = task with { Slot = -1, FromStart = false };
                return;
            }
    }

    private int DiagnosisFee(string room, DiseaseRules rules)
    {
        DiseaseDefinition? diagnosis = DiseaseCatalog.Find("diag_" + room);
        return diagnosis == null ? 0 : ExpectedPrice(rules.CurePrice(diagnosis));
    }

    // The price at the hospital's reputation, never less than the start.
    private int ExpectedPrice(int start) =>
        (int)Math.Max(start, (long)start * Reputation / 500);

    private static StaffClass RoomStaff(string room) => string.Equals(room, "ward", StringComparison.Ordinal)
        ? StaffClass.Nurse : StaffClass.Doctor;

    // A patient that left without a cure.
    private void Leave(long at, bool diagnosed)
    {
        MonthOutcomes month = Month(at);
        month.Points += diagnosed ? 1 : 0;
        month.Visits++;
        month.NotCured++;
        month.Leaving++;
    }

    private void Die(long at, bool diagnosed)
    {
        MonthOutcomes month = Month(at);
        month.Points += diagnosed ? 0 : -1;
        month.Visits++;
        month.Deaths++;
        month.Leaving++;
    }

    private MonthOutcomes Month(long hours)
    {
        int month = GameDate.FromHours(hours).MonthOfGame;
        foreach (MonthOutcomes existing in _months)
            if (existing.Month == month) return existing;
        MonthOutcomes created = new() { Month = month };
        int index = _months.FindIndex(outcomes => outcomes.Month > month);
        // _months stays sorted by month, ascending. Transfer relies on this to book from the front
        // and stop at the first later month.
        _months.Insert(index < 0 ? _months.Count : index, created);
        return created;
    }

    // Books the outcomes of every month up to and including this one.
    internal void Transfer(Simulation simulation, int monthOfGame)
    {
        while (_months.Count > 0 && _months[0].Month <= monthOfGame)
        {
            MonthOutcomes due = _months[0];
            _months.RemoveAt(0);
            Balance += due.Money;
            // The score is kept as reputation times visits, as set up in the constructor, and each
            // point adds 500 to it.
            ReputationScore += due.Points * 500L;
            ReputationVisits += due.Visits;
            Cured += due.Cured;
            CuredThisYear += due.Cured;
            Deaths += due.Deaths;
            DeathsThisYear += due.Deaths;
            NotCured += due.NotCured;
            // Kept at 0 or above in case more patients leave than are counted in.
            PatientsInHospital = Math.Max(0, PatientsInHospital - due.Leaving);
        }

        RefreshValue(simulation);
    }

    internal void OnEndMonth(Simulation simulation, int monthOfGame)
    {
        Transfer(simulation, monthOfGame);
        // Wages are paid after the month's takings are booked.
        Balance -= Wages;
        VisitorsThisMonth = 0;
        RefreshValue(simulation);
    }

    // The plots at the level's price, the equipment, the reputation, the start
    // salary and the rooms at the level's prices.
    internal void RefreshValue(Simulation simulation)
    {
        // Reputation is cut to whole steps of 50 before it is scaled. Example: a reputation of 749
        // adds 14 × 1000 = 14,000.
        long total = (long)Tiles * simulation.Rules.LandCostPerTile + _equipmentValue
            + Reputation / HospitalValue.ReputationStep * HospitalValue.ValuePerReputationStep + StartSalary;
        foreach (string room in _rooms) total += simulation.Rules.RoomCost(room);
        Value = Math.Max(0, total);
    }

    // Takes over a rival's figures from an imported save; what the save does
    // not hold keeps its current value.
    internal void Import(Import.ImportedCompetitor state, Simulation? simulation = null)
    {
        Visitors = Math.Max(0, state.Visitors);
        // As in the constructor, 20 visits are counted on top of the real ones, and the score is
        // rebuilt from the imported reputation.
        ReputationVisits = Hospital.StartReputationVisits + Visitors;
        ReputationScore = (long)Math.Clamp(state.Reputation, 0, 1000) * ReputationVisits;
        VisitorsThisYear = state.VisitorsThisYear.HasValue
            ? Math.Clamp(state.VisitorsThisYear.Value, 0, Visitors)
            : Visitors;
        SpawnAttempts = Visitors;
        Balance = state.Money ?? Balance;
        Value = Math.Max(0, state.Value ?? Value);
        Cured = Math.Max(0, state.Cured ?? Cured);
        Deaths = Math.Max(0, state.Deaths ?? Deaths);
        // A saved salary of 0 or less keeps the current one, and a tile count of 0 or less is
        // handled the same way.
        PlayerSalary = state.Salary is { } salary and > 0 ? salary : PlayerSalary;
        if (state.Tiles is > 0 and var tiles) Tiles = tiles;
        if (state.Scenario is { } scenario && simulation is not null)
            ImportScenario(simulation, scenario);
    }

    // Maps an imported plan position onto ScenarioStep.
    internal static int ScenarioStepOf(int position) => position switch
    {
        <= 0 => 0,
        <= 9 => position - 1,
        >= 12 => StartSteps + (position - 12) % CycleSteps,
        _ => StartSteps,
    };

    private void ImportScenario(Simulation simulation, Import.ImportedCompetitorScenario scenario)
    {
        IsOpen = scenario.IsOpen;
        // Example: positions 1..9 give steps 0..8, positions 10 and 11 give 9, 12 gives 9, 13
        // gives 10, and 16 wraps back to 9.
        ScenarioStep = ScenarioStepOf(scenario.Position);
        Pending = scenario.Pending;
        // The saved wait is counted from the current tick and is never negative.
        NextActionTick = simulation.Tick + Math.Max(0, scenario.TicksToAction);
        if (scenario.PatientsInHospital is int patients)
            PatientsInHospital = Math.Clamp(patients, 0, Math.Max(0, Visitors));

        // The saved wages are shared equally among the saved staff.
        _staff.Clear();
        // Counts below 0 are treated as 0 in the headcount. Example: wages of 1000 for 3 people
        // give 333 each, and the 1 left over goes to the first of them.
        int headcount = scenario.Staff.Sum(s => Math.Max(0, s.Count));
        long wagesTotal = Math.Max(0, scenario.Wages);
        long shared = 0;
        foreach ((StaffClass cls, int headcountOfClass, int ability) in scenario.Staff)
            for (int n = 0; n < headcountOfClass; n++)
            {
                long wage = headcount == 0 ? 0 : wagesTotal / headcount;
                shared += wage;
                // The saved ability is divided among the heads of its class: 1500 for 3 gives 500
                // each, clamped to 0..1000. A class with a count of 0 or less adds no one, so
                // nothing is ever divided by 0.
                _staff.Add(new CompetitorStaff(cls, Math.Clamp(ability / headcountOfClass, 0, 1000),
                    (int)Math.Min(wage, int.MaxValue)));
            }
        if (_staff.Count > 0 && wagesTotal > shared)
        {
            // The rounding left over goes to the first of them.
            _staff[0] = _staff[0] with
            {
                Wage = (int)Math.Min(_staff[0].Wage + wagesTotal - shared, int.MaxValue),
            };
        }

        _rooms.Clear();
        _equipmentValue = 0;
        // A room listed twice is added and valued once.
        foreach (string roomType in scenario.Rooms)
            if (!HasRoom(roomType))
            {
                _rooms.Add(roomType);
                _equipmentValue += RoomPrice(simulation, roomType).Equipment;
            }

        _objects.Clear();
        foreach ((string type, int count) in scenario.Objects)
            if (count > 0) _objects[type] = ObjectCount(type) + count;

        // Only queued hires and loans are kept.
        for (int i = 0; i < QueuePlaces; i++) _queue[i] = i < scenario.Queue.Count && scenario.Queue[i] is { } task
            && task.Kind is CompetitorActionKind.Hire or CompetitorActionKind.Loan
                ? task with { Slot = -1, FromStart = false }
                : null;

        // A pending hire keeps its queue slot; any other pending task has none.
        if (Pending is { } pending
            && (pending.Slot is < 0 or >= QueuePlaces || pending.Kind != CompetitorActionKind.Hire))
            Pending = pending with { Slot = -1 };
    }

    internal void OnEndYear(int score, int scoreMaxIncrease)
    {
        VisitorsThisYear = 0;
        CuredThisYear = 0;
        DeathsThisYear = 0;
        PlayerSalary = Hospital.RaisedSalary(PlayerSalary, score, StartSalary, scoreMaxIncrease);
    }

    internal decimal? Measure(EndCriterion criterion) => criterion switch
    {
        EndCriterion.Reputation => Reputation,
        EndCriterion.Balance => Balance,
        // A hospital that has seen nobody counts as 0.
        EndCriterion.PercentageCured => Visitors > 0 ? Cured * 100m / Visitors : 0,
        EndCriterion.NumCured => Cured,
        EndCriterion.PercentageKilled => Visitors > 0 ? Deaths * 100m / Visitors : 0,
        EndCriterion.Value => Value,
        _ => null,
    };

    private static string StaffClassName(StaffClass staffClass) =>
        ((int)staffClass).ToString(CultureInfo.InvariantCulture);

    private static StaffClass ParseClass(string target) =>
        (StaffClass)Math.Clamp(int.Parse(target, CultureInfo.InvariantCulture), 0, 3);

    private static void WriteAction(SimWriter writer, CompetitorAction action)
    {
        writer.WriteByte((byte)action.Kind);
        writer.WriteString(action.Target);
        writer.WriteInt32(action.Count);
        // The specialism is written one higher so that 0 means none. ReadAction turns 1..3 back
        // into a specialism and anything else into none.
        writer.WriteByte(action.Ability is { } ability ? (byte)((byte)ability + 1) : (byte)0);
        writer.WriteInt32(action.Slot);
        writer.WriteBool(action.FromStart);
    }

    private static CompetitorAction ReadAction(SimReader reader)
    {
        // Kinds above 3 are read as 3. The fields are read in the order WriteAction writes them,
        // and the last ReadBool is the FromStart flag.
        CompetitorActionKind kind = (CompetitorActionKind)Math.Min(reader.ReadByte(), (byte)3);
        string target = reader.ReadString(MaxNameBytes);
        int count = reader.ReadInt32();
        byte ability = reader.ReadByte();
        int slot = reader.ReadInt32();
        // A slot outside the queue is read as -1.
        return new CompetitorAction(kind, target, count,
            ability is >= 1 and <= 3 ? (Specialism)(byte)(ability - 1) : null,
            slot is >= 0 and < QueuePlaces ? slot : -1, reader.ReadBool());
    }

    // A competitor's section in the newest layout, field for field in the order
    // Read and ReadScenario take it.
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(Number);
        writer.WriteString(Name);
        writer.WriteInt64(SpawnAttempts);
        writer.WriteInt32(Visitors);
        writer.WriteInt32(VisitorsThisYear);
        writer.WriteInt64(ReputationScore);
        writer.WriteInt32(ReputationVisits);
        writer.WriteInt64(Balance);
        writer.WriteInt64(Value);
        writer.WriteInt32(Cured);
        writer.WriteInt32(Deaths);
        writer.WriteInt32(NotCured);
        writer.WriteInt64(PlayerSalary);
        writer.WriteInt32(Tiles);
        writer.WriteInt32(CuredThisYear);
        writer.WriteInt32(DeathsThisYear);
        writer.WriteInt32(VisitorsThisMonth);
        writer.WriteInt32(PopulationPercent);
        writer.WriteInt32(Personality.Skill);
        writer.WriteInt32(Personality.StaffLevels);
        writer.WriteInt32(Personality.Speed);
        writer.WriteInt32(Personality.Comfort);
        writer.WriteInt32(Personality.GuessAt);
        writer.WriteBool(IsOpen);
        writer.WriteInt32(PatientsInHospital);
        writer.WriteInt64(NextActionTick);
        writer.WriteInt32(ScenarioStep);
        writer.WriteInt64(_equipmentValue);
        writer.WriteBool(Pending is not null);
        if (Pending is { } pending) WriteAction(writer, pending);
        foreach (CompetitorAction? action in _queue)
        {
            writer.WriteBool(action is not null);
            if (action is { } queued) WriteAction(writer, queued);
        }

        writer.WriteInt32(_staff.Count);
        foreach (CompetitorStaff member in _staff)
        {
            writer.WriteByte((byte)member.Class);
            writer.WriteInt32(member.Skill);
            writer.WriteInt32(member.Wage);
        }

        writer.WriteInt32(_rooms.Count);
        foreach (string room in _rooms) writer.WriteString(room);
        writer.WriteInt32(_objects.Count);
        foreach ((string type, int count) in _objects)
        {
            writer.WriteString(type);
            writer.WriteInt32(count);
        }

        writer.WriteInt32(_months.Count);
        foreach (MonthOutcomes month in _months)
        {
            writer.WriteInt32(month.Month);
            writer.WriteInt64(month.Money);
            writer.WriteInt32(month.Points);
            writer.WriteInt32(month.Visits);
            writer.WriteInt32(month.Cured);
            writer.WriteInt32(month.Deaths);
            writer.WriteInt32(month.NotCured);
            writer.WriteInt32(month.Leaving);
        }

        writer.WriteInt32(Seat);
    }

    // A competitor's section. Older versions carry less; what they lack keeps
    // the level's start values.
    internal static CompetitorHospital Read(
        SimReader reader, int startReputation, long startCash, int tiles,
        CompetitorPersonality? personality = null)
    {
        int number = reader.ReadInt32();
        string name = reader.ReadString(MaxNameBytes);
        long spawnAttempts = reader.ReadInt64();
        int visitors = reader.ReadInt32();
        int visitorsThisYear = reader.ReadInt32();
        // Sections of version 117 or later, or of version 0, hold the full state. Earlier ones
        // continue below with the level's start values.
        if (reader.Version >= 117 || reader.Version == 0)
            return ReadScenario(reader, number, name, spawnAttempts, visitors, visitorsThisYear);

        int reputation = reader.Version >= 103 ? reader.ReadInt32() : startReputation;
        // Two unused values.
        if (reader.Version >= 103) { reader.ReadInt32(); reader.ReadInt32(); }

        CompetitorHospital hospital = new(
            number, name, reputation, startCash, tiles, personality)
        {
            SpawnAttempts = spawnAttempts, Visitors = visitors, VisitorsThisYear = visitorsThisYear,
        };
        // The visits are rebuilt as in Import.
        hospital.ReputationVisits = Hospital.StartReputationVisits + Math.Max(0, visitors);
        hospital.ReputationScore = (long)Math.Clamp(reputation, 0, 1000) * hospital.ReputationVisits;
        if (reader.Version >= 104)
        {
            hospital.Balance = reader.ReadInt64();
            hospital.Value = reader.ReadInt64();
            hospital.Cured = reader.ReadInt32();
            hospital.Deaths = reader.ReadInt32();
            reader.ReadInt32(); // Unused.
            hospital.PlayerSalary = reader.ReadInt64();
            hospital.Tiles = Math.Max(0, reader.ReadInt32());
            reader.ReadInt32(); // Unused.
            reader.ReadInt32(); // Unused.
        }
        if (reader.Version >= 113)
        {
            hospital.CuredThisYear = Math.Max(0, reader.ReadInt32());
            hospital.DeathsThisYear = Math.Max(0, reader.ReadInt32());
            hospital.VisitorsThisMonth = Math.Max(0, reader.ReadInt32());
            hospital.PopulationPercent = Math.Clamp(reader.ReadInt32(), 0, 100);
        }

        return hospital;
    }

    // The full state of the hospital: figures, personality, plan, queue, staff,
    // rooms, objects and the outcomes not yet booked.
    private static CompetitorHospital ReadScenario(
        SimReader reader, int number, string name, long spawnAttempts, int visitors,
        int visitorsThisYear)
    {
        CompetitorHospital hospital = new(number, name) { SpawnAttempts = spawnAttempts,
            Visitors = visitors, VisitorsThisYear = visitorsThisYear,
        };

        hospital.ReputationScore = reader.ReadInt64();
        // At least 1 visit is kept.
        hospital.ReputationVisits = Math.Max(1, reader.ReadInt32());
        hospital.Balance = reader.ReadInt64();
        hospital.Value = Math.Max(0, reader.ReadInt64());
        hospital.Cured = Math.Max(0, reader.ReadInt32());
        hospital.Deaths = Math.Max(0, reader.ReadInt32());
        hospital.NotCured = Math.Max(0, reader.ReadInt32());
        hospital.PlayerSalary = reader.ReadInt64();
        hospital.Tiles = Math.Max(0, reader.ReadInt32());
        hospital.CuredThisYear = Math.Max(0, reader.ReadInt32());
        hospital.DeathsThisYear = Math.Max(0, reader.ReadInt32());
        hospital.VisitorsThisMonth = Math.Max(0, reader.ReadInt32());
        hospital.PopulationPercent = Math.Clamp(reader.ReadInt32(), 0, 100);

        hospital.Personality = new CompetitorPersonality(reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()).Held();
        hospital.IsOpen = reader.ReadBool();
        hospital.PatientsInHospital = Math.Max(0, reader.ReadInt32());
        hospital.NextActionTick = reader.ReadInt64();
        // A step outside 0..12 is clamped into the plan.
        hospital.ScenarioStep = Math.Clamp(reader.ReadInt32(), 0, StartSteps + CycleSteps - 1);
        hospital._equipmentValue = Math.Max(0, reader.ReadInt64());

        hospital.Pending = reader.ReadBool() ? ReadAction(reader) : null;
        for (int i = 0; i < QueuePlaces; i++)
            hospital._queue[i] = reader.ReadBool() ? ReadAction(reader) : null;

        int staffCount = reader.ReadCount(MaxEntries);
        for (int i = 0; i < staffCount; i++)
        {
            StaffClass cls = (StaffClass)Math.Min(reader.ReadByte(), (byte)3);
            hospital._staff.Add(new CompetitorStaff(cls, reader.ReadInt32(), reader.ReadInt32()));
        }

        int roomCount = reader.ReadCount(MaxEntries);
        for (int i = 0; i < roomCount; i++) hospital._rooms.Add(reader.ReadString(MaxNameBytes));

        int objectCount = reader.ReadCount(MaxEntries);
        for (int i = 0; i < objectCount; i++)
        {
            string type = reader.ReadString(MaxNameBytes);
            // A type saved twice keeps the last count.
            hospital._objects[type] = Math.Max(0, reader.ReadInt32());
        }

        int monthCount = reader.ReadCount(MaxEntries);
        // Months are added in saved order without sorting, so they have to be saved ascending by
        // month for Transfer and Month to work.
        for (int i = 0; i < monthCount; i++)
            hospital._months.Add(new MonthOutcomes
            {
                Month = reader.ReadInt32(), Money = reader.ReadInt64(), Points = reader.ReadInt32(),
                Visits = reader.ReadInt32(), Cured = reader.ReadInt32(), Deaths = reader.ReadInt32(),
                NotCured = reader.ReadInt32(), Leaving = reader.ReadInt32(),
            });

        // A seat is present from version 123 on, or at version 0; otherwise the rival has none.
        hospital.Seat = reader.Version >= 123 || reader.Version == 0
            ? Math.Max(-1, reader.ReadInt32()) : -1;

        return hospital;
    }

    // The rooms of a list that the hospital has not built and that the
    // player's hospital has discovered.
    private IEnumerable<string> Buildable(
        Simulation simulation, IReadOnlyList<string> rooms) =>
        rooms.Where(room => !HasRoom(room) && simulation.Hospitals.Count > 0
            && simulation.Hospitals[0].IsRoomDiscovered(room));

    // The first buildable room the hospital can pay for. When there are
    // buildable rooms but none can be paid for, a loan is queued.
    private CompetitorAction? ChooseRoom(
        Simulation simulation, IReadOnlyList<string> rooms, bool forTheCycle)
    {
        bool required = false;
        // Rooms are tried in list order. Only rooms that are unbuilt and discovered by the
        // player's hospital are tried, and with no player hospital none are.
        foreach (string room in Buildable(simulation, rooms))
        {
            required = true;
            // A room too dear is skipped but still marks a room as wanted, so a loan is queued
            // only when every buildable room is out of reach.
            if (RoomPrice(simulation, room).Cost > Balance) continue;
            // In the cycle the staff the room needs are queued with it.
            if (forTheCycle)
                Enqueue(room switch
                {
                    "pharmacy" or "ward" or "fracture_clinic" => CompetitorAction.HireOf(StaffClass.Nurse),
                    "psych" => CompetitorAction.HireOf(StaffClass.Doctor, Specialism.Psychiatrist),
                    "operating_theatre" => CompetitorAction.HireOf(StaffClass.Doctor, Specialism.Surgeon),
                    _ => CompetitorAction.HireOf(StaffClass.Doctor),
                });
            // The hire is queued before the room is built, and a full queue drops it. The start
            // plan's room queues no staff.
            return new CompetitorAction(CompetitorActionKind.Build, room);
        }
        if (required) Enqueue(new CompetitorAction(CompetitorActionKind.Loan, ""));
        return null;
    }

    // The first comfort object the hospital has fewer of than it wants.
    private CompetitorAction? ChooseObjects()
    {
        foreach ((string type, _) in ComfortObjects)
        {
            int wanted = WantedObjects(type) - ObjectCount(type);
            if (wanted > 0)
                return new CompetitorAction(
                    CompetitorActionKind.Buy, type, Math.Min(MostObjects, wanted));
        }

        return null;
    }

    private static int ActionDelay(CompetitorActionKind kind) => kind switch
    {
        CompetitorActionKind.Hire => DecisionInterval,
        CompetitorActionKind.Build => 37,
        CompetitorActionKind.Buy => 10,
        _ => 50,
    };

    // The delay scaled by the personality's speed, less a random part up to
    // its skill; a task of the start plan takes a little longer.
    private int Delay(SimRandom random, int delay, bool fromStart)
    {
        // Example with a delay of 37: a value of 6 gives 6 × 37 / 10 = 22 ticks, and a value of 10
        // gives exactly 37. The clamp keeps the result between a tenth of the delay and ten times
        // it.
        int value = Personality.Speed - random.Next(Personality.Skill);
        if (fromStart) value += random.Next(5);
        return Math.Clamp(value, 1, 100) * delay / 10;
    }

    // Carries out a task. Returns whether it succeeded.
    internal bool Carry(Simulation simulation, CompetitorAction action)
    {
        switch (action.Kind)
        {
            case CompetitorActionKind.Hire:
                bool hired = Hire(simulation, action.StaffClass, action.Ability);
                // A queued hire leaves its place; one that failed goes back to the
                // last free place of the queue.
                if (action.Slot is >= 0 and < QueuePlaces)
                {
                    // Only a hire taken from the queue carries a slot in 0..7. That place is
                    // cleared first, so the backward search below always finds a free place and a
                    // failed queued hire stays in the queue.
                    CompetitorAction? taken = _queue[action.Slot];
                    _queue[action.Slot] = null;
                    if (!hired && taken is not null)
                    {
                        for (int p = QueuePlaces - 1; p >= 0; p--)
                            if (_queue[p] is null) { _queue[p] = taken; break; }
                    }
                }
                return hired;
            case CompetitorActionKind.Build:
                return Build(simulation, action.Target);
            case CompetitorActionKind.Buy:
                return BuyOne(simulation, action.Target);
            default:
                return true;
        }
    }

    // Hires the first available person of the class (with the specialism, if
    // one is asked for), paying a fifth over the wage up front.
    private bool Hire(
        Simulation simulation, StaffClass staffClass, Specialism? ability)
    {
        IReadOnlyList<StaffProfile> vacant = simulation.AvailableStaff(staffClass);
        for (int position = 0; position < vacant.Count; position++)
        {
            StaffProfile profile = vacant[position];
            if (ability is { } specialism && !profile.Has(specialism)) continue;

            // A fifth is added on top: a wage of 1000 costs 1200 up front, while the staff record
            // keeps 1000 as the monthly wage.
            long wage = (long)profile.Wage * 6 / 5;
            // A balance of 0 or below never hires, even at a wage of 0. The first matching person
            // decides the outcome; if they cannot be paid for, no later one is tried.
            if (Balance < 1 || Balance < wage) return false;
            simulation.TakeAvailableStaff(staffClass, position);
            Balance -= wage;
            _staff.Add(new CompetitorStaff(staffClass, profile.Skill, profile.Wage));
            return true;
        }
        return false;
    }

    // The room's cost plus the objects it needs, and the part of that which
    // counts as equipment.
    private static (long Cost, long Equipment) RoomPrice(
        Simulation simulation, string roomType)
    {
        RoomDefinition? room = simulation.Content.Rooms
            .FirstOrDefault(r => string.Equals(r.Id, roomType, StringComparison.Ordinal));
        long fit = 0, equipment = 0;
        if (room != null)
            foreach ((string type, int count) in LevelRules.Needed(room))
            {
                long cost = (long)count * ObjectCost(simulation, type);
                fit += cost;
                // Only object types that HospitalValue.Counts accepts go into the equipment value.
                if (HospitalValue.Counts(type)) equipment += cost;
            }

        // An unknown room type is priced at RoomCost alone, with no equipment.
        return (simulation.Rules.RoomCost(roomType) + fit, equipment);
    }

    private bool Build(Simulation simulation, string roomType)
    {
        // A room already built counts as built and costs nothing.
        if (HasRoom(roomType)) return true;
        (long cost, long equipment) = RoomPrice(simulation, roomType);
        if (Balance < cost) return false;
        Balance -= cost;
        _equipmentValue += equipment;
        _rooms.Add(roomType);
        RefreshValue(simulation);
        return true;
    }

    // The player's hospital's object cost when there is one, the level's
    // otherwise.
    private static int ObjectCost(Simulation simulation, string objectType) =>
        simulation.Hospitals.Count > 0
            ? simulation.Hospitals[0].Research.ObjectCost(simulation.Rules, objectType)
            : simulation.Rules.ObjectCost(objectType);

    private bool BuyOne(Simulation simulation, string objectType)
    {
        int cost = ObjectCost(simulation, objectType);
        if (Balance < cost) return false;
        Balance -= cost;
        _objects[objectType] = ObjectCount(objectType) + 1;
        return true;
    }

    // A patient that came to the hospital. Its diagnoses, its cure or its
    // leaving or death are worked out at once and booked in the months in
    // which they happen.
    internal void Admit(Simulation simulation, DiseaseDefinition? disease)
    {
        SpawnAttempts++;
        // Every arrival counts as an attempt, but only an open hospital takes it in as a visitor.
        if (!IsOpen) return;
        Visitors++;
        VisitorsThisYear++;
        VisitorsThisMonth++;
        // The patient is counted in now. It is taken out through a Leaving count when its month is
        // booked.
        PatientsInHospital++;

        SimRandom random = simulation.CompetitorRandom;
        DiseaseRules rules = simulation.Rules.Diseases;

        // One in this many patients walks out at each diagnosis, and one in the
        // second number dies; both odds shorten with every diagnosis.
        int failedCure = CareDivisor();
        int deathTest = random.Triangular(200, 1000);
        long at = simulation.Hours;

        // Without a disease or a gp room the patient leaves at once as undiagnosed. It pays no fee
        // and earns no points, but the visit still counts.
        if (disease == null || !HasRoom("gp")) { Leave(at, false); return; }

        int perDisease = rules.MaxDiagDiff(disease.ExpertiseId);
        // A disease whose difficulty is below 1 adds no difficulty.
        int difficulty = perDisease >= 1 ? random.Triangular(1, perDisease) : 0;

        int visitSkill = 0;
        // One machine serves DrinksPerPatients patients, this one included. Example: 2 machines
        // cover up to 19 patients in the hospital.
        bool drinks = ObjectCount(DrinksMachine) * DrinksPerPatients > PatientsInHospital;
        List<string> diagnoses = ["gp", ..disease.DiagnosisRooms.Where(room =>
            !string.Equals(room, "gp", StringComparison.Ordinal) && HasRoom(room))];
        int check = 0;
        foreach (string room in diagnoses)
        {
            check++;
            // The n-th check is booked n × StepDays × 50 hours after admission, so the third is
            // 750 hours on and may fall in a later month.
            long visit = at + check * StepDays * (long)GameDate.HoursPerDay;
            MonthOutcomes due = Month(visit);
            due.Money += DiagnosisFee(room, rules);

            int bonus = string.Equals(room, "gp", StringComparison.Ordinal)
                ? 0 : DiagnosisBonuses.Bonus(disease.Id, room);
            // Example: staff skill 600, bonus 0, a draw of 300 and difficulty 100 give 600 + 0 +
            // 250 − 300 − 100 = 450. A chance of 0 or less adds nothing. The sum is capped at
            // 1000, which counts as diagnosed.
            int chance = AverageSkill(RoomStaff(room)) + bonus + 250
                - random.Triangular(0, 500) - difficulty;
            if (chance > 0) visitSkill = Math.Min(visitSkill + chance, 1000);
            if (drinks && random.Next(DrinkChance) == 0) due.Money += DrinkIncome;

            // Walk-out and death are tested at every check, even the one that completes the
            // diagnosis. The patient then counts as diagnosed if that check reached 1000.
            if (random.Next(failedCure) == 0) { Leave(visit, visitSkill >= 1000); return; }
            // Both divisors drop by one per check but not below 5, so the odds of leaving or dying
            // rise with each check.
            failedCure = Math.Max(5, failedCure - 1);

            if (random.Next(deathTest) == 0) { Die(visit, visitSkill >= 1000); return; }
            deathTest = Math.Max(5, deathTest - 1);

            if (visitSkill >= 1000) break;
        }

        // The cure, the guess or the leaving falls one step after the last check made. A diagnosis
        // reached early means fewer checks and an earlier booking.
        long onToCure = at + (check + 1) * StepDays * (long)GameDate.HoursPerDay;
        bool diagnosed = visitSkill >= 1000;

        if (!diagnosed)
        {
            // An undiagnosed patient is treated on a guess only when the
            // diagnosis got far enough, and the guess can kill it.
            int chance = visitSkill * 100 / 1000;
            if (chance < Personality.GuessAt) { Leave(onToCure, false); return; }
            if (random.Next(100) > chance) { Die(onToCure, false); return; }
        }

        // Without every treatment room of the disease the patient leaves.
        if (disease.TreatmentRooms.Count == 0
            || !disease.TreatmentRooms.All(HasRoom)) { Leave(onToCure, diagnosed); return; }

        // A drug cure kills the patient unless it beats the draw.
        if (ResearchDepartment.IsDrugDisease(disease)
            && simulation.Hospitals.Count > 0
            && random.Triangular(0, 99)
                >= simulation.Hospitals[0].PeekCase(disease, rules).CureEffectiveness)
        { Die(onToCure, diagnosed); return; }

        MonthOutcomes paid = Month(onToCure);
        paid.Money += ExpectedPrice(rules.CurePrice(disease));
        // A cure is worth 2 points when the patient was diagnosed and 1 when treated on a guess. A
        // diagnosed patient who leaves earns 1 point, and an undiagnosed death costs 1.
        paid.Points += (diagnosed ? 1 : 0) + 1;
        paid.Visits++; paid.Cured++; paid.Leaving++;
    }

    // The odds divisor of a patient walking out: 20 with few patients,
    // otherwise lower the more patients there are for the rooms, staff and
    // benches, but not below LowestChance.
    private int CareDivisor()
    {
        int patients = PatientsInHospital;
        if (patients < FewPatients) return FewPatientsCare;
        // Example: 60 patients, 2 rooms, 5 staff and 4 benches give 100 − 60/30 − 60/60 − 60/50 =
        // 100 − 2 − 1 − 1 = 96.
        return Math.Clamp(100 - patients / (DrinksPerPatients * (_rooms.Count + 1))
            - patients / (DrinksPerPatients * (_staff.Count + 1))
            - patients / (DrinksPerPatients * (ObjectCount(Bench) + 1)), LowestChance, 100);
    }

    /// <summary>
    /// The outcomes falling in one month. Leaving counts every patient who goes, cured or not, and
    /// lowers PatientsInHospital when the month is booked.
    /// </summary>
    private sealed class MonthOutcomes
    {
        public int Month { get; init; }
        public long Money { get; set; }
        public int Points { get; set; }
        public int Visits { get; set; }
        public int Cured { get; set; }
        public int Deaths { get; set; }
        public int NotCured { get; set; }
        public int Leaving { get; set; }
    }
}
