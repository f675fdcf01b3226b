using System;

namespace BrileRel.Sim.Economy;

  /// One game's AI opponent: the personality a hospital picks at game start.
  public readonly record struct CompetitorPersonality(int Skill, int StaffLevels, int Speed, int Comfort, int GuessAt)
  {
    /// The personality used when none was chosen.
    public static CompetitorPersonality Default { get; } = new(3, 5, 50, 5, 75);

    /// <summary>
    /// Skill is floored at 1 with no upper cap, and Speed never drops to 0; the other three are
    /// clamped to their listed ranges.
    /// </summary>
    internal CompetitorPersonality Held() => new(Math.Max(1, Skill), Math.Clamp(StaffLevels, 0, 9),
      Math.Clamp(Speed, 1, 100), Math.Clamp(Comfort, 0, 9), Math.Clamp(GuessAt, 0, 100));
  }
