using BrileRel.Sim.Diseases;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.People;

/// <summary>
/// Links a staff member finishing a treatment with the patient's state:
/// disease or treatment complete, or another room. This, with diagnosis, death,
/// health, payment and outcome reporting, is what keeps a patient from sitting
/// in a room and never leaving.
/// </summary>
public static class PatientCare
{
    /// <summary>Diagnosis progress of a fully diagnosed patient.</summary>
    public const int FullDiagnosis = 1000;

    /// <summary>
    /// Importance points a patient who has been fully diagnosed gives towards
    /// rating reputation.
    /// </summary>
    public const int FullDiagnosisPoints = 1;

    /// <summary>Importance points given towards rating reputation for a cure.</summary>
    public const int CurePoints = 1;

    /// <summary>Importance points given towards rating reputation for a death.</summary>
    public const int DeathPoints = -1;

    /// <summary>A patient's health when they arrive.</summary>
    public const int FullHealth = 1000;

    /// <summary>Health a patient loses each time a room turns them away.</summary>
    public const int WrongRoomHealthLoss = 5;

    /// <summary>
    /// The disease a new patient arriving at the main entrance has: one
    /// available disease drawn at random, or, when that one cannot be used for
    /// a new patient this month, one drawn from those that can. Null when
    /// there is none.
    /// Pascal: patient_make.
    /// </summary>
    public static DiseaseDefinition? NewPatientDisease(
        Simulation simulation, Hospital hospital)
    {
        DiseaseRules rules = simulation.Rules.Diseases;
        List<DiseaseDefinition> available = rules.AvailableDiseases().ToList();
        if (available.Count == 0)
        {
            return null;
        }

        int month = simulation.Date.MonthOfGame;
        DiseaseDefinition picked = available[simulation.Random.Next(available.Count)];
        // When the first draw is usable it is kept, and only one random number is used. Otherwise
        // a second draw is made among the usable diseases only.
        if (rules.IsUsableForNewPatient(picked, month, hospital.Visitors))
        {
            return picked;
        }

        List<DiseaseDefinition> usable = available
            .Where(d => rules.IsUsableForNewPatient(d, month, hospital.Visitors))
            .ToList();
        return usable.Count == 0
            ? null
            : usable[simulation.Random.Next(usable.Count)];
    }

    /// <summary>
    /// 1 in how many patients have insurance (scan_people_lib.insured_one_in):
    /// one in three up to level 2, one in ten on level 3, and one in five
    /// otherwise.
    /// </summary>
    public static int InsuredOneIn(int? levelNumber) => levelNumber switch
    {
        <= 2 => 3,
        3 => 10,
        _ => 5
    };

    /// <summary>
    /// Which insurer a new patient has, or 0 for none (scan_people_lib).
    /// </summary>
    internal static int ChooseInsuranceCompany(Simulation simulation)
    {
        SimRandom random = simulation.Random;
        // Next(n) is 0 one time in n. A null level number falls to the default, 1 in 5.
        if (random.Next(InsuredOneIn(simulation.Rules.LevelNumber)) != 0)
        {
            return 0;
        }

        // Insurers are numbered 1 to 3, matching the range InsurerOf reads from Insurers.
        return random.NextInclusive(1, 3);
    }

    /// <summary>How much money a new patient brings (scan_people_lib).</summary>
    internal static int NewPatientMoney(Simulation simulation) =>
        PatientBehaviour.MinWallet + simulation.MoneyRandom.Next(PatientBehaviour.WalletRange);

    /// <summary>
    /// Whether a patient will pay a treatment's price, fixing it as the price
    /// the patient pays when they agree (scan_people_lib.patient_agrees_to_pay).
    /// </summary>
    internal static bool AgreesToPay(
        Simulation simulation, Humanoid humanoid, PatientBehaviour patient, DiseaseDefinition disease)
    {
        // The patient's hospital is looked up by the player who owns them.
        Hospital hospital = simulation.Hospitals[humanoid.HospitalPlayer];
        DiseaseRules rules = simulation.Rules.Diseases;
        int price = hospital.TreatmentPrice(disease, rules);
        bool agrees = Agrees(
            simulation.Random,
            price,
            hospital.ExpectedPrice(disease, rules),
            patient.Wallet,
            InsurerOf(hospital, patient));
        // A refusal leaves any earlier PayAmount as it was.
        if (agrees)
        {
            patient.PayAmount = price;
        }

        return agrees;
    }

