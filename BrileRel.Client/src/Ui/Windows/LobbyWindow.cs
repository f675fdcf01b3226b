using System;
using System.Collections.Generic;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The level picker. It lists the levels the server offers. Only the host gets buttons,
/// and only for levels other than the current one. A click asks for confirmation before the level
/// is chosen.</summary>
internal sealed class LobbyWindow : UiWindow
{
    private readonly Func<IReadOnlyList<string>> levels;
    private readonly Func<string> current;
    private readonly Func<bool> isHost;
    private readonly Action<string> choose;

    public LobbyWindow(
        Func<IReadOnlyList<string>> levels, Func<string> current, Func<bool> isHost, Action<string> choose)
    {
        this.levels = levels;
        this.current = current;
        this.isHost = isHost;
        this.choose = choose;
    }

    public override string Title => UiText.Get("brilerel.lobby.caption", "Levels");

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        // Both delegates are read on every call, so the rows follow the latest server state.
        IReadOnlyList<string> offered = levels();
        string playing = current();
        // With nothing offered, even the host sees only this line.
        if (offered.Count == 0)
        {
            yield return WindowCell.Line(UiText.Get("brilerel.lobby.none",
                "The server offers no other levels."));
            yield break;
        }

        bool host1 = isHost();
        if (!host1)
            yield return WindowCell.Line(UiText.Get("brilerel.lobby.host_only",
                "Only player 1 chooses the level."));
        foreach (string level in offered)
        {
            // The current level is matched case-insensitively and is never offered as a button.
            bool playing1 = string.Equals(level, playing, StringComparison.OrdinalIgnoreCase);
            if (!host1 || playing1)
            {
                // Levels this player cannot pick are plain lines; the current one is marked.
                yield return WindowCell.Line(LevelNames.WardName(level), false, playing1);
                continue;
            }

            // The level is chosen only after confirmation; cancelling leaves the picker open.
            yield return WindowRow.Of(WindowCell.Button(
                LevelNames.WardName(level),
                () => host.Open(new ConfirmWindow(
                    UiText.Format("brilerel.lobby.confirm",
                        "Everyone starts %1% from the beginning. Go ahead?", LevelNames.WardName(level)),
                    () =>
                    {
                        // The picker closes before the choice is passed on.
                        host.Close(this);
                        choose(level);
                    }))));
        }
    }
}
