/*
 * Declares a Timeline track that holds ScreenFadePlayableAsset clips and binds to an
 * InGameScreenFade.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[TrackColor(0.15f, 0.25f, 0.25f)]
[TrackClipType(typeof(ScreenFadePlayableAsset))]
[TrackBindingType(typeof(InGameScreenFade))]
public sealed class InGameScreenFadeTrack : TrackAsset
{
}
