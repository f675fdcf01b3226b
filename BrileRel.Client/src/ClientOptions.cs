using BrileRel.Client.Maps;
using BrileRel.Content.Interface;
using BrileRel.Sim.Economy;

namespace BrileRel.Client;

/// <summary>
/// Command-line launch options, pulled into one value so Program.cs's flag
/// parsing stays read-only and the renderer gets a single typed source of
/// truth for everything the loader needs to decide before <see cref="Engine"/>
/// finishes its post-server stage. Has no references to MonoGame or the
/// loader; this is just the parsed flags.
/// </summary>
internal sealed record ClientOptions
{
    /// <summary>
    /// Absolute path to the user's charset install root, or <c>null</c> for
    /// the startup configuration panel's in-menu game path selector.
    /// </summary>
    public string? GamePath { get; init; }

    /// <summary>
    /// Absolute path to the charset configuration file
    /// (<c>configuration.org</c>), or <c>null</c> for an out-of-charset
    /// configuration file next to the executable.
    /// </summary>
    public string? ConfigPath { get; init; }

    /// <summary>
    /// An explicit level to boot into a scenario on, or <c>null</c> for the
    /// configured game/recent-file selection.
    /// </summary>
    public string? InitialLevel { get; init; }

    /// <summary>
    /// An explicit campaign JSON to boot into, or <c>null</c> for the configured
    /// game/recent-file selection.
    /// </summary>
    public string? CampaignPath { get; init; }

    /// <summary>
    /// An explicit hosted map to boot into, or <c>null</c> for the configured
    /// game/recent-file selection.
    /// </summary>
    public string? MapPath { get; init; }

    /// <summary>
    /// An explicit WARDSIN sheet to boot into, or <c>null</c> for the
    /// configured game/recent-file selection.
    /// </summary>
    public string? InitialSheet { get; init; }

    /// <summary>
    /// Host or IP address to connect to in SP DAV.EXE mode, or <c>null</c>
    /// for the pre-play MP chooser's local/direct/reverse/public selection.
    /// </summary>
    public string? ConnectTo { get; init; }

    /// <summary>
    /// Optional port for command-line host/connect launches. <c>--host</c>
    /// treats it as the direct-host UDP listen port; <c>--connect</c> treats
    /// it as the server UDP port. <c>null</c> keeps legacy-compatible default
    /// ports for both.
    /// </summary>
    public int? HostPort { get; init; }

    /// <summary>
    /// When true, register a new public host through Cobalt support instead of
    /// LAN discovery. Only meaningful with a host launch.
    /// </summary>
    public bool PublicHost { get; init; }

    /// <summary>
    /// When true, skip computer-opponent slots in host-side lobby payloads.
    /// </summary>
    public bool NoComputers { get; init; }

    /// <summary>
    /// Player or squad name to use for SP DAV.EXE/MP identity. Null falls back
    /// to the OS account/computer name. A trailing <c>:PASSWORD</c> is stripped
    /// at the CLI boundary before it reaches this value.
    /// </summary>
    public string? PlayerName { get; init; }

    /// <summary>
    /// When true, sheet-carrying PICT banks jump into the WARDSIN sprite
    /// viewer at the chosen frame instead of firing their scripted briefing.
    /// Orthogonal to <see cref="MapEditor"/>.
    /// </summary>
    public bool SpriteViewer { get; init; }

    /// <summary>
    /// When true, hosted-map PICT banks jump into the map editor at the
    /// chosen frame instead of firing their scripted briefing.
    /// Orthogonal to <see cref="SpriteViewer"/>.
    /// </summary>
    public bool MapEditor { get; init; } = false;

    /// <summary>Initial map zoom factor, parsed from <c>--zoom</c>.</summary>
    public float Zoom { get; init; } = 1.0f;

    /// <summary>
    /// Sidecar render-mode overlay for the initial level or every campaign
    /// level, parsed from <c>--overlay</c>. Resolved against the active charset
    /// by the loader.
    /// </summary>
    public MapOverlay Overlay { get; init; }

    /// <summary>
    /// When true the initial map is "disguised", replacing real terrain with
    /// prefabs arranged to look like a different (semi-random) map.
    /// </summary>
    public bool Demo { get; init; }

    /// <summary>
    /// When true, append rolling per-frame timing and GPU-telemetry lines to
    /// the status bar. Enabled by <c>--debug-status</c>.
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
    /// Start-up computer-opponent difficulty from <c>--difficulty=N</c>.
    /// Human-controlled players remain NoHandicap.
    /// </summary>
    public Difficulty Difficulty { get; init; } = Difficulty.Medium;

    /// <summary>
    /// File or directory to write a screenshot to on boot, set by
    /// <c>--capture=...</c>. <c>null</c> when no capture was requested.
    /// </summary>
    public string? CapturePath { get; init; }

    /// <summary>
    /// Passive authored-campaign cinematic JSON to run instead of the
    /// interactive game. Set by <c>--script=...</c>; mutually exclusive with
    /// <see cref="CapturePath"/>.
    /// </summary>
    public string? ScriptPath { get; init; }

    /// <summary>
    /// Optional read-only playable-save resume request from <c>--load=PATH</c>.
    /// The header/database preview selects this path after its own bounded load;
    /// command-line boot uses the same normalisation.
    /// </summary>
    public string? LoadPath { get; init; }

    /// <summary>
    /// Starts campaign play from the server's persistent save instead of
    /// starting a new scenario. Used only with hosted maps.
    /// </summary>
    public bool ContinueGame { get; init; }
}
