/*
 * Manages contagious disease outbreaks for each hospital, from the first infection to the
 * inspector's verdict. Infected patients are grouped into Epidemic objects by disease: one shown
 * as Current and others queued in Future until an infected patient is diagnosed. When one is
 * revealed, a fax timer starts. Answering it either pays a fine and vaccinates everyone, or starts
 * a cover-up watch during which marked patients must be vaccinated by nurses. The watch ends with
 * an inspector counting the marked patients still inside, and Verdict plus ApplyOutcome decide the
 * money, reputation and evacuation. Tick must be called per hospital to drive reveal, fax, watch
 * and cleanup; the other entry points react to gameplay events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileRel.Sim;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;

namespace BrileRel.Sim.Disasters;

/// <summary>
/// Epidemic handling - the contagion checks, the spreading, the contagious patient spawning, the inspection, vaccination and how the epidemics behave when
/// disabled.
/// </summary>
public static class Epidemics
{
    /// <summary>
    /// Ticks a revealed epidemic's fax stays open; Reveal adds it to the current tick to get
    /// FaxExpires, and TickFaxAndWatch treats an unanswered fax as a cover-up once that tick is
    /// reached.
    /// </summary>
    public const int FaxHours = 480;
    internal const int SaveVersion = 111;

    public const int WatchSegments = 13;
    public const int CoverUpTicks = 2500;

    /// <summary>
    /// Length of one watch segment: Answer and TickFaxAndWatch reload WatchTickTimer with this
    /// value each time WatchTimer drops by one.
    /// </summary>
    public const int WatchTickRate = 192;

    /// <summary>
    /// Cover-up fine per patient found, as a multiple of the rules' fine; for example 3 found with
    /// a rules fine of 1000 gives 2 * 1000 * 3 = 6000.
    /// </summary>
    public const int CoverUpFineMultiplier = 2;

    /// <summary>
    /// Patients found at or above this count skip InspectionTable and go straight to the evacuation
    /// roll in Verdict.
    /// </summary>
    public const int EvacuationCount = 10;
    /// <summary>
    /// Out of a 0..999 roll, results below this still count as covered up when the inspector finds
    /// EvacuationCount or more; the other 980 outcomes evacuate.
    /// </summary>
    private const int EvacuationSuccess = 20;

    /// <summary>
    /// Passed to ChangeReputationPercent when the epidemic is declared; the negated return value is
    /// kept as ReputationHit.
    /// </summary>
    public const int DeclaredReputationPercent = -2;
    public const int InspectionReputationPercent = -10;

    /// <summary>
    /// Verdict uses the first row whose MaxFound is at least the number found. On a 0..999 roll,
    /// Fine is the width of the covered-up band from 0, and Evacuation is the width of the
    /// plain-fine band after it. Anything from Fine + Evacuation upward also costs reputation.
    /// </summary>
    private static readonly (int MaxFound, int Fine, int Evacuation, int Dispute)[] InspectionTable =
        [(2, 200, 800, 0), (5, 50, 95, 855), (9, 20, 39, 941)];

    /// <summary>
    /// Called when a patient gets contagious, rolls the chance for the disease's expertise and raises an epidemic when the dice allow.
    /// </summary>
    internal static void DetermineIfContagious(Simulation simulation, Hospital hospital, Humanoid humanoid, PatientBehaviour patient)
    {
        // Disabled epidemics never infect anyone, so no Epidemic is created or joined.
        if (hospital.Epidemics.IsDisabled)
        {
            return;
        }
        // Emergency patients are never made contagious.
        if (patient.EmergencyIndex > 0)
        {
            return;
        }
        var disease = patient.Disease;
        if (disease is null || disease.IsSpecial)
        {
            return;
        }
        var epidemic = hospital.Epidemics.Current;
        // While a cover-up is running, new infections are not started.
        if (epidemic is not null && epidemic.IsCoverUp)
        {
            return;
        }
        var rules = simulation.Rules.Epidemics;
        // oneIn is the N in a 1-in-N chance, taken from the disease's expertise.
        int oneIn = rules.ContagiousRate(disease.ExpertiseId);
        if (rules.IsReducedPeriod(simulation.Date.MonthOfGame, hospital.Visitors))
        {
            // In the reduced period oneIn is scaled by a percent; for example 50 with a divisor of
            // 50 gives 25, so 1 in 25. Integer division can bring a small value down to 0, and the
            // check below then rules the roll out.
            oneIn = oneIn * rules.ReduceContagiousDivisorPercent / 100;
        }
        // The roll only hits when it lands on oneIn itself, so the chance is 1 in oneIn. Zero or
        // negative never hits.
        if (oneIn > 0 && simulation.Random.NextInclusive(1, oneIn) == oneIn)
        {
            // Strength is random from 1 to HowContagious, clamped to at least 1. A strength of 1
            // makes the patient infected but unable to pass it on, because Spread requires more
            // than 1.
            patient.ContagiousStrength = simulation.Random.NextInclusive(1, Math.Max(rules.HowContagious, 1));
            AddToEpidemic(simulation, hospital, humanoid, patient);
        }
    }

    /// <summary>
    /// Spreads an infectious patient onto a patient standing next to it in the same room, if the chance allows for it.
    /// </summary>
    internal static void Spread(Simulation simulation, Humanoid humanoid, PatientBehaviour patient)
    {
        // Only an infected, unvaccinated, uncured patient with strength above 1 spreads. A
        // HospitalPlayer outside the hospitals list is also rejected before indexing.
        if (!patient.IsInfected || patient.IsVaccinated || patient.IsCured || patient.ContagiousStrength <= 1 ||
            humanoid.HospitalPlayer < 0 || humanoid.HospitalPlayer >= simulation.Hospitals.Count)
        {
            return;
        }
        var hospital = simulation.Hospitals[humanoid.HospitalPlayer];
        if (hospital.Epidemics.IsDisabled)
        {
            return;
        }
        var epidemic = hospital.Epidemics.Current;
        if (epidemic is not null && epidemic.IsCoverUp)
        {
            return;
        }
        // The patient must belong to one of this hospital's epidemics (Current or queued) and
        // stand on its own building's tiles.
        epidemic = EpidemicOf(hospital, humanoid.Id);
        if (epidemic is null || !IsInHospital(simulation, hospital.Player, humanoid.Tile))
        {
            return;
        }
        // Percent chance per call: half the patient's warmth need plus the rules' spread factor.
        // For example warmth 40 and factor 10 give 30, so rolls 0..29 of 100 pass.
        int spreadChance = PatientNeeds.Warmth(humanoid) / 2 + simulation.Rules.Epidemics.SpreadFactor;
        if (simulation.Random.Next(100) >= spreadChance)
        {
            return;
        }

        var map = simulation.Map;
        int x = humanoid.Tile.X;
        int y = humanoid.Tile.Y;
        int room = map[x, y].RoomId;

        // Candidates are humanoid patients at Manhattan distance 0 or 1 in the same room, of the
        // same hospital, able to catch it and inside the building.
        var targets = new List<(Humanoid Humanoid, PatientBehaviour Patient)>();
        foreach (var otherEntity in simulation.Entities)
        {
            if (otherEntity is not Humanoid other || other.Behaviour is not PatientBehaviour otherPatient ||
                other.IsDespawning || other.Id == humanoid.Id)
            {
                continue;
            }
            int distance = Math.Abs(other.Tile.X - x) + Math.Abs(other.Tile.Y - y);
            if (distance <= 1 && map[other.Tile.X, other.Tile.Y].RoomId == room && other.HospitalPlayer == hospital.Player
                                                                               && CanCatch(otherPatient) && IsInHospital(simulation, hospital.Player, other.Tile))
            {
                targets.Add((other, otherPatient));
            }
        }
        if (targets.Count == 0)
        {
            return;
        }
        var (target, infected) = targets[simulation.Random.Next(targets.Count)];
        // Even after a target is chosen, a second 50% coin flip must pass.
        if (simulation.Random.Next(2) != 0)
        {
            return;
        }
        // The target is switched to the spreader's disease if it had another one, so it belongs in
        // the same epidemic.
        if (infected.DiseaseId != patient.DiseaseId)
        {
            infected.ChangeDisease(patient.Disease);
        }
        // Strength halves at each hop, so chains die out: 5 spreads with 2, and 2 with 1, which
        // can no longer spread.
        infected.ContagiousStrength = patient.ContagiousStrength / 2;
        AddContagiousPatient(epidemic, target, infected);
        // TotalInfections is only raised here, for patient-to-patient spread, not in
        // AddToEpidemic.
        epidemic.TotalInfections++;
    }

    /// <summary>
    /// True for patients that could catch the infection at this moment.
    /// </summary>
    private static bool CanCatch(PatientBehaviour patient)
    {
        // Patients who are diagnosed, already infected, vaccinated, cured, special-disease,
        // emergency, leaving or dying are excluded.
        var disease = patient.Disease;
        var phase = patient.Phase;
        return !patient.IsDiagnosed && !patient.IsInfected && !patient.IsVaccinated && !patient.IsCured &&
               disease is { IsSpecial: false } && patient.EmergencyIndex == 0
               && phase is not PatientPhase.GoingHome and not PatientPhase.Dying && !patient.IsSetToDie;
    }

    /// <summary>
    /// Finds which epidemic lists this patient id, checking Current first and then the queue in
    /// order; returns null when none does.
    /// </summary>
    private static Epidemic? EpidemicOf(Hospital hospital, int patientId)
    {
        var current = hospital.Epidemics.Current;
        if (current is not null && current.InfectedIds.Contains(patientId))
        {
            return current;
        }
        foreach (var future in hospital.Epidemics.Future)
        {
            if (future.InfectedIds.Contains(patientId))
            {
                return future;
            }
        }
        return null;
    }

    /// <summary>
    /// Puts a newly infected patient into the hospital's epidemics - it joins the current disease, a queued one of the same disease, or a brand new
    /// queued epidemic if there's room left.
    /// </summary>
    internal static void AddToEpidemic(Simulation simulation, Hospital hospital, Humanoid humanoid, PatientBehaviour patient)
    {
        var epidemics = hospital.Epidemics;
        var current = epidemics.Current;
        // An infected patient with the same disease as the running, non-cover-up epidemic joins it
        // directly.
        if (current is not null && !current.IsCoverUp && current.DiseaseId == patient.DiseaseId)
        {
            AddContagiousPatient(current, humanoid, patient);
            return;
        }
        // During a cover-up, infections of any other disease are dropped rather than queued.
        if (current is not null && current.IsCoverUp)
        {
            return;
        }
        // Otherwise the first queued epidemic of the same disease takes the patient, so each
        // disease appears in the queue at most once through this path.
        foreach (var future in epidemics.Future)
        {
            if (future.DiseaseId == patient.DiseaseId)
            {
                AddContagiousPatient(future, humanoid, patient);
                return;
            }
        }
        // A new epidemic is only created while the hospital's epidemics.Count is below the rules'
        // ConcurrentLimit; beyond that the infection is not recorded.
        if (epidemics.Count < simulation.Rules.Epidemics.ConcurrentLimit)
        {
            var epidemic = new Epidemic(patient.DiseaseId);
            AddContagiousPatient(epidemic, humanoid, patient);
            // When a new epidemic is created, every non-despawning patient of this hospital inside
            // the building, except those queueing at reception, is flagged as having passed
            // reception.
            MarkPatientsAsPassedReception(simulation, hospital.Player);
            epidemics.Future.Add(epidemic);
        }
    }

    /// <summary>
    /// Ticks all of a hospital's epidemics, reveals the queued ones whose infected patients are diagnosed, ends those that ran out of infected patients
    /// and handles the cover up countdown and marked patients.
    /// </summary>
    internal static void Tick(Simulation simulation, Hospital hospital)
    {
        var epidemics = hospital.Epidemics;
        var current = epidemics.Current;
        if (current is not null)
        {
            // The current epidemic is ticked before the queue, so a Current that ends this tick
            // can be replaced by a queued one in the same pass.
            TickEpidemic(simulation, hospital, current);
        }
        for (int i = 0; i < epidemics.Future.Count; i++)
        {
            var epidemic = epidemics.Future[i];
            // A queued epidemic whose patient list has emptied is dropped without ever being
            // revealed.
            if (epidemic.InfectedIds.Count == 0)
            {
                epidemics.Future.RemoveAt(i);
                continue;
            }
            // Revealing sets Current, and CanBeRevealed requires Current to be null, so at most
            // one queued epidemic is revealed per Tick.
            if (CanBeRevealed(hospital, epidemic))
            {
                epidemics.Current = epidemic;
                Reveal(simulation, hospital, epidemic);
                epidemics.Future.RemoveAt(i);
                continue;
            }
            TickEpidemic(simulation, hospital, epidemic);
        }
    }

    /// <summary>
    /// Answers the epidemic fax - sends the fine and ends the epidemic or starts the cover up.
    /// </summary>
    internal static void Answer(Simulation simulation, int player, bool coverUp)
    {
        if (player < 0 || player >= simulation.Hospitals.Count)
        {
            return;
        }
        var hospital = simulation.Hospitals[player];
        var epidemic = hospital.Epidemics.Current;
        // Only a revealed epidemic still waiting on its fax is answered. Zeroing FaxExpires keeps
        // TickFaxAndWatch from answering it again.
        if (epidemic is not null && epidemic.FaxExpires > 0)
        {
            epidemic.FaxExpires = 0;
            if (!coverUp)
            {
                ResolveDeclaration(simulation, hospital, epidemic);
                return;
            }
            // The watch runs from WatchTimer 12 down through 0, each step taking a reload of
            // WatchTickRate ticks, before FinishCoverUp is reached.
            epidemic.WatchTimer = 12;
            epidemic.WatchTickTimer = WatchTickRate;
            // Pruning runs before IsCoverUp is set, so patients already going home, dying or set
            // to die are dropped now. They are not kept under the looser cover-up rule in
            // CheckPatientsForRemoval.
            CheckPatientsForRemoval(simulation, epidemic);
            epidemic.IsCoverUp = true;
            foreach (int patientId in epidemic.InfectedIds)
            {
                if (simulation.FindEntity(patientId) is Humanoid infectedEntity && infectedEntity.Behaviour is PatientBehaviour patient &&
                    patient.IsInfected && !patient.IsVaccinated && !patient.IsCured)
                {
                    // Only patients still infectious are marked; the inspector counts these marked
                    // patients later.
                    patient.IsCoverUpMarked = true;
                }
            }
        }
    }

    /// <summary>
    /// Called when the inspector arrives at the hospital - he counts the marked patients and judges wether it's a cover up or not.
    /// </summary>
    internal static void InspectorArrived(Simulation simulation, Hospital hospital)
    {
        var epidemic = hospital.Epidemics.Current;
        if (epidemic is null)
        {
            return;
        }
        // Only marked, untreated patients standing in this hospital's building are counted as
        // found.
        int count = CountMarkedInBuilding(simulation, hospital, epidemic);
        DetermineOutcome(simulation, epidemic, count);
        ApplyOutcome(simulation, hospital, epidemic);
    }

    /// <summary>
    /// Spawns a patient with a random contagious disease at the heliport or at one of the map's spawn points.
    /// </summary>
    internal static bool SpawnContagiousPatient(Simulation simulation, Hospital hospital)
    {
        // With epidemics disabled, or with no reception desk, nothing spawns and false is
        // returned.
        if (hospital.Epidemics.IsDisabled || !ReceptionDesks.OfHospital(simulation, hospital.Player, true).Any())
        {
            return false;
        }
        var contagious = simulation.Rules.Diseases.AvailableDiseases().Where(disease => disease.IsContagious).ToList();
        if (contagious.Count == 0)
        {
            return false;
        }
        var disease = contagious[simulation.Random.Next(contagious.Count)];
        TilePosition tile;
        {
            // A heliport tile is used when Emergencies provides one; otherwise a random map spawn
            // point is used, and with none the spawn fails.
            if (Emergencies.HeliportSpawnTile(simulation, hospital.Player) is { } built)
            {
                tile = built;
            }
            else
            {
                var spawns = simulation.Arrivals.SpawnPointsOf(simulation.Map);
                if (spawns.Count == 0)
                {
                    return false;
                }
                tile = spawns[simulation.Random.Next(spawns.Count)];
            }
        }
        int health = simulation.Random.Triangular(200, 1000);
        var humanoid = simulation.AddEntity(id => Humanoid.CreatePatient(id, tile, simulation.Random, disease.Look, hospital.Player));
        var patient = new PatientBehaviour { Health = health };
        patient.SetDisease(disease, PatientCare.ChooseInsuranceCompany(simulation), simulation.Rules.Needs);
        patient.Wallet = PatientCare.NewPatientMoney(simulation);
        humanoid.Behaviour = patient;
        // The arrival counts as a visitor both overall and for the year, like other patients.
        hospital.Visitors++;
        hospital.VisitorsThisYear++;
        // Strength is at least 2 so this seed patient can always spread at least one hop.
        patient.ContagiousStrength = Math.Max(simulation.Rules.Epidemics.HowContagious, 2);
        AddToEpidemic(simulation, hospital, humanoid, patient);
        return true;
    }

    /// <summary>
    /// Toggles the epidemics completely off for this hospital, all of them are canceled when turning them off.
    /// </summary>
    internal static void ToggleDisabled(Simulation simulation, Hospital hospital)
    {
        var epidemics = hospital.Epidemics;
        // Turning epidemics off cancels and forgets every current and queued epidemic first.
        // Turning them back on only flips the flag.
        if (!epidemics.IsDisabled)
        {
            var current = epidemics.Current;
            if (current is not null)
            {
                Cancel(simulation, current);
                epidemics.Current = null;
            }
            foreach (var future in epidemics.Future)
            {
                Cancel(simulation, future);
            }
            epidemics.Future.Clear();
        }
        epidemics.IsDisabled = !epidemics.IsDisabled;
    }

    private static bool CanBeRevealed(Hospital hospital, Epidemic epidemic)
    {
        // A queued epidemic is shown only while the hospital is open, no emergency is running, no
        // epidemic is current, and one of its patients has been diagnosed.
        return hospital.IsOpen && hospital.Emergencies.Current is null && hospital.Epidemics.Current is null && epidemic.IsReadyToReveal;
    }

    /// <summary>
    /// Runs the reveal check and the fax or watch step, then does the patient-level work only if
    /// the epidemic is still Current or queued.
    /// </summary>
    private static void TickEpidemic(Simulation simulation, Hospital hospital, Epidemic epidemic)
    {
        CheckIfReadyToReveal(simulation, epidemic);
        TickFaxAndWatch(simulation, hospital, epidemic);
        // TickFaxAndWatch can end the epidemic through FinishCoverUp and InspectorArrived, which
        // clears Current; the rest is then skipped for an epidemic no longer tracked.
        bool tracked = hospital.Epidemics.Current == epidemic || hospital.Epidemics.Future.Contains(epidemic);
        if (!tracked)
        {
            return;
        }
        MarkedPatientsCallForVaccination(simulation, hospital, epidemic);
        CheckNoMarkedPatients(simulation, hospital, epidemic);
        CheckPatientsForRemoval(simulation, epidemic);
    }

    private static void TickFaxAndWatch(Simulation simulation, Hospital hospital, Epidemic epidemic)
    {
        if (epidemic.FaxExpires > 0)
        {
            // An unanswered fax is treated as choosing the cover-up once its time runs out.
            if (simulation.Tick >= epidemic.FaxExpires)
            {
                Answer(simulation, hospital.Player, true);
            }
            return;
        }
        if (!epidemic.IsWatchRunning)
        {
            return;
        }
        // When the segment counter reaches 0 it is reloaded and WatchTimer drops by one. Each
        // segment therefore lasts WatchTickRate ticks plus the reload tick, 193 in all.
        if (epidemic.WatchTickTimer == 0 && epidemic.WatchTimer >= 0)
        {
            epidemic.WatchTickTimer = WatchTickRate;
            epidemic.WatchTimer--;
            return;
        }
        // After the last segment WatchTimer sits at -1, and the next tick calls the inspector.
        // FinishCoverUp then sets -2, so this branch does not run again.
        if (epidemic.WatchTimer == -1)
        {
            FinishCoverUp(simulation, hospital, epidemic);
            return;
        }
        epidemic.WatchTickTimer--;
    }

    /// <summary>
    /// Marks an infected, unvaccinated patient of this hospital for vaccination. This only happens
    /// while the current epidemic is a cover-up with its watch running, and a patient already
    /// marked is left as is.
    /// </summary>
    internal static void MarkForVaccination(Simulation simulation, int player, int patientId)
    {
        if (player < 0 || player >= simulation.Hospitals.Count)
        {
            return;
        }
        var epidemic = simulation.Hospitals[player].Epidemics.Current;
        if (epidemic is not null && epidemic.IsCoverUp && epidemic.IsWatchRunning)
        {
            if (simulation.FindEntity(patientId) is Humanoid patientEntity && patientEntity.Behaviour is PatientBehaviour patient &&
                patient.IsInfected && !patient.IsVaccinated && !patient.IsMarkedForVaccination && patientEntity.HospitalPlayer == player)
            {
                patient.IsMarkedForVaccination = true;
            }
        }
    }

    /// <summary>
    /// Vaccinates a patient - vaccination stops the infectious state and he can't catch the same disease again.
    /// </summary>
    internal static void Vaccinated(Simulation simulation, Hospital hospital, PatientBehaviour patient)
    {
        patient.IsMarkedForVaccination = false;
        patient.IsVaccinated = true;
        // Each vaccination is paid for from the rules' VaccinationCost and booked against the
        // patient's disease.
        hospital.Spend(simulation.Hours, simulation.Rules.Epidemics.VaccinationCost, TransactionKind.Vaccination, patient.DiseaseId);
    }

    /// <summary>
    /// True when the two humanoids are orthogonal neighbours (Manhattan distance exactly 1) and
    /// both stand on tiles with room id 0, outside any room.
    /// </summary>
    internal static bool AreNextToEachOtherOutside(Simulation simulation, Humanoid nurse, Humanoid patient)
    {
        var map = simulation.Map;
        if (Math.Abs(nurse.Tile.X - patient.Tile.X) + Math.Abs(nurse.Tile.Y - patient.Tile.Y) != 1)
        {
            return false;
        }
        return map[nurse.Tile.X, nurse.Tile.Y].RoomId == 0 && map[patient.Tile.X, patient.Tile.Y].RoomId == 0;
    }

    private static void MarkedPatientsCallForVaccination(Simulation simulation, Hospital hospital, Epidemic epidemic)
    {
        foreach (int id in epidemic.InfectedIds)
        {
            if (simulation.FindEntity(id) is not Humanoid patientEntity || patientEntity.Behaviour is not PatientBehaviour patient ||
                !patient.IsMarkedForVaccination || patientEntity.IsDespawning)
            {
                continue;
            }
            // A patient whose recorded nurse still exists and still targets this patient is left
            // alone. Otherwise the stale assignment is cleared below.
            if (patient.VaccinatingNurseId != 0 && simulation.FindEntity(patient.VaccinatingNurseId) is Humanoid assigned &&
                assigned.Behaviour is NurseBehaviour assignedBehaviour && assignedBehaviour.VaccinatePatientId == id)
            {
                continue;
            }
            patient.VaccinatingNurseId = 0;
            // Only patients that are standing still and outside rooms get a nurse, so the chosen
            // tile stays valid.
            if (!patient.IsStatic(patientEntity))
            {
                continue;
            }
            if (simulation.Map[patientEntity.Tile.X, patientEntity.Tile.Y].RoomId != 0)
            {
                continue;
            }
            var found = FindNurseForVaccination(simulation, hospital, patientEntity);
            if (found is null)
            {
                continue;
            }
            var (nurse, behaviour) = found.Value;
            if (BestVaccinationTile(simulation, nurse, patientEntity) is not { } tile)
            {
                continue;
            }
            patient.VaccinatingNurseId = nurse.Id;
            // The nurse id is stored on the patient first, so the next tick sees the assignment
            // and does not pick another nurse.
            behaviour.StartVaccination(simulation, nurse, patientEntity, tile);
        }
    }

    private static (Humanoid Nurse, NurseBehaviour Behaviour)? FindNurseForVaccination(Simulation simulation, Hospital hospital, Humanoid patient)
    {
        (Humanoid Nurse, NurseBehaviour Behaviour)? best = null;
        int bestDistance = 0;
        foreach (var entity in simulation.Entities)
        {
            // Only free, non-moving, non-despawning nurses employed by this hospital and standing
            // outside rooms are considered.
            if (entity is not Humanoid nurse || nurse.Behaviour is not NurseBehaviour behaviour || !behaviour.IsFree ||
                nurse.IsDespawning || nurse.Employer != hospital.Player || nurse.IsMoving)
            {
                continue;
            }
            if (simulation.Map[nurse.Tile.X, nurse.Tile.Y].RoomId != 0)
            {
                continue;
            }
            // A square box of 5 tiles in each axis limits the search before any pathfinding is
            // done.
            if (Math.Abs(nurse.Tile.X - patient.Tile.X) > 5 || Math.Abs(nurse.Tile.Y - patient.Tile.Y) > 5)
            {
                continue;
            }
            // An unreachable nurse counts as distance 10000, so it can still be chosen when no
            // reachable nurse exists. On equal distances the earlier entity wins.
            int distance = simulation.Pathfinder.FindDistance(simulation.Map, nurse.Tile, patient.Tile) ?? 10000;
            if (best is null || distance < bestDistance)
            {
                best = (nurse, behaviour);
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// The best spot for the nurse to vaccinate the patient from - the use tile of his bench if he's seated on one, otherwise the closest free spot next to him.
    /// </summary>
    private static TilePosition? BestVaccinationTile(Simulation simulation, Humanoid nurse, Humanoid patient)
    {
        if (patient.Behaviour is PatientBehaviour behaviour && behaviour.SeatedBench(simulation) is { } bench)
        {
            // A patient seated on a bench is vaccinated from the bench's use tile, without
            // checking neighbours.
            return RoomVisits.UseTile(simulation, bench);
        }
        var map = simulation.Map;
        int x = patient.Tile.X;
        int y = patient.Tile.Y;
        TilePosition? best = null;
        int bestDistance = 0;
        // Otherwise each of the four orthogonal neighbours is tried. A tile is kept if it is on
        // the map, holds no object, has no live humanoid on it and the nurse can reach it. The one
        // with the shortest path wins.
        foreach (var square in (TilePosition[])[new(x - 1, y), new(x + 1, y), new(x, y - 1), new(x, y + 1)])
        {
            if (!map.Contains(square.X, square.Y) || map[square.X, square.Y].ObjectId != 0 || simulation.Entities.Any(entity =>
                    entity is Humanoid other && !other.IsDespawning && other.Tile == square))
            {
                continue;
            }
            if (simulation.Pathfinder.FindDistance(map, nurse.Tile, square) is not { } distance)
            {
                continue;
            }
            if (best is null || distance < bestDistance)
            {
                best = square;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Both steps go together: the patient's flag and the epidemic's id list.
    /// </summary>
    private static void AddContagiousPatient(Epidemic epidemic, Humanoid humanoid, PatientBehaviour patient)
    {
        patient.IsInfected = true;
        epidemic.InfectedIds.Add(humanoid.Id);
    }

    /// <summary>
    /// How many of the epidemics infected patients are marked and standing inside the hospital right now.
    /// </summary>
    public static int CountMarkedInBuilding(Simulation simulation, Hospital hospital, Epidemic epidemic)
    {
        int count = 0;
        foreach (int id in epidemic.InfectedIds)
        {
            // A patient counts only while marked, not vaccinated or cured, not despawning, not
            // leaving or dying, and inside this hospital's building.
            if (simulation.FindEntity(id) is Humanoid entity && entity.Behaviour is PatientBehaviour patient &&
                patient.IsCoverUpMarked && !patient.IsVaccinated && !patient.IsCured && !entity.IsDespawning &&
                patient.Phase is not PatientPhase.GoingHome and not PatientPhase.Dying && IsInHospital(simulation, hospital.Player, entity.Tile))
            {
                count++;
            }
        }
        return count;
    }

    private static void CheckIfReadyToReveal(Simulation simulation, Epidemic epidemic)
    {
        // Once set, the flag stays on even if the diagnosed patient later leaves the list.
        if (epidemic.IsReadyToReveal)
        {
            return;
        }
        foreach (int id in epidemic.InfectedIds)
        {
            if (simulation.FindEntity(id) is Humanoid entity && entity.Behaviour is PatientBehaviour patient && patient.IsDiagnosed)
            {
                epidemic.IsReadyToReveal = true;
                return;
            }
        }
    }

    private static void Reveal(Simulation simulation, Hospital hospital, Epidemic epidemic)
    {
        epidemic.IsRevealed = true;
        // The declaration fine is charged per infected, uncured patient at reveal time; for
        // example 4 such patients at a rules fine of 1000 give 4000.
        epidemic.DeclareFine = CountInfectedPatients(simulation, epidemic) * simulation.Rules.Epidemics.Fine;
        epidemic.FaxExpires = simulation.Tick + FaxHours;
    }

    private static void ResolveDeclaration(Simulation simulation, Hospital hospital, Epidemic epidemic)
    {
        // Declaring vaccinates every listed patient, so none of them can spread or be counted
        // afterwards.
        ClearAllInfectedPatients(simulation, epidemic);
        hospital.Spend(simulation.Hours, epidemic.DeclareFine, TransactionKind.EpidemicFine, epidemic.DiseaseId);
        // ReputationHit keeps the negated value returned by ChangeReputationPercent.
        epidemic.ReputationHit = -hospital.ChangeReputationPercent(DeclaredReputationPercent);
        epidemic.Outcome = EpidemicOutcome.Declared;
        hospital.Epidemics.LastOutcome = epidemic.Outcome;
        hospital.Epidemics.LastAmount = epidemic.DeclareFine;
        hospital.Epidemics.Current = null;
    }

    private static void FinishCoverUp(Simulation simulation, Hospital hospital, Epidemic epidemic)
    {
        // -2 takes WatchTimer out of the -1 case in TickFaxAndWatch. CheckNoMarkedPatients can
        // also call this while the watch is still running.
        epidemic.WatchTimer = -2;
        // A nonzero InspectorId means an inspector was already sent, so only one is created per
        // epidemic.
        if (epidemic.InspectorId != 0)
        {
            return;
        }
        var spawns = simulation.Arrivals.SpawnPointsOf(simulation.Map);
        if (spawns.Count == 0)
        {
            // With no spawn points the inspection happens at once. -1 keeps InspectorId nonzero
            // for the guard above.
            epidemic.InspectorId = -1;
            InspectorArrived(simulation, hospital);
            return;
        }
        var spawn = spawns[simulation.Random.Next(spawns.Count)];
        var inspector = simulation.AddEntity(id => Humanoid.CreateInspector(id, spawn, hospital.Player));
        inspector.Behaviour = new InspectorBehaviour();
        epidemic.InspectorId = inspector.Id;
    }

    private static void CheckNoMarkedPatients(Simulation simulation, Hospital hospital, Epidemic epidemic)
    {
        // When every marked patient has been vaccinated, cured or has left, the inspector is
        // called early.
        if (epidemic.IsCoverUpActive && CountMarkedInBuilding(simulation, hospital, epidemic) == 0)
        {
            FinishCoverUp(simulation, hospital, epidemic);
        }
    }

    private static void CheckPatientsForRemoval(Simulation simulation, Epidemic epidemic)
    {
        // The loop walks backwards so RemoveAt does not shift entries that are still to be
        // checked.
        for (int i = epidemic.InfectedIds.Count - 1; i >= 0; i--)
        {
            bool remove = true;
            // An id stays when its patient exists, is not despawning (unless walking home), and is
            // not dying. Outside a cover-up, patients going home or set to die are also removed;
            // during one they stay listed.
            if (simulation.FindEntity(epidemic.InfectedIds[i]) is Humanoid entity && entity.Behaviour is PatientBehaviour patient &&
                (!entity.IsDespawning || patient.Phase == PatientPhase.GoingHome) && patient.Phase != PatientPhase.Dying
                && (epidemic.IsCoverUp || patient.Phase is not PatientPhase.GoingHome and not PatientPhase.Dying && !patient.IsSetToDie))
            {
                remove = false;
            }
            if (remove)
            {
                epidemic.InfectedIds.RemoveAt(i);
            }
        }
    }

    public static int CountInfectedPatients(Simulation simulation, Epidemic epidemic)
    {
        int count = 0;
        foreach (int id in epidemic.InfectedIds)
        {
            if (simulation.FindEntity(id) is Humanoid entity && entity.Behaviour is PatientBehaviour patient && patient.IsInfected && !patient.IsCured)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Every listed patient is vaccinated and unmarked, and its nurse link is cleared, whether it
    /// was still infected or not.
    /// </summary>
    private static void ClearAllInfectedPatients(Simulation simulation, Epidemic epidemic)
    {
        foreach (int id in epidemic.InfectedIds)
        {
            if (simulation.FindEntity(id) is Humanoid entity && entity.Behaviour is PatientBehaviour patient)
            {
                patient.IsVaccinated = true;
                patient.IsCoverUpMarked = false;
                patient.VaccinatingNurseId = 0;
            }
        }
    }

    private static void Cancel(Simulation simulation, Epidemic epidemic)
    {
        // A spawned inspector is sent home. With InspectorId 0 or -1 no inspector entity matches,
        // and only the patients are cleared.
        if (simulation.FindEntity(epidemic.InspectorId) is Humanoid inspectorEntity && inspectorEntity.Behaviour is InspectorBehaviour inspector)
        {
            inspector.GoHome(simulation, inspectorEntity);
        }
        ClearAllInfectedPatients(simulation, epidemic);
        epidemic.InfectedIds.Clear();
    }

    /// <summary>
    /// Rolls the outcome of the inspection - the inspector catches out the covered up patients with a chance depending on how many were found.
    /// </summary>
    internal static void DetermineOutcome(Simulation simulation, Epidemic epidemic, int found)
    {
        var rules = simulation.Rules.Epidemics;
        // The cover-up fine grows with the number found and is set before the verdict, but it is
        // only charged on the fined outcomes.
        epidemic.CoverUpFine = CoverUpFineMultiplier * rules.Fine * found;
        epidemic.Outcome = Verdict(simulation.Random, found);
        if (epidemic.Outcome == EpidemicOutcome.CoveredUp)
        {
            // Compensation is drawn between the two rule values in either order, so swapped bounds
            // still give a valid range.
            epidemic.Compensation = simulation.Random.NextInclusive(Math.Min(rules.CompensationLow, rules.CompensationHigh),
                Math.Max(rules.CompensationLow, rules.CompensationHigh));
        }
    }

    internal static EpidemicOutcome Verdict(SimRandom random, int found)
    {
        // Finding nobody always counts as a successful cover-up, without a roll.
        if (found <= 0)
        {
            return EpidemicOutcome.CoveredUp;
        }
        int roll = random.Next(1000);
        if (found >= EvacuationCount)
        {
            return roll >= EvacuationSuccess ? EpidemicOutcome.Evacuated : EpidemicOutcome.CoveredUp;
        }
        // Example with 3 found, which uses row (5, 50, 95): rolls 0..49 are covered up, 50..144
        // fined, and 145..999 fined with reputation. With 1 found, rows 0..199 are covered up and
        // the rest only fined.
        foreach (var (maxFound, fine, evacuation, dispute) in InspectionTable)
        {
            if (found <= maxFound)
            {
                if (roll < fine)
                {
                    return EpidemicOutcome.CoveredUp;
                }
                return roll >= fine + evacuation ? EpidemicOutcome.FinedWithReputation : EpidemicOutcome.Fined;
            }
        }
        return EpidemicOutcome.FinedWithReputation;
    }

    private static void ApplyOutcome(Simulation simulation, Hospital hospital, Epidemic epidemic)
    {
        var epidemics = hospital.Epidemics;
        switch (epidemic.Outcome)
        {
            case EpidemicOutcome.CoveredUp:
                // A successful cover-up pays the hospital the compensation rolled in
                // DetermineOutcome.
                hospital.Receive(simulation.Hours, epidemic.Compensation, TransactionKind.EpidemicCompensation, epidemic.DiseaseId);
                epidemics.LastAmount = epidemic.Compensation;
                break;
            case EpidemicOutcome.Evacuated:
                epidemic.ReputationHit = -hospital.ChangeReputationPercent(InspectionReputationPercent);
                // Evacuation costs reputation and sends every patient of the hospital home, but
                // charges no fine.
                EvacuateHospital(simulation, hospital);
                epidemics.LastAmount = 0;
                break;
            default:
                hospital.Spend(simulation.Hours, epidemic.CoverUpFine, TransactionKind.EpidemicCoverUpFine, epidemic.DiseaseId);
                if (epidemic.Outcome == EpidemicOutcome.FinedWithReputation)
                {
                    epidemic.ReputationHit = -hospital.ChangeReputationPercent(InspectionReputationPercent);
                }
                // On a fine, only the infected patients inside the building are sent home.
                SendInfectedHome(simulation, hospital, epidemic);
                epidemics.LastAmount = epidemic.CoverUpFine;
                break;
        }
        // Every outcome ends by vaccinating the listed patients and clearing Current, so the next
        // queued epidemic can be revealed.
        ClearAllInfectedPatients(simulation, epidemic);
        epidemics.LastOutcome = epidemic.Outcome;
        // The report keeps the disease, outcome and amount, along with the current tick plus 1000.
        epidemics.Report = new EpidemicReport(epidemic.DiseaseId, epidemic.Outcome, epidemics.LastAmount, simulation.Tick + 1000L);
        epidemics.Current = null;
    }

    /// <summary>
    /// Sends all the epidemic's patients home - they leave walking wherever they happen to be inside the hospital.
    /// </summary>
    private static void SendInfectedHome(Simulation simulation, Hospital hospital, Epidemic epidemic)
    {
        foreach (int id in epidemic.InfectedIds)
        {
            if (simulation.FindEntity(id) is Humanoid entity && entity.Behaviour is PatientBehaviour patient && !patient.IsCured && !entity.IsDespawning &&
                IsInHospital(simulation, hospital.Player, entity.Tile))
            {
                patient.Evacuate(simulation, entity);
            }
        }
    }

    /// <summary>
    /// An inspection with evacuation - every patient of the hospital, wherever he happens to be, goes home.
    /// </summary>
    private static void EvacuateHospital(Simulation simulation, Hospital hospital)
    {
        // A copy of the entity list is iterated, so evacuating patients does not walk the live
        // collection.
        foreach (var entity in simulation.Entities.ToList())
        {
            if (entity is Humanoid humanoid && humanoid.Behaviour is PatientBehaviour patient && !humanoid.IsDespawning &&
                humanoid.HospitalPlayer == hospital.Player)
            {
                patient.Evacuate(simulation, humanoid);
            }
        }
    }

    private static void MarkPatientsAsPassedReception(Simulation simulation, int player)
    {
        foreach (var entity in simulation.Entities)
        {
            if (entity is Humanoid humanoid && humanoid.Behaviour is PatientBehaviour patient && !humanoid.IsDespawning &&
                humanoid.HospitalPlayer == player && patient.Phase != PatientPhase.InReceptionQueue && IsInHospital(simulation, player, humanoid.Tile))
            {
                patient.HasPassedReception = true;
            }
        }
    }

    /// <summary>
    /// True when the tile belongs to this hospital's building - on its floor and inside one of its parcels.
    /// </summary>
    internal static bool IsInHospital(Simulation simulation, int player, TilePosition tile)
    {
        var map = simulation.Map;
        if (!map.Contains(tile.X, tile.Y))
        {
            return false;
        }
        var cell = map[tile.X, tile.Y];
        // The tile must lie on the map, be flagged as hospital floor, and be in a valid parcel.
        // Parcel owners are stored as the player index plus one.
        return cell.Has(TileFlags.Hospital) && cell.Parcel < map.ParcelCount && map.GetParcelOwner(cell.Parcel) == player + 1;
    }
}
