using BrileRel.Content.Levels;
using BrileRel.Formats;
using BrileRel.Sim;
using BrileRel.Sim.Import;
using BrileRel.Sim.Staff;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Research;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Calendar;
using System.Linq;
using System.IO;

namespace BrileRel.Content.Saves;

/// <summary>
/// Reads one of a player's own saves of the original game and turns it into a playable
/// simulation: the level is loaded from the original files, the career figures are written
/// into it, and every room, fitting, member of staff, patient and diagnosis is put back
/// where it was left.
/// </summary>
public static class OriginalSaveImporter
{
    /// <summary>The save's object type of the radiation shield.</summary>
    private const byte RadiationShield = 28;

    /// <summary>The patient-flags bit for an emergency case (Flags1.EMERGENCY).</summary>
    private const int EmergencyPatientFlag = 0x40;

    /// <summary>The entity kind for a visiting VIP in the save.</summary>
    private const int VipKind = 20;

    /// <summary>Starts the game a saved campaign of the original game was left on.</summary>
    public static (Simulation Simulation, ImportReport Report) Start(
        ThemeHospitalInstall install, OriginalSaveGame save, ulong seed)
    {
        ArgumentNullException.ThrowIfNull(install);
        ArgumentNullException.ThrowIfNull(save);
        // The level number becomes the file name LEVEL.L1 to LEVEL.L12, so anything outside 1 to
        // 12 is refused before a file is looked up.
        if (save.Level is < 1 or > LevelRulesLoader.CampaignLevels)
            throw new InvalidDataException($"The save is of level {save.Level}, not one of the campaign's 12.");

        // The level has to be loaded and started first, because building the import reads the
        // simulation's content and map. The saved state is then laid over the fresh level.
        Simulation simulation = LevelMapLoader.LoadOriginal(
            install, $"LEVEL.L{save.Level}", DifficultyOf(save.Difficulty)).StartSimulation(seed);
        ImportReport report = GameImport.Apply(simulation, ToImportedGame(save, simulation));
        return (simulation, report);
    }

    /// <summary>The original game's difficulty name, as the simulation reads it.</summary>
    public static Difficulty DifficultyOf(string name) => name.ToUpperInvariant() switch
    {
        "EASY" => Difficulty.Easy,
        "HARD" => Difficulty.Hard,
        _ => Difficulty.Medium,
    };

    /// <summary>
    /// Reads one of the player's own saves out of the original game's hospital record into
    /// everything the importer needs of it.
    /// </summary>
    public static ImportedGame ToImportedGame(OriginalSaveGame save, Simulation simulation)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(simulation);

        GameContent content = simulation.Content;
        // The first hospital record is taken as the player's own. Rivals are picked out below by
        // their Kind of 2.
        OriginalSaveHospital hospital = save.Hospitals[0];

        // Rooms, in the order the save keeps them; a record one tile wide or high is not a
        // room to place.
        List<ImportedRoom> rooms = [];
        // Any room whose type has no definition with a matching LevelConfigId is dropped without
        // notice.
        foreach (OriginalSaveRoom room in save.Rooms.Where(r => r.Width > 1 && r.Height > 1))
        {
            RoomDefinition? definition = content.Rooms.FirstOrDefault(r => r.LevelConfigId == room.Type);
            if (definition is null)
                continue;
            TileRect rect = new(room.Origin.X, room.Origin.Y, room.Width, room.Height);
            rooms.Add(new ImportedRoom(definition.Id, rect, DoorOf(room), room.MaxQueueSize));
        }

