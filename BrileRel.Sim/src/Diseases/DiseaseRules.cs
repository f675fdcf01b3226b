using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Diseases;

/// <summary>
/// A level's disease settings: per expertise id (47 slots) the start price, whether the disease is
/// known from the start and its greatest diagnosis difficulty; which visual (14) and non-visual (20)
/// diseases occur and from which month; how long visual diseases are held back; and what a new
/// drug starts at.
/// </summary>
public sealed class DiseaseRules
{
    private const int ExpertiseSlots = 47;
    private const int VisualSlots = 14;
    private const int NonVisualSlots = 20;

    private readonly int[] _startPrice;
    private readonly bool[] _known;
    private readonly int[] _maxDiagDiff;
    private readonly int[] _visuals;
    private readonly int[] _nonVisuals;
    private readonly int[] _visualsAvailable;
    private readonly int[] _nonVisualsAvailable;
    private readonly int _holdVisualMonths;
    private readonly int _holdVisualPeepCount;

    /// <param name="startPrice">The price of each expertise id's cure or diagnosis.</param>
    /// <param name="known">Whether each expertise id's disease is in the casebook from the start.</param>
    /// <param name="maxDiagDiff">The greatest diagnosis difficulty of each expertise id.</param>
    /// <param name="visuals">Nonzero for each visual disease that occurs.</param>
    /// <param name="nonVisuals">Nonzero for each non-visual disease that occurs.</param>
    /// <param name="visualsAvailable">The month of the game from which each visual disease arrives.</param>
    /// <param name="nonVisualsAvailable">The month of the game from which each non-visual disease arrives.</param>
    /// <param name="holdVisualMonths">For how many months of the game no new patient has a visual disease.</param>
    /// <param name="holdVisualPeepCount">How many visitors the hospital must have had before a new patient has a visual disease.</param>
    /// <param name="startRating">The effectiveness a drug starts with.</param>
    /// <param name="startCost">What a drug costs at the start.</param>
    public DiseaseRules(IReadOnlyList<int> startPrice, IReadOnlyList<bool> known, IReadOnlyList<int> maxDiagDiff,
        IReadOnlyList<int> visuals, IReadOnlyList<int> nonVisuals, IReadOnlyList<int> visualsAvailable,
        IReadOnlyList<int> nonVisualsAvailable, int holdVisualMonths, int holdVisualPeepCount, int startRating,
        int startCost)
    {
        // Copied, so later changes to the caller's arrays do not reach these rules.
        _startPrice = [.. startPrice];
        _known = [.. known];
        _maxDiagDiff = [.. maxDiagDiff];
        _visuals = [.. visuals];
        _nonVisuals = [.. nonVisuals];
        _visualsAvailable = [.. visualsAvailable];
        _nonVisualsAvailable = [.. nonVisualsAvailable];
        _holdVisualMonths = holdVisualMonths;
        _holdVisualPeepCount = holdVisualPeepCount;
        DrugStartRating = startRating;
        DrugStartCost = startCost;
    }

    /// <summary>
    /// The rules of a level that gives none: every disease occurs from the start at the catalogue's
    /// price, none is known, none is hard to diagnose, and drugs start at 100 and 100.
    /// </summary>
    public static DiseaseRules Default { get; } = CreateDefault();

    /// <summary>The effectiveness a drug starts with.</summary>
    public int DrugStartRating { get; }

    /// <summary>What a drug costs at the start.</summary>
    public int DrugStartCost { get; }

    /// <summary>The start price of an expertise id's cure or diagnosis.</summary>
    public int StartPrice(int expertiseId) => _startPrice[expertiseId];

    /// <summary>What curing (or, for a pseudo disease, carrying out) a disease is worth.</summary>
    public int CurePrice(DiseaseDefinition disease) => StartPrice(disease.ExpertiseId);

    /// <summary>Whether an expertise id's disease is in the casebook from the start.</summary>
    public bool IsKnown(int expertiseId) => _known[expertiseId];

