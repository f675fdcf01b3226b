/*
 * Shows every discovered disease of the player's hospital with its charge, reputation, earnings
 * and cure rate, and lets the player change the charge or concentrate research from there. When
 * CasebookScreen reports it is available, drawing, mouse, tooltips and scroll keys all go to that
 * screen; otherwise Rows lays the same data out as a table. The _showPercent flag is shared by the
 * toggle button, each row's charge cell and the Price buttons, and every layout reads it again.
 * Charge changes and research focus are submitted to the host as commands, not applied here.
 */
namespace BrileRel.Client.Ui.Windows;

using BrileRel.Client.Maps;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Economy;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Globalization;

/// <summary>The casebook (F5): every ailment of the player's world with the charge, reputation, cure rate
/// and earnings alongside, because the round-by-round decision is how much to charge - raise it for the
/// maligned ailment (the casebook shows the reputation a charge lands against), cut it where demand has
/// gone, and concentrate research on a disease.</summary>
internal sealed class CasebookWindow : UiWindow
{
    // The casebook paints over the whole screen when its screen is available.
    private readonly CasebookScreen _screen = new();

    public override string Title => UiText.Get("brilerel.casebook.caption", "Drug casebook");

    public override string Hotkey => "F5";

    /// <summary>
    /// The row table from Rows is used only when this returns false.
    /// </summary>
    public override bool IsFullscreen(IWindowHost host) => CasebookScreen.IsAvailable(host);

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse) =>
        _screen.Draw(batch, host, origin, mouse);

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous) =>
        _screen.Mouse(host, this, local, mouse, previous);

    public override string? FullscreenTooltip(IWindowHost host, Point local) => _screen.Tooltip(host, local);

    /// <summary>The wheel buttons scroll the left-hand list.</summary>
    public override bool TakesKey(string action) => action.StartsWith("ingame_scroll_", StringComparison.Ordinal);

    public override void FullscreenKey(IWindowHost host, string action) => _screen.Key(host, action);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        Simulation simulation = host.Simulation;
        // Indexing by host.Player picks the hospital of the player looking at the window.
        Hospital hospital = simulation.Hospitals[host.Player];
        DiseaseRules rules = simulation.Rules.Diseases;
        // The label names the mode the button switches to, not the current one.
        yield return WindowCell.Button(
            _showPercent ? UiText.Get("brilerel.casebook.show_charges", "Show charges") : UiText.Get("brilerel.casebook.show_percent", "Show percent"),
            () => _showPercent = !_showPercent, true, false)
            .WithTooltip(OriginalTooltips.Get(host, 140, "Show the charge as money or as a percentage"));

        // The four blank headings sit over the -5, -1, +1 and +5 buttons, so the header has as
        // many cells as each disease row.
        yield return WindowRow.Of(
            (WindowCell)UiText.Get("brilerel.casebook.disease", "Disease"),
            WindowCell.Number(UiText.Get("brilerel.bank.reputation", "Rep")),
            WindowCell.Number(UiText.Get("brilerel.casebook.charge", "Charge")),
            (WindowCell)"", (WindowCell)"", (WindowCell)"", (WindowCell)"",
            WindowCell.Number(UiText.Get("brilerel.casebook.earned", "Earned")),
            WindowCell.Number(UiText.Get("brilerel.casebook.cured", "Cured")),
            WindowCell.Number(UiText.Get("brilerel.casebook.died", "Died")),
            WindowCell.Number(UiText.Get("brilerel.casebook.away", "Away")),
            WindowCell.Number(UiText.Get("brilerel.casebook.cure", "Cure")),
            (WindowCell)UiText.Get("brilerel.menu.research", "Research"));

        // Only discovered cases are listed. The name falls back to the disease id when there are
        // no texts or no name. Because false sorts before true, real diseases come first, and each
        // group is ordered by name ignoring case.
        foreach ((DiseaseDefinition disease, string name) in DiseaseCatalog.All
            .Where(disease => hospital.PeekCase(disease, rules).Discovered)
            .Select(disease => (Disease: disease, Name: host.Texts?.DiseaseName(disease.Id) ?? disease.Id))
            .OrderBy(entry => entry.Disease.IsPseudo).ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The case is peeked again here because the filter above only kept the disease, not
            // its record.
            DiseaseCase record = hospital.PeekCase(disease, rules);
            // A disease with no reputation of its own shows the hospital's, and values are clamped
            // to 0..1000, so 1200 shows as 1000.
            int reputation = Math.Clamp(record.Reputation ?? hospital.Reputation, 0, 1000);
            // In percent mode a charge shows as, say, "120 %"; otherwise it shows the money that
            // TreatmentPrice works out.
            string price = _showPercent ? string.Create(CultureInfo.InvariantCulture, $"{record.PricePercent} %") : MoneyText.Format(hospital.TreatmentPrice(disease, rules));
            // A pseudo-disease has no cure to make more effective and nothing to concentrate research on, so
            // its row carries neither the cure percentage nor the research button.
            yield return WindowRow.Of(
                new WindowCell(name, null, false, string.Equals(hospital.Research.Concentrated, disease.Id, StringComparison.Ordinal), CellAlign.Left, false),
                WindowCell.Number(reputation.ToString(CultureInfo.InvariantCulture)),
                WindowCell.Number(price),
                this.Price(host, "-5", disease, record.PricePercent - 5),
                this.Price(host, "-1", disease, record.PricePercent - 1),
                this.Price(host, "+1", disease, record.PricePercent + 1),
                this.Price(host, "+5", disease, record.PricePercent + 5),
                WindowCell.Number(MoneyText.Format(record.MoneyEarned)),
                WindowCell.Number(record.Recoveries.ToString(CultureInfo.InvariantCulture)),
                WindowCell.Number(record.Fatalities.ToString(CultureInfo.InvariantCulture)),
                WindowCell.Number(record.TurnedAway.ToString(CultureInfo.InvariantCulture)),
                WindowCell.Number(disease.IsPseudo ? string.Empty : string.Create(CultureInfo.InvariantCulture, $"{record.CureEffectiveness} %")),
                disease.IsPseudo
                    ? string.Empty
                    : WindowCell.Button(
                        string.Equals(hospital.Research.Concentrated, disease.Id, StringComparison.Ordinal)
                            ? UiText.Get("brilerel.casebook.stop", "Stop")
                            : UiText.Get("brilerel.casebook.concentrate", "Concentrate"),
                        () => host.Submit(new ConcentrateResearchCommand(disease.Id)),
                        true,
                        string.Equals(hospital.Research.Concentrated, disease.Id, StringComparison.Ordinal))
                        .WithTooltip(OriginalTooltips.Get(host, 147, "Concentrate research on treating this disease")));
        }
    }

    /// <summary>Show the charge as money or as a percentage of the rule's charge.</summary>
    private bool _showPercent;

    /// <summary>
    /// The target percent is fixed when the row is built, so with a charge of 100 the "+5" button
    /// always asks for 105 until the rows are rebuilt. A target outside 50..200 plays a warning
    /// sound, and the command is submitted in both cases. After a click the display switches to
    /// percent, so the new charge reads as a percentage. A label that starts with '-' picks the
    /// lower-the-charge tooltip.
    /// </summary>
    private WindowCell Price(IWindowHost host, string text, DiseaseDefinition disease, int percent) =>
        WindowCell.Button(text, () =>
        {
            if (percent is < 50 or > 200)
            {
                host.PlaySound("Wrong2.wav");
            }
            host.Submit(new SetTreatmentPriceCommand(disease.Id, percent));
            this._showPercent = true;
        }, true, false)
            .WithTooltip(OriginalTooltips.Get(
                host,
                text.StartsWith('-') ? 145 : 146,
                text.StartsWith('-') ? "Lower the charge" : "Raise the charge"));
}
