// Timelines (fast-forward, skips) and typed-out messages, then the rules they rest on.
using System.Linq;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Xunit;
using static GameRun;
using ZalroFen;
using static TitleTests;

public class TimelineTests
{
    [Fact]
    public void SpacePlaysTimelinesFastAndSkipKeysEndSkippableOnes()
    {
        // s[i] holds the fields printed by the i-th show. The opening is 3 s, so holding Space for
        // 0.6 s at 4x covers 2.4 s; with the 1.6 s already waited it is over by s[1].
        var s = Shows(new GameRun().Play("wait 0.5", "click PlayButton", "wait 1.6", "show",
            "key Space", "wait 0.6", "keyup Space", "wait 0.4", "show",                          // the 3 s opening at 4x
            "wait 20.5", "show", "key Return", "wait 0.1", "keyup Return", "show",               // the time-up ending, skipped
            "click ToTitleButton", "key Mouse1", "key KeypadEnter", "wait 0.5", "keyup Mouse1", "keyup KeypadEnter", "show",
            "wait 1.2", "show",                                                                  // HypnosisReleasedTimeUp played out
            "click PlayButton", "wait 1", "key Mouse1", "wait 0.3", "keyup Mouse1", "show",      // level 2's opening, skipped
            "wait 20.5", "show", "key KeypadEnter", "wait 0.1", "keyup KeypadEnter", "show",
            "click PlayAgainButton", "press Click", "wait 1.3", "release Click", "show"));       // a Click held 1 s

        // The opening's dialogue and gauge tween run while the timer waits.
        Assert.Equal("InGame|20.0", $"{s[0]["view"]}|{s[0]["time"]}");
        Assert.NotEqual("", s[0]["speaker"]);
        // The gauge is caught mid-tween, strictly between its ends.
        Assert.InRange(float.Parse(s[0]["gauge"]), 0.1f, 4.9f);
        Assert.Equal("", s[1]["speaker"]);
        // The dialogue has closed and the timer has started counting down from 20.
        Assert.True(float.Parse(s[1]["time"]) < 20f, s[1]["time"]);
        Assert.Equal("InGame|TimeUp", $"{s[2]["view"]}|{s[2]["end"]}");
        Assert.Equal("Result", s[3]["view"]);
        // Mouse1 and KeypadEnter were held 0.5 s, yet the view stays on Result.
        Assert.Equal("Result", s[4]["view"]); // not skippable
        Assert.Contains("あれ", s[4]["speaker"]);
        // Another 1.2 s lets that timeline end on its own and return to the title.
        Assert.Equal("Title", s[5]["view"]);
        Assert.Equal("InGame|2/2", $"{s[6]["view"]}|{s[6]["level"]}");
        // Mouse1 skipped level 2's opening, so the timer is already running.
        Assert.True(float.Parse(s[6]["time"]) < 20f, s[6]["time"]);
        Assert.Equal("InGame|TimeUp|Result", $"{s[7]["view"]}|{s[7]["end"]}|{s[8]["view"]}");
        // After PlayAgain the timer is running again within 1.3 s.
        Assert.True(float.Parse(s[9]["time"]) < 20f, s[9]["time"]);
    }

    [Fact]
    public void AMessageIsTypedOutInItsVoiceAndClosesAfterItsSeconds()
    {
        // Nothing ends this run, so the gauge reaches 70 % (the scene's UrgeMessage) about 69 s after Play.
        string output = new GameRun().Saved(1, 1, invincible: true, ignoreTimeLimit: true)
            .Play("wait 0.5", "click PlayButton", "wait 68", "show", "wait 1.5", "show", "wait 1.7", "show");
        var s = Shows(output);

        Assert.Equal("", s[0]["speaker"]);
        Assert.Contains(s[1]["speaker"], new[] { "うう…トイレ行きたい…", "まだ、がまんできる…！" });
        // The player voice is counted across the typing, in a wide range to allow for frame
        // timing.
        Assert.InRange(Count(output, "play SE/voice_プレイヤー"), 3, 11);
        Assert.Equal("", s[2]["speaker"]);
    }

    [Fact]
    public void FadeClipsActOnlyOnceWeightedClearOnlyWithoutAFadeInAndFadeInAtOnceWhenSkipped()
        => new GameRun().Call(typeof(TimelineTests), nameof(FadeBody));

    /// <summary>
    /// An inactive image counts as clear; otherwise the Animator's current state tells "in"
    /// (FadeIn) from "out".
    /// </summary>
    private static string Fade(GameObject image) => !image.activeSelf ? "clear"
        : image.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash == Animator.StringToHash("FadeIn") ? "in" : "out";

