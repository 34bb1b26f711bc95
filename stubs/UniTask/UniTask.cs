// Stand-in for UniTask (Cysharp.Threading.Tasks): awaitable UniTask/UniTask<T>, completion source, and frame-based waits run by the player loop.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Unity's PlayerLoopTiming has many more stages, such as EarlyUpdate, FixedUpdate and
    /// PostLateUpdate; this stub has only Update, and every wait below runs there.
    /// </summary>
    public enum PlayerLoopTiming { Update }

    // The completion state behind a UniTask; continuations run inline on the completing (loop) thread.
    internal class Promise
    {
        int state; // 0 pending, 1 succeeded, 2 faulted or cancelled
        ExceptionDispatchInfo error;
        Action continuation;

        public bool IsCompleted => state != 0;

        public void OnCompleted(Action a)
        {
            if (state != 0) { a(); return; }
            continuation += a;
        }

        protected bool Finish(Exception e)
        {
            if (state != 0) return false;
            state = e == null ? 1 : 2;
            if (e != null) error = ExceptionDispatchInfo.Capture(e);
            Action c = continuation;
            continuation = null;
            c?.Invoke();
            return true;
        }

        public bool TrySetResult() => Finish(null);
        public bool TrySetException(Exception e) => Finish(e);
        public bool TrySetCanceled(CancellationToken token) => Finish(new OperationCanceledException(token));
        public void ThrowIfFailed() => error?.Throw();
    }

    internal sealed class Promise<T> : Promise
    {
        T result;

        public bool TrySetResult(T value)
        {
            if (IsCompleted) return false;
            result = value;
            return Finish(null);
        }

        public T GetResult()
        {
            ThrowIfFailed();
            return result;
        }
    }

    // Per-frame waits, stepped once a frame in the EngineLoop's Update stage; a wait never runs in the frame it was made.
    internal static class PlayerLoopRunner
    {
        static List<(int frame, Func<bool> step)> items = new List<(int, Func<bool>)>();

        static PlayerLoopRunner() => EngineLoop.Register(EngineLoop.Stage.Update, Step);

        // step returns true when finished.
        public static void Add(Func<bool> step) => items.Add((Time.frameCount, step));

        static void Step()
        {
            int frame = Time.frameCount;
            var run = items;
            var kept = new List<(int, Func<bool>)>();
            items = new List<(int, Func<bool>)>();
            foreach (var item in run)
            {
                if (item.frame >= frame || !item.step()) kept.Add(item);
            }
            kept.AddRange(items); // waits made during this step
            items = kept;
        }

        // Runs tick once a frame until it returns true; a cancelled token or a throw ends the promise.
        public static UniTask Run(Func<bool> tick, CancellationToken token)
        {
            var p = new Promise();
            if (token.IsCancellationRequested) { p.TrySetCanceled(token); return new UniTask(p); }
            Add(() =>
            {
                if (token.IsCancellationRequested) { p.TrySetCanceled(token); return true; }
                try
                {
                    if (!tick()) return false;
                }
                catch (Exception e)
                {
                    p.TrySetException(e);
                    return true;
                }
                p.TrySetResult();
                return true;
            });
            return new UniTask(p);
        }
    }

    [AsyncMethodBuilder(typeof(UniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly Promise promise; // null: completed successfully

        internal UniTask(Promise promise) { this.promise = promise; }

        public static UniTask CompletedTask => default;

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);

        /// <summary>
        /// The timing argument is ignored; the continuation always resumes in a later frame's
        /// Update step.
        /// </summary>
        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken = default)
            => PlayerLoopRunner.Run(() => true, cancellationToken);

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale, PlayerLoopTiming delayTiming, CancellationToken cancellationToken)
            => Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale, delayTiming, cancellationToken);

        // Counts game time (or unscaled time) frame by frame, from the frame after the call.
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            // delayTiming is ignored here too, as Update is the only stage.
            float seconds = (float)delayTimeSpan.TotalSeconds, elapsed = 0f;
            return PlayerLoopRunner.Run(() =>
            {
                elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                return elapsed >= seconds;
            }, cancellationToken);
        }

        /// <summary>
        /// Real UniTask's WaitUntil also takes a timing and a cancellation token; this stub accepts
        /// only the predicate, so such a wait cannot be cancelled.
        /// </summary>
        public static UniTask WaitUntil(Func<bool> predicate) => PlayerLoopRunner.Run(predicate, default);

        public static UniTask WaitWhile(Func<bool> predicate) => PlayerLoopRunner.Run(() => !predicate(), default);

        public Awaiter GetAwaiter() => new Awaiter(promise);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Promise promise;
            internal Awaiter(Promise promise) { this.promise = promise; }
            public bool IsCompleted => promise == null || promise.IsCompleted;
            public void GetResult() => promise?.ThrowIfFailed();
            public void OnCompleted(Action continuation) => promise.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => promise.OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(UniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Promise<T> promise; // null: completed with value
        readonly T value;

        internal UniTask(Promise<T> promise) { this.promise = promise; value = default; }
        internal UniTask(T value) { promise = null; this.value = value; }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly UniTask<T> task;
            internal Awaiter(UniTask<T> task) { this.task = task; }
            public bool IsCompleted => task.promise == null || task.promise.IsCompleted;
            public T GetResult() => task.promise == null ? task.value : task.promise.GetResult();
            public void OnCompleted(Action continuation) => task.promise.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => task.promise.OnCompleted(continuation);
        }
    }

    // Return type of fire-and-forget async methods; their exceptions are logged by the builder.
    [AsyncMethodBuilder(typeof(UniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public class UniTaskCompletionSource<T>
    {
        readonly Promise<T> promise = new Promise<T>();

        public UniTask<T> Task => new UniTask<T>(promise);

        /// <summary>
        /// The real UniTaskCompletionSource&lt;T&gt; also offers TrySetException and
        /// TrySetCanceled, which this stub lacks.
        /// </summary>
        public bool TrySetResult(T result) => promise.TrySetResult(result);
    }

    public static class UniTaskExtensions
    {
        public static async UniTask<TR> ContinueWith<T, TR>(this UniTask<T> task, Func<T, TR> continuationFunction)
            => continuationFunction(await task);

        // The result ends as cancelled the moment the token is cancelled, whatever the source does.
        public static UniTask<T> AttachExternalCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled) return task;
            var awaiter = task.GetAwaiter();
            if (!cancellationToken.IsCancellationRequested && awaiter.IsCompleted) return task;
            var p = new Promise<T>();
            if (cancellationToken.IsCancellationRequested) { p.TrySetCanceled(cancellationToken); return new UniTask<T>(p); }
            var registration = cancellationToken.Register(() => p.TrySetCanceled(cancellationToken));
            awaiter.OnCompleted(() =>
            {
                registration.Dispose();
                try { p.TrySetResult(awaiter.GetResult()); }
                catch (Exception e) { p.TrySetException(e); }
            });
            return new UniTask<T>(p);
        }
    }
}
