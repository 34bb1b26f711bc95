/*
 * Timeline clip asset for screen fades. It copies its five flags into a new
 * ScreenFadePlayableBehaviour, which applies them to the bound fade target.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[Serializable]
public sealed class ScreenFadePlayableAsset : PlayableAsset, ITimelineClipAsset
{
    /// <summary>
    /// When set, the clip plays no fade at its start.
    /// </summary>
    public bool ignoreFadeOut = false;

    public bool ignoreFadeIn = false;

    public bool instantFadeOut = false;

    public bool instantFadeIn = false;

    /// <summary>
    /// Clears the screen at the clip's end when no fade-in played there.
    /// </summary>
    public bool clearOnEnd = false;

    public ClipCaps clipCaps => ClipCaps.None;

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        var playable = ScriptPlayable<ScreenFadePlayableBehaviour>.Create(graph);

        var behaviour = playable.GetBehaviour();
        behaviour.ignoreFadeOut = ignoreFadeOut;
        behaviour.ignoreFadeIn = ignoreFadeIn;
        behaviour.instantFadeOut = instantFadeOut;
        behaviour.instantFadeIn = instantFadeIn;
        behaviour.clearOnEnd = clearOnEnd;
        return playable;
    }
}
