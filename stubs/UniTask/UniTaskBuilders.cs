// Stand-in for UniTask (Cysharp.Threading.Tasks): async method builders for `async UniTask`, `async UniTask<T>` and `async UniTaskVoid`.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    internal static class StateMachineBox
    {
        // Boxes the state machine once (at its first real await); the boxed copy's builder learns its MoveNext via SetStateMachine.
        public static Action MoveNextOf<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            IAsyncStateMachine box = stateMachine;
            Action moveNext = box.MoveNext;
            box.SetStateMachine(box);
            return moveNext;
        }
    }

    public struct UniTaskMethodBuilder
    {
        Promise promise; // made at the first real await or on a synchronous throw
        Action moveNext;

        public static UniTaskMethodBuilder Create() => default;
        public UniTask Task => new UniTask(promise);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) => moveNext ??= stateMachine.MoveNext;
        public void SetResult() => promise?.TrySetResult();
        public void SetException(Exception exception) => (promise ??= new Promise()).TrySetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            promise ??= new Promise();
            moveNext ??= StateMachineBox.MoveNextOf(ref stateMachine);
            awaiter.OnCompleted(moveNext);
        }

        /// <summary>
        /// Unlike UniTask, which hands the continuation to the awaiter's UnsafeOnCompleted, this
        /// stub sends the unsafe path through AwaitOnCompleted, so the awaiter's OnCompleted is
        /// called in both cases. The same holds for the two builders below.
        /// </summary>
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct UniTaskMethodBuilder<T>
    {
        Promise<T> promise;
        Action moveNext;
        T result;

        public static UniTaskMethodBuilder<T> Create() => default;
        public UniTask<T> Task => promise == null ? new UniTask<T>(result) : new UniTask<T>(promise);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) => moveNext ??= stateMachine.MoveNext;

        public void SetResult(T value)
        {
            if (promise == null) result = value;
            else promise.TrySetResult(value);
        }

        public void SetException(Exception exception) => (promise ??= new Promise<T>()).TrySetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            promise ??= new Promise<T>();
            moveNext ??= StateMachineBox.MoveNextOf(ref stateMachine);
            awaiter.OnCompleted(moveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct UniTaskVoidMethodBuilder
    {
        Action moveNext;

        public static UniTaskVoidMethodBuilder Create() => default;
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) => moveNext ??= stateMachine.MoveNext;
        public void SetResult() { }

        // Nobody awaits a UniTaskVoid, so a failure is logged here; a cancellation is not an error.
        public void SetException(Exception exception)
        {
            if (exception is OperationCanceledException) return;
            Debug.LogException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            moveNext ??= StateMachineBox.MoveNextOf(ref stateMachine);
            awaiter.OnCompleted(moveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }
}
