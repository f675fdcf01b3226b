/*
 * Shows the player's waiting faxes in one of two ways: as paper sheets on a fullscreen fax machine
 * drawn by a FaxScreen when one is available, or otherwise as plain window rows. Messages builds
 * the sheets and Rows builds the rows. Both read the same hospital state, in the order that
 * Pending lists as keys. Every answer is sent to the host as a command and never changes the
 * simulation directly. Digits typed on the keypad build up in _code, which both views share, and
 * Validate checks them against FaxCodes. Static helpers turn reports and offers into translated
 * lines, with English fallbacks.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Staff;
using BrileRel.Sim.Diseases;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// Shows the faxes waiting for the player, with their answers, and the keypad
/// for the numbered fax codes.
/// </summary>
internal sealed class FaxWindow : UiWindow
{
    /// <summary>
    /// Digits typed so far. Both keypad paths cap it at 10 characters. Cancel clears it, and so
    /// does Validate, before the code is checked.
    /// </summary>
    private string _code = string.Empty;
    /// <summary>
    /// Does the fullscreen drawing and hit testing, and is only ever given the first waiting
    /// message.
    /// </summary>
    private readonly FaxScreen _screen = new();

    /// <summary>
    /// English fallbacks for a VIP's remark in free-build mode. The report's expiry modulo the
    /// array length picks one: an expiry of 10 gives index 1 and the text key suffix 2.
    /// </summary>
    static readonly string[] FreeBuildRemarks =
    [
        "It is a very nice hospital you have there! Not very hard to get it working without money limitations though, eh?",
        "I'm no economist, but I think I could run this hospital too if you know what I mean...",
        "A very well run hospital. Watch out for the recession though! Right... you don't have to worry about that.",
    ];

    public override string Title => UiText.Get("brilerel.toolbar.faxes", "Faxes");
    /// <summary>
    /// The typed digits, readable from outside while the field stays private.
    /// </summary>
    internal string Code => _code;
    public override string? Hotkey => "C";

    /// <summary>
    /// The fax is fullscreen whenever FaxScreen says it can be shown; otherwise the host lays out
    /// Rows instead.
    /// </summary>
    public override bool IsFullscreen(IWindowHost host)
        => FaxScreen.IsAvailable(host);

    /// <summary>
    /// Only the first message is drawn; the rest wait behind it until it is answered. When nothing
    /// waits, null is passed.
    /// </summary>
    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
        => _screen.Draw(batch, host, origin, mouse, Messages(host).FirstOrDefault());

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        // Rebuilt the same way as in DrawFullscreen, so a clicked choice index refers to the sheet
        // that was drawn.
        var current = Messages(host).FirstOrDefault();
        // Clicked returns a key string for the hit area. A null or unmatched key falls through
        // every case and does nothing.
        switch (_screen.Clicked(local, mouse, previous, current))
        {
            case "close":
                host.PlaySound("no4.wav");
                host.Close(this);
                break;
            case "cancel":
                _code = string.Empty;
                break;
            case "correct":
                // Removes the last digit and leaves an empty code as it is.
                _code = _code.Length > 0 ? _code[..^1] : _code;
                break;
            // With an empty code, "validate" matches no case, so pressing it does nothing.
            case "validate" when _code.Length > 0:
                Validate(host);
                break;
            // Keypad keys arrive as "key" plus their label: "key7" gives "7" and plays Fax_7.wav.
            // A label that is not a digit plays no sound but is still appended.
            case { } clicked when clicked.StartsWith("key", StringComparison.Ordinal):
                var digit = clicked[3..];
                if (char.IsDigit(digit[0])) host.PlaySound("Fax_" + digit + ".wav");
                // Same 10-digit cap that the Key cells enforce in the row view.
                if (_code.Length < 10) _code += digit;
                break;
            case { } clicked when clicked.StartsWith("choice", StringComparison.Ordinal) && current is not null:
                host.PlaySound("selectx.wav");
                // "choice1" selects Choices[1] of the sheet being shown; the action submits that
                // sheet's answer command.
                current.Choices[int.Parse(clicked[6..], System.Globalization.CultureInfo.InvariantCulture)].Action();
                // Pending is called without the win letter, so a pending win letter is not
                // counted. The window closes once Pending lists at most one fax.
                if (Pending(host.Simulation, host.Player).Count() <= 1) host.Close(this);
                break;
        }
    }

    /// <summary>
    /// One-line emergency offer for the row view. The bonus shown is the amount per cured patient,
    /// not the total.
    /// </summary>
    static string EmergencyOfferText(IWindowHost host, Emergency offer)
        => UiText.Format("brilerel.fax.emergency_offer", "Emergency: %1% patients with %2%, cure %3% %% for %4% each.", offer.Victims, DiseaseName(host, offer.DiseaseId), offer.Percentage, MoneyText.Format(offer.Bonus));

    /// <summary>
    /// One-line epidemic offer for the row view, naming the disease and the fine for declaring it.
    /// </summary>
    static string EpidemicOfferText(IWindowHost host, Epidemic epidemic)
        => UiText.Format("brilerel.fax.epidemic_offer", "Epidemic of %1%: declare it and pay %2%, or try to cover it up.", DiseaseName(host, epidemic.DiseaseId), MoneyText.Format(epidemic.DeclareFine));

    /// <summary>The waiting faxes as papers for the fullscreen fax, each with
    /// its choices and their actions.</summary>
    internal List<FaxMessage> Messages(IWindowHost host)
    {
        // Sheets are added in the same order as the keys from Pending, with the win letter first
        // when the host has one pending.
        Simulation simulation = host.Simulation;
        Hospital hospital = simulation.Hospitals[host.Player];
        var messages = new List<FaxMessage>();
        if (host.IsWinLetterPending)
        {
            // Decides which text the first choice shows; both texts run the same StartLevel
            // action.
            bool more = host.HasNextLevel;
            // Without a next level the first choice shows the main-menu text with the same action,
            // which ends the campaign with the win movie.
            messages.Add(new FaxMessage(
                new List<string>(WinLetterLines(host)),
                new[]
                {
                    (more ? host.Texts?.Named("fax.choices.accept_new_level") ?? "Move on to the next level" : host.Texts?.Named("fax.choices.return_to_main_menu") ?? "Return to the main menu", true, (Action)(() => host.StartLevel(true))),
                    (host.Texts?.Named("fax.choices.decline_new_level") ?? "Continue playing a while longer", true, (Action)(() => host.DeclineWinLetter())),
                }));
        }
        if (hospital.Vips.IsInvitationPending)
        {
            // Prefers the VIP's name from the original texts; otherwise the invited name is shown
            // as a numbered VIP.
            var vip = host.Texts?.VipName(hospital.Vips.InvitedName) ?? UiText.Format("brilerel.fax.vip_number", "VIP %1%", hospital.Vips.InvitedName);
            // The original invitation text carries a %s, which is replaced by the VIP name;
            // without texts, a formatted English line is used instead.
            messages.Add(new FaxMessage(
                new[] { host.Texts?.String(44, 187)?.Replace("%s", vip, StringComparison.Ordinal) ?? UiText.Format("brilerel.fax.vip_visit", "%1% would like to visit your hospital.", vip) },
                new[]
                {
                    (host.Texts?.String(44, 184) ?? "Invite the VIP", true, (Action)(() => host.Submit(new AnswerVipCommand(true)))),
                    (host.Texts?.String(44, 185) ?? UiText.Get("brilerel.fax.refuse_tooltip", "Turn the VIP down"), true, (Action)(() => host.Submit(new AnswerVipCommand(false)))),
                }));
        }
        // Each report sheet has a single choice, which submits CloseReportCommand with the
        // report's kind.
        if (hospital.Vips.Report is { } vipReport)
        {
            var lines = new List<string>();
            lines.AddRange(VipReportLines(host, vipReport));
            messages.Add(new FaxMessage(
                lines,
                new[] { (host.Texts?.String(44, 189) ?? "Close", true, (Action)(() => host.Submit(new CloseReportCommand(FaxReport.Vip)))) }));
        }
        if (hospital.Emergencies.Report is { } emergencyReport)
        {
            var lines = new List<string>();
            lines.AddRange(EmergencyReportLines(host, emergencyReport));
            messages.Add(new FaxMessage(
                lines,
                new[] { (host.Texts?.String(44, 38) ?? "Close", true, (Action)(() => host.Submit(new CloseReportCommand(FaxReport.Emergency)))) }));
        }
        // One sheet per disease report. Each close submits only FaxReport.Disease, with no disease
        // id, so the simulation decides which report goes.
        foreach (var report in hospital.DiseaseReports)
        {
            var lines = new List<string>();
            lines.AddRange(DiseaseReportLines(host, report));
            messages.Add(new FaxMessage(
                lines,
                new[] { (host.Texts?.String(44, 55) ?? "A new disease has been found", true, (Action)(() => host.Submit(new CloseReportCommand(FaxReport.Disease)))) }));
        }
        if (hospital.Epidemics.Report is { } epidemicReport)
        {
            var lines = new List<string>();
            lines.AddRange(EpidemicReportLines(host, epidemicReport));
            messages.Add(new FaxMessage(
                lines,
                new[] { (host.Texts?.String(44, 173) ?? "Close", true, (Action)(() => host.Submit(new CloseReportCommand(FaxReport.Epidemic)))) }));
        }
        var emergency = hospital.Emergencies.Current;
        // An emergency is offered only until it is accepted. After that its sheet disappears,
        // while the emergency itself stays current.
        if (emergency is not null && !emergency.IsAccepted)
        {
            var lines = new List<string>();
            lines.AddRange(EmergencyStartLines(host, emergency));
            messages.Add(new FaxMessage(
                lines,
                new[]
                {
                    (host.Texts?.String(44, 15) ?? "Accept the emergency", true, (Action)(() => host.Submit(new AnswerEmergencyCommand(true)))),
                    (host.Texts?.String(44, 16) ?? UiText.Get("brilerel.fax.refuse_emergency_tooltip", "Send the emergency elsewhere"), true, (Action)(() => host.Submit(new AnswerEmergencyCommand(false)))),
                }));
        }
        var epidemic = hospital.Epidemics.Current;
        // The epidemic sheet stays up only while FaxExpires is positive.
        if (epidemic is not null && epidemic.FaxExpires > 0)
        {
            var lines = new List<string>();
            lines.AddRange(EpidemicStartLines(host, epidemic));
            // AnswerEpidemicCommand gets true for covering up and false for declaring, matching
            // the texts of the two buttons.
            messages.Add(new FaxMessage(
                lines,
                new[]
                {
                    (host.Texts?.String(44, 165) ?? "Declare the epidemic", true, (Action)(() => host.Submit(new AnswerEpidemicCommand(false)))),
                    (host.Texts?.String(44, 166) ?? "Try to cover it up", true, (Action)(() => host.Submit(new AnswerEpidemicCommand(true)))),
                }));
        }
        // Every patient of this player who has an open question gets a sheet.
        foreach (Humanoid patient in Asking(simulation, host.Player))
        {
            var behaviour = (PatientBehaviour)patient.Behaviour;
            // The id is copied into a local so that the answer closures capture the number, not
            // the patient object.
            int id = patient.Id;
            // Local helper shared by all three choices of this patient's sheet.
            void Answer(PatientAnswer answer) => host.Submit(new AnswerPatientCommand(id, answer));
            if (behaviour.Question == PatientQuestion.NoDiagnosisRoom)
            {
                // Guessing a cure is enabled only when the patient has a disease and this
                // hospital's case for it is marked discovered.
                bool known = behaviour.Disease is not null && simulation.Hospitals[host.Player].PeekCase(behaviour.Disease, simulation.Rules.Diseases).Discovered;
                var lines = new List<string>();
                lines.AddRange(NoDiagnosisRoomLines(host, behaviour, known));
                messages.Add(new FaxMessage(
                    lines,
                    new[]
                    {
                        (host.Texts?.String(44, 212) ?? "Send them home", true, (Action)(() => Answer(PatientAnswer.SendHome))),
                        (host.Texts?.String(44, 213) ?? "Take a chance on the likeliest cure", known, (Action)(() => Answer(PatientAnswer.GuessCure))),
                        (host.Texts?.String(44, 214) ?? "Ask them to wait", true, (Action)(() => Answer(PatientAnswer.Wait))),
                    }));
            }
            else
            {
                // Any question other than NoDiagnosisRoom gets the no-treatment sheet.
                var lines = new List<string>();
                lines.AddRange(NoTreatmentRoomLines(host, behaviour));
                // The research choice is enabled only when PatientBehaviour.CanGoToResearch allows
                // it for this patient.
                messages.Add(new FaxMessage(
                    lines,
                    new[]
                    {
                        (host.Texts?.String(44, 43) ?? "Send them home", true, (Action)(() => Answer(PatientAnswer.SendHome))),
                        (host.Texts?.String(44, 44) ?? "Ask them to wait", true, (Action)(() => Answer(PatientAnswer.Wait))),
                        (host.Texts?.String(44, 45) ?? "Send them to research", PatientBehaviour.CanGoToResearch(simulation, patient), (Action)(() => Answer(PatientAnswer.Research))),
                    }));
            }
        }
        return messages;
    }

    /// <summary>Keys of the waiting faxes, in the order the papers are listed.</summary>
    public static IEnumerable<string> Pending(Simulation simulation, int player, bool winLetter = false)
    {
        // The win letter is listed only when the caller passes true, whereas Messages asks the
        // host. Its key has nothing after the colon.
        if (winLetter) yield return "winletter:";
        var hospital = simulation.Hospitals[player];
        // Most keys include an expiry, so two faxes of one kind with different expiries give
        // different keys. Disease reports also include the disease id, and patient keys are the
        // patient id alone.
        if (hospital.Vips.IsInvitationPending) yield return "vip:" + hospital.Vips.InvitationExpires;
        if (hospital.Vips.Report is { } report) yield return "vipreport:" + report.Expires;
        if (hospital.Emergencies.Report is { } result) yield return "emergencyreport:" + result.Expires;
        foreach (var found in hospital.DiseaseReports) yield return "diseasereport:" + found.DiseaseId + ":" + found.Expires;
        if (hospital.Epidemics.Report is { } inspection) yield return "epidemicreport:" + inspection.Expires;
        // Same conditions as Messages: an emergency that is not yet accepted, and an epidemic
        // whose FaxExpires is above zero.
        if (hospital.Emergencies.Current is { IsAccepted: false } offer) yield return "emergency:" + offer.OfferExpires;
        if (hospital.Epidemics.Current is { FaxExpires: > 0 } suspicion) yield return "epidemic:" + suspicion.DiseaseId + ":" + suspicion.FaxExpires;
        foreach (var patient in Asking(simulation, player)) yield return "patient:" + patient.Id;
    }

    /// <summary>
    /// Row view used when the fax is not fullscreen. Each kind of fax yields rows in the same order
    /// as Messages, followed by the keypad.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        Simulation simulation = host.Simulation;
        Hospital hospital = simulation.Hospitals[host.Player];
        // Stays false when no fax produced a row, and then the "No faxes waiting." line is shown.
        bool any = false;

        if (hospital.Vips.IsInvitationPending)
        {
            any = true;
            var name = host.Texts?.VipName(hospital.Vips.InvitedName) ?? UiText.Format("brilerel.fax.vip_number", "VIP %1%", hospital.Vips.InvitedName);
            yield return WindowRow.Of(
                UiText.Format("brilerel.fax.vip_visit", "%1% would like to visit your hospital.", name),
                WindowCell.Button(UiText.Get("brilerel.fax.invite", "Invite"), () => host.Submit(new AnswerVipCommand(true))).WithTooltip(UiText.Get("brilerel.fax.invite_tooltip", "Invite the VIP to visit your hospital")),
                WindowCell.Button(UiText.Get("brilerel.fax.refuse", "Refuse"), () => host.Submit(new AnswerVipCommand(false))).WithTooltip(UiText.Get("brilerel.fax.refuse_tooltip", "Turn the VIP down")));
        }
        if (hospital.Vips.Report is { } vipReport)
        {
            any = true;
            foreach (var line in VipReportLines(host, vipReport)) yield return WindowCell.Line(line);
            // The button cell is a record, so the tooltip is set with a with-expression on a copy.
            yield return WindowCell.Button(host.Texts?.String(44, 189) ?? "Close", () => host.Submit(new CloseReportCommand(FaxReport.Vip))) with
            {
                Tooltip = UiText.Get("brilerel.fax.close_tooltip", "Close this fax"),
            };
        }
        if (hospital.Emergencies.Report is { } emergencyReport)
        {
            any = true;
            foreach (var line in EmergencyReportLines(host, emergencyReport)) yield return WindowCell.Line(line);
            yield return WindowCell.Button(host.Texts?.String(44, 38) ?? "Close", () => host.Submit(new CloseReportCommand(FaxReport.Emergency))) with
            {
                Tooltip = UiText.Get("brilerel.fax.close_tooltip", "Close this fax"),
            };
        }
        foreach (var report in hospital.DiseaseReports)
        {
            any = true;
            foreach (var line in DiseaseReportLines(host, report)) yield return WindowCell.Line(line);
            yield return WindowCell.Button(host.Texts?.String(44, 55) ?? "A new disease has been found", () => host.Submit(new CloseReportCommand(FaxReport.Disease))) with
            {
                Tooltip = UiText.Get("brilerel.fax.close_tooltip", "Close this fax"),
            };
        }
        if (hospital.Epidemics.Report is { } epidemicReport)
        {
            any = true;
            foreach (var line in EpidemicReportLines(host, epidemicReport)) yield return WindowCell.Line(line);
            yield return WindowCell.Button(host.Texts?.String(44, 173) ?? "Close", () => host.Submit(new CloseReportCommand(FaxReport.Epidemic))) with
            {
                Tooltip = UiText.Get("brilerel.fax.close_tooltip", "Close this fax"),
            };
        }
        var emergency = hospital.Emergencies.Current;
        if (emergency is not null && !emergency.IsAccepted)
        {
            any = true;
            yield return WindowRow.Of(EmergencyOfferText(host, emergency),
                WindowCell.Button(UiText.Get("brilerel.fax.accept", "Accept"), () => host.Submit(new AnswerEmergencyCommand(true))).WithTooltip(UiText.Get("brilerel.fax.accept_tooltip", "Take the emergency in")),
                WindowCell.Button(UiText.Get("brilerel.fax.refuse", "Refuse"), () => host.Submit(new AnswerEmergencyCommand(false))).WithTooltip(UiText.Get("brilerel.fax.refuse_emergency_tooltip", "Send the emergency elsewhere")));
        }
        var epidemic = hospital.Epidemics.Current;
        if (epidemic is not null && epidemic.FaxExpires > 0)
        {
            any = true;
            yield return WindowRow.Of(EpidemicOfferText(host, epidemic),
                WindowCell.Button(UiText.Get("brilerel.fax.declare", "Declare"), () => host.Submit(new AnswerEpidemicCommand(false))).WithTooltip(UiText.Get("brilerel.fax.declare_tooltip", "Declare the epidemic and pay the fine")),
                WindowCell.Button(UiText.Get("brilerel.fax.cover_up", "Cover up"), () => host.Submit(new AnswerEpidemicCommand(true))).WithTooltip(UiText.Get("brilerel.fax.cover_up_tooltip", "Try to cure every infected patient before the health inspector comes")));
        }
        foreach (Humanoid patient in Asking(simulation, host.Player))
        {
            any = true;
            var behaviour = (PatientBehaviour)patient.Behaviour;
            bool wantsDiagnosis = behaviour.Question == PatientQuestion.NoDiagnosisRoom;
            // Diagnosis progress is kept in tenths of a percent. Integer division and a cap turn
            // it into percent: 735 gives 73, and 1200 gives 100.
            var text = wantsDiagnosis
                ? UiText.Format("brilerel.fax.patient_no_diagnosis", "Patient %1%: no diagnosis room left, diagnosed %2% %%.", patient.Id, Math.Min(100, behaviour.DiagnosisProgress / 10))
                : UiText.Format("brilerel.fax.patient_no_treatment", "Patient %1%: no room to treat %2%.", patient.Id, DiseaseName(host, behaviour.DiseaseId));
            // The text cell comes first, then Wait and Send home, which every asking patient gets.
            var cells = new List<WindowCell>
            {
                text,
                WindowCell.Button(UiText.Get("brilerel.fax.wait", "Wait"), () => host.Submit(new AnswerPatientCommand(patient.Id, PatientAnswer.Wait))).WithTooltip(UiText.Get("brilerel.fax.wait_tooltip", "Ask the patient to wait in the hospital")),
                WindowCell.Button(UiText.Get("brilerel.patient.send_home", "Send home"), () => host.Submit(new AnswerPatientCommand(patient.Id, PatientAnswer.SendHome))).WithTooltip(UiText.Get("tooltip.queue_window.patient_dropdown.send_home", "Send the patient home")),
            };
            // Unlike in Messages, Guess cure here is not limited to discovered diseases.
            if (wantsDiagnosis)
                cells.Add(WindowCell.Button(UiText.Get("brilerel.patient.guess_cure", "Guess cure"), () => host.Submit(new AnswerPatientCommand(patient.Id, PatientAnswer.GuessCure))).WithTooltip(UiText.Get("brilerel.fax.guess_cure_tooltip", "Treat the patient for the likeliest disease")));
            else if (PatientBehaviour.CanGoToResearch(simulation, patient))
                cells.Add(WindowCell.Button(UiText.Get("brilerel.menu.research", "Research"), () => host.Submit(new AnswerPatientCommand(patient.Id, PatientAnswer.Research))).WithTooltip(UiText.Get("brilerel.fax.research_tooltip", "Send the patient to the research department")));
            // Opens the patient's own window, keyed by id.
            cells.Add(WindowCell.Button(UiText.Get("brilerel.patient.caption", "Patient"), () => host.Open(new PatientWindow(patient.Id))).WithTooltip(UiText.Get("brilerel.fax.patient_tooltip", "Look at the patient")));
            yield return new WindowRow(cells);
        }
        // The empty-list line is dimmed.
        if (!any) yield return WindowCell.Line(UiText.Get("brilerel.fax.none", "No faxes waiting."), dim: true);

        // The keypad follows the faxes whether or not any are waiting; "-" stands for an empty
        // code.
        yield return WindowRow.Gap;
        yield return WindowRow.Of(UiText.Get("brilerel.fax.code", "Code"), _code.Length > 0 ? _code : "-");
        // Two rows of five digit keys, "12345" and then "67890".
        yield return new WindowRow("12345".Select(digit => Key(digit.ToString())).ToList());
        yield return new WindowRow("67890".Select(digit => Key(digit.ToString())).ToList());
        // All three buttons are disabled while the code is empty. Correct's slice has no length
        // check of its own and depends on that.
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("graphics_window.cancel", "Cancel"), () => _code = string.Empty, _code.Length > 0).WithTooltip(UiText.Get("brilerel.fax.clear_tooltip", "Clear the code")),
            WindowCell.Button(UiText.Get("brilerel.fax.correct", "Correct"), () => _code = _code[..^1], _code.Length > 0).WithTooltip(UiText.Get("brilerel.fax.correct_tooltip", "Delete the last digit")),
            WindowCell.Button(UiText.Get("brilerel.fax.validate", "Validate"), () => Validate(host), _code.Length > 0).WithTooltip(UiText.Get("brilerel.fax.validate_tooltip", "Send the code")));
    }

    /// <summary>Lines for a VIP's report on the hospital.</summary>
    internal static IEnumerable<string> VipReportLines(IWindowHost host, VipReport report)
    {
        // The same VIP name fallback as in the invitation.
        var vip = host.Texts?.VipName(report.Name) ?? UiText.Format("brilerel.fax.vip_number", "VIP %1%", report.Name);
        // Each Advice pairs a position in the original texts with an English fallback, and Text
        // fills its placeholders with the arguments.
        yield return new Advice(44, 192, "%s has made a report on your hospital:", null).Text(host.Texts, vip);
        if (host.Simulation.Rules.FreeBuild)
        {
            // For example, an expiry of 7 with three remarks gives index 1 and the key
            // "fax.vip_visit_result.remarks.free_build.2".
            var index = (int)(report.Expires % FreeBuildRemarks.Length);
            yield return UiText.Get("fax.vip_visit_result.remarks.free_build." + (index + 1), FreeBuildRemarks[index]);
            // In free build the report stops after the remark, with no rating, reputation or grant
            // lines.
            yield break;
        }
        // The text position moves with the rating, and Remark gives the fallback: a rating of 2
        // reads position 197 with the superb fallback.
        yield return new Advice(44, 195 + report.Remark, Remark(report.Remark), null).Text(host.Texts);
        // A reputation change of zero adds no line.
        if (report.ReputationPercent > 0) yield return new Advice(44, 194, "Your reputation has gone up.", null).Text(host.Texts);
        else if (report.ReputationPercent < 0) yield return new Advice(44, 195, "Your reputation has gone down.", null).Text(host.Texts);
        // A grant line appears only for a positive grant.
        if (report.Grant > 0) yield return new Advice(44, 193, "You have been given a grant of %d.", null).Text(host.Texts, report.Grant);
    }

    /// <summary>Lines for an emergency's result: the rescued, and the bonus.</summary>
    internal static IEnumerable<string> EmergencyReportLines(IWindowHost host, EmergencyReport report)
    {
        yield return new Advice(44, 41, "You saved %d of the %d people in the emergency.", null).Text(host.Texts, report.Rescued, report.Total);
        // The earnings line is left out in free build, where the rescue count is the whole report.
        if (!host.Simulation.Rules.FreeBuild) yield return new Advice(44, 40, "The most you could have earned was %d. You earned %d.", null).Text(host.Texts, report.MaxBonus, report.Earned);
    }

    /// <summary>The winning letter's paragraphs, from the translated letter
    /// when there is one, else from the letters in the original texts, with a
    /// short fallback when neither has the letter.</summary>
    internal static IEnumerable<string> WinLetterLines(IWindowHost host)
    {
        Simulation simulation = host.Simulation;
        Hospital hospital = simulation.Hospitals[host.Player];
        // Letters are parsed first so that a translated letter can replace one of them by index.
        var letters = Letters(host.Texts);
        // Letters 1 to 4 rotate with the game month, and 8 is added on the last level. Month 6
        // gives 6 % 4 + 1 = 3 with a next level, and 11 without one.
        int index = simulation.Date.MonthOfGame % 4 + 1 + (host.HasNextLevel ? 0 : 8);
        var translated = TranslatedLetter(host.Texts, index);
        // A translated letter is used only when it has at least three paragraphs. The list is
        // padded with empty letters so the index can be assigned.
        if (translated is { Count: >= 3 })
        {
            while (letters.Count <= index) letters.Add(new List<string>());
            letters[index] = translated;
        }
        // A letter with fewer than three paragraphs, or none at all, gets the short congratulation
        // and the salary offer when one was made.
        if (index >= letters.Count || letters[index].Count < 3)
        {
            yield return UiText.Get("brilerel.progress.won", "Congratulations! You have met every goal of this level.");
            if (hospital.SalaryOffer > 0) yield return UiText.Get("brilerel.progress.new_salary", "Your new salary") + ": " + MoneyText.Format(hospital.SalaryOffer);
            yield break;
        }
        // The first three paragraphs receive, in turn, the player's name, the salary offer and the
        // next level's title. Any later paragraph is printed as it stands.
        var arguments = new object[][] { new object[] { host.PlayerName }, new object[] { hospital.SalaryOffer }, new object[] { host.NextLevelTitle ?? string.Empty } };
        for (int i = 0; i < letters[index].Count; i++)
        {
            var paragraph = letters[index][i];
            // Blank paragraphs are skipped but still use up their position, so the arguments stay
            // tied to paragraph positions 0 to 2.
            if (string.IsNullOrWhiteSpace(paragraph)) continue;
            // With no texts passed in, the paragraph itself serves as the format for its single
            // argument.
            yield return i < arguments.Length ? new Advice(0, 0, paragraph, null).Text(null, arguments[i]) : paragraph;
        }
    }

    /// <summary>The letter's paragraphs from the named texts, numbered from 1,
    /// or null when there are none.</summary>
    static List<string>? TranslatedLetter(BrileRel.Content.OriginalTexts? texts, int index)
    {
        var paragraphs = new List<string>();
        // Reads letter.{index}.1, letter.{index}.2 and so on until a number is missing. Null texts
        // end the loop at once and give null.
        for (var number = 1; texts?.Named($"letter.{index}.{number}") is { } paragraph; number++)
            paragraphs.Add(paragraph.Replace("//", string.Empty, StringComparison.Ordinal));
        return paragraphs.Count > 0 ? paragraphs : null;
    }

    /// <summary>The letters in section 39 of the original texts: "." starts the
    /// next letter, ".." ends the list, and "//" ends a paragraph.</summary>
    internal static List<List<string>> Letters(BrileRel.Content.OriginalTexts? texts)
    {
        // Letter 0 collects any text before the first "." marker, so real letters are numbered
        // from 1, matching the index in WinLetterLines.
        var letters = new List<List<string>> { new() { string.Empty } };
        // At most 999 strings are read, and a missing string stops the parse early.
        for (var i = 1; texts is not null && i < 1000; i++)
        {
            var announcement = texts.String(39, i);
            if (announcement is null) break;
            if (announcement == ".")
            {
                // Each "." opens a new letter, which starts with one empty paragraph.
                letters.Add(new List<string> { string.Empty });
                continue;
            }
            if (announcement == "..")
            {
                // ".." drops the letter opened last. For example, "A//", "B", ".", ".." gives
                // [["A", "B"]], with no empty letter at the end.
                letters.RemoveAt(letters.Count - 1);
                break;
            }
            var paragraphs = letters[^1];
            // Text is appended to the open paragraph, so strings without "//" run together with no
            // separator.
            paragraphs[^1] += announcement.Replace("//", string.Empty, StringComparison.Ordinal);
            // After a "//" a new empty paragraph opens. A letter ending this way keeps a blank
            // last paragraph, which WinLetterLines skips but which counts towards its three.
            if (announcement.Contains("//", StringComparison.Ordinal)) paragraphs.Add(string.Empty);
        }
        return letters;
    }

    /// <summary>
    /// Lines for an emergency offer: where it happened, how many people and which disease, what is
    /// needed to cure it, and the reward.
    /// </summary>
    internal static IEnumerable<string> EmergencyStartLines(IWindowHost host, Emergency offer)
    {
        BrileRel.Sim.Simulation simulation = host.Simulation;
        // The town text is chosen by the offer's expiry modulo 9, giving positions 27 to 35: an
        // expiry of 40 gives 31.
        var locationIndex = 27 + (int)((ulong)offer.OfferExpires % 9);
        var location = new Advice(44, locationIndex, "a nearby town", null).Text(host.Texts);
        var disease = DiseaseName(host, offer.DiseaseId);
        yield return new Advice(44, 18, "There has been an emergency at %s.", null).Text(host.Texts, location);
        // For a single victim, the named singular text is used with the disease put in place of
        // %s.
        yield return offer.Victims == 1
            ? host.Texts?.Named("fax.emergency.num_disease_singular")?.Replace("%s", disease, StringComparison.Ordinal) ?? "There is 1 person with " + disease + " needing immediate attention."
            : new Advice(44, 19, "There are %d people with %s needing immediate attention.", null).Text(host.Texts, offer.Victims, disease);
        // The default cure line, kept when the disease has no treatment rooms in the catalogue or
        // when everything is in place.
        var cure = new Advice(44, 21, "You can cure this.", null).Text(host.Texts);
        if (BrileRel.Sim.Diseases.DiseaseCatalog.Find(offer.DiseaseId) is { TreatmentRooms.Count: > 0 } treatment)
        {
            // When the pharmacy is the only treatment room, the line states this hospital's cure
            // effectiveness for the disease instead, and "%%" is turned into "%".
            if (treatment.TreatmentRooms is { Count: 1 } rooms && rooms[0] == "pharmacy")
            {
                var hospital = simulation.Hospitals[host.Player];
                cure = new Advice(44, 20, "You can cure %s with %d%% efficiency.", null).Text(host.Texts, disease, hospital.PeekCase(treatment, simulation.Rules.Diseases).CureEffectiveness).Replace("%%", "%", StringComparison.Ordinal);
            }
            // Only the last treatment room is checked for being built and staffed.
            var room = treatment.TreatmentRooms[^1];
            bool built = simulation.Entities.OfType<Room>().Any(r => r.RoomType == room && r.IsActive && RoomVisits.Owner(simulation, r) == host.Player);
            // Counts as employed when the room needs no staff, or when at least one employee of
            // that kind exists. Here one surgeon is enough, unlike the two that
            // DiseaseRequirements counts.
            bool employed = RoomStaff(room) is not var (kind, _) || StaffOfCategory(simulation, host.Player, kind) > 0;
            var roomName = UiText.RoomLongName(host, room);
            // Empty when the room needs no staff. The name is only used when staff is missing, and
            // that requires a kind.
            var staffName = RoomStaff(room) is var (kind2, _) ? StaffTitle(host, kind2) : string.Empty;
            // An unbuilt room asks for the room, plus the staff when none are employed; a built
            // but unstaffed room asks only for the staff.
            if (!built)
            {
                cure = employed
                    ? new Advice(44, 23, "You need to build a %s", null).Text(host.Texts, roomName) + "."
                    : new Advice(44, 22, "You need to build a %s and employ a %s", null).Text(host.Texts, roomName, staffName) + ".";
            }
            else if (!employed)
            {
                cure = new Advice(44, 24, "You need to employ a %s", null).Text(host.Texts, staffName) + ".";
            }
        }
        yield return cure;
        // The bonus shown is the total: for example, 400 per patient times 5 victims shows 2000.
        yield return simulation.Rules.FreeBuild ? host.Texts?.Named("fax.emergency.free_build") ?? "If you are successful your reputation will increase, but if you fail your reputation will be seriously dented." : new Advice(44, 26, "The bonus is %d for each patient you cure.", null).Text(host.Texts, offer.Bonus * offer.Victims);
    }

    /// <summary>
    /// Four fixed lines: the disease, the fine for declaring it, and the conditions and risk of a
    /// cover-up.
    /// </summary>
    internal static IEnumerable<string> EpidemicStartLines(IWindowHost host, Epidemic epidemic)
    {
        yield return new Advice(44, 168, "Your hospital has an epidemic of %s.", null).Text(host.Texts, DiseaseName(host, epidemic.DiseaseId));
        yield return new Advice(44, 169, "Declaring it costs a fine of %d.", null).Text(host.Texts, epidemic.DeclareFine);
        yield return new Advice(44, 170, "If you cover it up, you must cure everyone infected before the health inspector arrives.", null).Text(host.Texts);
        yield return new Advice(44, 171, "If anyone infected is found, you will be fined and your reputation will suffer.", null).Text(host.Texts);
    }

    /// <summary>The lines for a patient who cannot be cured here: the disease,
    /// and the room or staff missing for the cure.</summary>
    internal static IEnumerable<string> NoTreatmentRoomLines(IWindowHost host, PatientBehaviour patient)
    {
        // After the disease line comes a one-space line used as a gap, the reason, and then the
        // question.
        yield return new Advice(44, 51, "Disease: %s", null).Text(host.Texts, DiseaseName(host, patient.DiseaseId));
        yield return " ";
        // The generic reason stays when requirements are null, or when more than one room is
        // missing.
        var reason = new Advice(44, 50, "You cannot cure this disease in your hospital.", null).Text(host.Texts);
        if ((patient.Disease is { } catalogued && DiseaseRequirements(host.Simulation, host.Player, catalogued) is var (rooms, staff)))
        {
            // With one missing room, asks for the room and its staff when that staff kind is also
            // short, and for the room alone otherwise. With no missing rooms, asks only for the
            // first missing staff kind.
            if (rooms.Count == 1 && RoomStaff(rooms[0]) is var (kind, _) && staff.Any(s => s.Kind == kind)) reason = new Advice(44, 47, "If you build a %s and employ a %s you can cure it.", null).Text(host.Texts, UiText.RoomLongName(host, rooms[0]), StaffTitle(host, kind));
            else if (rooms.Count == 1) reason = new Advice(44, 48, "You need to build a %s to cure it.", null).Text(host.Texts, UiText.RoomLongName(host, rooms[0]));
            else if (rooms.Count == 0 && staff.Count > 0) reason = new Advice(44, 49, "You need to employ a %s to cure it.", null).Text(host.Texts, StaffTitle(host, staff[0].Kind));
        }
        yield return reason;
        yield return new Advice(44, 52, "What do you want to do?", null).Text(host.Texts);
    }

    internal static IEnumerable<string> NoDiagnosisRoomLines(IWindowHost host, PatientBehaviour patient, bool known)
    {
        yield return new Advice(44, 216, "This patient has been through every diagnosis room you have, without a diagnosis.", null).Text(host.Texts);
        yield return " ";
        // Only when the disease is known. Progress is capped at 1000, divided by 10 and rounded as
        // a decimal with half to even: 735 gives 74, and 725 gives 72.
        if (known) yield return new Advice(44, 218, "The diagnosis is %d%% sure the patient has %s.", null).Text(host.Texts, (int)Math.Round(Math.Min(1000, patient.DiagnosisProgress) / 10m), DiseaseName(host, patient.DiseaseId)).Replace("%%", "%", StringComparison.Ordinal);
        yield return new Advice(44, 217, "What do you want to do?", null).Text(host.Texts);
    }

    /// <summary>The rooms a cure needs that are not built and the staff it
    /// lacks, or null when nothing is missing.</summary>
    internal static (List<string> Rooms, List<(string Kind, int Count)> Staff)? DiseaseRequirements(Simulation simulation, int player, DiseaseDefinition disease)
    {
        // A room type counts as missing when the player owns no active room of that type.
        var rooms = new List<string>();
        var staff = new Dictionary<string, int>();
        foreach (var roomType in disease.TreatmentRooms)
        {
            if (!simulation.Entities.OfType<Room>().Any(room => room.RoomType == roomType && room.IsActive && RoomVisits.Owner(simulation, room) == player)) rooms.Add(roomType);
            if (RoomStaff(roomType) is var (kind, count))
            {
                int have = StaffOfCategory(simulation, player, kind);
                // The shortfall of each kind keeps the largest gap over all rooms: an operating
                // theatre needs 2 surgeons, so with 1 employed it records Surgeon 1.
                if (have < count) staff[kind] = Math.Max(staff.GetValueOrDefault(kind), count - have);
            }
        }
        // Null only when no room and no staff is missing.
        return rooms.Count > 0 || staff.Count > 0 ? (rooms, staff.Select(pair => (pair.Key, pair.Value)).ToList()) : null;
    }

    /// <summary>
    /// Surgeons, psychiatrists and researchers are fixed for the few room types listed. Other rooms
    /// take one doctor or one nurse from RoomVisits.RequiredStaff, and null means the room needs no
    /// staff.
    /// </summary>
    static (string Kind, int Count)? RoomStaff(string roomType) => roomType switch
    {
        "operating_theatre" => ("Surgeon", 2),
        "psych" => ("Psychiatrist", 1),
        "research" or "dna_fixer" => ("Researcher", 1),
        _ => RoomVisits.RequiredStaff(roomType) switch { BehaviourKind.Doctor => ("Doctor", 1), BehaviourKind.Nurse => ("Nurse", 1), _ => null },
    };

    /// <summary>
    /// Counts the player's employed staff who match the kind. Nurse and Doctor compare the staff
    /// class, the other kinds use profile flags, and an unknown kind matches no one.
    /// </summary>
    static int StaffOfCategory(Simulation simulation, int player, string kind) => StaffLabels.Employed(simulation, player).Count(h => kind switch
    {
        "Nurse" => h.Profile.Class == StaffClass.Nurse,
        "Doctor" => h.Profile.Class == StaffClass.Doctor,
        "Surgeon" => h.Profile.IsSurgeon,
        "Psychiatrist" => h.Profile.IsPsychiatrist,
        "Researcher" => h.Profile.IsResearcher,
        _ => false,
    });

    /// <summary>
    /// Any kind not listed, including Doctor, gets the doctor title.
    /// </summary>
    internal static string StaffTitle(IWindowHost host, string kind) => kind switch
    {
        "Nurse" => host.Texts?.String(34, 3) ?? "Nurse",
        "Surgeon" => host.Texts?.String(34, 6) ?? "Surgeon",
        "Psychiatrist" => host.Texts?.String(34, 7) ?? "Psychiatrist",
        "Researcher" => host.Texts?.String(34, 9) ?? "Researcher",
        _ => host.Texts?.String(34, 5) ?? "Doctor",
    };

    /// <summary>
    /// A disease report names the disease, then adds its cause, symptoms and cure from the texts,
    /// each one only when it is not empty.
    /// </summary>
    internal static IEnumerable<string> DiseaseReportLines(IWindowHost host, DiseaseReport report)
    {
        yield return new Advice(44, 61, "Your staff have discovered a new disease. It is %s.", null).Text(host.Texts, DiseaseName(host, report.DiseaseId));
        if (host.Texts?.Disease(report.DiseaseId) is { } text)
        {
            if (!string.IsNullOrEmpty(text.Cause)) yield return text.Cause;
            if (!string.IsNullOrEmpty(text.Symptoms)) yield return text.Symptoms;
            if (!string.IsNullOrEmpty(text.Cure)) yield return text.Cure;
        }
    }

    internal static IEnumerable<string> EpidemicReportLines(IWindowHost host, EpidemicReport report)
    {
        var disease = DiseaseName(host, report.DiseaseId);
        // A successful cover-up gives three lines with the compensation paid and stops there.
        if (report.Outcome == EpidemicOutcome.CoveredUp)
        {
            yield return new Advice(44, 177, "The epidemic of %s has been covered up.", null).Text(host.Texts, disease);
            yield return new Advice(44, 178, "The health inspector found nothing to report.", null).Text(host.Texts);
            yield return new Advice(44, 179, "You have been paid compensation of %d.", null).Text(host.Texts, report.Amount);
            yield break;
        }
        yield return new Advice(44, 175, "The epidemic of %s was not contained.", null).Text(host.Texts, disease);
        yield return new Advice(44, 176, "The health inspector has reported your hospital.", null).Text(host.Texts);
        // Any outcome other than FinedWithReputation or Evacuated gets the plain fine text.
        yield return report.Outcome switch
        {
            EpidemicOutcome.FinedWithReputation => new Advice(44, 181, "You have been fined %d and your reputation has suffered.", null).Text(host.Texts, report.Amount),
            EpidemicOutcome.Evacuated => new Advice(44, 182, "Your hospital is being evacuated.", null).Text(host.Texts),
            _ => new Advice(44, 180, "You have been fined %d.", null).Text(host.Texts, report.Amount),
        };
    }

    /// <summary>
    /// Lower ratings are better: 3 or less is superb, 4 to 7 good, 8 to 10 average, and anything
    /// above is poor.
    /// </summary>
    static string Remark(int rating) => rating switch
    {
        <= 3 => UiText.Get("brilerel.fax.remark_superb", "A superb hospital. I was most impressed."),
        <= 7 => UiText.Get("brilerel.fax.remark_good", "A good hospital, well run."),
        <= 10 => UiText.Get("brilerel.fax.remark_average", "An average hospital. It could do better."),
        _ => UiText.Get("brilerel.fax.remark_poor", "A poor hospital. Things must improve."),
    };

    /// <summary>
    /// A digit key, disabled once the code reaches 10 characters.
    /// </summary>
    WindowCell Key(string digit) => WindowCell.Button(digit, () => _code += digit, _code.Length < 10).WithTooltip(UiText.Format("brilerel.fax.type_digit", "Type %1%", digit));

    void Validate(IWindowHost host)
    {
        // The code is cleared before checking, so every validation resets the keypad whatever the
        // result.
        var code = _code;
        _code = string.Empty;
        // An unknown code matches no case and ends with the refusal sound.
        switch (FaxCodes.Check(code))
        {
            case FaxCode.Hello:
                host.PlaySound("fax_yes.wav");
                return;
            case FaxCode.Cheats:
                host.Adviser.Say(UiText.Get("adviser.cheats.th_cheat", "Congratulations, you have unlocked cheats!"), Environment.TickCount64);
                host.Open(new CheatsWindow());
                host.UnlockCheatsMenu();
                host.PlaySound("fax_yes.wav");
                return;
            // When ToggleCheat gives null, the guard fails and the code is refused like an unknown
            // one.
            case FaxCode.Toggle when FaxCodes.ToggleCheat(code) is var (cheat, flag, onSpeech, offSpeech):
                {
                    // Read before the command is submitted, so the adviser's speech describes the
                    // state being switched away from.
                    bool wasOn = host.Simulation.Hospitals[host.Player].ActiveCheats.HasFlag(flag);
                    host.Submit(new CheatCommand(cheat));
                    // Builds the key for the adviser text. Any cheat not listed uses the last
                    // name.
                    var cheatName = cheat switch
                    {
                        CheatKind.ToggleSpawnRate => "roujin",
                        CheatKind.ToggleNoRest => "norest",
                        CheatKind.ToggleQueueJump => "queuejump",
                        _ => "superdoctor",
                    };
                    // The speeches from FaxCodes serve as fallbacks for the translated adviser
                    // lines.
                    host.Adviser.Say(wasOn ? UiText.Get("adviser.cheats." + cheatName + "_off_cheat", offSpeech) : UiText.Get("adviser.cheats." + cheatName + "_on_cheat", onSpeech), Environment.TickCount64);
                    host.PlaySound("fax_yes.wav");
                    return;
                }
        }
        host.PlaySound("fax_no.wav");
    }

    /// <summary>
    /// Patients with an open question who are not despawning and who belong to this player's
    /// hospital.
    /// </summary>
    static IEnumerable<Humanoid> Asking(Simulation simulation, int player)
        => simulation.Entities.OfType<Humanoid>().Where(humanoid => humanoid is { Behaviour: PatientBehaviour { Question: not PatientQuestion.None } } && !humanoid.IsDespawning && humanoid.HospitalPlayer == player);

    /// <summary>
    /// Falls back to the raw disease id when there are no texts or no name for it.
    /// </summary>
    static string DiseaseName(IWindowHost host, string diseaseId)
        => host.Texts?.DiseaseName(diseaseId) ?? diseaseId;
}
