/*
 * Shows one patient in one of two ways: as a fullscreen PatientScreen with an optional strip of
 * referral buttons below it, or as a list of stat rows and action buttons. Every entry point first
 * looks the patient up through Patient(host). That lookup returns null once the patient is gone,
 * dying, despawning or belongs to another player, so drawing, input and rows stop and IsDone
 * closes the window. The _referrals flag is refreshed only in IsFullscreen, and FullscreenSize,
 * drawing, mouse and tooltip all read it. The referral button is rebuilt on every call, while the
 * chosen hospital in _referTo persists between frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The floating patient window: the <c>PatientScreen</c> for one patient, with a referral
/// button below it when there are other hospitals.
/// </summary>
internal sealed class PatientWindow(int patientId) : UiWindow
{
    public int PatientId { get; } = patientId;

    private PatientScreen? _screen;
    /// <summary>
    /// Created on first use and then reused, so any state the screen keeps lasts as long as this
    /// window.
    /// </summary>
    private PatientScreen Screen => _screen ??= new(PatientId);

    private bool _confirmHome;
    /// <summary>
    /// -1 means no hospital is chosen yet; ReferPanels replaces any invalid value before it is
    /// used.
    /// </summary>
    private int _referTo = -1;
    private bool _referrals;
    private readonly ResizablePanels _referPanels = new();

    /// <summary>
    /// Leaves room for the 22-pixel button drawn 2 pixels below the patient screen (2 + 22 = 24,
    /// within 26).
    /// </summary>
    private const int ReferHeight = 26;

    /// <summary>The next hospital after (or, with a negative step, before) another, skipping ours.</summary>
    private static int NextHospital(IWindowHost host, int from, int step)
    {
        // With no hospitals the loop never runs and the result is -1.
        var count = host.Simulation.Hospitals.Count;
        for (var tries = 1; tries <= count; tries++)
        {
            // Steps outward from the start index, or from the player's own hospital when from is
            // negative, wrapping around. The double modulo keeps negative steps in range. With 4
            // hospitals, player 1, from 0 and step -1: (0 - 1) % 4 = -1, and (-1 + 4) % 4 = 3.
            // Trying every offset up to count means the last try lands back on the start, which is
            // skipped if it is the player.
            var candidate = (((from < 0 ? host.Player : from) + step * tries) % count + count) % count;
            if (candidate != host.Player && !host.Simulation.Hospitals[candidate].IsVacant) return candidate;
        }

        return -1;
    }

    private List<DialogPanel> ReferPanels(IWindowHost host, Humanoid humanoid)
    {
        // Re-validates the stored choice on each rebuild, because hospitals can become vacant or
        // the list can change between frames.
        if (_referTo < 0 || _referTo >= host.Simulation.Hospitals.Count || _referTo == host.Player
            || host.Simulation.Hospitals[_referTo].IsVacant)
        {
            _referTo = NextHospital(host, -1, 1);
        }

        var name = UiText.Format("brilerel.referral.refer", "Refer to %1%",
            ProgressReportScreen.HospitalName(host, _referTo));
        return
        [
            DialogPanel.Button(new Rectangle(0, PatientScreen.Size.Y + 2, PatientScreen.Size.X, 22), name,
                step =>
                {
                    // A negative step (right click, as the tooltip says) only cycles to the next
                    // occupied hospital. Any other step submits the referral to the currently
                    // shown one.
                    if (step < 0) _referTo = NextHospital(host, _referTo, 1);
                    else host.Submit(new ReferPatientCommand(humanoid.Id, _referTo));
                },
                UiText.Get("brilerel.referral.tooltip", "Send the patient to another player's hospital; right click picks another hospital"))
        ];
    }

    public override bool IsFullscreen(IWindowHost host)
    {
        // The referral strip needs at least one hospital besides the player's and the resizable
        // panel graphics.
        _referrals = host.Simulation.Hospitals.Count > 1 && ResizablePanels.IsAvailable(host);
        return Patient(host) is not null && PatientScreen.IsAvailable(host);
    }

    public override Point FullscreenSize =>
        _referrals ? new Point(PatientScreen.Size.X, PatientScreen.Size.Y + ReferHeight) : PatientScreen.Size;

    public override Vector2? FullscreenPosition => new(-20, 30);

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        // Only a live patient with patient behaviour is drawn; otherwise the window draws nothing.
        if (Patient(host) is not { Behaviour: PatientBehaviour patient } humanoid) return;
        Screen.Draw(batch, host, origin, mouse, humanoid, patient);
        if (!_referrals) return;
        var look = host.Graphics.Resizable;
        var font = ResizablePanels.Font(host);
        foreach (var panel in ReferPanels(host, humanoid))
        {
            var rect = new Rectangle(origin + panel.Area.Location, panel.Area.Size);
            // The pressed look is purely visual while the left button is held over the button; the
            // click itself is handled through _referPanels in FullscreenMouse.
            var pressed = mouse.LeftButton == ButtonState.Pressed && rect.Contains(mouse.X, mouse.Y);
            look.DrawBevel(batch, rect, panel.Colour, pressed, panel.Label, font);
        }
    }

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        if (Patient(host) is not { Behaviour: PatientBehaviour patient } humanoid) return;
        // Anything at or below the bottom edge of the patient screen belongs to the referral
        // strip, which exists only when _referrals is set.
        if (_referrals && local.Y >= PatientScreen.Size.Y)
        {
            _referPanels.Mouse(host, ReferPanels(host, humanoid), local, mouse, previous);
            return;
        }

        Screen.Mouse(host, this, local, mouse, previous, humanoid, patient);
    }

    public override string? FullscreenTooltip(IWindowHost host, Point local)
    {
        if (Patient(host) is not { Behaviour: PatientBehaviour patient } humanoid) return null;
        if (_referrals && local.Y >= PatientScreen.Size.Y) return ResizablePanels.Tooltip(ReferPanels(host, humanoid), local);
        return Screen.Tooltip(host, local, patient);
    }

    public override bool TakesKey(string action) => action == "ingame_patient_gohome";

    public override void FullscreenKey(IWindowHost host, string action)
    {
        // Unlike the other handlers, this one does not require patient behaviour, only a patient
        // that passes the lookup.
        if (Patient(host) is { } humanoid) PatientScreen.GoHome(host, this, humanoid);
    }

    public override string Title => UiText.Get("brilerel.patient.caption", "Patient");

    public override bool IsSameAs(UiWindow other) => other is PatientWindow window && window.PatientId == PatientId;

    public override bool IsDone(IWindowHost host) => Patient(host) is null;

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        if (Patient(host) is not { Behaviour: PatientBehaviour patient } humanoid) yield break;
        var simulation = host.Simulation;

        // Falls back to the raw disease id when no text source is loaded or it has no name for the
        // id.
        var disease = patient.IsDiagnosed
            ? host.Texts?.DiseaseName(patient.DiseaseId) ?? patient.DiseaseId
            : UiText.Get("brilerel.patient.not_diagnosed", "Not diagnosed yet");
        yield return WindowRow.Of(UiText.Get("brilerel.casebook.disease", "Disease"),
            new(disease, null, false, patient.IsDiagnosed, CellAlign.Left, false));
        yield return WindowRow.Of(UiText.Get("brilerel.policy.diagnosis", "Diagnosis"), WindowCell.Number(
            string.Create(CultureInfo.InvariantCulture, $"{Math.Min(100, patient.DiagnosisProgress / 10)} %")));
        yield return WindowRow.Of(UiText.Get("brilerel.patient.health", "Health"),
            WindowCell.Number(StaffLabels.Percent((decimal)patient.Health / 1000m)),
            HealthGraph(patient));
        yield return WindowRow.Of(UiText.Get("brilerel.patient.warmth", "Warmth"),
            WindowCell.Number(StaffLabels.Percent(humanoid.Warmth)));
        yield return WindowRow.Of(UiText.Get("brilerel.patient.thirst", "Thirst"),
            WindowCell.Number(StaffLabels.Percent(patient.Thirst)));
        yield return WindowRow.Of(UiText.Get("brilerel.patient.toilet", "Toilet"),
            WindowCell.Number(StaffLabels.Percent(
                Math.Min(1, (decimal)patient.Bowel / Math.Max(1, simulation.Rules.Needs.BowelOverflows)))));
        yield return WindowRow.Of(UiText.Get("tooltip.handyman_window.happiness", "Happiness"),
            WindowCell.Number(StaffLabels.Percent(humanoid.Happiness)),
            patient.IsSad ? UiText.Get("brilerel.patient.sad", "Sad") : string.Empty);

        if (patient.PayAmount > 0)
        {
            yield return WindowRow.Of(UiText.Get("brilerel.patient.to_pay", "To pay"),
                WindowCell.Number(MoneyText.Format(patient.PayAmount)));
        }

        if (patient.IsInfected)
        {
            // Vaccinated takes precedence over waiting for a nurse, which takes precedence over
            // not vaccinated.
            yield return WindowRow.Of(UiText.Get("brilerel.patient.contagious", "Contagious"),
                patient.IsVaccinated
                    ? UiText.Get("brilerel.patient.vaccinated", "Vaccinated")
                    : patient.IsMarkedForVaccination
                        ? UiText.Get("brilerel.patient.waiting_for_nurse", "Waiting for a nurse")
                        : UiText.Get("brilerel.patient.not_vaccinated", "Not vaccinated"));
        }

        if (patient.TreatmentHistory.Count > 0)
        {
            yield return WindowRow.Of(UiText.Get("brilerel.patient.been_to", "Been to"),
                string.Join(", ", patient.TreatmentHistory.Select(entry => History(simulation, host, entry))));
        }

        if (patient.Question != PatientQuestion.None)
        {
            yield return WindowCell.Line(patient.Question == PatientQuestion.NoDiagnosisRoom
                ? UiText.Get("brilerel.patient.asks_no_diagnosis", "Asks what to do: no diagnosis room left")
                : UiText.Get("brilerel.patient.asks_no_treatment", "Asks what to do: no room to treat them"), false, true);
        }

        yield return WindowRow.Gap;
        // The player's own hospital supplies the case book and the epidemic state used to enable
        // the buttons below.
        var hospital = simulation.Hospitals[host.Player];
        // Guess cure is enabled only for an undiagnosed patient whose disease the hospital has
        // already discovered.
        var discovered = !patient.IsDiagnosed
                         && patient.Disease is { } unknown
                         && hospital.PeekCase(unknown, simulation.Rules.Diseases).Discovered;
        var epidemic = hospital.Epidemics.Current;
        // Vaccination is offered only while the current epidemic is a cover-up with its watch
        // running, and only for an infected patient who is not yet vaccinated or marked for it.
        var coverUp = epidemic is { IsCoverUp: true, IsWatchRunning: true };
        yield return WindowRow.Of(
            _confirmHome
                ? WindowCell.Button(UiText.Get("brilerel.patient.confirm_send_home", "Sure? Send home"),
                        () => host.Submit(new SendPatientHomeCommand(humanoid.Id)))
                    .WithTooltip(OriginalTooltips.Get(host, 94, "Send the patient home"))
                : WindowCell.Button(UiText.Get("brilerel.patient.send_home", "Send home"), () => _confirmHome = true)
                    .WithTooltip(OriginalTooltips.Get(host, 94, "Send the patient home")),
            WindowCell.Button(UiText.Get("brilerel.patient.guess_cure", "Guess cure"),
                    () => host.Submit(new GuessPatientCureCommand(humanoid.Id)), discovered)
                .WithTooltip(OriginalTooltips.Get(host, 96, "Stop diagnosing and guess the cure")),
            WindowCell.Button(UiText.Get("brilerel.patient.vaccinate", "Vaccinate"),
                    () => host.Submit(new VaccinateCommand(humanoid.Id)),
                    coverUp && patient.IsInfected && !patient.IsVaccinated && !patient.IsMarkedForVaccination)
                .WithTooltip(UiText.Get("brilerel.patient.vaccinate_tooltip",
                    "Have a nurse vaccinate this patient during the epidemic")),
            WindowCell.Button(UiText.Get("brilerel.staff.show", "Show"),
                    () => host.CenterOn(humanoid.Tile))
                .WithTooltip(OriginalTooltips.Get(host, 95, "Show the patient in the hospital")),
            WindowCell.Button(UiText.Get("brilerel.queue.caption", "Queue"),
                    () => host.Open(new QueueWindow(patient.TargetId)), QueueWindow.QueueOf(simulation, patient.TargetId) is not null)
                .WithTooltip(OriginalTooltips.Get(host, 97, "Show the queue the patient is in")));

        if (simulation.Hospitals.Count > 1)
        {
            // The row view lists one button per other occupied hospital, instead of the single
            // cycling button used in fullscreen.
            yield return WindowRow.Of(Enumerable.Range(0, simulation.Hospitals.Count)
                .Where(other => other != host.Player && !simulation.Hospitals[other].IsVacant)
                .Select(other => WindowCell.Button(
                    UiText.Format("brilerel.referral.refer", "Refer to %1%", ProgressReportScreen.HospitalName(host, other)),
                    () => host.Submit(new ReferPatientCommand(humanoid.Id, other)))
                    .WithTooltip(UiText.Get("brilerel.referral.tooltip", "Send the patient to another player's hospital; right click picks another hospital")))
                .ToArray());
        }
    }

    /// <summary>The original patient history lines (diagnosis history / treatment history).</summary>
    private static string History(Simulation simulation, IWindowHost host, TreatmentHistoryEntry entry)
    {
        // Any kind other than Room or Diagnosis is shown as cured.
        return entry.Kind switch
        {
            TreatmentHistoryKind.Room => UiText.RoomName(simulation.Content, entry.Id),
            TreatmentHistoryKind.Diagnosis => UiText.Format("brilerel.patient.diagnosed", "diagnosed %1%",
                host.Texts?.DiseaseName(entry.Id) ?? entry.Id),
            _ => "cured"
        };
    }

    /// <summary>The original healthbar, drawn as a short text trail.</summary>
    private static string HealthGraph(PatientBehaviour patient)
    {
        const string Levels = ".:-=+*#";
        // Maps each stored health value (0–1000) onto 7 symbols with integer division: 1000 × 6 /
        // 1000 = 6 gives '#', 999 gives 5 ('*'), 500 gives 3 ('='), and 0 gives '.'. Clamp keeps
        // values outside that range on the first or last symbol.
        return new string(patient.HealthHistory
            .Select(health => Levels[Math.Clamp(health * (Levels.Length - 1) / 1000, 0, Levels.Length - 1)])
            .ToArray());
    }

    /// <summary>
    /// Patients that are dying or despawning, or that belong to another player's hospital, count as
    /// gone, which makes IsDone true and blanks every view.
    /// </summary>
    private Humanoid? Patient(IWindowHost host) =>
        host.Simulation.FindEntity(PatientId) is Humanoid { Behaviour: PatientBehaviour { Phase: not PatientPhase.Dying } } humanoid
        && !humanoid.IsDespawning
        && humanoid.HospitalPlayer == host.Player
            ? humanoid
            : null;
}
