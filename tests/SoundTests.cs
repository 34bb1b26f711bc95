/*
 * Drives the game through GameRun and checks the CRI sound log it prints. One test does this with
 * scripted input (Play). The other runs PoolRulesBody inside the run (Call). Load builds the scene
 * and runs frames until SoundManager reports it is initialized. PoolRulesBody then steps through
 * the BGM, SE, Env and Voice calls and the game variables, using AddCue to reach SoundManager's
 * private cue lists by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CriWare;
using UnityEngine;
using Xunit;
using ZalroFen;

public class SoundTests
{
    [Fact]
    public void TitleBgmButtonsAndVolumeSoundThroughThePool()
    {
        // One second lets the title start its BGM. The click after the slider must play its decide
        // sound at the slider's 0.50, and QuitButton stops the BGM with a fade-out.
        string output = new GameRun().Play("wait 1", "hover PlayButton", "hover PlayButton", "slider VolumeSlider 0.5",
            "wait 0.1", "click InvincibleRight", "click QuitButton");

        // The BGM starts at full volume, since the slider has not moved yet.
        Assert.Contains("[CRI] play BGM/bgm_ステージ (volume 1.00, fade in 2000 ms)", output);
        // Two hovers in one frame: one select sound.
        Assert.Single(Regex.Matches(output, @"play SE/se_ボタン_選択 \(volume 1\.00\)"));
        // One slider sets both the BGM and SE categories to the same value.
        Assert.Contains("[CRI] category BGM volume 0.50", output);
        Assert.Contains("[CRI] category SE volume 0.50", output);
        Assert.Contains("[CRI] play SE/se_ボタン_決定 (volume 0.50)", output);
        // The stop is logged at the 0.50 set earlier, so the category volume is still in force at
        // quit.
        Assert.Contains("[CRI] stop BGM/bgm_ステージ (volume 0.50, fade out 2000 ms)", output);
    }

    [Fact]
    public void PoolsAndGameVariablesFollowTheirRules()
    {
        // Call runs PoolRulesBody inside the run and returns the log it printed.
        string output = new GameRun().Call(typeof(SoundTests), nameof(PoolRulesBody));

        // Load already plays Stage, so asking for the playing BGM again does not start it a second
        // time.
        Assert.Single(Regex.Matches(output, "play BGM/bgm_ステージ"));
        Assert.Contains("[CRI] play BGM/bgm_催眠", output);
        // There were 17 requests but only 16 plays are logged, because the full pool drops the
        // 17th.
        Assert.Equal(16, Regex.Matches(output, @"play SE/se_水音 \(").Count);
        // The second PlayEnv of an env that is already playing does not replay it.
        Assert.Single(Regex.Matches(output, "play Env/env_カフェ"));
        Assert.Contains("[CRI] stop Env/env_カフェ", output);
        Assert.Contains("[CRI] play Voice/voice_プレイヤー", output);
        Assert.Contains("[CRI] stop Voice/voice_プレイヤー", output);
        Assert.Contains("[CRI] game variable Tension = 0.25", output);
        // An unknown name leaves Tension as it was.
        Assert.Equal("0.25", Regex.Matches(output, @"game variable Tension = (\S+)").Last().Groups[1].Value);
    }

    private static void PoolRulesBody()
    {
        // Tension is registered before anything changes it, so its change can be logged.
        CriAtomEx.RegisterGameVariable("Tension");
        Load();
        // The first CriAtomSource on the manager is the BGM source, and it is already playing
        // after Load.
        Assert.Equal(CriAtomSource.Status.Playing, SoundManager.Instance.GetComponent<CriAtomSource>().status);
        SoundManager.PlayBgm(SoundManager.BGM.Stage);
        SoundManager.PlayBgm(SoundManager.BGM.Hypnosis);

        // Pool of 16 SE sources (after the BGM source): the 17th sound is dropped, a stop ends the first copy.
        List<CriAtomSource> ses = SoundManager.Instance.GetComponents<CriAtomSource>().Skip(1).Take(16).ToList();
        for (int i = 0; i < 17; i++) SoundManager.PlaySE(SoundManager.SE.Water);
        SoundManager.StopSE(SoundManager.SE.Water);
        Assert.Equal(CriAtomSource.Status.Stop, ses[0].status);
        Assert.All(ses.Skip(1), s => Assert.Equal(CriAtomSource.Status.Playing, s.status));

        // Voice and Env list only None: give each a cue as the authored lists would.
        AddCue("m_voiceCueNames", "voice_プレイヤー");
        AddCue("m_envCueNames", "env_カフェ");
        // Index 1 is the cue AddCue appended after None at index 0.
        SoundManager.PlayEnv((SoundManager.Env)1);
        SoundManager.PlayEnv((SoundManager.Env)1);
        SoundManager.StopEnv((SoundManager.Env)1);
        SoundManager.PlayVoice((SoundManager.Voice)1);
        SoundManager.StopVoiceAll();

        SoundManager.ChangeGameVariable("Tension", 0.25f);
        SoundManager.ChangeGameVariable("Unknown", 1f);
    }

    /// <summary>
    /// Reflection fetches the private instance list of SoundManager.Instance and appends to it, so
    /// the new cue gets the next index.
    /// </summary>
    private static void AddCue(string list, string cue) =>
        ((List<string>)typeof(SoundManager).GetField(list, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(SoundManager.Instance)).Add(cue);

    // Builds and loads the scene, then runs frames until the sound is up and the title shows.
    internal static Scene Load()
    {
        Scene scene = Scene.Build();
        EngineLoop.LoadScene(scene.Roots.ToArray());
        // The loop runs at most 600 frames of 1/60 s, that is 10 s of game time, and stops as soon
        // as SoundManager is initialized.
        for (int i = 0; i < 600 && !SoundManager.IsInitialized; i++) GameRun.Frames(1.0 / 60);
        // Two more frames let the title show after init.
        GameRun.Frames(2.0 / 60);
        // The test fails here if 10 s passed without init.
        Assert.True(SoundManager.IsInitialized);
        return scene;
    }
}
