/*
 * Shows the current land auction as two rows, the lot's leading bid and a bid button, and draws a
 * hammer over an anvil on the window's canvas. Each time the rows are built, the hammer's height
 * and strike state are copied from the simulation's auction into fields. DrawCanvas reads those
 * fields, so the picture lags the auction until the rows are built again. The strike sound plays
 * once, when the auction's struck flag first turns true. The window reports itself done as soon as
 * the simulation no longer has an auction.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Commands;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The land auction window: the lot's current bid and a bid button, with a
/// hammer drawn over an anvil that strikes, with its sound, when the lot sells.</summary>
internal sealed class AuctionWindow : UiWindow
{
    private const string HammerSound = "auction.wav";

    private int _hammerHeight;   // the hammer's lift to draw
    private bool _struck;        // the strike sound has been played

    public override string Title => UiText.Get("brilerel.auction.caption", "Land auction");
    public override Vector2? DefaultPosition => new Vector2(0.5f, 0.3f);
    public override bool ClosesWithEsc => false;
    public override Point? CanvasSize => new(96, 48);

    // done once the auction has closed
    public override bool IsDone(IWindowHost host) => host.Simulation.Auction == null;

    public override bool IsSameAs(UiWindow other) => other is AuctionWindow;

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        var simulation = host.Simulation;
        var auction = simulation.Auction;
        if (auction == null) yield break;
        _hammerHeight = auction.HammerHeight;
        // _struck still holds the previous build's value here, so the sound plays only on the
        // build where HammerHasStruck changes from false to true.
        if (auction.HammerHasStruck && !_struck) host.PlaySound(HammerSound);
        _struck = auction.HammerHasStruck;

        // A negative Leader means nobody has bid, so the plot number is shown without an amount or
        // a bidder.
        yield return WindowCell.Line(auction.Leader < 0
            ? UiText.Format("brilerel.auction.no_bids",
                "Plot %1%: no bids yet", auction.Parcel)
            : UiText.Format("brilerel.auction.lot",
                "Plot %1%: bid $%2% by %3%", auction.Parcel, auction.Bid,
                ProgressReportScreen.HospitalName(host, auction.Leader)), highlight: true);

        int player = host.Player;
        // canBid is worked out once per build and captured by the button's action. A player index
        // outside the hospital list, or a balance below the asking price, disables the button.
        bool canBid = player >= 0 && player < simulation.Hospitals.Count
            && simulation.Hospitals[player].Balance >= auction.Price;
        yield return WindowRow.Of(WindowCell.Button(
            UiText.Format("brilerel.auction.bid", "Bid $%1%", auction.Price),
            () =>
            {
                if (canBid) host.Submit(new BidForParcelCommand(auction.Parcel));
                else host.PlaySound("wrong2.wav");
            },
            highlight: true, enabled: canBid));
    }

    /// <summary>Draws the anvil and the hammer, lifted until it strikes.</summary>
    public override void DrawCanvas(SpriteBatch batch, Rectangle area, Texture2D pixel,
        TextRenderer text)
    {
        var wood = new Color(120, 72, 32);
        var dark = new Color(72, 40, 16);
        var anvil = new Rectangle(area.Center.X - 20, area.Bottom - 8, 40, 8);
        batch.Draw(pixel, anvil, dark);
        // Each unit of hammer height lifts the hammer four pixels, so a height of 3 draws it 12
        // pixels higher. Once the hammer has struck, it rests on the anvil.
        int lift = _struck ? 0 : _hammerHeight * 4;
        var hammer = new Rectangle(area.Center.X - 12, anvil.Top - 10 - lift, 24, 10);
        batch.Draw(pixel, hammer, wood);
        // The handle runs from the hammer's right edge to 8 pixels short of the canvas edge.
        // Math.Max keeps the width from going negative on a narrow area.
        batch.Draw(pixel, new Rectangle(hammer.Right, hammer.Center.Y - 2,
            Math.Max(0, area.Right - hammer.Right - 8), 4), wood);
    }
}
