using BrileRel.Formats;

namespace BrileRel.Tests.Formats;

public sealed class MapFileTests
{
    [Fact]
    public void ReadsBackTheMapItWrote()
    {
        var tiles = new MapFileTile[128 * 128];
        MapFileTile tile = new(1, 20, 3, 130, 141, 2, 0, 16, 5);
        tiles[7 * 128 + 5] = tile;

        MapFile map = MapFile.Parse(MapFile.Create(2, tiles, [(10, 11), (12, 13)], [(1, 2), (3, 4)]).ToBytes());

        Assert.Equal(2, map.PlayerCount);
        Assert.Equal((12, 13), map.CameraTiles[1]);
        Assert.Equal((3, 4), map.HeliportTiles[1]);
        Assert.Equal(tile, map[5, 7]);
        Assert.Equal(141, MapFile.BlockSprite(MapFile.BlockCode(141)));
    }
}
