// Stand-in for Unity's Timeline package (UnityEngine.Timeline): timeline assets, tracks, clips and track attributes.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    /// <summary>
    /// Unity's ClipCaps also has Looping, Extrapolation, ClipIn, SpeedMultiplier, Blending and All;
    /// this stub has only None.
    /// </summary>
    [Flags]
    public enum ClipCaps { None = 0 }

    public interface ITimelineClipAsset
    {
        ClipCaps clipCaps { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TrackClipTypeAttribute : Attribute
    {
        public TrackClipTypeAttribute(Type clipClass) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TrackBindingTypeAttribute : Attribute
    {
        public TrackBindingTypeAttribute(Type type) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TrackColorAttribute : Attribute
    {
        public TrackColorAttribute(float r, float g, float b) { }
    }

    public sealed class TimelineClip
    {
        public double start { get; set; }
        public double duration { get; set; }
        public double end => start + duration;
        public Object asset { get; set; }
    }

    public abstract class TrackAsset : ScriptableObject
    {
        internal readonly List<TimelineClip> clips = new List<TimelineClip>();

        // A new clip goes after the track's last clip, 5 s long (the host sets start and duration).
        public TimelineClip CreateClip<T>() where T : PlayableAsset, new()
        {
            var clip = new TimelineClip { asset = CreateInstance<T>(), duration = 5d };
            foreach (TimelineClip c in clips) clip.start = Math.Max(clip.start, c.end);
            clips.Add(clip);
            return clip;
        }
    }

    public sealed class TimelineAsset : PlayableAsset
    {
        private readonly List<TrackAsset> tracks = new List<TrackAsset>();

        public T CreateTrack<T>(string trackName) where T : TrackAsset, new()
        {
            T track = CreateInstance<T>();
            track.name = trackName;
            tracks.Add(track);
            return track;
        }

        // The end of the last clip.
        public override double duration
        {
            // Unity also honours the asset's durationMode, where a fixed length can replace this
            // value; this stub always gives the last clip's end.
            get
            {
                double end = 0d;
                foreach (TrackAsset t in tracks)
                    foreach (TimelineClip c in t.clips) end = Math.Max(end, c.end);
                return end;
            }
        }

        // The root playable; each clip's own playable is made by its asset and kept in the graph.
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            foreach (TrackAsset t in tracks)
            {
                foreach (TimelineClip c in t.clips)
                {
                    Playable p = ((PlayableAsset)c.asset).CreatePlayable(graph, owner);
                    p.node.duration = c.duration;
                    graph.data.clips.Add(new ClipRun { clip = c, track = t, playable = p });
                }
            }
            return Playable.Create(graph.data, null);
        }
    }
}
