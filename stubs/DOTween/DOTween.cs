// Stand-in for DOTween (DG.Tweening): tweens and sequences stepped once a frame in the EngineLoop's Animation stage, with the shortcuts src/ uses.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public enum Ease { OutQuad, InBack, OutBack }

    public static class DOTween
    {
        public static Sequence Sequence() => new Sequence();
    }

    public abstract class Tween
    {
        internal float duration, elapsed;
        internal Ease ease = Ease.OutQuad; // DOTween's default ease for tweeners
        internal bool isIndependentUpdate, killed, nested;
        internal Action onComplete;

        internal Tween(float duration)
        {
            this.duration = duration;
            TweenRunner.Add(this);
        }

        // Moves to local time t (0..duration); sequence callbacks fire only when played through.
        internal abstract void Goto(float t, bool callbacks);

        internal void Step(float dt)
        {
            elapsed = Math.Min(elapsed + dt, duration);
            Goto(elapsed, true);
            if (killed || elapsed < duration) return;
            killed = true;
            onComplete?.Invoke();
        }

        // Jumps to the end and fires OnComplete, skipping a sequence's inner callbacks.
        public void Complete()
        {
            if (killed) return;
            elapsed = duration;
            Goto(duration, false);
            killed = true;
            onComplete?.Invoke();
        }

        public void Kill() => killed = true;
    }

    public sealed class Tweener : Tween
    {
        readonly UnityEngine.Object target;
        readonly Func<Action<float>> begin; // captures the start value, returns the setter of eased progress
        Action<float> apply;

        internal Tweener(UnityEngine.Object target, float duration, Func<Action<float>> begin) : base(duration)
        {
            this.target = target;
            this.begin = begin;
        }

        internal override void Goto(float t, bool callbacks)
        {
            // Like DOTween's safe mode: a destroyed target ends the tween quietly.
            if (target == null) { killed = true; return; }
            apply ??= begin();
            apply(Evaluate(ease, t >= duration ? 1f : t / duration));
        }

        static float Evaluate(Ease ease, float t)
        {
            const float s = 1.70158f;
            switch (ease)
            {
                case Ease.InBack: return t * t * ((s + 1f) * t - s);
                case Ease.OutBack: t -= 1f; return t * t * ((s + 1f) * t + s) + 1f;
                default: return -t * (t - 2f); // OutQuad
            }
        }
    }

    public sealed class Sequence : Tween
    {
        readonly List<(float at, Tween tween, Action callback)> items = new List<(float, Tween, Action)>();
        float last = -1f; // local time already played

        internal Sequence() : base(0f) { }

        public Sequence Append(Tween t)
        {
            t.nested = true;
            items.Add((duration, t, null));
            duration += t.duration;
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            duration += interval;
            return this;
        }

        public Sequence AppendCallback(Action callback)
        {
            items.Add((duration, null, callback));
            return this;
        }

        // Each inner tween starts (takes its start value) when reached and is moved only while its span is being played.
        internal override void Goto(float t, bool callbacks)
        {
            float from = last;
            last = t;
            foreach (var (at, tween, callback) in items)
            {
                if (at > t) break;
                if (callback != null)
                {
                    if (callbacks && at > from) callback();
                }
                else if (!tween.killed && at + tween.duration > from)
                {
                    tween.Goto(t >= at + tween.duration ? tween.duration : t - at, callbacks);
                }
            }
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }

        // true: driven by unscaled time.
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.isIndependentUpdate = isIndependentUpdate; return t; }

        public static T OnComplete<T>(this T t, Action action) where T : Tween { t.onComplete = action; return t; }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOScaleY(this Transform target, float endValue, float duration)
            => new Tweener(target, duration, () =>
            {
                float from = target.localScale.y;
                return k => { Vector3 s = target.localScale; s.y = from + (endValue - from) * k; target.localScale = s; };
            });

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
            => new Tweener(target, duration, () =>
            {
                float from = target.alpha;
                return k => target.alpha = from + (endValue - from) * k;
            });

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration)
            => new Tweener(target, duration, () =>
            {
                Vector2 from = target.anchoredPosition;
                return k => target.anchoredPosition = from + (endValue - from) * k;
            });
    }

    // Steps every live top-level tween once a frame; tweens made during the step start next frame.
    internal static class TweenRunner
    {
        static readonly List<Tween> tweens = new List<Tween>();

        static TweenRunner() => EngineLoop.Register(EngineLoop.Stage.Animation, Step);

        public static void Add(Tween t) => tweens.Add(t);

        static void Step()
        {
            foreach (Tween t in tweens.ToArray())
            {
                if (t.killed || t.nested) continue;
                t.Step(t.isIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime);
            }
            tweens.RemoveAll(t => t.killed || t.nested);
        }
    }
}
