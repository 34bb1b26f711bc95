/*
 * Declares a Timeline track whose clips are ScreenFadePlayableAsset and whose bound object is a
 * ScreenFade.
 */
using UnityEngine.Timeline;

[TrackColor(0.2f, 0.2f, 0.2f)]
[TrackClipType(typeof(ScreenFadePlayableAsset))]
[TrackBindingType(typeof(ScreenFade))]
public sealed class ScreenFadeTrack : TrackAsset
{
}
