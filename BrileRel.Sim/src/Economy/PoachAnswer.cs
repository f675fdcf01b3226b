namespace BrileRel.Sim.Economy;

/// <summary>Whether a staff member listened to a poaching offer, and when.</summary>
public sealed record PoachAnswer(int StaffId, bool Listened, long Tick);
