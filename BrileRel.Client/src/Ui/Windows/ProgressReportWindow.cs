/*
 * Builds the progress report for the player's hospital. It lists each end-of-level goal from the
 * rules' end conditions with the live figure, the target phrased as a win or lose threshold, and a
 * status, followed by cured, died, visitor and reputation totals. In full-screen mode the screen
 * object draws, takes mouse input and supplies tooltips. The static helpers render the goals: Name
 * gives each criterion a headline, Tooltip the hint sentence, and Format the figure in money,
 * percent or plain form. LevelEndWindow also uses Name for its loss reason.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using BrileRel.Client;
using BrileRel.Sim;
using BrileRel.Sim.Economy;

using System.Globalization;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The end-of-level goals and where the player stands against each.</summary>
internal sealed class ProgressReportWindow : UiWindow
{
  public override string Title => UiText.Get("brilerel.progress.caption", "Progress report");
  public override string Hotkey => "F7";
  private readonly ProgressReportScreen _screen = new ProgressReportScreen();

  public override bool IsFullscreen(IWindowHost host) => ProgressReportScreen.IsAvailable(host);
  public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse) => _screen.Draw(batch, host, origin, mouse);
  public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous) => _screen.Mouse(host, this, local, mouse, previous);
  /// <summary>
  /// In full-screen mode, tooltips come from the screen's lookup at the local point, not from the
  /// row cells built below.
  /// </summary>
  public override string? FullscreenTooltip(IWindowHost host, Point local) => ProgressReportScreen.Tooltip(host, local);

  public override IEnumerable<WindowRow> Rows(IWindowHost host)
  {
    Simulation sim = host.Simulation;
    Hospital hospital = sim.Hospitals[host.Player];
    IReadOnlyList<ProgressEntry> report = sim.Rules.EndConditions.ProgressReport(sim, hospital);
    // With no goals the window shows only this line, without the totals.
    if (report.Count == 0)
    {
      yield return WindowCell.Line(UiText.Get("brilerel.progress.no_goals", "This level has no goals."), true);
      yield break;
    }

    yield return WindowRow.Of(
      UiText.Get("brilerel.progress.goal", "Goal"),
      WindowCell.Number(UiText.Get("brilerel.progress.now", "Now")),
      WindowCell.Number(UiText.Get("brilerel.progress.target", "Target")),
      string.Empty);

    foreach (ProgressEntry entry in report)
    {
      EndGoal goal = entry.Goal;
      // Measure can return null. The Now cell then shows "-", the goal counts as not met, and the
      // tooltip receives 0.
      decimal? value = EndConditions.Measure(sim, hospital, goal.Criterion);
      // AtLeast sets the direction. A target of 40 is met by 40 or more when AtLeast is true, and
      // by 40 or less otherwise.
      bool met = value.HasValue && (goal.AtLeast ? value.Value >= goal.Value : value.Value <= goal.Value);
      string name = Name(goal.Criterion);
      WindowCell title = new WindowCell(name, OnClick: null, Highlight: false, Dim: entry.IsLoseGoal, Align: CellAlign.Left)
        .WithTooltip(Tooltip(host, goal.Criterion, entry.IsLoseGoal, goal.Value, value ?? 0m));
      yield return WindowRow.Of(
        title,
        WindowCell.Number(value.HasValue ? Format(goal.Criterion, value.Value) : "-"),
        WindowCell.Number(UiText.Format(entry.IsLoseGoal
          ? goal.AtLeast ? "brilerel.progress.lose_above" : "brilerel.progress.lose_below"
          : goal.AtLeast ? "brilerel.progress.at_least" : "brilerel.progress.at_most",
          entry.IsLoseGoal
          ? goal.AtLeast ? "lose above %1%" : "lose below %1%"
          : goal.AtLeast ? "at least %1%" : "at most %1%", Format(goal.Criterion, goal.Value))),
        entry.IsLoseGoal
          ? UiText.Format("brilerel.progress.warning", "warning %1% %%", (int)(entry.Progress.GetValueOrDefault() * 100))
          : met ? UiText.Get("brilerel.progress.met", "met") : string.Empty);
    }

    yield return WindowRow.Gap;
    yield return WindowRow.Of(
      UiText.Get("brilerel.casebook.cured", "Cured"), WindowCell.Number(hospital.Cured.ToString(CultureInfo.InvariantCulture)),
      UiText.Get("brilerel.casebook.died", "Died"), WindowCell.Number(hospital.Deaths.ToString(CultureInfo.InvariantCulture)));
    yield return WindowRow.Of(
      UiText.Get("graphs.visitors", "Visitors"), WindowCell.Number(hospital.Visitors.ToString(CultureInfo.InvariantCulture)),
      UiText.Get("graphs.reputation", "Reputation"), WindowCell.Number(hospital.Reputation.ToString(CultureInfo.InvariantCulture)));
  }

  /// <summary>The headline for each criterion.</summary>
  public static string Name(EndCriterion criterion) => criterion switch
  {
    EndCriterion.Reputation => UiText.Get("graphs.reputation", "Reputation"),
    EndCriterion.Balance => UiText.Get("brilerel.progress.bank_balance", "Bank balance"),
    EndCriterion.PercentageCured => UiText.Get("brilerel.progress.patients_cured", "Patients cured"),
    EndCriterion.NumCured => UiText.Get("brilerel.progress.number_cured", "Number cured"),
    EndCriterion.PercentageKilled => UiText.Get("brilerel.progress.patients_killed", "Patients killed"),
    EndCriterion.Value => UiText.Get("bank_manager.hospital_value", "Hospital value"),
    EndCriterion.StaffHappiness => UiText.Get("brilerel.progress.staff_happiness", "Staff happiness"),
    EndCriterion.PatientHappiness => UiText.Get("brilerel.progress.patient_happiness", "Patient happiness"),
    _ => UiText.Get("brilerel.progress.months_played", "Months played"),
  };

  /// <summary>The sentence shown for this goal and the hospital's current state, with the goal and the
  /// live figure beside it; the year is printed in full and the month by name.</summary>
  internal static string? Tooltip(IWindowHost host, BrileRel.Sim.Economy.EndCriterion criterion, bool isLoseGoal, decimal target, decimal now)
  {
    // Both figures are rounded down before they are printed.
    long goal = (long)Math.Floor(target);
    // Floor, not a cast, so 49.9 prints 49 and -2.5 prints -3.
    long current = (long)Math.Floor(now);

    // Looks up the hint text (strings.dat 64) and converts it: the first `%d` becomes the goal, the
    // second the current figure. Falls back to the given template when no text stands behind the request.
    string Original(int index, string fallback) => string.Format(
      CultureInfo.InvariantCulture, ToComposite(host.Texts?.String(64, index) ?? fallback), goal, current);

    // Win goals take the "over" texts and lose goals the "under" ones. Only the happiness and
    // months cases read this.
    bool wantedAbove = !isLoseGoal;
    // Reputation and balance use the same text for win and lose goals. The months case treats a
    // goal that divides by 12 as a year: 24 prints "year 2002". The current month is shifted back
    // by one first, so 30 gives (29 / 12) + 2000 = 2002 and 24 gives 2001.
    return criterion switch
    {
      EndCriterion.Reputation => UiText.Format("tooltip.status.reputation", "Your Reputation should not be less than %d. Currently it's %d", goal, current),
      EndCriterion.Balance => UiText.Format("tooltip.status.balance", "Your bank balance should not be less than %d. Currently it's %d", goal, current),
      EndCriterion.NumCured => Original(4, "You need to cure %d patients. Currently you have cured %d"),
      EndCriterion.PercentageKilled => Original(5, "You should kill less than %d% of your patients. Currently you have killed %d%"),
      EndCriterion.Value => Original(6, "Your hospital should be worth at least %d. Currently it's worth %d"),
      EndCriterion.PercentageCured => Original(7,
        "You need to cure %d% of the patients who come to your hospital. Currently you have cured %d%"),
      EndCriterion.StaffHappiness => wantedAbove
        ? UiText.Format("tooltip.status.over.staff_happiness", "Your average staff happiness should be over %d%. Currently it's %d%", goal, current)
        : UiText.Format("tooltip.status.under.staff_happiness", "Your average staff happiness should not be less than %d%. Currently it's %d%", goal, current),
      EndCriterion.PatientHappiness => wantedAbove
        ? UiText.Format("tooltip.status.over.patient_happiness", "Your average patient happiness should be over %d%. Currently it's %d%", goal, current)
        : UiText.Format("tooltip.status.under.patient_happiness", "Your average patient happiness should not be less than %d%. Currently it's %d%", goal, current),
      // A year-only goal gives the year figure, one with months a month first.
      _ when goal % 12 == 0 => UiText.Format(
        wantedAbove ? "tooltip.status.over.years_played" : "tooltip.status.under.years_played",
        "You need to reach the year %d. Currently it's the year %d", goal / 12 + 2000, (current - 1) / 12 + 2000),
      _ => wantedAbove
        ? UiText.Format("tooltip.status.over.months_played", "You need to reach the end of %s %d. Currently it's %s %d",
          Month(host, goal), goal / 12 + 2000, Month(host, current), (current - 1) / 12 + 2000)
        : UiText.Format("tooltip.status.under.months_played", "You need to win by the end of %s %d. Currently it's %s %d",
          Month(host, goal), goal / 12 + 2000, Month(host, current), (current - 1) / 12 + 2000),
    };
  }

  /// <summary>Strings.dat uses <c>%d</c> placeables; the composite format wants single-brace indices.
  /// Rewrites the first two in the order they appear, leaving any literal brace escaped.</summary>
  private static string ToComposite(string template)
  {
    // Braces are doubled before any placeholder is inserted, so string.Format later prints them
    // literally instead of reading them as indices.
    string text = template.Replace("{", "{{", StringComparison.Ordinal).Replace("}", "}}", StringComparison.Ordinal);
    int first = text.IndexOf("%d", StringComparison.Ordinal);
    if (first < 0)
    {
      // A template with no %d comes back only escaped, and string.Format then ignores both
      // arguments.
      return text;
    }

    // "less than %d% … killed %d%" becomes "less than {0}% … killed {1}%"; the slice after first +
    // 2 drops the two characters of %d.
    text = text[..first] + "{0}" + text[(first + 2)..];
    // The search runs again on the rewritten text. Any third %d is left as literal text.
    int second = text.IndexOf("%d", StringComparison.Ordinal);
    if (second >= 0)
    {
      text = text[..second] + "{1}" + text[(second + 2)..];
    }

    return text;
  }

  private static string Month(IWindowHost host, long months)
  {
    // The month runs 1 = January through 12 = December; a remainder of 0 is December.
    int month = (int)(months % 12);
    // A remainder of 0 or below is wrapped into 1..12: 24 gives 12 (December), 13 gives 1, and -1
    // gives -1 + 12 = 11.
    if (month <= 0)
    {
      month += 12;
    }

    // Without host texts, the invariant culture's month name is used.
    return host.Texts?.String(6, month) ?? CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month);
  }

  /// <summary>The figure as the report shows it: money in the client's own form, the percentages
  /// with their sign, and a plain number for the rest.</summary>
  private static string Format(EndCriterion criterion, decimal value) => criterion switch
  {
    EndCriterion.Balance or EndCriterion.Value => Maps.MoneyText.Format((long)value),
    EndCriterion.PercentageCured or EndCriterion.PercentageKilled or EndCriterion.StaffHappiness or EndCriterion.PatientHappiness
      => string.Create(CultureInfo.InvariantCulture, $"{(int)value} %"),
    _ => ((long)value).ToString(CultureInfo.InvariantCulture),
  };
}
