/*
 * Moves a bound PeeGaugeModel in a straight line from a start value to targetValue over the clip's
 * length, only in play mode. OnBehaviourPlay clears the capture flag so the first processed frame
 * can record the start value. Each later frame writes the interpolated value without updating the
 * achievement value.
 */
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// 放尿ゲージを targetValue に線形補間する runtime の振る舞い。
/// プレイ中（Application.isPlaying）でのみ実行される。
/// </summary>
public sealed class PeeGaugeTweenBehaviour : PlayableBehaviour
{
    public float targetValue;
    public bool affectInEditMode;
    public bool captureStartOnPlay;

    private bool captured;
    private float startValue;

    public override void OnBehaviourPlay(Playable playable, FrameData info)
    {
        captured = false;
    }

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        if (!Application.isPlaying)
        {
            return;
        }

        var gauge = playerData as PeeGaugeModel;
        if (gauge == null)
        {
            return;
        }

        if (!captured)
        {
            // When captureStartOnPlay is false, startValue is left as it is, which is 0 on a new
            // behaviour.
            startValue = captureStartOnPlay ? gauge.Value : startValue;
            captured = true;
        }

        double duration = playable.GetDuration();
        double time = playable.GetTime();
        // A zero-length clip jumps straight to the target. Example: with a duration of 2 s and a
        // time of 0.5 s, t is 0.25, so 100 moves toward 0 and gives 75.
        float t = duration > 1e-6 ? Mathf.Clamp01((float)(time / duration)) : 1f;

        float value = Mathf.Lerp(startValue, targetValue, t);
        gauge.Set(value, updateAchievementValue: false);
    }
}
