using System;
using System.Globalization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.Economy;

/// One action the AI rival took this week, as `Competitor` reports it.
public readonly record struct CompetitorAction(CompetitorActionKind Kind, string Target = "", int Count = 0, Specialism? Ability = null, int Slot = -1, bool FromStart = false)
{
  /// A hire of this staff class through the given ability; the target holds the
  /// class's number.
  public static CompetitorAction HireOf(StaffClass staffClass, Specialism? ability = null)
    => new(CompetitorActionKind.Hire, ((int)staffClass).ToString(CultureInfo.InvariantCulture),
      Ability: ability);

  /// The staff class a hire's target names; anything but 0-3 clamps.
  public StaffClass StaffClass
  {
    get
    {
      // An empty or non-numeric target, such as the default "", fails to parse and reads as class
      // 0.
      var ok = int.TryParse(Target, NumberStyles.Integer,
        CultureInfo.InvariantCulture, out var n);
      // Out-of-range numbers clamp, so "7" reads as class 3 and "-2" as 0.
      return (StaffClass)Math.Clamp(ok ? n : 0, 0, 3);
    }
  }
}
