/*
 * Plays Timeline directors looked up by type and lets the player speed them up or skip them.
 * PlayAsync finds the first matching entry and hands its director to a loop that runs once per
 * Update frame until the director stops or the token is cancelled. Holding Space plays at four
 * times speed. For entries marked skippable, a right click, Enter or a one-second hold of the
 * Click action jumps to the end. A static counter tracks running playbacks across all instances,
 * and IsSkipping is raised only while a skip evaluates the final frame.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Playables;

public sealed class PlayableDirectorManager : MonoBehaviour
{
    private const double NormalPlaybackSpeed = 1d;
    private const double FastPlaybackSpeed = 4d;
    private const float ClickHoldSkipDuration = 1f;
    /// <summary>
    /// Incremented when a playback starts and decremented in its finally block, so
    /// IsTimelinePlaying stays true while any playback from any manager is in progress.
    /// </summary>
    private static int activeTimelinePlaybackCount;

    public static bool IsSkipping { get; private set; }
    public static bool IsTimelinePlaying => activeTimelinePlaybackCount > 0;

    [Serializable]
    private struct TimelineEntry
    {
        public TimelineType type;
        public PlayableDirector director;
        /// <summary>
        /// When false, neither the immediate skip inputs nor the click hold can end the timeline;
        /// Space fast-forward still works.
        /// </summary>
        public bool skippableByRightClick;
    }

    [Header("タイムライン")]
    [SerializeField] private List<TimelineEntry> timelines = new List<TimelineEntry>();

    public async UniTask PlayAsync(TimelineType type, CancellationToken token = default)
    {
        // A missing entry and an entry with no director both only log a warning and return at
        // once, so the caller's await completes immediately.
        if (!TryGetTimeline(type, out TimelineEntry entry) || entry.director == null)
        {
            Debug.LogWarning($"[PlayableDirectorManager] Timeline not found: {type}", this);
            return;
        }

        await PlayTimelineInternalAsync(entry.director, type, entry.skippableByRightClick, token);
    }

    public bool HasTimeline(TimelineType type)
    {
        return TryGetTimeline(type, out TimelineEntry entry) && entry.director != null;
    }

    private bool TryGetTimeline(TimelineType type, out TimelineEntry entry)
    {
        // Linear scan that returns the first match; later entries with the same type are never
        // reached.
        for (int i = 0; i < timelines.Count; i++)
        {
            if (timelines[i].type != type) continue;
            entry = timelines[i];
            return true;
        }

        entry = default;
        return false;
    }

    private static async UniTask PlayTimelineInternalAsync(
        PlayableDirector director,
        TimelineType type,
        bool skippableByRightClick,
        CancellationToken token)
    {
        if (director == null)
        {
            return;
        }

        activeTimelinePlaybackCount++;
        director.Play();
        // Speed is applied after Play because SetDirectorSpeed does nothing until the director's
        // playable graph is valid.
        SetDirectorSpeed(director, NormalPlaybackSpeed);
        var clickAction = ResolveClickAction();
        float clickHoldTime = 0f;

        try
        {
            // Speed is reapplied every frame, so releasing Space drops back to normal speed on the
            // next frame.
            while (!token.IsCancellationRequested && director.state == PlayState.Playing)
            {
                bool holdFastForward = Input.GetKey(KeyCode.Space);
                double speed = holdFastForward ? FastPlaybackSpeed : NormalPlaybackSpeed;
                SetDirectorSpeed(director, speed);

                if (skippableByRightClick && IsImmediateSkipRequested())
                {
                    SkipDirectorToEnd(director, type);
                    break;
                }

                // The immediate skip is tested first; on a frame where it fires, the hold timer is
                // not advanced.
                if (skippableByRightClick && IsClickHoldSkipRequested(clickAction, ref clickHoldTime))
                {
                    SkipDirectorToEnd(director, type);
                    break;
                }

                // Yielding with the token makes cancellation throw OperationCanceledException
                // here. The empty catch swallows it so the cleanup below still runs.
                await UniTask.Yield(PlayerLoopTiming.Update, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            SetDirectorSpeed(director, NormalPlaybackSpeed);
            // Clamped at zero so the counter cannot go negative.
            activeTimelinePlaybackCount = Mathf.Max(0, activeTimelinePlaybackCount - 1);
        }

        // After cancellation the director may still be playing, so it is stopped here.
        if (director != null && director.state == PlayState.Playing)
        {
            director.Stop();
        }

        // On a normal end the return waits one more Update frame, so the awaiting caller resumes
        // on a frame after the one in which the director stopped.
        if (!token.IsCancellationRequested)
        {
            await UniTask.Yield(PlayerLoopTiming.Update);
        }
    }

    private static void SkipDirectorToEnd(PlayableDirector director, TimelineType type)
    {
        if (director == null)
        {
            return;
        }

        // When duration is NaN, infinite or not positive, the asset's duration is used instead, or
        // 0 if there is no asset.
        double endTime = director.duration;
        if (double.IsNaN(endTime) || double.IsInfinity(endTime) || endTime <= 0d)
        {
            endTime = director.playableAsset != null ? director.playableAsset.duration : 0d;
        }

        bool isOpeningTimeline = IsOpeningTimeline(type);
        IsSkipping = true;
        try
        {
            // Setting time and calling Evaluate applies the timeline's state at endTime before
            // Stop.
            director.time = endTime;
            director.Evaluate();
            // For the opening timelines, fades are cleared after the final evaluation and again
            // after Stop, so a fade left by either step is removed.
            if (isOpeningTimeline)
            {
                ForceHideAllScreenFadesImmediately();
            }

            director.Stop();

            if (isOpeningTimeline)
            {
                ForceHideAllScreenFadesImmediately();
            }
        }
        finally
        {
            // Reset in finally so an exception during the skip cannot leave the flag raised.
            IsSkipping = false;
        }
    }

    private static bool IsOpeningTimeline(TimelineType type)
    {
        switch (type)
        {
            case TimelineType.OPENING_FIRST_START:
            case TimelineType.OPENING_FIRST_RETURN:
            case TimelineType.OPENING_FIRST_ORDER_MENU:
            case TimelineType.OPENING_REPEAT_START:
            case TimelineType.OPENING_REPEAT_RETURN:
            case TimelineType.OPENING_REPEAT_ORDER_MENU:
                return true;
            default:
                return false;
        }
    }

    private static void ForceHideAllScreenFadesImmediately()
    {
        ScreenFade.Instance?.Clear();
        InGameScreenFade.Instance?.Clear();
    }

    private static void SetDirectorSpeed(PlayableDirector director, double speed)
    {
        if (director == null)
        {
            return;
        }

        // Speed is set on each root playable of the graph rather than on the director; an invalid
        // graph is left alone.
        var graph = director.playableGraph;
        if (!graph.IsValid())
        {
            return;
        }

        int rootPlayableCount = graph.GetRootPlayableCount();
        for (int i = 0; i < rootPlayableCount; i++)
        {
            var rootPlayable = graph.GetRootPlayable(i);
            if (rootPlayable.IsValid())
            {
                rootPlayable.SetSpeed(speed);
            }
        }
    }

    private static InputAction ResolveClickAction()
    {
        // Uses the first PlayerInput found in the scene. With none, or with no Click or
        // Player/Click action, the result is null and the hold skip is disabled.
        var playerInput = UnityEngine.Object.FindFirstObjectByType<PlayerInput>();
        if (playerInput == null || playerInput.actions == null)
        {
            return null;
        }

        return playerInput.actions.FindAction("Click", throwIfNotFound: false)
               ?? playerInput.actions.FindAction("Player/Click", throwIfNotFound: false);
    }

    private static bool IsImmediateSkipRequested()
    {
        // Uses the legacy Input API and is true only on the frame the button or key goes down.
        return Input.GetMouseButtonDown(1)
               || Input.GetKeyDown(KeyCode.Return)
               || Input.GetKeyDown(KeyCode.KeypadEnter);
    }

    private static bool IsClickHoldSkipRequested(
        InputAction clickAction,
        ref float clickHoldTime)
    {
        if (clickAction == null)
        {
            return false;
        }

        bool pressed = clickAction.IsPressed();
        if (!pressed)
        {
            clickHoldTime = 0f;
            return false;
        }

        // Unscaled time is used, so a paused or slowed time scale does not lengthen the hold. At
        // 60 frames per second, about 60 consecutive pressed frames reach the one-second
        // threshold.
        clickHoldTime += Time.unscaledDeltaTime;
        if (clickHoldTime < ClickHoldSkipDuration)
        {
            return false;
        }

        // Resets after firing. Releasing the click at any point before then also resets it to
        // zero, so the hold must be continuous.
        clickHoldTime = 0f;
        return true;
    }
}
