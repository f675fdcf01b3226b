/*
 * Shows the town map for the player. When TownMapScreen reports it is available, the window draws
 * fullscreen and passes drawing, mouse input and tooltips to one TownMapScreen instance. Otherwise
 * Rows builds a text sidebar. The sidebar counts the player's patients and staff, and the plants,
 * radiators and extinguishers standing on parcels the player owns. It offers heating controls that
 * submit SetRadiatorHeatCommand, and lists parcels from 1 upward with owner, price and a Buy
 * button that submits PurchaseParcelCommand.
 */
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The town map (the original's 113x72 image), fullscreen like the original: the land, the
/// unbuilt roofs over nonowned parcels, the ownership grid, the figure heads, the cursor and the
/// filter buttons (MapViewScreen), reusing the build mode's own scroll by right dragging and its
/// own zoom.</summary>
internal sealed class TownMapWindow : UiWindow
{
    /// <summary>
    /// Kept for the window's life so the Draw and Mouse calls below share the same TownMapScreen
    /// instance and any state it holds between frames.
    /// </summary>
    private readonly TownMapScreen _screen = new();

    public override string Title => UiText.Get("brilerel.menu.town_map", "Town map");
    public override string? Hotkey => "F4";
    public override bool IsFullscreen(IWindowHost host) => TownMapScreen.IsAvailable(host);
    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
        => _screen.Draw(batch, host, origin, mouse);
    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
        => _screen.Mouse(host, this, local, mouse, previous);
    public override string? FullscreenTooltip(IWindowHost host, Point local) => TownMapScreen.Tooltip(host, local);

    /// <summary>
    /// Rows is an iterator, so the entity lists and counts are read when enumeration starts, not
    /// when the method is called.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        var simulation = host.Simulation;
        var hospital = simulation.Hospitals[host.Player];
        var humanoids = simulation.Entities.OfType<Humanoid>().ToList();
        // Parcel owners are stored as player index plus one, with 0 for no owner, so player 0's
        // objects are those whose tile's parcel reports owner 1. Objects on unowned or rival
        // parcels are left out of the plant, radiator and extinguisher counts.
        var objects = simulation.Entities.OfType<RoomObject>()
            .Where(o => simulation.Map[o.Tile.X, o.Tile.Y].Parcel is var p
                && simulation.Map.GetParcelOwner(p) == host.Player + 1).ToList();
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        // The sidebar's own counts: patients in this hospital, its staff, its plants, radiators and
        // fire extinguishers.
        yield return WindowRow.Of(UiText.Get("brilerel.town_map.patients", "Patients"),
            WindowCell.Number(humanoids.Count(h => h.Behaviour is PatientBehaviour && h.HospitalPlayer == host.Player
                && !h.IsDespawning).ToString(invariant)));
        yield return WindowRow.Of(UiText.Get("brilerel.menu.staff", "Staff"),
            WindowCell.Number(humanoids.Count(h => h.Profile is not null && h.Employer == host.Player && !h.IsFired).ToString(invariant)));
        yield return WindowRow.Of(UiText.Get("brilerel.staff.plants", "Plants"),
            WindowCell.Number(objects.Count(o => o.ObjectType == "plant").ToString(invariant)));
        yield return WindowRow.Of(UiText.Get("brilerel.town_map.radiators", "Radiators"),
            WindowCell.Number(objects.Count(o => o.ObjectType == "radiator").ToString(invariant)));
        yield return WindowRow.Of(UiText.Get("brilerel.town_map.fire_extinguishers", "Fire extinguishers"),
            WindowCell.Number(objects.Count(o => o.ObjectType == "extinguisher").ToString(invariant)));
        yield return WindowRow.Gap;
        yield return WindowCell.Line(UiText.Get("brilerel.town_map.heating", "Heating"), highlight: true);
        // The shown figure is RadiatorHeat times ten, so a heat of 7 reads 70. Colder is enabled
        // only above 1 and Warmer only below 10, keeping the buttons within 1..10. Both are
        // disabled while the boiler is broken.
        yield return WindowRow.Of(hospital.IsHeatingBroken
            ? UiText.Get("brilerel.town_map.boiler_broken", "The boiler is broken")
            : UiText.Format("brilerel.town_map.radiators_at", "Radiators at %1% %%", hospital.RadiatorHeat * 10),
            WindowCell.Button(UiText.Get("brilerel.town_map.colder", "Colder"),
                () => Heat(host, hospital.RadiatorHeat - 1),
                enabled: !hospital.IsHeatingBroken && hospital.RadiatorHeat > 1).WithTooltip(OriginalTooltips.Get(host, 198, "Turn the heating down")),
            WindowCell.Button(UiText.Get("brilerel.town_map.warmer", "Warmer"),
                () => Heat(host, hospital.RadiatorHeat + 1),
                enabled: !hospital.IsHeatingBroken && hospital.RadiatorHeat < 10).WithTooltip(OriginalTooltips.Get(host, 197, "Turn the heating up")));
        yield return WindowRow.Of(UiText.Get("brilerel.town_map.heating_bill", "Heating bill so far this month"),
            WindowCell.Number(MoneyText.Format((long)hospital.AccruedHeating)));
        yield return WindowRow.Gap;
        yield return WindowCell.Line(UiText.Get("brilerel.town_map.land", "Land"), highlight: true);
        yield return WindowRow.Of(UiText.Get("brilerel.town_map.parcel", "Parcel"),
            UiText.Get("brilerel.town_map.owner", "Owner"),
            WindowCell.Number(UiText.Get("brilerel.build.price", "Price")), string.Empty);
        // Parcel 0 is not listed; the loop runs from 1 to ParcelCount minus one.
        for (int parcel = 1; parcel < simulation.Map.ParcelCount; parcel++)
        {
            int owner = simulation.Map.GetParcelOwner(parcel);
            long price = simulation.ParcelPrice(parcel);
            bool purchasable = simulation.IsParcelPurchasable(parcel, host.Player);
            // A per-iteration copy for the Buy closure: the for loop's variable is shared across
            // iterations, so a lambda capturing it would see its final value when clicked later.
            int number = parcel;
            // Owner text uses the same plus-one encoding: the player's own value reads You, any
            // other positive owner is shown by its stored number, and 0 reads For sale or Not for
            // sale yet depending on IsParcelPurchasable. The price cell is filled only for unowned
            // parcels.
            yield return WindowRow.Of(UiText.Format("brilerel.staff.parcel", "Parcel %1%", parcel),
                owner == host.Player + 1 ? UiText.Get("brilerel.town_map.you", "You")
                : owner > 0 ? UiText.Format("brilerel.town_map.player", "Player %1%", owner)
                : purchasable ? UiText.Get("town_map.for_sale", "For sale")
                : UiText.Get("brilerel.town_map.not_for_sale_yet", "Not for sale yet"),
                WindowCell.Number(owner == 0 ? MoneyText.Format(price) : string.Empty),
                purchasable
                    ? WindowCell.Button(UiText.Get("brilerel.build.buy", "Buy"), () =>
                    {
                        // The game's own behaviour: not enough money for the parcel is a notice,
                        // not a button that does nothing.
                        if (!simulation.CanAffordParcel(number, host.Player))
                        {
                            // Affordability is checked when the button is clicked, but the notice
                            // quotes the price read when the row was built.
                            host.Notice(UiText.Format("brilerel.town_map.cannot_afford",
                                "Not enough money for parcel %1%: it costs %2%", number, MoneyText.Format(price)));
                            host.PlaySound("Wrong2.wav");
                            return;
                        }
                        host.Submit(new PurchaseParcelCommand(number));
                        host.PlaySound("cashreg.wav");
                    }) : string.Empty);
        }
    }

    /// <summary>
    /// The button handlers pass the target level, one step from the current RadiatorHeat, not a
    /// delta.
    /// </summary>
    private static void Heat(IWindowHost host, int tenths) => host.Submit(new SetRadiatorHeatCommand(tenths));
}
