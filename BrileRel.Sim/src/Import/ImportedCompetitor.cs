namespace BrileRel.Sim.Import;

using System.Collections.Generic;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Staff;

// One competitor's imported state. Everything after `Visitors` is optional;
// `Scenario` is set only for rivals that run their own action loop.
public sealed record ImportedCompetitor(
    string Name,
    int Reputation,
    int Visitors,
    int? VisitorsThisYear = null,
    long? Money = null,
    long? Value = null,
    int? Cured = null,
    int? Deaths = null,
    long? Salary = null,
    int? Tiles = null,
    ImportedCompetitorScenario? Scenario = null);

// A competitor's action-loop scenario: opening state, staff, rooms, bought
// advertising, and the queued and pending actions.
public sealed record ImportedCompetitorScenario(
    bool IsOpen,
    int Position,
    long TicksToAction,
    IReadOnlyList<(StaffClass Class, int Count, int Skill)> Staff,
    long Wages,
    int? PatientsInHospital,
    IReadOnlyList<string> Rooms,
    IReadOnlyList<(string AdvertisingName, int Bought)> Objects,
    IReadOnlyList<CompetitorAction?> Queue,
    CompetitorAction? Pending = null);
