/*
 * Lets the user edit hotkey assignments on a working draft, with the actions grouped into panes of
 * titled sections. Rows rebuilds the whole layout on each call: pane buttons in rows of three,
 * then one label and one key button per action in the selected pane, then Accept, Reset and
 * Cancel. Clicking a key button puts the window into listening mode for that action, and the next
 * key passed to Capture is assigned on the draft. Accept gives the draft to the accept callback
 * and closes the window. Cancel only closes it, and both then run the optional back callback.
 */
using BrileRel.Content.Settings;
namespace BrileRel.Client.Ui.Windows;
internal sealed class HotkeyAssignWindow : UiWindow, IKeyCaptureWindow {

    /// <summary>
    /// _accept receives the draft only when Accept is clicked. _back may be null and runs after the
    /// window is closed, on both Accept and Cancel.
    /// </summary>
    private Action<Hotkeys> _accept; private Action _back;
    
    /// <summary>
    /// Built once when the type initializes. Each pane has an id, an English caption and tooltip,
    /// and sections of action names. Only actions found in Hotkeys.Defaults remain, and empty
    /// sections and panes are dropped.
    /// </summary>
    internal static readonly IReadOnlyList<(string Id, string Caption, string Tooltip, IReadOnlyList<(string Title,
        IReadOnlyList<string> Keys)> Sections)>
        Panes = BuildPanes();

    /// <summary>
    /// All edits land on this object, and it is what the accept callback receives. ResetToDefaults
    /// swaps in a new instance, so the draft is not always the object created in the constructor.
    /// </summary>
    private Hotkeys _draft;

    /// <summary>
    /// Id of the pane whose sections are listed. It is only ever set from ids in Panes, so the
    /// lookup in Rows always finds a match.
    /// </summary>
    private string _pane;

    /// <summary>
    /// Name of the action waiting for a key, or null when not capturing. It is cleared by a
    /// capture, a pane switch, a reset, or a second click on the same button.
    /// </summary>
    private string _listening;

    public HotkeyAssignWindow(Hotkeys current, Action<Hotkeys> accept, Action back = null) {
        _accept = accept;
        _back = back;
        _draft = current.Copy();
        // Starts on the first pane. This needs at least one pane to survive the filtering in
        // BuildPanes.
        _pane = Panes[0].Id;
    }

    public override bool UsesResizableLook => true;

    public override string Title => UiText.Get("hotkey_window.caption_main", "Hotkey Assignment");

    internal string Listening => _listening;

    public bool IsCapturing => _listening != null;

    /// <summary>
    /// Does nothing unless an action is waiting. Otherwise it assigns the key and leaves listening
    /// mode, so each click on a key button takes exactly one key.
    /// </summary>
    public void Capture(Hotkey key) {
        // The pattern copies the field into action before it is cleared below.
        if (_listening is not { } action) return;
        _draft.Assign(action, key);
        _listening = null;
    }

