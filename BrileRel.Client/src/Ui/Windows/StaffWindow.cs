/*
 * Shows one member of staff, identified by id, either through StaffScreen in fullscreen or as rows
 * of details with actions. Every entry point looks the person up again through Staff, which
 * returns null once the entity is gone, fired, despawning, not the player's employee, or without a
 * profile; the window then draws nothing and IsDone closes it. Rows stores the profile in _shown
 * for the face on the canvas and adds parcel and priority controls for handymen. Changes go to the
 * simulation as commands, and firing takes two clicks.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui.Windows;

/// <summary>Window &quot;Staff view&quot;: the individual member of staff.</summary>
internal sealed class StaffWindow : UiWindow
{
    /// <summary>
    /// Set by the first Fire click and never reset, so the confirming button stays until the window
    /// closes.
    /// </summary>
    private bool _confirmFire;
    /// <summary>
    /// The profile seen by the last Rows call; DrawCanvas draws nothing until Rows has run at least
    /// once.
    /// </summary>
    private StaffProfile? _shown;
    private StaffScreen? _screen;

    public StaffWindow(int staffId) => StaffId = staffId;

    /// <summary>The small face at the top, in a 65x75 space, when faces are available.</summary>
    public override Point? CanvasSize => StaffFaces.Current is null ? null : new Point(65, 75);

    public override void DrawCanvas(SpriteBatch batch, Rectangle area, Texture2D pixel, TextRenderer text)
    {
        if (_shown is { } shown)
            StaffFaces.Current?.Draw(batch, shown, area.Location, scale: 1);
    }

    public int StaffId { get; }

    /// <summary>
    /// Created on first use and kept for the life of the window.
    /// </summary>
    private StaffScreen Screen => _screen ??= new StaffScreen(StaffId);

    /// <summary>
    /// Recorded by IsFullscreen so FullscreenSize can choose the handyman layout; the size is
    /// therefore only correct after IsFullscreen has been called.
    /// </summary>
    private bool _handyman;

    public override bool IsFullscreen(IWindowHost host)
    {
        _handyman = Staff(host)?.Behaviour is HandymanBehaviour;
        return Staff(host) is not null && StaffScreen.IsAvailable(host);
    }

    public override Point FullscreenSize => StaffScreen.Size(_handyman);

    public override Vector2? FullscreenPosition => new Vector2(-20f, 30f);

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        if (Staff(host) is { } staff)
            Screen.Draw(batch, host, origin, mouse, staff);
    }

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        if (Staff(host) is { } staff)
            Screen.Mouse(host, this, local, mouse, previous, staff);
    }

    public override string? FullscreenTooltip(IWindowHost host, Point local)
        => Staff(host) is { } staff ? StaffScreen.Tooltip(host, local, staff) : null;

    public override string Title => UiText.Get("brilerel.menu.staff", "Staff");

    /// <summary>
    /// Two windows for the same id count as the same window.
    /// </summary>
    public override bool IsSameAs(UiWindow other) => other is StaffWindow s && s.StaffId == StaffId;

    // A member of staff who has been fired or taken away must not pin a stale window open.
    public override bool IsDone(IWindowHost host) => Staff(host) is null;

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        var staff = Staff(host);
        if (staff is null) yield break;
        var profile = staff.Profile!;
        _shown = profile;
        var simulation = host.Simulation;

        string ProfessionLine()
        {
            // Falls back to the enum name when there are no texts or no profession text.
            return host.Texts?.Staff.Profession(profile.Class) ?? profile.Class.ToString();
        }

        yield return WindowCell.Line(StaffLabels.Name(host, staff));
        yield return WindowCell.Line(ProfessionLine(), highlight: true);
        // The description line appears only when it is non-empty.
        if (host.Texts?.Staff.Description(profile) is { Length: > 0 } purpose)
            yield return WindowCell.Line(purpose, highlight: true);
        yield return WindowRow.Of(UiText.Get("brilerel.staff.wage", "Wage"), WindowCell.Number(MoneyText.Format(profile.Wage)));
        yield return WindowRow.Of(UiText.Get("brilerel.staff.skill", "Skill"), WindowCell.Number(StaffLabels.Skill(profile)));
        if (StaffLabels.Abilities(profile) is { Length: > 0 } abilities)
            yield return WindowRow.Of(UiText.Get("brilerel.staff.rank", "Rank"), abilities);
        yield return WindowRow.Of(UiText.Get("dynamic_info.staff.tiredness", "Tiredness"), WindowCell.Number(StaffLabels.Percent(staff.Fatigue)), staff.IsTiredMoodShown ? UiText.Get("brilerel.staff.tired", "Tired") : string.Empty);
        yield return WindowRow.Of(UiText.Get("tooltip.handyman_window.happiness", "Happiness"), WindowCell.Number(StaffLabels.Percent(staff.Happiness)));
        yield return WindowRow.Of(UiText.Get("brilerel.staff.doing", "Doing"), (WindowCell)StaffLabels.Doing(simulation, staff));
        if (staff.HasRaiseRequest)
            yield return WindowRow.Of(UiText.Get("brilerel.staff.asks_for_raise", "Asks for a raise"), StaffRiseWindow.Offer(staff));

        if (staff.Behaviour is HandymanBehaviour handyman)
        {
            // Owned parcel numbers in ascending order, as OwnedParcels builds them.
            var parcels = OwnedParcels(simulation, host.Player);
            // Next parcel takes the first owned parcel above the current one, and past the last it
            // wraps to 0, meaning all parcels: owning 2 and 5, the cycle goes 0, 2, 5, 0. It is
            // disabled when the player owns no parcel.
            yield return WindowRow.Of(UiText.Get("brilerel.staff.looks_after", "Looks after"),
                handyman.Parcel == 0 ? UiText.Get("handyman_window.all_parcels", "All parcels") : UiText.Format("brilerel.staff.parcel", "Parcel %1%", handyman.Parcel),
                WindowCell.Button(UiText.Get("brilerel.staff.next_parcel", "Next parcel"),
                    () => host.Submit(new SetHandymanParcelCommand(staff.Id,
                        parcels.FirstOrDefault(parcel => parcel > handyman.Parcel))),
                    enabled: parcels.Count > 0).WithTooltip(UiText.Get("tooltip.handyman_window.parcel_select", "The plot where the handyman accepts tasks, click to change setting")));
            yield return Priority(host, staff, handyman, HandymanTaskType.Cleaning, UiText.Get("brilerel.staff.litter", "Litter"), 125, "Sweep up more litter");
            yield return Priority(host, staff, handyman, HandymanTaskType.Watering, UiText.Get("brilerel.staff.plants", "Plants"), 126, "Water the plants more");
            yield return Priority(host, staff, handyman, HandymanTaskType.Repairing, UiText.Get("brilerel.staff.machines", "Machines"), 127, "Repair the machines more");
        }
        // Staff can be collected and put down somewhere else in the hospital.
        bool isHandyman = staff.Behaviour is HandymanBehaviour;
        // The Pick up, Show and Fire buttons use different tooltip numbers for handymen; after the
        // confirmed Fire command the window relies on IsDone to close once Staff no longer finds
        // the person.
        yield return WindowRow.Gap;
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("tooltip.staff_window.pick_up", "Pick up"), () => host.PickUpStaff(staff.Id)).WithTooltip(OriginalTooltips.Get(host, isHandyman ? 131 : 112, "Pick this person up to put them down elsewhere")),
            WindowCell.Button(UiText.Get("brilerel.staff.show", "Show"), () => host.CenterOn(staff.Tile)).WithTooltip(isHandyman ? OriginalTooltips.Get(host, 129, "Show the handyman in the hospital") : UiText.Get("tooltip.staff_window.center_view", "Left click to zoom to staff, right click to cycle through staff members")),
            (_confirmFire
                ? WindowCell.Button(UiText.Get("brilerel.staff.confirm_fire", "Sure? Fire"), () => host.Submit(new FireStaffCommand(staff.Id)))
                : WindowCell.Button(UiText.Get("brilerel.staff.fire", "Fire"), () => _confirmFire = true)).WithTooltip(OriginalTooltips.Get(host, isHandyman ? 130 : 111, "Sack this person")));
    }

    // One priority row for a handyman task.
    private static WindowRow Priority(IWindowHost host, Humanoid staff, HandymanBehaviour handyman, HandymanTaskType task, string label, int tooltip, string fallback)
        => WindowRow.Of(label,
            WindowCell.Number(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{handyman.Priority(task) / 10} %")),
            WindowCell.Button(UiText.Get("brilerel.staff.more", "More"), () =>
            {
                // The adviser speaks only while the hospital has not yet recorded a priority
                // change, and before the command is sent.
                if (!host.Simulation.Hospitals[host.Player].HandymanPrioritiesChanged)
                    host.Adviser.Say(AdviserChecks.HandymanAdjust.Text(host.Texts), Environment.TickCount64);
                // Priorities run up to 1000 and are shown divided by ten, so 1000 reads "100 %"
                // and disables More.
                host.Submit(new IncreaseHandymanPriorityCommand(staff.Id, task));
            }, enabled: handyman.Priority(task) < 1000).WithTooltip(OriginalTooltips.Get(host, tooltip, fallback)));

    private Humanoid? Staff(IWindowHost host)
    {
        // All five conditions must hold; comparing Employer with host.Player keeps the window to
        // the player's own staff.
        return host.Simulation.FindEntity(StaffId) is Humanoid h && h.Profile is not null && !h.IsFired && !h.IsDespawning && h.Employer == host.Player ? h : null;
    }

    // Parcels the player owns.
    private static List<int> OwnedParcels(Simulation simulation, int player)
    {
        var parcels = new List<int>();
        // Parcel 0 is skipped because a handyman parcel of 0 means all parcels; owner values are
        // the player index plus one.
        for (int parcel = 1; parcel < simulation.Map.ParcelCount; parcel++)
            if (simulation.Map.GetParcelOwner(parcel) == player + 1) parcels.Add(parcel);
        return parcels;
    }
}
