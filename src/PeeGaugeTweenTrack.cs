using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 放尿ゲージの値を指定値に徐々に変化させるトラック。
/// バインディングは PeeGaugeModel。
/// </summary>
[TrackColor(0.9f, 0.8f, 0.2f)]
[TrackClipType(typeof(PeeGaugeTweenClip))]
[TrackBindingType(typeof(PeeGaugeModel))]
public sealed class PeeGaugeTweenTrack : TrackAsset
{
}
