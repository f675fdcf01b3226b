/*
 * Checks three client behaviours through their public calls: an options window that previews a
 * setting and must take it back when closed without applying, an announcer queue that keeps or
 * drops calls by priority, desk staffing and age, and an input script that holds its later steps
 * behind a screenshot request. Each test builds its object directly, drives it with scripted calls
 * and asserts on what the callbacks recorded or the properties expose.
 */
using BrileRel.Client.Audio;
using BrileRel.Client.Input;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content.Settings;
using Microsoft.Xna.Framework.Input;

namespace BrileRel.Tests.Client;

/// <summary>The options window's preview, the announcer's queue and the script's screenshots.</summary>
public sealed class SettingsAudioTests
{
    [Fact]
    public void AnOptionsWindowClosedWithoutApplyTakesBackTheLanguageItPreviewed()
    {
        // Both callbacks write into these locals, so applied still being null at the end shows the
        // apply callback was never invoked.
        GameConfig? applied = null, previewed = null;
        var window = new OptionsWindow(new GameConfig(), config => applied = config, ["English", "Français"],
            preview: config => previewed = config);
        // Finds a clickable cell by its row's first-cell label and the cell's own text; the test
        // passes null as the argument to Rows.
        WindowCell Cell(string label, string text) =>
            window.Rows(null!).First(row => row.Cells[0].Text == label).Cells.First(cell => cell.Text == text);

        // Stepping the language forward from English previews the next offered name, Français,
        // without applying anything.
        Cell("Language", "+").OnClick!();
        Assert.Equal("Français", previewed?.Language);
        // A second setting is changed before closing, so the close must restore the language even
        // after other settings have moved.
        Cell("Sound effects", "Off").OnClick!();
        // Closing without apply is expected to send one more preview carrying the starting
        // language, while applied stays null.
        window.Closed();
        Assert.Equal("English", previewed?.Language);
        Assert.Null(applied);
    }

    [Fact]
    public void WithNobodyAtTheDeskOnlyCriticalCallsAreKeptAndAStaleCallIsDropped()
    {
        // A fixed seed keeps any random choice inside the announcer the same on every run.
        var announcer = new Announcer(new Random(1));
        List<string> played = [];
        // Plays a call by recording its name and reporting a two-second length back to the
        // announcer.
        TimeSpan Play(string name)
        {
            played.Add(name);
            return TimeSpan.FromSeconds(2);
        }

        // With nobody at the desk, this normal call is expected to be dropped while the critical
        // one below is kept.
        announcer.Request("reqd008.wav", AnnouncementPriority.Normal, 0, staffedDesk: false);
        announcer.Request("quake001.wav", AnnouncementPriority.Critical, 0, staffedDesk: false);
        // A critical call plays even while the game is paused.
        announcer.Update(0, 0, paused: true, staffedDesk: false, enabled: true, Play);
        // A normal call waits 350 hours at most.
        announcer.Request("reqd012.wav", AnnouncementPriority.Normal, 0, staffedDesk: true);
        // The later normal call was requested at 0 and this update passes 351 as its second
        // argument, past the 350-hour limit, so it expires unplayed and the queue ends empty.
        announcer.Update(5000, 351, paused: false, staffedDesk: true, enabled: true, Play);
        Assert.Equal(["quake001.wav"], played);
        Assert.Equal(0, announcer.Waiting);
    }

    [Fact]
    public void AScriptShotNamesAFileBesideTheScriptAndHoldsTheNextStepsUntilTaken()
    {
        // Each run gets its own temporary folder, which the finally block deletes whatever the
        // outcome.
        string folder = Directory.CreateTempSubdirectory("brilerel-shot").FullName;
        try
        {
            string path = Path.Combine(folder, "shot.txt");
            // Two steps: a screenshot whose file name is relative to the script, then a press of
            // P.
            File.WriteAllText(path, "shot menu.png\nkey p\n");
            InputScript script = InputScript.Load(path);
            // The first advance reaches the shot step, which resolves menu.png against the
            // script's own folder.
            script.Advance(16);
            Assert.Equal(Path.Combine(folder, "menu.png"), script.PendingShot);
            // Until ShotTaken is called, further advances keep the key step waiting, so no key is
            // pressed.
            script.Advance(16);
            Assert.Empty(script.KeyboardState.GetPressedKeys());
            // Acknowledging the shot releases the script, and the next advance then presses P.
            script.ShotTaken();
            script.Advance(16);
            Assert.Equal([Keys.P], script.KeyboardState.GetPressedKeys());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
