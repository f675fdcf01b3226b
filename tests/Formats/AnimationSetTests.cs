using BrileRel.Formats;

namespace BrileRel.Tests.Formats;

public sealed class AnimationSetTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brilerel-anims").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void LoadsFramesElementsLayersAndSounds()
    {
        foreach (string folder in new[] { "DATA", "LEVELS", "QDATA" })
            Directory.CreateDirectory(Path.Combine(_root, folder));
        void Write(string name, byte[] bytes) => File.WriteAllBytes(Path.Combine(_root, "DATA", name), bytes);
        // Animation 1 loops frame 1 -> 0 -> 1; frame 0 shows elements 1 and 0, frame 1 element 1 with sound 7.
        Write("VSTART-1.ANI", [0, 0, 0, 0, 1, 0, 0, 0]);
        Write("VFRA-1.ANI", [0, 0, 0, 0, 10, 10, 0, 0, 1, 0, /**/ 3, 0, 0, 0, 10, 10, 7, 0, 0, 0]);
        Write("VLIST-1.ANI", [1, 0, 0, 0, 0xFF, 0xFF, 1, 0, 0xFF, 0xFF]);
        Write("VELE-1.ANI", [18, 0, 0x21, 4, 0xFB, 0xD8, /**/ 6, 0, 0, 0, 2, 3]);
        Assert.True(ThemeHospitalInstall.TryOpen(_root, out ThemeHospitalInstall? install, out _));

        AnimationSet set = AnimationSet.Load(install);

        int first = set.FirstFrame(1);
        Assert.Equal(1, first);
        Assert.Equal(2, set.Length(first));
        Assert.Equal(0, set.Advance(first, 3));
        Assert.Equal(7, set.Frame(first).Sound);
        Assert.Equal(
            [new AnimationElement(1, 0, 2, 3, 0, 0), new AnimationElement(3, 1, -5, -40, 2, 4)],
            set.Elements(0));
    }
}
