// Stand-in for the Unity engine's UnityEvent (UnityEngine.Events) and FormerlySerializedAs (UnityEngine.Serialization).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners added in code (not copied by Instantiate), called in the order added.</summary>
    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        /// <summary>
        /// The old name is dropped here, unlike Unity, whose attribute keeps it in its oldName
        /// property.
        /// </summary>
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