    /// <summary>
    /// The pure agreement test of scan_people_lib.patient_agrees_to_pay. An
    /// insured patient (insurer > 0) adds the insurer's markup to the expected
    /// price; a cash patient (insurer 0) whose wallet does not cover the price
    /// expects nothing. The price is acceptable when it is no more than the
    /// expected price, or, after a random draw of up to half the price, when
    /// it is no more than the expected price plus that draw.
    /// </summary>
    public static bool Agrees(SimRandom random, int price, int expected, int wallet, int insurer)
    {
        long scaled = expected;
        if (insurer > 0)
        {
            // The arithmetic is done in long, and the division truncates. For example, expected
            // 100 with a 15 percent insurer markup gives 115.
            scaled += scaled * Hospital.InsurerPriceBonus(insurer) / 100L;
        }
        else if (wallet < price)
        {
            scaled = 0L;
        }

        // The draw is 0 to price / 2 inclusive, and the + 1 keeps the bound positive when the
        // price is 0 or 1. With price 100 and expected 80, the first test fails and the patient
        // agrees only on a draw of 20 to 50. A cash patient who cannot afford the price has scaled
        // 0, so they agree only when the price is 0.
        return price <= scaled || price <= scaled + random.Next(price / 2 + 1);
    }

    private static int InsurerOf(Hospital hospital, PatientBehaviour patient)
    {
        int insurance = patient.InsuranceCompany;
        // A company number outside 1 to 3 is priced as if the patient had no insurer.
        if (insurance < 1 || insurance > 3)
        {
            return 0;
        }

        return hospital.Insurers[patient.InsuranceCompany - 1];
    }

    /// <summary>
    /// <paramref name="room"/> has finished a treatment on <paramref name="patient"/>
    /// (Pascal: room_dealt_with, patient_next_job and patient_next_room rolled
    /// into one). This is what puts a patient in the right direction next.
    /// </summary>
    internal static void DealtWith(
        Simulation simulation, Room room, Humanoid humanoid, PatientBehaviour patient)
    {
        // Skill is gained for every finished treatment, including the GP's and those that send the
        // patient home.
        GainProcedureSkill(simulation, room);
        // The GP is handled before the disease check, because GpDealtWith makes its own checks.
        if (string.Equals(room.RoomType, "gp", StringComparison.Ordinal))
        {
            GpDealtWith(simulation, room, humanoid, patient);
            return;
        }

        DiseaseDefinition? disease = patient.Disease;
        if (disease is null)
        {
            // A patient with no disease has no rooms to visit.
            patient.SetNextGoHome();
            return;
        }

        if (!patient.IsDiagnosed)
        {
            CompleteDiagnosticStep(simulation, room, humanoid, patient, disease);
            // The charge comes before the GP price check, so the room is paid for even when the
            // patient then goes home. An agreement sets PayAmount for the GP visit that follows.
            ReceiveMoneyForTreatment(simulation, humanoid, patient, room.RoomType);
            // Without a "diag_gp" entry the patient goes to the GP with no price check.
            if (DiseaseCatalog.Find("diag_gp") is { } gp
                && !AgreesToPay(simulation, humanoid, patient, gp))
            {
                // The patient's hospital charged too much for a GP visit.
                NotCured(simulation, humanoid, patient, ReputationChange.OverPriced);
                patient.SetNextGoHome();
                return;
            }

            patient.SetNextGp();
            return;
        }

        // Cured in the end if they have been seen in all the rooms they need to
        // visit (Pascal: visited_room_count counting up to need_to_visit_room_count).
        patient.CureRoomsVisited++;
        // The counter is raised before the comparison. With three treatment rooms, the third visit
        // reaches 3 and goes on to the cure. With none, the first visit does.
        if (patient.CureRoomsVisited < disease.TreatmentRooms.Count)
        {
            // More treatment rooms to visit; no visit from the GP needed.
            patient.SetNextTreatment();
            return;
        }

        TreatDisease(simulation, room, humanoid, patient, disease);
    }

