using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Content;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Staff;
using StaffPerson = BrileRel.Sim.Entities.Humanoid;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// A staff member's request for better pay. It is drawn on the original's own sheet where that
/// is available and as plain rows otherwise. Granting pays the rise; refusing lets the person go.
/// </summary>
/// <remarks>
/// <see cref="DefaultPosition"/> opens the dialog over the middle of the view.
/// </remarks>
internal sealed partial class StaffRiseWindow : UiWindow
{
    /// <summary>
    /// An excuse index outside 0 to 5, including the default -1, counts as none given, and
    /// Complaint draws one the first time it runs.
    /// </summary>
    public StaffRiseWindow(int staffId, int amount, int text = -1)
    {
        StaffId = staffId;
        Amount = amount;

        // An excuse outside the six lines is drawn when the complaint is first written.
        _excuse = text >= 0 && text < 6 ? text : -1;
    }

    /// <summary>The index of the person asking, which is how the window is told apart.</summary>
    public int StaffId { get; }

    /// <summary>The pence of the rise that would satisfy them this time.</summary>
    public int Amount { get; }

    /// <summary>Caption.</summary>
    public override string Title => UiText.Get("brilerel.staff.asks_for_raise", "Asks for a raise");

    /// <summary>
    /// There is one window per staff member, so a second request from the same person counts as
    /// this window.
    /// </summary>
    public override bool IsSameAs(UiWindow other) =>
        other is StaffRiseWindow staffRise && staffRise.StaffId == StaffId;

    /// <summary>
    /// Escape does not close this one: the request has to be answered.
    /// </summary>
    public override bool ClosesWithEsc => false;

    public override bool MustPause => true;

    /// <summary>
    /// The window ends itself once the person is gone, fired, employed elsewhere or no longer
    /// asking.
    /// </summary>
    public override bool IsDone(IWindowHost host) => Staff(host) is null;

    /// <summary>
    /// Midway up the view.
    /// </summary>
    public override Vector2? DefaultPosition => new(0.5f, 0.5f);

    /// <inheritdoc/>
    public override bool IsFullscreen(IWindowHost host) => StaffRiseScreen.IsAvailable(host);

    /// <inheritdoc/>
    public override Point FullscreenSize => StaffRiseScreen.Size;

    /// <inheritdoc/>
    public override Vector2? FullscreenPosition => new(0.5f, 0.5f);

    /// <summary>
    /// The line the person says, holding the wage and the amount they are after, followed by
    /// what they are asking for.
    /// </summary>
    /// <param name="host">Strings and buildings.</param>
    /// <param name="staff">The staff member.</param>
    /// <returns>The whole sentence, asking and offering both.</returns>
    public string Complaint(IWindowHost host, StaffPerson staff)
    {
        int wage = staff.Profile.Wage;

        // Resigning and being poached have lines of their own, so no excuse is drawn for them and
        // _excuse may stay -1.
        if (_excuse < 0 && staff.RaiseReason is not (RaiseReason.DefiniteQuit or RaiseReason.Poached))
        {
            int[] excuses = staff.RaiseReason switch
            {
                RaiseReason.TiredRise or RaiseReason.TiredPayment => [0],
                RaiseReason.Payment => [2, 4, 5],
                _ => [1, 2, 3, 4, 5],
            };

            // The excuse is drawn once and kept in _excuse, so the sentence stays the same from
            // frame to frame and between the sheet and the plain rows. The tired requests always
            // use excuse 0, and a plain payment request picks 2, 4 or 5.
            _excuse = excuses[System.Random.Shared.Next(excuses.Length)];
        }

        // Excuse n reads text 3, 4 + n, so the six excuses are texts 4 to 9. The poached line gets
        // the wage plus the rise and the other hospital's name, which is left empty when PoachedBy
        // is out of range. The general line gets the rise and then the new total.
        string complaint = staff.RaiseReason switch
        {
            RaiseReason.DefiniteQuit => host.Texts?.String(3, 3) ??
                "That's it, I'm leaving. I've had enough of this place.",
            RaiseReason.Poached => FormatLua(host.Texts?.String(3, 10) ?? "I've been offered %d by %s. Match it or I'm off.",
                wage + Amount,
                staff.PoachedBy >= 0 && staff.PoachedBy < host.Simulation.Hospitals.Count
                    ? host.Simulation.Hospitals[staff.PoachedBy].Name : string.Empty),
            _ => FormatLua(host.Texts?.String(3, 4 + _excuse) ?? "I'm worn out. I need a proper rest, and %d more, or I'm walking out of this job.",
                Amount, wage + Amount),
        };

        return complaint + " " + Offer(staff);
    }

