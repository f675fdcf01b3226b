using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using BrileRel.Client;
using BrileRel.Content.Settings;
using BrileRel.Formats;

namespace BrileRel.Tests.Client;

/// <summary>The map view as the program's game class opens it: a level of the stand-in game folder, in a
/// window on an X server of its own when there is no display.</summary>
public sealed class MapViewTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brilerel-map").FullName;
    private Process? _xvfb;

    public void Dispose()
    {
        _xvfb?.Kill();
        _xvfb?.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void TheGameOpensALevelAndCapturesIt()
    {
        string folder = Path.Combine(_root, "game"), picture = Path.Combine(_root, "level.png");
        // The stand-in game folder, written by its generator's own start.
        Assert.Equal(0, Assembly.Load("GameFolder").EntryPoint!.Invoke(null, [new[] { folder }]));
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            // -displayfd 1 picks a free display and writes its number once the server is ready.
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x1024x24") { RedirectStandardOutput = true })!;
            SetEnv("DISPLAY", ":" + _xvfb.StandardOutput.ReadLine(), 1);
        }
        // No sound card here: OpenAL is given its null output.
        SetEnv("ALSOFT_DRIVERS", "null", 1);
        Assert.True(ThemeHospitalInstall.TryOpen(folder, out ThemeHospitalInstall? install, out string complaint), complaint);
        ClientOptions options = ClientCommandLine.Bind(ClientCommandLine.Parse([folder, "--level", "LEVEL.L1", "--capture", picture]));

        // --capture saves the map view a few seconds in and ends the game; no map, no picture.
        using (BrileRelGame game = new(install, options, new GameConfig { Savegames = Path.Combine(_root, "saves") },
                   Path.Combine(_root, "config.yaml")))
            game.Run();

        byte[] png = File.ReadAllBytes(picture);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
    }

    /// <summary>The native environment, which SDL and OpenAL read; .NET's own copy does not reach them.</summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);
}
