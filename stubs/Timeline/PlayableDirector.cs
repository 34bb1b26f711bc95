// Stand-in for Unity's PlayableDirector (UnityEngine.Playables): plays a timeline on the player loop (wrap mode None),
// driving each clip's behaviour with its track's binding.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public sealed class PlayableDirector : Behaviour
    {
        private static readonly List<PlayableDirector> playing = new List<PlayableDirector>();
        private readonly Dictionary<Object, Object> bindings = new Dictionary<Object, Object>();
        private GraphData graph;

        static PlayableDirector() { EngineLoop.Register(EngineLoop.Stage.Animation, Step); }

        public PlayableAsset playableAsset { get; set; }
        public double time { get; set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0d;
        public PlayState state { get; private set; }
        public PlayableGraph playableGraph => new PlayableGraph { data = graph };

        public void SetGenericBinding(Object key, Object value) => bindings[key] = value;
        private Object GetGenericBinding(Object key) => bindings.TryGetValue(key, out Object v) ? v : null;

        public void Play()
        {
            if (state == PlayState.Playing || playableAsset == null) return;
            Build();
            state = PlayState.Playing;
            playing.Add(this);
        }

        // Applies the current time without advancing it.
        public void Evaluate()
        {
            Build();
            Apply();
        }

        // Pauses the active clips, destroys the graph and rewinds.
        public void Stop()
        {
            playing.Remove(this);
            state = PlayState.Paused;
            time = 0d;
            if (graph == null) return;
            foreach (ClipRun run in graph.clips)
                if (run.active) Pause(run);
            graph.valid = false;
            graph = null;
        }

        private void Build()
        {
            if (graph != null || playableAsset == null) return;
            graph = new GraphData();
            graph.roots.Add(playableAsset.CreatePlayable(new PlayableGraph { data = graph }, gameObject).node);
        }

        // Clips the time has left pause; clips it is in play (on entry) and process the frame.
        private void Apply()
        {
            if (graph == null) return;
            double t = time;
            foreach (ClipRun run in graph.clips)
                if (run.active && !Contains(run, t)) Pause(run);
            foreach (ClipRun run in graph.clips)
            {
                if (!Contains(run, t)) continue;
                run.playable.node.time = t - run.clip.start;
                PlayableBehaviour b = run.playable.node.behaviour;
                var frame = new FrameData { effectiveWeight = 1f };
                if (!run.active)
                {
                    run.active = true;
                    b?.OnBehaviourPlay(run.playable, frame);
                }
                b?.ProcessFrame(run.playable, frame, GetGenericBinding(run.track));
            }
        }

        // The clip's end counts as inside, so evaluating at a timeline's end applies its last frame.
        private static bool Contains(ClipRun run, double t) => t >= run.clip.start && t <= run.clip.end;

        private static void Pause(ClipRun run)
        {
            run.active = false;
            run.playable.node.behaviour?.OnBehaviourPause(run.playable, default);
        }

        // Each frame the time advances by the scaled delta times the root speed; past the end the director stops.
        private static void Step()
        {
            playing.RemoveAll(d => d == null);
            foreach (PlayableDirector d in playing.ToArray())
            {
                if (d.state != PlayState.Playing) continue;
                d.time += Time.deltaTime * d.graph.roots[0].speed;
                if (d.time > d.duration) d.Stop();
                else d.Apply();
            }
        }
    }
}
