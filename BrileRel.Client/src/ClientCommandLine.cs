/*
 * Builds the game's command line from one optional game-folder argument and a set of static
 * options, parses raw arguments with it, and turns the result into a ClientOptions object. Parse
 * first rewrites the arguments with WithHostPort so that a bare --host cannot swallow the folder
 * path, then lets the library run each option's custom parser and validator, which add errors
 * instead of throwing. Bind reads every value back through the same static option objects that
 * CreateCommand adds, so it needs a ParseResult produced by that command. Bind also makes some
 * paths absolute and derives a few settings from combinations of options.
 */
using System.CommandLine;
using System.Globalization;
using BrileRel.Client.Maps;
using BrileRel.Content.Interface;
using BrileRel.Content.Levels;
using BrileRel.Sim.Economy;

namespace BrileRel.Client;

/// <summary>
/// The application's command line, as the <c>System.CommandLine</c> library describes it: proper
/// <c>--options</c>, a <c>--help</c> page, <c>-h</c>, and nice error messages (an unknown option,
/// a typo, or an option missing its value).
/// </summary>
internal static class ClientCommandLine
{
    /// <summary>
    /// The port a hosted game listens on, and a connection goes to, when none is given.
    /// </summary>
    public const int DefaultPort = 7777;

    /// <summary>
    /// The speeds, minus Pause: --speed would leave the game at a standstill and one more key away
    /// from the running game.
    /// </summary>
    private static readonly GameSpeed[] StartSpeeds = Enum.GetValues<GameSpeed>()
        .Where(speed => speed != GameSpeed.Pause)
        .ToArray();

    /// <summary>
    /// The argument takes at most one token; when nothing is given it is null, and Bind passes that
    /// on as GamePath.
    /// </summary>
    private static readonly Argument<string?> GamePathArgument = new("game folder")
    {
        Description = "The Theme Hospital folder (default: the settings' folder, or wherever the game is found)",
        Arity = ArgumentArity.ZeroOrOne,
        Validators =
        {
            result =>
            {
                // A single token starting with "--" that matched no option lands here as the
                // folder, so it is reported as an unknown option instead of being taken as a path.
                if (result.Tokens is [{ } token] && token.Value.StartsWith("--", StringComparison.Ordinal))
                    result.AddError("Unknown option " + token.Value + ".");
            }
        }
    };

    private static readonly Option<string?> LevelOption = new("--level")
    {
        Description = "Start on an original level, e.g. LEVEL.L3",
        HelpName = "NAME"
    };

    private static readonly Option<string?> MapOption = new("--map")
    {
        Description = "Show a map file from disk, e.g. a CorsixTH .map or .level file",
        HelpName = "PATH"
    };

    private static readonly Option<string?> CampaignOption = new("--campaign")
    {
        Description = "Put a CorsixTH campaign's levels first, in order (F3 lists them)",
        HelpName = "PATH"
    };

    /// <summary>
    /// Absent, the option yields Medium through DefaultValueFactory; the custom parser only turns a
    /// given token into a Difficulty.
    /// </summary>
    private static readonly Option<Difficulty> DifficultyOption = new("--difficulty")
    {
        Description = "Difficulty of the original levels: Easy, Medium or Hard",
        HelpName = "NAME",
        DefaultValueFactory = _ => Difficulty.Medium,
        CustomParser = result =>
        {
            // An option with a custom parser and the default arity has exactly one token here, so
            // indexing the first token is enough.
            string value = result.Tokens[0].Value;
            if (LevelRulesLoader.TryParseDifficulty(value, out Difficulty difficulty))
                return difficulty;

            // The added error makes the parse report a failure; the Medium returned after it only
            // satisfies the parser's return type.
            result.AddError($"Unknown difficulty {value}; use Easy, Medium or Hard.");
            return Difficulty.Medium;
        }
    };

    /// <summary>
    /// Absent, the zoom is 1; a given value goes through the custom parser below.
    /// </summary>
    private static readonly Option<float> ZoomOption = new("--zoom")
    {
        Description = "Initial map zoom, 0.5 to 4",
        HelpName = "FACTOR",
        DefaultValueFactory = _ => 1f,
        CustomParser = result =>
        {
            string value = result.Tokens[0].Value;
            // Parsing with the invariant culture reads a dot as the decimal separator on every
            // system, so "1.5" gives 1.5 whatever the machine's locale.
            if (float.TryParse(value, CultureInfo.InvariantCulture, out float zoom))
                return zoom;

            result.AddError($"The zoom {value} is not a number.");
            return 1f;
        }
    };

    /// <summary>
    /// No custom parser: the library's own enum parsing reads the overlay name, and None is used
    /// when the option is absent.
    /// </summary>
    private static readonly Option<MapOverlay> OverlayOption = new("--overlay")
    {
        Description = "Initial map overlay: " + string.Join(", ", Enum.GetNames<MapOverlay>()),
        HelpName = "NAME",
        DefaultValueFactory = _ => MapOverlay.None
    };

