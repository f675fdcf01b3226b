/*
 * Schedules, offers and runs hospital emergencies. NextEmergency walks the campaign's planned
 * emergencies by index and draws a due date. OnEndDay turns a due entry into an Emergency, and
 * Offer places it as the hospital's Current offer. Answer accepts or declines that offer, and Tick
 * declines it once OfferExpires passes. Accepting starts a helicopter that spawns the patients and
 * a watch timer; Resolve ends the emergency when the watch runs out or PatientDone has counted
 * every victim, writes an EmergencyReport and advances the plan, while with several hospitals
 * player 0's state holds the schedule and each free hospital gets its own copy of the offer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Disasters;

/// <summary>
/// An emergency offered to or accepted by a hospital: a number of patients with one
/// disease, the bonus paid per cured patient and the share that has to be cured.
/// </summary>
public sealed class Emergency
{
    internal Emergency(string diseaseId, int victims, int bonus, int percentage)
    {
        DiseaseId = diseaseId;
        Victims = victims;
        Bonus = bonus;
        Percentage = percentage;
    }

    public string DiseaseId { get; }
    public int Victims { get; }
    public int Bonus { get; }
    public int Percentage { get; }
    /// <summary>
    /// Cured and Killed are counted by PatientDone; once their sum reaches Victims, the emergency
    /// is resolved.
    /// </summary>
    public int Cured { get; internal set; }
    public int Killed { get; internal set; }
    /// <summary>
    /// Filled by SpawnPatient as each patient arrives, so that Resolve can reach the patients still
    /// in the hospital.
    /// </summary>
    public List<int> PatientIds { get; } = [];
    public bool IsAccepted { get; internal set; }
    /// <summary>
    /// Absolute simulation tick, set by Offer. OthersOffered also uses it to recognise the copies
    /// of one shared offer.
    /// </summary>
    public long OfferExpires { get; internal set; }
    /// <summary>
    /// WatchTimer counts the watch segments left and WatchTickTimer the ticks left in the current
    /// segment; Tick drives both.
    /// </summary>
    public int WatchTimer { get; internal set; }
    public int WatchTickTimer { get; internal set; }

    internal void Write(SimWriter writer)
    {
        writer.WriteString(DiseaseId);
        writer.WriteInt32(Victims);
        writer.WriteInt32(Bonus);
        writer.WriteInt32(Percentage);
        writer.WriteInt32(Cured);
        writer.WriteInt32(Killed);
        writer.WriteBool(IsAccepted);
        writer.WriteInt64(OfferExpires);
        writer.WriteInt32(WatchTimer);
        writer.WriteInt32(WatchTickTimer);
        // The patient ids come last, prefixed by their count, because Read fills the list only
        // after validating the disease.
        writer.WriteInt32(PatientIds.Count);
        foreach (int id in PatientIds)
        {
            writer.WriteInt32(id);
        }
    }

    internal static Emergency Read(SimReader reader)
    {
        // Constructor arguments and then initializers are evaluated left to right, so these reads
        // follow the order Write used.
        var result = new Emergency(
            reader.ReadString(256), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32())
        {
            Cured = reader.ReadInt32(),
            Killed = reader.ReadInt32(),
            IsAccepted = reader.ReadBool(),
            OfferExpires = reader.ReadInt64(),
            WatchTimer = reader.ReadInt32(),
            WatchTickTimer = reader.ReadInt32()
        };
        // A save whose disease id is not in the catalog is rejected here, because Offer and
        // SpawnPatient look the id up later.
        if (DiseaseCatalog.Find(result.DiseaseId) is null)
        {
            throw new InvalidDataException($"Unknown emergency disease '{result.DiseaseId}'.");
        }
        int count = reader.ReadCount(1024);
        for (int index = 0; index < count; index++)
        {
            result.PatientIds.Add(reader.ReadInt32());
        }
        return result;
    }
}

/// <summary>
/// Persisted emergency state of one hospital.
/// </summary>
public sealed class HospitalEmergencies
{
    public const int WatchDays = 50;
    /// <summary>
    /// Each segment lasts WatchTickRate + 1 ticks (see Tick), so a whole watch takes 13 × 193 =
    /// 2509 ticks plus one more to resolve.
    /// </summary>
    public const int WatchSegments = 13;
    public const int OfferDays = 16;
    public const int WatchTickRate = 192;

    /// <summary>
    /// After acceptance the helicopter phase counts up by one per tick from -250, so it lands after
    /// 310 ticks at phase 60.
    /// </summary>
    public const int HelicopterStart = -250;
    public const int HelicopterLanded = 60;
    public const int ReportDays = 25;

    /// <summary>
    /// Index of the next planned entry that NextEmergency will consider.
    /// </summary>
    public int NextNumber { get; internal set; }
    /// <summary>
    /// Month counted from the start of the game, beginning at 1, so 13 is the first month of year
    /// two; 0 means nothing is scheduled.
    /// </summary>
    public int NextMonth { get; internal set; }
    public int NextDay { get; internal set; }
    /// <summary>
    /// Index of the planned entry that is due at NextMonth/NextDay; -1 means none.
    /// </summary>
    public int NextIndex { get; internal set; } = -1;
    public Emergency? Current { get; internal set; }

    /// <summary>
    /// Null while no helicopter is flying.
    /// </summary>
    public int? HelicopterPhase { get; internal set; }
    public int HelicopterSpawned { get; internal set; }
    public int HelicopterVictims { get; internal set; }
    public string HelicopterDisease { get; internal set; } = string.Empty;
    public EmergencyReport? Report { get; internal set; }

    /// <summary>
    /// Field order here must match Read exactly. The helicopter phase is written even when absent,
    /// as Read reads it.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(NextNumber);
        writer.WriteInt32(NextMonth);
        writer.WriteInt32(NextDay);
        writer.WriteInt32(NextIndex);
        writer.WriteBool(Current is not null);
        Current?.Write(writer);
        writer.WriteBool(HelicopterPhase is not null);
        // Writing 0 for an absent phase keeps the record the same length, because Read always
        // reads this value.
        writer.WriteInt32(HelicopterPhase ?? 0);
        writer.WriteInt32(HelicopterSpawned);
        writer.WriteInt32(HelicopterVictims);
        writer.WriteString(HelicopterDisease);
        writer.WriteBool(Report is not null);
        if (Report is { } report)
        {
            writer.WriteInt32(report.Rescued);
            writer.WriteInt32(report.Total);
            writer.WriteInt32(report.MaxBonus);
            writer.WriteInt32(report.Earned);
            writer.WriteInt64(report.Expires);
        }
    }

    internal static HospitalEmergencies Read(SimReader reader)
    {
        var result = new HospitalEmergencies
        {
            NextNumber = reader.ReadInt32(),
            NextMonth = reader.ReadInt32(),
            NextDay = reader.ReadInt32(),
            NextIndex = reader.ReadInt32(),
            Current = reader.ReadBool() ? Emergency.Read(reader) : null
        };
        bool hasPhase = reader.ReadBool();
        int phase = reader.ReadInt32();
        result.HelicopterPhase = hasPhase ? phase : null;
        result.HelicopterSpawned = reader.ReadInt32();
        result.HelicopterVictims = reader.ReadInt32();
        result.HelicopterDisease = reader.ReadString(256);
        // Saves older than version 80 carry no report; version 0 is read like a current save.
        if (reader.Version >= 80 || reader.Version == 0)
        {
            if (reader.ReadBool())
            {
                result.Report = new EmergencyReport(
                    reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
                    reader.ReadInt32(), reader.ReadInt64());
            }
        }
        return result;
    }
}

/// <summary>
/// Planned and random emergencies and the helicopter that brings their patients.
/// </summary>
public static class Emergencies
{
    public const int SuccessReputationPercent = 2;
    public const int FailureReputationPercent = -4;
    private const int RandomBonus = 1000;
    private const int RandomPercentage = 75;

    internal static void Start(Simulation simulation, Hospital hospital) =>
        NextEmergency(simulation, hospital);

    /// <summary>
    /// Advances the plan to the next entry whose drawn date still lies ahead, or clears the
    /// schedule when no entry is left.
    /// </summary>
    internal static void NextEmergency(Simulation simulation, Hospital hospital)
    {
        HospitalEmergencies state = hospital.Emergencies;
        IReadOnlyList<PlannedEmergency> planned = simulation.Rules.Emergencies;
        while (true)
        {
            int number = state.NextNumber;
            // A single missing index is stepped over; two consecutive gaps end the plan.
            if (Find(planned, number) is null && Find(planned, number + 1) is not null)
            {
                state.NextNumber = ++number;
            }
            PlannedEmergency? next = Find(planned, number);
            if (next is null)
            {
                // NextMonth 0 makes OnEndDay and OnCalendarSkipped ignore the schedule.
                state.NextMonth = 0;
                state.NextIndex = -1;
                return;
            }
            state.NextIndex = number;
            state.NextNumber++;
            // On false the entry's window has passed or its drawn date is already behind, so the
            // loop moves on to the next index.
            if (ComputeNextDates(simulation, state, next.Value))
            {
                return;
            }
        }
    }

    internal static void OnCalendarSkipped(
        Simulation simulation, Hospital hospital, long previous, long now)
    {
        HospitalEmergencies state = hospital.Emergencies;
        if (state.NextMonth <= 0)
        {
            return;
        }
        // Converts the game month to year and calendar month; for example NextMonth 14 gives year
        // 2, month 2, at hour 0 of NextDay.
        long due = new GameDate(1 + (state.NextMonth - 1) / 12, 1 + (state.NextMonth - 1) % 12,
            state.NextDay, 0).ToHours();
        // The calendar jumped over the due time, so that planned emergency is dropped and the next
        // one is scheduled.
        if (due < now && previous < due)
        {
            NextEmergency(simulation, hospital);
        }
    }

    internal static void OnEndDay(Simulation simulation, Hospital hospital)
    {
        // In a shared game only player 0's state keeps the schedule.
        if (IsShared(simulation) && hospital.Player != 0)
        {
            return;
        }
        HospitalEmergencies state = hospital.Emergencies;
        GameDate date = simulation.Date;
        if (state.NextMonth <= 0
            || (date.MonthOfGame, date.Day).CompareTo((state.NextMonth, state.NextDay)) < 0)
        {
            return;
        }
        // While busy the due date stays reached, so the check repeats at the end of each later
        // day.
        if (IsShared(simulation) ? simulation.Hospitals.All(IsBusy) : IsBusy(hospital))
        {
            return;
        }
        var available = simulation.Rules.Diseases.AvailableDiseases().ToList();
        Emergency? emergency = null;
        if (Find(simulation.Rules.Emergencies, state.NextIndex) is { } planned)
        {
            // The planned Illness is matched against the expertise id of the diseases currently
            // available; the first match is used.
            DiseaseDefinition? disease = available.FirstOrDefault(
                entry => entry.ExpertiseId == planned.Illness);
            if (disease is not null)
            {
                emergency = new Emergency(disease.Id,
                    simulation.Random.NextInclusive(planned.Min, Math.Max(planned.Min, planned.Max)),
                    planned.Bonus, planned.PercWin);
            }
        }
        if (emergency is null)
        {
            NextEmergency(simulation, hospital);
            return;
        }
        if (IsShared(simulation))
        {
            bool offered = false;
            foreach (Hospital other in simulation.Hospitals)
            {
                // Each hospital gets its own instance so counters and patient lists stay separate.
                // All copies are stamped with the same tick, so their OfferExpires values match
                // for OthersOffered.
                if (!IsBusy(other) && Offer(simulation, other, Copy(emergency)))
                {
                    offered = true;
                }
            }
            // When at least one copy was offered, the plan advances in Answer instead.
            if (!offered)
            {
                NextEmergency(simulation, hospital);
            }
            return;
        }
        if (!Offer(simulation, hospital, emergency))
        {
            NextEmergency(simulation, hospital);
        }
    }

    /// <summary>
    /// A hospital is busy when it is closed or vacant, already holds an emergency or a report, or
    /// has a pending VIP invitation, epidemic fax or active cover-up.
    /// </summary>
    internal static bool IsBusy(Hospital hospital) =>
        !hospital.IsOpen || hospital.IsVacant || hospital.Emergencies.Current is not null
        || hospital.Emergencies.Report is not null || hospital.Vips.IsInvitationPending
        || hospital.Epidemics.IsFaxPending
        || hospital.Epidemics.Current is { IsCoverUpActive: true };

    internal static bool IsShared(Simulation simulation) => simulation.Hospitals.Count > 1;

    /// <summary>
    /// Only the offer's terms are copied; counters, patients and timers start at their defaults.
    /// </summary>
    private static Emergency Copy(Emergency emergency) =>
        new(emergency.DiseaseId, emergency.Victims, emergency.Bonus, emergency.Percentage);

    /// <summary>
    /// The other copies offered with one expiry, in clinic order.
    /// </summary>
    private static IEnumerable<Hospital> OthersOffered(
        Simulation simulation, int player, Emergency emergency) =>
        simulation.Hospitals.Where(other => other.Player != player
            && other.Emergencies.Current is { IsAccepted: false } current
            && current.DiseaseId == emergency.DiseaseId
            && current.OfferExpires == emergency.OfferExpires);

    /// <summary>
    /// Fails unless the clinic has a usable landing tile, at least one reception desk and the
    /// disease discovered. On success it replaces any Current emergency.
    /// </summary>
    private static bool Offer(Simulation simulation, Hospital hospital, Emergency emergency)
    {
        if (HeliportSpawnTile(simulation, hospital.Player) is null
            || !ReceptionDesks.OfHospital(simulation, hospital.Player, true).Any()
            || !hospital.CaseOf(DiseaseCatalog.Find(emergency.DiseaseId)!,
                simulation.Rules.Diseases).Discovered)
        {
            return false;
        }
        // The offer stays open for 800 ticks.
        emergency.OfferExpires = simulation.Tick + 800L;
        hospital.Emergencies.Current = emergency;
        return true;
    }

    /// <summary>
    /// Offers a random emergency with one of the available diseases, unless one is
    /// already accepted.
    /// </summary>
    internal static bool CreateRandom(Simulation simulation, Hospital hospital)
    {
        var available = simulation.Rules.Diseases.AvailableDiseases().ToList();
        Emergency? current = hospital.Emergencies.Current;
        // A pending offer that has not been accepted can be replaced by the random one.
        if ((current is not null && current.IsAccepted) || available.Count == 0)
        {
            return false;
        }
        DiseaseDefinition disease = available[simulation.Random.Next(available.Count)];
        // Always at least 2 victims; for example an EmergencyNumber of 5 draws from 2 to 5, and 0
        // or 1 always gives 2.
        int victims = simulation.Random.NextInclusive(2,
            Math.Max(disease.EmergencyNumber, 2));
        return Offer(simulation, hospital,
            new Emergency(disease.Id, victims, RandomBonus, RandomPercentage));
    }

    internal static void Answer(Simulation simulation, int player, bool accept)
    {
        // Ignores invalid players and hospitals without a pending offer.
        if (player < 0 || player >= simulation.Hospitals.Count
            || simulation.Hospitals[player].Emergencies.Current is not { IsAccepted: false })
        {
            return;
        }
        Hospital hospital = simulation.Hospitals[player];
        HospitalEmergencies state = hospital.Emergencies;
        if (IsShared(simulation))
        {
            // The other copies are collected before any state changes, because accepting clears
            // them.
            List<Hospital> others = OthersOffered(
                simulation, player, state.Current!).ToList();
            if (accept)
            {
                foreach (Hospital other in others)
                {
                    other.Emergencies.Current = null;
                }
            }
            else
            {
                state.Current = null;
            }
            // The plan advances on accept, or on a decline when no other copy is still pending.
            // Otherwise it waits for the remaining hospitals to answer.
            if (accept || others.Count == 0)
            {
                NextEmergency(simulation, simulation.Hospitals[0]);
            }
            if (!accept)
            {
                return;
            }
        }
        else if (!accept)
        {
            state.Current = null;
            NextEmergency(simulation, hospital);
            return;
        }
        Emergency accepted = state.Current!;
        accepted.IsAccepted = true;
        // The watch starts at segment 12 and counts down to -1, so WatchSegments segments elapse.
        accepted.WatchTimer = HospitalEmergencies.WatchSegments - 1;
        accepted.WatchTickTimer = HospitalEmergencies.WatchTickRate;
        // Starts the helicopter flight that TickHelicopter advances each tick.
        state.HelicopterPhase = HospitalEmergencies.HelicopterStart;
        state.HelicopterSpawned = 0;
        state.HelicopterVictims = accepted.Victims;
        state.HelicopterDisease = accepted.DiseaseId;
    }

    /// <summary>
    /// The watch and the deadlines, once a frame.
    /// </summary>
    internal static void Tick(Simulation simulation, Hospital hospital)
    {
        HospitalEmergencies state = hospital.Emergencies;
        // The report is dropped once its expiry tick is reached, which frees the hospital for
        // IsBusy.
        if (state.Report is { } report && simulation.Tick >= report.Expires)
        {
            state.Report = null;
        }
        TickHelicopter(simulation, hospital, state);
        Emergency? emergency = state.Current;
        if (emergency is null)
        {
            return;
        }
        if (!emergency.IsAccepted)
        {
            // An unanswered offer counts as declined when it expires.
            if (simulation.Tick >= emergency.OfferExpires)
            {
                Answer(simulation, hospital.Player, accept: false);
            }
            return;
        }
        // Trace: after 192 decrements the tick timer is 0, and the next tick resets it and lowers
        // WatchTimer. After the reset that takes WatchTimer to -1, the following tick resolves.
        if (emergency.WatchTickTimer == 0 && emergency.WatchTimer >= 0)
        {
            emergency.WatchTickTimer = HospitalEmergencies.WatchTickRate;
            emergency.WatchTimer--;
            return;
        }
        if (emergency.WatchTimer == -1)
        {
            Resolve(simulation, hospital);
            return;
        }
        emergency.WatchTickTimer--;
    }

    internal static void PatientDone(Simulation simulation, Hospital hospital, bool cured)
    {
        Emergency? emergency = hospital.Emergencies.Current;
        if (emergency is null || !emergency.IsAccepted)
        {
            return;
        }
        if (cured)
        {
            emergency.Cured++;
        }
        else
        {
            emergency.Killed++;
        }
        // Resolves early as soon as every victim has either been cured or died.
        if (emergency.Killed + emergency.Cured >= emergency.Victims)
        {
            Resolve(simulation, hospital);
        }
    }

    /// <summary>
    /// Ends an emergency: the remaining patients die unless cured or leaving, the
    /// reputation changes and - if enough were rescued - the bonus is paid.
    /// </summary>
    private static void Resolve(Simulation simulation, Hospital hospital)
    {
        // Ends an emergency whether the watch ran out or every victim was counted.
        HospitalEmergencies state = hospital.Emergencies;
        if (state.Current is not { } emergency)
        {
            return;
        }
        // Current is cleared first, so PatientDone and Tick ignore this emergency from now on.
        state.Current = null;
        foreach (int id in emergency.PatientIds)
        {
            // Patients already despawning or no longer found are skipped.
            if (simulation.FindEntity(id) is Humanoid { IsDespawning: false } patient
                && patient.Behaviour is PatientBehaviour behaviour)
            {
                behaviour.SetToDieUnlessCuredOrLeaving();
            }
        }
        hospital.EmergenciesThisYear++;
        hospital.EmergencyVictimsThisYear += emergency.Victims;
        hospital.EmergencySavedThisYear += emergency.Cured;
        // Integer form of Cured/Victims ≥ Percentage%; for example 8 victims at 75% need Cured ×
        // 100 ≥ 600, that is 6 cured.
        bool success = emergency.Cured * 100 >= emergency.Percentage * emergency.Victims;
        int earned = success ? emergency.Bonus * emergency.Cured : 0;
        // MaxBonus is what curing every victim would have paid. The report is kept for 1250 ticks.
        state.Report = new EmergencyReport(emergency.Cured, emergency.Victims,
            emergency.Bonus * emergency.Victims, earned,
            simulation.Tick + 1250L);
        if (success)
        {
            hospital.NetMission.Happened(NetCriterion.Emergency);
            hospital.ChangeReputationPercent(SuccessReputationPercent);
            if (earned != 0)
            {
                hospital.Receive(simulation.Hours, earned, TransactionKind.EmergencyBonus, string.Empty);
            }
        }
        else
        {
            // The loss scales with the patients not cured; for example 8 victims with 5 cured
            // gives -4 × 3 = -12.
            hospital.ChangeReputationPercent(
                FailureReputationPercent * (emergency.Victims - emergency.Cured));
        }
        // In a shared game the plan already advanced when the offer was accepted.
        if (!IsShared(simulation))
        {
            NextEmergency(simulation, hospital);
        }
    }

    /// <summary>
    /// Before landing the phase only counts up. Once landed, a patient spawns every 25 ticks until
    /// HelicopterVictims are out, and the helicopter leaves at phase 147.
    /// </summary>
    private static void TickHelicopter(Simulation simulation, Hospital hospital, HospitalEmergencies state)
    {
        if (state.HelicopterPhase is not { } phase)
        {
            return;
        }
        if (phase == HospitalEmergencies.HelicopterLanded)
        {
            // Reached once, on the tick of landing, so the spawn count starts from zero.
            state.HelicopterSpawned = 0;
        }
        else if (phase == HospitalEmergencies.HelicopterLanded + 25
            && state.HelicopterSpawned < state.HelicopterVictims)
        {
            // Setting the phase back to 60 means it becomes 61 below, so the next spawn comes 25
            // ticks later at 85 again.
            SpawnPatient(simulation, hospital, state);
            phase = HospitalEmergencies.HelicopterLanded;
        }
        else if (phase == HospitalEmergencies.HelicopterLanded + 87)
        {
            state.HelicopterPhase = null;
            return;
        }
        state.HelicopterPhase = phase + 1;
    }

    private static void SpawnPatient(
        Simulation simulation, Hospital hospital, HospitalEmergencies state)
    {
        // Counted before the checks, so a failed spawn still uses up a victim and the spawn loop
        // always ends.
        state.HelicopterSpawned++;
        DiseaseDefinition? disease = DiseaseCatalog.Find(state.HelicopterDisease);
        if (disease is null || HeliportSpawnTile(simulation, hospital.Player) is not { } tile)
        {
            return;
        }
        int health = simulation.Random.Triangular(200, 1000);
        var humanoid = simulation.AddEntity(
            id => Humanoid.CreatePatient(id, tile, simulation.Random, disease.Look, hospital.Player));
        var behaviour = new PatientBehaviour { Health = health };
        behaviour.SetDisease(disease, PatientCare.ChooseInsuranceCompany(simulation), simulation.Rules.Needs);
        behaviour.Wallet = PatientCare.NewPatientMoney(simulation);
        humanoid.Behaviour = behaviour;
        hospital.Visitors++;
        hospital.VisitorsThisYear++;
        // Current may already be null if the emergency was resolved while patients were still
        // arriving.
        hospital.Emergencies.Current?.PatientIds.Add(humanoid.Id);
        // The running spawn count is passed as the patient's ordinal within the emergency.
        behaviour.StartEmergency(simulation, humanoid, state.HelicopterSpawned);
    }

    /// <summary>
    /// The helicopter's landing tile, one row above the heliport of the clinic
    /// that owns it.
    /// </summary>
    public static TilePosition? HeliportSpawnTile(Simulation simulation, int player)
    {
        LevelMap map = simulation.Map;
        if (player < 0 || player >= map.PlayerCount)
        {
            return null;
        }
        TilePosition heliport = map.GetHeliportTile(player);
        // There is no landing tile when the heliport lies outside the map, on the top row or on an
        // impassable tile.
        return !map.Contains(heliport.X, heliport.Y) || heliport.Y < 1
            || !map[heliport.X, heliport.Y].Has(TileFlags.Passable)
            ? null
            : heliport with { Y = heliport.Y - 1 };
    }

    /// <summary>
    /// Draws a month within the entry's window, clamped to the current month, then a day. It
    /// returns true only when the drawn date lies ahead.
    /// </summary>
    private static bool ComputeNextDates(
        Simulation simulation, HospitalEmergencies state, PlannedEmergency emergency)
    {
        GameDate date = simulation.Date;
        int startMonth = Math.Max(emergency.StartMonth, date.MonthOfGame);
        // The entry's window has already ended.
        if (emergency.EndMonth < startMonth)
        {
            return false;
        }
        int month = simulation.Random.NextInclusive(startMonth, emergency.EndMonth);
        state.NextMonth = month;
        // When the drawn month is the current one, days before today's day of month are left out.
        int firstDay = month == date.MonthOfGame ? date.Day : 1;
        // The upper bound is the length of the calendar month the game month falls in.
        state.NextDay = simulation.Random.NextInclusive(
            firstDay, GameDate.DaysIn(1 + (month - 1) % 12));
        // Today's date counts only at hour 0; for example at hour 3 of day 10, drawing day 10
        // returns false and the entry is skipped.
        return month > date.MonthOfGame
            || (month == date.MonthOfGame
                && (state.NextDay > date.Day || (state.NextDay == date.Day && date.Hour == 0)));
    }

    /// <summary>
    /// Linear search by the entry's Index, not by list position; null when absent.
    /// </summary>
    private static PlannedEmergency? Find(
        IReadOnlyList<PlannedEmergency> planned, int index)
    {
        foreach (PlannedEmergency entry in planned)
        {
            if (entry.Index == index)
            {
                return entry;
            }
        }
        return null;
    }
}

/// <summary>
/// The outcome of an emergency: how many of those brought in were rescued of how
/// many, the bonus that could have been paid, what was earned and when the report
/// expires.
/// </summary>
public readonly record struct EmergencyReport(int Rescued, int Total, int MaxBonus, int Earned, long Expires);
