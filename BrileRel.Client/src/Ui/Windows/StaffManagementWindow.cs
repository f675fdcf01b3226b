/*
 * Lists the player's employed staff by profession and lets the player act on one chosen person,
 * drawn by StaffManagementScreen when IsFullscreen reports it available and otherwise as rows.
 * Rows rebuilds everything from the simulation on each call: a tab row with head counts, a table
 * of the current category, and an action card for the selected member. Three fields carry the tab,
 * the selection and a pending fire confirmation between calls. Every action reaches the simulation
 * as a command through host.Submit, and firing takes two clicks on the same person.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui.Windows;

/// <summary>Fullscreen staff list: pick a category, click a name, act on that person.</summary>
internal sealed class StaffManagementWindow : UiWindow
{
    /// <summary>
    /// The tab whose members are listed; it starts on doctors and changes only through the tab
    /// buttons.
    /// </summary>
    private StaffClass _category = StaffClass.Doctor;
    /// <summary>
    /// Id of the chosen member, or null; Rows clears it when that id is not among the current tab's
    /// members.
    /// </summary>
    private int? _selected;
    /// <summary>
    /// Id of the person whose Fire button was clicked once, so the confirmation belongs to that
    /// person and no other.
    /// </summary>
    private int? _confirmFire;
    private readonly StaffManagementScreen _screen = new();

    public override string Title => UiText.Get("brilerel.staff.management_caption", "Staff management");
    public override string Hotkey => "Shift+F3";

    public override bool IsFullscreen(IWindowHost host) => StaffManagementScreen.IsAvailable(host);

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
        => _screen.Draw(batch, host, origin, mouse);

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
        => _screen.Mouse(host, this, local, mouse, previous);

    public override string? FullscreenTooltip(IWindowHost host, Point local) => _screen.Tooltip(host, local);

    /// <summary>
    /// Only scroll actions are claimed, and FullscreenKey passes them on to the screen.
    /// </summary>
    public override bool TakesKey(string action) => action.StartsWith("ingame_scroll_", StringComparison.Ordinal);

    public override void FullscreenKey(IWindowHost host, string action) => _screen.Key(host, action);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        var simulation = host.Simulation;
        // Built once per call so the tab counts and the member table come from the same list; the
        // Profile! uses assume every employed person has a profile.
        var employed = StaffLabels.Employed(simulation, host.Player).ToList();

        // The category tabs run along the very top, one per profession, with the head count.
        yield return new WindowRow(StaffClasses.HireOrder.Select(staffClass =>
            WindowCell.Button(
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{Plural(staffClass)} ({employed.Count(h => h.Profile!.Class == staffClass)})"),
                () =>
                {
                    // A tab change drops the selection and any pending fire, so the card can never
                    // act on someone from another tab.
                    _category = staffClass;
                    _selected = null;
                    _confirmFire = null;
                },
                highlight: staffClass == _category)).ToList());
        yield return WindowRow.Gap;
        yield return WindowRow.Of(
            UiText.Get("brilerel.staff.name", "Name"),
            WindowCell.Number(UiText.Get("brilerel.staff.wage", "Wage")),
            WindowCell.Number(UiText.Get("brilerel.staff.skill", "Skill")),
            WindowCell.Number(UiText.Get("brilerel.staff.tired", "Tired")),
            WindowCell.Number(UiText.Get("brilerel.staff.happy", "Happy")),
            UiText.Get("brilerel.staff.abilities", "Abilities"),
            UiText.Get("brilerel.staff.raise_asked_for", "Raise asked for"));
        var members = employed.Where(h => h.Profile!.Class == _category).ToList();
        // Catches a selected person who has left the list, for example after being fired, so the
        // card below disappears instead of pointing at nobody.
        if (_selected is { } id && members.All(h => h.Id != id)) _selected = null;
        // The last column shows "+amount" when RaiseRequest is positive, "!" when a request exists
        // without an amount, and nothing otherwise; unlike the other cells it is always
        // highlighted.
        foreach (var staff in members)
        {
            var profile = staff.Profile!;
            var selected = staff.Id == _selected;
            yield return WindowRow.Of(
                WindowCell.Button(StaffLabels.Name(host, staff), () => Select(host, staff.Id), highlight: selected),
                WindowCell.Number(MoneyText.Format(profile.Wage), highlight: selected),
                WindowCell.Number(StaffLabels.Skill(profile), highlight: selected),
                WindowCell.Number(StaffLabels.Percent(staff.Fatigue), highlight: selected),
                WindowCell.Number(StaffLabels.Percent(staff.Happiness), highlight: selected),
                new WindowCell(StaffLabels.Abilities(profile), null, false, selected, CellAlign.Left, false),
                new WindowCell(
                    staff.RaiseRequest > 0 ? "+" + MoneyText.Format(staff.RaiseRequest) :
                        staff.HasRaiseRequest ? "!" : string.Empty, null, false, true, CellAlign.Left, false));
        }

        // An empty category still gets a line so the table is not just a header.
        if (members.Count == 0)
            yield return WindowCell.Line(UiText.Get("brilerel.staff.none_hired", "None hired."),
                highlight: true);
        yield return WindowRow.Gap;

        // The card beneath the list follows the selection, like the original panel.
        var chosen = members.FirstOrDefault(h => h.Id == _selected);
        if (chosen is null)
        {
            yield return WindowCell.Line(UiText.Get("brilerel.staff.choose_hint", "Click a name to choose a member of staff."),
                highlight: true);
            yield break;
        }

        var rules = simulation.Rules;
        // A tenth of the wage by integer division, so a wage of 95 gives a bonus of 9.
        int bonus = chosen.Profile!.Wage / 10;
        var hospital = simulation.Hospitals[host.Player];
        // At or above the rules' maximum salary the raise button is disabled.
        bool maxed = chosen.Profile!.Wage >= rules.MaxSalary;
        // The bonus button is enabled only while the balance is strictly greater than the bonus;
        // the Fire cell swaps to a confirming button once _confirmFire names this person.
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Format("brilerel.staff.bonus", "Bonus %1%", MoneyText.Format(bonus)), () =>
            {
                host.Submit(new PayBonusCommand(chosen.Id));
                host.PlaySound("cashreg.wav");
            }, enabled: hospital.Balance > bonus).WithTooltip(OriginalTooltips.Get(host, 57, "Pay a bonus of a tenth of the salary")),
            WindowCell.Button(UiText.Format("brilerel.staff.raise_salary", "Raise salary %1%", MoneyText.Format(chosen.Profile!.Wage / 10)), () =>
            {
                host.Submit(new IncreaseSalaryCommand(chosen.Id));
                host.PlaySound("bonusal2.wav");
            }, enabled: !maxed).WithTooltip(OriginalTooltips.Get(host, 59, "Raise the salary by a tenth")),
            WindowCell.Button(UiText.Get("brilerel.staff.staff_window", "Staff window"), () => host.Open(new StaffWindow(chosen.Id))).WithTooltip(OriginalTooltips.Get(host, 62, "Open this person's window")),
            WindowCell.Button(UiText.Get("brilerel.staff.show", "Show"), () => host.CenterOn(chosen.Tile)).WithTooltip(OriginalTooltips.Get(host, 63, "Show this person in the hospital")),
            (_confirmFire == chosen.Id
                ? WindowCell.Button(UiText.Get("brilerel.staff.confirm_fire", "Sure? Fire"), () =>
                {
                    // After firing, both fields are cleared so the next Rows call shows the hint
                    // instead of a card for a departed person.
                    host.Submit(new FireStaffCommand(chosen.Id));
                    _confirmFire = null;
                    _selected = null;
                })
                : WindowCell.Button(UiText.Get("brilerel.staff.fire", "Fire"), () => _confirmFire = chosen.Id)).WithTooltip(OriginalTooltips.Get(host, 58, "Sack this person")));
        // Only a pending request adds the offer with Grant and Refuse, each sent as an
        // AnswerRaiseCommand carrying true or false.
        if (chosen.HasRaiseRequest)
            yield return WindowRow.Of(
                StaffRiseWindow.Offer(chosen),
                WindowCell.Button(UiText.Get("brilerel.staff.grant", "Grant"), () => host.Submit(new AnswerRaiseCommand(chosen.Id, true))).WithTooltip(OriginalTooltips.Get(host, 236, "Give the pay rise")),
                WindowCell.Button(UiText.Get("brilerel.staff.refuse", "Refuse"), () => host.Submit(new AnswerRaiseCommand(chosen.Id, false))).WithTooltip(OriginalTooltips.Get(host, 237, "Refuse the pay rise: the person leaves")));
    }

    // Choosing a member clears any pending fire confirmation.
    private void Select(IWindowHost host, int id)
    {
        _selected = id;
        _confirmFire = null;
    }

    /// <summary>
    /// Any class other than doctor, nurse or handyman falls through to the receptionists label.
    /// </summary>
    private static string Plural(StaffClass staffClass) => staffClass switch
    {
        StaffClass.Doctor => UiText.Get("brilerel.staff.doctors", "Doctors"),
        StaffClass.Nurse => UiText.Get("brilerel.staff.nurses", "Nurses"),
        StaffClass.Handyman => UiText.Get("brilerel.staff.handymen", "Handymen"),
        _ => UiText.Get("brilerel.staff.receptionists", "Receptionists"),
    };
}
