using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using BrileRel.Client;
using BrileRel.Sim.Economy;

using System.Globalization;

namespace BrileRel.Client.Ui.Windows;

/// <summary>Opens when a win or a lose condition has just been met: the outcome, why, and the choice of
/// going on or starting the level again.</summary>
internal sealed class LevelEndWindow : UiWindow
{
  public override string Title => UiText.Get("brilerel.progress.level_over", "Level over");

  public override IEnumerable<WindowRow> Rows(IWindowHost host)
  {
    Hospital hospital = host.Simulation.Hospitals[host.Player];
    switch (hospital.Outcome)
    {
      case EndOutcome.Won:
        yield return WindowCell.Line(UiText.Get("brilerel.progress.won", "Congratulations! You have met every goal of this level."), false, true);
        // The salary row appears only for a positive offer; zero or less hides it.
        if (hospital.SalaryOffer > 0)
        {
          yield return WindowRow.Of(UiText.Get("brilerel.progress.new_salary", "Your new salary"), WindowCell.Number(Maps.MoneyText.Format(hospital.SalaryOffer)));
        }
        // Next level stays disabled when the host has no next level, and Stay here closes only
        // this window.
        yield return WindowRow.Of(
          WindowCell.Button(UiText.Get("brilerel.progress.next_level", "Next level"), () => host.StartLevel(true), enabled: host.HasNextLevel)
            .WithTooltip(UiText.Get("brilerel.progress.next_level_tooltip", "Go on to the next level")),
          WindowCell.Button(UiText.Get("brilerel.progress.stay", "Stay here"), () => host.Close(this))
            .WithTooltip(UiText.Get("brilerel.progress.stay_tooltip", "Keep playing this level")));
        break;

      case EndOutcome.Lost:
        yield return WindowCell.Line(UiText.Get("brilerel.progress.lost", "You have lost this level."), false, true);
        // Without a LostTo goal, no reason row is shown.
        if (hospital.LostTo is { } goal)
        {
          yield return WindowRow.Of(
            UiText.Get("brilerel.progress.because_of", "Because of"), ProgressReportWindow.Name(goal.Criterion));
        }
        yield return WindowRow.Of(WindowCell.Button(
            UiText.Get("brilerel.progress.restart", "Restart the level"), () => host.StartLevel(false))
          .WithTooltip(UiText.Get("brilerel.progress.restart_tooltip", "Play this level again from the start")));
        break;

      // Any other outcome shows only this line, with no buttons.
      default:
        yield return WindowCell.Line(UiText.Get("brilerel.progress.goes_on", "The level goes on."), true);
        break;
    }
  }

  /// <summary>The lines that tell the player the level was lost and why: each taken from the
  /// <c>information.level_lost.</c> texts when present, and the criterion's sentence filled in with
  /// the goal's value.</summary>
  public static IReadOnlyList<string> LostLines(BrileRel.Content.OriginalTexts? texts, EndGoal? goal)
  {
    // The text under `information.level_lost.` with this key, or the fallback.
    string Text(string key, string fallback) => texts?.Named("information.level_lost." + key) ?? fallback;

    // Without a goal the message ends with the accident line.
    List<string> lines = [Text("1", "Bummer! You failed the level. Better luck next time!")];
    if (goal is not { } lost)
    {
      lines.Add(Text("cheat", "Hope you didn't click the Lose Level button by accident!"));
      return lines;
    }

    // A goal gives "1", "2" and then a sentence only for the criteria listed below.
    lines.Add(Text("2", "The reason you lost:"));
    // Each criterion's sentence once, and substituted with the goal's own value.
    (string Key, string Fallback) sentence = lost.Criterion switch
    {
      EndCriterion.Reputation => ("reputation", "Your reputation fell below %d."),
      EndCriterion.Balance => ("balance", "Your bank balance fell below %d."),
      EndCriterion.PercentageKilled => ("percentage_killed", "You killed more than %d percent of the patients."),
      EndCriterion.StaffHappiness => ("staff_happiness", "Your average staff happiness fell below %d%."),
      EndCriterion.PatientHappiness => ("patient_happiness", "Your average patient happiness fell below %d%."),
      EndCriterion.MonthsPlayed => ("months_played", "You didn't meet the level goals within %d months."),
      _ => (string.Empty, string.Empty),
    };
    // An empty key marks a criterion with no sentence, such as NumberCured or HospitalValue, which
    // leaves the list at two lines.
    if (sentence.Key.Length > 0)
    {
      // Every %d is replaced, not only the first, and the value is printed as its invariant
      // decimal text without rounding. A target of 12.5 reads "fell below 12.5%.", unlike the
      // floored tooltip figure.
      lines.Add(Text(sentence.Key, sentence.Fallback).Replace("%d", lost.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
    }

    return lines;
  }
}
