/*
 * Shows the player's research split, either as the full-screen art screen when ResearchScreen
 * reports its art is available, or as a table of rows. In full-screen mode, drawing, mouse input
 * and tooltips are all passed to one ResearchScreen instance. In the table, each area row has its
 * target, its percentage of progress, its share and six buttons, each submitting a fixed
 * AdjustResearchCommand. The enabling rules for the buttons match the screen's own checks. A total
 * row follows, and a line about concentrated research when there is one.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Research;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The research window: the full-screen research screen where its art is available,
/// otherwise a table of the areas with buttons to change their shares.
/// </summary>
internal sealed class ResearchWindow : UiWindow
{
    /// <summary>
    /// One instance per window, because the screen keeps press and repeat state, and its animation
    /// clock starts when the instance is created.
    /// </summary>
    private readonly ResearchScreen _screen = new();

    public override string Title => UiText.Get("brilerel.menu.research", "Research");
    public override string Hotkey => "F6";

    public override bool IsFullscreen(IWindowHost host) => ResearchScreen.IsAvailable(host);

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse) =>
        _screen.Draw(batch, host, origin, mouse);

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous) =>
        _screen.Mouse(host, this, local, mouse, previous);

    public override string? FullscreenTooltip(IWindowHost host, Point local) => ResearchScreen.Tooltip(host, local);

    /// <summary>
    /// Any category not listed, not only specialisation, falls through to the last label.
    /// </summary>
    private static string Name(ResearchCategory category) => category switch
    {
        ResearchCategory.Cure => UiText.Get("research.categories.cure", "Cure equipment"),
        ResearchCategory.Diagnosis => UiText.Get("research.categories.diagnosis", "Diagnosis equipment"),
        ResearchCategory.Drugs => UiText.Get("research.categories.drugs", "Drug research"),
        ResearchCategory.Improvements => UiText.Get("research.categories.improvements", "Improvements"),
        _ => UiText.Get("research.categories.specialisation", "Specialised"),
    };

    /// <summary>
    /// Works like ResearchScreen's progress fraction, but as text: 30 banked of 120 needed gives
    /// "25 %" (truncated and capped at 100). Where no requirement is known, the cell is empty.
    /// </summary>
    private static string Progress(Sim.Simulation simulation, Sim.Economy.Hospital hospital, ResearchTarget target)
    {
        var department = hospital.Research;
        decimal? points = target.Kind switch
        {
            ResearchTargetKind.Object => department.Objects.TryGetValue(target.Id, out var research) ? research.Points : (decimal?)null,
            ResearchTargetKind.Drug => department.Drugs.TryGetValue(target.Id, out var score) ? score : (decimal?)null,
            _ => null,
        };
        return points is not { } banked || department.Required(simulation, hospital, target) is not { } needed || needed <= 0
            ? string.Empty
            : string.Create(CultureInfo.InvariantCulture, $"{(int)Math.Min(100m, banked * 100 / needed)} %");
    }

    private static WindowCell Adjust(IWindowHost host, string text, ResearchCategory category, int change, bool enabled)
    {
        // Unlike the screen's arrows, these buttons play no sound and submit their fixed change
        // without reading the modifier keys.
        var cell = WindowCell.Button(text, () => host.Submit(new AdjustResearchCommand(category, change)), enabled);
        var (key, name) = category switch
        {
            ResearchCategory.Cure => ("cure", "Cure"),
            ResearchCategory.Diagnosis => ("diagnosis", "Diagnosis"),
            ResearchCategory.Drugs => ("drugs", "Drugs"),
            ResearchCategory.Improvements => ("improvements", "Improvements"),
            _ => ("specialisation", "Specialisation"),
        };
        return cell.WithTooltip(change < 0
            ? UiText.Get("tooltip.research." + key + "_dec", "Decrease " + name + " research percentage")
            : UiText.Get("tooltip.research." + key + "_inc", "Increase " + name + " research percentage"));
    }

    /// <summary>
    /// Rows come in this order: a header, one row per category in enum order, a gap, the total row,
    /// and then the concentration line, but only when a disease id is set.
    /// </summary>
    public override System.Collections.Generic.IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        var simulation = host.Simulation!;
        var research = simulation.Hospitals[host.Player].Research;
        yield return WindowRow.Of(
            UiText.Get("brilerel.research.area", "Area"),
            UiText.Get("brilerel.research.working_on", "Working on"),
            WindowCell.Number(UiText.Get("brilerel.research.done", "Done")),
            WindowCell.Number(UiText.Get("brilerel.research.share", "Share")));
        foreach (var category in Enum.GetValues<ResearchCategory>())
        {
            var area = research.Area(category);
            // Object targets use content object names; any other kind with an id is shown as a
            // disease name, or as the raw id when no texts are loaded.
            string target = area.Current.Kind switch
            {
                ResearchTargetKind.None => UiText.Get("brilerel.research.nothing_yet", "Nothing yet"),
                ResearchTargetKind.Object => UiText.ObjectName(simulation.Content, area.Current.Id),
                _ => host.Texts?.DiseaseName(area.Current.Id) ?? area.Current.Id,
            };
            yield return WindowRow.Of(
                Name(category),
                new WindowCell(target, null, area.Current.IsNone),
                WindowCell.Number(Progress(simulation, simulation.Hospitals[host.Player], area.Current)),
                WindowCell.Number(string.Create(CultureInfo.InvariantCulture, $"{area.Share} %")),
                Adjust(host, "-20", category, -20, area.Share > 0),
                Adjust(host, "-5", category, -5, area.Share > 0),
                Adjust(host, "-1", category, -1, area.Share > 0),
                Adjust(host, "+1", category, 1, research.Total < 100 && !area.Current.IsNone),
                Adjust(host, "+5", category, 5, research.Total < 100 && !area.Current.IsNone),
                Adjust(host, "+20", category, 20, research.Total < 100 && !area.Current.IsNone));
        }
        yield return WindowRow.Gap;
        yield return WindowRow.Of(UiText.Get("brilerel.research.total", "Total"), string.Empty, string.Empty,
            WindowCell.Number(string.Create(CultureInfo.InvariantCulture, $"{research.Total} %")));
        if (research.Concentrated.Length > 0)
        {
            yield return WindowCell.Line(UiText.Format("brilerel.research.concentrating", "Concentrating on %1% (the casebook stops it)",
                host.Texts?.DiseaseName(research.Concentrated) ?? research.Concentrated));
        }
    }
}
