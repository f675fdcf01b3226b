using System.Globalization;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content;
using BrileRel.Sim;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui;

/// <summary>
/// The plain text body of the original dynamic information window, before UIF styling is added by
/// the interface layer.
/// </summary>
/// <param name="Lines">One displayed line per entry. Empty lines are deliberate.</param>
/// <param name="Progress">A patient's diagnosis progress bar or a staff member's tiredness bar as a
/// fraction, or <see langword="null"/> when there is none to show.</param>
/// <param name="Dividers">The marks along a staff member's meter, each as a fraction of it.</param>
internal sealed record DynamicInfoLines(
    IReadOnlyList<string> Lines,
    decimal? Progress = null,
    IReadOnlyList<decimal>? Dividers = null)
{
    /// <summary>
    /// Blank lines are kept in Lines for layout but dropped from the one-line text.
    /// </summary>
    public override string ToString() =>
        string.Join("   ", Lines.Where(line => !string.IsNullOrWhiteSpace(line)));
}

/// <summary>
/// Builds the same kind of prioritized status text the original <c>DynamicInfo.cpp</c> keeps for a
/// selected humanoid: what it is doing, and—for the living—how it feels or who it is.
/// </summary>
internal static class DynamicInfo
{
    /// <summary>The strings file the window's lines are read from.</summary>
    private const int GameStrings = 59;

    public static string? Of(Simulation simulation, Humanoid humanoid, OriginalTexts? texts)
    {
        // The fallback is used when there are no original texts or the lookup gives null.
        string S(int index, string fallback) => texts?.String(GameStrings, index) ?? fallback;
        switch (humanoid.Behaviour)
        {
            case PatientBehaviour patient:
                return Join(
                    PatientAction(simulation, patient, S),
                    Contagious(simulation, humanoid, patient, S),
                    Diagnosis(patient, texts, S));
            case VipBehaviour:
                return S(21, "VIP");
            case InspectorBehaviour:
                return S(22, "Health Inspector");
        }

        if (humanoid.Profile is { } profile)
        {
            var name = texts?.Staff.FullName(profile) ?? UiText.Format("brilerel.staff.unnamed", "%1% %2%", profile.Class, humanoid.Id);
            return Join(name, StaffLabels.Doing(simulation, humanoid), S(29, "Tiredness") + " " + StaffLabels.Percent(humanoid.Fatigue));
        }

        return null;
    }

    /// <summary>
    /// The three lines the original builds out of the same state: what the patient is doing, whether
    /// they are contagious, and their diagnosis. Diagnosis progress is shown as a bar while the patient
    /// is undiagnosed and neither dying nor leaving the hospital.
    /// </summary>
    public static DynamicInfoLines? Panel(Simulation simulation, Humanoid humanoid, OriginalTexts? texts)
    {
        string S(int index, string fallback) => texts?.String(GameStrings, index) ?? fallback;
        // A HospitalPlayer outside the list, such as -1, gives no hospital. The stop procedure
        // then defaults to 1000 and the staff meter has no mark.
        var hospital = humanoid.HospitalPlayer >= 0 && humanoid.HospitalPlayer < simulation.Hospitals.Count
            ? simulation.Hospitals[humanoid.HospitalPlayer] : null;
        switch (humanoid.Behaviour)
        {
            case PatientBehaviour patient:
                // A recovered or dying patient shows the diagnosis line instead of a bar, even
                // when undiagnosed.
                var diagnosing = !patient.IsDiagnosed && patient.Phase is not (PatientPhase.GoingHome or PatientPhase.Dying);
                // Max keeps a zero policy from dividing by zero. For example, progress 600 with a
                // stop of 800 gives a bar of 0.75, and progress 900 is capped at 1.
                var stop = Math.Max(1, hospital?.Policies.StopProcedure ?? 1000);
                return new DynamicInfoLines([
                    PatientAction(simulation, patient, S),
                    Contagious(simulation, humanoid, patient, S),
                    diagnosing ? S(15, "Diagnosis progress") : Diagnosis(patient, texts, S)],
                    diagnosing ? Math.Min(1m, patient.DiagnosisProgress / (decimal)stop) : null);
            case VipBehaviour:
                return new DynamicInfoLines([S(21, "VIP")]);
            case InspectorBehaviour:
                return new DynamicInfoLines([S(22, "Health Inspector")]);
        }

        // A humanoid that is neither patient, VIP, inspector nor staff has no panel.
        if (humanoid.Profile is not { } profile) return null;

        // Without original texts, staff are named by class and id.
        var name = texts?.Staff.FullName(profile) ?? UiText.Format("brilerel.staff.unnamed", "%1% %2%", profile.Class, humanoid.Id);
        var janitor = profile.Class == StaffClass.Handyman;
        // A janitor's tiredness line is empty and has no bar.
        return new DynamicInfoLines(
            [name, StaffLabels.Doing(simulation, humanoid), janitor ? string.Empty : S(29, "Tiredness")],
            janitor ? null : Math.Clamp(humanoid.Fatigue, 0m, 1m),
            // The meter is marked where the hospital sends staff to the staff room.
            janitor || hospital is null ? null : [hospital.Policies.GoToStaffRoom / 1000m]);
    }

