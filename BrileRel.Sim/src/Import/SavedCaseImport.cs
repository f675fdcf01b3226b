/*
 * Immutable positional records holding imported VIP, emergency, per-disease and object research
 * values, compared by value equality.
 */
using BrileRel.Sim.Economy;
using BrileRel.Sim.Maps;

namespace BrileRel.Sim.Import;

public sealed record ImportedVip(
    VipState State,
    int Name,
    long ArrivalInHours,
    int RoomsLeft,
    TilePosition? Tile);

/// <summary>
/// Only the first six values are required; omitted trailing ones take the defaults shown.
/// </summary>
public sealed record ImportedEmergency(
    string DiseaseId,
    int Victims,
    int Cured,
    int Bonus,
    int Percentage,
    int HoursLeft,
    ImportedEmergencyStage Stage = ImportedEmergencyStage.UnderWay,
    int HelicopterDaysLeft = 0,
    int ToLetOut = 0,
    int InHospital = -1);

/// <summary>
/// Null trailing values let an import tell an absent figure from zero.
/// </summary>
public sealed record ImportedCase(
    string DiseaseId,
    bool Discovered,
    int Effectiveness,
    int Recoveries,
    int Fatalities,
    int TurnedAway,
    long MoneyEarned,
    int? DrugCost = null,
    int? ReputationPoints = null,
    int? ReputationVisits = null);

public sealed record ImportedObjectResearch(
    int ObjectType,
    bool Discovered,
    int Improvements,
    int StartStrength,
    int Cost);
