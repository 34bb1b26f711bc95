// Stand-in for the Unity engine's object model (UnityEngine): Object with Unity's null rules, GameObject,
// Component, Behaviour, MonoBehaviour and ScriptableObject, with the scene messages sent by EngineLoop.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        private static int nextInstanceId;
        private readonly int instanceId = ++nextInstanceId;
        internal bool isDestroyed;

        public string name { get; set; } = "";
        public int GetInstanceID() => instanceId;

        // A destroyed object compares equal to null, as in Unity.
        private static bool IsNull(Object o) => o is null || o.isDestroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => instanceId;
        /// <summary>
        /// Gives the bare name, unlike Unity, whose Object.ToString adds the type in parentheses
        /// after the name.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object obj) { if (!IsNull(obj)) EngineLoop.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) EngineLoop.DestroyNow(obj); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which moves the object into its
        /// DontDestroyOnLoad scene so that it outlives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Throws for anything that is not a GameObject or a Component, unlike Unity, whose
            // Instantiate also copies other objects such as ScriptableObjects.
            if (source == null) throw new ArgumentException("Instantiate needs a GameObject or a Component");
            var map = new Dictionary<Object, Object>();
            GameObject copy = EngineLoop.Clone(source, parent, map);
            return (T)map[original];
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// The sort mode is ignored in this stub: results come in EngineLoop.Find order even for
        /// FindObjectsSortMode.InstanceID, which in Unity sorts by instance id.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => EngineLoop.Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => EngineLoop.Find<T>(false).FirstOrDefault();
    }

    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object and names it after its type, unlike Unity, which also calls
        /// the ScriptableObject's Awake and OnEnable on creation.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene;
        private bool active = true;

        /// <summary>
        /// With no name given, the object is called "GameObject" in this stub, unlike Unity, where
        /// a parameterless new GameObject() is named "New Game Object".
        /// </summary>
        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            inScene = EngineLoop.SceneLoaded;
            bool rect = components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type t in components)
            {
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
            }
            EngineLoop.Register(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            EngineLoop.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is RectTransform rt && !(transform is RectTransform)) { transform.MoveTo(rt); components[0] = rt; rt.Bind(this); return rt; }
            Attach(c);
            EngineLoop.Refresh(this, c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.Bind(this);
            components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => transform.GetComponentsInChildren(includeInactive, results);
    }

    public partial class Component : Object
    {
        private GameObject owner;
        internal void Bind(GameObject go) { owner = go; name = go.name; }

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => owner.components.Where(c => !c.isDestroyed).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var results = new List<T>();
            GetComponentsInChildren(includeInactive, results);
            return results.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(transform, includeInactive, results);
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            results.AddRange(t.GetComponents<T>());
            foreach (Transform child in t) Collect(child, includeInactive, results);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public partial class Behaviour : Component
    {
        private bool enabledSelf = true;
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                EngineLoop.Refresh(gameObject, this);
            }
        }
        public bool isActiveAndEnabled => enabledSelf && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        // Lifecycle bookkeeping kept by EngineLoop.
        internal bool awoken, started, onEnableCalled;
    }
}
