/*
 * Exercises the Content layer end to end: loading an original level into a simulation, saving and
 * loading a game, recording and replaying commands, round-tripping the settings and hotkeys files,
 * reading a custom level and campaign, saving an edited map and importing an original save. xUnit
 * creates a new instance for each test, so each test gets a fresh temporary folder, which Dispose
 * deletes. StartLevel installs the game under a game subfolder and starts LEVEL.L1 with seed 7,
 * the starting point for most of the tests.
 */
using System.Text;
using BrileRel.Content;
using BrileRel.Content.Levels;
using BrileRel.Content.Saves;
using BrileRel.Content.Settings;
using BrileRel.Formats;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;

namespace BrileRel.Tests.Content;

/// <summary>The Content part's jobs, each through the joins the program uses.</summary>
public sealed class ContentJobsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("brilerel-content-").FullName;

    /// <summary>
    /// Recursive delete removes everything a test wrote beneath the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private Simulation StartLevel() =>
        LevelMapLoader.LoadOriginal(StandInGame.Install(Path.Combine(_folder, "game")), "LEVEL.L1").StartSimulation(7);

    [Fact]
    public void AnOriginalLevelLoadsIntoARunningSimulation()
    {
        Simulation simulation = StartLevel();
        // 48 hourly steps, so Tick reads 48 afterwards.
        for (int hour = 0; hour < 48; hour++)
        {
            simulation.Step();
        }

        // FULL01.SAM's own start cash wins over FULL00.SAM's.
        Assert.Equal(77777, simulation.Rules.StartCash);
        Assert.Equal(48, simulation.Tick);
        // Tile (25, 25) lies inside the hospital and tile (5, 5) outside it.
        Assert.True(simulation.Map[25, 25].Has(TileFlags.Hospital | TileFlags.Buildable | TileFlags.Passable));
        Assert.False(simulation.Map[5, 5].Has(TileFlags.Hospital));
        // Owners count from 1, so owner 1 is Hospitals[0]; the auction test reads owner 2 for
        // Hospitals[1].
        Assert.Equal(1, simulation.Map.GetParcelOwner(1));
    }

    [Fact]
    public void AGameSavedByTheStoreLoadsBack()
    {
        Simulation simulation = StartLevel();
        simulation.Step();
        string path = Path.Combine(_folder, "Saves", "one.sav");

        SaveGameStore.Save(path, "LEVEL.L1", simulation);
        // Loading needs the content to rebuild the simulation; the state hashes then compare the
        // two whole states.
        SavedGame loaded = SaveGameStore.Load(path, BaseGameContent.Create());

        Assert.Equal("LEVEL.L1", loaded.LevelName);
        Assert.Equal(simulation.ComputeStateHash(), loaded.Simulation.ComputeStateHash());
        // MostRecentSave on the Saves folder is expected to find the file that was just written.
        Assert.Equal(path, new SaveGameStore(Path.Combine(_folder, "Saves")).MostRecentSave());
    }

    [Fact]
    public void AReplayPlaysBackToTheSameHash()
    {
        Simulation simulation = StartLevel();
        Replay replay = Replay.Start("LEVEL.L1", simulation);
        Command borrow = new BorrowCommand(false);
        // Schedule is given a third argument of 5, and the tick it reports is recorded with the
        // command for player 0.
        replay.Record(simulation.Schedule(0, borrow, 5).Tick, 0, borrow);
        for (int hour = 0; hour < 30; hour++)
        {
            simulation.Step();
        }

        // Finish stores the end frame and the state hash that playback must reach.
        replay.Finish(simulation);
        string path = Path.Combine(_folder, "one" + Replay.Extension);
        replay.Save(path);

        Replay loaded = Replay.Load(path);
        Simulation played = loaded.StartingState(BaseGameContent.Create());
        // Each recorded command is scheduled on the frame it was recorded for, before that frame's
        // step, until the recorded end frame.
        while (played.Frame < loaded.End.Frame)
        {
            foreach (ReplayCommand recorded in loaded.Commands.Where(command => command.Tick == played.Frame))
            {
                played.Schedule(recorded.Player, recorded.Command);
            }

            played.Step();
        }

        Assert.Equal(loaded.End.Hash, played.ComputeStateHash());
        // A balance other than the start cash shows the borrow took effect in the replay.
        Assert.NotEqual(77777, played.Hospitals[0].Balance);
    }

    [Fact]
    public void TheSettingsFileReadsBackWhatWasWritten()
    {
        string path = Path.Combine(_folder, "BrileRel", GameConfig.FileName);
        // An apostrophe in the name and a per-language font entry are written and must read back
        // unchanged.
        GameConfig config = new GameConfig { Language = "Deutsch", ScrollSpeed = 5, PlayerName = "O'Neil", Fullscreen = true }
            .WithLanguageFont("Russian", "/fonts/cyr.ttf");

        config.Save(path);

        Assert.Equal(config, GameConfig.Load(path));
        // The font was set under "Russian" and is looked up as "russian", so the lookup is
        // expected to ignore case.
        Assert.Equal("/fonts/cyr.ttf", GameConfig.Load(path).LanguageFont(["russian"]));
    }

    [Fact]
    public void TheHotkeysFileReadsBackWhatWasAssigned()
    {
        string path = Path.Combine(_folder, "hotkeys.yaml");
        Hotkeys hotkeys = new();
        // Only one binding changes; every other default must read back unchanged.
        hotkeys.Assign("ingame_pause", new Hotkey("f", Ctrl: true, Shift: true));

        hotkeys.Save(path);
        Hotkeys loaded = Hotkeys.Load(path);

        Assert.Equal(new Hotkey("f", Ctrl: true, Shift: true), loaded["ingame_pause"]);
        Assert.All(Hotkeys.Defaults.Where(pair => pair.Name != "ingame_pause"),
            pair => Assert.Equal(pair.Key, loaded[pair.Name]));
    }

    [Fact]
    public void ACustomLevelAndACustomCampaignAreRead()
    {
        string levels = Path.Combine(_folder, "Levels");
        Directory.CreateDirectory(levels);
        // The map's bytes come from the StandInGame map.
        File.WriteAllBytes(Path.Combine(levels, "island.map"), StandInGame.Map().ToBytes());
        // The level file is Latin-1 text with %-prefixed fields and a #-prefixed rule line that
        // sets start cash to 12345.
        File.WriteAllText(Path.Combine(levels, "island.level"),
            "%Name = \"Island\"\n%Briefing = \"Cure everyone.\"\n%MapFile = \"island.map\"\n#town.StartCash 12345\n",
            Encoding.Latin1);
        // The campaign's name is a per-language map, and the English entry, Tour, is expected back
        // as Name.
        File.WriteAllText(Path.Combine(levels, "tour.campaign.yaml"),
            "name: {en: Tour, de: Reise}\ndescription: One island.\nlevels: [island.level]\nmovie: true\n");

        // Level and campaign files share the folder, so each finder must pick out only its own
        // kind, exactly one each.
        CustomLevelEntry level = Assert.Single(CustomGames.FindLevels(levels));
        CustomCampaignEntry campaign = Assert.Single(CustomGames.FindCampaigns(levels));
        (CustomCampaign read, IReadOnlyList<string> files) = LevelMapLoader.LoadCampaign(campaign.Path);

        Assert.Equal(("Island", "Cure everyone."), (level.Info.Name, level.Info.Briefing));
        Assert.Equal(12345, LevelMapLoader.LoadFile(level.Path).Rules!.StartCash);
        Assert.Equal(("Tour", "One island.", true), (read.Name, read.Description, read.Movie));
        // The campaign's only level path must resolve to the same full path as the level that was
        // found.
        Assert.Equal(Path.GetFullPath(level.Path), Path.GetFullPath(Assert.Single(files)));
    }

    [Fact]
    public void TheMapEditorSavesAMapThatLoads()
    {
        // A tile with an object whose north side may not be built on (flag 4).
        MapFile original = StandInGame.Map();
        // Copies the 128 by 128 map into a flat array row by row, so index i holds tile (i % 128,
        // i / 128).
        var tiles = Enumerable.Range(0, 128 * 128).Select(i => original[i % 128, i / 128]).ToArray();
        // Index 22 * 128 + 22 = 2838 is tile (22, 22).
        tiles[22 * 128 + 22] = tiles[22 * 128 + 22] with { ObjectType = 20, Flags = 4 };
        MapEditor editor = MapEditor.Open(MapFile.Create(1, tiles, [(30, 30)], [(45, 45)]));
        // Paints the 2 by 2 area from (50, 50) to (51, 51) with floor 17 as hospital floor.
        editor.PaintFloor(editor.Area(new TilePosition(50, 50), new TilePosition(51, 51)), 17, EditorFloorKind.Hospital);
        string path = Path.Combine(_folder, "edited.map");

        editor.Save(path);
        LoadedLevelMap loaded = LevelMapLoader.LoadFile(path);

        Assert.Equal(17, loaded.Map[51, 51].Floor);
        Assert.True(loaded.Map[51, 51].Has(TileFlags.Hospital | TileFlags.Buildable));
        // Flag 4 blocks building on the north side only, so the east side stays buildable.
        Assert.False(loaded.Map[22, 22].Has(TileFlags.BuildableNorth));
        Assert.True(loaded.Map[22, 22].Has(TileFlags.BuildableEast));
        Assert.Contains(new MapObjectPlacement(new TilePosition(22, 22), 20, 0), loaded.Objects);
    }

    [Fact]
    public void AnOriginalSaveIsImported()
    {
        // A zeroed buffer of the full save length, with only the fields the test needs written
        // into it.
        byte[] save = new byte[OriginalSaveGame.Length];
        save[2] = 1;
        Encoding.ASCII.GetBytes("FULL").CopyTo(save, 3);
        Encoding.ASCII.GetBytes("Tester").CopyTo(save, OriginalSaveGame.HospitalOffset);
        // The balance, 123456, is written 53 bytes into the hospital block.
        BitConverter.GetBytes(123456).CopyTo(save, OriginalSaveGame.HospitalOffset + 53);
        // Bloaty head, disease 2, known from the level's start and charged at 150 per cent.
        BitConverter.GetBytes(150).CopyTo(save, OriginalSaveGame.HospitalOffset + OriginalSaveHospital.DiseaseOffset
            + 2 * OriginalSaveHospital.DiseaseLength + 16);
        ThemeHospitalInstall install = StandInGame.Install(Path.Combine(_folder, "game"));
        // Appending this line marks disease 2 as known in the level's rules, so the imported price
        // has a known disease to apply to.
        File.AppendAllText(Path.Combine(_folder, "game", "LEVELS", "FULL01.SAM"), "#expertise[2].Known 1\n", Encoding.Latin1);

        (Simulation simulation, _) = OriginalSaveImporter.Start(install, OriginalSaveGame.Parse(save), 7);

        Assert.Equal(123456, simulation.Hospitals[0].Balance);
        // Start cash still comes from the level files, while the balance comes from the save.
        Assert.Equal(77777, simulation.Rules.StartCash);
        Assert.Equal(150, simulation.Hospitals[0].Casebook["bloaty_head"].PricePercent);
    }
}
