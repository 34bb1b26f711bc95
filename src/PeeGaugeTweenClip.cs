/*
 * Timeline clip asset that makes one PeeGaugeTweenBehaviour per clip instance and copies its three
 * settings into it.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 放尿ゲージの値を targetValue に徐々に変化させるクリップ。
/// </summary>
public sealed class PeeGaugeTweenClip : PlayableAsset, ITimelineClipAsset
{
    public float targetValue;
    public bool affectInEditMode;

    /// <summary>
    /// The default is true, so a new clip starts from the gauge's current value.
    /// </summary>
    public bool captureStartOnPlay = true;

    public ClipCaps clipCaps => ClipCaps.None;

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        // Values are copied once when the graph is built.
        var playable = ScriptPlayable<PeeGaugeTweenBehaviour>.Create(graph);
        var behaviour = playable.GetBehaviour();
        behaviour.targetValue = targetValue;
        behaviour.affectInEditMode = affectInEditMode;
        behaviour.captureStartOnPlay = captureStartOnPlay;
        return playable;
    }
}
