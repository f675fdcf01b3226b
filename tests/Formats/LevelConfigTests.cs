using System.Text;
using BrileRel.Formats;

namespace BrileRel.Tests.Formats;

public sealed class LevelConfigTests
{
    [Fact]
    public void ReadsIndexedKeysAndLetsLaterFilesWin()
    {
        LevelConfig config = LevelConfig.Parse(Encoding.ASCII.GetBytes(
            "Towns\r\n#towns[1].StartCash.StartRep 40000\t500\r\n#visuals[6] 10 I_ALIEN\r\n#gbv.SalaryAdd[3] -50\r\n"));
        config.Apply(Encoding.ASCII.GetBytes("#towns[1].StartCash 9000\n"));

        Assert.Equal(9000, config.GetInt("towns[1].StartCash"));
        Assert.Equal(500, config.GetInt("towns[1].StartRep"));
        Assert.Equal("10", config["visuals[6].Value"]);
        Assert.Equal(-50, config.GetInt("gbv.SalaryAdd[3]"));
        Assert.Null(config["Towns.Value"]);
    }
}
