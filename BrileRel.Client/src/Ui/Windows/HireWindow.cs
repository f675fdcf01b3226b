/*
 * Offers each staff category's job candidates for hire in one of two ways. When HireScreen reports
 * its images and font as loaded, IsFullscreen returns true and drawing, mouse, the confirm key and
 * tooltips all pass to one HireScreen, which keeps its own category and candidate index. Otherwise
 * the window builds rows: category buttons, then a table of the chosen category's candidates with
 * a per-row Hire button. The row path keeps its own category and selection, and records the
 * selected candidate so DrawCanvas can paint that portrait.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// Hire Staff: the candidates the market offers in each staff category, drawn with the original
/// images through <see cref="HireScreen"/> when they are loaded.
/// </summary>
internal sealed class HireWindow : UiWindow
{
    /// <summary>
    /// Holds the result of the last IsFullscreen call, so Category reports whichever path is in
    /// use; the screen's category may be null, while the row path starts at Doctor.
    /// </summary>
    private bool _drawn; // set by IsFullscreen
    public StaffClass? Category => _drawn ? _screen.Category : _category;

    private StaffClass _category = StaffClass.Doctor;
    private int _selected;

    private const int PortraitScale = 2;
    private StaffProfile? _shown;
    private readonly HireScreen _screen = new();

    public override bool IsFullscreen(IWindowHost host) => _drawn = HireScreen.IsAvailable(host);
    public override Point FullscreenSize => HireScreen.Size;
    public override Vector2? FullscreenPosition => new(100, 100); // the executable opens at screen 100px, 100px

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse) =>
        _screen.Draw(batch, host, origin, mouse);

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous) =>
        _screen.Mouse(host, this, local, mouse, previous);

    /// <summary>
    /// Only the confirm action is taken, so FullscreenKey ignores its action and always tries to
    /// hire the screen's current candidate.
    /// </summary>
    public override bool TakesKey(string action) => action == "global_confirm";
    public override void FullscreenKey(IWindowHost host, string action) => _screen.Hire(host);
    public override string? FullscreenTooltip(IWindowHost host, Point local) => _screen.Tooltip(host, local);

    // The portrait canvas, shown only when faces are loaded.
    public override Point? CanvasSize => StaffFaces.Current is null ? null : new Point(130, 150);

    /// <summary>
    /// Draws only the candidate that Rows last chose, so the portrait follows the selection only
    /// after Rows has been enumerated; with no faces loaded nothing is drawn.
    /// </summary>
    public override void DrawCanvas(SpriteBatch batch, Rectangle area, Texture2D pixel, TextRenderer text)
    {
        if (_shown is { } profile)
            StaffFaces.Current?.Draw(batch, profile, area.Location, PortraitScale);
    }

    public override string Title => UiText.Get("brilerel.hire.caption", "Hire staff");
    public override string? Hotkey => "Y";

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        var simulation = host.Simulation;
        var hospital = simulation.Hospitals[host.Player];
        // One button per class in HireOrder, labelled with its plural and how many are available;
        // clicking switches category and resets the selection to the first candidate. The tooltip
        // index is 23 plus the position, so the second class in the order uses 24.
        yield return new WindowRow([.. StaffClasses.HireOrder.Select((staffClass, order) => WindowCell.Button(
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Plural(staffClass)} ({simulation.AvailableStaff(staffClass).Count})"),
            () => { _category = staffClass; _selected = 0; },
            true, staffClass == _category || Tutorial.Lit($"staff:{staffClass}")).WithTooltip(OriginalTooltips.Get(
            host, 23 + order, $"See the {Plural(staffClass).ToLowerInvariant()} looking for work")))]);
        yield return WindowRow.Gap;

        var candidates = simulation.AvailableStaff(_category);
        // Keeps the selection inside the list after it shrinks: with 3 candidates a selection of 5
        // becomes 2, and with none it becomes 0 while _shown becomes null.
        _selected = Math.Clamp(_selected, 0, Math.Max(0, candidates.Count - 1));
        _shown = candidates.Count > 0 ? candidates[_selected] : null;
        if (candidates.Count == 0)
        {
            yield return WindowCell.Line(UiText.Get("brilerel.hire.nobody", "Nobody is looking for work this month."), true);
            yield break;
        }

        yield return WindowRow.Of(
            UiText.Get("brilerel.staff.name", "Name"),
            WindowCell.Number(UiText.Get("brilerel.staff.skill", "Skill")),
            WindowCell.Number(UiText.Get("brilerel.staff.wage", "Wage")),
            UiText.Get("brilerel.staff.rank", "Rank"),
            string.Empty);

        for (var i = 0; i < candidates.Count; i++)
        {
            StaffProfile profile = candidates[i];
            // A for-loop variable is shared across iterations, so each row's lambdas capture this
            // copy to act on their own candidate.
            int index = i;
            string name = host.Texts?.Staff.FullName(profile) ?? UiText.Format("brilerel.hire.candidate", "Candidate %1%", i + 1);
            yield return WindowRow.Of(
                new WindowCell(name, () => _selected = index, false, index == _selected, CellAlign.Left)
                {
                    Tooltip = UiText.Get("brilerel.hire.portrait", "Show the portrait"),
                },
                WindowCell.Number(StaffLabels.Skill(profile)),
                WindowCell.Number(MoneyText.Format(profile.Wage)),
                StaffLabels.Abilities(profile),
                WindowCell.Button(UiText.Get("brilerel.toolbar.hire", "Hire"), () =>
                {
                    // Refuses when the balance, read at click time, is below one month's wage, and
                    // shows the name and wage in a notice.
                    if (hospital.Balance < profile.Wage)
                    {
                        host.Notice(UiText.Format("brilerel.hire.cannot_afford", "You cannot afford %1%: a month's wage is %2%",
                            name, MoneyText.Format(profile.Wage)));
                        host.PlaySound("wrong2.wav");
                        return;
                    }

                    // The index is the candidate's position in AvailableStaff for the category
                    // current when the button is clicked.
                    host.StartHiring(_category, index);
                }, true, index == _selected && Tutorial.Lit("hire-button")).WithTooltip(OriginalTooltips.Get(
                    host, 29, "Hire this person")));
            // The assessment, when the candidate has one.
            if (host.Texts?.Staff.Description(profile) is { Length: > 0 } description)
                yield return WindowCell.Line("    " + description, true);
        }
    }

    /// <summary>
    /// Any class other than Doctor, Nurse or Handyman gets the Receptionists label.
    /// </summary>
    private static string Plural(StaffClass staffClass) => staffClass switch
    {
        StaffClass.Doctor => UiText.Get("brilerel.staff.doctors", "Doctors"),
        StaffClass.Nurse => UiText.Get("brilerel.staff.nurses", "Nurses"),
        StaffClass.Handyman => UiText.Get("brilerel.staff.handymen", "Handymen"),
        _ => UiText.Get("brilerel.staff.receptionists", "Receptionists"),
    };

}