    /// <summary>
    /// The final treatment room of the patient's disease: they are cured or
    /// counted as not cured; the pharmacy draws against the cure effectiveness
    /// and pays for the drugs (Pascal: try_cure_disease and curebydoc_proc).
    /// </summary>
    internal static void TreatDisease(
        Simulation simulation, Room room, Humanoid humanoid, PatientBehaviour patient, DiseaseDefinition disease)
    {
        Hospital hospital = simulation.Hospitals[humanoid.HospitalPlayer];
        DiseaseCase diseaseCase = hospital.CaseOf(disease, simulation.Rules.Diseases);
        ReceiveMoneyForTreatment(simulation, humanoid, patient, room.RoomType);

        bool pharmacy = string.Equals(room.RoomType, "pharmacy", StringComparison.Ordinal);
        bool cured;
        // Wrong guesses, special diseases, emergencies and rooms other than the pharmacy use the
        // full loss.
        int injuryLoss = FullHealth;
        if (pharmacy)
        {
            // A wrong guess is never cured (Pascal: curebydoc_proc).
            cured = !patient.IsWrongGuess
                && simulation.Random.Triangular(0, 99) < diseaseCase.CureEffectiveness;
            if (!patient.IsWrongGuess && !disease.IsSpecial && patient.EmergencyIndex == 0)
            {
                // Cure effectiveness 80 gives a loss of 200. Every other failure keeps the full
                // 1000, which kills a patient at or below full health unless PendingHealthChange
                // already holds a gain.
                injuryLoss = FullHealth - 10 * diseaseCase.CureEffectiveness;
            }

            // The drugs are paid for whether or not the cure works.
            hospital.PayForDrug(
                simulation.Hours, diseaseCase, simulation.Random.NextInclusive(1, 5));
        }
        else
        {
            // Other treatment rooms cure without the effectiveness draw.
            cured = !patient.IsWrongGuess;
        }

        if (cured)
        {
            CountForReputation(simulation, humanoid, patient, CurePoints);
            hospital.Cured++;
            hospital.CuredThisYear++;
            diseaseCase.Recoveries++;
            patient.Cure();
            patient.AddToTreatmentHistory(new TreatmentHistoryEntry(TreatmentHistoryKind.Cured, string.Empty));
            patient.SetNextGoHome();
        }
        else
        {
            // A failed treatment may kill them.
            patient.PendingHealthChange -= injuryLoss;
            // Health that would fall below 1 once the pending change is applied counts as death.
            if (patient.Health + patient.PendingHealthChange < 1)
            {
                RecordDeath(simulation, humanoid, patient);
                patient.SetNextDie();
            }
            else
            {
                // Back to the GP to start the treatment rooms again.
                patient.CureRoomsVisited = 0;
                patient.SetNextGp();
                // Returning here skips the emergency report, since the patient is not finished
                // yet.
                return;
            }
        }

        // This is reached only on a cure or a death, and after Cure(), so IsCured reports the
        // outcome.
        if (patient.EmergencyIndex > 0)
        {
            Disasters.Emergencies.PatientDone(simulation, hospital, patient.IsCured);
        }
    }