    /// <summary>
    /// The lines of the machine window: its own name, then its remaining strength and times used
    /// (DI.cpp lines 108–141).
    /// </summary>
    public static string OfMachine(Simulation simulation, RoomObject machine, OriginalTexts? texts)
    {
        string S(int index, string fallback) => texts?.String(GameStrings, index) ?? fallback;
        var name = UiText.ObjectName(simulation.Content, machine.ObjectType);
        var state = machine.Machine;
        return Join(name, Format(S(31, "Strength %d"), state.Strength), Format(S(32, "Times used %d"), state.TimesUsed));
    }

    private static string PatientAction(Simulation simulation, PatientBehaviour patient, Func<int, string, string> s)
    {
        // Only a room target gives a destination. Otherwise the queueing and walking lines fall
        // through to empty.
        var destination = simulation.FindEntity(patient.TargetId) is Room target ? UiText.RoomName(simulation.Content, target.RoomType) : null;
        return patient.Phase switch
        {
            PatientPhase.Dying => s(5, "Dying"),
            PatientPhase.GoingHome => patient.IsCured ? s(9, "Cured") : patient.HomeMood == PatientHomeMood.SadMoney ? s(20, "Prices too high") : s(11, "Sent home"),
            PatientPhase.Waiting => s(6, "Awaiting decision"),
            // '000_007' prints "Queueing for %s" and '000_008' "On my way to %s" (UIF pages 44–45).
            PatientPhase.InDoorQueue when destination is not null => Format(s(7, "Queueing for %s"), destination),
            PatientPhase.WalkingToRoom when destination is not null => Format(s(8, "On my way to %s"), destination),
            _ => string.Empty,
        };
    }

    private static string Contagious(Simulation simulation, Humanoid humanoid, PatientBehaviour patient, Func<int, string, string> s)
    {
        // The contagious line appears only while the patient's own hospital is covering up an
        // epidemic. The range check keeps an out-of-range HospitalPlayer from indexing the list.
        if (!patient.IsInfected || humanoid.HospitalPlayer < 0 || humanoid.HospitalPlayer >= simulation.Hospitals.Count || simulation.Hospitals[humanoid.HospitalPlayer].Epidemics.Current is not { IsCoverUp: true })
            return string.Empty;
        // "I am contagious" is DI.cpp's '200_026'; "I am no longer contagious" follows a vaccination.
        return patient.IsVaccinated ? UiText.Get("dynamic_info.patient.actions.epidemic_vaccinated", "I am no longer contagious") : s(26, "I am contagious");
    }

    private static string Diagnosis(PatientBehaviour patient, OriginalTexts? texts, Func<int, string, string> s)
    {
        if (patient.Phase is PatientPhase.GoingHome or PatientPhase.Dying)
            return string.Empty;
        if (patient.IsDiagnosed && patient.Disease is { } disease)
        {
            var name = texts?.DiseaseName(disease.Id) ?? disease.Id;
            // Progress runs to 1000. Below that the disease is shown as a guess even when
            // IsDiagnosed is set.
            if (patient.DiagnosisProgress >= 1000)
                return patient.EmergencyIndex == 0
                    // '200_013' "Diagnosed: %s" / '200_023' "Emergency: %s" (UIF page 67).
                    ? Format(s(13, "Diagnosed: %s"), name)
                    : Format(s(23, "Emergency: %s"), name);
            return Format(s(14, "Guessed diagnosis: %s"), name);
        }

        // Progress out of 1000 is shown in tenths, capped at 100. For example, 1000 shows 100 %,
        // and so does 1500.
        return $"{s(15, "Diagnosis progress")} {Math.Min(100, patient.DiagnosisProgress / 10)} %";
    }

    private static string Format(string template, object value)
    {
        // Invariant culture keeps numbers free of culture-specific separators.
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        // Only the first "%s" is replaced, or failing that the first "%d". A template with neither
        // gets the value appended after a space.
        var index = template.IndexOf("%s", StringComparison.Ordinal);
        index = index >= 0 ? index : template.IndexOf("%d", StringComparison.Ordinal);
        return index >= 0 ? template[..index] + text + template[(index + 2)..] : template + " " + text;
    }

    /// <summary>
    /// Empty parts, such as a non-contagious patient's line, vanish instead of leaving a gap of
    /// separators.
    /// </summary>
    private static string Join(params string[] lines) =>
        string.Join("   ", lines.Where(line => !string.IsNullOrWhiteSpace(line)));
}
