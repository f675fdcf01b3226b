namespace BrileRel.Client.Ui;

/// <summary>
/// One row of a window's body: the fixed-height strip of its text — either a
/// single cell (the windows that have no columns push whole rows of these) or
/// an equal-width cell per column. The empty row is kept apart from
/// <see cref="Gap"/>: an empty cell is one column's share of a row, while the
/// empty row is a whole row of version-1.1.3.6 height with nothing of its own.
/// </summary>
internal sealed record WindowRow(IReadOnlyList<WindowCell> Cells)
{
    /// <summary>The height-only empty row of a body's <c>AddEmptyLine</c>.</summary>
    public static WindowRow Gap { get; } = new([]);

    /// <summary>A one-column row.</summary>
    public static implicit operator WindowRow(WindowCell cell) => new([cell]);

    /// <summary>A one-line, one-column row of the default colour.</summary>
    public static implicit operator WindowRow(string text) => new([WindowCell.Line(text)]);

    /// <summary>
    /// A row of equal-width cells — a <c>CArrayList</c> of <c>CBodyLine</c>
    /// with <c>Dim=true</c>, the split divmod(width, n) by column order
    /// (<c>CSimpleWindow::SetupLines2Arr</c>, Mac, 0x428E5C-0x428F55).
    /// </summary>
    public static WindowRow Of(params WindowCell[] cells) => new(cells);
}
