/*
 * Shows each saved map path as a button labelled with its file name. Clicking one closes the
 * window and passes the full path to the load callback; Cancel only closes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrileRel.Client.Ui.Windows;

/// <summary>Pick a saved map to load in the editor.</summary>
internal sealed class MapListWindow : UiWindow
{
    private readonly IReadOnlyList<string> _paths;
    private readonly Action<string> _load;

    public MapListWindow(IReadOnlyList<string> paths, Action<string> load)
    {
        _paths = paths;
        _load = load;
    }

    public override string Title => UiText.Get("brilerel.map_editor.load_map_caption", "Load Map");

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        if (_paths.Count == 0)
            yield return WindowCell.Line(UiText.Get("brilerel.map_editor.no_maps", "No maps found: maps are saved in the levels folder (levels in config.yaml)."));
        foreach (string path in _paths)
            yield return WindowRow.Of(WindowCell.Button(Path.GetFileName(path), () =>
            {
                // The window closes before the map loads.
                host.Close(this);
                _load(path);
            }));
        yield return WindowRow.Gap;
        yield return WindowRow.Of(WindowCell.Button(UiText.Get("graphics_window.cancel", "Cancel"), () => host.Close(this)));
    }
}
