// Stand-in for the Unity engine's AnimationCurve and Keyframe (UnityEngine): cubic Hermite evaluation over keys and tangents.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve() { keys = new Keyframe[0]; }
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])keys.Clone();
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }

        /// <summary>Clamped before the first and after the last key; between keys the Hermite segment of their values and tangents.</summary>
        public float Evaluate(float time)
        {
            if (keys == null || keys.Length == 0) return 0f;
            int last = keys.Length - 1;
            if (time <= keys[0].time) return keys[0].value;
            if (time >= keys[last].time) return keys[last].value;
            int i = 1;
            while (keys[i].time < time) i++;
            Keyframe k0 = keys[i - 1], k1 = keys[i];
            float dt = k1.time - k0.time, s = (time - k0.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * k0.value + (s3 - 2f * s2 + s) * dt * k0.outTangent
                 + (-2f * s3 + 3f * s2) * k1.value + (s3 - s2) * dt * k1.inTangent;
        }
    }
}
