using System.Globalization;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Economy;

/// <summary>
/// A land auction: the price climbs a step at each bid until the hammer falls.
/// </summary>
public sealed class LandAuction
{
    /// <summary>The frames the hammer waits after a bid before it falls.</summary>
    public const int HammerFrames = 100;
    /// <summary>The smallest raise of a bid.</summary>
    public const long MinimumStep = 10;
    /// <summary>The hammer frames at and below which the hammer is drawn falling.</summary>
    public const int HammerRestsAbove = 70;
    /// <summary>The hammer frames at and below which the hammer has struck.</summary>
    public const int HammerStrikes = 3;

    /// <summary>
    /// This holds one standing bid per hospital index, sized when the auction opens.
    /// </summary>
    readonly long[] _bids;

    private LandAuction(int parcel, int opener, long startPrice, long step, long price, int leader, int hammer, int bidCount, long[] bids)
    {
        Parcel = parcel; Opener = opener; StartPrice = startPrice;
        Step = step; Price = price; Leader = leader; Hammer = hammer; BidCount = bidCount; _bids = bids;
    }

    /// <summary>The raise of a bid at a price: a tenth of it, at least 10.</summary>
    public static long StepFor(long price) => Math.Max(MinimumStep, price / 10);

    /// <summary>The parcel up for auction.</summary>
    public int Parcel { get; }
    /// <summary>The player who opened the auction.</summary>
    public int Opener { get; }
    /// <summary>The parcel's price when the auction opened.</summary>
    public long StartPrice { get; }
    /// <summary>The raise of each bid.</summary>
    public long Step { get; }
    /// <summary>The price the next bid goes in at.</summary>
    public long Price { get; private set; }
    /// <summary>The player with the standing bid, or -1.</summary>
    public int Leader { get; private set; }
    /// <summary>The standing bid, or 0 when there is none.</summary>
    public long Bid => Leader >= 0 ? _bids[Leader] : 0;
    /// <summary>The frames until the hammer falls.</summary>
    public int Hammer { get; private set; }
    /// <summary>The bids placed.</summary>
    public int BidCount { get; private set; }
    /// <summary>How far the hammer has fallen; 0 while it rests.</summary>
    public int HammerHeight => Hammer <= HammerRestsAbove ? (80 - Hammer) / 10 : 0;
    /// <summary>Whether the hammer has struck.</summary>
    public bool HammerHasStruck => Hammer <= HammerStrikes;
    /// <summary>One player's standing bid; 0 is none.</summary>
    public long BidOf(int player) => player >= 0 && player < _bids.Length ? _bids[player] : 0;

    /// <summary>Opens an auction for a parcel, if none is running and the player can afford it.</summary>
    internal static void Start(Simulation simulation, int parcel, int player)
    {
        var price = simulation.ParcelPrice(parcel);
        // Only one auction runs at a time, and any other Start is ignored.
        if (simulation.Auction != null || !simulation.CanAffordParcel(parcel, player)) return;
        // The auction opens with no leader, so the first bid goes in at the parcel price itself.
        // The step is fixed here and does not grow as the price rises.
        simulation.Auction = new LandAuction(parcel, player, price, StepFor(price), price, -1, HammerFrames, 0, new long[simulation.Hospitals.Count]);
    }

    /// <summary>
    /// Bids the current price for a player who can afford it, and raises the price.
    /// </summary>
    internal static void PlaceBid(Simulation simulation, int parcel, int player)
    {
        // A bid is ignored if it is for another parcel, comes from an unknown player, or comes
        // from a player whose balance cannot cover the price. The leader may bid again and raise
        // its own bid.
        if (simulation.Auction is not { } auction || auction.Parcel != parcel || player < 0
            || player >= simulation.Hospitals.Count || simulation.Hospitals[player].Balance < auction.Price) return;
        auction._bids[player] = auction.Price;
        auction.Leader = player;
        // For example, with a price of 250 and a step of 25, the bid stands at 250 and the next
        // bid goes in at 275.
        auction.Price += auction.Step;
        // Every bid resets the hammer to the full 100 frames.
        auction.Hammer = HammerFrames;
        auction.BidCount++;
    }

    /// <summary>Ticks the hammer down; when it falls, the parcel goes to the standing bid.</summary>
    internal static void Frame(Simulation simulation)
    {
        // The decrement happens first, so the hammer falls on the 100th frame after the last bid.
        // The auction is cleared before the award.
        if (simulation.Auction is not { } auction || --auction.Hammer > 0) return;
        simulation.Auction = null;
        // The parcel is awarded only if someone bid and the parcel is still unowned. Otherwise
        // nothing is sold, but a result is still recorded.
        if (auction.Leader >= 0 && simulation.Map.GetParcelOwner(auction.Parcel) == 0)
        {
            simulation.SetParcelOwner(auction.Parcel, auction.Leader + 1);
            // checked throws OverflowException if the bid exceeds int range, rather than charging
            // a wrapped amount.
            simulation.Hospitals[auction.Leader].Spend(simulation.Hours, checked((int)auction.Bid), TransactionKind.BuyLand, auction.Parcel.ToString(CultureInfo.InvariantCulture));
            simulation.Hospitals[auction.Leader].NetMission.Happened(NetCriterion.BuyPlot);
        }
        simulation.LastAuction = new AuctionResult(auction.Parcel, auction.Leader, auction.Bid);
    }

    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(Parcel);
        writer.WriteInt32(Opener);
        writer.WriteInt64(StartPrice);
        writer.WriteInt64(Step);
        writer.WriteInt64(Price);
        writer.WriteInt32(Leader);
        writer.WriteInt32(Hammer);
        writer.WriteInt32(BidCount);
        // The length goes first so Read can size the array.
        writer.WriteInt32(_bids.Length);
        foreach (var bid in _bids) writer.WriteInt64(bid);
    }

    /// <summary>A save before version 115 has the standing bid only; the rest is derived from it.</summary>
    internal static LandAuction Read(SimReader reader, int players)
    {
        // Version 0 takes the current layout. In the older layout, the opener becomes the leader
        // with one bid, and the hammer restarts at full.
        if (reader.Version is not 0 and < 115)
        {
            var parcel = reader.ReadInt32();
            var bid = reader.ReadInt64();
            var opener = reader.ReadInt32();
            // This value is read only to keep the stream aligned.
            reader.ReadInt64();
            var start = reader.ReadInt64();
            var bids = new long[players];
            if (opener >= 0 && opener < players) bids[opener] = bid;
            var step = StepFor(start);
            // The next price is the standing bid plus one step.
            return new LandAuction(parcel, opener, start, step, bid + step, opener, HammerFrames, 1, bids);
        }
        var parcel1 = reader.ReadInt32();
        var opener1 = reader.ReadInt32();
        var start1 = reader.ReadInt64();
        var step1 = reader.ReadInt64();
        var price = reader.ReadInt64();
        var leader = reader.ReadInt32();
        var hammer = reader.ReadInt32();
        var bidCount = reader.ReadInt32();
        var records = new long[reader.ReadCount(players)];
        for (var player = 0; player < records.Length; player++) records[player] = reader.ReadInt64();
        return new LandAuction(parcel1, opener1, start1, step1, price, leader, hammer, bidCount, records);
    }
}
