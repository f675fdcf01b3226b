using System.Text;
using BrileRel.Formats;

namespace BrileRel.Tests.Content;

/// <summary>
/// A stand-in for the original game's folder, written in its own formats: the DATA, LEVELS and
/// QDATA folders, one level map (a 20-by-20 hospital on parcel 1 in open ground) and its settings,
/// which have every disease from the start and start the hospital with a researcher.
/// </summary>
internal static class StandInGame
{
    public static MapFile Map()
    {
        var tiles = new MapFileTile[128 * 128];
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                bool inside = x is >= 20 and < 40 && y is >= 20 and < 40;
                tiles[y * 128 + x] = new MapFileTile(0, 0, inside ? (byte)17 : (byte)2, 0, 0, 0, 0,
                    inside ? (byte)0 : (byte)16, inside ? (ushort)1 : (ushort)0);
            }
        }

        return MapFile.Create(1, tiles, [(30, 30)], [(45, 45)]);
    }

    public static ThemeHospitalInstall Install(string folder)
    {
        foreach (string name in new[] { "DATA", "LEVELS", "QDATA" })
        {
            Directory.CreateDirectory(Path.Combine(folder, name));
        }

        File.WriteAllBytes(Path.Combine(folder, "LEVELS", "LEVEL.L1"), Map().ToBytes());
        File.WriteAllText(Path.Combine(folder, "LEVELS", "FULL00.SAM"),
            "Base settings\n#town.StartCash.StartRep 40000 500\n#popn[0].Month.Change 0 4\n#popn[1].Month.Change 1 1\n"
            + string.Concat(Enumerable.Range(0, 14).Select(i => $"#visuals[{i}] 1\n#visuals_available[{i}] 0\n"))
            + string.Concat(Enumerable.Range(0, 20).Select(i => $"#non_visuals[{i}] 1\n")),
            Encoding.Latin1);
        File.WriteAllText(Path.Combine(folder, "LEVELS", "FULL01.SAM"),
            "#towns[1].StartCash 77777\n#start_staff[1].Doctor.Researcher.Skill 1 1 50\n", Encoding.Latin1);
        Assert.True(ThemeHospitalInstall.TryOpen(folder, out ThemeHospitalInstall? install, out string complaint), complaint);
        return install;
    }
}
