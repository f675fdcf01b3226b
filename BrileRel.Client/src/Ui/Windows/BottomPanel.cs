/*
 * Builds the pinned, untitled toolbar along the bottom of the screen as a single row: the player's
 * hospital balance first, then buttons. Build, Corridor and Edit room pass a tool name to the
 * callback given at construction, while every other button opens a window through the host. Each
 * button's tooltip comes from a local helper that fills in the bound hotkey, a fixed letter, or
 * neither. A separate static helper wraps text greedily into rows of at most a given length.
 */
using System.Text;
using BrileRel.Sim;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The long panel along the bottom: the toolbar.
/// </summary>
internal sealed class BottomPanel : UiWindow
{
    /// <summary>
    /// Receives a tool name ("rooms", "corridor" or "edit") from the first three buttons; what
    /// happens with it is up to the caller.
    /// </summary>
    private readonly System.Action<string> _action;

    public BottomPanel(System.Action<string> action) => _action = action;

    /// <summary>
    /// The longest a row of text gets before wrapping, in characters, so the panel keeps its
    /// width and grows in height instead.
    /// </summary>
    public const int WrapLength = 110;

    public override string Title => string.Empty;
    public override bool IsPinned => true;

    /// <summary>
    /// An iterator, so the balance, the unread count and every tooltip are worked out again each
    /// time the rows are enumerated, and it yields exactly one row.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        Simulation simulation = host.Simulation;
        Sim.Economy.Hospital hospital = simulation.Hospitals[host.Player];
        // Every fax still waiting for an answer.
        int unread = FaxWindow.Pending(simulation, host.Player, false).Count();

        // Tooltips show the key bound to the action when there is one, the given letter
        // otherwise, and drop the placeholder when there is neither.
        string Shortcut(string name, string text, string? action = null, string? key = null)
        {
            // The fallback template puts the shortcut in " (%s)" after the text; a localised
            // template found under the name replaces it.
            string template = UiText.Get(name, text + " (%s)");
            // A hotkey bound to the action wins over the fixed letter. For example, "Build rooms"
            // has no action and key "B", giving "Build rooms (B)"; "Hire staff" has an action but
            // no letter, so if that action has no hotkey text, the regex strips " (%s)" and any
            // whitespace before it, leaving "Hire staff".
            string? shortcut = (action is null ? null : host.HotkeyText(action)) ?? key;
            return shortcut is null
                ? System.Text.RegularExpressions.Regex.Replace(template, @"\s*\(%s\)", string.Empty)
                : UiText.Fill(template, shortcut);
        }

