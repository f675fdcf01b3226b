/*
 * Lists the custom campaigns as buttons, keeps the last one clicked in _selected, and shows that
 * campaign's description below the list. The Start button closes the window and passes the
 * selected entry to the callback the caller supplied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrileRel.Content.Levels;

namespace BrileRel.Client.Ui.Windows;

/// <summary>Pick a custom campaign and start its first level; the campaign's description
/// shows next to the campaign list.</summary>
internal sealed class CustomCampaignWindow : UiWindow
{
    private readonly IReadOnlyList<CustomCampaignEntry> _campaigns;
    private readonly Action<CustomCampaignEntry> _start;
    /// <summary>
    /// Null only when the list is empty, because the constructor picks the first entry; so Start
    /// can be used at once whenever any campaign exists.
    /// </summary>
    private CustomCampaignEntry? _selected;

    public CustomCampaignWindow(IReadOnlyList<CustomCampaignEntry> campaigns,
        Action<CustomCampaignEntry> start)
    {
        _campaigns = campaigns;
        _start = start;
        _selected = campaigns.Count > 0 ? campaigns[0] : null;
    }

    public override bool UsesResizableLook => true;

    public override string Title => UiText.Get("custom_campaign_window.caption", "Custom Campaign");

    /// <summary>A campaign's name, or its file name when it has none.</summary>
    public static string Name(CustomCampaignEntry entry)
        => entry.Campaign.Name ?? Path.GetFileNameWithoutExtension(entry.Path);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        if (_campaigns.Count == 0)
            yield return WindowCell.Line(UiText.Get("brilerel.custom_campaign.none",
                "No campaigns found: put .campaign.yaml files in the campaigns folder (campaigns in config.yaml)."));
        // Each button only changes _selected; the highlight and the description below are computed
        // from _selected while these rows are built.
        foreach (var campaign in _campaigns)
            yield return WindowRow.Of(
                WindowCell.Button(Name(campaign), () => _selected = campaign, highlight: campaign == _selected)
                    with { Tooltip = UiText.Get("tooltip.custom_campaign_window.choose_campaign", "Choose a campaign to read more about it") });
        string? description = _selected?.Campaign.Description;
        // A null or empty description adds neither its gap nor any text, so only the single gap
        // before the buttons remains.
        if (description is { Length: > 0 })
        {
            yield return WindowRow.Gap;
            foreach (string text in BottomPanel.Wrap(description, 60))
                yield return WindowCell.Line(text);
        }
        yield return WindowRow.Gap;
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("custom_campaign_window.start_selected_campaign", "Start campaign"), () =>
            {
                // The window closes before the campaign starts; _selected! relies on the button
                // being disabled while nothing is selected.
                host.Close(this);
                _start(_selected!);
            }, enabled: _selected is not null) with { Tooltip = UiText.Get("tooltip.custom_campaign_window.start_selected_campaign", "Load the first level of this campaign") },
            WindowCell.Button(UiText.Get("new_game_window.cancel", "Cancel"), () => host.Close(this))
        );
    }
}
