// Stand-in for Unity's player loop (engine not rebuilt): the host (player/ or a test) drives frames; a SynchronizationContext runs continuations on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine;
public static class PlayerLoopHost {
    sealed class MainThreadContext : SynchronizationContext {
        public override void Post(SendOrPostCallback d, object state) => s_Queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state) {
            if (IsMainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Exception error = null;
            s_Queue.Enqueue((_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null));
            done.Wait();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
        public override SynchronizationContext CreateCopy() => this;
    }
    sealed class Waiter {
        public readonly TaskCompletionSource Tcs = new();
        public Func<bool> Done;
        public CancellationTokenRegistration Registration;
    }
    static readonly ConcurrentQueue<(SendOrPostCallback, object)> s_Queue = new();
    static readonly MainThreadContext s_Context = new();
    static readonly List<MonoBehaviour> s_Behaviours = new();
    static readonly List<(Object obj, double due)> s_DestroyQueue = new();
    static readonly List<Waiter> s_Waiters = new();
    static Thread s_MainThread;
    public static event Action FrameStarted;
    // Stand-in only: raised by Reset so other stand-ins can clear their static state.
    public static event Action Resetting;
    public static bool IsMainThread => s_MainThread == Thread.CurrentThread;
    public static void Install() {
        s_MainThread = Thread.CurrentThread;
        SynchronizationContext.SetSynchronizationContext(s_Context);
    }
    static void EnsureInstalled() { if (!IsMainThread || SynchronizationContext.Current != s_Context) Install(); }
    internal static void Register(MonoBehaviour b) => s_Behaviours.Add(b);
    internal static void QueueDestroy(Object obj, float delay) { lock (s_DestroyQueue) s_DestroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0f, delay))); }
    /// <summary>
    /// Frames run only when the host calls Step; this loop sends no FixedUpdate messages and does
    /// no rendering, unlike Unity's player loop.
    /// </summary>
    public static void Step(float deltaTime = 1f / 60f) {
        EnsureInstalled();
        Time.Advance(deltaTime);
        Raise(FrameStarted);
        RunWaiters();
        Pump();
        s_Behaviours.RemoveAll(b => b.m_Destroyed);
        var arr = s_Behaviours.ToArray();
        foreach (var b in arr)
            if (!b.m_Started && b.m_EnabledState && !b.m_Destroyed) { b.m_Started = true; Messages.Send(b, "Start"); }
        Call(arr, "Update");
        Pump();
        Call(arr, "LateUpdate");
        // OnGUI is sent once per frame here, while Unity can call it several times a frame, once
        // per GUI event.
        Call(arr, "OnGUI");
        EndOfFrame();
        SceneManagement.SceneManager.ProcessPendingLoad();
    }
    static void Call(MonoBehaviour[] arr, string message) {
        foreach (var b in arr) if (b.m_Started && b.m_EnabledState && !b.m_Destroyed) Messages.Send(b, message);
    }
    static void EndOfFrame() {
        for (int round = 0; round < 100; round++) {
            var due = new List<Object>();
            lock (s_DestroyQueue) {
                for (int i = s_DestroyQueue.Count - 1; i >= 0; i--)
                    if (s_DestroyQueue[i].due <= Time.timeAsDouble) { due.Insert(0, s_DestroyQueue[i].obj); s_DestroyQueue.RemoveAt(i); }
            }
            if (due.Count == 0) return;
            foreach (var o in due) Object.DestroyNow(o);
        }
    }
    public static void Pump() {
        EnsureInstalled();
        for (int n = s_Queue.Count; n > 0 && s_Queue.TryDequeue(out var item); n--) {
            try { item.Item1(item.Item2); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
    public static bool RunUntil(Func<bool> done, float timeoutSeconds = 10f, float deltaTime = 1f / 60f) {
        EnsureInstalled();
        var sw = Stopwatch.StartNew();
        while (!done()) {
            if (sw.Elapsed.TotalSeconds > timeoutSeconds) return false;
            Step(deltaTime);
            if (done()) return true;
            Thread.Sleep(1);
        }
        return true;
    }
    public static void Run(Task task, float timeoutSeconds = 10f) {
        if (!RunUntil(() => task.IsCompleted, timeoutSeconds)) throw new TimeoutException($"The task did not complete within {timeoutSeconds} s.");
        task.GetAwaiter().GetResult();
    }
    public static T Run<T>(Task<T> task, float timeoutSeconds = 10f) { Run((Task)task, timeoutSeconds); return task.GetAwaiter().GetResult(); }
    public static Task NextFrame(CancellationToken ct = default) => AddWaiter(null, ct);
    public static Task WaitUntil(Func<bool> done, CancellationToken ct = default) {
        if (ct.IsCancellationRequested) return Task.FromCanceled(ct);
        try { if (done()) return Task.CompletedTask; } catch (Exception e) { return Task.FromException(e); }
        return AddWaiter(done, ct);
    }
    static Task AddWaiter(Func<bool> done, CancellationToken ct) {
        if (ct.IsCancellationRequested) return Task.FromCanceled(ct);
        var w = new Waiter { Done = done };
        if (ct.CanBeCanceled) w.Registration = ct.Register(() => w.Tcs.TrySetCanceled(ct));
        lock (s_Waiters) s_Waiters.Add(w);
        return w.Tcs.Task;
    }
    static void RunWaiters() {
        Waiter[] arr;
        lock (s_Waiters) arr = s_Waiters.ToArray();
        foreach (var w in arr) {
            bool finished = w.Tcs.Task.IsCompleted;
            if (!finished) {
                try { finished = w.Done == null || w.Done(); }
                catch (Exception e) { w.Tcs.TrySetException(e); finished = true; }
            }
            if (!finished) continue;
            lock (s_Waiters) s_Waiters.Remove(w);
            w.Registration.Dispose();
            w.Tcs.TrySetResult();
        }
    }
    public static void Reset() {
        EnsureInstalled();
        foreach (var go in GameObject.s_All.ToArray())
            if (!go.m_Destroyed && go.transform.m_Parent == null) Object.DestroyNow(go);
        GameObject.s_All.Clear();
        s_Behaviours.Clear();
        lock (s_DestroyQueue) s_DestroyQueue.Clear();
        Waiter[] waiters;
        lock (s_Waiters) { waiters = s_Waiters.ToArray(); s_Waiters.Clear(); }
        foreach (var w in waiters) { w.Registration.Dispose(); w.Tcs.TrySetCanceled(); }
        while (s_Queue.TryDequeue(out _)) { }
        Time.ResetState();
        Screen.ResetState();
        Application.ResetState();
        PlayerPrefs.ClearCache();
        SceneManagement.SceneManager.ResetState();
        Raise(Resetting);
    }
    static void Raise(Action a) {
        if (a == null) return;
        foreach (Action h in a.GetInvocationList()) {
            try { h(); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
