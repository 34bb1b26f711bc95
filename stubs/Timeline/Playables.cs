// Stand-in for Unity's Playables API (UnityEngine.Playables): playable graphs, playables, behaviours and assets.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }

    public struct FrameData
    {
        public float effectiveWeight { get; internal set; }
    }

    /// <summary>
    /// Unity's PlayableBehaviour also has callbacks such as OnGraphStart, OnPlayableCreate and
    /// PrepareFrame, which this stub lacks, so overrides of them do not compile here.
    /// </summary>
    public abstract class PlayableBehaviour
    {
        public virtual void OnBehaviourPlay(Playable playable, FrameData info) { }
        public virtual void OnBehaviourPause(Playable playable, FrameData info) { }
        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData) { }
    }

    public abstract class PlayableAsset : ScriptableObject
    {
        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);
        public virtual double duration => double.PositiveInfinity;
    }

    // One node of a graph: its behaviour, local time, duration and speed.
    internal sealed class PlayableNode
    {
        internal GraphData graph;
        internal PlayableBehaviour behaviour;
        internal double time, duration = double.PositiveInfinity, speed = 1d;
    }

    // A clip instance of a played timeline: its playable and whether it is inside its range.
    internal sealed class ClipRun
    {
        internal Timeline.TimelineClip clip;
        internal Timeline.TrackAsset track;
        internal Playable playable;
        internal bool active;
    }

    internal sealed class GraphData
    {
        internal bool valid = true;
        internal readonly List<PlayableNode> roots = new List<PlayableNode>();
        internal readonly List<ClipRun> clips = new List<ClipRun>();
    }

    public struct PlayableGraph
    {
        internal GraphData data;
        public bool IsValid() => data != null && data.valid;
        public int GetRootPlayableCount() => IsValid() ? data.roots.Count : 0;
        public Playable GetRootPlayable(int index) => new Playable { node = data.roots[index] };
    }

    public struct Playable
    {
        internal PlayableNode node;
        internal static Playable Create(GraphData graph, PlayableBehaviour behaviour) => new Playable { node = new PlayableNode { graph = graph, behaviour = behaviour } };
        public bool IsValid() => node != null && node.graph.valid;
        public void SetSpeed(double value) => node.speed = value;
        public double GetTime() => node.time;
        public double GetDuration() => node.duration;
    }

    public struct ScriptPlayable<T> where T : PlayableBehaviour, new()
    {
        private Playable playable;

        /// <summary>
        /// Unity's Create also accepts an input count, which this stub lacks.
        /// </summary>
        public static ScriptPlayable<T> Create(PlayableGraph graph)
            => new ScriptPlayable<T> { playable = Playable.Create(graph.data, new T()) };

        public T GetBehaviour() => (T)playable.node.behaviour;
        public static implicit operator Playable(ScriptPlayable<T> p) => p.playable;
    }
}