    /// <summary>
    /// What the GP does with a finished patient: charge them if they have not
    /// paid yet, speed the diagnosis up or set it, or send them for treatment
    /// (Pascal: vis_gp)
    /// </summary>
    internal static void GpDealtWith(
        Simulation simulation, Room room, Humanoid humanoid, PatientBehaviour patient)
    {
        DiseaseDefinition? disease = patient.Disease;
        if (disease is null || patient.IsCured)
        {
            // Not registered, or they went home somewhere else.
            patient.SetNextGoHome();
            return;
        }

        if (patient.IsDiagnosed)
        {
            if (AgreesToPay(simulation, humanoid, patient, disease))
            {
                patient.SetNextTreatment();
            }
            else
            {
                NotCured(simulation, humanoid, patient, ReputationChange.OverPriced);
                patient.SetNextGoHome();
            }

            return;
        }

        ReceiveMoneyForTreatment(simulation, humanoid, patient, room.RoomType);
        CompleteDiagnosticStep(simulation, room, humanoid, patient, disease);
        if (patient.DiagnosisProgress >= FullDiagnosis)
        {
            // The patient is marked diagnosed first, so the next charge is for the disease rather
            // than for a room.
            SetDiagnosed(simulation, humanoid, patient, disease);
            if (AgreesToPay(simulation, humanoid, patient, disease))
            {
                // Cured, subject to the correct rooms being found (Pascal's label next_t).
                patient.SetNextTreatment();
            }
            else
            {
                NotCured(simulation, humanoid, patient, ReputationChange.OverPriced);
                patient.SetNextGoHome();
            }
        }
        else
        {
            // Not enough information, so send them around a room for diagnosis.
            IReadOnlyList<string> rooms = patient.AvailableDiagnosisRooms;
            if (rooms.Count == 0)
            {
                // No diagnosis room available at all (Pascal: label diagnosis_done).
                patient.SetNextDiagnosis(-1);
                return;
            }

            int index = simulation.Random.Next(rooms.Count);
            DiseaseDefinition? nextRoom = DiseaseCatalog.Find("diag_" + rooms[index]);
            // A room with no diagnosis entry is visited without a price check.
            if (nextRoom is null || AgreesToPay(simulation, humanoid, patient, nextRoom))
            {
                patient.SetNextDiagnosis(index);
            }
            else
            {
                NotCured(simulation, humanoid, patient, ReputationChange.OverPriced);
                patient.SetNextGoHome();
            }
        }
    }

    /// <summary>
    /// The patient dies: counted against the hospital's statistics and its
    /// reputation (Pascal: try_cure_disease's Result = False branch).
    /// </summary>
    internal static void RecordDeath(Simulation simulation, Humanoid humanoid, PatientBehaviour patient)
    {
        Hospital hospital = simulation.Hospitals[humanoid.HospitalPlayer];
        DiseaseDefinition? disease = patient.Disease;
        if (disease is not null)
        {
            hospital.CaseOf(disease, simulation.Rules.Diseases).Fatalities++;
        }

        hospital.Deaths++;
        hospital.DeathsThisYear++;
        CountForReputation(simulation, humanoid, patient, DeathPoints);
    }

    /// <summary>
    /// Adds the patient's contribution to the hospital's importance points
    /// (Pascal: add_cured_count). Only the first call for a patient counts
    /// them as a patient too.
    /// </summary>
    internal static void CountForReputation(
        Simulation simulation, Humanoid humanoid, PatientBehaviour patient, int points)
    {
        Hospital hospital = simulation.Hospitals[humanoid.HospitalPlayer];
        DiseaseCase? diseaseCase = patient.Disease is { } disease
            ? hospital.CaseOf(disease, simulation.Rules.Diseases)
            : null;
        // Only the first call for a patient counts them as a patient. Later calls add only their
        // points.
        bool countDiagnosis = !patient.IsCountedInReputation;
        patient.IsCountedInReputation = true;
        hospital.CountPatient(diseaseCase, countDiagnosis, points);
    }

    /// <summary>
    /// Sets how far along the diagnosis has got, crediting the full
    /// diagnosis's worth of reputation the first time it is complete.
    /// </summary>
    internal static void SetDiagnosisProgress(
        Simulation simulation, Humanoid humanoid, PatientBehaviour patient, int progress)
    {
        int previous = patient.DiagnosisProgress;
        patient.DiagnosisProgress = progress;
        // Points are credited only when the progress crosses FullDiagnosis upwards. Staying at or
        // above it credits nothing.
        if (previous < FullDiagnosis && progress >= FullDiagnosis)
        {
            CountForReputation(simulation, humanoid, patient, FullDiagnosisPoints);
        }
    }

    /// <summary>The hospital's diagnosis/treatment level policies.</summary>
    internal static HospitalPolicies Policies(Simulation simulation, Humanoid humanoid) =>
        simulation.Hospitals[humanoid.HospitalPlayer].Policies;

