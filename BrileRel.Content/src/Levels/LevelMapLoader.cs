using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileRel.Formats;
using BrileRel.Sim;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;

namespace BrileRel.Content.Levels;

/// <summary>
/// A level map exactly as it came out of the game - tiles, walls, owners, the two tile coordinates - with
/// its map objects still to be placed. Loading is separate from starting so an editor can open whatever
/// the file holds.
/// </summary>
public sealed record LoadedLevelMap(
    LevelMap Map,
    IReadOnlyList<MapObjectPlacement> Objects,
    LevelRules? Rules = null)
{
    /// <summary>Starts play on this map with its objects in place.</summary>
    public Simulation StartSimulation(ulong seed)
    {
        Simulation simulation = new(Map, seed, BaseGameContent.Create(), Rules);
        simulation.PlaceMapObjects(Objects);
        return simulation;
    }

    /// <summary>This level but in Free Build; one of the original game's numbered levels stays as it is.</summary>
    public LoadedLevelMap WithFreeBuild()
    {
        // Numbered original levels keep their own rules unchanged, so they never turn into Free
        // Build.
        if (Rules?.LevelNumber is not null)
        {
            return this;
        }

        // A map with no rules starts from LevelRules.Free.
        return this with { Rules = (Rules ?? LevelRules.Free).WithFreeBuild() };
    }
}

/// <summary>
/// Loads a hospital map - the original game's .map files or a .level campaign's - into its tiles, walls,
/// parcel owners, the two tile coordinates and the map objects the file places.
/// </summary>
public static class LevelMapLoader
{
    private const int FirstPondFoliage = 71;
    private const int LastPondFoliage = 73;
    private const int PondBase = 69;
    private const byte Impassable = 1 << 0;
    private const byte NotBuildable = 1 << 1;
    private const byte NotBuildableNorth = 1 << 2;
    private const byte NotBuildableEast = 1 << 3;
    private const byte NotBuildableSouth = 1 << 4;
    private const byte NotBuildableWest = 1 << 5;
    /// <summary>
    /// Same bit as NotBuildableSouth, but it is tested against ExtraFlags, a separate byte, so the
    /// two never clash.
    /// </summary>
    private const byte OutsideHospital = 1 << 4;

