/*
 * Declares a Timeline track whose clips are DialogueClip and whose binding is a MessageSpeaker.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using ZalroFen;
using Object = System.Object;

[TrackClipType(typeof(DialogueClip))]
[TrackBindingType(typeof(MessageSpeaker))]
public sealed class DialogueTrack : TrackAsset
{
}
