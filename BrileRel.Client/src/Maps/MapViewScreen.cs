/*
 * Builds and holds the map screen: graphics, text, sound, window, tool and session state for one
 * view of a hospital level. The constructor loads a palette and sprite sheets from the install and
 * builds the atlases and renderers from them. A few optional assets fall back to null, or to a
 * window-based bottom panel, when their files fail to read. It then takes a network session as
 * given, or selects the first level and may load a save onto it. Last, it prepares the map, zooms
 * the camera and opens the editor or main menu before starting the intro movie or music. Static
 * helpers resolve the saves folder and list level files in numeric order.
 */
namespace BrileRel.Client.Maps;

using System.Globalization;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Ui.Windows;
using System.Threading.Tasks;
using BrileRel.Client.Audio;
using BrileRel.Client.Input;
using BrileRel.Client.Movies;
using BrileRel.Client.Rendering;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui;
using BrileRel.Content;
using BrileRel.Content.Interface;
using BrileRel.Content.Levels;
using BrileRel.Content.Saves;
using BrileRel.Content.Settings;
using BrileRel.Formats;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Staff;

internal sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
    private const int MaxScrollTicksPerFrame = 10;
    private const int StaffCursorDrop = 14;
    private const float ShakeMaxMovement = 50f;
    private const int SurgeonScreenGreens = 2772;
    private const int SurgeonScreenBoth = 2776;
    private const int SurgeonScreenWhites = 2774;
    private const int RepairGearIcon = 4564;
    private const int BuildFrameWidth = 3;
    private const int NoticeMilliseconds = 4000;
    private const int HelicopterAnimation = 2456;
    // Room animations 104 and 106: north and west door sprites
    private const int RoomDoorNorth = 104;
    private const int RatholeAnimation = 1904;
    private const int RatWalkNorth = 1908;
    private const int RatWalkEast = 1912;
    private const int RatWalkSouth = 1916;
    private const int RatWalkWest = 1920;
    private const int RatEnterNorthHole = 1924;
    private const int RatEnterWestHole = 1926;
    private const int RatLeaveHole = 1928;
    private const int RoomDoorWest = 106;
    // Swing door animations by facing
    private const int SwingDoorLeftNorth = 1996;
    private const int SwingDoorLeftWest = 1998;
    private const int SwingDoorRightNorth = 2006;
    private const long ReplaySeekMonth = 1500;
    /// <summary>
    /// Works with the `_keyRepeats` table: a held key first waits the longer delay, then repeats at
    /// the shorter interval.
    /// </summary>
    private const long KeyRepeatDelay = 300, KeyRepeatEvery = 80;
    private static readonly Color Background = Color.Black;
    private static readonly Color BuildModeColor = new(0, 96, 160);
    private static readonly Color CellOutlineColor = Color.White;
    // The panels are translucent black, so the map shows through them
    private static readonly Color DatePanelColor = Color.Black * 0.6f;
    private static readonly Color MoneyPanelColor = Color.Black * 0.75f;
    private static readonly Color RoomListHover = Color.White * 0.25f;
    private static readonly Color RoomListHoverBlocked = Color.Red * 0.25f;
    private static readonly Color RoomListBlocked = Color.Gray;
    private static readonly Color LevelListCurrent = Color.Yellow;
    private static readonly Color HoverTint = Color.White * 0.35f;
    private static readonly Color PickUpTint = new(160, 160, 255);
    private static readonly Color StaffBlockedTint = new(255, 96, 96);
    /// <summary>
    /// These are shared empty layer lists, so a draw call with no extra layers can pass one without
    /// allocating a new array each frame.
    /// </summary>
    private static readonly byte[] NoLayers = [];
    private static readonly byte[] NoAdviserLayers = [];
    // The viewer's light is on the second layer, as a screen's clothes are
    private static readonly byte[] XRayViewerLit = [0, 1];
    private readonly GraphicsDevice _device;
    /// <summary>
    /// Each entry holds a pending or finished lookup task. A second request for the same key, in
    /// any letter case, can reuse it instead of starting another.
    /// </summary>
    private readonly Dictionary<string, Task<IReadOnlyList<(string, string)>>> _fontChoices =
        new(StringComparer.OrdinalIgnoreCase);
    private System.Collections.Generic.IReadOnlyList<LevelSource> _levels;
    private MainMenuWindow _mainMenu;
    private readonly Camera _camera = new();
    private readonly SpriteAtlas _blocks;
    private readonly BlueprintDrawing _blueprints;
    private readonly MapRenderer _renderer;
    private readonly TextRenderer _text;
    private UnicodeFonts _unicodeFonts;
    private readonly Dictionary<TilePosition, List<Entity>> _entitiesByTile = new();
    private readonly Dictionary<TilePosition, List<Entity>> _earlyByTile = new();
    private readonly HashSet<TilePosition> _earlyObjectTiles = new();
    private readonly Dictionary<TilePosition, List<RoomObject>> _slavePartsByTile = new();
    /// <summary>
    /// Each tile keeps the entities drawn split across it, with the left and right bounds of the
    /// slice that belongs to that tile.
    /// </summary>
    private readonly Dictionary<TilePosition, List<(Entity Entity, int Left, int Right)>> _splitPartsByTile = new();
    private readonly BuildRoomTool _buildTool = new();
    private readonly FurnishCorridorTool _furnishTool = new();
    private readonly Texture2D _diamond;
    private readonly Texture2D _cellOutline;
    private readonly Texture2D _pixel;
    private readonly AnimationRenderer _animations;
    private readonly HumanoidDrawing _humanoids;
    private readonly EntranceDoorDrawing _doors;
    private MapEditorTool _editorTool;
    private string _editorPath;
    private readonly ObjectDrawing _objects;
    private readonly FloatingDollarDrawing _floatingDollars;
    private readonly CursorDrawing _cursors;
    private bool _cursorOverWindow;
    private readonly HashSet<int> _hiddenObjects = new();
    private readonly Queue<string> _demoFurniture = new();
    private int _demoFurnitureExpected;
    private IGameSession _session;
    private int _levelIndex;
    private string _error;
    private readonly bool _debugStatus;
    private readonly List<TilePosition> _hospitalTiles = new();
    private MapOverlay _overlay;
    private RenderTarget2D _target;
    /// <summary>
    /// Holds last frame's keyboard state, so a key counts as newly pressed only when it is down now
    /// and was up then.
    /// </summary>
    private KeyboardState _previousKeys;
    /// <summary>
    /// When each held key next repeats, on the monotonic tick count
    /// </summary>
    private readonly Dictionary<Keys, long> _keyRepeats = new();
    private MouseState _previousMouse;
    private Point? _hoveredTile;
    private Point? _staffTile;
    private (int X, int Y) _hoveredFraction;
    private Point _rightPressedAt;
    private bool _buildBack;
    private readonly WindowLayer _windows;
    private BuildButton? _buildButton;
    private (StaffClass Class, StaffProfile Profile)? _hiring;
    private int? _lastYearSeen;
    private EndOutcome _lastOutcome;
    private int _lastSalaryOffers;
    private bool _pausedForWindow;
    private bool _speedUpHeld;
    private object _repairSession;
    private bool _levelList;
    private CampaignMovies _campaignMovies;
    private bool _roomList;
    private string _notice;
    private long _noticeUntil;
    private long _buildReminderUntil;
    private bool _wander;
    private bool _demoPending;
    private readonly GameSpeed _initialSpeed;
    private bool _demoDeskPending;
    private bool _demoDiagnosisPending;
    private bool _demoMachinePending;
    private bool _demoToiletsPending;
    private int? _selected;
    private int? _pickedUpStaff;
    private LevelMap _preparedMap;
    private string _capturePath;
    private GameConfig _config;
    private readonly string _configPath;
    private Hotkeys _hotkeys;
    private readonly ThemeHospitalInstall _install;
    private OriginalTexts _texts;
    private readonly OriginalBottomPanel _bottomPanel;
    private readonly OriginalGraphics _graphics;
    private readonly SpriteAtlas _panelSprites;
    private readonly TextRenderer _blackText;
    private Tutorial _tutorial;
    private IGameSession _tutorialSession;
    private AdviserChecks _adviserChecks;
    private object _adviserSession;
    private TipOfTheDayWindow _tipOfTheDay;
    private bool _pickingRoomToEdit;
    private SoundEffects _sounds;
    private BackgroundMusic _music;
    private readonly MoviePlayer _movie;
    private readonly MovieFiles _movieFiles;
    private bool _holdingMusic;
    private MenuBackground _menuBackground;
    private PoachAnswer _lastPoachSeen;
    private HashSet<int> _staffElsewhere;
    private AuctionResult _lastAuctionSeen;
    private (int, int)? _netMissionSeen;
    private bool _netMissionWatched;
    private NetMissionResult _lastNetMissionSeen;
    private bool _auctionWatched;
    private double _idleMilliseconds;
    private MapScrolling _scrolling;
    private double _scrollMilliseconds;
    private bool _mouseReleased;
    private bool _wallsTransparentToggled;
    private int _hoveredHumanoid;
    private Point? _hoveredWorld;
    private int _hoveredRoom;
    private bool _vaccinationMode;
    private bool _winLetterPending;
    private bool _cheatsMenuUnlocked;
    private string _screenshotRequest;
    private bool _fullscreenToggleRequested;
    private Point? _windowSizeRequest;
    private int _chatSeen;
    private Task<UpdateInfo> _updateCheck;
    public const int CloseUpSize = 75;
    private const int BriefLinePadding = 8;
    private const int DebugWindowMinWidth = 200;
    private const int DebugWindowMaxWidth = 420;
    private const int DebugWindowFaxRoom = 30;
    private readonly Random _random = new();
    /// <summary>
    /// This default-folder store is replaced in the constructor by one built from the configured
    /// Savegames path.
    /// </summary>
    private SaveGameStore _saves = new(SaveGameStore.DefaultDirectory());

    private HashSet<string> _seenFaxes = new(StringComparer.Ordinal);
    private HashSet<int> _seenRaises = new();
    private readonly HashSet<int> _raisesAnswered = new();
    private readonly RepairAnnouncer _repairs = new();
    private readonly HospitalAnnouncements _announcements = new(new Random());
    private readonly WorldSounds _worldSounds = new(new Random());
    private readonly Announcer _announcer = new(new Random());
    private readonly Subtitles _subtitles = new();
    private readonly GatesToHellSounds _hellSounds = new();
    private readonly FrameSounds _frameSounds = new();

    private readonly Random _adviserRandom = new();
    private readonly HashSet<string> _roomsDescribed = new(StringComparer.Ordinal);
    private int _temperatureTheme = 1;
    private readonly List<(Rectangle Row, int Index)> _levelListRows = new();
    private readonly List<(Rectangle Bounds, RoomDefinition Room)> _roomListRows = new();
    private readonly Adviser _adviser = new();
    private readonly AdviserFigure _adviserFigure = new();
    /// <summary>
    /// Ten numbered camera slots. A null slot means nothing has been stored there yet.
    /// </summary>
    private readonly (Vector2 Center, float Zoom)?[] _recallPositions = new (Vector2 Center, float Zoom)?[10];
    private bool _limitCamera = true;
    private readonly List<(int RoomId, int Frame, int X, int Y, bool Flip)> _drawnDoors = new();
    private readonly OriginalMenuBar _menuBar = new();
    private readonly Dictionary<int, RenderTarget2D> _closeUps = new();
    private readonly HashSet<int> _closeUpsWanted = new();
    /// <summary>
    /// The parameters choose the session and the start mode. A network session overrides local
    /// levels and loading, and `mapEditor` takes precedence over `mainMenu`.
    /// </summary>
    public MapViewScreen(
        ThemeHospitalInstall install, GraphicsDevice device,
        System.Collections.Generic.IReadOnlyList<LevelSource> levels, float zoom = 1,
        MapOverlay overlay = MapOverlay.None, bool demo = false,
        IGameSession networkSession = null, int upscale = 1,
        GameSpeed speed = GameSpeed.Slowest, string loadPath = null,
        GameConfig config = null, string configPath = null, bool mainMenu = false,
        bool mapEditor = false, bool debugStatus = false)
    {
        _debugStatus = debugStatus;
        _config = config ?? new GameConfig();
        // Replaces the field's default-folder store, so saves follow the configured path from the
        // start.
        _saves = new SaveGameStore(SavesDirectory(_config));
        _adviser.IsEnabled = !_config.AdviserDisabled;
        _adviserChecks = new AdviserChecks(_adviser, _adviserRandom);
        _configPath = configPath;
        _hotkeys = LoadHotkeys(configPath);
        _install = install;
        _device = device;
        _initialSpeed = speed;
        // A network session brings its own map, so the local level list is emptied to keep level
        // selection from replacing it.
        _levels = networkSession is null ? levels : Array.Empty<LevelSource>();
        Palette palette = install.LoadPalette("DATA", "MPALETTE.DAT");
        // The predicate admits only sprites exactly 64 by 32 pixels into the block atlas; every
        // other frame of the sheet is left out.
        _blocks = new SpriteAtlas(
            device, install.LoadSpriteSheet("DATA", "VBLK-0"), palette,
            upscale, sprite => sprite.Width == 64 && sprite.Height == 32);
        _renderer = new MapRenderer(_blocks);
        _text = new TextRenderer(
            device, new BitmapFont(install.LoadSpriteSheet("QDATA", "FONT01V"), 0, 0), palette);
        // Windows measure text with the main font, and stacking starts 8 pixels right and 8 below
        // the status bar.
        _windows = new WindowLayer(
            value => _text.Measure(value).Item1, () => _text.LineHeight)
        {
            Origin = new Point(8, StatusHeight + 8)
        };
        // Only read and format errors are caught here, so any other exception still aborts
        // construction.
        try
        {
            _bottomPanel = new OriginalBottomPanel(device, install, palette);
        }
        catch (Exception x) when (x is System.IO.IOException or System.IO.InvalidDataException)
        {
            _bottomPanel = null;
            // Without the bottom panel graphics, a window-based panel is opened in their place,
            // wired to the same action handler.
            _windows.Open(new BottomPanel(BottomPanelAction));
        }

        // Scripted input looks up a button by label. For an `nth` of 1 or less with the panel
        // loaded, it tries the panel first and falls back to the window layer when that returns
        // null. For example, `nth` 2 searches only the windows.
        InputScript.ButtonFinder = (text, nth) =>
            (nth > 1 || _bottomPanel is null
                ? null
                : OriginalBottomPanel.FindButton(_device.Viewport, text)) ?? _windows.FindButton(text, nth);
        SpriteSheet effectSheet = install.LoadSpriteSheet("DATA", "VSPR-0");
        _animations = new AnimationRenderer(
            device, AnimationSet.Load(install), effectSheet, palette, upscale);
        _blueprints = new BlueprintDrawing(
            device, install, _blocks, _animations, effectSheet, palette);
        // Each frame a humanoid draws is reported to `_frameSounds` with its position, so sounds
        // tied to particular frames fire when those frames appear.
        _humanoids = new HumanoidDrawing(_animations)
        {
            FrameDrawn = (key, frame, x, y) =>
                _frameSounds.Drawn(_animations.Animations, key, frame, x, y)
        };
        _doors = new EntranceDoorDrawing(_animations);
        _objects = new ObjectDrawing(_animations)
        {
            FrameDrawn = (key, frame, x, y) =>
                _frameSounds.Drawn(_animations.Animations, key, frame, x, y)
        };
        _floatingDollars = new FloatingDollarDrawing(
            device, install, palette, upscale);
        try
        {
            // A failed cursor load leaves `_cursors` null, and the screen carries on without those
            // cursor graphics.
            _cursors = new CursorDrawing(device, install, palette);
        }
        catch (Exception x) when (x is System.IO.IOException or System.IO.InvalidDataException)
        {
            _cursors = null;
        }
        // Both assets share one try block. If the font fails after the sprites load, both are
        // still set to null together.
        try
        {
            _panelSprites = new SpriteAtlas(
                device, install.LoadSpriteSheet("DATA", "PANEL02V", true), palette);
            _blackText = new TextRenderer(
                device, new BitmapFont(install.LoadSpriteSheet("QDATA", "FONT50V"), 0, 0), palette);
        }
        catch (Exception x) when (x is System.IO.IOException or System.IO.InvalidDataException)
        {
            _panelSprites = null;
            _blackText = null;
        }
        _graphics = new OriginalGraphics(device, install);
        // Sets shared static state, so every reader of `StaffFaces.Current` sees this install's
        // faces after construction.
        StaffFaces.Current = StaffFaces.Load(device, install, palette);

        _unicodeFonts = new UnicodeFonts(_config.UnicodeFont, AppContext.BaseDirectory);

        // Texts load before `ApplyLanguageFont`, and `UiText.Current` is set globally so other UI
        // code reads the same strings.
        _texts = LoadTexts(install, _config);
        UiText.Current = _texts;
        ApplyLanguageFont();

        _sounds = SoundEffects.Load(install, _config, VoiceOf(_config));
        _music = CreateMusic(_config);
        _movie = new MoviePlayer(device);
        _movieFiles = install.Movies();
        _scrolling = new MapScrolling(_config.ScrollSettings());
        _buildTool.PlaySound = name => _sounds.Play(name);
        // Adviser lines are stamped with the monotonic millisecond tick count.
        _buildTool.Advise = line => _adviser.Say(line, Environment.TickCount64);
        _buildTool.AverageContents = _config.EnableAverageContents;
        OriginalBottomPanel.MachineMenuButton = _config.MachineMenuButton;
        _temperatureTheme = _config.WarmthColorsDisplayDefault;
        // Deleting a room needs a confirmation first. Only on confirm is the abandon command
        // submitted, and with no session the submit is skipped but the tool still stops.
        _buildTool.AbandonRequested = () =>
            _windows.Open(new ConfirmWindow(
                Confirmation(5, "Are you sure you want to delete this room?"),
                () =>
                {
                    _session?.Submit(new AbandonRebuildCommand());
                    _buildTool.Stop();
                }));
        _furnishTool.PlaySound = name => _sounds.Play(name);
        _diamond = CreateDiamond(device);
        _cellOutline = CreateCellOutline(device);
        // A single white pixel takes the colour passed when it is drawn, so it can be stretched
        // into tinted rectangles and lines.
        _pixel = new Texture2D(device, 1, 1);
        _pixel.SetData(new[] { Color.White });
        _overlay = overlay;
        _demoPending = demo;

        // Each demo step has its own pending flag, and all of them start set only when `demo` is
        // true.
        _demoDeskPending = demo;
        _demoDiagnosisPending = demo;
        _demoMachinePending = demo;
        _demoToiletsPending = demo;

        if (demo)
        {
            // Demo furniture goes into the queue in this order: desk, cabinet, chair, then each
            // name from `DemoRadiators`.
            var queue = new System.Collections.Generic.List<string> { "desk", "cabinet", "chair" };
            queue.AddRange(DemoRadiators);

            foreach (string name in queue.ToArray())
            {
                _demoFurniture.Enqueue(name);
            }
        }

        // A network session is used as is; the local path selects level index 0 first, then loads
        // any save over it.
        if (networkSession is not null)
        {
            _session = networkSession;
        }
        else
        {
            SelectLevel(0);

            if (loadPath is not null)
            {
                LoadGame(loadPath);
            }
        }

        // Runs after the session is settled, so both the network and the local case reach it with
        // whatever map exists.
        PrepareMapIfReady();
        // Zooming about the view's centre keeps the middle of the screen fixed as the starting
        // zoom applies.
        _camera.ZoomAt(zoom, new Point(ViewSize.X / 2, ViewSize.Y / 2), ViewSize);

        // The editor starts on a blank map with no file path. The main menu opens only for a local
        // session and when the editor is not requested.
        if (mapEditor)
        {
            StartMapEditor(MapEditor.Blank(), null);
        }
        else if (mainMenu && _session is LocalSession)
        {
            OpenMainMenu();
        }

        // The intro plays only for the main menu outside the editor with `PlayIntro` set. Music
        // then starts from the movie's completion callback; otherwise it starts at once.
        if (mainMenu && !mapEditor && _config.PlayIntro)
        {
            PlayMovie(_movieFiles.Intro, false, () => _music.PlayRandom());
        }
        else
        {
            _music.PlayRandom();
        }
    }

    public bool ExitRequested { get; private set; }

    /// <summary>
    /// Saved games live under the configured Savegames path, or the default
    /// directory when none is set
    /// </summary>
    internal static string SavesDirectory(GameConfig config)
    {
        // A null or empty configured path falls back to the default directory; any other value is
        // used unchanged.
        string root = config.Savegames;
        return string.IsNullOrEmpty(root) ? SaveGameStore.DefaultDirectory() : root;
    }
    public void RequestCapture(string path)
    {
        // Stores the path and replaces any earlier request that is still pending.
        _capturePath = path;
    }

    /// <summary>
    /// Null when there is no session, so callers must check before use.
    /// </summary>
    private Simulation Simulation => _session?.Simulation;

    private LevelMap Map => _session?.Simulation?.Map;

    public static IReadOnlyList<LevelSource> OriginalLevels(
        ThemeHospitalInstall install, Difficulty difficulty = Difficulty.Medium)
    {
        // With no LEVELS folder the result is an empty list rather than an exception.
        string levelsDirectory = install.FindDirectory("LEVELS");

        if (levelsDirectory is null)
        {
            return Array.Empty<LevelSource>();
        }

        // The number comes from the characters after the seven-character "LEVEL.L" prefix, parsed
        // with no sign or spaces allowed. For example, "level.l12" becomes "LEVEL.L12" with number
        // 12. A suffix that fails to parse gets `int.MaxValue`, so those files sort after all
        // numbered ones, ordered among themselves by ordinal name.
        return Directory.EnumerateFiles(levelsDirectory, "LEVEL.L*")
            .Select(Path.GetFileName)
            .OfType<string>()
            .Select(name => new
            {
                Name = name.ToUpperInvariant(),
                Number = int.TryParse(
                    name.AsSpan(7), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int parsed)
                    ? parsed
                    : int.MaxValue
            })
            .OrderBy(level => level.Number)
            .ThenBy(level => level.Name, StringComparer.Ordinal)
            .Select(level => new LevelSource(
                level.Name,
                () => LevelMapLoader.LoadOriginal(install, level.Name, difficulty))
            )
            .ToList();
    }
}