        // The fittings, by the type the save keys objects by. The second half of a two-tile
        // object is not taken as an object of its own, and a radiation shield beside one
        // already taken is that same shield.
        List<ImportedObject> objects = [];
        // Kind 6 entries are objects. Entries on tile column 0 and the skipped types are never
        // placed.
        foreach (OriginalSaveEntity entity in save.Entities.Where(e =>
            e.Kind == 6 && e.TileX != 0 && !SkippedTypes.Contains(e.Type)))
        {
            // Shields are compared in the save's own order, so the first of two shields on
            // neighbouring tiles is kept and the one a single step away is dropped.
            if (entity.Type == RadiationShield && objects.Any(o => o.ObjectType == "radiation_shield"
                && Math.Abs(o.Tile.X - entity.TileX) + Math.Abs(o.Tile.Y - entity.TileY) == 1))
                continue;
            // Definitions whose id ends in "_b" are the second halves of two-tile objects. Leaving
            // them out makes the lookup land on the first half.
            ObjectDefinition? definition = content.Objects.FirstOrDefault(o =>
                o.ObjectType == entity.Type && !o.Id.EndsWith("_b", StringComparison.Ordinal));
            // The plant water is passed only for the plant, and is null for every other object.
            if (definition is not null)
                objects.Add(new ImportedObject(definition.Id, new TilePosition(entity.TileX, entity.TileY),
                    DirectionOf(entity.Direction), entity.Strength, entity.TimesUsed,
                    definition.Id == "plant" ? (short)entity.PlantWater : null));
        }

        // The charge set for each treatment the hospital has priced.
        List<(string, int)> prices = [];
        // Diseases are numbered 1 to 46 in the record. Index 0 is not read.
        for (int index = 1; index < OriginalSaveHospital.DiseaseCount; index++)
        {
            OriginalSaveDisease record = hospital.Disease(index);
            // The charge is passed as the stored percentage, so a stored 150 stays 150 and 50
            // stays 50.
            if (record.ChargePercent <= 0)
                continue;
            // Pseudo diseases share an expertise id with a real one. They are left out so the
            // price goes to the real disease.
            DiseaseDefinition? disease = DiseaseCatalog.All.FirstOrDefault(d => d.ExpertiseId == index && !d.IsPseudo);
            if (disease is not null)
                prices.Add((disease.Id, record.ChargePercent));
        }

        // The staff on the payroll.
        List<ImportedStaff> staff = [];
        // Kind 4 entries are staff. A member on tile column 0 is not imported.
        foreach (OriginalSaveEntity member in save.Entities.Where(e =>
            e.Kind == 4 && e.TileX != 0))
        {
            // Type 4 is read as a doctor. Every other type is capped at 3 before the cast, so a
            // type of 7 becomes class 3.
            StaffClass staffClass = member.Type == 4 ? StaffClass.Doctor : (StaffClass)Math.Min(member.Type, (byte)3);
            int flags = member.StaffFlags;
            (byte diagnosis, byte surgery, byte psychiatry) = member.TrainingProgress;
            ImportedStaffName name = new(member.Initial, member.NameStart, member.NameEnd,
                member.Description.Item1, member.Description.Item2);

            StaffProfile profile = StaffProfile.Import(staffClass, member.Skill, member.AttentionToDetail * 100,
                (flags & EmergencyPatientFlag) != 0, (flags & 0x20) != 0, (flags & 0x100) != 0,
                member.Salary, (byte)member.Layers[5], [diagnosis, surgery, psychiatry], name, simulation.Rules.Staff, simulation.Random);

            // The hire tick is kept in 16 bits, so the difference wraps. With Tick 70000 and a
            // hire tick of 4000 the result is 66000 & 0xFFFF = 464.
            int tenure = unchecked(save.Tick - member.HiredTick16) & 0xFFFF;
            (byte left, byte right, byte up) = member.HandymanShares;
            // Tenure is capped at the save's tick so a member never counts as hired before the
            // game began. Handyman shares are passed only when flag bit 2 is set. A raise deadline
            // that has already passed counts as 0 ticks left.
            staff.Add(new ImportedStaff(profile, new TilePosition(member.TileX, member.TileY),
                member.Morale / 100m, member.Fatigue / 1000m, member.Discontent, member.RaiseRequests,
                Math.Min(tenure, Math.Max(0, save.Tick)),
                (flags & 2) != 0 ? (left, right, up) : null,
                member.AwaitsRaiseAnswer ? Math.Max(0L, (long)member.RaiseDeadlineTick - save.Tick) : null));
        }

