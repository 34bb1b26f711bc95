// The title's options (level, language, two flags, volume) and their saved data across a restart,
// then the rules they rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using I2.Loc;
using UnityEngine;
using Xunit;
using static GameRun;

public class TitleTests
{
    /// <summary>
    /// Split gives one piece more than there are matches. For example, "a x b x" split on "x" gives
    /// three pieces, so 2; an empty output gives 0.
    /// </summary>
    internal static int Count(string output, string text) => output.Split(text).Length - 1;

    // Easy Save's file of a run, one part of it (PlayData or SystemData).
    private static JsonElement SavedPart(GameRun run, string part)
        => JsonDocument.Parse(File.ReadAllText(Path.Combine(run.SaveDir, "SaveFile.es3"))).RootElement.GetProperty(part);

    /// <summary>
    /// Loads the scene and waits only 0.2 s, without waiting for the sound to initialize;
    /// TimelineTests reaches this through its using static.
    /// </summary>
    internal static Scene Load()
    {
        Scene scene = Scene.Build();
        EngineLoop.LoadScene(scene.Roots.ToArray());
        Frames(0.2);
        return scene;
    }

    [Fact]
    public void TitleOptionsStepToggleSaveAndRelabel()
    {
        // The stored level is 1 and the unlocked maximum is 2.
        var run = new GameRun().Saved(1, 2);
        // Trace: LevelLeft is hidden at 1 and ignored, LevelRight goes to 2 (s[0]), LevelRight at
        // 2 is hidden, Left goes to 1 (s[1]), Right goes back to 2, then the language wraps (s[2])
        // and both flags turn on (s[3]).
        string output = run.Play("wait 0.2",
            "click LevelLeft", "wait 0.1", "click LevelRight", "wait 0.1", "show", // the left arrow is hidden at 1
            "click LevelRight", "wait 0.1", "press Left", "release Left", "show",  // the right one at the unlocked maximum
            "press Right", "release Right", "slider VolumeSlider 0.4",
            "click LanguageLeft", "show", // Japanese wraps round to English
            "click InvincibleLeft", "wait 0.1", "press IgnoreTimeLimitRight", "release IgnoreTimeLimitRight", "show");
        var s = Shows(output);

        Assert.Equal("2/2|催眠レベル:２", $"{s[0]["level"]}|{s[0]["levelText"]}");
        Assert.Equal("1/2", s[1]["level"]);
        // The decide sounds come from LevelRight at 1, LanguageLeft and InvincibleLeft.
        Assert.Equal(3, Count(output, "play SE/se_ボタン_決定")); // only the visible arrows took a click
        Assert.Equal("2/2|Hypnosis level: 2|English", $"{s[2]["level"]}|{s[2]["levelText"]}|{s[2]["language"]}");
        Assert.Equal("Invincible mode: OFF|Ignore time limit: OFF", $"{s[2]["invincible"]}|{s[2]["ignoreTimeLimit"]}");
        Assert.Equal("Invincible mode: ON|Ignore time limit: ON", $"{s[3]["invincible"]}|{s[3]["ignoreTimeLimit"]}");
        Assert.Equal(6, Count(output, "play SE/se_ボタン_選択"));
        Assert.Contains("[CRI] category BGM volume 0.40", output);
        Assert.Contains("[CRI] category SE volume 0.40", output);

        // The level saved is the 2 from the last Right step.
        Assert.Equal(2, SavedPart(run, "PlayData").GetProperty("level").GetInt32());
        JsonElement system = SavedPart(run, "SystemData");
        Assert.Equal("en|True|True", $"{system.GetProperty("m_language")}|{system.GetProperty("m_invincibleMode")}|{system.GetProperty("m_ignoreTimeLimitGameOver")}");
        // One slider value is written to all four volume fields, compared to 3 decimals.
        foreach (string volume in new[] { "m_bgmVolume", "m_seVolume", "m_envVolume", "m_voiceVolume" })
            Assert.Equal(0.4, system.GetProperty(volume).GetDouble(), 3);
    }

