/*
 * Provides the awaitable task type used by async methods across the server, plus the queue that
 * moves work from other threads onto the main loop. ETTask holds a completion flag, one combined
 * continuation delegate and a captured exception. The method builders let async methods return
 * ETTask or ETTask<T>: they start the state machine at once on the caller's thread and resume it
 * from whatever code completes the awaited task. No scheduler is involved, so continuations run
 * synchronously inside SetResult.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace ET
{
    [AsyncMethodBuilder(typeof(ETAsyncTaskMethodBuilder))]
    public class ETTask : ICriticalNotifyCompletion
    {
        /// <summary>
        /// A shared task that is already complete, so awaiting it continues at once.
        /// </summary>
        public static ETTask CompletedTask { get; } = new() { IsCompleted = true };

        private Action continuation;
        private ExceptionDispatchInfo exception;

        public bool IsCompleted { get; private set; }

        public static ETTask Create() => new();

        public ETTask GetAwaiter() => this;

        /// <summary>
        /// Rethrows a captured exception with its original stack trace; otherwise it returns
        /// normally.
        /// </summary>
        public void GetResult() => this.exception?.Throw();

        public void SetResult()
        {
            this.IsCompleted = true;
            // Continuations run inline, inside whoever called SetResult, in the order they were
            // added.
            this.continuation?.Invoke();
        }

        public void SetException(Exception e)
        {
            this.exception = ExceptionDispatchInfo.Capture(e);
            // The exception is stored before completion so that resumed awaiters meet it in
            // GetResult.
            this.SetResult();
        }

        public void OnCompleted(Action action) => this.UnsafeOnCompleted(action);

        public void UnsafeOnCompleted(Action action)
        {
            if (this.IsCompleted)
            {
                action();
                return;
            }
            // Delegates combine, so every awaiter of one task resumes.
            this.continuation += action;
        }

        /// <summary>
        /// Fire and forget: nobody awaits the task, so its exception is logged here.
        /// </summary>
        public void Coroutine()
        {
            // If the task has already completed, this handler runs at once and any exception is
            // logged immediately.
            this.UnsafeOnCompleted(() =>
            {
                try
                {
                    this.GetResult();
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            });
        }
    }

    [AsyncMethodBuilder(typeof(ETAsyncTaskMethodBuilder<>))]
    public class ETTask<T> : ETTask
    {
        private T value;

        public static new ETTask<T> Create() => new();

        public new ETTask<T> GetAwaiter() => this;

        public new T GetResult()
        {
            base.GetResult();
            // Base GetResult throws first when an exception was set, so the value is returned only
            // on success.
            return this.value;
        }

        public void SetResult(T result)
        {
            // The value is stored before SetResult so that resumed awaiters can read it.
            this.value = result;
            this.SetResult();
        }
    }

    public struct ETAsyncTaskMethodBuilder
    {
        public ETTask Task { get; private set; }

        public static ETAsyncTaskMethodBuilder Create() => new() { Task = new ETTask() };

        public void SetException(Exception e) => this.Task.SetException(e);

        public void SetResult() => this.Task.SetResult();

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            // The state machine's MoveNext becomes the continuation, so the method resumes on the
            // thread that completes the awaited task.
            awaiter.OnCompleted(stateMachine.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            awaiter.UnsafeOnCompleted(stateMachine.MoveNext);
        }

        /// <summary>
        /// Runs the async method synchronously up to its first incomplete await.
        /// </summary>
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }
    }

    public struct ETAsyncTaskMethodBuilder<T>
    {
        public ETTask<T> Task { get; private set; }

        public static ETAsyncTaskMethodBuilder<T> Create() => new() { Task = new ETTask<T>() };

        public void SetException(Exception e) => this.Task.SetException(e);

        public void SetResult(T result) => this.Task.SetResult(result);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            awaiter.OnCompleted(stateMachine.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            awaiter.UnsafeOnCompleted(stateMachine.MoveNext);
        }

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }
    }

    public static class ETTaskHelper
    {
        public static async ETTask WaitAll(ETTask[] tasks)
        {
            // Awaits the tasks in array order; an exception from one task ends the wait there, and
            // the later tasks are not awaited.
            foreach (ETTask task in tasks)
            {
                await task;
            }
        }
    }

    /// <summary>
    /// Work posted from socket, HTTP, database and Ice threads; the main loop runs it on the one
    /// thread that runs all entity code.
    /// </summary>
    public class ThreadSynchronizationContext : SynchronizationContext
    {
        public static ThreadSynchronizationContext Instance { get; } = new();

        private readonly ConcurrentQueue<Action> queue = new();

        public void Update()
        {
            // Keeps dequeuing until the queue is empty, including actions posted during this
            // drain.
            while (this.queue.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // Each action has its own catch, so one failure does not stop the rest of the
                    // queue.
                    Log.Error(e);
                }
            }
        }

        /// <summary>
        /// ConcurrentQueue lets other threads enqueue while the main thread dequeues in Update.
        /// </summary>
        public void Post(Action action) => this.queue.Enqueue(action);

        /// <summary>
        /// Wraps the callback and its state into an Action on the same queue.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object state) => this.Post(() => callback(state));
    }
}
