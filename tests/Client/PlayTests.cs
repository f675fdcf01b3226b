using System.Diagnostics;
using System.Reflection;
using BrileRel.Content;
using BrileRel.Content.Levels;
using BrileRel.Content.Saves;

namespace BrileRel.Tests.Client;

/// <summary>The program as a player starts it, on the stand-in game folder: a script plays the mouse and
/// keys, and the quick save it ends with tells where the game got to.</summary>
public sealed class PlayTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brilerel-play").FullName;
    private Process? _xvfb;

    public void Dispose()
    {
        _xvfb?.Kill();
        _xvfb?.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void TheMainMenuStartsTheCampaignAtTheChosenDifficulty()
    {
        SavedGame saved = PlayAndQuickSave([], "wait 1500\nbutton Campaign\nwait 300\nbutton Doctor (Medium)\nwait 200\nbutton Consultant (Hard)\nwait 200\nbutton Start\nwait 1000\n");
        Assert.Equal("LEVEL.L1", saved.LevelName);
        // The stand-in's easy levels start with 60,000.
        Assert.Equal(60000, saved.Simulation.Hospitals[0].Balance);
    }

    [Fact]
    public void EscapeGetsPastTheOpeningWatchToCloseTheLevelList()
    {
        // F3 and its third row pick LEVEL.L3; then, with its opening watch up, Esc closes the list,
        // so the click where the fourth row was lands on the map.
        SavedGame saved = PlayAndQuickSave(["--level", "LEVEL.L1"],
            "move 640 400\nwait 3000\nkey f3\nclick 80 54\nwait 4000\nkey f3\nkey escape\nclick 80 66\nwait 500\n");
        Assert.Equal("LEVEL.L3", saved.LevelName);
    }

    [Fact]
    public void TheMapEditorPaintsAParcelAndSavesTheMap()
    {
        Play(["--map-editor"], "move 640 400\nwait 1500\nbutton Parcel 1 1\nwait 300\ndrag 650 330 800 420\nwait 300\nbutton Save map\nwait 500\n");
        // Maps are saved in the Levels folder beside the saves folder.
        LoadedLevelMap map = LevelMapLoader.LoadFile(Path.Combine(_root, "Levels", "Map 1.map"));
        Assert.Contains(Enumerable.Range(0, map.Map.Width), x => map.Map[x, x].Parcel == 1);
    }

    [Fact]
    public void TheSpriteViewerShowsASheet()
    {
        Play(["--sheet", "DATA/VBLK-0"], "wait 1000\nkey right\nshot sheet.png\n");
        Assert.True(new FileInfo(Path.Combine(_root, "sheet.png")).Length > 0);
    }

    /// <summary>Plays the script, then a quick save, and reads that save.</summary>
    private SavedGame PlayAndQuickSave(string[] args, string script)
    {
        Play(args, script + "key alt+shift+s\nwait 500\n");
        return SaveGameStore.Load(Path.Combine(_root, "saves", SaveGameStore.QuickSaveName), BaseGameContent.Create());
    }

    /// <summary>Runs the program with <paramref name="args"/> on the stand-in game folder, the script
    /// playing the mouse and keys until it quits.</summary>
    private void Play(string[] args, string script)
    {
        string folder = Path.Combine(_root, "game"), saves = Path.Combine(_root, "saves");
        Assert.Equal(0, Assembly.Load("GameFolder").EntryPoint!.Invoke(null, [new[] { folder }]));
        File.WriteAllText(Path.Combine(_root, "config.yaml"), $"savegames: '{saves}'\nmovies: false\nplay_intro: false\n");
        File.WriteAllText(Path.Combine(_root, "play.txt"), script + "quit\n");
        ProcessStartInfo start = new(Path.Combine(AppContext.BaseDirectory, "BrileRel.Client"),
            [folder, "--config", Path.Combine(_root, "config.yaml"), "--script", Path.Combine(_root, "play.txt"), .. args]);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            // -displayfd 1 picks a free display and writes its number once the server is ready.
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x1024x24") { RedirectStandardOutput = true })!;
            start.Environment["DISPLAY"] = ":" + _xvfb.StandardOutput.ReadLine();
        }
        // No sound card here: OpenAL is given its null output.
        start.Environment["ALSOFT_DRIVERS"] = "null";
        using Process game = Process.Start(start)!;
        Assert.True(game.WaitForExit(120_000) && game.ExitCode == 0);
    }
}
