namespace BrileRel.Client.Ui;

/// <summary>One item in a menu strip — a command, optionally with a check state, or a menu holding further items.</summary>
internal sealed record MenuBarItem(string Title, Action Act, Func<bool>? Checked = null, IReadOnlyList<MenuBarItem>? Submenu = null)
{
    /// <summary>
    /// A menu's own action is an empty lambda, and its items are held in Submenu.
    /// </summary>
    public static MenuBarItem Menu(string title, IReadOnlyList<MenuBarItem> items) => new(title, static () => { }, null, items);
}

/// <summary>One of the strip's menus, with the items it opens.</summary>
internal sealed record MenuBarMenu(string Title, IReadOnlyList<MenuBarItem> Items);
