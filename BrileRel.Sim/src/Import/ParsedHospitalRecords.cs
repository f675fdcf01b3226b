using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.Import;

/// <summary>A furnishing/medical object: type id, tile, orientation, remaining strength, times
/// used, plus the plant's water where the save carries it.</summary>
public sealed record ImportedObject(
    string ObjectType,
    TilePosition Tile,
    Direction Orientation,
    int Strength,
    int TimesUsed,
    int? PlantWater = null);

/// <summary>A live staff member: profile, tile, happiness and fatigue, plus the optional
/// discontent, raise requests, hiring age, handyman task shares and the hours left on a raise.</summary>
public sealed record ImportedStaff(
    StaffProfile Profile,
    TilePosition Tile,
    decimal Happiness,
    decimal Fatigue,
    int? Discontent = null,
    int? RaiseRequests = null,
    long? HiredHoursAgo = null,
    (int NursesIPart, int NursesHandPart, int HandymenPart)? HandymanShares = null,
    long? RaiseHoursLeft = null);

/// <summary>A live patient: disease id, tile, the status meters, wallet, insurance company,
/// and the per-instance diagnosis state (progress, revealed difficulty, bowel and nausea values,
/// contagious strength, status flags).</summary>
public sealed record ImportedPatient(
    string DiseaseId,
    TilePosition Tile,
    decimal Health,
    decimal Happiness,
    decimal Thirst,
    decimal Warmth,
    int DiagnosisProgress,
    int? Wallet = null,
    int? InsuranceCompany = null,
    int? DiagnosisDifficulty = null,
    int? Bowel = null,
    int? Nausea = null,
    int? ContagiousStrength = null,
    bool Diagnosed = false,
    bool SeenByGp = false,
    bool IsEmergency = false);
