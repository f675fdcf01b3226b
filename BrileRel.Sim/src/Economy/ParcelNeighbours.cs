namespace BrileRel.Sim.Economy;

/// <summary>A parcel and the parcels it may border, any one of which will do.</summary>
public sealed record ParcelNeighbours(int Parcel, IReadOnlyList<int> AnyOf);
