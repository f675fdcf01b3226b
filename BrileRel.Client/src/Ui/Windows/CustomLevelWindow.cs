/*
 * Lists the custom levels it is given, lets the player pick one and toggle Free Build, and passes
 * both to the start callback. Clicking a level only changes the selection field. The next call to
 * Rows reads that field to highlight the chosen button and show its briefing.
 */
using Microsoft.Xna.Framework.Input;
using BrileRel.Content;
using BrileRel.Content.Levels;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The custom game window: a list of the levels found, with the briefing of the selected level word
/// wrapped underneath, a Free Build toggle and Start and Cancel buttons.</summary>
internal sealed class CustomLevelWindow : UiWindow
{
    private readonly IReadOnlyList<CustomLevelEntry> _levels;
    private readonly Action<CustomLevelEntry, bool> _start;
    private CustomLevelEntry? _selected;
    private bool _freeBuild;

    public CustomLevelWindow(IReadOnlyList<CustomLevelEntry> levels, bool freeBuild, Action<CustomLevelEntry, bool> start)
    {
        _levels = levels;
        _start = start;
        // The first level starts selected, so Start can be used at once; with an empty list
        // nothing is selected.
        _selected = levels.Count > 0 ? levels[0] : null;
        _freeBuild = freeBuild;
    }

    public override bool UsesResizableLook => true;

    public override string Title => UiText.Get("custom_game_window.caption", "Custom Game");

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        // An empty list gets a hint line, and then the loop yields no buttons and the briefing is
        // skipped because nothing is selected.
        if (_levels.Count == 0)
        {
            yield return WindowCell.Line(UiText.Get("brilerel.custom_game.none", "No levels found: put .level and .map files in the levels folder (levels in config.yaml)."), highlight: true);
        }

        foreach (var level in _levels)
        {
            yield return WindowRow.Of(WindowCell.Button(level.Info.Name, () => _selected = level, highlight: level == _selected)
                with { Tooltip = UiText.Get("tooltip.custom_game_window.choose_game", "Click a level to read more about it") });
        }

        var briefing = _selected?.Info.Briefing;
        // A null or empty briefing adds neither the gap nor any lines; otherwise each line
        // BottomPanel.Wrap returns for width 60 is shown highlighted.
        if (briefing is { Length: > 0 })
        {
            yield return WindowRow.Gap;
            foreach (var line in BottomPanel.Wrap(briefing, 60))
            {
                yield return WindowCell.Line(line, highlight: true);
            }
        }

        yield return WindowRow.Gap;
        // Start closes this window before handing the selected level and the current Free Build
        // flag to the callback; the flag starts from the constructor's value and each Free Build
        // click flips it.
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("custom_game_window.free_build", "Free Build"), () => _freeBuild = !_freeBuild, highlight: _freeBuild)
                with { Tooltip = UiText.Get("tooltip.custom_game_window.free_build", "Tick this box if you want to play without money or winning and losing conditions") },
            WindowCell.Button(UiText.Get("custom_game_window.load_selected_level", "Start"), () => { host.Close(this); _start(_selected!, _freeBuild); }, _selected is not null)
                with { Tooltip = UiText.Get("tooltip.custom_game_window.load_selected_level", "Load and play the selected level") },
            WindowCell.Button(UiText.Get("new_game_window.cancel", "Cancel"), () => host.Close(this)));
    }
}
