// Stand-in for the engine's coroutine and async types: Coroutine, YieldInstruction,
// CustomYieldInstruction, WaitForSeconds(Realtime), WaitForEndOfFrame, WaitForFixedUpdate,
// WaitUntil, WaitWhile, AsyncOperation, AsyncInstantiateOperation<T> and Awaitable (an async
// method return type resumed by PlayerLoop.RunFrame).
// AsyncOperation subclasses in this assembly finish by calling the internal Complete().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_WaitFrame;
        internal float m_Due;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Root = routine;
            m_Stack.Push(routine);
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntil = -1f;

        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f)
                    m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_WaitUntil)
                    return true;
                m_WaitUntil = -1f;
                return false;
            }
        }

        public override void Reset() => m_WaitUntil = -1f;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate) => m_Predicate = predicate;

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate) => m_Predicate = predicate;

        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        private bool m_IsDone;
        private Action<AsyncOperation> m_Completed;

        public bool isDone => m_IsDone;

        public float progress { get; internal set; }

        public int priority { get; set; }

        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone)
                    value?.Invoke(this);
                else
                    m_Completed += value;
            }
            remove => m_Completed -= value;
        }

        internal void Complete()
        {
            if (m_IsDone)
                return;
            progress = 1f;
            m_IsDone = true;
            Action<AsyncOperation> Handlers = m_Completed;
            m_Completed = null;
            Handlers?.Invoke(this);
        }
    }

    /// <summary>Makes its copies on the next frame, unless cancelled first.</summary>
    public class AsyncInstantiateOperation<T> : AsyncOperation where T : Object
    {
        private readonly Func<T> m_Create;
        private bool m_Cancelled;

        public T[] Result { get; private set; } = Array.Empty<T>();

        internal AsyncInstantiateOperation(Func<T> create)
        {
            m_Create = create;
            PlayerLoop.AfterFrames(1, Run);
        }

        private void Run()
        {
            if (m_Cancelled)
                return;
            // Result here always holds exactly one object from a single factory call, whereas
            // Unity's InstantiateAsync can make several copies in one operation and returns them
            // all in Result.
            Result = new[] { m_Create() };
            Complete();
        }

        public void Cancel()
        {
            if (isDone)
                return;
            m_Cancelled = true;
            Complete();
        }

        public void WaitForCompletion()
        {
            if (isDone)
                return;
            Run();
        }
    }

    /// <summary>An awaitable result of engine async methods; continuations run inside PlayerLoop.RunFrame.</summary>
    [AsyncMethodBuilder(typeof(Awaitable.AwaitableAsyncMethodBuilder))]
    public class Awaitable
    {
        private bool m_Completed;
        private ExceptionDispatchInfo m_Error;
        private Action m_Continuation;
        private bool m_Cancelled;

        public bool IsCompleted => m_Completed;

        public void Cancel()
        {
            if (m_Completed)
                return;
            m_Cancelled = true;
            Finish(ExceptionDispatchInfo.Capture(new OperationCanceledException()));
        }

        internal void Finish(ExceptionDispatchInfo error)
        {
            if (m_Completed)
                return;
            m_Error = error;
            m_Completed = true;
            Action Continuation = m_Continuation;
            m_Continuation = null;
            Continuation?.Invoke();
        }

        private void Resume()
        {
            if (!m_Cancelled)
                Finish(null);
        }

        public static Awaitable NextFrameAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Each call allocates a fresh Awaitable, while Unity pools Awaitable instances and
            // does not support awaiting one more than once; code that awaits the same instance
            // twice works in this stub but not in Unity.
            var Result = new Awaitable();
            PlayerLoop.AfterFrames(1, Result.Resume);
            cancellationToken.Register(Result.Cancel);
            return Result;
        }

        public static Awaitable WaitForSecondsAsync(float seconds, System.Threading.CancellationToken cancellationToken = default)
        {
            var Result = new Awaitable();
            PlayerLoop.AfterSeconds(seconds, Result.Resume);
            cancellationToken.Register(Result.Cancel);
            return Result;
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public struct Awaiter : INotifyCompletion
        {
            private readonly Awaitable m_Owner;

            internal Awaiter(Awaitable owner) => m_Owner = owner;

            public bool IsCompleted => m_Owner.m_Completed;

            public void OnCompleted(Action continuation)
            {
                if (m_Owner.m_Completed)
                    continuation();
                else
                    m_Owner.m_Continuation += continuation;
            }

            public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);

            public void GetResult()
            {
                if (!m_Owner.m_Completed)
                    throw new InvalidOperationException("The awaitable has not completed.");
                m_Owner.m_Error?.Throw();
            }
        }

        public struct AwaitableAsyncMethodBuilder
        {
            private Awaitable m_Task;

            public static AwaitableAsyncMethodBuilder Create() => new AwaitableAsyncMethodBuilder { m_Task = new Awaitable() };

            public Awaitable Task => m_Task ??= new Awaitable();

            public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine =>
                stateMachine.MoveNext();

            public void SetStateMachine(IAsyncStateMachine stateMachine)
            {
            }

            public void SetResult() => Task.Finish(null);

            public void SetException(Exception exception) => Task.Finish(ExceptionDispatchInfo.Capture(exception));

            public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            {
                _ = Task;
                IAsyncStateMachine Machine = stateMachine;
                awaiter.OnCompleted(Machine.MoveNext);
            }

            public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            {
                _ = Task;
                IAsyncStateMachine Machine = stateMachine;
                awaiter.UnsafeOnCompleted(Machine.MoveNext);
            }
        }
    }
}