        // Cells appear across the panel in this order. The Faxes button lights up and shows the
        // count only when something is pending; with 3 unread it reads "Faxes (3)".
        yield return WindowRow.Of(
            // The balance leads the row.
            new WindowCell(
                Maps.MoneyText.Format(hospital.Balance),
                Align: CellAlign.Left, Highlight: true)
            {
                Tooltip = UiText.Get("tooltip.toolbar.balance", "Balance")
            },
            WindowCell.Button(
                    UiText.Get("brilerel.toolbar.build", "Build"), () => _action("rooms"), highlight: Tutorial.Lit("build")) with
                { Tooltip = Shortcut("tooltip.toolbar.rooms", "Build rooms", null, "B") },
            WindowCell.Button(UiText.Get("brilerel.toolbar.corridor", "Corridor"), () => _action("corridor"),
                    highlight: Tutorial.Lit("corridor")) with
            { Tooltip = Shortcut("tooltip.toolbar.objects", "Furnish corridor") },
            WindowCell.Button(UiText.Get("brilerel.toolbar.edit", "Edit room"), () => _action("edit")) with
            { Tooltip = Shortcut("tooltip.toolbar.edit", "Edit rooms/items") },
            // Hiring opens a window rather than a map tool.
            WindowCell.Button(UiText.Get("brilerel.toolbar.hire", "Hire"), () => host.Open(new HireWindow()), highlight: Tutorial.Lit("hire")) with
            { Tooltip = Shortcut("tooltip.toolbar.hire", "Hire staff", "ingame_panel_hireStaff") },
            WindowCell.Button(
                    unread > 0
                        ? UiText.Format("brilerel.toolbar.faxes_count", "Faxes (%1%)", unread)
                        : UiText.Get("brilerel.toolbar.faxes", "Faxes"),
                    () => host.Open(new FaxWindow()), highlight: unread > 0)
                with
                { Tooltip = Shortcut(
                    "brilerel.toolbar.faxes_tooltip", "Faxes waiting for an answer", "ingame_openFirstMessage") },
            WindowCell.Button(UiText.Get("brilerel.menu.bank", "Bank"), () => host.Open(new BankManagerWindow(false))) with
            { Tooltip = Shortcut("brilerel.toolbar.bank_tooltip", "Bank Manager", "ingame_panel_bankManager") },
            WindowCell.Button(UiText.Get("brilerel.menu.staff", "Staff"), () => host.Open(new StaffManagementWindow())) with
            { Tooltip = Shortcut("tooltip.toolbar.staff_list", "Staff management", "ingame_panel_staffManage") },
            WindowCell.Button(UiText.Get("brilerel.toolbar.town", "Town"), () => host.Open(new TownMapWindow())) with
            { Tooltip = Shortcut("tooltip.toolbar.town_map", "Town map", "ingame_panel_townMap") },
            WindowCell.Button(UiText.Get("brilerel.menu.casebook", "Casebook"), () => host.Open(new CasebookWindow())) with
            { Tooltip = Shortcut("tooltip.toolbar.casebook", "Drug casebook", "ingame_panel_casebook") },
            WindowCell.Button(UiText.Get("brilerel.menu.research", "Research"), () => host.Open(new ResearchWindow())) with
            { Tooltip = Shortcut("tooltip.toolbar.research", "Research", "ingame_panel_research") },
            WindowCell.Button(UiText.Get("brilerel.menu.status", "Status"), () => host.Open(new ProgressReportWindow())) with
            { Tooltip = Shortcut("tooltip.toolbar.status", "Status", "ingame_panel_status") },
            WindowCell.Button(UiText.Get("brilerel.toolbar.charts", "Charts"), () => host.Open(new GraphWindow())) with
            { Tooltip = Shortcut("tooltip.toolbar.charts", "Charts", "ingame_panel_charts") },
            WindowCell.Button(UiText.Get("brilerel.menu.policy", "Policy"), () => host.Open(new PolicyWindow())) with
            { Tooltip = Shortcut("tooltip.toolbar.policy", "Policy", "ingame_panel_policy") },
            WindowCell.Button(UiText.Get("brilerel.toolbar.machines", "Machines"), () => host.Open(new MachineMenuWindow())) with
            { Tooltip = Shortcut("tooltip.toolbar.machine_menu", "Machine menu", "ingame_panel_machineMenu") },
            WindowCell.Button(UiText.Get("brilerel.toolbar.messages", "Messages"), () => host.Open(new AdviserHistoryWindow())) with
            { Tooltip = Shortcut("brilerel.toolbar.messages_tooltip", "The adviser's messages", "ingame_panel_adviserHistory") });
    }

    /// <summary>
    /// Wraps a row of text to the panel's width.
    /// </summary>
    /// <remarks>
    /// Word by word, greedily, with no word broken across a line. Each returned string is one
    /// panel row.
    /// </remarks>
    public static IReadOnlyList<string> Wrap(string text, int length)
    {
        // current holds the line being filled; it is flushed into lines whenever the next word
        // would not fit.
        List<string> lines = [];
        StringBuilder current = new();
        // Splitting on single spaces with empty entries removed collapses runs of spaces; tabs and
        // newlines are not split on and stay inside words.
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A break happens only when the line already has text, so a word longer than length
            // sits alone on an overlong line. With length 10, "aaaa bbbb cc" gives "aaaa bbbb" (4
            // + 1 + 4 = 9) and then "cc" (9 + 1 + 2 = 12 > 10).
            if (current.Length > 0 && current.Length + 1 + word.Length > length)
            {
                lines.Add(current.ToString());
                current.Clear();
            }

            // The space goes in only between words, never at the start of a line.
            current.Append(current.Length > 0 ? " " : string.Empty).Append(word);
        }

        // The last line is always added, so empty or all-space text returns one empty string
        // rather than an empty list.
        lines.Add(current.ToString());
        return lines;
    }
}