    /// <summary>
    /// Builds a one-clip timeline of 0.5 s with clearOnEnd set, binds its track to the given fade
    /// and plays it. At 0.3 s the clip is mid-way, so the screen must be out; the second wait runs
    /// to 0.8 s, past the clip's end.
    /// </summary>
    private static void PlayFadeClip<TTrack>(Object binding, bool ignoreFadeIn) where TTrack : TrackAsset, new()
    {
        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        TrackAsset track = timeline.CreateTrack<TTrack>("Fade");
        TimelineClip clip = track.CreateClip<ScreenFadePlayableAsset>();
        clip.duration = 0.5;
        var asset = (ScreenFadePlayableAsset)clip.asset;
        asset.clearOnEnd = true;
        asset.ignoreFadeIn = ignoreFadeIn;
        var director = new GameObject("Director", typeof(PlayableDirector)).GetComponent<PlayableDirector>();
        director.playableAsset = timeline;
        director.SetGenericBinding(track, binding);
        director.Play();
        Frames(0.3);
        // The bound component's first child is the image that Fade reads.
        Assert.Equal("out", Fade(((Component)binding).transform.GetChild(0).gameObject));
        Frames(0.5);
    }

    private static void FadeBody()
    {
        Scene scene = Load();
        GameObject screen = scene.Named["ScreenFadeImage"], inGame = scene.Named["InGameScreenFadeImage"];

        // A clip that never got weight leaves a black screen alone, though it would clear on its end.
        ScreenFade.Instance.ShowImmediate();
        var idle = new ScreenFadePlayableBehaviour { clearOnEnd = true, ignoreFadeIn = true };
        // Default playable and frame data give the behaviour no weight, so the pause that follows
        // must not clear the shown image.
        idle.ProcessFrame(default, default, ScreenFade.Instance);
        idle.OnBehaviourPause(default, default);
        Assert.Equal("out", Fade(screen));

        // Clear on end only when no fade-in ran.
        PlayFadeClip<ScreenFadeTrack>(ScreenFade.Instance, ignoreFadeIn: true);
        Assert.Equal("clear", Fade(screen));
        PlayFadeClip<InGameScreenFadeTrack>(InGameScreenFade.Instance, ignoreFadeIn: false);
        // With a fade-in allowed, the image ends fading in instead of cleared.
        Assert.Equal("in", Fade(inGame));

        // The opening: black at once, and a skip fades both back in at once.
        InGameScreenFade.Instance.Clear();
        // The task is discarded and driven only by the frames that follow.
        _ = scene.Named["GameDriver"].GetComponent<PlayableDirectorManager>().PlayAsync(TimelineType.Opening);
        Frames(0.5);
        Assert.Equal("out|clear", $"{Fade(screen)}|{Fade(inGame)}");
        // Return is a skip key, and one 0.1 s step is enough for both images to clear.
        Input.SetKey(KeyCode.Return, true);
        Frames(0.1);
        Assert.Equal("clear|clear", $"{Fade(screen)}|{Fade(inGame)}");
    }

    [Fact]
    public void TheTimelineCountStaysTrueUntilTheLastOverlappingPlaybackEnds() => new GameRun().Call(typeof(TimelineTests), nameof(CountBody));

    private static void CountBody()
    {
        var manager = Load().Named["GameDriver"].GetComponent<PlayableDirectorManager>();
        _ = manager.PlayAsync(TimelineType.Opening);       // 3 s
        _ = manager.PlayAsync(TimelineType.OpeningLevel2); // 1.5 s
        // At 2 s OpeningLevel2 has ended but Opening has not, so the count must still be above
        // zero.
        Frames(2);
        Assert.True(PlayableDirectorManager.IsTimelinePlaying);
        // At 3.5 s both have ended.
        Frames(1.5);
        Assert.False(PlayableDirectorManager.IsTimelinePlaying);
    }

    [Fact]
    public void AVoiceWithoutAProfileFallsBackToTheDefaultActor()
    {
        string output = new GameRun().Call(typeof(TimelineTests), nameof(VoiceBody));

        Assert.Contains("play SE/se_決定", output); // the narrator, the default actor
        Assert.DoesNotContain("voice_プレイヤー", output);
    }

    private static void VoiceBody()
    {
        var message = Load().Named["UrgeMessage"].GetComponent<MessageAction>();
        // Scene.Set writes the serialized voice field before Show types the message.
        Scene.Set(message, "voice", TypewriterSeVoiceProfile.VoiceActor.Customer);
        message.Show();
        Frames(1);
    }
}
