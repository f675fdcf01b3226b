namespace BrileRel.Sim.Staff;

/// <summary>
/// Gameplay order for the four hireable staff classes.
/// </summary>
public static class StaffClasses
{
    /// <summary>
    /// Class ids read from saves must be below this count.
    /// </summary>
    public const int Count = 4;

    public static IReadOnlyList<StaffClass> HireOrder { get; } =
    [
        StaffClass.Doctor,
        StaffClass.Nurse,
        StaffClass.Handyman,
        StaffClass.Receptionist
    ];
}
