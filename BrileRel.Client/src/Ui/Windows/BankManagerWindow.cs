/*
 * Builds three windows over the current player's hospital finances, each reading
 * `host.Simulation.Hospitals[host.Player]` afresh whenever the host enumerates its rows. The bank
 * manager window hands its fullscreen drawing, mouse, tooltip and cursor calls to one
 * `BankManagerScreen`. Its plain rows give loan figures, borrow and repay buttons that submit
 * commands and ring the till, and the insurance debts. The statement window splits each recorded
 * movement into money-out and money-in columns. The graph figures window lists at most the twelve
 * newest monthly records.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Content;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrileRel.Client.Ui.Windows;

/// <summary>BANKMENU: the loan office.</summary>
internal sealed class BankManagerWindow : UiWindow
{
    /// <summary>
    /// Created once in the constructor and reused for every fullscreen call, so whatever the screen
    /// keeps, such as the statement flag exposed below, lasts as long as the window.
    /// </summary>
    private readonly BankManagerScreen _screen;

    /// <summary>
    /// `statement` is passed straight to the screen and chooses whether it opens showing the
    /// statement.
    /// </summary>
    public BankManagerWindow(bool statement = false)
    {
        _screen = new BankManagerScreen(statement);
    }

    public override string Title => UiText.Get("brilerel.bank.bank_manager_caption", "Bank manager");

    public override string Hotkey => "F1";

    public bool IsShowingStatement => _screen.IsShowingStatement;

    public void ShowStatement(bool show) => _screen.ShowStatement(show);

    /// <summary>
    /// The window goes fullscreen only when the screen says it can be shown for this host; `Rows`
    /// gives the plain layout.
    /// </summary>
    public override bool IsFullscreen(IWindowHost host)
        => BankManagerScreen.IsAvailable(host);

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
        => _screen.Draw(batch, host, origin, mouse);

    /// <summary>
    /// The window itself is passed along, so the screen can act on the window it belongs to.
    /// </summary>
    public override void FullscreenMouse(
        IWindowHost host,
        Point local,
        MouseState mouse,
        MouseState previous)
        => _screen.Mouse(host, this, local, mouse, previous);

    public override string? FullscreenTooltip(IWindowHost host, Point local)
        => _screen.Tooltip(host, local);

    /// <summary>
    /// The cursor depends only on the local point, not on the host.
    /// </summary>
    public override GameCursor? FullscreenCursor(IWindowHost host, Point local)
        => _screen.Cursor(local);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        Hospital hospital = host.Simulation.Hospitals[host.Player];
        yield return WindowRow.Of(UiText.Get("bank_manager.balance", "Balance"),
            WindowCell.Number(MoneyText.Format(hospital.Balance), highlight: false));
        yield return WindowRow.Of(UiText.Get("bank_manager.hospital_value", "Hospital value"),
            WindowCell.Number(MoneyText.Format(hospital.Value), highlight: false));
        yield return WindowRow.Of(UiText.Get("bank_manager.current_loan", "Current loan"),
            WindowCell.Number(MoneyText.Format(hospital.Loan), highlight: false));
        yield return WindowRow.Of(UiText.Get("brilerel.bank.most_you_can_borrow", "Most you can borrow"),
            WindowCell.Number(MoneyText.Format(hospital.MaxLoan), highlight: false));
        // The rate is divided by 100, and the invariant culture keeps the decimal point as '.';
        // e.g. 250 gives "2.5 %" and 300 gives "3 %", since 0.## drops trailing zeros.
        yield return WindowRow.Of(UiText.Get("brilerel.bank.interest_a_year", "Interest a year"),
            WindowCell.Number(
                string.Create(CultureInfo.InvariantCulture, $"{hospital.InterestRate / 100m:0.##} %"), highlight: false));
        yield return WindowRow.Gap;
        // Both borrow buttons share this check: they are enabled while the loan is below the
        // maximum, and disabled once it reaches or passes it.
        bool canBorrow = hospital.Loan < hospital.MaxLoan;
        // Repaying needs a loan and enough balance for one step, capped at the loan. With a loan
        // of 3000 and a balance of 3000, the buttons are enabled. With a loan of 20000 and a
        // balance of 4000, both are disabled, repay-all included.
        bool canRepay = hospital.Loan > 0 && hospital.Balance >= Math.Min(5000, hospital.Loan);
        // `false` goes with the fixed 5000 button and `true` with the all-allowed button; both use
        // tooltip 214.
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Format("brilerel.bank.borrow", "Borrow %1%", MoneyText.Format(5000)),
                () => Loan(host, new BorrowCommand(false)), canBorrow)
                    .WithTooltip(OriginalTooltips.Get(host, 214, "Borrow $5,000 from the bank")),
            WindowCell.Button(UiText.Get("brilerel.bank.borrow_all", "Borrow all allowed"),
                () => Loan(host, new BorrowCommand(true)), canBorrow)
                    .WithTooltip(OriginalTooltips.Get(host, 214, "Borrow $5,000 from the bank")));
        // Same pairing for repaying: `false` for the 5000 button and `true` for repay-all, both
        // with tooltip 213.
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Format("brilerel.bank.repay", "Repay %1%", MoneyText.Format(5000)),
                () => Loan(host, new RepayCommand(false)), canRepay)
                    .WithTooltip(OriginalTooltips.Get(host, 213, "Repay $5,000 of the loan")),
            WindowCell.Button(UiText.Get("brilerel.bank.repay_all", "Repay all you can"),
                () => Loan(host, new RepayCommand(true)), canRepay)
                    .WithTooltip(OriginalTooltips.Get(host, 213, "Repay $5,000 of the loan")));
        yield return WindowRow.Gap;
        yield return WindowCell.Line(UiText.Get("brilerel.bank.insurance_owed", "Insurance companies owe"));
        // Companies are numbered 1 to 3. When `MoneyPanels` gives no name, the label falls back to
        // "Company n".
        for (int company = 1; company <= 3; company++)
        {
            yield return WindowRow.Of(
                MoneyPanels.InsuranceCompanyName(host.Texts, hospital, company)
                    ?? UiText.Format("brilerel.bank.company", "Company %1%", company),
                WindowCell.Number(MoneyText.Format(hospital.InsuranceOwed(company)), highlight: false));
        }
    }

    /// <summary>The bank's buttons are audible: the till rings on every loan change.</summary>
    private static void Loan(IWindowHost host, Command command)
    {
        // The sound plays right after submitting, and nothing here checks what the command did.
        host.Submit(command);
        host.PlaySound("cashreg.wav");
    }
}

/// <summary>The bank statement: balance, loan and every recorded money movement.</summary>
internal sealed class BankStatementWindow : UiWindow
{
    public override string Title => UiText.Get("brilerel.bank.statement_caption", "Bank statement");

    public override string Hotkey => "F2";

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        Hospital hospital = host.Simulation.Hospitals[host.Player];
        // One four-cell row pairs the balance with the loan above the table.
        yield return WindowRow.Of(
            UiText.Get("bank_manager.balance", "Balance"),
            WindowCell.Number(MoneyText.Format(hospital.Balance), highlight: false),
            UiText.Get("brilerel.bank.loan", "Loan"),
            WindowCell.Number(MoneyText.Format(hospital.Loan), highlight: false));
        yield return WindowRow.Gap;
        yield return WindowRow.Of(
            UiText.Get("bank_manager.statistics_page.date", "Date"),
            UiText.Get("bank_manager.statistics_page.details", "Details"),
            WindowCell.Number(UiText.Get("bank_manager.statistics_page.money_out", "Money out"), highlight: false),
            WindowCell.Number(UiText.Get("bank_manager.statistics_page.money_in", "Money in"), highlight: false),
            WindowCell.Number(UiText.Get("bank_manager.balance", "Balance"), highlight: false));
        // A negative amount appears as its magnitude under money out, with money in left blank.
        // For example, -1200 shows 1200 out. Zero and positive amounts go under money in.
        foreach (StatementLine line in MoneyPanels.StatementLines(hospital))
        {
            yield return WindowRow.Of(
                line.Date, line.What,
                WindowCell.Number(line.Amount < 0 ? MoneyText.Format(-line.Amount) : string.Empty, highlight: false),
                WindowCell.Number(line.Amount >= 0 ? MoneyText.Format(line.Amount) : string.Empty, highlight: false),
                WindowCell.Number(MoneyText.Format(line.Balance), highlight: false));
        }
    }
}

/// <summary>The month-by-month figures of the last twelve months, newest first.</summary>
internal sealed class GraphFiguresWindow : UiWindow
{
    public override string Title => UiText.Get("brilerel.bank.graph_figures_caption", "Graph figures");

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        // Index 0 is the first record, and higher indices are later months.
        IReadOnlyList<MonthStatistics> statistics = host.Simulation.Hospitals[host.Player].Statistics;
        yield return WindowRow.Of(
            UiText.Get("brilerel.bank.month", "Month"),
            WindowCell.Number(UiText.Get("brilerel.bank.in", "In"), highlight: false),
            WindowCell.Number(UiText.Get("brilerel.bank.out", "Out"), highlight: false),
            WindowCell.Number(UiText.Get("brilerel.bank.wages", "Wages"), highlight: false),
            WindowCell.Number(UiText.Get("bank_manager.balance", "Balance"), highlight: false),
            WindowCell.Number(UiText.Get("brilerel.bank.visitors", "Visitors"), highlight: false),
            WindowCell.Number(UiText.Get("brilerel.bank.cures", "Cures"), highlight: false),
            WindowCell.Number(UiText.Get("brilerel.bank.deaths", "Deaths"), highlight: false),
            WindowCell.Number(UiText.Get("brilerel.bank.reputation", "Rep"), highlight: false));
        // Counts down from the newest index. With 15 records it shows indices 14 to 3, twelve
        // rows; with 5 it shows 4 to 0; with none it shows no data rows.
        for (int month = statistics.Count - 1; month >= Math.Max(0, statistics.Count - 12); month--)
        {
            MonthStatistics figures = statistics[month];
            yield return WindowRow.Of(
                month == 0 ? UiText.Get("brilerel.bank.start", "Start") : UiText.Format("brilerel.bank.month_number", "Month %1%", month),
                WindowCell.Number(MoneyText.Format(figures.MoneyIn), highlight: false),
                WindowCell.Number(MoneyText.Format(figures.MoneyOut), highlight: false),
                WindowCell.Number(MoneyText.Format(figures.Wages), highlight: false),
                WindowCell.Number(MoneyText.Format(figures.Balance), highlight: false),
                WindowCell.Number(figures.Visitors.ToString(CultureInfo.InvariantCulture), highlight: false),
                WindowCell.Number(figures.Cures.ToString(CultureInfo.InvariantCulture), highlight: false),
                WindowCell.Number(figures.Deaths.ToString(CultureInfo.InvariantCulture), highlight: false),
                WindowCell.Number(figures.Reputation.ToString(CultureInfo.InvariantCulture), highlight: false));
        }
    }
}