    private static readonly Option<bool> DemoOption = new("--demo")
    {
        Description = "Build and furnish a GP's office and a pharmacy and add twenty patients wandering around"
    };

    private static readonly Option<bool> DebugStatusOption = new("--debug-status")
    {
        Description = "Debug mode: the debug window at the bottom left (the level, money, people, " +
                      "overlay, zoom, the tile under the cursor and the keys) and the DEBUG and CHEATS menus on the menu bar"
    };

    /// <summary>
    /// The description, the error and the accepted values all come from StartSpeeds, so they always
    /// list the same speeds.
    /// </summary>
    private static readonly Option<GameSpeed> SpeedOption = new("--speed")
    {
        Description = "Start a local game, or the game hosted with --host, at a speed: " +
                      string.Join(", ", StartSpeeds) + " (pause waits for the players)",
        HelpName = "NAME",
        DefaultValueFactory = _ => GameSpeed.Normal,
        CustomParser = result =>
        {
            string value = result.Tokens[0].Value;
            // Enum.TryParse ignores case, so "normal" matches Normal; Pause is refused only after
            // it parses, so "pause" and "PAUSE" both reach the error.
            if (Enum.TryParse(value, ignoreCase: true, out GameSpeed speed) && speed != GameSpeed.Pause)
                return speed;

            result.AddError($"Unknown speed {value}; use {string.Join(", ", StartSpeeds)}.");
            return GameSpeed.Normal;
        }
    };

    private static readonly Option<int> UpscaleOption = new("--upscale")
    {
        Description = "Smooth sprites with the MMPX pixel art filter: 1 (original), 2 or 4 (key U)",
        HelpName = "N",
        DefaultValueFactory = _ => 1,
        CustomParser = result =>
        {
            string value = result.Tokens[0].Value;
            // Only the exact factors 1, 2 and 4 pass: "2" gives 2, while "3" or "two" add the
            // error.
            if (int.TryParse(value, CultureInfo.InvariantCulture, out int factor)
                && factor is 1 or 2 or 4)
                return factor;

            result.AddError($"The upscale factor must be 1, 2 or 4, not {value}.");
            return 1;
        }
    };

    /// <summary>
    /// Load, capture, script and config paths are made absolute in Bind; map and campaign paths are
    /// passed on as typed.
    /// </summary>
    private static readonly Option<string?> LoadOption = new("--load")
    {
        Description = "Load a saved game, e.g. the quick save or an autosave",
        HelpName = "FILE"
    };

    private static readonly Option<bool> ContinueOption = new("--continue")
    {
        Description = "Load the newest autosave"
    };

    private static readonly Option<string?> CaptureOption = new("--capture")
    {
        Description = "After a few seconds, save the map view to a PNG file and quit",
        HelpName = "FILE"
    };

    private static readonly Option<string?> ScriptOption = new("--script")
    {
        Description = "Play the mouse and keyboard from a text file and take screenshots (see Input/InputScript.cs)",
        HelpName = "FILE"
    };

    /// <summary>
    /// Bind also turns the sprite viewer on whenever --sheet is given, even without this flag.
    /// </summary>
    private static readonly Option<bool> SpriteViewerOption = new("--sprite-viewer")
    {
        Description = "Browse sprite sheets instead of maps"
    };

    private static readonly Option<bool> MapEditorOption = new("--map-editor")
    {
        Description = "Open the map editor with a blank map, as the main menu's Map Editor does"
    };

    private static readonly Option<string?> SheetOption = new("--sheet")
    {
        Description = "Open the sprite viewer on a sheet, e.g. DATA/VBLK-0",
        HelpName = "NAME"
    };

    private static readonly Option<string?> ConfigOption = new("--config")
    {
        Description = "Use another settings file (default: config.yaml in the BrileRel settings folder)",
        HelpName = "FILE"
    };

    /// <summary>
    /// With zero-or-one arity, --host may stand alone; WithHostPort normally puts the default port
    /// after it before the library parses.
    /// </summary>
    private static readonly Option<int> HostOption = new("--host")
    {
        Description = "Multiplayer: host a game on the level (default LEVEL.L20, a two-player map) and join it, " +
                      $"on PORT (default {DefaultPort})",
        HelpName = "PORT",
        Arity = ArgumentArity.ZeroOrOne,
        CustomParser = result =>
        {
            // A --host with no token after it, for example as the last argument, yields
            // DefaultPort, 7777.
            if (result.Tokens.Count == 0)
                return DefaultPort;

            string value = result.Tokens[0].Value;
            if (int.TryParse(value, CultureInfo.InvariantCulture, out int port))
                return port;

            result.AddError($"The port {value} is not a number.");
            return DefaultPort;
        }
    };

    private static readonly Option<bool> PublicOption = new("--public")
    {
        Description = "Multiplayer: with --host, accept connections from other machines, not only this one"
    };

    private static readonly Option<bool> NoComputersOption = new("--no-computers")
    {
        Description = "Multiplayer: with --host, leave the places nobody holds empty instead of giving them to computer opponents"
    };

