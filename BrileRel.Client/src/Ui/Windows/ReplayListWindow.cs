/*
 * Lists the replay files in one folder as rows, newest first, each with a Watch button that closes
 * this window and passes that file's path to the callback. Rows calls Files each time, so the list
 * shows the folder's current contents.
 */
namespace BrileRel.Client.Ui.Windows;

using System.IO;

/// <summary>Replay (.cnreplay) watch viewer.</summary>
internal sealed class ReplayListWindow(string folder, Action<string> watch) : UiWindow
{
    private readonly string replayFolder = folder;
    private readonly Action<string> onWatch = watch;

    /// <summary>The window title.</summary>
    public override string Title { get => UiText.Get("brilerel.menu.replays", "Replays"); }

    /// <summary>Replay files, newest first.</summary>
    public static IReadOnlyList<string> Files(string folder) =>
        !Directory.Exists(folder) ? [] :
        [.. Directory.EnumerateFiles(folder, "*.cnreplay").OrderByDescending(File.GetLastWriteTimeUtc)];

    /// <inheritdoc />
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        IReadOnlyList<string> files = Files(this.replayFolder);
        // A missing folder and a folder with no .cnreplay files both come back empty, so either
        // case shows one line and no buttons.
        if (files.Count == 0)
        {
            yield return WindowCell.Line(UiText.Get("brilerel.replays.none", "No replays yet: Save replay in the menu keeps the game played so far."), true);
            yield break;
        }

        foreach (string path in files)
        {
            yield return WindowRow.Of(
                Path.GetFileNameWithoutExtension(path),
                WindowCell.Button(UiText.Get("brilerel.replays.watch", "Watch"), new Action(() => { host.Close(this); this.onWatch(path); })));
        }
    }
}
