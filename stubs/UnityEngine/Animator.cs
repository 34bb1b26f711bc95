// Stand-in for the Unity engine's Animator (UnityEngine): parameters by name or hash and one state per animator played
// over time (no transitions); a state lasts 1 s unless the host sets its length. Active, enabled animators advance each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public sealed class Animator : Behaviour
    {
        // Bools, ints and triggers are kept as numbers (true/set = 1).
        [NonSerialized] private readonly Dictionary<int, float> parameters = new Dictionary<int, float>();
        [NonSerialized] private readonly Dictionary<int, float> stateLengths = new Dictionary<int, float>();
        private int state;
        private float normalizedTime;

        static Animator() => EngineLoop.Register(EngineLoop.Stage.Animation, () =>
        {
            foreach (Animator a in FindObjectsByType<Animator>(FindObjectsSortMode.None)) a.Update(Time.deltaTime);
        });

        /// <summary>FNV-1a of the name: the same name always gives the same id.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => parameters[id] = value ? 1f : 0f;
        public void SetFloat(int id, float value) => parameters[id] = value;
        public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
        public void SetTrigger(string name) => parameters[StringToHash(name)] = 1f;
        public void ResetTrigger(string name) => parameters[StringToHash(name)] = 0f;

        public bool GetBool(string name) => Get(name) != 0f;
        public float GetFloat(string name) => Get(name);
        private float Get(string name) => parameters.TryGetValue(StringToHash(name), out float v) ? v : 0f;

        /// <summary>Host: the length in seconds of a state of this animator (1 s when not set).</summary>
        public void SetStateLength(string stateName, float seconds) => stateLengths[StringToHash(stateName)] = seconds;

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            state = stateNameHash;
            this.normalizedTime = normalizedTime;
        }

        public void Update(float deltaTime)
        {
            float length = stateLengths.TryGetValue(state, out float l) && l > 0f ? l : 1f;
            normalizedTime += deltaTime / length;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
            => new AnimatorStateInfo { shortNameHash = state, normalizedTime = normalizedTime };

        public bool IsInTransition(int layer) => false;
    }
}
