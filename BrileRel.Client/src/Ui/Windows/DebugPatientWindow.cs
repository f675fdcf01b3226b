namespace BrileRel.Client.Ui.Windows;
using BrileRel.Sim;
using BrileRel.Sim.Diseases;
using System;
using System.Collections.Generic;

/// <summary>
/// The debug patient chooser: one button per available disease, which makes a patient
/// with that disease. One disease per row, never paged.
/// </summary>
internal sealed class DebugPatientWindow : UiWindow
{
    public DebugPatientWindow(Action<DiseaseDefinition> make) => _make = make;

    public override string Title => UiText.Get("debug_patient_window.caption", "Debug Patient");
    public override bool UsesResizableLook => true;
    public override bool IsSameAs(UiWindow other) => other is DebugPatientWindow;

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        Simulation? simulation = host.Simulation;
        // With no simulation the window has no rows at all.
        if (simulation == null)
            yield break;
        foreach (DiseaseDefinition disease in simulation.Rules.Diseases.AvailableDiseases())
        {
            // Falls back to the raw disease id when there are no texts or no name.
            string name = host.Texts?.DiseaseName(disease.Id) ?? disease.Id;
            // Each button captures its own loop variable, so it makes a patient with the disease
            // on its row.
            yield return WindowRow.Of(WindowCell.Button(name, () => _make(disease))
                with { Tooltip = UiText.Format("tooltip.debug_patient_window.item", "Debug patient with %s", name) });
        }
    }

    private readonly Action<DiseaseDefinition> _make;
}