    /// <summary>
    /// What the person is asking for, with its amount where there is one.
    /// </summary>
    /// <param name="staff">The staff member.</param>
    /// <returns>The offer, wearing its money amount.</returns>
    public static string Offer(StaffPerson staff)
    {
        // A tired payment and a poacher's offer are paid once, not a lasting rise (the Sim's
        // IsOneOffPayment). Resigning carries no amount.
        return staff.RaiseReason switch
        {
            RaiseReason.TiredPayment or RaiseReason.Poached => UiText.Format("brilerel.staff.asks_payment", "Asks for a one-off payment of %1%",
                MoneyText.Format(staff.RaiseRequest)),
            RaiseReason.DefiniteQuit => UiText.Get("brilerel.staff.will_quit", "Will quit whatever the answer"),
            _ => UiText.Format("brilerel.staff.asks_rise", "Asks for a rise of %1%",
                MoneyText.Format(staff.RaiseRequest)),
        };
    }

    /// <summary>
    /// C style printing of a format text: each %s or %d takes the next argument, a %% becomes a
    /// percent sign, and a marker left without an argument stays as it is.
    /// </summary>
    internal static string FormatLua(string text, params object[] arguments)
    {
        // next belongs to this one call and moves on only when a %d or %s takes an argument. "%d
        // by %s" with 1200 and "Ward" gives "1200 by Ward". With only 1200 it gives "1200 by %s".
        // Arguments are written in the invariant culture, so there is no group separator.
        int next = 0;

        return LuaPlaceholder().Replace(text, match =>
        {
            if (match.Value == "%%")
            {
                return "%";
            }

            return next < arguments.Length
                ? Convert.ToString(arguments[next++], CultureInfo.InvariantCulture) ?? string.Empty
                : match.Value;
        });
    }

    /// <summary>
    /// %% is tried before %d and %s, so "%%d" gives a literal "%d" and takes no argument.
    /// </summary>
    [GeneratedRegex("%%|%[ds]")]
    private static partial Regex LuaPlaceholder();

    /// <inheritdoc/>
    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        if (Staff(host) is { } staff)
        {
            _screen.Draw(batch, host, origin, mouse, staff, Complaint(host, staff));
        }
    }

    /// <inheritdoc/>
    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        switch (_screen.Clicked(local, mouse, previous))
        {
            case "accept":
                // A button answers only when the press began and ended on it.
                Answer(host, grant: true);
                break;
            case "decline":
                Answer(host, grant: false);
                break;
        }
    }

    /// <inheritdoc/>
    public override string? FullscreenTooltip(IWindowHost host, Point local) =>
        Staff(host) is { } staff ? StaffRiseScreen.Tooltip(host, local, staff.Profile) : null;

    /// <summary>
    /// The plain rows: who is asking, their wage and skill, the complaint and the two answers.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        if (Staff(host) is not { } staff)
        {
            yield break;
        }

        StaffProfile profile = staff.Profile;

        yield return WindowCell.Line(StaffLabels.Name(host, staff), false, true);

        yield return WindowCell.Line(host.Texts?.Staff.Profession(profile.Class) ?? profile.Class.ToString(), true, false);

        yield return WindowRow.Of([UiText.Get("brilerel.staff.wage", "Wage"), WindowCell.Number(MoneyText.Format(profile.Wage), false, false)]);

        yield return WindowRow.Of([UiText.Get("brilerel.staff.skill", "Skill"), WindowCell.Number(StaffLabels.Skill(profile), false, false)]);

        yield return WindowRow.Gap;

        yield return WindowCell.Line(Complaint(host, staff), false, false);

        yield return WindowRow.Gap;

        yield return WindowRow.Of(
        [
            WindowCell.Button(UiText.Get("brilerel.staff.grant", "Grant"), () => Answer(host, grant: true), true, false)
                .WithTooltip(OriginalTooltips.Get(host, 236, "Give the pay rise")),
            WindowCell.Button(UiText.Get("brilerel.staff.refuse", "Refuse"), () => Answer(host, grant: false), true, false)
                .WithTooltip(OriginalTooltips.Get(host, 237, "Refuse the pay rise: the person leaves")),
        ]);
    }

    /// <summary>
    /// Submits the answer with its sound and closes the window at once.
    /// </summary>
    private void Answer(IWindowHost host, bool grant)
    {
        host.PlaySound(grant ? "bonusal2.wav" : "selectx.wav");
        host.Submit(new AnswerRaiseCommand(StaffId, grant));
        // The window closes at once rather than waiting for IsDone to turn true.
        host.Close(this);
    }

    private StaffPerson? Staff(IWindowHost host)
    {
        StaffPerson? staff = host.Simulation.FindEntity(StaffId) as StaffPerson;

        // Any of these leaves nothing to answer, which makes IsDone true and Rows empty.
        return staff is null || staff.Profile is null || staff.IsFired || !staff.HasRaiseRequest ||
               staff.Employer != host.Player
            ? null
            : staff;
    }

    // The excuse line the general complaint uses; -1 until one is drawn.
    private int _excuse;

    private readonly StaffRiseScreen _screen = new();
}