        // The patients in the hospital now: every one with an illness and a place to stand.
        List<ImportedPatient> patients = [];
        // Kind 2 entries are patients, and only those with a disease from 1 to 46 are taken.
        foreach (OriginalSaveEntity entity in save.Entities.Where(e =>
            e.Kind == 2 && e.TileX != 0 && e.Disease is > 0 and < OriginalSaveHospital.DiseaseCount))
        {
            DiseaseDefinition? disease = DiseaseCatalog.All.FirstOrDefault(d => d.ExpertiseId == entity.Disease && !d.IsPseudo);
            if (disease is null)
                continue;
            // Health is clamped to 1..1000 so an imported patient never starts at zero. Thirst is
            // inverted, so 25 becomes 0.75. The insurer bits 1, 2 and 4 map to companies 1, 2 and
            // 3, and anything else maps to 0.
            patients.Add(new ImportedPatient(disease.Id, new TilePosition(entity.TileX, entity.TileY),
                Math.Clamp(entity.Health, 1, 1000) / 1000m, entity.Happiness / 100m, 1 - entity.Thirst / 100m,
                entity.Warmth / 100m, entity.DiagnosisProgress, entity.Wallet,
                entity.InsurerBit switch
                {
                    1 when entity.InsurerBit == 1 => 1,
                    2 when entity.InsurerBit == 2 => 2,
                    4 when entity.InsurerBit == 4 => 3,
                    _ => 0,
                },
                entity.DiagnosisDifficulty, entity.Bowel, entity.Nausea, entity.ContagiousStrength,
                entity.DiagnosedDisease == entity.Disease, entity.ProceduresDone > 0, (entity.PatientFlags & EmergencyPatientFlag) != 0));
        }

        // The casebook: every strain the player knows and has had through the hospital.
        List<ImportedCase> casebook = [];
        // Unlike prices and patients, this loop keeps pseudo diseases. Every definition sharing an
        // expertise id gets a copy of the same record.
        for (int index = 1; index < OriginalSaveHospital.DiseaseCount; index++)
        {
            OriginalSaveDisease record = hospital.Disease(index);
            foreach (DiseaseDefinition disease in DiseaseCatalog.All.Where(d => d.ExpertiseId == index))
                casebook.Add(new ImportedCase(disease.Id, record.Discovered, record.DrugEffectiveness,
                    record.Recoveries, record.Fatalities, record.TurnedAway, record.MoneyEarned,
                    record.DrugCost, record.ReputationPoints, record.ReputationVisits));
        }

        // The budget now standing, by department.
        IReadOnlyList<int> categories = hospital.ResearchDistribution;
        List<(ResearchCategory Category, int Percent)> shares = [];
        // At most five categories are read, and a negative share is raised to 0.
        for (int i = 0; i < categories.Count && i < 5; i++)
            shares.Add(((ResearchCategory)(byte)i, Math.Max(0, categories[i])));

