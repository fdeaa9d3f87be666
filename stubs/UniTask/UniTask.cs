// Stand-in for Cysharp's UniTask (Cysharp.Threading.Tasks): UniTask, UniTask<T> and UniTaskVoid are async method builders
// over System.Threading.Tasks; frame and time waits go through PlayerLoopHost, continuations return to the main thread
// through its SynchronizationContext.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming
    {
        Initialization, LastInitialization, EarlyUpdate, LastEarlyUpdate, FixedUpdate, LastFixedUpdate, PreUpdate, LastPreUpdate,
        Update, LastUpdate, PreLateUpdate, LastPreLateUpdate, PostLateUpdate, LastPostLateUpdate, TimeUpdate, LastTimeUpdate,
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly Task task;
        /// <summary>
        /// Wrapping a Task lets this UniTask be awaited, or turned into a Task with AsTask, any
        /// number of times, while the library's UniTask may be awaited only once.
        /// </summary>
        public UniTask(Task task) { this.task = task; }
        public Task AsTask() => task ?? Task.CompletedTask;
        public TaskAwaiter GetAwaiter() => AsTask().GetAwaiter();

        public static UniTask NextFrame(CancellationToken cancellationToken = default) => new UniTask(PlayerLoopHost.NextFrame(cancellationToken));

        /// <summary>
        /// delayTiming and cancelImmediately are ignored here, and the predicate runs wherever
        /// PlayerLoopHost.WaitUntil checks it. The library instead checks the delay in the chosen
        /// player loop phase and, when cancelImmediately is true, cancels as soon as the token
        /// fires.
        /// </summary>
        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            // Game time counted from the next frame on (unscaled when ignoreTimeScale), as UniTask's delay counts it.
            float seconds = millisecondsDelay / 1000f, elapsed = 0f;
            int start = Time.frameCount;
            return new UniTask(PlayerLoopHost.WaitUntil(() =>
                Time.frameCount != start && (elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime) >= seconds, cancellationToken));
        }

        public static async UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await Task.Run(func, cancellationToken).ConfigureAwait(configureAwait);
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> task;
        public UniTask(Task<T> task) { this.task = task; }
        public Task<T> AsTask() => task ?? Task.FromResult(default(T));
        public TaskAwaiter<T> GetAwaiter() => AsTask().GetAwaiter();
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { } // the builder already started the method and logs what it throws
    }

    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task) => Observe(task.AsTask());
        public static void Forget<T>(this UniTask<T> task) => Observe(task.AsTask());

        // Like UniTask's unobserved-exception handler: log faults (not cancellations), on the main thread when awaited there.
        static void Observe(Task task)
        {
            if (task.IsCompleted) Report(task);
            else task.GetAwaiter().OnCompleted(() => Report(task));
        }

        internal static void Report(Task task)
        {
            if (task.IsFaulted) foreach (var e in task.Exception.InnerExceptions) Report(e);
        }

        internal static void Report(Exception e)
        {
            if (e is not OperationCanceledException) Debug.LogException(e);
        }
    }

    public class UnityWebRequestException : Exception
    {
        public UnityWebRequest UnityWebRequest { get; }
        public UnityWebRequest.Result Result { get; }
        public string Error { get; }
        public string Text { get; }
        public long ResponseCode { get; }

        public UnityWebRequestException(UnityWebRequest unityWebRequest)
            : base(unityWebRequest.error + (unityWebRequest.downloadHandler is DownloadHandlerBuffer b && !string.IsNullOrEmpty(b.text) ? Environment.NewLine + b.text : ""))
        {
            UnityWebRequest = unityWebRequest;
            Result = unityWebRequest.result;
            Error = unityWebRequest.error;
            ResponseCode = unityWebRequest.responseCode;
            if (unityWebRequest.downloadHandler is DownloadHandlerBuffer buffer) Text = buffer.text;
        }
    }

    public static class UnityAsyncExtensions
    {
        // Cancel aborts the request and throws OperationCanceledException; a failed request throws UnityWebRequestException.
        public static async UniTask<UnityWebRequest> WithCancellation(this UnityWebRequestAsyncOperation asyncOperation, CancellationToken cancellationToken, bool cancelImmediately = false)
        {
            await asyncOperation.WhenDone(cancellationToken);
            var request = asyncOperation.webRequest;
            if (request.result is UnityWebRequest.Result.ConnectionError or UnityWebRequest.Result.ProtocolError or UnityWebRequest.Result.DataProcessingError)
                throw new UnityWebRequestException(request);
            return request;
        }
    }
}

namespace Cysharp.Threading.Tasks.CompilerServices
{
    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder builder;
        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { builder = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        public void SetResult() => builder.SetResult();
        public void SetException(Exception exception) => builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> builder;
        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { builder = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        public void SetResult(T result) => builder.SetResult(result);
        public void SetException(Exception exception) => builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    // async UniTaskVoid: fire and forget; an exception (not a cancellation) is logged where it surfaces.
    public struct AsyncUniTaskVoidMethodBuilder
    {
        AsyncTaskMethodBuilder builder;
        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { builder = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        public void SetResult() => builder.SetResult();
        public void SetException(Exception exception) { UniTaskExtensions.Report(exception); builder.SetResult(); }
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
