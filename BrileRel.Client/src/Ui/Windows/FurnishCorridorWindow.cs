/*
 * Lets the player buy corridor objects, either through a drawn fullscreen screen or through a
 * plain list of rows. The fullscreen form is used only when BuyMany is set and the screen reports
 * it is available; drawing, mouse, the confirm key and tooltips all go to one screen object, and
 * BuyMany is passed along for mouse and confirm. The row list instead buys one item at a time
 * through the single-item callback, closing the window first.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Sim;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// Furnishing the corridors.
/// </summary>
internal sealed class FurnishCorridorWindow : UiWindow
{
    private readonly System.Action<ObjectDefinition> _buy;
    private readonly FurnishCorridorScreen _screen;

    public FurnishCorridorWindow(System.Action<ObjectDefinition> buy)
    {
        _buy = buy;
        // Created once per window, so the same screen instance serves every draw, mouse, key and
        // tooltip call.
        _screen = new FurnishCorridorScreen(null);
    }

    public override string Title => UiText.Get("brilerel.build.furnish_corridor", "Furnish corridor");

    /// <summary>
    /// Buys a whole run of items, so a stretch fills in one screen rather than a click to an item.
    /// </summary>
    public Action<IReadOnlyList<ObjectDefinition>>? BuyMany { get; init; }

    public override bool IsFullscreen(IWindowHost host) =>
        BuyMany is not null && FurnishCorridorScreen.IsAvailable(host);

    public override Point FullscreenSize => FurnishCorridorScreen.Size;

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse) =>
        _screen.Draw(batch, host, origin, mouse);

    public override void FullscreenMouse(
        IWindowHost host, Point local, MouseState mouse, MouseState previous
        ) => _screen.Mouse(host, this, local, mouse, previous, BuyMany);

    /// <summary>
    /// Only the confirm action is claimed, and FullscreenKey does not check which action arrived:
    /// it always runs the screen's buy.
    /// </summary>
    public override bool TakesKey(string action) => action == "global_confirm";

    public override void FullscreenKey(IWindowHost host, string action) =>
        _screen.Buy(host, this, BuyMany);

    public override string? FullscreenTooltip(IWindowHost host, Point local) => _screen.Tooltip(host, local);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        Simulation simulation = host.Simulation;
        // Read once for each enumeration; a Buy button is enabled only when this balance covers
        // the item's price.
        long balance = simulation.Hospitals[host.Player].Balance;

        yield return WindowRow.Of(
            UiText.Get("brilerel.build.object", "Object"),
            WindowCell.Number(UiText.Get("brilerel.build.price", "Price")),
            WindowCell.Number(UiText.Get("brilerel.build.have", "Have")),
            string.Empty);

        // Only the objects that have a corridor form.
        foreach (ObjectDefinition definition in simulation.Content.Objects
                     .Where(o => o.CorridorObject)
                     .OrderBy(o => UiText.Object(o), StringComparer.CurrentCultureIgnoreCase))
        {
            int price = simulation.Rules.ObjectCost(definition.Id);
            yield return WindowRow.Of(
                UiText.Object(definition),
                WindowCell.Number(Maps.MoneyText.Format(price)),
                WindowCell.Number(Owned(simulation, host.Player, definition.Id).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                WindowCell.Button(
                    UiText.Get("brilerel.build.buy", "Buy"),
                    () =>
                    {
                        // The list closes before the item goes on the cursor.
                        host.Close(this);
                        _buy(definition);
                    },
                    enabled: balance >= price,
                    highlight: Tutorial.Lit("buy:" + definition.Id)));
        }
    }

    /// <summary>
    /// Counts objects of the given type that stand outside any room (RoomId 0) on parcels owned by
    /// this player. The parcel owner is compared with player + 1, so player 0 matches owner 1.
    /// </summary>
    private static int Owned(Simulation simulation, int player, string objectType) =>
        simulation.Entities.OfType<RoomObject>().Count(o =>
            o.ObjectType == objectType && o.RoomId == 0
            && simulation.Map.GetParcelOwner(simulation.Map[o.Tile.X, o.Tile.Y].Parcel) == player + 1);
}
