/*
 * Builds the annual report as table rows: one row per trophy or award the player's hospital won at
 * the last year end, then the hospital's value, the player's salary and reputation. While
 * AnnualReportScreen says it is available, the window switches to full-screen mode and hands both
 * drawing and mouse input to its own screen object. Describe turns each award kind's enum name
 * into readable words.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using BrileRel.Client;
using BrileRel.Sim.Economy;

using System.Globalization;
using System.Text;

namespace BrileRel.Client.Ui.Windows;

/// <summary>What the hospital won at the last year's end, and what the year end came to.</summary>
internal sealed class AnnualReportWindow : UiWindow
{
  public override string Title => UiText.Get("brilerel.menu.annual_report", "Annual report");
  /// <summary>
  /// Each window owns one screen, and both the draw call and the mouse call go to this same object.
  /// </summary>
  private readonly AnnualReportScreen _screen = new AnnualReportScreen();

  /// <summary>
  /// When this is false, Rows below builds the plain table instead.
  /// </summary>
  public override bool IsFullscreen(IWindowHost host) => AnnualReportScreen.IsAvailable(host);
  public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse) => _screen.Draw(batch, host, origin, mouse);
  public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous) => _screen.Mouse(host, this, local, mouse, previous);

  public override IEnumerable<WindowRow> Rows(IWindowHost host)
  {
    Hospital hospital = host.Simulation.Hospitals[host.Player];
    if (hospital.LastYearAwards.Count == 0)
    {
      yield return WindowCell.Line(UiText.Get("brilerel.progress.no_awards", "No trophies or awards this year."), true);
    }
    else
    {
      yield return WindowRow.Of(
        UiText.Get("brilerel.progress.award", "Trophy or award"),
        WindowCell.Number(UiText.Get("brilerel.progress.money", "Money")),
        WindowCell.Number(UiText.Get("graphs.reputation", "Reputation")));
      foreach (YearEndAward award in hospital.LastYearAwards)
      {
        // An award that cost money or reputation is highlighted rather than dimmed. For example, a
        // money figure of -5000 with reputation 0 is flagged.
        bool warning = award.Money < 0 || award.Reputation < 0;
        yield return WindowRow.Of(
          new WindowCell(Describe(award.Kind), Dim: !warning, Highlight: warning, Align: CellAlign.Left),
          WindowCell.Number(award.Money == 0 ? string.Empty : Maps.MoneyText.Format(award.Money)),
          WindowCell.Number(award.Reputation == 0 ? string.Empty : award.Reputation
            .ToString("+0'%';-0'%'", CultureInfo.InvariantCulture)));
      }
    }

    // The totals follow the gap whether or not there were any awards.
    yield return WindowRow.Gap;
    yield return WindowRow.Of(
      UiText.Get("bank_manager.hospital_value", "Hospital value"), WindowCell.Number(Maps.MoneyText.Format(hospital.Value)));
    yield return WindowRow.Of(
      UiText.Get("brilerel.progress.your_salary", "Your salary"), WindowCell.Number(Maps.MoneyText.Format(hospital.PlayerSalary)));
    yield return WindowRow.Of(
      UiText.Get("graphs.reputation", "Reputation"), WindowCell.Number(hospital.Reputation.ToString(CultureInfo.InvariantCulture)));
  }

  /// <summary>The enum's name, split back into its words
  /// (<c>FirstPlacePublicOpinion</c> reads "First place public opinion").</summary>
  private static string Describe(YearEndAwardKind kind)
  {
    string raw = kind.ToString();
    StringBuilder text = new StringBuilder();
    foreach (char c in raw)
    {
      // The length check keeps the first letter as it is. Each later capital becomes a space and a
      // lowercase letter, so "FirstPlace" becomes "First place". Consecutive capitals each get
      // their own space.
      if (char.IsUpper(c) && text.Length > 0)
      {
        text.Append(' ');
        text.Append(char.ToLowerInvariant(c));
      }
      else
      {
        text.Append(c);
      }
    }

    return text.ToString();
  }
}