        // The year so far, that its totals join the next New Year's return. None of this is
        // recorded directly, only the month-by-month history and the figures the hospital
        // holds on itself: the year's visitors are its visitor count less what that count
        // stood at when the year began, the cures its cured count less what it stood at when
        // the year began, the deaths its deaths less the year began's, the left alive those
        // arrivals without the three being accounted for, and the worst reputation the months
        // behind this one already show, the hospital's own inside the record ahead of them.
        int currentMonth = 11 - Math.Clamp(save.Month, 0, 11);
        int yearCures = save.Chart(OriginalSaveChart.Cures)[currentMonth];
        int yearDeaths = save.Chart(OriginalSaveChart.Deaths)[currentMonth];
        // The clamps keep each year figure between 0 and its all-time total, even when the stored
        // figures disagree.
        int yearVisitors = Math.Clamp(hospital.Visitors - hospital.VisitorsAtYearStart, 0, hospital.Visitors);
        int yearCured = Math.Clamp(hospital.PeopleCured - yearCures, 0, hospital.PeopleCured);
        int yearDied = Math.Clamp(hospital.Deaths - yearDeaths, 0, hospital.Deaths);
        // Patients still in the hospital are taken off, so they are not counted as having left
        // uncured.
        int yearNotCured = Math.Max(0, yearVisitors - yearCured - yearDied - patients.Count);
        // Zero entries are months with nothing recorded and are ignored. Appending the current
        // reputation means Min always has at least one value.
        int yearLowest = save.Chart(OriginalSaveChart.Reputation).Skip(currentMonth + 1)
            .Where(r => r > 0).Append(hospital.Reputation).Min();

