namespace BrileRel.Sim.Staff;

/// <summary>
/// One row of the monthly staff table. A <c>null</c> value means the quantity is the previous row's
/// (carried forward).
/// </summary>
/// <param name="Month">The month from which this row applies, counting from zero.</param>
/// <param name="Doctors">The number of doctors, if the level changes at this month.</param>
/// <param name="Nurses">The number of nurses, if the level changes at this month.</param>
/// <param name="Handymen">The number of handymen, if the level changes at this month.</param>
/// <param name="Receptionists">The number of receptionists, if the level changes at this month.</param>
/// <param name="ShrkRate">The percentage of allocated junior doctors that become psychiatrists in a month, if the level changes at this month.</param>
/// <param name="SurgRate">The percentage of allocated junior doctors that become surgeons in a month, if the level changes at this month.</param>
/// <param name="RschRate">The percentage of allocated junior doctors that become researchers in a month, if the level changes at this month.</param>
/// <param name="JrRate">The percentage of allocated senior doctors that become junior doctors in a month, if the level changes at this month.</param>
/// <param name="ConsRate">The percentage of allocated senior doctors that become consultants in a month, if the level changes at this month.</param>
public sealed record StaffLevel(
    int Month,
    int? Doctors = null,
    int? Nurses = null,
    int? Handymen = null,
    int? Receptionists = null,
    int? ShrkRate = null,
    int? SurgRate = null,
    int? RschRate = null,
    int? JrRate = null,
    int? ConsRate = null);