    private static readonly Option<string?> ConnectOption = new("--connect")
    {
        Description = $"Multiplayer: join a game at HOST or HOST:PORT (default port {DefaultPort})",
        HelpName = "ADDRESS"
    };

    private static readonly Option<string?> NameOption = new("--name")
    {
        Description = "Multiplayer: player name shown to the server",
        HelpName = "NAME"
    };

    /// <summary>
    /// The root command with the game folder argument and every option.
    /// </summary>
    public static RootCommand CreateCommand()
    {
        // The order of the Add calls is the order of entries on the help page.
        RootCommand root = new("BrileRel, a reimplementation of Theme Hospital");
        root.Add(GamePathArgument);
        root.Add(LevelOption);
        root.Add(MapOption);
        root.Add(CampaignOption);
        root.Add(DifficultyOption);
        root.Add(ZoomOption);
        root.Add(OverlayOption);
        root.Add(DemoOption);
        root.Add(DebugStatusOption);
        root.Add(SpeedOption);
        root.Add(UpscaleOption);
        root.Add(LoadOption);
        root.Add(ContinueOption);
        root.Add(CaptureOption);
        root.Add(ScriptOption);
        root.Add(SpriteViewerOption);
        root.Add(MapEditorOption);
        root.Add(SheetOption);
        root.Add(ConfigOption);
        root.Add(HostOption);
        root.Add(PublicOption);
        root.Add(NoComputersOption);
        root.Add(ConnectOption);
        root.Add(NameOption);
        return root;
    }

    /// <summary>
    /// A fresh command is built on each call, and the arguments are rewritten before parsing.
    /// </summary>
    public static ParseResult Parse(IReadOnlyList<string> args)
        => CreateCommand().Parse(WithHostPort(args));

    /// <summary>
    /// "--host" followed by a token that is neither an option nor a number gets the default port put
    /// in between, so that token stays the game folder instead of being read as the port.
    /// </summary>
    private static List<string> WithHostPort(IReadOnlyList<string> args)
    {
        // One extra slot covers a single inserted port; the list grows if --host appears more than
        // once.
        var result = new List<string>(args.Count + 1);
        for (int i = 0; i < args.Count; i++)
        {
            result.Add(args[i]);
            // The port is inserted only when this token is exactly the option's name, another
            // token follows, and that token neither starts with '-' nor parses as an int.
            // ["--host", "C:\TH"] becomes ["--host", "7777", "C:\TH"], while ["--host", "8000",
            // "C:\TH"] and ["--host", "--public"] stay as they are.
            if (args[i] != HostOption.Name || i + 1 >= args.Count || args[i + 1].StartsWith('-')
                || int.TryParse(args[i + 1], CultureInfo.InvariantCulture, out _))
                continue;

            // The port is written with the invariant culture so that the option's own parser reads
            // it back as the same number.
            result.Add(DefaultPort.ToString(CultureInfo.InvariantCulture));
        }
        return result;
    }

    /// <summary>
    /// The options, as the game uses them.
    /// </summary>
    public static ClientOptions Bind(ParseResult result)
    {
        // The sheet is read once because it feeds both InitialSheet and SpriteViewer: naming a
        // sheet opens the sprite viewer.
        string? sheet = result.GetValue(SheetOption);
        // HostPort checks GetResult first so that a missing --host gives null, meaning no hosting,
        // rather than a port number. Config, capture, load and script paths go through FullPath;
        // the remaining strings are kept as parsed.
        var options = new ClientOptions
        {
            GamePath = result.GetValue(GamePathArgument),
            ConfigPath = FullPath(result.GetValue(ConfigOption)),
            InitialLevel = result.GetValue(LevelOption),
            CampaignPath = result.GetValue(CampaignOption),
            MapPath = result.GetValue(MapOption),
            InitialSheet = sheet,
            ConnectTo = result.GetValue(ConnectOption),
            HostPort = result.GetResult(HostOption) is not null ? result.GetValue(HostOption) : null,
            PublicHost = result.GetValue(PublicOption),
            NoComputers = result.GetValue(NoComputersOption),
            PlayerName = result.GetValue(NameOption),
            SpriteViewer = result.GetValue(SpriteViewerOption) || sheet is not null,
            MapEditor = result.GetValue(MapEditorOption),
            Zoom = result.GetValue(ZoomOption),
            Overlay = result.GetValue(OverlayOption),
            Demo = result.GetValue(DemoOption),
            DebugStatus = result.GetValue(DebugStatusOption),
            Upscale = result.GetValue(UpscaleOption),
            Speed = result.GetValue(SpeedOption),
            Difficulty = result.GetValue(DifficultyOption),
            CapturePath = FullPath(result.GetValue(CaptureOption)),
            LoadPath = FullPath(result.GetValue(LoadOption)),
            ScriptPath = FullPath(result.GetValue(ScriptOption)),
            ContinueGame = result.GetValue(ContinueOption)
        };
        return options;
    }

    /// <summary>
    /// A path made absolute against the current directory, or null for none.
    /// </summary>
    private static string? FullPath(string? path)
        => path is null ? null : Path.GetFullPath(path);
}