    /// <summary>Reads a .map into its level.</summary>
    public static LoadedLevelMap Load(MapFile file, bool editing = false)
    {
        // The size is fixed at 128 by 128, so the file must supply tiles for every coordinate.
        LevelMap map = new(128, 128, file.PlayerCount);
        List<MapObjectPlacement> objects = [];
        int highestParcel = 0;
        List<(int X, int Y, bool North, ushort Sprite)> dividers = [];

        // CameraTiles and HeliportTiles must hold at least PlayerCount entries.
        for (int player = 0; player < file.PlayerCount; player++)
        {
            (int cameraX, int cameraY) = file.CameraTiles[player];
            (int heliportX, int heliportY) = file.HeliportTiles[player];
            map.SetCameraTile(player, new TilePosition(cameraX, cameraY));
            map.SetHeliportTile(player, new TilePosition(heliportX, heliportY));
        }

        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                MapFileTile source = file[x, y];
                ref MapTile tile = ref map[x, y];

                // The pond constants are compared against this converted sprite, not the raw block
                // code.
                tile.Floor = (ushort)MapFile.BlockSprite(source.Floor);

                // Dividers go only into the original tiles, set once those are kept.
                if (IsDividerWall(source.NorthWall))
                {
                    dividers.Add((x, y, true, (ushort)MapFile.BlockSprite(source.NorthWall)));
                }

                if (IsDividerWall(source.WestWall))
                {
                    dividers.Add((x, y, false, (ushort)MapFile.BlockSprite(source.WestWall)));
                }

                // A divider counts as no wall on the working tiles. It exists only in the original
                // tiles.
                if (source.NorthWall == 0 || IsDividerWall(source.NorthWall))
                {
                    ushort floor = tile.Floor;
                    // Foliage moves up only where there is no real north wall. Under a real wall
                    // the foliage sprite stays as the floor.
                    if (floor >= FirstPondFoliage && floor <= LastPondFoliage)
                    {
                        // Pond foliage is drawn as a wall over the pond's own floor.
                        tile.NorthWall = tile.Floor;
                        tile.Floor = PondBase;
                    }
                    else
                    {
                        tile.NorthWall = 0;
                    }
                }
                else
                {
                    tile.NorthWall = (ushort)MapFile.BlockSprite(source.NorthWall);
                }

                if (source.WestWall == 0 || IsDividerWall(source.WestWall))
                {
                    tile.WestWall = 0;
                }
                else
                {
                    tile.WestWall = (ushort)MapFile.BlockSprite(source.WestWall);
                }

                tile.Parcel = source.Parcel;
                highestParcel = Math.Max(highestParcel, source.Parcel);

                // Impassable tiles get no Passable, Hospital or Buildable flags. Passable tiles
                // outside the hospital get only Passable.
                if ((source.Flags & Impassable) == 0)
                {
                    tile.Set(TileFlags.Passable, true);
                    if ((source.ExtraFlags & OutsideHospital) == 0)
                    {
                        bool noObject = source.ObjectType == 0;
                        tile.Set(TileFlags.Hospital, true);
                        tile.Set(TileFlags.Buildable, (source.Flags & NotBuildable) == 0);
                        // The non-short-circuit | means a tile without an object gets all four
                        // edges buildable, whatever its edge flags say.
                        tile.Set(TileFlags.BuildableNorth, (source.Flags & NotBuildableNorth) == 0 | noObject);
                        tile.Set(TileFlags.BuildableEast, (source.Flags & NotBuildableEast) == 0 | noObject);
                        tile.Set(TileFlags.BuildableSouth, (source.Flags & NotBuildableSouth) == 0 | noObject);
                        tile.Set(TileFlags.BuildableWest, (source.Flags & NotBuildableWest) == 0 | noObject);
                    }
                }

                if (source.ObjectType != 0)
                {
                    objects.Add(new MapObjectPlacement(new TilePosition(x, y), source.ObjectType, source.ObjectDirection));
                }
            }
        }

        // Parcel 0 is counted, so parcels 0 to 3 give a count of 4.
        map.ParcelCount = highestParcel + 1;
        // Must come after the tile loop. Dividers reach only the kept original tiles and never the
        // working ones: they are laid on the working tiles for the snapshot, and the walls they
        // covered are put back after it.
        List<ushort> covered = [];
        foreach ((int x, int y, bool north, ushort sprite) in dividers)
        {
            ref MapTile tile = ref map[x, y];
            covered.Add(north ? tile.NorthWall : tile.WestWall);
            if (north)
            {
                tile.NorthWall = sprite;
            }
            else
            {
                tile.WestWall = sprite;
            }
        }

        map.KeepOriginalTiles();
        for (int i = 0; i < dividers.Count; i++)
        {
            (int x, int y, bool north, _) = dividers[i];
            if (north)
            {
                map[x, y].NorthWall = covered[i];
            }
            else
            {
                map[x, y].WestWall = covered[i];
            }
        }

        // Outside the editor parcel n belongs to player n; the other parcels are left unowned.
        for (int parcel = 1; parcel < map.ParcelCount && !editing; parcel++)
        {
            // With 2 players, parcels 1 and 2 go to players 1 and 2, and parcel 3 upward gets
            // owner 0.
            map.SetParcelOwner(parcel, parcel <= map.PlayerCount ? parcel : 0);
        }

        // Runs last, once walls and flags are final.
        map.UpdateShadows();
        return new LoadedLevelMap(map, objects);
    }

    /// <summary>
    /// One of the levels from the original game's own data - its map and its own goals.
    /// <paramref name="install"/> supplies both.
    /// </summary>
    public static LoadedLevelMap LoadOriginal(
        ThemeHospitalInstall install,
        string fileName,
        Difficulty difficulty = Difficulty.Medium)
    {
        LoadedLevelMap level = Load(MapFile.Parse(install.ReadDataFile("LEVELS", fileName)));
        return level with
        {
            Rules = LevelRulesLoader.LoadOriginal(install, fileName, BaseGameContent.Create(), difficulty),
        };
    }

    /// <summary>
    /// Any level the game can play: one of the originals' <c>.map</c> files, or an add-on's - a campaign's
    /// <c>.level</c> or one on its own. The map it names is an original one's (<paramref name="install"/> is
    /// then needed) or sits beside the file.
    /// </summary>
    public static LoadedLevelMap LoadFile(string path, ThemeHospitalInstall? install = null)
    {
        if (string.Equals(Path.GetExtension(path), ".level", StringComparison.OrdinalIgnoreCase))
        {
            return LoadCustom(path, install).Level;
        }

        // Plain .map files may be RNC-packed, so they are unpacked before parsing.
        LoadedLevelMap level = Load(MapFile.Parse(Rnc.DecompressIfNeeded(File.ReadAllBytes(path))));

        // A map names no goals, so an original one brings its own from the install's scripts.
        return install is null ? level : level with
        {
            Rules = LevelRulesLoader.LoadOriginal(install, path, BaseGameContent.Create()),
        };
    }

    /// <summary>
    /// An add-on level - one of its campaign's, or a level of its own: its map and its own goals.
    /// </summary>
    public static (LoadedLevelMap Level, CustomLevelInfo Campaign) LoadCustom(string levelPath, ThemeHospitalInstall? install = null)
    {
        byte[] bytes = File.ReadAllBytes(levelPath);
        // The same bytes are parsed again as LevelConfig further down, so they are read only once.
        CustomLevelInfo campaign = CustomLevelInfo.Parse(System.Text.Encoding.Latin1.GetString(bytes));
        string mapName = campaign.MapFile
            ?? throw new InvalidDataException($"The level {levelPath} names no map file.");

        // LEVELn.MAP is the install's; any other map sits beside the level, packed or not.
        byte[] map = LevelRulesLoader.LevelNumber(mapName) is not null
            ? (install ?? throw new InvalidOperationException($"The level's map {mapName} is the original game's."))
                .ReadDataFile("LEVELS", mapName)
            : Rnc.DecompressIfNeeded(File.ReadAllBytes(FindBeside(levelPath, mapName)));

        LoadedLevelMap level = Load(MapFile.Parse(map));
        LevelRules rules = LevelRulesLoader.LoadCustom(LevelConfig.Parse(bytes), install, BaseGameContent.Create());
        return (level with { Rules = rules }, campaign);
    }

    /// <summary>Brings a custom campaign in, paths resolved beside it.</summary>
    public static (CustomCampaign Campaign, IReadOnlyList<string> LevelFiles) LoadCampaign(string campaignPath)
    {
        CustomCampaign campaign = CustomCampaign.ParseYaml(System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(campaignPath)), "en");
        if (campaign.Levels.Count == 0)
        {
            throw new InvalidDataException($"The campaign {campaignPath} names no levels.");
        }

        // Each entry is resolved beside the campaign file. One missing level throws
        // FileNotFoundException for the whole campaign.
        return (campaign, campaign.Levels.Select(level => FindBeside(campaignPath, level)).ToList());
    }

    /// <summary>
    /// Finds a file that another file names: at the named path beside it, else by its bare name, matched
    /// case-insensitively, in the naming file's folder or in a Levels or Campaigns folder next to that one.
    /// </summary>
    private static string FindBeside(string namingPath, string fileName)
    {
        // GetDirectoryName gives null for a root path, and the current folder is used then.
        string folder = Path.GetDirectoryName(Path.GetFullPath(namingPath))
            ?? ".";
        // Backslash separators become '/' so names written with them still resolve where '\' is
        // not a separator.
        string normalized = fileName.Replace('\\', '/');

        string direct = Path.Combine(folder, normalized);
        if (File.Exists(direct))
        {
            return direct;
        }

        // With no slash, LastIndexOf gives -1 and the slice keeps the whole name.
        string bare = normalized[(normalized.LastIndexOf('/') + 1)..];
        string? installRoot = Path.GetDirectoryName(folder);
        IEnumerable<string> folders = installRoot is not null && Directory.Exists(installRoot)
            ? Directory.EnumerateDirectories(installRoot)
                .Where(dir => Path.GetFileName(dir).Equals("Levels", StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileName(dir).Equals("Campaigns", StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.Ordinal)
            : [];

        // The naming file's own folder is searched before Levels and Campaigns.
        foreach (string searched in folders.Prepend(folder))
        {
            // Ordinal ordering makes the pick repeatable when several names differ only in case,
            // such as a.map and A.MAP.
            string? match = Directory.EnumerateFiles(searched)
                .Order(StringComparer.Ordinal)
                .FirstOrDefault(file => string.Equals(Path.GetFileName(file), bare, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match;
            }
        }

        // The direct path is reported as the missing file.
        throw new FileNotFoundException($"{fileName} is not beside {Path.GetFileName(namingPath)}.", direct);
    }

    /// <summary>Divider blocks are the two codes 140 and 141.</summary>
    private static bool IsDividerWall(byte blockCode) => blockCode >> 1 == 70;
}