    /// <summary>
    /// The patient cannot be cured - their wrong diagnosis was found out, they
    /// could not afford the treatment, or it is not available
    /// (Pascal: patient_not_cured).
    /// </summary>
    internal static void NotCured(
        Simulation simulation, Humanoid humanoid, PatientBehaviour patient, ReputationChange reason)
    {
        DiseaseDefinition? disease = patient.Disease;
        if (disease is null)
        {
            return;
        }

        Hospital hospital = simulation.Hospitals[humanoid.HospitalPlayer];
        hospital.UpdateNotCuredCounts(reason, hospital.CaseOf(disease, simulation.Rules.Diseases));
        // Zero points still registers the patient in the counts if they have not been registered
        // yet.
        CountForReputation(simulation, humanoid, patient, 0);
        if (patient.EmergencyIndex > 0)
        {
            Disasters.Emergencies.PatientDone(simulation, hospital, false);
        }
    }

    /// <summary>
    /// Marks the patient as diagnosed: their history, the discovery of the
    /// disease, and what follows from a first discovery.
    /// </summary>
    internal static void SetDiagnosed(
        Simulation simulation, Humanoid humanoid, PatientBehaviour patient, DiseaseDefinition disease)
    {
        patient.IsDiagnosed = true;
        patient.AddToTreatmentHistory(new TreatmentHistoryEntry(TreatmentHistoryKind.Diagnosis, disease.Id));
        Hospital hospital = simulation.Hospitals[humanoid.HospitalPlayer];
        DiseaseCase diseaseCase = hospital.CaseOf(disease, simulation.Rules.Diseases);
        if (!diseaseCase.Discovered)
        {
            diseaseCase.Discovered = true;
            hospital.AdviseDiscoverDisease(simulation, disease.Id);
            hospital.Research.OnDiseaseDiscovered(simulation, hospital);
        }
    }

    /// <summary>Whether the patient's disease is known about (Pascal: is_discovered_disease).</summary>
    internal static bool IsDiscovered(
        Simulation simulation, Humanoid humanoid, DiseaseDefinition disease) =>
        simulation.Hospitals[humanoid.HospitalPlayer]
            .CaseOf(disease, simulation.Rules.Diseases).Discovered;

    /// <summary>
    /// Charges the patient for a treatment or diagnosis room. The amount
    /// charged is the price agreed through <see cref="AgreesToPay"/> if there
    /// is one, otherwise the hospital's price; a cash patient whose wallet
    /// does not cover it pays nothing. Nothing is charged in free build
    /// (Pascal: receive_money_for_treatment).
    /// </summary>
    internal static void ReceiveMoneyForTreatment(
        Simulation simulation, Humanoid humanoid, PatientBehaviour patient, string roomType)
    {
        if (simulation.Rules.FreeBuild)
        {
            return;
        }

        // Until diagnosis the charge is for the room's own diagnosis entry, for example "diag_gp"
        // at the GP. After diagnosis it is for the disease.
        DiseaseDefinition? disease = DiseaseCatalog.Find(
            patient.IsDiagnosed ? patient.DiseaseId : "diag_" + roomType);
        if (disease is null)
        {
            return;
        }

        Hospital hospital = simulation.Hospitals[humanoid.HospitalPlayer];
        DiseaseRules rules = simulation.Rules.Diseases;
        // An agreed price is used for one charge only. It is cleared before the wallet check, so a
        // cash patient who cannot pay still loses it and gives nothing.
        int amount = patient.PayAmount > 0
            ? patient.PayAmount
            : hospital.TreatmentPrice(disease, rules);
        DiseaseCase diseaseCase = hospital.CaseOf(disease, rules);
        patient.PayAmount = 0;
        // Insured patients' wallets are never touched. The full amount is booked against their
        // insurer.
        if (patient.InsuranceCompany == 0)
        {
            if (patient.Wallet < amount)
            {
                return;
            }

            patient.Wallet -= amount;
        }

        hospital.ReceiveForTreatment(
            simulation.Hours, diseaseCase, amount, patient.InsuranceCompany);
        simulation.ShowFloatingDollarSign(humanoid, amount, patient.InsuranceCompany != 0);
    }

