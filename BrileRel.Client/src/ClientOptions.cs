using BrileRel.Client.Maps;
using BrileRel.Content.Interface;
using BrileRel.Sim.Economy;

namespace BrileRel.Client;

/// <summary>
/// Command-line launch options, as <see cref="ClientCommandLine.Bind"/> reads
/// them: the one value <see cref="BrileRelGame"/> starts from. Has no
/// references to MonoGame or the loader; this is just the parsed flags.
/// </summary>
internal sealed record ClientOptions
{
    /// <summary>
    /// The game folder given on the command line, as typed, or <c>null</c> for
    /// the settings' folder, the usual install places, or the folder picked.
    /// </summary>
    public string? GamePath { get; init; }

    /// <summary>
    /// Absolute path to the settings file from <c>--config</c>, or <c>null</c>
    /// for the default (<c>config.yaml</c> in the BrileRel settings folder).
    /// </summary>
    public string? ConfigPath { get; init; }

    /// <summary>
    /// An explicit level to boot into a scenario on, or <c>null</c> for the
    /// configured game/recent-file selection.
    /// </summary>
    public string? InitialLevel { get; init; }

    /// <summary>
    /// The campaign file from <c>--campaign</c>, whose levels come first, or
    /// <c>null</c>.
    /// </summary>
    public string? CampaignPath { get; init; }

    /// <summary>
    /// The map file from <c>--map</c>, or <c>null</c>.
    /// </summary>
    public string? MapPath { get; init; }

    /// <summary>
    /// The sheet the sprite viewer opens on, from <c>--sheet</c> (e.g.
    /// DATA/VBLK-0), or <c>null</c>.
    /// </summary>
    public string? InitialSheet { get; init; }

    /// <summary>
    /// The game to join, HOST or HOST:PORT, from <c>--connect</c>, or
    /// <c>null</c> to join none.
    /// </summary>
    public string? ConnectTo { get; init; }

    /// <summary>
    /// The port <c>--host</c> listens on (<see cref="ClientCommandLine.DefaultPort"/>
    /// when none is given), or <c>null</c> when the game is not hosted.
    /// </summary>
    public int? HostPort { get; init; }

    /// <summary>
    /// When true, a hosted game accepts connections from other machines, not
    /// only this one. Only meaningful with <c>--host</c>.
    /// </summary>
    public bool PublicHost { get; init; }

    /// <summary>
    /// When true, skip computer-opponent slots in host-side lobby payloads.
    /// </summary>
    public bool NoComputers { get; init; }

    /// <summary>
    /// The multiplayer player name from <c>--name</c>. Null falls back to the
    /// OS user name.
    /// </summary>
    public string? PlayerName { get; init; }

    /// <summary>
    /// When true, the game opens the sprite viewer instead of the map view.
    /// Orthogonal to <see cref="MapEditor"/>.
    /// </summary>
    public bool SpriteViewer { get; init; }

    /// <summary>
    /// When true, the map editor opens with a blank map, as the main menu's
    /// Map Editor does.
    /// Orthogonal to <see cref="SpriteViewer"/>.
    /// </summary>
    public bool MapEditor { get; init; } = false;

    /// <summary>Initial map zoom factor, parsed from <c>--zoom</c>.</summary>
    public float Zoom { get; init; } = 1.0f;

    /// <summary>
    /// The initial map overlay, parsed from <c>--overlay</c>.
    /// </summary>
    public MapOverlay Overlay { get; init; }

    /// <summary>
    /// When true, a GP's office and a pharmacy are built and furnished and
    /// twenty patients added.
    /// </summary>
    public bool Demo { get; init; }

    /// <summary>
    /// When true, show the debug window and the DEBUG and CHEATS menus.
    /// Enabled by <c>--debug-status</c>.
    /// </summary>
    public bool DebugStatus { get; init; }

    /// <summary>
    /// Integer upscale factor of each map tile, parsed from <c>--upscale=N</c>.
    /// </summary>
    public int Upscale { get; init; } = 1;

    /// <summary>
    /// Start-up game speed from <c>--speed=N</c>. This is loaded into the sim's
    /// play advance on every new or re-seeded run and remains changeable by the
    /// player's normal Cycle Speed control.
    /// </summary>
    public GameSpeed Speed { get; init; } = GameSpeed.Normal;

    /// <summary>
    /// Difficulty of the original levels (Easy, Medium or Hard), from
    /// <c>--difficulty</c>.
    /// </summary>
    public Difficulty Difficulty { get; init; } = Difficulty.Medium;

    /// <summary>
    /// File or directory to write a screenshot to on boot, set by
    /// <c>--capture=...</c>. <c>null</c> when no capture was requested.
    /// </summary>
    public string? CapturePath { get; init; }

    /// <summary>
    /// The input script (mouse, keyboard and screenshot commands, see
    /// <see cref="Input.InputScript"/>) from <c>--script</c>, or <c>null</c>.
    /// </summary>
    public string? ScriptPath { get; init; }

    /// <summary>
    /// The saved game to load, from <c>--load</c>, or <c>null</c>.
    /// </summary>
    public string? LoadPath { get; init; }

    /// <summary>
    /// When true, the newest autosave is loaded (<c>--continue</c>).
    /// </summary>
    public bool ContinueGame { get; init; }
}
