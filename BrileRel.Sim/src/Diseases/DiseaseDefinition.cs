namespace BrileRel.Sim.Diseases;

/// <summary>
/// Disease metadata aligned with LIFAC <c>ListDiseases[]</c> and <c>BALANCE.CD2</c>.
/// </summary>
public sealed class DiseaseDefinition(string id, int expertiseId, int curePrice)
{
    /// <summary>
    /// Stable identifier.
    /// </summary>
    public string Id { get; } = id;

    /// <summary>
    /// Expertise index in LIFAC <c>BALANCE.CD2</c>.
    /// </summary>
    public int ExpertiseId { get; } = expertiseId;

    /// <summary>
    /// Cure fee paid to the hospital, in pounds.
    /// </summary>
    public int CurePrice { get; } = curePrice;

    /// <summary>
    /// Row in multiimg <c>GeneralGraph.AGD</c> region 12 for visual-altered patients.
    /// </summary>
    public int? VisualsId { get; init; }

    /// <summary>
    /// Row in multiimg <c>GeneralGraph.AGD</c> region 12 for non-visual patients.
    /// </summary>
    public int? NonVisualsId { get; init; }

    /// <summary>
    /// Whether this entry is a laboratory diagnostic rather than a treatable patient condition.
    /// </summary>
    public bool IsPseudo { get; init; }

    /// <summary>
    /// Whether this disease only appears in emergency cases.
    /// </summary>
    public bool OnlyEmergency { get; init; }

    /// <summary>
    /// Baseline emergency demand weight.
    /// </summary>
    public int EmergencyNumber { get; init; }

    /// <summary>
    /// Whether sufferers require extra toilet use.
    /// </summary>
    public bool MoreLooUse { get; init; }

    /// <summary>
    /// Whether the ailment spreads to neighbouring patients; never true for special diseases.
    /// </summary>
    public bool IsContagious
    {
        // The mask is applied on read, so the order of initialisers does not matter: setting
        // IsSpecial before or after IsContagious still reports false for a special disease.
        get => _isContagious && !IsSpecial;
        // Stores the raw flag; reading it back can give false even though true was set.
        init => _isContagious = value;
    }

    /// <summary>
    /// Raw value behind IsContagious, read only through the IsSpecial mask.
    /// </summary>
    private readonly bool _isContagious;

    /// <summary>
    /// Whether this disease uses special walkabout graphics.
    /// </summary>
    public bool IsSpecial { get; init; }

    /// <summary>
    /// Walkabout presentation used when special graphics apply.
    /// </summary>
    public PatientLook Look { get; init; }

    /// <summary>
    /// Room types that may host diagnosis, using the same IDs as <c>RoomTypeCatalog</c>.
    /// </summary>
    public IReadOnlyList<string> DiagnosisRooms { get; init; } = [];

    /// <summary>
    /// Room types that may host treatment, using the same IDs as <c>RoomTypeCatalog</c>.
    /// </summary>
    public IReadOnlyList<string> TreatmentRooms { get; init; } = [];
}