    /// <summary>
    /// Works out the difficulty of the patient's diagnosis (once), and has
    /// <paramref name="room"/> complete its step of the diagnosis, reading the
    /// staff member's expertise and skill and the patient's condition
    /// (Pascal: complete_diagnostic_step).
    /// </summary>
    private static void CompleteDiagnosticStep(
        Simulation simulation, Room room, Humanoid humanoid, PatientBehaviour patient, DiseaseDefinition disease)
    {
        // A negative difficulty means it has not been worked out yet. It is drawn once and kept
        // for every later step. A disease with no positive maximum has difficulty 0.
        if (patient.DiagnosisDifficulty < 0)
        {
            int maximum = simulation.Rules.Diseases.MaxDiagDiff(disease.ExpertiseId);
            patient.DiagnosisDifficulty = maximum >= 1
                ? simulation.Random.Triangular(1, maximum)
                : 0;
        }

        bool isGp = string.Equals(room.RoomType, "gp", StringComparison.Ordinal);
        // The GP gets no room bonus. A negative bonus marks a room that is wrong for this disease.
        int expertiseBonus = isGp ? 0 : DiagnosisBonuses.Bonus(disease.Id, room.RoomType);

        Humanoid? staff = room.StaffPresent
            ? simulation.FindEntity(room.StaffId) as Humanoid
            : null;
        // A score of zero or less leaves the progress as it is. Gains are capped at FullDiagnosis.
        int score = DoctorScore(simulation, staff) + expertiseBonus - patient.DiagnosisDifficulty;
        if (score > 0)
        {
            SetDiagnosisProgress(
                simulation,
                humanoid,
                patient,
                Math.Min(patient.DiagnosisProgress + score, FullDiagnosis));
        }

        // A room that is wrong for this disease costs the patient some health.
        if (expertiseBonus < 0)
        {
            patient.PendingHealthChange -= WrongRoomHealthLoss;
        }
    }

    /// <summary>
    /// How well a doctor performs a task: near zero without one
    /// (Pascal: Idoctorscore).
    /// </summary>
    internal static int DoctorScore(Simulation simulation, Humanoid? staff)
    {
        // Without a doctor's profile, only this random term counts. For example, a consultant with
        // skill 50 who is not tired adds 50 + 200 + 100 to it.
        int score = 250 - simulation.Random.Triangular(0, 500);
        if (staff?.Profile is not { } profile)
        {
            return score;
        }

        score += profile.Skill;
        if (profile.IsConsultant)
        {
            score += 200;
        }
        else if (profile.IsJunior)
        {
            score -= 100;
        }

        TirednessRules tiredness = simulation.Rules.Tiredness;
        // Fatigue is turned into whole thousandths, rounding down, before it is compared with the
        // tiredness thresholds. For example, 0.7345 becomes 734.
        int fatigue = (int)decimal.Floor(staff!.Fatigue * 1000);
        if (fatigue >= tiredness.Tired)
        {
            score -= 100;
        }
        else if (fatigue < tiredness.NotTired)
        {
            score += 100;
        }

        return score;
    }

    /// <summary>
    /// A doctor gains a little experience of a treatment each time they have
    /// completed it (Pascal: gain_procedure_skill).
    /// </summary>
    private static void GainProcedureSkill(Simulation simulation, Room room)
    {
        // Only doctors gain procedure skill.
        if (simulation.FindEntity(room.StaffId) is Humanoid { Profile: { Class: StaffClass.Doctor } profile })
        {
            profile.GainProcedureSkill();
        }
    }

    /// <summary>
    /// The patient guesses their own diagnosis, for instance when told what
    /// the disease is - accurate in proportion to how far their diagnosis had
    /// got (Pascal: guess_diagnosis).
    /// </summary>
    internal static void GuessDiagnosis(
        Simulation simulation, Humanoid humanoid, PatientBehaviour patient, DiseaseDefinition disease)
    {
        // This converts progress on the 0 to 1000 scale to a whole percentage, truncated. For
        // example, 999 gives 99.
        int progress = patient.DiagnosisProgress * 100 / FullDiagnosis;
        // Next(100) is 0 to 99, so the guess is wrong when the draw is above the progress
        // percentage. Capping at 99 means a full diagnosis is never wrong. Progress 600 gives 60,
        // which is wrong for draws 61 to 99, so 39 in 100.
        patient.IsWrongGuess = simulation.Random.Next(100) > Math.Min(progress, 99);
        SetDiagnosed(simulation, humanoid, patient, disease);
    }
}