        // Month and Year are zero-based in the save, hence the + 1. Insurance months are made
        // relative to the current month: with Month 5, an amount owed in month 2 sits at (2 - 5 +
        // 12) % 12 = 9. Companies 0 to 2 become 1 to 3. Parcels count as owned only where the
        // owner is 1 and the index is inside the map. The tick differences are floored at 0.
        return new ImportedGame
        {
            PlayerName = hospital.Name,
            PlayerSalary = hospital.PlayerSalary,
            Staff = staff,
            Patients = patients,
            Visitors = hospital.Visitors,
            Cured = hospital.PeopleCured,
            Deaths = hospital.Deaths,
            VisitorsThisYear = yearVisitors,
            CuredThisYear = yearCured,
            DeathsThisYear = yearDied,
            NotCuredThisYear = yearNotCured,
            LowestReputationThisYear = yearLowest,
            Reputation = hospital.Reputation,
            ReputationRecord = hospital.ReputationVisits > 0 ? (hospital.ReputationPoints, hospital.ReputationVisits) : null,
            PriceLevel = hospital.PriceLevel,
            VipsThisYear = save.VipsThisYear,
            DaysSinceVip = hospital.VipArrivalTick <= 0 ? null : Math.Max(0, save.Tick - hospital.VipArrivalTick + 1500) / 50,
            Vip = VipOf(save, hospital),
            Emergency = EmergencyOf(hospital),
            NextEmergency = (save.EmergenciesUsed, save.NextEmergency is (var due, _, true, _, _, _) ? Math.Max(0, due - save.Tick) : null),
            NextEarthquake = (save.EarthquakesUsed, save.NextEarthquake is (var quakeDue, _, true) ? Math.Max(0, quakeDue - save.Tick) : null, save.NextEarthquake.Item2),
            EarthquakeUnderWay = save.EarthquakeUnderWay is (var onScale, var overSoon) && onScale is >= 1 and <= 4
                ? (onScale, Math.Max(0L, (long)overSoon - save.Tick), save.NextEarthquake.Item2) : null,
            ResearchDistributedThisYear = save.ResearchDistributedThisYear,
            RatsThisYear = save.RatsThisYear,
            PlantCare = save.PlantCare,
            Litter = LitterOf(save),
            Ratholes = Enumerable.Range(0, Math.Min(hospital.RatholeCount, OriginalSaveHospital.MaxRatholes)).Select(hospital.Rathole)
                .Select(hole => (new TilePosition(hole.X, hole.Y), (Direction)(byte)(hole.Room & 3))).ToList(),
            InsuranceOwed = Enumerable.Range(0, 3).SelectMany(company => Enumerable.Range(0, 12),
                    (company, month) => new { company, month })
                .Select(owed => new { owed, amount = hospital.InsuranceOwed(owed.company, owed.month) })
                .Where(a => a.amount > 0)
                .Select(a => (a.owed.company + 1, (a.owed.month - Math.Clamp(save.Month, 0, 11) + 12) % 12, (long)a.amount)).ToList(),
            Value = hospital.Value,
            Competitors = save.Hospitals
                .Select((h, player) => (h, player)).Where(p => p.h.Kind == 2).Select(p => new ImportedCompetitor(p.h.Name,
                    p.h.Reputation, p.h.Visitors, p.h.Visitors - p.h.VisitorsAtYearStart, (long)p.h.Money - p.h.Loan,
                    p.h.Value, p.h.PeopleCured, p.h.Deaths, p.h.PlayerSalary, p.h.Size, CompetitorScenario(save, p.player, content))).ToList(),
            Months = Months(save),
            Statement = Statement(save, hospital.Money),
            Casebook = casebook,
            ResearchShares = shares,
            ObjectResearch = Enumerable.Range(0, OriginalSaveHospital.ObjectTypeCount).Select(hospital.ObjectType)
                .Select(o => new ImportedObjectResearch(o.Type, o.Available, o.Improvements, o.StartStrength, o.Cost)).ToList(),
            ExpertiseResearch = Enumerable.Range(1, 46)
                .Select(i => (i, hospital.ExpertiseResearch(i))).ToList(),
            ResearchPool = hospital.ResearchPoints,
            Year = save.Year + 1,
            Month = save.Month + 1,
            Day = Math.Max(1, save.Day),
            Balance = hospital.Money,
            Loan = hospital.Loan,
            OwnedParcels = Enumerable.Range(1, 31)
                .Where(p => save.PlotOwner(p) == 1 && p < simulation.Map.ParcelCount).ToList(),
            Rooms = rooms,
            Objects = objects,
            // The cuts are kept in tenths of a percentage point.
            Policies = [
                (PolicyKind.SendHome, hospital.SendHomePercent * 10),
                (PolicyKind.GuessCure, hospital.GuessCurePercent * 10),
                (PolicyKind.StopProcedure, hospital.StopProcedure),
                (PolicyKind.GoToStaffRoom, hospital.StaffRestLevel),
                (PolicyKind.StaffAllowedToMove, hospital.StaffLeaveRooms ? 1 : 0),
            ],
            // The charge set for each treatment.
            Prices = prices,
            // The heating is held one to ten in the record; none is set where it is not above 0.
            RadiatorHeat = hospital.HeatingLevel <= 0 ? null : Math.Clamp(hospital.HeatingLevel, 1, 10),
        };
    }

    /// <summary>A way of facing from the save's byte for it, whose upper bits are not read.</summary>
    public static Direction DirectionOf(byte code) => (Direction)(byte)(code & 3);

    /// <summary>
    /// The month-by-month history, leaving out the months with nothing recorded.
    /// </summary>
    private static List<MonthStatistics> Months(OriginalSaveGame save)
    {
        Dictionary<OriginalSaveChart, IReadOnlyList<int>> charts = Enum
            .GetValues<OriginalSaveChart>().ToDictionary(s => s, save.Chart);
        List<MonthStatistics> months = [];
        for (int month = 0; month < 12; month++)
        {
            MonthStatistics entry = new(
                charts[OriginalSaveChart.MoneyIn][month],
                charts[OriginalSaveChart.MoneyOut][month],
                charts[OriginalSaveChart.Wages][month],
                charts[OriginalSaveChart.Balance][month],
                charts[OriginalSaveChart.Visitors][month],
                charts[OriginalSaveChart.Cures][month],
                charts[OriginalSaveChart.Deaths][month],
                charts[OriginalSaveChart.Reputation][month]);
            // An all-zero month is left out, so the list can be shorter than twelve, and a missing
            // month leaves no gap.
            if (entry != default)
                months.Add(entry);
        }
        return months;
    }

    /// <summary>
    /// The statement the running year has recorded, oldest first, with each entry carrying
    /// the balance the account stood at after it, counted back from the balance the
    /// hospital holds now.
    /// </summary>
    private static List<Transaction> Statement(OriginalSaveGame save, long balance)
    {
        // Only lines dated up to the current month with a day of at least 1 are kept. Lines on the
        // same day keep the order they had in the save.
        List<OriginalSaveStatementLine> lines = save.Statement
            .Select((line, order) => (line, order))
            .Where(item => item.line.Month <= save.Month && item.line.Day >= 1)
            .OrderBy(item => item.line.Month).ThenBy(item => item.line.Day).ThenBy(item => item.order)
            .Select(item => item.line).ToList();
        List<Transaction> statement = [];
        // The walk runs newest first from the balance held now. Each line carries the balance
        // after it, and then its amount is taken off for the line before. With a balance of 10000
        // and a last line of +500, that line shows 10000 and the one before it shows 9500.
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            OriginalSaveStatementLine line = lines[i];
            // A line of an unknown kind is left out without its amount being taken off, so the
            // older balances still include it.
            if (KindOf(line.Kind) is not { } kind)
                continue;
            string detail = kind == TransactionKind.Treatment
                ? DiseaseCatalog.All.FirstOrDefault(d => d.ExpertiseId == line.Detail)?.Id ?? string.Empty
                : string.Empty;
            // Every line is dated in year 1. The month is zero-based in the save, hence the + 1.
            long hour = new GameDate(1, line.Month + 1, line.Day, 0).ToHours();
            // Inserting at the front turns the backward walk into oldest-first order.
            statement.Insert(0, new Transaction(hour, kind, detail, line.Amount, balance));
            balance -= line.Amount;
        }
        return statement;
    }

    /// <summary>The money an original kind of statement entry stands for, or none.</summary>
    private static TransactionKind? KindOf(byte kind) => kind switch
    {
        1 => TransactionKind.AwardBonus,
        3 => TransactionKind.Wages,
        4 => TransactionKind.DrugCost,
        7 => TransactionKind.Treatment,
        13 => TransactionKind.BuildRoom,
        16 => TransactionKind.Severance,
        17 => TransactionKind.EpidemicFine,
        18 => TransactionKind.Wages,
        20 => TransactionKind.BuyObject,
        22 => TransactionKind.EmergencyBonus,
        23 => TransactionKind.VipAward,
        27 => TransactionKind.Heating,
        34 => TransactionKind.Loan,
        35 => TransactionKind.LoanRepayment,
        _ => null,
    };

    /// <summary>
    /// The rubbish in the hospital, read from the tile map's extra nibble.
    /// </summary>
    private static List<(TilePosition, LitterType)> LitterOf(OriginalSaveGame save)
    {
        List<(TilePosition, LitterType)> litter = [];
        for (int y = 0; y < OriginalSaveGame.MapSize; y++)
        {
            for (int x = 0; x < OriginalSaveGame.MapSize; x++)
            {
                // Only the low nibble of Extra holds litter. Codes 1 to 3 cast straight to
                // LitterType, and 4 to 6 are mapped by name.
                int code = save[x, y].Extra & 0xF;
                LitterType? kind = code switch
                {
                    1 or 2 or 3 => (LitterType)(byte)code,
                    4 => LitterType.Puke,
                    5 => LitterType.Pee,
                    6 => LitterType.Puke,
                    _ => null,
                };
                if (kind is { } known)
                    litter.Add((new TilePosition(x, y), known));
            }
        }
        return litter;
    }

    /// <summary>What one rival hospital is spending itself on, from its own save record.</summary>
    private static ImportedCompetitorScenario CompetitorScenario(OriginalSaveGame save, int player, GameContent content)
    {
        OriginalSaveHospital hospital = save.Hospitals[player];
        // The job index is cast to StaffClass, so this array's order has to follow that enum.
        int[] counts = [hospital.Nurses, hospital.Doctors, hospital.Handymen, hospital.Receptionists];
        List<(StaffClass Class, int Count, int Skill)> staff = [];
        for (int job = 0; job < counts.Length; job++)
            staff.Add(((StaffClass)(byte)job, counts[job], hospital.CompetitorSkillSum(job)));
        List<string> rooms = [];
        for (int type = 0; type < OriginalSaveGame.HospitalRoomTypes; type++)
            if (save.HospitalRooms(player, type) > 0 && content.Rooms.FirstOrDefault(r => r.LevelConfigId == type) is { } room)
                rooms.Add(room.Id);
        List<(string, int)> objects = [];
        foreach (string id in CompetitorObjects)
            if (content.FindObject(id) is { } definition && definition.ObjectType is var type && type < OriginalSaveGame.HospitalObjectTypes
                && save.HospitalObjects(player, type) > 0)
                objects.Add((id, save.HospitalObjects(player, type)));
        // The cast to long comes before the subtraction. The result is negative once the rival's
        // next tick has passed.
        return new ImportedCompetitorScenario(hospital.IsOpen, hospital.CompetitorScenarioPosition,
            (long)hospital.CompetitorNextTick - save.Tick, staff, hospital.CompetitorWages, hospital.CompetitorPatients,
            rooms, objects, hospital.CompetitorQueue.Select(CompetitorTask).ToList(), CompetitorPending(hospital, content));
    }

    /// <summary>One queued step of a rival's career, in the rails' own terms.</summary>
    private static CompetitorAction? CompetitorTask((int Kind, int Argument, int Extra) task) => task.Kind switch
    {
        1 when task.Argument is >= 0 and <= 3 => CompetitorAction.HireOf((StaffClass)(byte)task.Argument, AbilityOf(task.Extra)),
        4 => new CompetitorAction(CompetitorActionKind.Loan, string.Empty),
        _ => null,
    };

    /// <summary>The specialism a rival's hire is asked for, from its own bits.</summary>
    private static Specialism? AbilityOf(int bits) => (bits & 0x20) != 0 ? Specialism.Psychiatrist
        : (bits & EmergencyPatientFlag) != 0 ? Specialism.Surgeon : null;

    /// <summary>The rival's own queue head, rendered as a rails' action where it has one.</summary>
    private static CompetitorAction? CompetitorPending(OriginalSaveHospital h, GameContent content)
    {
        (int kind, int argument, int extra, bool fromStart) = h.CompetitorPending;
        // A scenario position of 10 or less marks the pending action as one of the rival's
        // starting steps.
        bool fromStarters = h.CompetitorScenarioPosition <= 10;
        int removeSlot = -1;
        // removeSlot ends on the last queued slot of the same kind. It stays -1 when there is none
        // or when the action is not from the start.
        if (fromStart)
            for (int slot = 0; slot < h.CompetitorQueue.Count; slot++)
                removeSlot = h.CompetitorQueue[slot].StaffClass == kind ? slot : removeSlot;
        // The hire's specialism is read from the extra bits only for an action taken from the
        // start.
        return kind switch
        {
            1 when argument <= 3 => CompetitorAction.HireOf((StaffClass)(byte)argument, fromStart ? AbilityOf(extra) : null) with
                { Slot = removeSlot, FromStart = fromStarters },
            2 when content.Rooms.FirstOrDefault(r => r.LevelConfigId == argument) is { } room =>
                new CompetitorAction(CompetitorActionKind.Build, room.Id, FromStart: fromStarters),
            3 when content.Objects.FirstOrDefault(o => o.ObjectType == argument && !o.Id.EndsWith("_b", StringComparison.Ordinal)) is { } machine =>
                new CompetitorAction(CompetitorActionKind.Buy, machine.Id, Math.Max(1, extra), FromStart: fromStarters),
            4 => new CompetitorAction(CompetitorActionKind.Loan, string.Empty, FromStart: fromStarters),
            _ => null,
        };
    }

    /// <summary>The emergency under way, where the hospital holds one.</summary>
    private static ImportedEmergency? EmergencyOf(OriginalSaveHospital hospital)
    {
        ImportedEmergencyStage? stage = hospital.EmergencyState switch
        {
            >= 6 and <= 10 => ImportedEmergencyStage.WaitingForHelicopter,
            4 or 5 => ImportedEmergencyStage.HelicopterOnWay,
            3 => ImportedEmergencyStage.UnderWay,
            2 => ImportedEmergencyStage.TimeUp,
            1 => ImportedEmergencyStage.Result,
            _ => null,
        };
        if (stage is not { } taken)
            return null;
        DiseaseDefinition? disease = DiseaseCatalog.All.FirstOrDefault(d =>
            d.ExpertiseId == hospital.EmergencyDisease && !d.IsPseudo);
        if (disease is null)
            return null;
        // EmergencyState - 5 gives 1 to 5 for the killing states 6 to 10, and 0 for every earlier
        // stage.
        return new ImportedEmergency(disease.Id, hospital.EmergencyPatients, hospital.EmergencyCured,
            hospital.EmergencyBonus, hospital.EmergencyPassPercent, hospital.EmergencyTimer * 25, taken,
            Math.Max(0, hospital.EmergencyState - 5), hospital.EmergencyToLetOut, hospital.EmergencyPatientsInHospital);
    }

    /// <summary>The VIP still with the hospital, where the save holds one.</summary>
    private static ImportedVip? VipOf(OriginalSaveGame save, OriginalSaveHospital hospital)
    {
        // Only states 1 to 4 hold a VIP. Any other value means there is none.
        if (hospital.VipState is < 1 or > 4)
            return null;
        TilePosition? within = null;
        // A position is taken only in state 3, from the VIP entity in the recorded slot. It stays
        // null if no such entity exists.
        if (hospital.VipState == 3)
            if (save.Entities.FirstOrDefault(e => e.Slot == hospital.VipSlot && e.Kind == VipKind) is OriginalSaveEntity figure)
                within = new TilePosition(figure.TileX, figure.TileY);
        // The arrival is passed relative to now, so it is negative once the VIP has arrived.
        return new ImportedVip((VipState)(byte)hospital.VipState, hospital.VipName,
            hospital.VipArrivalTick - save.Tick, hospital.VipRoomsLeft, within);
    }

    /// <summary>Where a room's door stands, from its door tile and the tile outside it.</summary>
    private static DoorPlacement DoorOf(OriginalSaveRoom room)
    {
        // With the outside tile above or to the left, the door sits on the door tile. Below, to
        // the right, or at any other offset, it sits on the outside tile, since the last arm
        // catches every case.
        int dx = room.Outside.X - room.Door.X, dy = room.Outside.Y - room.Door.Y;
        return (dx, dy) switch
        {
            (0, -1) => new DoorPlacement(new TilePosition(room.Door.X, room.Door.Y), EdgeOrientation.North),
            (-1, 0) => new DoorPlacement(new TilePosition(room.Door.X, room.Door.Y), EdgeOrientation.West),
            (0, 1) => new DoorPlacement(new TilePosition(room.Outside.X, room.Outside.Y), EdgeOrientation.North),
            _ => new DoorPlacement(new TilePosition(room.Outside.X, room.Outside.Y), EdgeOrientation.West),
        };
    }

    /// <summary>
    /// Object types the importer does not place.
    /// </summary>
    private static readonly byte[] SkippedTypes = [58, 59, 34, 12, 62, 63, 64];

    /// <summary>The objects counted in a rival hospital, by id.</summary>
    private static readonly string[] CompetitorObjects = ["reception_desk", "bench", "drinks_machine", "plant", "extinguisher"];
}
