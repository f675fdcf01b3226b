namespace BrileRel.Sim.Research;

/// <summary>A single research target: an object or a drug.</summary>
public readonly record struct ResearchTarget(ResearchTargetKind Kind, string Id)
{
    /// <summary>
    /// IsNone checks only Kind, so the Id of None is never consulted.
    /// </summary>
    public static ResearchTarget None => new(ResearchTargetKind.None, string.Empty);
    public static ResearchTarget Object(string id) => new(ResearchTargetKind.Object, id);
    public static ResearchTarget Drug(string id) => new(ResearchTargetKind.Drug, id);
    public bool IsNone => Kind == ResearchTargetKind.None;
}

/// <summary>Progress accumulated on one object's research.</summary>
public sealed class ObjectResearch
{
    public int Points { get; internal set; }
    public int StartStrength { get; internal set; }
    public int Cost { get; internal set; }
    public bool Discovered { get; internal set; }
    public int Improvements { get; internal set; }
}

/// <summary>One allocatable portion of a department's research output.</summary>
public sealed class ResearchArea
{
    /// <summary>
    /// Every area starts with no target.
    /// </summary>
    public ResearchTarget Current { get; internal set; } = ResearchTarget.None;
    public int Share { get; internal set; }
}
