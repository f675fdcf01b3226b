namespace BrileRel.Sim.Staff;

/// <summary>
/// Why a staff member is asking for more money; <see cref="None"/> when nothing is asked.
/// Saved as a byte.
/// </summary>
public enum RaiseReason : byte
{
    None,
    /// <summary>A one-off payment.</summary>
    Payment,
    /// <summary>A one-off payment for being worn out.</summary>
    TiredPayment,
    /// <summary>A lasting rise for being worn out.</summary>
    TiredRise,
    /// <summary>The wage is below the fair wage.</summary>
    Underpaid,
    /// <summary>Another hospital has offered more; paid once.</summary>
    Poached,
    /// <summary>The last request: the member leaves whatever the answer.</summary>
    DefiniteQuit,
}
