using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Client.Sessions;
using BrileRel.Client.SpriteViewer;
using BrileRel.Content.Levels;
using BrileRel.Content.Saves;
using BrileRel.Content.Settings;
using BrileRel.Formats;

namespace BrileRel.Client;

/// <summary>
/// The game window: it shows the screen the options ask for and serves what the screen asks of it
/// (typed text, exit, full screen, window size, the mouse, screenshots), the input script and
/// <c>--capture</c>. There is no content pipeline: everything comes from the game folder.
/// </summary>
internal sealed class BrileRelGame : Game
{
    /// <summary><c>--capture</c> saves the map view after this long.</summary>
    private static readonly TimeSpan CaptureDelay = TimeSpan.FromSeconds(5);

    private readonly GraphicsDeviceManager _graphics;
    private readonly ThemeHospitalInstall _install;
    private readonly ClientOptions _options;
    private readonly GameConfig _config;
    private readonly string _configPath;
    private readonly MouseGrabPolicy _mouseGrab = new();
    private string? _capturePath;
    private SpriteBatch _batch = null!;
    private IScreen _screen = null!;

    public BrileRelGame(ThemeHospitalInstall install, ClientOptions options, GameConfig config, string configPath)
    {
        _install = install;
        _options = options;
        _config = config;
        _configPath = configPath;
        _capturePath = options.CapturePath;
        ScreenCanvas.Requested = config.UiScale;
        _graphics = new GraphicsDeviceManager(this) { IsFullScreen = config.Fullscreen };
        SetWindowSize(new Point(config.Width, config.Height));
        Window.AllowUserResizing = true;
        Window.Title = "BrileRel";
    }

    protected override void LoadContent()
    {
        _batch = new SpriteBatch(GraphicsDevice);
        _screen = _options.SpriteViewer
            ? new SpriteViewerScreen(_install, GraphicsDevice, _options.InitialSheet)
            : new MapViewScreen(_install, GraphicsDevice, Levels(), _options.Zoom, _options.Overlay, _options.Demo,
                Network(), _options.Upscale, _options.Speed, LoadPath(), _config, _configPath, MainMenu(),
                _options.MapEditor, _options.DebugStatus);
        Window.TextInput += (_, e) => _screen.TextInput(e.Character);
        InputScript.TextTyped = character => _screen.TextInput(character);
    }

    protected override void Update(GameTime gameTime)
    {
        InputScript? script = InputScript.Current;
        script?.Advance(gameTime.ElapsedGameTime.TotalMilliseconds);
        if (script is { QuitRequested: true })
        {
            Exit();
            return;
        }
        _screen.Update(gameTime, IsActive || script is not null);
        if (_screen.ExitRequested)
        {
            Exit();
            return;
        }
        if (_screen.TakeFullscreenToggleRequest())
            _graphics.ToggleFullScreen();
        if (_screen.TakeWindowSizeRequest() is { } size)
        {
            SetWindowSize(size);
            _graphics.ApplyChanges();
        }
        MouseState mouse = Mouse.GetState();
        bool clickedInside = mouse.LeftButton == ButtonState.Pressed
                             && GraphicsDevice.PresentationParameters.Bounds.Contains(mouse.Position);
        MouseCapture.Grab(Window, _mouseGrab.Update(IsActive, clickedInside, _screen.CapturesMouse));
        IsMouseVisible = !_screen.DrawsCursor;
        if (_capturePath is not null && gameTime.TotalGameTime >= CaptureDelay && _screen is MapViewScreen map)
        {
            // The map view saves the picture and exits by itself.
            map.RequestCapture(_capturePath);
            _capturePath = null;
        }
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        ScreenCanvas.Bind(GraphicsDevice);
        _screen.Draw(_batch);
        if (_screen.TakeScreenshotRequest() is { } screenshot && SaveCanvas(screenshot))
            _screen.ScreenshotSaved();
        if (InputScript.Current is { PendingShot: { } shot } script)
        {
            SaveCanvas(shot);
            script.ShotTaken();
        }
        ScreenCanvas.Present(GraphicsDevice, _batch);
        base.Draw(gameTime);
    }

    protected override void UnloadContent()
    {
        _screen.Dispose();
        _batch.Dispose();
        base.UnloadContent();
    }

    /// <summary>The window sized from the settings' points, in pixels at the system's display scale.</summary>
    private void SetWindowSize(Point points)
    {
        (_graphics.PreferredBackBufferWidth, _graphics.PreferredBackBufferHeight) =
            DisplayModes.ToPixels((points.X, points.Y), ScreenCanvas.SystemDpiScale());
    }

    private static bool SaveCanvas(string path)
    {
        try
        {
            ScreenCanvas.SaveAsPng(path);
            Console.WriteLine("Saved " + path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Screenshot failed: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// The levels: the one asked for first (<c>--map</c>, the <c>--campaign</c>'s in order, or the
    /// original <c>--level</c>), then the original levels.
    /// </summary>
    private List<LevelSource> Levels()
    {
        IReadOnlyList<LevelSource> originals = MapViewScreen.OriginalLevels(_install, _options.Difficulty);
        List<LevelSource> first =
            _options.MapPath is { } map ? [FromFile(map)]
            : _options.CampaignPath is { } campaign ? [.. LevelMapLoader.LoadCampaign(campaign).LevelFiles.Select(FromFile)]
            : [.. originals.Where(level => string.Equals(level.Name, _options.InitialLevel, StringComparison.OrdinalIgnoreCase))];
        return [.. first, .. originals.Except(first)];

        LevelSource FromFile(string path) => new(Path.GetFileName(path), () => LevelMapLoader.LoadFile(path, _install));
    }

    /// <summary>The game hosted with <c>--host</c> or joined with <c>--connect</c>, or null.</summary>
    private NetworkSession? Network()
    {
        string player = _options.PlayerName ?? Environment.UserName;
        return _options.HostPort is { } port
            ? NetworkSession.Host(_install, _options.InitialLevel ?? "LEVEL.L20", _options.Difficulty, port,
                _options.PublicHost, !_options.NoComputers, _options.Speed, player)
            : _options.ConnectTo is { } address ? NetworkSession.Connect(address, player) : null;
    }

    /// <summary>The game <c>--load</c> names, or the newest autosave for <c>--continue</c>.</summary>
    private string? LoadPath() => _options.LoadPath
        ?? (_options.ContinueGame ? new SaveGameStore(MapViewScreen.SavesDirectory(_config)).MostRecentAutosave() : null);

    /// <summary>The main menu opens when nothing else to start on was asked for.</summary>
    private bool MainMenu() =>
        _options is { MapPath: null, CampaignPath: null, InitialLevel: null, LoadPath: null, ContinueGame: false, Demo: false,
            CapturePath: null, HostPort: null, ConnectTo: null, MapEditor: false };
}
