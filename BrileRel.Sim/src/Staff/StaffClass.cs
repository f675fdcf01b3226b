namespace BrileRel.Sim.Staff;

/// <summary>
/// The four hireable kinds of staff. Saved as a byte and used as an index (pools, salaries,
/// profession texts), so the values stay 0 to 3 in this order.
/// </summary>
public enum StaffClass : byte
{
    Nurse,
    Doctor,
    Handyman,
    Receptionist,
}
