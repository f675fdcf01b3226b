/*
 * Shows the player's hospital policies as an F9 window in one of two forms. When PolicyScreen
 * reports its art as available, the window reports itself fullscreen and hands drawing, mouse
 * input and tooltips to one PolicyScreen kept in a field. Otherwise Rows lays out stepper and
 * switch rows. Both forms change a policy only by submitting a SetPolicyCommand to the host, and
 * the rows show the stored thousandths as whole percents. The wage raise choice appears only in
 * the rows.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The player's policy, F9. The full screen POLICIES screen where its art is there;
/// the stepper lines remain a fallback otherwise.</summary>
internal sealed class PolicyWindow : UiWindow
{
    /// <summary>
    /// Created once with the window, so a drag begun in one FullscreenMouse call carries on in the
    /// next.
    /// </summary>
    private readonly PolicyScreen _screen = new();

    public override string Title => UiText.Get("brilerel.policy.caption", "Hospital policy");
    public override string? Hotkey => "F9";

    public override bool IsFullscreen(IWindowHost host) => PolicyScreen.IsAvailable(host);

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
        => _screen.Draw(batch, host, origin, mouse);

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
        => _screen.Mouse(host, this, local, mouse, previous);

    public override string? FullscreenTooltip(IWindowHost host, Point local) => PolicyScreen.Tooltip(host, local);

    /// <summary>
    /// Rebuilt from the current policies on each call; every button closes over the values read
    /// now, so its target is fixed when the rows are built.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        var p = host.Simulation.Hospitals[host.Player].Policies;
        // One certainty tip serves both the send home row and the guess cure row.
        string certainty = OriginalTooltips.Get(host, 233,
            "Patients less certainly diagnosed than this are sent home, those more certain than the guess get the cure");

        yield return WindowCell.Line(UiText.Get("brilerel.policy.diagnosis", "Diagnosis"), highlight: true);
        yield return Slider(host, UiText.Get("brilerel.policy.send_home", "Send home below"), PolicyKind.SendHome, p.SendHome, Percent(p.SendHome), certainty);
        yield return Slider(host, UiText.Get("brilerel.policy.guess_cure", "Guess cure from"), PolicyKind.GuessCure, p.GuessCure, Percent(p.GuessCure), certainty);
        yield return Slider(host, UiText.Get("brilerel.policy.stop_procedure", "Stop procedure at"), PolicyKind.StopProcedure, p.StopProcedure, Percent(p.StopProcedure),
            OriginalTooltips.Get(host, 234, "Diagnosis goes on until the doctors are this certain"));
        yield return WindowRow.Gap;
        yield return WindowCell.Line(UiText.Get("brilerel.menu.staff", "Staff"), highlight: true);
        yield return Slider(host, UiText.Get("brilerel.policy.staff_room", "Staff room when tired"), PolicyKind.GoToStaffRoom, p.GoToStaffRoom, Percent(p.GoToStaffRoom),
            OriginalTooltips.Get(host, 235, "How tired staff are before they rest in the staff room"));
        // The two switches of a row share one policy with opposite on values, so one is
        // highlighted and only the other can be clicked.
        yield return WindowRow.Of(
            (WindowCell)UiText.Get("brilerel.policy.staff_leave", "Staff leave their rooms"),
            Switch(host, UiText.Get("brilerel.policy.allowed", "Allowed"), PolicyKind.StaffAllowedToMove, p.StaffAllowedToMove, true)
                .WithTooltip(OriginalTooltips.Get(host, 231, "Staff may leave their rooms to work where they are needed")),
            Switch(host, UiText.Get("brilerel.policy.not_allowed", "Not allowed"), PolicyKind.StaffAllowedToMove, p.StaffAllowedToMove, false)
                .WithTooltip(OriginalTooltips.Get(host, 232, "Staff stay in the rooms you put them in")));
        // PolicyScreen draws no control for GrantWageIncrease, so in this window only these rows
        // set it.
        yield return WindowRow.Of(
            (WindowCell)UiText.Get("brilerel.policy.raises", "Raises staff ask for"),
            Switch(host, UiText.Get("brilerel.staff.grant", "Grant"), PolicyKind.GrantWageIncrease, p.GrantWageIncrease, true)
                .WithTooltip(UiText.Get("brilerel.policy.grant_tooltip",
                    "Raises staff ask for are given at once (the options menu's wage requests)")),
            Switch(host, UiText.Get("brilerel.policy.ask_me", "Ask me"), PolicyKind.GrantWageIncrease, p.GrantWageIncrease, false)
                .WithTooltip(UiText.Get("brilerel.policy.ask_me_tooltip",
                    "You are asked about each raise staff ask for")));
    }

    /// <summary>
    /// Integer division drops the tenths, so 735 thousandths shows as "73 %". The invariant culture
    /// keeps the format fixed across locales.
    /// </summary>
    private static string Percent(int thousandths) => string.Create(CultureInfo.InvariantCulture, $"{thousandths / 10} %");

    /// <summary>
    /// Builds a label, the shown value and four step buttons that share one tooltip. The steps are
    /// 10 or 100 thousandths, one or ten percent, so at 500 the buttons submit 400, 490, 510 and
    /// 600.
    /// </summary>
    private static WindowRow Slider(IWindowHost host, string label, PolicyKind policy, int value, string shown, string tooltip)
        => WindowRow.Of(
            new WindowCell(label) { Tooltip = tooltip },
            WindowCell.Number(shown),
            Step(host, "-10", policy, value - 100).WithTooltip(tooltip),
            Step(host, "-1", policy, value - 10).WithTooltip(tooltip),
            Step(host, "+1", policy, value + 10).WithTooltip(tooltip),
            Step(host, "+10", policy, value + 100).WithTooltip(tooltip));

    /// <summary>
    /// Always enabled; the target value goes to the command without any bound applied here.
    /// </summary>
    private static WindowCell Step(IWindowHost host, string text, PolicyKind policy, int value)
        => WindowCell.Button(text, () => host.Submit(new SetPolicyCommand(policy, value)), enabled: true);

    /// <summary>
    /// Enabled only when a click would change the policy and highlighted when the switch matches
    /// it; a click submits 1 for on and 0 for off.
    /// </summary>
    private static WindowCell Switch(IWindowHost host, string text, PolicyKind policy, bool current, bool on)
        => WindowCell.Button(text, () => host.Submit(new SetPolicyCommand(policy, on ? 1 : 0)), enabled: current != on, highlight: current == on);
}
