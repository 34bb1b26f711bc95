/*
 * Each test plays typed lines in a fresh GameRun and reads the printed show snapshots back with
 * Shows. Each show line becomes one dictionary of fields, such as view, end, level, time, speaker,
 * gauge and cancels, kept in order. Saved(level, max, ...) starts from a save at that level, with
 * that highest unlocked level and the given flags.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static GameRun;

// A run from the title to the result and back, through the start's typed lines.
public class FlowTests
{
    [Fact]
    public void PlayFadesOutThenPlaysTheLevelsOpeningAndTicksTheRun()
    {
        // The shows come at 0.3 s, 2.3 s and 7.3 s after the click.
        var s = Shows(new GameRun().Play("wait 1", "click PlayButton", "wait 0.3", "show", "wait 2", "show", "wait 5", "show"));

        Assert.Equal("Title", s[0]["view"]); // still fading out
        Assert.Equal("InGame", s[1]["view"]);
        Assert.Contains("いらっしゃいませ", s[1]["speaker"]); // level 1 has no opening of its own: the generic one
        Assert.Equal("20.0", s[1]["time"]); // nothing ticks during the opening
        // Five seconds later, more than 3 s of the 20 s timer have run.
        Assert.True(float.Parse(s[2]["time"]) < 17f, s[2]["time"]);
        Assert.Equal("None", s[2]["end"]);

        // By 1.2 s after the click, level 2 is playing an opening of its own.
        var level2 = Shows(new GameRun().Saved(2, 2).Play("wait 1", "click PlayButton", "wait 1.2", "show"));
        Assert.Contains("今日のお客さんは", level2[0]["speaker"]);
    }

    [Fact]
    public void TimeUpPlaysTheEndingThenUnlocksAndSavesTheNextLevel()
    {
        var run = new GameRun();
        // 25 s after the click the time-up ending plays. 3 s later the result shows level 2
        // unlocked, and Restart reads the same from the save.
        var s = Shows(run.Play("wait 1", "click PlayButton", "wait 25", "show", "wait 3", "show"));

        Assert.Equal("InGame|TimeUp|1/1", $"{s[0]["view"]}|{s[0]["end"]}|{s[0]["level"]}");
        Assert.Contains("おつかれ", s[0]["speaker"]); // the time-up ending
        Assert.Equal("Result|TimeUp|2/2", $"{s[1]["view"]}|{s[1]["end"]}|{s[1]["level"]}");
        Assert.Equal("2/2", Shows(run.Restart().Play("wait 0.5", "show"))[0]["level"]);
    }

    [Fact]
    public void FullGaugeEndsTheRunWithoutAClearAndGoesStraightBackToTheTitle()
    {
        // Water from the server (x = -600), then walks right and left with it; each walk is pressed anew, so the
        // forced stop at 90 % only costs its 1.2 s.
        string[] walks = Enumerable.Repeat(new[] { "press Move 1 0", "wait 2", "release Move", "press Move -1 0", "wait 2", "release Move" }, 4).SelectMany(x => x).ToArray();
        // 3.6 s after the click the run is under way, and 4 s of walking left reaches the server,
        // where Interact takes water.
        var s = Shows(new GameRun().Play(new[] { "wait 1", "click PlayButton", "wait 3.6", "press Move -1 0", "wait 4", "release Move",
            "press Interact", "wait 0.1", "release Interact" }.Concat(walks).Concat(new[] { "wait 3", "show", "click ToTitleButton", "wait 0.1", "show" }).ToArray()));

        Assert.Equal("Result|PeeGaugeMaxed|1/1", $"{s[0]["view"]}|{s[0]["end"]}|{s[0]["level"]}");
        Assert.Equal("Title", s[1]["view"]); // no HypnosisReleasedTimeUp after a game over
    }

    [Fact]
    public void CancelsEndTheRunExceptInInvincibleModeAndNeitherFlagEndsItAtTimeUp()
    {
        string[] lines = { "wait 1", "click PlayButton", "wait 32", "show" };
        // Both runs last 32 s, past the 20 s limit, with the timer at 0.0.
        var ignoring = Shows(new GameRun().Saved(1, 1, ignoreTimeLimit: true).Play(lines))[0];
        var invincible = Shows(new GameRun().Saved(1, 1, invincible: true).Play(lines))[0];

        // Ignoring the time limit does not stop the third cancel from ending the run.
        Assert.Equal("Result|TooManyOrderCancels|3/3|0.0", $"{ignoring["view"]}|{ignoring["end"]}|{ignoring["cancels"]}|{ignoring["time"]}");
        // Invincible mode counts all three cancels yet stays in game, and time-up does not end it
        // either.
        Assert.Equal("InGame|None|3/3|0.0", $"{invincible["view"]}|{invincible["end"]}|{invincible["cancels"]}|{invincible["time"]}");
    }

    [Fact]
    public void AtLevel6AFullGaugeGoesOnAndTheToiletEndsTheRun()
    {
        // After taking water she walks right for 9 s. The full gauge has not ended the run, and
        // Interact there ends it with the level 6 toilet reason.
        var s = Shows(new GameRun().Saved(6, 6).Play("wait 1", "click PlayButton", "wait 3.6", "press Move -1 0", "wait 4", "release Move",
            "press Interact", "wait 0.1", "release Interact", "press Move 1 0", "wait 9", "release Move", "wait 0.5", "show",
            "press Interact", "wait 0.1", "release Interact", "wait 0.5", "show"));

        Assert.Equal("InGame|None|100.0", $"{s[0]["view"]}|{s[0]["end"]}|{s[0]["gauge"]}");
        Assert.Equal("Result|HypnosisLevel6Toilet|6/6", $"{s[1]["view"]}|{s[1]["end"]}|{s[1]["level"]}");
    }

    [Fact]
    public void ResultPlaysAgainWithoutAFadeReturnsToTheTitleAfterTheReleaseSceneAndQuits()
    {
        // Play again after the result, a second time-up, back to the title through the release
        // scene, then Quit.
        string output = new GameRun().Play("wait 1", "click PlayButton", "wait 28",
            "click PlayAgainButton", "wait 0.1", "show", "wait 27", "show",
            "click ToTitleButton", "wait 1.2", "show", "wait 1", "show",
            "click QuitButton", "wait 1", "show");
        var s = Shows(output);

        Assert.Equal("InGame|None", $"{s[0]["view"]}|{s[0]["end"]}"); // no fade-out before the run
        Assert.Equal("Result|TimeUp|3/3", $"{s[1]["view"]}|{s[1]["end"]}|{s[1]["level"]}");
        Assert.Equal("Result", s[2]["view"]);
        Assert.Contains("今まで何をしていたんだっけ", s[2]["speaker"]); // HypnosisReleasedTimeUp first
        Assert.Equal("Title", s[3]["view"]);
        Assert.Equal(4, s.Count); // the program stopped reading after Quit
    }
}