    public override IEnumerable<WindowRow> Rows(IWindowHost host) {
        // One button per pane, highlighted for the current pane. Its caption and tooltip go
        // through Translated.
        List<WindowCell> buttons = Panes
            .Select(pane => WindowCell.Button(Translated(pane.Caption), () => ShowPane(pane.Id),
                highlight: pane.Id == _pane) with { Tooltip = Translated(pane.Tooltip) })
            .ToList();

        // Splits the pane buttons into rows of three. The seven built-in panes give rows of 3, 3
        // and 1.
        for (int i = 0; i < buttons.Count; i += 3)
            yield return new WindowRow(buttons.Skip(i).Take(3).ToList());

        foreach ((string title, IReadOnlyList<string> keys) in Panes.First(pane => pane.Id == _pane).Sections) {
            yield return WindowRow.Gap;
            yield return WindowCell.Line(Translated(title), highlight: true);

            foreach (string action in keys) {
                // A listening button shows "..." and clicking it again cancels. Clicking another
                // action's button moves listening to that action instead.
                bool listening = _listening == action;
                // The caption is the draft's key for the action, upper-cased, or empty when the
                // indexer gives null.
                yield return WindowRow.Of(
                    (WindowCell)Label(action), WindowCell.Button(
                        listening ? "..." : _draft[action]?.ToString().ToUpperInvariant() ?? string.Empty, () => _listening = listening ? null : action, highlight: listening));
            }
        }

        yield return WindowRow.Gap;
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("hotkey_window.button_accept", "Accept"), () => Accept(host)) with { Tooltip = UiText.Get("tooltip.hotkey_window.button_accept", "Accept and save hotkey assignments") },
            WindowCell.Button(UiText.Get("hotkey_window.button_defaults", "Reset to Defaults"), ResetToDefaults) with { Tooltip = UiText.Get("tooltip.hotkey_window.button_defaults", "Reset all hotkeys to the program's defaults") },
            WindowCell.Button(UiText.Get("hotkey_window.button_cancel", "Cancel"), () => Leave(host)) with { Tooltip = UiText.Get("tooltip.hotkey_window.button_cancel", "Cancel the assignment and go back to the options menu") });
    }

    /// <summary>
    /// Maps each English pane caption, tooltip and section title to a UiText key, with the English
    /// text as fallback. Strings it does not know come back unchanged. "Recall Position Keys" is
    /// both a pane caption and a section title, and both uses resolve to the same key.
    /// </summary>
    private static string Translated(string english) {
        return english switch {
            "General In-Game Keys" => UiText.Get("hotkey_window.panel_generalInGameKeys", english),
            var _ when english == "Assign general in-game hotkeys"
                => UiText.Get("tooltip.hotkey_window.panel_generalInGameKeys", english),
            "Game Speed Keys" => UiText.Get("hotkey_window.panel_gameSpeedKeys", english),
            var _ when english == "Assign hotkeys to control the game speed"
                => UiText.Get("tooltip.hotkey_window.button_gameSpeedKeys", english),
            "Scroll Keys" => UiText.Get("hotkey_window.panel_scrollKeys", english),
            var _ when english == "Assign hotkeys to scroll the screen"
                => UiText.Get("tooltip.hotkey_window.panel_scrollKeys", english),
            "Zoom Keys" => UiText.Get("hotkey_window.panel_zoomKeys", english),
            var _ when english == "Assign hotkeys to zoom in and out"
                => UiText.Get("tooltip.hotkey_window.panel_zoomKeys", english),
            "Toggle Keys" => UiText.Get("hotkey_window.panel_toggleKeys", english),
            var _ when english == "Assign hotkeys to toggle options"
                => UiText.Get("tooltip.hotkey_window.panel_toggleKeys", english),
            "Panel Keys" => UiText.Get("hotkey_window.caption_panels", english),
            var _ when english == "Assign hotkeys to open panels"
                => UiText.Get("tooltip.hotkey_window.caption_panels", english),
            "Recall Position Keys" => UiText.Get("hotkey_window.panel_recallPosKeys", english),
            var _ when english == "Assign hotkeys to save and recall camera positions"
                => UiText.Get("tooltip.hotkey_window.button_recallPosKeys", english),
            "Store Position Keys" => UiText.Get("hotkey_window.panel_storePosKeys", english),
            _ => english
        };
    }

    /// <summary>
    /// The callback runs before Leave, so the draft is delivered before _back is invoked.
    /// </summary>
    private void Accept(IWindowHost host) {
        _accept(_draft);
        Leave(host);
    }

    /// <summary>
    /// Replaces only the draft with a new Hotkeys instance. Nothing reaches the caller until
    /// Accept. Listening is cleared so a pending capture cannot land on the new draft.
    /// </summary>
    private void ResetToDefaults() {
        _draft = new Hotkeys();
        _listening = null;
    }

    /// <summary>
    /// Switching panes cancels any pending capture, whose button would no longer be shown.
    /// </summary>
    private void ShowPane(string id) {
        _pane = id;
        _listening = null;
    }

    /// <summary>
    /// Closes the window first, then runs the optional back callback.
    /// </summary>
    private void Leave(IWindowHost host) {
        host.Close(this);
        _back?.Invoke();
    }

    /// <summary>
    /// Looks up "hotkey_window." plus the action name, falling back to the English label, and trims
    /// the result.
    /// </summary>
    internal static string Label(string action) => UiText.Get("hotkey_window." + action, EnglishLabel(action)).Trim();

    /// <summary>
    /// English label for each known action name. Store and recall slots use their last character,
    /// with '0' shown as "10". For example, ingame_storePosition_0 gives "10" and
    /// ingame_recallPosition_3 gives "3". Any other name is returned as it is.
    /// </summary>
    private static string EnglishLabel(string action) => action switch {
        "ingame_pause" => "Pause",
        "ingame_quickSave" => "Quick Save",
        "ingame_quickLoad" => "Quick Load",
        "ingame_jukebox" => "Jukebox",
        "ingame_scroll_up" => "Scroll Up",
        "ingame_scroll_down" => "Scroll Down",
        "ingame_scroll_left" => "Scroll Left",
        "ingame_scroll_right" => "Scroll Right",
        "ingame_toggleMusic" => "Music",
        "ingame_toggleSounds" => "Sounds",
        "ingame_panel_status" => "Status",
        "ingame_panel_charts" => "Charts",
        "ingame_panel_townMap" => "Town Map",
        "ingame_panel_policy" => "Policy",
        "ingame_panel_machineMenu" => "Machines Menu",
        "ingame_panel_bankManager" => "Bank Manager",
        "ingame_panel_bankStats" => "Bank Status",
        "ingame_panel_staffManage" => "Manage Staff",
        "ingame_panel_casebook" or "ingame_panel_casebook_alt02" => "Casebook",
        "ingame_panel_research" => "Research",
        "ingame_panel_adviserHistory" => "Adviser History",
        "ingame_panel_buildRoom" => "Build Room",
        "ingame_panel_hireStaff" => "Hire Staff",
        "ingame_setTransparent" => "Transparent Walls",
        "ingame_toggleTransparent" => "Toggle Transparent Walls",
        "ingame_rotateobject" => "Rotate Object",
        "ingame_gamespeed_slowest" => "Slowest",
        "ingame_gamespeed_slower" => "Slower",
        "ingame_gamespeed_normal" => "Normal",
        "ingame_gamespeed_max" => "Max",
        "ingame_gamespeed_thensome" => "Then Some",
        "ingame_gamespeed_speedup" => "Speed Up",
        "ingame_zoom_in" => "Zoom In",
        "ingame_zoom_in_more" => "Zoom In More",
        "ingame_zoom_out" => "Zoom Out",
        "ingame_zoom_out_more" => "Zoom Out More",
        "ingame_reset_zoom" => "Reset Zoom",
        "ingame_toggleAnnouncements" => "Announcements",
        "ingame_toggleAdvisor" => "Advisor",
        "ingame_showCheatWindow" => "Cheat Menu",
        "ingame_openFirstMessage" => "Level Message",
        "ingame_restartLevel" => "Restart Level",
        "ingame_saveMenu" => "Save Game",
        "ingame_patient_gohome" => "Send Patient Home",
        "ingame_sellPickedUpItem" => "Sell Picked-up Item",
        "global_screenshot" => "Screenshot",
        "global_fullscreen_toggle" => "Fullscreen",
        "global_releaseMouse" => "Release Mouse",
        "global_resetApp" => "Reset App",
        "global_showLuaConsole" => "Debug Console",
        "global_pause_movie" => "Pause Movie",
        "global_stop_movie" or "global_stop_movie_alt" => "Stop Movie",
        var slot when slot.StartsWith("ingame_storePosition_", StringComparison.Ordinal) ||
                      slot.StartsWith("ingame_recallPosition_", StringComparison.Ordinal)
            => slot[^1] == '0' ? "10" : slot[^1].ToString(),
        _ => action
    };

    private static List<(string Id, string Caption, string Tooltip, IReadOnlyList<(string Title, IReadOnlyList<string> Keys)> Sections)>
        BuildPanes() {
        // Names that have a default binding. The final filter keeps only these, so panes never
        // show an action that Hotkeys.Defaults lacks.
        HashSet<string> known = Hotkeys.Defaults.Select(pair => pair.Name).ToHashSet(StringComparer.Ordinal);
        // "0" is placed last so that slot 10 follows slot 9 in both position sections.
        string[] digits = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "0"];
        // Fixed layout of seven panes. Only the recall pane has two sections. The others each have
        // one section whose title matches the pane caption.
        List<(string Id, string Caption, string Tooltip, (string Title, string[] Keys)[] Sections)> panes = [
            ("ingame", "General In-Game Keys", "Assign general in-game hotkeys",
                [
                    ("General In-Game Keys",
                        [
                            "ingame_jukebox", "ingame_openFirstMessage", "ingame_quickSave", "ingame_quickLoad",
                            "ingame_showCheatWindow", "ingame_rotateobject", "ingame_sellPickedUpItem",
                            "ingame_patient_gohome"
                        ])
                ]),
            ("speed", "Game Speed Keys", "Assign hotkeys to control the game speed",
                [
                    ("Game Speed Keys",
                        [
                            "ingame_pause", "ingame_gamespeed_slowest", "ingame_gamespeed_slower",
                            "ingame_gamespeed_normal", "ingame_gamespeed_max", "ingame_gamespeed_thensome",
                            "ingame_gamespeed_speedup"
                        ])
                ]),
            ("scroll", "Scroll Keys", "Assign hotkeys to scroll the screen",
                [
                    ("Scroll Keys",
                        [
                            "ingame_scroll_up", "ingame_scroll_down", "ingame_scroll_left",
                            "ingame_scroll_right"
                        ])
                ]),
            ("zoom", "Zoom Keys", "Assign hotkeys to zoom in and out",
                [
                    ("Zoom Keys",
                        [
                            "ingame_zoom_in", "ingame_zoom_in_more", "ingame_zoom_out",
                            "ingame_zoom_out_more",
                            "ingame_reset_zoom"
                        ])
                ]),
            ("toggle", "Toggle Keys", "Assign hotkeys to toggle options",
                [
                    ("Toggle Keys",
                        [
                            "ingame_toggleAnnouncements", "ingame_toggleSounds", "ingame_toggleMusic",
                            "ingame_toggleAdvisor",
                            "ingame_setTransparent", "ingame_toggleTransparent"
                        ])
                ]),
            ("panels", "Panel Keys", "Assign hotkeys to open panels",
                [
                    ("Panel Keys",
                        [
                            "ingame_panel_bankManager", "ingame_panel_bankStats", "ingame_panel_staffManage",
                            "ingame_panel_townMap",
                            "ingame_panel_casebook", "ingame_panel_research", "ingame_panel_status",
                            "ingame_panel_charts",
                            "ingame_panel_policy", "ingame_panel_machineMenu", "ingame_panel_adviserHistory",
                            "ingame_panel_buildRoom",
                            "ingame_panel_hireStaff"
                        ])
                ]),
            ("recall", "Recall Position Keys", "Assign hotkeys to save and recall camera positions",
                [
                    ("Store Position Keys", digits.Select(digit => $"ingame_storePosition_{digit}").ToArray()),
                    ("Recall Position Keys",
                        digits.Select(digit => $"ingame_recallPosition_{digit}").ToArray())
                ])
        ];

        // Every action name that appears anywhere in the fixed layout.
        HashSet<string> listed = panes
            .SelectMany(pane => pane.Sections).SelectMany(section => section.Keys).ToHashSet(StringComparer.Ordinal);
        // Default names the layout does not mention, kept in Defaults order. They are added to the
        // first pane so that every default can still be reassigned.
        string[] extra = Hotkeys.Defaults.Select(pair => pair.Name).Where(name => !listed.Contains(name)).ToArray();
        if (extra.Length > 0) {
            (string Id, string Caption, string Tooltip, (string Title, string[] Keys)[] Sections) first = panes[0];
            // The first pane has exactly one section here, so rebuilding it as a single section
            // with the extra names appended loses nothing.
            panes[0] = first with {
                Sections = [(first.Sections[0].Title, [.. first.Sections[0].Keys, .. extra])]
            };
        }

        // Converts to the read-only shape and filters in three steps: unknown actions are dropped,
        // then empty sections, then empty panes. For example, if no zoom action were in Defaults,
        // the zoom pane would disappear.
        return panes.Select(pane => (pane.Id, pane.Caption, pane.Tooltip, Sections: (IReadOnlyList<(string Title, IReadOnlyList<string> Keys)>)pane.Sections
            .Select(section => (section.Title, Keys: (IReadOnlyList<string>)section.Keys.Where(known.Contains).ToList()))
            .Where(section => section.Keys.Count > 0)
            .ToList()))
            .Where(pane => pane.Sections.Count > 0)
            .ToList();
    }
}
