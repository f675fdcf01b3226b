using Microsoft.Xna.Framework;

namespace BrileRel.Client.Ui;

/// <summary>One caption/value row of a settings-style dialog.</summary>
internal sealed record DialogSetting(
    string Label,
    string Value,
    Action<int> Change,
    string? Tooltip = null,
    bool On = false,
    bool NewColumn = false);

/// <summary>One of the dialog's navigation buttons on the bottom row.</summary>
internal sealed record DialogNavButton(
    string Label,
    Action Click,
    string? Tooltip = null);

/// <summary>
/// The shared layout arithmetic of the settings-style dialogs: a margin,
/// a caption row per setting in one or more columns, and a row of large
/// navigation buttons below that.
/// </summary>
internal static class SettingsDialogLayout
{
    /// <summary>Border and spacing constants of the layout.</summary>
    public const int Margin = 15; public const int RowHeight = 20;
    public const int ElementSpacing = 10;
    public const int LabelButtonGap = 20;
    public const int TitleWidth = 170;
    public const int BigButtonHeight = 40;
    public const int BigButtonPadding = 5;
    public const int ButtonWidth = 135;

    /// <summary>
    /// Builds the panels and the size of the dialog for the given settings
    /// and navigation: the window is 30 pixels plus the total width of the
    /// columns, each <paramref name="labelWidth"/> + 20 + 135 wide. The
    /// height is the larger of the bottom of the navigation buttons plus the
    /// margin and 30 pixels per setting plus <paramref name="extraHeight"/>.
    /// </summary>
    public static (Point Size, List<DialogPanel> Panels) Build(
        string title,
        IReadOnlyList<DialogSetting> settings,
        IReadOnlyList<DialogNavButton> navigation,
        int labelWidth = 135,
        int? extraHeight = null)
    {
        int columnCount = 1 + settings.Count(setting => setting.NewColumn);
        // With the default label width a column is 135 + 20 + 135 = 290, so two columns give a
        // width of 30 + 580 = 610.
        int columnWidth = labelWidth + LabelButtonGap + ButtonWidth;
        int width = 2 * Margin + columnWidth * columnCount;

        List<DialogPanel> panels = new();
        int index = 1;
        // Returns the top of the current row, then advances: index 1 gives 15, 2 gives 45, 3 gives
        // 75.
        int Row() => Margin + (RowHeight + ElementSpacing) * (index++ - 1);

        panels.Add(DialogPanel.Title(new Rectangle((width - TitleWidth) / 2, Row(), TitleWidth, 20), title));

        int column = 1;
        foreach (DialogSetting setting in settings)
        {
            if (setting.NewColumn)
            {
                // A new column starts again at row 2, under the title.
                index = 2;
                column++;
            }
            int y = Row();
            int x = columnWidth * (column - 1);
            panels.Add(DialogPanel.Caption(new Rectangle(Margin + x, y, labelWidth, RowHeight), setting.Label, setting.Tooltip));
            panels.Add(DialogPanel.Button(new Rectangle(labelWidth + LabelButtonGap + x, y, ButtonWidth, RowHeight), setting.Value, setting.Change, setting.Tooltip, setting.On));
        }

        // The title takes row 1 and settings take rows 2 onward, so this is the row just below the
        // longest column. Three settings put the buttons at 135 + 5 = 140.
        index = 2 + LongestColumn(settings);
        int bigY = Row() + BigButtonPadding;

        // One large navigation button spans the whole dialog; otherwise they
        // are laid out in rows, the last button of an odd count taking
        // double width.
        if (navigation.Count == 1)
        {
            panels.Add(DialogPanel.Button(new Rectangle(Margin, bigY, width - 2 * Margin, BigButtonHeight), navigation[0].Label, _ => navigation[0].Click(), navigation[0].Tooltip));
        }
        else
        {
            int nextButtonX = Margin;
            for (int i = 0; i < navigation.Count; i++)
            {
                // The last of an odd count covers two slots and the gap between them: 2 × 135 + 10
                // = 280.
                int buttonWidth = i == navigation.Count - 1 && navigation.Count % 2 == 1 ? 2 * ButtonWidth + ElementSpacing : ButtonWidth;
                DialogNavButton nav = navigation[i];
                panels.Add(DialogPanel.Button(new Rectangle(nextButtonX, bigY, buttonWidth, BigButtonHeight), nav.Label, _ => nav.Click(), nav.Tooltip));
                nextButtonX += ButtonWidth + ElementSpacing;
                // Wraps once another standard button would not fit before the right margin.
                if (nextButtonX + ButtonWidth + Margin > width)
                {
                    nextButtonX = Margin;
                    bigY += BigButtonHeight + ElementSpacing;
                }
            }
        }

        int extra = extraHeight ?? 105;
        // With three settings, one row of navigation buttons and the default extra height, both
        // sides are 195: 3 × 30 + 105, and 140 + 40 + 15.
        int height = Math.Max(bigY + BigButtonHeight + Margin, settings.Count * 30 + extra);
        return (new Point(width, height), panels);
    }

    private static int LongestColumn(IReadOnlyList<DialogSetting> settings)
    {
        // Seeded with one zero, so an empty list gives 0 instead of making Max throw.
        List<int> lengths = new() { 0 };
        foreach (DialogSetting setting in settings)
        {
            if (setting.NewColumn)
            {
                lengths.Add(0);
            }
            lengths[^1]++;
        }
        return lengths.Max();
    }
}
