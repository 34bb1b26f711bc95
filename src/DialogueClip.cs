using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using ZalroFen;

/// <summary>
/// クリップの間だけ、バインドされた MessageSpeaker にセリフを話させるクリップ。
/// </summary>
public sealed class DialogueClip : PlayableAsset, ITimelineClipAsset
{
    [TextArea] public string text;

    public ClipCaps clipCaps => ClipCaps.None;

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        var playable = ScriptPlayable<DialogueBehaviour>.Create(graph);
        playable.GetBehaviour().text = text;
        return playable;
    }
}

/// <summary>
/// Speaks on the clip's first weighted frame and clears the speaker when the clip pauses.
/// </summary>
public sealed class DialogueBehaviour : PlayableBehaviour
{
    public string text;

    private MessageSpeaker speaker;

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        // Fires once per clip play; OnBehaviourPause releases the speaker.
        if (speaker != null || info.effectiveWeight <= 0f)
        {
            return;
        }

        speaker = playerData as MessageSpeaker;
        if (speaker == null)
        {
            return;
        }

        speaker.Speak(text);
    }

    public override void OnBehaviourPause(Playable playable, FrameData info)
    {
        // Only a clip that spoke clears, so a clip that never started leaves other messages alone.
        if (speaker == null)
        {
            return;
        }

        speaker.Clear();
        speaker = null;
    }
}
