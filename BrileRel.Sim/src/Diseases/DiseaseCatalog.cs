namespace BrileRel.Sim.Diseases;

/// <summary>
/// All diseases exposed by LIFAC <c>ListDiseases[]</c> plus GP/diagnostic pseudo-diseases.
/// </summary>
public static class DiseaseCatalog
{
    /// <summary>
    /// Disease selectable by an awake GP.
    /// </summary>
    public const string GpDiagnosis = "diag_gp";

    /// <summary>
    /// Prefix of the identifiers of laboratory diagnostic pseudo-diseases.
    /// </summary>
    public const string DiagnosisPrefix = "diag_";

    /// <summary>
    /// All catalogued diseases.
    /// </summary>
    public static IReadOnlyList<DiseaseDefinition> All { get; } =
    [
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Alien
        new("alien_dna", 8, 2000) { IsSpecial = true, EmergencyNumber = 16, VisualsId = 6, Look = PatientLook.Alien, OnlyEmergency = true,
            TreatmentRooms = ["dna_fixer"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Baldness
        new("baldness", 10, 950) { IsSpecial = true, Look = PatientLook.Baldness, EmergencyNumber = 18, VisualsId = 8,
            DiagnosisRooms = DiagnosisBonuses.Rooms("baldness"), TreatmentRooms = ["hair_restoration"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Bloaty Head
        new("bloaty_head", 2, 850) { IsSpecial = true, EmergencyNumber = 18, VisualsId = 0, Look = PatientLook.BloatyHead,
            DiagnosisRooms = DiagnosisBonuses.Rooms("bloaty_head"), TreatmentRooms = ["inflation"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Broken Heart
        new("broken_heart", 20, 1900)
        {
            EmergencyNumber = 6,
            NonVisualsId = 4,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("broken_heart"),
            TreatmentRooms = ["ward", "operating_theatre"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Broken Wind
        new("broken_wind", 17, 1300)
        {
            EmergencyNumber = 14,
            NonVisualsId = 1,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("broken_wind"),
            TreatmentRooms = ["pharmacy"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Chronic Nosehair
        new("chronic_nosehair", 25, 800)
        {
            EmergencyNumber = 18,
            NonVisualsId = 9,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("chronic_nosehair"),
            TreatmentRooms = ["pharmacy"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Corrugated Ankles
        new("corrugated_ankles", 24, 800)
        {
            EmergencyNumber = 18,
            NonVisualsId = 8,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("corrugated_ankles"),
            TreatmentRooms = ["pharmacy"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Discrete Itching
        new("discrete_itching", 11, 700)
        {
            EmergencyNumber = 15,
            VisualsId = 9,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("discrete_itching"),
            TreatmentRooms = ["pharmacy"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Fake Blood
        new("fake_blood", 27, 800)
        {
            EmergencyNumber = 18,
            NonVisualsId = 11,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("fake_blood"),
            TreatmentRooms = ["psych"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Fractured Bones
        new("fractured_bones", 9, 450) { IsSpecial = true, Look = PatientLook.FracturedBones, EmergencyNumber = 16, VisualsId = 7,
            DiagnosisRooms = DiagnosisBonuses.Rooms("fractured_bones"), TreatmentRooms = ["fracture_clinic"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Gastric Ejections
        new("gastric_ejections", 28, 650)
        {
            EmergencyNumber = 15,
            NonVisualsId = 12,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("gastric_ejections"),
            TreatmentRooms = ["pharmacy"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Golf Stones
        new("golf_stones", 34, 1600)
        {
            EmergencyNumber = 6,
            NonVisualsId = 18,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("golf_stones"),
            TreatmentRooms = ["ward", "operating_theatre"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Gut Rot
        new("gut_rot", 33, 350)
        {
            EmergencyNumber = 14,
            NonVisualsId = 17,
            MoreLooUse = true,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("gut_rot"),
            TreatmentRooms = ["pharmacy"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Hairyitis
        new("hairyitis", 3, 1150) { IsSpecial = true, Look = PatientLook.Hairyitis, EmergencyNumber = 12, VisualsId = 1,
            DiagnosisRooms = DiagnosisBonuses.Rooms("hairyitis"), TreatmentRooms = ["electrolysis"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Heaped Piles
        new("heaped_piles", 32, 400)
        {
            EmergencyNumber = 14,
            NonVisualsId = 16,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("heaped_piles"),
            TreatmentRooms = ["pharmacy"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Infectious Laughter
        new("infectious_laughter", 23, 1500)
        {
            EmergencyNumber = 18,
            NonVisualsId = 7,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("infectious_laughter"),
            TreatmentRooms = ["psych"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Invisibility
        new("invisibility", 5, 1400) { IsSpecial = true, Look = PatientLook.Invisible, EmergencyNumber = 18, VisualsId = 3,
            DiagnosisRooms = DiagnosisBonuses.Rooms("invisibility"), TreatmentRooms = ["pharmacy"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Iron Lungs
        new("iron_lungs", 30, 1700)
        {
            EmergencyNumber = 5,
            NonVisualsId = 14,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("iron_lungs"),
            TreatmentRooms = ["ward", "operating_theatre"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Jellyitis
        new("jellyitis", 12, 1000) { EmergencyNumber = 12, VisualsId = 10,
            DiagnosisRooms = DiagnosisBonuses.Rooms("jellyitis"), TreatmentRooms = ["jelly_vat"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Kidney Beans
        new("kidney_beans", 19, 1050)
        {
            EmergencyNumber = 5,
            NonVisualsId = 3,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("kidney_beans"),
            TreatmentRooms = ["ward", "operating_theatre"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for King Complex
        new("king_complex", 4, 1600) { IsSpecial = true, Look = PatientLook.Elvis, EmergencyNumber = 18, VisualsId = 2,
            DiagnosisRooms = DiagnosisBonuses.Rooms("king_complex"), TreatmentRooms = ["psych"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Pregnancy
        new("pregnant", 14, 200) { IsSpecial = true, Look = PatientLook.Pregnant, EmergencyNumber = 8, VisualsId = 12,
            DiagnosisRooms = DiagnosisBonuses.Rooms("pregnant"), TreatmentRooms = ["ward", "operating_theatre"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Ruptured Nodules
        new("ruptured_nodules", 21, 1600)
        {
            EmergencyNumber = 6,
            NonVisualsId = 5,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("ruptured_nodules"),
            TreatmentRooms = ["ward", "operating_theatre"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Serious Radiation
        new("serious_radiation", 6, 1800) { EmergencyNumber = 18, VisualsId = 4,
            DiagnosisRooms = DiagnosisBonuses.Rooms("serious_radiation"), TreatmentRooms = ["decontamination"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Slack Tongue
        new("slack_tongue", 7, 900) { IsSpecial = true, Look = PatientLook.SlackTongue, EmergencyNumber = 18, VisualsId = 5,
            DiagnosisRooms = DiagnosisBonuses.Rooms("slack_tongue"), TreatmentRooms = ["slack_tongue"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Sleeping Sickness
        new("sleeping_illness", 13, 750)
        {
            EmergencyNumber = 18,
            VisualsId = 11,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("sleeping_illness"),
            TreatmentRooms = ["pharmacy"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Spare Ribs
        new("spare_ribs", 18, 1100)
        {
            EmergencyNumber = 4,
            NonVisualsId = 2,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("spare_ribs"),
            TreatmentRooms = ["ward", "operating_theatre"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Sweaty Palms
        new("sweaty_palms", 31, 600)
        {
            EmergencyNumber = 14,
            NonVisualsId = 15,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("sweaty_palms"),
            TreatmentRooms = ["psych"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for The Squits
        new("the_squits", 29, 400)
        {
            EmergencyNumber = 18,
            NonVisualsId = 13,
            MoreLooUse = true,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("the_squits"),
            TreatmentRooms = ["pharmacy"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Third Degree Sideburns
        new("third_degree_sideburns", 26, 550)
        {
            EmergencyNumber = 13,
            NonVisualsId = 10,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("third_degree_sideburns"),
            TreatmentRooms = ["psych"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Transparency
        new("transparency", 15, 800) { IsSpecial = true, Look = PatientLook.Transparent, EmergencyNumber = 12, VisualsId = 13,
            DiagnosisRooms = DiagnosisBonuses.Rooms("transparency"), TreatmentRooms = ["pharmacy"] },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for TV Personalities
        new("tv_personalities", 22, 800)
        {
            EmergencyNumber = 14,
            NonVisualsId = 6,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("tv_personalities"),
            TreatmentRooms = ["psych"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Common Cold
        new("uncommon_cold", 16, 300)
        {
            EmergencyNumber = 18,
            NonVisualsId = 0,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("uncommon_cold"),
            TreatmentRooms = ["pharmacy"],
        },
        // Hospital/OpenHosp/Core/BALANCE.CD2; expertise index for Unexpected Swelling
        new("unexpected_swelling", 35, 500)
        {
            EmergencyNumber = 5,
            NonVisualsId = 19,
            IsContagious = true,
            DiagnosisRooms = DiagnosisBonuses.Rooms("unexpected_swelling"),
            TreatmentRooms = ["ward", "operating_theatre"],
        },
        // BALANCE.CD2 expertise indices for pseudo diagnostics
        new("diag_blood_machine", 37, 250) { IsPseudo = true },
        new("diag_cardiogram", 38, 150) { IsPseudo = true },
        new("diag_general_diag", 41, 150) { IsPseudo = true },
        new(GpDiagnosis, 1, 100) { IsPseudo = true },
        new("diag_psych", 43, 200) { IsPseudo = true },
        new("diag_scanner", 36, 300) { IsPseudo = true },
        new("diag_ultrascan", 40, 250) { IsPseudo = true },
        new("diag_ward", 42, 100) { IsPseudo = true },
        new("diag_x_ray", 39, 200) { IsPseudo = true },
    ];

    /// <summary>
    /// Must stay below All: static initialisers run in text order, and if this came first All would
    /// still be null when ToDictionary runs. Identifiers in All must be unique, because
    /// ToDictionary throws on a duplicate key. That failure happens during type initialisation, so
    /// the first use of DiseaseCatalog would fail. The ordinal comparer matches DiagnosisBonuses,
    /// so identifiers are case-sensitive in both places. The values are the same instances held in
    /// All.
    /// </summary>
    private static readonly Dictionary<string, DiseaseDefinition> Lookup = All.ToDictionary(
        disease => disease.Id,
        StringComparer.Ordinal);

    /// <summary>
    /// Look up a disease by identifier.
    /// </summary>
    public static DiseaseDefinition? Find(string id)
    {
        // Returns null for an unknown identifier, including one differing only in case, such as
        // "Baldness". A null identifier throws rather than returning null. Pseudo-diseases are
        // found like any other: Find(GpDiagnosis) returns the entry with expertise index 1, fee
        // 100 and IsPseudo set. Callers that want only treatable conditions must check IsPseudo
        // themselves.
        return Lookup.GetValueOrDefault(id);
    }
}
