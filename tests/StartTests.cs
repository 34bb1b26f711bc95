/*
 * A plain start signs in to Steam, starts the title BGM and shows the title at level 1.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void StartReachesTheTitleWithItsBgm()
    {
        string output = new GameRun().Play("wait 0.5", "show");

        Assert.Contains("[Steam] signed in", output);
        Assert.Contains("play BGM/bgm_ステージ", output);
        Assert.Contains("view=Title | end=None | level=1/1 | levelText=催眠レベル:１", output);
    }
}