    /// <summary>The greatest diagnosis difficulty of an expertise id; below 1 means none.</summary>
    public int MaxDiagDiff(int expertiseId) => _maxDiagDiff[expertiseId];

    /// <summary>Whether a disease occurs in the level; pseudo diseases have neither table and never do.</summary>
    public DiseaseFrequency Frequency(DiseaseDefinition disease) =>
        disease.VisualsId is int visual ? Occurs(_visuals[visual])
        : disease.NonVisualsId is int nonVisual ? Occurs(_nonVisuals[nonVisual])
        : DiseaseFrequency.None;

    /// <summary>The diseases that occur in the level, in catalogue order.</summary>
    public IEnumerable<DiseaseDefinition> AvailableDiseases() =>
        DiseaseCatalog.All.Where(disease => Frequency(disease) != DiseaseFrequency.None);

    /// <summary>
    /// Whether a new patient arriving in <paramref name="monthOfGame"/> may have the disease: not one
    /// kept for emergencies, and its month has come. A visual disease is also held back for the
    /// first months of the game and until the hospital has had enough visitors.
    /// </summary>
    public bool IsUsableForNewPatient(DiseaseDefinition disease, int monthOfGame, int visitors)
    {
        if (disease.OnlyEmergency || Frequency(disease) == DiseaseFrequency.None)
            return false;
        if (disease.VisualsId is int visual)
            return monthOfGame >= _visualsAvailable[visual]
                && monthOfGame > _holdVisualMonths && visitors >= _holdVisualPeepCount;
        return monthOfGame >= _nonVisualsAvailable[disease.NonVisualsId!.Value];
    }

    /// <summary>Writes the tables and figures in the order <see cref="Read"/> takes them.</summary>
    internal void Write(SimWriter writer)
    {
        foreach (int price in _startPrice) writer.WriteInt32(price);
        foreach (bool known in _known) writer.WriteBool(known);
        foreach (int difficulty in _maxDiagDiff) writer.WriteInt32(difficulty);
        foreach (int value in _visuals) writer.WriteInt32(value);
        foreach (int value in _nonVisuals) writer.WriteInt32(value);
        foreach (int month in _visualsAvailable) writer.WriteInt32(month);
        foreach (int month in _nonVisualsAvailable) writer.WriteInt32(month);
        writer.WriteInt32(_holdVisualMonths);
        writer.WriteInt32(_holdVisualPeepCount);
        writer.WriteInt32(DrugStartRating);
        writer.WriteInt32(DrugStartCost);
    }

    internal static DiseaseRules Read(SimReader reader)
    {
        int[] Ints(int count) => [.. Enumerable.Range(0, count).Select(_ => reader.ReadInt32())];
        // The reads run left to right, in the order Write puts the tables down.
        return new DiseaseRules(Ints(ExpertiseSlots),
            [.. Enumerable.Range(0, ExpertiseSlots).Select(_ => reader.ReadBool())],
            Ints(ExpertiseSlots), Ints(VisualSlots), Ints(NonVisualSlots), Ints(VisualSlots), Ints(NonVisualSlots),
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
    }

    private static DiseaseFrequency Occurs(int value) => value != 0 ? DiseaseFrequency.Occurs : DiseaseFrequency.None;

    private static DiseaseRules CreateDefault()
    {
        var startPrice = new int[ExpertiseSlots];
        foreach (DiseaseDefinition disease in DiseaseCatalog.All)
            startPrice[disease.ExpertiseId] = disease.CurePrice;
        return new DiseaseRules(startPrice, new bool[ExpertiseSlots], new int[ExpertiseSlots],
            Enumerable.Repeat(1, VisualSlots).ToArray(), Enumerable.Repeat(1, NonVisualSlots).ToArray(),
            new int[VisualSlots], new int[NonVisualSlots], 0, 0, 100, 100);
    }
}