    [Fact]
    public void SavedChoicesOutliveARestart()
    {
        var run = new GameRun().Saved(1, 3);
        // Right goes to 2/3, LanguageRight moves from Japanese to English, and both flags toggle
        // from OFF to ON. Restart keeps this run's save directory.
        run.Play("wait 0.2", "click LevelRight", "wait 0.1", "click LanguageRight", "wait 0.1", "click InvincibleRight", "wait 0.1",
            "click IgnoreTimeLimitLeft", "slider VolumeSlider 0.25");
        string output = run.Restart().Play("wait 0.2", "show");
        var s = Shows(output)[0];

        Assert.Equal("2/3|English", $"{s["level"]}|{s["language"]}");
        Assert.Equal("Invincible mode: ON|Ignore time limit: ON", $"{s["invincible"]}|{s["ignoreTimeLimit"]}");
        Assert.Contains("[CRI] category BGM volume 0.25", output);
        Assert.Contains("[CRI] category SE volume 0.25", output);
        // The exact line "0.25" is the slider logging its restored value.
        Assert.Contains("0.25", output.Split('\n')); // the slider's own log: it got the saved value
        // The title BGM starts at the restored volume, not at 1.00.
        Assert.Contains("play BGM/bgm_ステージ (volume 0.25", output);
    }

    [Fact]
    public void TheStoredLevelIsPulledIntoRangeUnsavedAndSteppingAtAnEndSavesNothing()
    {
        var high = new GameRun().Saved(9, 3);
        string output = high.Play("wait 0.2", "show", "press Right", "release Right");
        // A stored 9 above the unlocked 3 is shown as 3, and Right at that end does nothing.
        Assert.Equal("3/3", Shows(output)[0]["level"]);
        var low = new GameRun().Saved(0, 3);
        output += low.Play("wait 0.2", "show", "press Left", "release Left");
        // A stored 0 is shown as 1, and Left at that end does nothing.
        Assert.Equal("1/3", Shows(output)[1]["level"]);

        Assert.DoesNotContain("se_ボタン_選択", output);
        // The pulled-in level is never written back, so each file keeps its stored value.
        Assert.Equal(9, SavedPart(high, "PlayData").GetProperty("level").GetInt32());
        Assert.Equal(0, SavedPart(low, "PlayData").GetProperty("level").GetInt32());
    }

    [Fact]
    public void ALanguageListThatDoesNotWrapStopsAtItsEnds() => new GameRun().Call(typeof(TitleTests), nameof(NoWrapBody));

    private static void NoWrapBody()
    {
        Scene scene = Scene.Build();
        // wrapSelection is set before LoadScene, so the selector starts without wrapping.
        Scene.Set(scene.Named["LanguageSelector"].GetComponent<TitleLanguageSelectorUI>(), "wrapSelection", false);
        EngineLoop.LoadScene(scene.Roots.ToArray());
        Frames(0.2);
        GameObject left = scene.Named["LanguageLeft"], right = scene.Named["LanguageRight"];
        // Simulates one press and release of the action, runs 0.1 s, then reports the language and
        // which arrows are visible.
        string Step(string action)
        {
            scene.Actions.FindAction(action).Simulate(1f);
            scene.Actions.FindAction(action).Release();
            Frames(0.1);
            return $"{LocalizationManager.CurrentLanguage}|{left.activeSelf}|{right.activeSelf}";
        }

        // With the list starting at Japanese, Left stays there and hides the left arrow.
        Assert.Equal("Japanese|False|True", Step("LanguageLeft"));
        Assert.Equal("English|True|False", Step("LanguageRight"));
        // A second Right at English stays put.
        Assert.Equal("English|True|False", Step("LanguageRight"));
    }

    [Fact]
    public void TogglingBeforeTheSystemDataIsLoadedChangesNothing() => new GameRun().Call(typeof(TitleTests), nameof(UnloadedToggleBody));

    // Only the option is in the scene, so nothing has loaded the system data yet.
    private static void UnloadedToggleBody()
    {
        var option = new GameObject("Option", typeof(TitleInvincibleModeOptionUI));
        var right = new GameObject("Right", typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
        var text = new GameObject("Text", typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
        Scene.Set(option.GetComponent<TitleInvincibleModeOptionUI>(), "rightButton", right.GetComponent<UnityEngine.UI.Button>());
        Scene.Set(option.GetComponent<TitleInvincibleModeOptionUI>(), "stateText", text);
        EngineLoop.LoadScene(option, right, text.gameObject);
        // The click reaches the option before any system data exists.
        UnityEngine.EventSystems.UIEvents.Click(right);

        Assert.Null(ZalroFen.DataManager.SystemData);
        // The label still shows the default Japanese OFF text.
        Assert.Equal("無敵モード：OFF", text.text);
        // Nothing was saved, since the save file was never created.
        Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "SaveFile.es3")));
    }
}
