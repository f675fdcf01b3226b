namespace BrileRel.Sim.Economy;

using BrileRel.Sim.Serialization;

/// <summary>The last parcel of land sold, its winner and the winning bid.</summary>
public sealed record AuctionResult(int Parcel, int Winner, long Bid)
{
    /// <summary>
    /// The order must match Read. Winner is -1 and Bid is 0 when the hammer fell without a bid.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(Parcel);
        writer.WriteInt32(Winner);
        writer.WriteInt64(Bid);
    }

    internal static AuctionResult Read(SimReader reader) => new(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt64());
}
