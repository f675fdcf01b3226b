/*
 * Covers how the client starts. Command-line parsing and binding are checked, including rejected
 * values. Program.FindInstall is checked for the order in which it looks for the game folder, and
 * InputScript for key chords. UpdateCheck is pointed at a local HTTP feed through an environment
 * variable. Each test works in its own temporary folder, which Dispose deletes with everything in
 * it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrileRel.Client;
using BrileRel.Client.Input;
using BrileRel.Content.Settings;
using BrileRel.Formats;
using Microsoft.Xna.Framework.Input;

namespace BrileRel.Tests.Client;

/// <summary>The program's start: its command line, where it finds the game folder and the update check.</summary>
public sealed class ClientStartTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brilerel-start").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void BareHostBeforeAFolderTakesTheDefaultPortAndKeepsTheFolder()
    {
        // "/games/th" comes straight after --host but is not a port, so the host falls back to the
        // default port and the path is still taken as the game folder.
        var parse = ClientCommandLine.Parse(["--host", "/games/th", "--public"]);
        Assert.Empty(parse.Errors);
        ClientOptions options = ClientCommandLine.Bind(parse);
        Assert.Equal(ClientCommandLine.DefaultPort, options.HostPort);
        Assert.Equal("/games/th", options.GamePath);
        Assert.True(options.PublicHost);
    }

    [Theory]
    [InlineData("--speed", "pause")]
    [InlineData("--zoom", "big")]
    [InlineData("--upscale", "3")]
    public void TheStartRefusesABadSpeedZoomOrUpscale(string option, string value)
    {
        // Each value is one the option does not accept, so parsing should set an error action
        // rather than leave options to bind.
        var parse = ClientCommandLine.Parse([option, value]);
        // The start hands a parse with an action (here its error) to Invoke and exits with its code.
        Assert.NotNull(parse.Action);
        Assert.NotEqual(0, parse.Invoke());
    }

    [Fact]
    public void SheetTurnsOnTheSpriteViewer()
    {
        ClientOptions options = ClientCommandLine.Bind(ClientCommandLine.Parse(["--sheet", "DATA/VBLK-0"]));
        Assert.True(options.SpriteViewer);
        Assert.Equal("DATA/VBLK-0", options.InitialSheet);
    }

    [Fact]
    public void TheFolderGivenComesBeforeTheSettingsAndARefusedOneEndsTheSearch()
    {
        // Both are valid game folders, because GameFolder gives each the DATA, LEVELS and QDATA
        // subfolders.
        string given = GameFolder("given"), remembered = GameFolder("remembered");
        GameConfig config = new() { ThemeHospitalInstall = remembered };
        string configPath = Path.Combine(_root, "config.yaml");

        // A folder given on the command line is chosen over the one remembered in the config; with
        // none given, the remembered one is used.
        Assert.Equal(given, Program.FindInstall(given, config, configPath, out _)?.RootPath);
        Assert.Equal(remembered, Program.FindInstall(null, config, configPath, out _)?.RootPath);
        // An unusable folder given explicitly ends the search with null and a complaint; it does
        // not fall back to the remembered folder.
        Assert.Null(Program.FindInstall(Directory.CreateDirectory(Path.Combine(_root, "empty")).FullName, config, configPath,
            out string complaint));
        Assert.Contains("DATA", complaint);
    }

    [Fact]
    public void ScriptKeysAreChordsOfShortcutNames()
    {
        string path = Path.Combine(_root, "keys.txt");
        // "ctrl+p" is one chord, so both keys must be down together once the script's first line
        // has run.
        File.WriteAllText(path, "key ctrl+p\n");
        InputScript script = InputScript.Load(path);
        script.Advance(0);
        // Both sides are sorted, because pressed keys are compared regardless of the order they
        // are reported in.
        Assert.Equal(new[] { Keys.LeftControl, Keys.P }.Order(), script.KeyboardState.GetPressedKeys().Order());
    }

    private string GameFolder(string name)
    {
        foreach (string folder in new[] { "DATA", "LEVELS", "QDATA" })
            Directory.CreateDirectory(Path.Combine(_root, name, folder));
        return Path.Combine(_root, name);
    }

    [Fact]
    public async Task TheUpdateCheckReturnsTheFeedsNewerReleaseAndNothingForOneThatIsNotNewer()
    {
        // Listening on port 0 makes the system pick a free port; the listener is stopped so that
        // HttpListener can take that port.
        TcpListener free = new(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using HttpListener feed = new();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        // The check is started before the request is served, since it is the check that sends the
        // request. The feed always announces the given version, while the running version stays
        // "1.0.0".
        async Task<UpdateInfo?> Ask(string version)
        {
            Task<UpdateInfo?> check = UpdateCheck.FindAsync("1.0.0");
            HttpListenerContext context = await feed.GetContextAsync();
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(
                $$"""{"version": "{{version}}", "description": "Notes", "download_url": "http://127.0.0.1/get"}"""));
            context.Response.Close();
            return await check;
        }
        // The environment variable sends the check to the local feed; the finally block clears it
        // so it cannot leak into other tests.
        Environment.SetEnvironmentVariable("BRILEREL_UPDATE_FEED", $"http://127.0.0.1:{port}/release.json");
        try
        {
            Assert.Equal(new UpdateInfo("1.0.0", "1.2.0", "Notes", "http://127.0.0.1/get"), await Ask("1.2.0"));
            // A feed version equal to the running one is not newer, so no update is reported.
            Assert.Null(await Ask("1.0.0"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRILEREL_UPDATE_FEED", null);
        }
    }
}
