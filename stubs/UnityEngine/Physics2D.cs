// Stand-in for the Unity engine's 2D physics (UnityEngine): Rigidbody2D, Collider2D, BoxCollider2D and the trigger messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Rigidbody2D : Component
    {
        // The game only ever zeroes it; bodies move by MovePosition.
        public Vector2 linearVelocity;

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        public void MovePosition(Vector2 target) => position = target;
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;

        /// <summary>The body this collider moves with: on its object or a parent.</summary>
        internal Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>(true);

        internal abstract Rect WorldRect { get; }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        static BoxCollider2D() => EngineLoop.Register(EngineLoop.Stage.Physics, Physics2DStep.Run);

        internal override Rect WorldRect
        {
            get
            {
                Vector3 s = transform.lossyScale, p = transform.position;
                float w = Math.Abs(size.x * s.x), h = Math.Abs(size.y * s.y);
                return new Rect(p.x - w / 2f, p.y - h / 2f, w, h);
            }
        }
    }

    /// <summary>
    /// Each frame: every pair of active, enabled box colliders that overlap, where one is
    /// a trigger and they belong to different bodies (at least one), gets OnTriggerEnter2D when the overlap begins and
    /// OnTriggerExit2D when it ends (also when one is disabled or destroyed), on the colliders' objects and their bodies' objects.
    /// </summary>
    internal static class Physics2DStep
    {
        private static HashSet<(Collider2D, Collider2D)> contacts = new HashSet<(Collider2D, Collider2D)>();

        internal static void Run()
        {
            BoxCollider2D[] cols = Object.FindObjectsByType<BoxCollider2D>(FindObjectsSortMode.None);
            var now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < cols.Length; i++)
            {
                for (int j = i + 1; j < cols.Length; j++)
                {
                    BoxCollider2D a = cols[i], b = cols[j];
                    if (!a.isTrigger && !b.isTrigger) continue;
                    if (a.attachedRigidbody == b.attachedRigidbody) continue;
                    Rect ra = a.WorldRect, rb = b.WorldRect;
                    if (ra.xMin < rb.xMax && rb.xMin < ra.xMax && ra.yMin < rb.yMax && rb.yMin < ra.yMax)
                        now.Add(a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a));
                }
            }

            HashSet<(Collider2D, Collider2D)> before = contacts;
            contacts = now;
            foreach (var pair in now)
            {
                if (!before.Contains(pair)) SendBoth(pair, "OnTriggerEnter2D");
            }
            foreach (var pair in before)
            {
                if (!now.Contains(pair)) SendBoth(pair, "OnTriggerExit2D");
            }
        }

        private static void SendBoth((Collider2D a, Collider2D b) pair, string message)
        {
            Send(pair.a, pair.b, message);
            Send(pair.b, pair.a, message);
        }

        private static void Send(Collider2D self, Collider2D other, string message)
        {
            if (self == null) return;
            GameObject own = self.gameObject;
            Rigidbody2D body = self.attachedRigidbody;
            foreach (MonoBehaviour mb in own.GetComponents<MonoBehaviour>()) EngineLoop.Send(mb, message, other);
            if (body == null || body.gameObject == own) return;
            foreach (MonoBehaviour mb in body.GetComponents<MonoBehaviour>()) EngineLoop.Send(mb, message, other);
        }
    }
}
