/*
 * Builds the in-game menu as rows, where each row opens with a plain text heading followed by
 * buttons. `Rows` captures the host in each button's closure. File, Replays and Options buttons
 * close the menu first and then pass a short command name to the callback given to the
 * constructor. Charts and Debug buttons leave the menu open and push a new window through the host
 * each time they are pressed. The menu does not handle any command itself; it only relays the
 * names.
 */
using System;
using System.Collections.Generic;

namespace BrileRel.Client.Ui.Windows;

/// <summary>"Menu": File (new game, save, load, quick save, quick load,
/// restart, quit), Replays (save, watch), Options (settings, level select),
/// Charts (bank, reports and their windows) and Debug (cheats). The File,
/// Replays and Options entries close the menu and pass their action on; the
/// others open their windows.</summary>
internal sealed class MenuWindow : UiWindow
{
    /// <summary>
    /// Receives command names such as "newgame", "quicksave" or "levels"; what each name does is up
    /// to the code that built the menu.
    /// </summary>
    private readonly Action<string> _action;

    public MenuWindow(Action<string> action) => _action = action;

    public override string Title => UiText.Get("brilerel.menu.caption", "Menu");

    public override string Hotkey => "Esc";

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        // The menu is closed before the action runs, so by the time the command executes this
        // window has already been handed back to the host.
        WindowCell Menu(string text, string name) => WindowCell.Button(text, () =>
        {
            host.Close(this);
            _action(name);
        });
        // The first cell is a plain string and acts as the row's heading; every later cell is a
        // button.
        yield return WindowRow.Of([UiText.Get("brilerel.menu.file", "File"),
            Menu(UiText.Get("brilerel.menu.new_game", "New game"), "newgame"),
            Menu(UiText.Get("brilerel.menu.save", "Save"), "save"),
            Menu(UiText.Get("brilerel.menu.load", "Load"), "load"),
            Menu(UiText.Get("brilerel.menu.quick_save", "Quick save"), "quicksave"),
            Menu(UiText.Get("brilerel.menu.quick_load", "Quick load"), "quickload"),
            Menu(UiText.Get("brilerel.menu.restart", "Restart"), "restart"),
            Menu(UiText.Get("brilerel.menu.quit", "Quit"), "quit")]);
        yield return WindowRow.Of([UiText.Get("brilerel.menu.replays", "Replays"),
            Menu(UiText.Get("brilerel.menu.save_replay", "Save replay"), "savereplay"),
            Menu(UiText.Get("brilerel.menu.watch_replay", "Watch replay"), "replays")]);
        yield return WindowRow.Of([UiText.Get("brilerel.menu.options", "Options"),
            Menu(UiText.Get("brilerel.menu.settings", "Settings"), "options"),
            Menu(UiText.Get("brilerel.menu.levels", "Levels"), "levels")]);
        // These buttons open a fresh window instance on every press and do not close the menu, so
        // the opened window stacks above it.
        yield return WindowRow.Of([UiText.Get("brilerel.menu.charts", "Charts"),
            WindowCell.Button(UiText.Get("brilerel.menu.bank", "Bank"), () => host.Open(new BankManagerWindow(false))),
            WindowCell.Button(UiText.Get("brilerel.menu.statement", "Statement"), () => host.Open(new BankStatementWindow())),
            WindowCell.Button(UiText.Get("brilerel.menu.staff", "Staff"), () => host.Open(new StaffManagementWindow())),
            WindowCell.Button(UiText.Get("brilerel.menu.town_map", "Town map"), () => host.Open(new TownMapWindow())),
            WindowCell.Button(UiText.Get("brilerel.menu.casebook", "Casebook"), () => host.Open(new CasebookWindow())),
            WindowCell.Button(UiText.Get("brilerel.menu.research", "Research"), () => host.Open(new ResearchWindow()))]);
        // An empty heading makes this row read as a second line of the Charts row.
        yield return WindowRow.Of([string.Empty,
            WindowCell.Button(UiText.Get("brilerel.menu.status", "Status"), () => host.Open(new ProgressReportWindow())),
            WindowCell.Button(UiText.Get("brilerel.menu.graphs", "Graphs"), () => host.Open(new GraphWindow())),
            WindowCell.Button(UiText.Get("brilerel.menu.policy", "Policy"), () => host.Open(new PolicyWindow())),
            WindowCell.Button(UiText.Get("brilerel.menu.annual_report", "Annual report"), () => host.Open(new AnnualReportWindow()))]);
        yield return WindowRow.Of([UiText.Get("brilerel.menu.debug", "Debug"),
            WindowCell.Button(UiText.Get("brilerel.menu.cheats", "Cheats"), () => host.Open(new CheatsWindow()))]);
    }
}
