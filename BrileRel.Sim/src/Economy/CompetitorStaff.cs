using BrileRel.Sim.Staff;

namespace BrileRel.Sim.Economy;

  /// One line of the AI rival's register: a staff member a hire action
  /// brought on, with the skill and wage it was taken on at.
  public readonly record struct CompetitorStaff(StaffClass Class, int Skill, int Wage);
