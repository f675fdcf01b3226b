using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui;

/// <summary>
/// The state of the interface the tutorial looks at: which windows are
/// open, what is being hired and what is being built.
/// </summary>
internal sealed record TutorialView
{
    /// <summary>
    /// Being a record with init-only properties, a view is a fixed snapshot. A changed state is a
    /// new instance made with `with`, and two views are equal when every property matches.
    /// </summary>
    public bool CorridorWindowOpen { get; init; }

    /// <summary>Whether the waiting reception desk placement is valid;
    /// null while there is none.</summary>
    public bool? ReceptionDeskValid { get; init; }
    public int ReceptionDesks { get; init; }

    public bool HireWindowOpen { get; init; }
    /// <summary>The category open in the hire window.</summary>
    public StaffClass? HireCategory { get; init; }
    public StaffClass? HiringClass { get; init; }
    /// <summary>
    /// A plain bool, unlike the nullable validity flags, so no pending hire and an invalid hire
    /// both read false.
    /// </summary>
    public bool HiringValid { get; init; }
    public int Receptionists { get; init; }
    public int Doctors { get; init; }

    /// <summary>The build menu is on its room list.</summary>
    public bool RoomListOpen { get; init; }
    public TutorialBuildStage BuildStage { get; init; }
    /// <summary>The room type the placement is set for.</summary>
    public string BuildRoomType { get; init; }
    public TutorialBlueprint Blueprint { get; init; }
    /// <summary>Whether the waiting placement is valid; null while there
    /// is none.</summary>
    public bool? PlacementValid { get; init; }
    /// <summary>How many objects the waiting placement still needs; zero
    /// is a fully equipped placement.</summary>
    public int MissingObjects { get; init; }
    public int ActiveGpOffices { get; init; }

    /// <summary>The Information window is up.</summary>
    public bool InformationWindowOpen { get; init; }
}
