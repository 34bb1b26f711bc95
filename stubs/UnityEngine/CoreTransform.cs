// Stand-in for the Unity engine's Transform and RectTransform (UnityEngine): a parent/child hierarchy with
// positions and scales (no rotation), enumerating its children.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + Vector3.Scale(parentTransform.lossyScale, localPosition);
            set
            {
                if (parentTransform == null) { localPosition = value; return; }
                Vector3 s = parentTransform.lossyScale;
                Vector3 d = value - parentTransform.position;
                localPosition = new Vector3(Div(d.x, s.x), Div(d.y, s.y), Div(d.z, s.z));
            }
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
            if (newParent != null && newParent.gameObject.inScene) EngineLoop.MarkInScene(gameObject);
            EngineLoop.Refresh(gameObject);
        }

        // A Transform replaced by a RectTransform hands over its place in the hierarchy.
        internal void MoveTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localScale = localScale;
            other.parentTransform = parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(this)] = other;
            foreach (Transform c in children) { c.parentTransform = other; other.children.Add(c); }
            children.Clear();
        }
    }

    public partial class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        // Centred on its position (pivot 0.5, 0.5).
        public Rect rect => new Rect(-0.5f * sizeDelta.x, -0.5f * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
}
