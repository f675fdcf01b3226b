namespace BrileRel.Client.Ui;

/// <summary>One cell of a line in the management windows' grids: a label
/// column, then figures that must line up.</summary>
/// <param name="Text">The cell's words.</param>
/// <param name="OnClick">Its click action.</param>
/// <param name="Dim">Greyed out.</param>
/// <param name="Highlight">Tinted as the chosen one.</param>
/// <param name="Align">Numbers line up on the right.</param>
/// <param name="Span">Spans the whole row.</param>
internal sealed record WindowCell(string Text, Action? OnClick = null,
    bool Dim = false, bool Highlight = false,
    CellAlign Align = CellAlign.Left, bool Span = false)
{
    /// <summary>
    /// Lets a plain string stand where a cell is expected, as a left-aligned, undimmed label with
    /// no click action, sound or tooltip.
    /// </summary>
    public static implicit operator WindowCell(string text) => new(text);

    /// <summary>A menu word: a button cell. A disabled one has no function and
    /// is greyed out.</summary>
    /// <param name="text">The menu word.</param>
    /// <param name="onClick">Its function while it's enabled.</param>
    /// <param name="enabled">Whether it answers a click.</param>
    /// <param name="highlight">Tinted as the chosen one.</param>
    /// <returns>The menu word's cell.</returns>
    public static WindowCell Button(string text, Action onClick, bool enabled = true, bool highlight = false)
        => new(text, enabled ? onClick : null, Dim: !enabled, Highlight: highlight) { IsButton = true };

    /// <summary>A right-aligned number.</summary>
    public static WindowCell Number(string text, bool dim = false, bool highlight = false) => new(text, null, dim, highlight, CellAlign.Right);

    /// <summary>A line spanning the whole row, with no function of its own.</summary>
    public static WindowCell Line(string text, bool dim = false, bool highlight = false) => new(text, null, dim, highlight, CellAlign.Left, Span: true);

    /// <summary>This cell is a button.</summary>
    public bool IsButton { get; init; }

    /// <summary>The sound played when the cell is clicked, if any.</summary>
    public string? Sound { get; init; }

    /// <summary>The cell's tooltip, if any.</summary>
    public string? Tooltip { get; init; }

    /// <summary>A copy of this cell with the given tooltip.</summary>
    public WindowCell WithTooltip(string tooltip) => this with { Tooltip = tooltip };
}
